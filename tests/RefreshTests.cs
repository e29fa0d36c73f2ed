/*
 * Drives a Host through its text command interface to check the two device refresh services. The
 * full refresh takes the drive's register values, its configuration file, a time stamp and the
 * device name into the parameter model. The basic mode reads register blocks and single values but
 * stores no file. Each test presets drive registers with "reg", runs the service, then reads model
 * values back with "get".
 */
using Example;
using Xunit;

namespace Tests
{
    public class RefreshTests
    {
        private const string Ram = "MDL#DeviceParameters|CFG#RAM|PRM#";
        private const string TimeStamp = "MDL#Environment|CFG#Consistency|PRM#TimeStamp|ATB#TimeStampValue";

        [Fact]
        public void RefreshTakesTheDriveValuesFilesTimeAndName()
        {
            Host host = new Host();
            host.Drive.SetFile("21.0.0.0", new byte[] { 1, 2 });
            host.Run("reg 9200 55");
            host.Run("reg 9400 9");
            // The time stamp is set to none first, so the pattern match afterwards shows the
            // refresh wrote a clock time.
            host.Run("set " + TimeStamp + " none");
            Assert.Equal("True", host.Run("RefreshConfigurationDevice"));
            Assert.Equal("55", host.Run("get " + Ram + "ACC|ATB#Value"));
            Assert.Equal("9", host.Run("get " + Ram + "RSMS|ATB#Value"));
            Assert.Matches(@"^\d\d:\d\d:\d\d$", host.Run("get " + TimeStamp));
            Assert.Equal("ATV", host.Run("get MDL#Environment|CFG#ProjectInformation|ATB#DeviceName"));
            Assert.Equal(new byte[] { 1, 2 }, host.DriveParametersManager.GetModel("DeviceParameters").GetFileContent("21.0.0.0.CONF0", "V1"));
            Assert.True(host.DriveParametersManager.ConsistencyEnabled);
            // After the service, consistency is enabled and no drive session is left open.
            Assert.Null(host.Drive.SessionId);
        }

        [Fact]
        public void BasicModeReadsBlocksAndOneByOneButStoresNoConfigurationFile()
        {
            Host host = new Host();
            host.Run("reg 9201 56");
            host.Run("reg 9210 77");
            host.Run("reg 9102 3");
            Assert.Equal("True", host.Run("RefreshConfigurationDeviceBasicMode"));
            Assert.Equal("56", host.Run("get " + Ram + "DEC|ATB#Value"));
            Assert.Equal("77", host.Run("get " + Ram + "HSP|ATB#Value"));
            Assert.Equal("3", host.Run("get " + Ram + "CNF1|ATB#Value"));
            Assert.Null(host.DriveParametersManager.GetModel("DeviceParameters").GetFileContent("21.0.0.0.CONF0", "V1"));
        }

        [Fact]
        public void BasicModeFailsWhenAnEarlierBlockIsNotRead()
        {
            Host host = new Host();
            host.Drive.RefuseRead(9200);
            host.Run("reg 9210 77");
            // Refusing the read at 9200 makes the service return False, yet 9210 is still read
            // into HSP.
            Assert.Equal("False", host.Run("RefreshConfigurationDeviceBasicMode"));
            Assert.Equal("77", host.Run("get " + Ram + "HSP|ATB#Value"));
        }

        [Fact]
        public void BasicModeKeepsAValueBeingEdited()
        {
            Host host = new Host();
            // ACC is marked as being edited, so it keeps its model value 30 although register 9200
            // holds 55, while DEC from 9201 is still taken.
            host.Run("set " + Ram + "ACC|ATB#editing true");
            host.Run("reg 9200 55");
            host.Run("reg 9201 56");
            Assert.Equal("True", host.Run("RefreshConfigurationDeviceBasicMode"));
            Assert.Equal("30", host.Run("get " + Ram + "ACC|ATB#Value"));
            Assert.Equal("56", host.Run("get " + Ram + "DEC|ATB#Value"));
        }

        [Fact]
        public void AMissingConfigurationFileFailsTheRefreshButConsistencyComesBack()
        {
            Host host = new Host();
            host.Drive.SetFile("21.0.0.0", null);
            host.Run("reg 9200 55");
            Assert.Equal("False", host.Run("RefreshConfigurationDevice"));
            // With no file on the drive the refresh returns False, and ACC keeps 30 instead of the
            // 55 in register 9200.
            Assert.Equal("30", host.Run("get " + Ram + "ACC|ATB#Value"));
            Assert.True(host.DriveParametersManager.ConsistencyEnabled);
            Assert.Null(host.Drive.SessionId);
        }
    }
}
