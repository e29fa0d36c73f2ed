/*
 * Runs the StatesSynchronization step against preset drive status registers and checks the flags
 * under Environment DeviceStates, the reset command state and the command panel's fault values.
 * The step returns True when the drive was read and False when it is unreachable.
 */
using Example;
using Xunit;

namespace Tests
{
    public class StatesSynchronizationTests
    {
        private const string States = "get MDL#Environment|CFG#States|CFG#DeviceStates|PRM#";
        private const string Panel = "get MDL#DeviceParameters|CFG#CommandPanel|PRM#";

        [Fact]
        public void DriveStatesReachTheModelAndThePanel()
        {
            Host host = new Host();
            host.Run("reg 3201 0x0037");
            host.Run("reg 7104 0x0004");
            Assert.Equal("True", host.Run("step StatesSynchronization"));
            Assert.Equal("True", host.Run(States + "MotorRunning|ATB#value"));
            Assert.Equal("False", host.Run(States + "InFault|ATB#value"));
            Assert.Equal("True", host.Run(States + "RunningForward|ATB#value"));

            // Second pass: with new values in 7104, 7121 and 3201 the drive reads as faulted,
            // forward running is cleared, reset becomes allowed and the panel shows OCF.
            host.Run("reg 7104 0x0002");
            host.Run("reg 7121 9");
            host.Run("reg 3201 0x8037");
            Assert.Equal("True", host.Run("step StatesSynchronization"));
            Assert.Equal("True", host.Run(States + "InFault|ATB#value"));
            Assert.Equal("False", host.Run(States + "RunningForward|ATB#value"));
            Assert.Equal("True", host.Run("get MDL#Environment|CFG#ATVCommandState|PRM#State_ResetAllowed|ATB#command.state"));
            Assert.Equal("OCF", host.Run(Panel + "CurrentFault|ATB#Value"));
        }

        [Fact]
        public void PanelFaultWithoutFaultBitForcesTheFault()
        {
            Host host = new Host();
            // Only panel register 3240 is set, yet the step shows the panel as FLT and forces
            // InFault to True.
            host.Run("reg 3240 13");
            Assert.Equal("True", host.Run("step StatesSynchronization"));
            Assert.Equal("FLT", host.Run(Panel + "HMIS|ATB#Value"));
            Assert.Equal("True", host.Run(States + "InFault|ATB#value"));
        }

        [Fact]
        public void UnreachableDriveLeavesTheStates()
        {
            Host host = new Host();
            host.Drive.Unreachable = true;
            host.Run("reg 7104 0x0006");
            // Against an unreachable drive the step returns False, and MotorRunning keeps False
            // although 7104 was changed.
            Assert.Equal("False", host.Run("step StatesSynchronization"));
            Assert.Equal("False", host.Run(States + "MotorRunning|ATB#value"));
        }
    }
}
