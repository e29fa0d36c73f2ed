// Stand-in for the host's protocols manager: the port over the simulated drive, connecting by serial
// Modbus or Modbus/TCP as the connection settings say.
using DD.ProtMgr.Architecture;

namespace DriveSimulator
{
    /// <summary>How the host reaches the drive: protocol, slave address and, for TCP, address and port.</summary>
    public partial class DriveConnectionSettings
    {
        public const string Tcp = "tcp";

        public string Protocol { get; set; }
        public byte SlaveAddress { get; set; }
        public string TcpAddress { get; set; }
        public ushort TcpPort { get; set; }
    }

    /// <summary>The protocols manager port over a <see cref="SimulatedDrive"/>.</summary>
    public partial class SimulatedProtocolsManager : IProtocolsManagerPort
    {
        public const string ModbusProtocolId = "59629a40-285f-11db-a98b-0800200c9a66";
        public const string ModbusTcpProtocolId = "59629a41-285f-11db-a98b-0800200c9a66";

        public SimulatedProtocolsManager(SimulatedDrive drive, DriveConnectionSettings settings)
        {
            Drive = drive;
            Settings = settings;
        }

        public SimulatedDrive Drive { get; private set; }
        public DriveConnectionSettings Settings { get; private set; }

        private bool IsTcp
        {
            get { return Settings.Protocol == DriveConnectionSettings.Tcp; }
        }

        public string GetWorkingPhysicalProtocol()
        {
            return IsTcp ? ModbusTcpProtocolId : ModbusProtocolId;
        }

        /// <summary>Serial: [byte slave]; TCP: [string address, ushort port, byte slave].</summary>
        public object[] GetUserConnectionInfoAsObjects()
        {
            if (IsTcp)
            {
                return new object[] { Settings.TcpAddress, Settings.TcpPort, Settings.SlaveAddress };
            }
            return new object[] { Settings.SlaveAddress };
        }

        /// <summary>(byte slave, int timeout) or (string address, ushort port, byte slave, int timeout) -> [string connectionId]; null when refused.</summary>
        public object[] Connect(params object[] connectionInfo)
        {
            bool tcp = connectionInfo[0] is string;
            if (Drive.Unreachable || tcp != IsTcp || (byte)connectionInfo[tcp ? 2 : 0] != Settings.SlaveAddress
                || tcp && ((string)connectionInfo[0] != Settings.TcpAddress || (ushort)connectionInfo[1] != Settings.TcpPort))
            {
                return null;
            }
            return new object[] { Drive.OpenSession() };
        }

        /// <summary>(string connectionId, int timeout) -> [connectionId]; null when it is not the open session.</summary>
        public object[] Disconnect(params object[] arguments)
        {
            if (Drive.Unreachable || !Drive.CloseSession(arguments[0] as string))
            {
                return null;
            }
            return new object[] { arguments[0] };
        }

        public string GetActiveProtocol()
        {
            return Drive.SessionId == null ? null : GetWorkingPhysicalProtocol();
        }

        public bool IsInTimeout()
        {
            return Drive.Unreachable;
        }

        public object[] ExecuteCommunicationService(string serviceId, params object[] arguments)
        {
            return Drive.Execute(serviceId, arguments);
        }
    }
}
