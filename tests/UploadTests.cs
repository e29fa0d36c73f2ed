/*
 * Tests the full and basic upload services, which copy the drive's register values and
 * configuration file into the parameter model. HostWithDrive prepares known drive values, so a
 * test can tell whether anything was taken by checking ACC against the 30 it keeps when nothing
 * is. Other cases cover several configurations, open connections, family reads, fault history,
 * downgraded communication, a running motor, a missing file and the scope refresh after an upload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools;
using Example;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Groups;
using Xunit;

namespace Tests
{
    public class UploadTests
    {
        private const string Ram = "MDL#DeviceParameters|CFG#RAM|PRM#";

        /// <summary>
        /// Registers 9200, 9201 and 9210 feed ACC, DEC and HSP. Register 9100 is checked afterwards
        /// to be unchanged.
        /// </summary>
        private static Host HostWithDrive()
        {
            Host host = new Host();
            host.Run("reg 9200 55");
            host.Run("reg 9201 66");
            host.Run("reg 9210 500");
            host.Run("reg 9100 3");
            host.Run("drivefile 21.0.0.0 drive-conf");
            return host;
        }

        private static string Values(Host host, params string[] parameters)
        {
            // Reads the Value attribute of each RAM parameter and joins the values with spaces,
            // for example "55 66 500" for ACC, DEC and HSP.
            return string.Join(" ", Array.ConvertAll(parameters, p => host.Run("get " + Ram + p + "|ATB#Value")));
        }

        [Fact]
        public void UploadTakesTheDriveValuesAndFileAndKeepsChm()
        {
            Host host = HostWithDrive();
            Assert.Equal("True", host.Run("UploadDevice"));
            Assert.Equal("55 66 500", Values(host, "ACC", "DEC", "HSP"));
            Assert.Equal("drive-conf", host.Run("file 21.0.0.0.CONF0"));
            Assert.Equal("3", host.Run("reg 9100"));
        }

        [Fact]
        public void SeveralConfigurationsAreEachTakenAndTheDriveGoesBackToItsOwn()
        {
            Host host = HostWithDrive();
            // Register 9102 set to 1 gives a second configuration: CONF0 and CONF1 both get the
            // file, and 8031 is back at 1 when the service ends.
            host.Run("reg 9102 1");
            host.Run("reg 8031 1");
            Assert.Equal("True", host.Run("UploadDevice"));
            Assert.Equal("55 66 500", Values(host, "ACC", "DEC", "HSP"));
            Assert.Equal("drive-conf drive-conf", host.Run("file 21.0.0.0.CONF0") + " " + host.Run("file 21.0.0.0.CONF1"));
            Assert.Equal("1 3", host.Run("reg 8031") + " " + host.Run("reg 9100"));
        }

        /// <summary>A family of the drive's model, added from one model line (path, Rank, parameters).</summary>
        private static IGroup Family(Host host, string line)
        {
            // The model line goes into a temporary file, which is loaded and deleted; the group is
            // then looked up by the path before the first space.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, line);
            ParametersModelLoader.Load(host.DriveParametersManager, file);
            File.Delete(file);
            return (IGroup)host.GetElement(line.Split(' ')[0]);
        }

        [Fact]
        public void UploadClosesEveryConnectionAnOwnerLeftOpen()
        {
            Host host = HostWithDrive();
            ServiceToolsModbusATV71 owner = new ServiceToolsModbusATV71("owner", host.Device);
            // The same owner connects twice, and the upload must still end with no drive session.
            Assert.True(owner.Connect());
            Assert.True(owner.Connect());
            Assert.Equal("True", host.Run("UploadDevice"));
            Assert.Null(host.Drive.SessionId);
        }

        [Fact]
        public void FamilyReadsReleaseTheDriveWhenNothingIsLeftOrAReadThrows()
        {
            Host host = HostWithDrive();
            ServiceToolsModbusATV71 tools = new ServiceToolsModbusATV71("family", host.Device);
            Assert.True(tools.Connect());
            // Reading a family with no parameters succeeds and leaves the device unlocked,
            // although the tools stay connected until Disconnect.
            Assert.True(tools.GetOneFamily(Family(host, "MDL#DeviceParameters|GRP#EmptyFamily Rank:UInt16=1"), new ServiceToolsModbus.GetOneFamilyContext(26)));
            Assert.False(tools.DeviceIsLocked);
            Assert.True(tools.Disconnect());

            IGroup panel = Family(host, "MDL#DeviceParameters|GRP#PanelFamily Rank:UInt16=2 CFG#CommandPanel|PRM#HMIS");
            // A family holding a CommandPanel parameter makes the read throw, and even then no
            // session is left.
            Assert.ThrowsAny<Exception>(() => tools.ReadParametersFromFamily(new List<string> { "HMIS" }, panel));
            Assert.Null(host.Drive.SessionId);
        }

        [Fact]
        public void BasicModeTakesBlocksAndFaultHistory()
        {
            Host host = HostWithDrive();
            // Basic mode copies 4 from 9300 into both DP1 and DP1_HF, and 9 from 9301 into EP1_HF.
            host.Run("reg 9300 4");
            host.Run("reg 9301 9");
            Assert.Equal("True", host.Run("UploadDeviceBasicMode"));
            Assert.Equal("55 66 500 4", Values(host, "ACC", "DEC", "HSP", "DP1"));
            Assert.Equal("4 9", host.Run("get MDL#DeviceParameters|CFG#HistoryFaults-1|PRM#DP1_HF|ATB#Value") + " "
                + host.Run("get MDL#DeviceParameters|CFG#HistoryFaults-1|PRM#EP1_HF|ATB#Value"));
        }

        [Fact]
        public void BasicModeFailsWhenAnEarlierBlockIsNotRead()
        {
            Host host = HostWithDrive();
            // Refusing 9201 makes basic mode return False with ACC left at 30, while HSP from 9210
            // is still taken as 500.
            host.Drive.RefuseRead(9201);
            Assert.Equal("False", host.Run("UploadDeviceBasicMode"));
            Assert.Equal("30 500", Values(host, "ACC", "HSP"));
        }

        [Theory]
        [InlineData("UploadDevice")]
        [InlineData("UploadDeviceBasicMode")]
        public void DownloadOnlyModeOverDowngradedCommunicationRefusesTheUpload(string service)
        {
            Host host = HostWithDrive();
            // With downgraded communication in DOWNLOAD_ONLY mode, both upload services refuse and
            // take nothing.
            host.Run("set MDL#Environment|CFG#FirmwareCompatibility|ATB#DowngradedCom True");
            host.Run("set MDL#Environment|CFG#FirmwareCompatibility|ATB#DowngradedMode DOWNLOAD_ONLY");
            Assert.Equal("False", host.Run(service));
            Assert.Equal("30", Values(host, "ACC"));
        }

        [Fact]
        public void RunningMotorWithSeveralConfigurationsReadsNothing()
        {
            Host host = HostWithDrive();
            host.Run("reg 9102 1");
            host.Run("reg 9103 16");
            // Console output is captured to check the logged heading, and it is restored in
            // finally so that a failing assert does not leave later tests writing into this
            // writer.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.Equal("False", host.Run("UploadDevice"));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("[Upload Function Parameters]", output.ToString());
            Assert.Equal("30 0", Values(host, "ACC", "CNF1"));
            // Nothing was read: ACC stays 30, CNF1 stays 0 and CONF0 has no content.
            Assert.Equal("", host.Run("file 21.0.0.0.CONF0"));
        }

        [Fact]
        public void DriveWithoutConfigurationFileFailsBeforeTheParameters()
        {
            Host host = HostWithDrive();
            host.Drive.SetFile("21.0.0.0", null);
            Assert.Equal("False", host.Run("UploadDevice"));
            Assert.Equal("30", Values(host, "ACC"));
        }

        [Fact]
        public void ScopeChannelsFollowTheAddressesOfTheScopeWords()
        {
            Host host = HostWithDrive();
            // FC1L and FCTL hold 3210, the address written for SPD, so channel 1 and the first
            // trigger condition point at SPD, channel 2 stays empty, and the scope reloads once.
            host.Run("set " + Ram + "FC1L|ATB#Value 3210");
            host.Run("set " + Ram + "FCTL|ATB#Value 3210");
            Assert.Equal("True", host.Run("UploadDevice"));
            Assert.Equal(Ram + "SPD", host.Run("get MDL#ExtraDataPM|CFG#FastScope|CFG#FastChannels|PRM#Channel1|ATB#ParameterPath"));
            Assert.Equal("", host.Run("get MDL#ExtraDataPM|CFG#FastScope|CFG#FastChannels|PRM#Channel2|ATB#ParameterPath"));
            Assert.Equal(Ram + "SPD", host.Run("get MDL#ExtraDataPM|CFG#FastStandardTriggers|CFG#FastStandardTrigger1|PRM#Condition1|ATB#ParameterPath"));
            Assert.Equal(1, host.Scope.Reloads);
        }
    }
}
