/*
 * Checks WriteSynchronizedParameter, which writes the listed parameters' model values to the
 * drive. Register 8001 reads 1 after a successful write and 0 when a write is refused.
 */
using Example;
using Xunit;

namespace Tests
{
    public class WriteParametersTests
    {
        private const string Ram = "MDL#DeviceParameters|CFG#RAM|PRM#";

        [Fact]
        public void WritesBothParametersAndSavesTheConfiguration()
        {
            Host host = new Host();
            host.Run("set " + Ram + "ACC|ATB#Value 50");
            host.Run("set " + Ram + "DEC|ATB#Value 70");
            // Here both paths share one argument, separated by a comma; ACC and DEC land in 9200
            // and 9201.
            Assert.Equal("True", host.Run("WriteSynchronizedParameter " + Ram + "ACC," + Ram + "DEC"));
            Assert.Equal("50 70 1", host.Run("reg 9200") + " " + host.Run("reg 9201") + " " + host.Run("reg 8001"));
        }

        [Fact]
        public void RefusedWriteStopsTheListWithoutSave()
        {
            Host host = new Host();
            host.Run("set " + Ram + "ACC|ATB#Value 50");
            Assert.Equal("False", host.Run("WriteSynchronizedParameter " + Ram + "ETA," + Ram + "ACC"));
            // ETA is refused first, so ACC is never written and 8001 stays 0.
            Assert.Equal("0 0", host.Run("reg 9200") + " " + host.Run("reg 8001"));
        }

        [Fact]
        public void ARefusedWriteInALaterArgumentFailsTheService()
        {
            Host host = new Host();
            // Paths given as separate arguments work too, and a refused ETA in the second argument
            // still fails the call and leaves no session.
            Assert.Equal("False", host.Run("WriteSynchronizedParameter " + Ram + "ACC " + Ram + "ETA " + Ram + "DEC"));
            Assert.Null(host.Drive.SessionId);
        }

        [Fact]
        public void EepromAccessIsGivenBackForTheNextWrite()
        {
            Host host = new Host();
            host.Run("WriteSynchronizedParameter " + Ram + "ACC");
            host.Run("set " + Ram + "ACC|ATB#Value 80");
            // The second write succeeding shows the first gave EEPROM access back.
            Assert.Equal("True", host.Run("WriteSynchronizedParameter " + Ram + "ACC"));
            Assert.Equal("80", host.Run("reg 9200"));
        }
    }
}
