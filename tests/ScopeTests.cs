/*
 * Checks the scope services run through a Host: configuring the scope, forcing a trigger and
 * starting an acquisition whose channel, trigger and mode settings land in drive registers 15001
 * to 15016. A reply is the result followed by a space and a message, so a success with no message
 * reads "True ". In the refusal cases a preset register must keep its value.
 */
using System.Linq;
using Example;
using Xunit;

namespace Tests
{
    public class ScopeTests
    {
        private const string Ram = "MDL#DeviceParameters|CFG#RAM|PRM#";

        [Fact]
        public void ConfigureAndForceTriggerReturnTrue()
        {
            Host host = new Host();
            Assert.Equal("True ", host.Run("DeviceConfigureScope scope=FastScope"));
            Assert.Equal("True ", host.Run("DeviceForceTriggerStart"));
            Assert.Equal("True ", host.Run("DeviceForceTriggerStop"));
        }

        [Fact]
        public void StartAcquisitionWritesChannelsTriggerAndMode()
        {
            Host host = new Host();
            // SPD and CUR end up in FC1L and FC2L as 3210 and 3211, the trigger on SPD puts 3210
            // in FCTL, value1 becomes FVL1, and Single mode gives FCMD 1.
            Assert.Equal("True ", host.Run("DeviceStartAcquisition channel1=" + Ram + "SPD channel2=" + Ram + "CUR rate=500 trigger="
                + Ram + "SPD type=GrowingEdge value1=100 mode=Single"));
            // FCMD mode, FC1L, FC2L, FC3L, FTBA raw, FVL1, FCTL
            Assert.Equal(new[] { "1", "3210", "3211", "0", "1", "100", "3210" },
                new[] { 15001, 15002, 15003, 15004, 15009, 15014, 15016 }.Select(a => host.Run("reg " + a)));
            Assert.Equal("ExecutionSucceeded", host.Run("get MDL#ExtraDataPM|CFG#ScopeServices|ATB#SystemStartAcquisition"));
        }

        [Fact]
        public void StartAcquisitionWithoutChannelsWritesNothing()
        {
            Host host = new Host();
            host.Run("reg 15002 7");
            Assert.Equal("False One or more channels has not been configured.",
                host.Run("DeviceStartAcquisition trigger=" + Ram + "SPD type=GrowingEdge mode=Auto"));
            // Register 15002 was preset to 7 and keeps it, so nothing was written.
            Assert.Equal("7", host.Run("reg 15002"));
        }

        [Fact]
        public void TriggerPathThatIsNoParameterIsRefused()
        {
            Host host = new Host();
            host.Run("reg 15001 2");
            Assert.Equal("False Error in configuring trigger data",
                host.Run("DeviceStartAcquisition channel1=" + Ram + "SPD trigger=" + Ram + "FCMD|ATB#Value"));
            Assert.Equal("2", host.Run("reg 15001"));
            // A trigger path ending in an attribute is refused before FCMD or register 8001 is
            // touched.
            Assert.Equal("0", host.Run("reg 8001"));
        }

        [Fact]
        public void FastScopeWithoutItsTriggerSetIsRefused()
        {
            Host host = new Host();
            host.Run("reg 15001 2");
            Assert.Equal("False Scope Trigger not Configured",
                host.Run("DeviceStartAcquisition channel1=" + Ram + "SPD trigger=" + Ram + "SPD type=GrowingEdge display=Other"));
            // A window with no fast scope settings at all.
            host.Scope.Attributes.ScopeConfig.ScopeSubConfigDic.Remove("FastScope");
            // The same message comes both with display=Other and after the FastScope entry is
            // removed from the window's settings.
            Assert.Equal("False Scope Trigger not Configured", host.Run("DeviceStartAcquisition"));
            Assert.Equal("2", host.Run("reg 15001"));
        }
    }
}
