/*
 * Tests the drive command services through the simulated host. Each test connects the command
 * service through Connected, runs any set-up commands, then runs one command service and checks
 * its result string against drive registers or model attributes read back through host.Run. The
 * constants are model element ids the tests write or read; States is only a prefix, and each test
 * completes it with a parameter and an attribute. A refused command is set up by writing 1 to
 * register 7108, with the ByPS3 state chosen before the call.
 */
using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Command;
using Example;
using Xunit;

namespace Tests
{
    public class CommandTests
    {
        private const string Value = "MDL#Environment|CFG#ATVCommandState|PRM#Command_Value|ATB#command.value";
        private const string Disconnect = "MDL#Environment|CFG#ATVCommandState|PRM#Command_Disconnect|ATB#command.state";
        private const string ByPS3 = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#DeviceControledByPS3|ATB#value";
        private const string States = "MDL#Environment|CFG#CommandStates|PRM#Command.";
        private const string PS2K = "MDL#DeviceParameters|CFG#RAM|PRM#PS2K|ATB#Value";

        /// <summary>
        /// Fails the test at once unless ConnectCommandService returns True, so every later check
        /// runs on a connected session. The set-up commands then run in the given order, and their
        /// results are ignored.
        /// </summary>
        private static Host Connected(params string[] commands)
        {
            Host host = new Host();
            Assert.Equal("True", host.Run("ConnectCommandService"));
            foreach (string command in commands)
            {
                host.Run(command);
            }
            return host;
        }

        [Fact]
        public void ConnectLocksTheDrive()
        {
            Host host = Connected();
            // A nonzero lock id at index 1 shows that connecting also locked the drive.
            Assert.NotEqual(0, host.Drive.GetLockId(1));
        }

        [Fact]
        public void CommandValueWritesLfr()
        {
            Host host = Connected("set " + Value + " 1500");
            // The 1500 set on the Value element before the call is expected unchanged in register
            // 7102.
            Assert.Equal("True", host.Run("CommandValueService"));
            Assert.Equal("1500", host.Run("reg 7102"));
        }

        [Fact]
        public void RunStartsTheMotor()
        {
            Host host = Connected();
            Assert.Equal("True", host.Run("RunCommandService"));
            // Run is checked three ways: registers 9103 and 7105, and the PS2K model value,
            // expected at 1.
            Assert.Equal("16", host.Run("reg 9103"));
            Assert.Equal("8192", host.Run("reg 7105"));
            Assert.Equal("1", host.Run("get " + PS2K));
        }

        [Fact]
        public void ReverseThenForward()
        {
            // Run comes first so that the direction changes apply to a started motor. Register
            // 7101 is expected at 5 after reverse and back at 1 after forward.
            Host host = Connected("RunCommandService");
            Assert.Equal("True", host.Run("ReverseCommandService"));
            Assert.Equal("5", host.Run("reg 7101"));
            Assert.Equal("True", host.Run("ForwardCommandService"));
            Assert.Equal("1", host.Run("reg 7101"));
        }

        [Fact]
        public void BackgroundRewritesLfrAndFollowsRrs()
        {
            // The first background pass is only set-up. Register 7102 is then zeroed, so the
            // second pass must write 1500 again for the check to hold.
            Host host = Connected("set " + Value + " 1500", "CommandBackgroundService", "reg 7102 0");
            Assert.Equal("True", host.Run("CommandBackgroundService"));
            Assert.Equal("1500", host.Run("reg 7102"));
            host.Run("reg 7106 0");
            // Synchronized is set to YES so that ReadSynchronizedParameter reads RRS from the
            // drive. With register 7106 cleared, reverse is then expected not allowed and the
            // forward state on.
            host.Run("set MDL#Environment|CFG#States|CFG#ApplicativeStates|PRM#Synchronized|ATB#value YES");
            Assert.Equal("True", host.Run("ReadSynchronizedParameter MDL#DeviceParameters|CFG#RAM|PRM#RRS"));
            Assert.Equal("False", host.Run("get " + States + "ReverseAllowed|ATB#command.state"));
            Assert.Equal("True", host.Run("get " + States + "ForwardState|ATB#command.state"));
        }

        [Fact]
        public void StopStopsTheMotor()
        {
            Host host = Connected("RunCommandService");
            // Stop is expected to bring both register 7101 and register 9103 to 0.
            Assert.Equal("True", host.Run("StopCommandService"));
            Assert.Equal("0", host.Run("reg 7101"));
            Assert.Equal("0", host.Run("reg 9103"));
        }

        [Fact]
        public void ResetClearsTheFault()
        {
            // Register 7104 is set to 2 before the reset and must read 0 afterwards.
            Host host = Connected("reg 7104 2");
            Assert.Equal("True", host.Run("ResetCommandService"));
            Assert.Equal("0", host.Run("reg 7104"));
        }

        [Fact]
        public void DisconnectWhileRunningStopsUnlocksAndDisconnects()
        {
            Host host = Connected("RunCommandService");
            // The disconnect must stop the motor as well as close the session, so SessionId ends
            // null.
            Assert.Equal("True", host.Run("DisconnectCommandService"));
            Assert.Equal("0", host.Run("reg 7101"));
            Assert.Null(host.Drive.SessionId);
        }

        [Fact]
        public void DisconnectDuringALostLinkLetsConnectAgain()
        {
            Host host = Connected();
            // While Unreachable is set, the simulated protocols manager returns null for both
            // Connect and Disconnect. The disconnect service must still report True here, and a
            // new connect must succeed once the drive answers again.
            host.Drive.Unreachable = true;
            Assert.Equal("True", host.Run("DisconnectCommandService"));
            host.Drive.Unreachable = false;
            Assert.Equal("True", host.Run("ConnectCommandService"));
        }

        [Fact]
        public void RefusedRunWarnsAndAsksDisconnect()
        {
            // With the refusal set up and ByPS3 false, the refused run must leave PS2K at 0 and
            // raise the Disconnect request.
            Host host = Connected("reg 7108 1", "set " + ByPS3 + " false");
            Assert.Equal("False", host.Run("RunCommandService"));
            Assert.Equal("0", host.Run("get " + PS2K));
            Assert.Equal("True", host.Run("get " + Disconnect));
        }

        [Fact]
        public void RefusedCommandsWithoutTheEnvironmentModelFail()
        {
            Host host = Connected("reg 7108 1");
            // Registering null under the environment parameters manager's id takes the environment
            // model away. Each service, built directly on the device, must then give false as its
            // first result.
            host.Kernel.ElementsProvider.Register(host.EnvironmentParametersManager.PMId, null);
            Assert.Equal(false, new CommandRunService(host.Device).Execute()[0]);
            Assert.Equal(false, new CommandReverseService(host.Device).Execute()[0]);
            Assert.Equal(false, new CommandForwardService(host.Device).Execute()[0]);
            Assert.Equal(false, new CommandResetService(host.Device).Execute()[0]);
        }

        [Fact]
        public void RefusedForwardKeepsModelWithoutWarningWhenControlledByPS3()
        {
            // Reverse runs before the refusal is set up, so PS2K holds 5. With ByPS3 true, the
            // refused forward must keep that 5 and leave Disconnect False.
            Host host = Connected("RunCommandService", "ReverseCommandService", "reg 7108 1", "set " + ByPS3 + " true");
            Assert.Equal("False", host.Run("ForwardCommandService"));
            Assert.Equal("5", host.Run("get " + PS2K));
            Assert.Equal("False", host.Run("get " + Disconnect));
        }
    }
}
