/*
 * Tests reading parameters from the drive and the shared connection of the Modbus service tools. A
 * read is refused unless the model is synchronized, and owners of ServiceToolsModbusATV71 share
 * one session and its lock. A slave address set on the connection tools allows a TCP connect, and
 * a lost link leaves the model untouched until the drive answers again.
 */
using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using DriveSimulator;
using Example;
using Xunit;

namespace Tests
{
    public class ReadParametersTests
    {
        private const string Ram = "MDL#DeviceParameters|CFG#RAM|PRM#";
        private const string Synchronized = "MDL#Environment|CFG#States|CFG#ApplicativeStates|PRM#Synchronized|ATB#value";

        [Fact]
        public void ReadsTheDriveValuesOnlyWhenSynchronized()
        {
            Host host = new Host();
            host.Run("reg 9200 55");
            host.Run("reg 9201 77");
            // Synchronized is not set yet, so the read reports False and ACC keeps its model value
            // 30 rather than the 55 in register 9200.
            Assert.Equal("False", host.Run("ReadSynchronizedParameter " + Ram + "ACC " + Ram + "DEC"));
            Assert.Equal("30", host.Run("get " + Ram + "ACC|ATB#Value"));

            host.Run("set " + Synchronized + " YES");
            // This time the ids are joined by a comma instead of a space, and the session must be
            // closed again after the read.
            Assert.Equal("True", host.Run("ReadSynchronizedParameter " + Ram + "ACC," + Ram + "DEC"));
            Assert.Equal("55", host.Run("get " + Ram + "ACC|ATB#Value"));
            Assert.Equal("77", host.Run("get " + Ram + "DEC|ATB#Value"));
            Assert.Null(host.Drive.SessionId);
        }

        [Fact]
        public void OwnersShareOneSessionAndItsLock()
        {
            Host host = new Host();
            ServiceToolsModbusATV71 first = new ServiceToolsModbusATV71("first", host.Device);
            ServiceToolsModbusATV71 second = new ServiceToolsModbusATV71("second", host.Device);
            Assert.True(first.Connect());
            Assert.True(second.Connect());
            // Two owners connecting through the same device get the same connection id, so the
            // simulated drive holds a single session.
            Assert.Equal(first.ConnectionId, second.ConnectionId);

            Assert.True(first.LockDevice(LockStates.Command));
            Assert.NotEqual(0, first.LockId);
            // The lock taken by the first owner is the one the drive reports at index 0.
            Assert.Equal(first.LockId, host.Drive.GetLockId(0));

            Assert.True(first.UnlockDevice());
            Assert.True(first.Disconnect());
            // The first owner's Disconnect must leave the session open for the second, and only
            // the last disconnect clears SessionId.
            Assert.Equal(second.ConnectionId, host.Drive.SessionId);
            Assert.True(second.Disconnect());
            Assert.Null(host.Drive.SessionId);
        }

        [Fact]
        public void ASetSlaveAddressConnectsOverTcp()
        {
            Host host = new Host();
            ((SimulatedProtocolsManager)host.Device.ProtocolsManager).Settings.Protocol = DriveConnectionSettings.Tcp;
            ConnectionToolsModbus connectionTools = new ConnectionToolsModbus(host.Kernel, host.Device.ProtocolsManager);
            Assert.True(connectionTools.SetSlaveAddress(1));
            Assert.True(new ServiceToolsModbusATV71("owner", host.Device, connectionTools).Connect());
            Assert.NotNull(host.Drive.SessionId);
        }

        [Fact]
        public void ALostLinkReadsNothingUntilTheDriveAnswersAgain()
        {
            Host host = new Host();
            host.Run("set " + Synchronized + " YES");
            host.Run("reg 9200 55");
            // While the drive is unreachable, the read must fail and keep ACC at 30. Once it is
            // reachable again, the same read brings in 55.
            host.Drive.Unreachable = true;
            Assert.Equal("False", host.Run("ReadSynchronizedParameter " + Ram + "ACC"));
            Assert.Equal("30", host.Run("get " + Ram + "ACC|ATB#Value"));

            host.Drive.Unreachable = false;
            Assert.Equal("True", host.Run("ReadSynchronizedParameter " + Ram + "ACC"));
            Assert.Equal("55", host.Run("get " + Ram + "ACC|ATB#Value"));
        }
    }
}
