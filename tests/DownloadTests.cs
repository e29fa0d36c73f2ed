/*
 * Tests the download services against the simulated drive. HostWithModel puts ACC, DEC and HSP
 * values and a configuration file into the model, then a download service runs. Reg reads back the
 * drive register at the address the model gives for each parameter. The refusal cases set up a
 * running motor, a SIU mismatch or a user profile without the download right, then check that
 * nothing reached the drive.
 */
using ArchitectureLayer.Architecture;
using Example;
using Xunit;

namespace Tests
{
    public class DownloadTests
    {
        private const string Ram = "MDL#DeviceParameters|CFG#RAM|PRM#";

        /// <summary>The drive register of a RAM parameter, at the model's address for it.</summary>
        private static string Reg(Host host, string parameter, string value = "")
        {
            // The inner get returns the parameter's mbAddress, so the outer command becomes "reg
            // <address> <value>". The tests use the empty default as a read and a given value as a
            // write.
            return host.Run("reg " + host.Run("get " + Ram + parameter + "|ATB#mbAddress") + " " + value);
        }

        private static Host HostWithModel()
        {
            Host host = new Host();
            host.Run("set " + Ram + "ACC|ATB#Value 55");
            host.Run("set " + Ram + "DEC|ATB#Value 66");
            host.Run("set " + Ram + "HSP|ATB#Value 500");
            // Stores config-text as the CONF0 file under 21.0.0.0. A full download is expected to
            // put it in the drive file read back by drivefile.
            host.Run("file 21.0.0.0.CONF0 config-text");
            return host;
        }

        [Fact]
        public void DownloadWritesValuesAndFile()
        {
            Host host = HostWithModel();
            Assert.Equal("True", host.Run("DownloadDevice"));
            Assert.Equal("55 66 config-text", Reg(host, "ACC") + " " + Reg(host, "DEC") + " " + host.Run("drivefile 21.0.0.0"));
        }

        [Fact]
        public void BasicModeWritesBlockAndOneByOneParameters()
        {
            Host host = HostWithModel();
            Assert.Equal("True", host.Run("DownloadDeviceBasicMode"));
            Assert.Equal("55 66 500", Reg(host, "ACC") + " " + Reg(host, "DEC") + " " + Reg(host, "HSP"));
        }

        [Fact]
        public void BasicModeFailsWhenAnEarlierBlockIsRefused()
        {
            Host host = HostWithModel();
            // Moving ACC's mbAddress to 3250 makes the block holding ACC fail. DEC is still
            // expected at 66 while the whole service reports False.
            host.Run("set " + Ram + "ACC|ATB#mbAddress 3250");
            Assert.Equal("False", host.Run("DownloadDeviceBasicMode"));
            Assert.Equal("66", Reg(host, "DEC"));
        }

        [Fact]
        public void RunningMotorRefusesDownload()
        {
            Host host = HostWithModel();
            Reg(host, "ETI", "0x0010");
            Assert.Equal("False", host.Run("DownloadDevice"));
            // Neither the register nor the file may change. ACC stays 0 and drivefile returns an
            // empty string, which gives the expected "0 ".
            Assert.Equal("0 ", Reg(host, "ACC") + " " + host.Run("drivefile 21.0.0.0"));
        }

        [Fact]
        public void SiuMismatchRefusesDownload()
        {
            Host host = HostWithModel();
            Reg(host, "SIU", "1");
            Assert.Equal("False", host.Run("DownloadDevice"));
            Assert.Equal("0", Reg(host, "ACC"));
        }

        [Fact]
        public void ProfileWithoutDownloadRightRefusesDownload()
        {
            Host host = HostWithModel();
            // The profile carries only the upload transfer right, so the basic-mode download must
            // be refused before ACC is written.
            host.Kernel.ElementsProvider.Register(Host.DomainId + "#UserProfile", new UserProfile(new[] { UserProfile._UploadTransfer }));
            Assert.Equal("False", host.Run("DownloadDeviceBasicMode"));
            Assert.Equal("0", Reg(host, "ACC"));
        }
    }
}
