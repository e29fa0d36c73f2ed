/*
 * Checks the services that bracket a connected session. BeforeConnectedMode opens the link and
 * sets the connection status, and AfterConnectedMode closes it and clears the states. Results are
 * read as strings through host.Run, and the drive's SessionId shows whether a session is open.
 */
using Example;
using Xunit;

namespace Tests
{
    public class ConnectionModesTests
    {
        private const string Status = "MDL#Environment|CFG#ApplicativeStates|PRM#ConnexionStatus|ATB#value";
        private const string InFault = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#InFault|ATB#value";
        private const string LocalForcing = "MDL#Environment|CFG#ATVCommandState|PRM#State_LocalForcingActive|ATB#command.state";

        [Fact]
        public void BeforeConnectedModeConnectsTheSharedTools()
        {
            Host host = new Host();
            Assert.Equal("True", host.Run("BeforeConnectedMode"));
            // A successful connect must leave ConnexionStatus at 1 with a session open.
            Assert.Equal("1", host.Run("get " + Status));
            Assert.NotNull(host.Drive.SessionId);
        }

        [Fact]
        public void AfterConnectedModeDisconnectsAndClearsTheStates()
        {
            Host host = new Host();
            host.Run("BeforeConnectedMode");
            // InFault and local forcing are set True first so that AfterConnectedMode's clearing
            // can be seen. Its result is an empty string, and the status is expected at 4
            // afterwards.
            host.Run("set " + InFault + " True");
            host.Run("set " + LocalForcing + " True");
            Assert.Equal("", host.Run("AfterConnectedMode"));
            Assert.Null(host.Drive.SessionId);
            Assert.Equal("4", host.Run("get " + Status));
            Assert.Equal("False", host.Run("get " + InFault));
            Assert.Equal("False", host.Run("get " + LocalForcing));
        }

        [Fact]
        public void BeforeConnectedModeReusesAnOpenLink()
        {
            Host host = new Host();
            host.Run("BeforeConnectedMode");
            string session = host.Drive.SessionId;
            // A second BeforeConnectedMode must keep the same session id, and one
            // AfterConnectedMode is still enough to close it.
            Assert.Equal("True", host.Run("BeforeConnectedMode"));
            Assert.Equal(session, host.Drive.SessionId);
            host.Run("AfterConnectedMode");
            Assert.Null(host.Drive.SessionId);
        }

        [Fact]
        public void UseCaseWithoutUnlockServiceStillConnects()
        {
            Host host = new Host();
            // Project.Upload is the use case named here as having no unlock service, and the
            // connection must still open.
            host.Run("set MDL#Environment|CFG#States|CFG#ApplicativeStates|ATB#CurrentUC Project.Upload");
            Assert.Equal("True", host.Run("BeforeConnectedMode"));
            Assert.NotNull(host.Drive.SessionId);
        }

        [Fact]
        public void UnreachableDriveFailsWithStatusAtZero()
        {
            Host host = new Host();
            // With the drive unreachable, the simulated Connect returns null, so the service fails
            // and the status must stay 0.
            host.Drive.Unreachable = true;
            Assert.Equal("False", host.Run("BeforeConnectedMode"));
            Assert.Equal("0", host.Run("get " + Status));
        }
    }
}
