using System;
using System.Globalization;
using System.Collections.Generic;

using log4net;

using ArchitectureLayer.Architecture;

using DD.ProtMgr.Architecture;

using ATV71Dtm.Drive.DeviceServices.Common.Tools;

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools
{
    /// <summary>
    /// Connection tools implementation for the modbus protocols.
    /// </summary>
    public class ConnectionToolsModbus : ConnectionTools
    {
        #region Class OwnerConnectionData

        /// <summary>
        /// Store the informations specific to each owner.
        /// <para>
        /// Contains a counter for connections, the last locking status and the lock id/configuration index
        /// (see locking introduced in version 1.1.0 for protocol ITS).
        /// </para>
        /// </summary>
        protected class OwnerConnectionData
        {
            #region Private members

            private int connectionsCount;

            private LockStates lockStates;
            private bool isLocked;
            private ushort lockId;
            private ushort lockedConfigurationIndex;

            #endregion

            #region Accessors

            /// <summary>
            /// Get/set the number of device connected from the current owner.
            /// </summary>
            public int ConnectionsCount
            {
                get
                {
                    return connectionsCount;
                }
                set
                {
                    connectionsCount = value;
                }
            }

            /// <summary>
            /// Get/set the last locking status state.
            /// </summary>
            public LockStates LockStates
            {
                get
                {
                    return lockStates;
                }
                set
                {
                    lockStates = value;
                }
            }

            /// <summary>
            /// Get/set the last locking status.
            /// </summary>
            public bool IsLocked
            {
                get
                {
                    return isLocked;
                }
                set
                {
                    isLocked = value;
                }
            }

            /// <summary>
            /// Get/set the last lock id.
            /// </summary>
            public ushort LockId
            {
                get
                {
                    return lockId;
                }
                set
                {
                    lockId = value;
                }
            }

            /// <summary>
            /// Get/set the configuration index of lock (lock id).
            /// </summary>
            public ushort LockedConfigurationIndex
            {
                get
                {
                    return lockedConfigurationIndex;
                }
                set
                {
                    lockedConfigurationIndex = value;
                }
            }

            #endregion

        }

        #endregion

        #region Private constants

        private const string _FunctionNameConnect = "Connect";
        private const string _FunctionNameDisconnect = "Disconnect";

        private const string _FunctionNameLockDevice = "LockDevice";
        private const string _FunctionNameUnlockDevice = "UnlockDevice";

        private const string _FunctionNameCheckConnectionClosed = "CheckConnectionClosed";

        private const string _ParameterNameOwnerId = "ownerId";

        private const string _ErrorMsgParameterCanNotBeNullOrEmpty = "{0}-{1} : parameter \"{2}\" can not be null.";
        private const string _ErrorMsgCanNotDisconnectBecauseNotConnected = "{0}-{1} : \"{2}\" can not disconnect because it is not connected.";
        private const string _ErrorMsgCanNotDisconnectBecauseNotUnlocked = "{0}-{1} : \"{2}\" can not disconnect because it is not unlocked.";
        private const string _ErrorMsgCanNotLockBecauseNotConnected = "{0}-{1} : \"{2}\" can not lock because it is not connected.";
        private const string _ErrorMsgCanNotUnlockBecauseNotConnected = "{0}-{1} : \"{2}\" can not unlock because it is not connected.";
        private const string _ErrorMsgCanNotUnlockBecauseNotLocked = "{0}-{1} : \"{2}\" can not unlock because it is not locked.";

        // protocol identifiers
        private const string _ModbusId = "59629a40-285f-11db-a98b-0800200c9a66";
        public const string _ModbusTCPId = "59629a41-285f-11db-a98b-0800200c9a66";

        /// <summary>
        /// Positions of fields in the object arrays returned by GetUserConnectionInfoAsObjects for
        /// each protocol.
        /// </summary>
        const int _ModbusConnectionDataSlaveAddressIndex = 0;
        const int _ModbusTCPConnectionDataIpAddressIndex = 0;
        const int _ModbusTCPConnectionDataTcpPortIndex = 1;
        const int _ModbusTCPConnectionDataSlaveAddressIndex = 2;
        /// <summary>
        /// Address used when no user address is set and no session is open; also restored after a
        /// successful disconnect.
        /// </summary>
        const byte _ModbusConnectionDataSlaveAddressDefault = 248;

        /// <summary>
        /// Default modbus/TCP service port.
        /// </summary>
        const ushort _ModbusTCPDefaultPort = 502;

        /// <summary>
        /// Connection counter for disconnection management.
        /// </summary>
        const int _NoConnectionCount = 0;

        /// <summary>
        /// Default connection request timeout.
        /// </summary>
        public const int _CommunicationRequestTimeOut = 30000;

        /// <summary>
        /// index of the connection id from Connect results
        /// </summary>
        const int _ModbusConnectionResultConnectionIdIndex = 0;

        /// <summary>
        /// index of the id from Disconnect results
        /// </summary>
        const int _ModbusDisconnectionResultIdIndex = 0;

        const int _OwnerConnectionEmptyCount = 0;
        const int _OwnerConnectionOneCount = 1;
        const int _OwnerConnectionDatasEmptyCount = 0;

        /// <summary>
        /// First and last configuration index of the lock id table.
        /// </summary>
        const ushort _FirstConfigurationLockIdIndex = 1;
        /// <summary>
        /// Configuration indexes accepted by the lock id table; index 0 is mapped onto the first
        /// slot.
        /// </summary>
        const ushort _LastConfigurationLockIdIndex = 3;

        #endregion

        #region Protected constants

        /// <summary>
        /// service identifier for lock device/
        /// </summary>
        const string _LockDeviceServiceId = "LOCK_DEVICE";

        /// <summary>
        /// global lock device state mask value to test the protocol support (ITS version 1.1.0).
        /// </summary>
        private const LockStates _NullLockStates = LockStates.NullLockStates;

        /// <summary>
        /// global lock device state int value to test the protocol support (ITS version 1.1.0).
        /// </summary>
        private const int _NullLockStatesValue = (int)_NullLockStates;

        /// <summary>
        /// null lock id value to test the protocol support (ITS version 1.1.0).
        /// </summary>
        public const ushort _NullLockId = 0;

        /// <summary>
        /// index of the lock information results in the returned array
        /// </summary>
        private const int _LockResultSenderIdIndex = 1;
        /// <summary>
        /// Lock service replies put the success flag at index 0 and the lock id at index 1.
        /// </summary>
        private const int _LockResultResultIndex = 0;

        /// <summary>
        /// configuration index value that make or retrieve the lock even if more than one configuration were set in the lock.
        /// </summary>
        private const ushort _NullConfigurationIndex = 0;

        #endregion

        #region Protected debug messages

        /// <summary>
        /// Debug format message to display the result of the Connect call.
        /// </summary>
        protected const string _InformationMsgProtocolManagerConnectArgumentsDebugFormat =
            "{0}-{1} : information : call to ProtocolsManager.Connect with arguments for \"{2}\":\r\n" +
            "    modbus address = \"{3}\"\r\n" +
            "    time out       = \"{4}\"";

        /// <summary>
        /// Debug format message to display the result of the Connect call.
        /// </summary>
        protected const string _InformationMsgProtocolManagerConnectReturnDebugFormat = "{0}-{1} : information : return from ProtocolsManager.Connect for \"{2}\" with data = \"{3}\"";

        /// <summary>
        /// Debug format message to display the result of the Disconnect call.
        /// </summary>
        protected const string _InformationMsgProtocolManagerDisconnectArgumentsDebugFormat =
            "{0}-{1} : information : call to ProtocolsManager.Disconnect for \"{2}\" with arguments :\r\n" +
            "    connection id = \"{3}\"\r\n" +
            "    time out      = \"{4}\"";

        /// <summary>
        /// Debug format message to display the result of the Disconnect call.
        /// </summary>
        protected const string _InformationMsgProtocolManagerDisconnectReturnDebugFormat = "{0}-{1} : information : return from ProtocolsManager.Disconnect for \"{2}\" with data = \"{3}\"";

        /// <summary>
        /// Debug format message to display the arguments of the ExecuteCommunicationService call to lock the device.
        /// </summary>
        protected const string _InformationMsgExecuteLockDeviceServiceArgumentsDebugFormat =
            "{0}-{1} : information : call to ExecuteCommunicationService with arguments :\r\n" +
            "    service id            = \"{2}\"\r\n" +
            "    connection id         = \"{3}\"\r\n" +
            "    lock id               = \"{4}\"\r\n" +
            "    configuration id      = \"{5}\"\r\n" +
            "    write command         = \"{6}\"\r\n" +
            "    write reference       = \"{7}\"\r\n" +
            "    write parameters      = \"{8}\"\r\n" +
            "    read/write parameters = \"{9}\"\r\n" +
            "    ask lock              = \"{10}\"\r\n" +
            "    disable consistency   = \"{11}\"\r\n" +
            "    time out              = \"{12}\"";

        /// <summary>
        /// Debug format message to display the result of the ExecuteCommunicationService call to lock the device.
        /// </summary>
        protected const string _InformationMsgExecuteCommunicationServiceResultDebugFormat = "{0}-{1} : information : return from ExecuteCommunicationService \"{2}\" with data = \"{3}\"";

        /// <summary>
        /// Error debug format message if a connection is not closed by owners.
        /// </summary>
        protected const string _ErrorMsgConnectionLockRemaining = "{0}-{1} : error : a lock remains for \"{2}\".";

        /// <summary>
        /// Error debug format message if a connection is not closed by owners.
        /// </summary>
        protected const string _ErrorMsgConnectionsRemaining = "{0}-{1} : error : \"{3}\" remainings connections for \"{2}\".";

        protected const string _InformationMsgBeginOwnerConnection = "{0}-{1} : information : connect for \"{2}\" : begin.";
        protected const string _InformationMsgOwnerConnectionDone = "{0}-{1} : information : Connect for \"{2}\" : done.";
        protected const string _ErrorMsgOwnerConnectionFailed = "{0}-{1} : error : Connect for \"{2}\" : failed.";
        protected const string _InformationMsgEndOwnerConnection = "{0}-{1} : information : connect for \"{2}\" : end.";

        protected const string _InformationMsgBeginOwnerDisconnection = "{0}-{1} : information : disconnect for \"{2}\" : begin.";
        protected const string _InformationMsgOwnerDisconnectionDone = "{0}-{1} : information : disconnect for \"{2}\" : done.";
        protected const string _ErrorMsgOwnerDisconnectionFailed = "{0}-{1} : error : disconnect for \"{2}\" : failed.";
        protected const string _InformationMsgEndOwnerDisconnection = "{0}-{1} : information : disconnect for \"{2}\" : end.";

        protected const string _InformationMsgBeginLockDevice = "{0}-{1} : information : lock device : begin.";
        protected const string _InformationMsgLockDeviceDone = "{0}-{1} : information : device locked with \"{2}\".";
        protected const string _ErrorMsgLockDeviceFailed = "{0}-{1} : error : lock device : failed.";
        protected const string _InformationMsgEndLockDevice = "{0}-{1} : information : lock device : end.";

        protected const string _InformationMsgBeginAskLockDevice = "{0}-{1} : information : lock device for \"{2}\" with states \"{3}\" and configuration \"{4}\" : begin.";
        protected const string _InformationMsgAskLockDeviceDone = "{0}-{1} : information : lock device for \"{2}\" : done.";
        protected const string _InformationMsgAskLockDeviceFailed = "{0}-{1} : information : lock device for \"{2}\" : Failed.";
        protected const string _InformationMsgEndAskLockDevice = "{0}-{1} : information : lock device for \"{2}\" : end.";

        protected const string _InformationMsgBeginUnlockDevice = "{0}-{1} : information : unlock device for \"{2}\" : begin.";
        protected const string _ErrorMsgUnlockDeviceFailed = "{0}-{1} : error : unlock device for \"{2}\" : failed.";
        protected const string _InformationMsgUnlockDeviceDone = "{0}-{1} : information : unlock device for \"{2}\" : done.";
        protected const string _InformationMsgEndUnlockDevice = "{0}-{1} : information : unlock device for \"{2}\" : end.";

        #endregion

        #region Private fields

        /// <summary>
        /// Provide locking on multi threaded code for global access.
        /// </summary>
        private readonly object lockObject = new object();

        /// <summary>
        /// Provide locking on the communication requests.
        /// </summary>
        protected readonly object communicationLockObject = new object();

        /// <summary>
        /// current modbus address of the connection channel.
        /// </summary>
        private byte userSlaveAddress = _ModbusConnectionDataSlaveAddressDefault;

        /// <summary>
        /// used modbus address of the connection channel.
        /// </summary>
        private byte usedSlaveAddress = _ModbusConnectionDataSlaveAddressDefault;

        /// <summary>
        /// connection identifier
        /// </summary>
        private string connectionId;

        /// <summary>
        /// The current protocol id
        /// </summary>
        private string currentProtocolId;

        /// <summary>
        /// True if user define a slave address before a connection
        /// </summary>
        private bool hasUserSlaveAddress = false;

        /// <summary>
        /// Data by owner
        /// </summary>
        private readonly Dictionary<string, OwnerConnectionData> ownerConnectionDatas = new Dictionary<string, OwnerConnectionData>();

        /// <summary>
        /// Connection counter
        /// </summary>
        private long connectionCounter = 0;

        /// <summary>
        /// Set to 1 so that Disconnect unlocks an owner locked on its last connection
        /// </summary>
        private int unlockOnDisconnect = 0;

        /// <summary>
        /// Table for lock/configuration
        /// </summary>
        private readonly ushort[] _ConfigurationLockIds = new ushort[3];

        #endregion

        #region Constructor

        public ConnectionToolsModbus(IKernel kernel, IProtocolsManagerPort protocolsManager) : base(kernel, protocolsManager)
		{
            Initialize();
		}

        public ConnectionToolsModbus(IKernel kernel, IProtocolsManagerPort protocolsManager, byte slaveAddress)
            : this(kernel, protocolsManager)
        {
            // Initialize runs twice through this chain; the second run is harmless as it only
            // refills the table with zero ids.
            Initialize();
            SetSlaveAddress(slaveAddress);
        }

        private void Initialize()
        {
            // The table has three slots, one per configuration index 1 to 3.
            for (int indexLoop = 0; indexLoop < 3; indexLoop++)
            {
                _ConfigurationLockIds[indexLoop] = _NullLockId;
            }
        }

        #endregion

        /// <summary>
        /// Accessor to connection id. for test purpose
        /// </summary>
        /// <value></value>
        public string ConnectionId
        {
            get
            {
                return connectionId;
            }
            protected set
            {
                connectionId = value;
            }
        }

        protected Dictionary<string, OwnerConnectionData> OwnerConnectionDatas
        {
            get
            {
                return ownerConnectionDatas;
            }
        }

        /// <summary>
        /// Get/Set the current protocol id.
        /// <para>\Internal</para>
        /// </summary>
		public string CurrentProtocolId
		{
			get
			{
				return currentProtocolId;
			}
			protected set
			{
				currentProtocolId = value;
			}
		}

        #region IConnectionTools members

        public override bool CheckConnectionClosed()
        {
            bool closed = true;

            List<string> remainingOwnerId = new List<string>();

            lock (lockObject)
            {
                // any remaning connection is closed
                foreach (KeyValuePair<string, OwnerConnectionData> ownerConnection in OwnerConnectionDatas)
                {
                    // error
                    closed = false;

                    string ownerId = ownerConnection.Key;
                    remainingOwnerId.Add(ownerId);

                    if (ConnectionDebugLogger.IsDebugEnabled)
                    {
                        if (ownerConnection.Value.IsLocked)
                        {
                            ConnectionDebugLogger.DebugFormat(_ErrorMsgConnectionLockRemaining, GetType().FullName, _FunctionNameCheckConnectionClosed, ownerConnection.Key);
                        }

                        ConnectionDebugLogger.DebugFormat(_ErrorMsgConnectionsRemaining, GetType().FullName, _FunctionNameCheckConnectionClosed, ownerConnection.Key, ownerConnection.Value.ConnectionsCount);
                    }
                }

                // Once any owner is still registered, every connection of every remaining owner
                // is disconnected here; the result is true only if all of them succeeded.
                if (closed == false && remainingOwnerId != null)
                {
                    closed = true;
                    foreach (string ownerId in remainingOwnerId)
                    {
                        // The flag is set before each Disconnect so that a still-locked owner is
                        // unlocked there instead of refusing, and cleared afterwards so that later
                        // calls refuse again.
                        bool success = true;
                        while (success && OwnerConnectionDatas.ContainsKey(ownerId))
                        {
                            unlockOnDisconnect = 1;
                            success = Disconnect(ownerId);
                        }
                        unlockOnDisconnect = 0;
                        closed &= success;
                    }
                }
            }

            return (closed);
        }
        #endregion


        #region IModbusDeviceModbusConnectionTools members

        /// <summary>
        /// Set the target modbus device address for simmulation.
        /// <para>This has to be set before connection as it as no effect after.</para>
        /// <para>Warning : the modbus device simmulation is not compatible with ITS 1.1.0 expert locking mode.</para>
        /// </summary>
        /// <param name="slaveAddress">modbus device address from 1 to 247. Set a value of 0 to use unconnected mode.</param>
        /// <returns>True if the modbus device address is accepted.</returns>
        public bool SetSlaveAddress(byte slaveAddress)
        {
            bool success = false;

            lock (lockObject)
            {
                // can not change the modbus slave address while connection exist
                bool connectionExist = HasConnection();
                // The address cannot change while any owner holds a connection, because the open
                // session already targets the used address.
                if (!connectionExist)
                {
                    userSlaveAddress = slaveAddress;
                    this.hasUserSlaveAddress = true;
                    success = true;
                }
            }

            return (success);
        }

        /// <summary>
        /// Get the modbus device address used for simmulation with ITS protocol.
        /// </summary>
        /// <returns>Modbus address.</returns>
        public byte GetSlaveAddress()
        {
            byte returnedSlaveAddress = _ModbusConnectionDataSlaveAddressDefault;

            lock (lockObject)
            {
                bool connectionExist = HasConnection();

                // Priority is the address of the open session, then the user address, then the
                // default of 248.
                if (connectionExist)
                {
                    returnedSlaveAddress = usedSlaveAddress;
                }
                else if (hasUserSlaveAddress)
                {
                    returnedSlaveAddress = userSlaveAddress;
                }
            }

            return (returnedSlaveAddress);
        }

        /// <summary>
        /// Reset the modbus device address used for simmulation with ITS protocol
        /// </summary>
        /// <returns>True if the modbus device address is accepted.</returns>
        public bool ResetSlaveAddress()
        {
            bool success = false;

            lock (lockObject)
            {
                // can not change the modbus slave address while connection exist
                bool connectionExist = HasConnection();
                if (!connectionExist)
                {
                    // The stored user address is kept; only the flag is cleared, so the protocol
                    // manager address is used at the next connect.
                    this.hasUserSlaveAddress = false;
                    success = true;
                }
            }

            return (success);
        }

        protected bool HasConnection()
        {
            bool connectionExist = false;

            lock (lockObject)
            {
                foreach (OwnerConnectionData ownerConnectionData in OwnerConnectionDatas.Values)
                {
                    // Owners are removed from the table once their count reaches zero, so any
                    // remaining entry normally has a positive count.
                    if (ownerConnectionData.ConnectionsCount > _NoConnectionCount)
                    {
                        connectionExist = true;
                        break;
                    }
                }
            }

            return (connectionExist);
        }

        #endregion

        #region IConnectionTools members

        /// <summary>
        /// Perform connection sequence and return connection datas.
        /// <para>Exception if connection failed.</para>
        /// </summary>
        public override object Connect(string ownerId)
        {
            object connected = null;

            lock (lockObject)
            {
                #region Check if the provided ownerInstance is already connected.

                if (ConnectionDebugLogger.IsDebugEnabled)
                {
                    ConnectionDebugLogger.DebugFormat(_InformationMsgBeginOwnerConnection, GetType().FullName, _FunctionNameConnect, ownerId);
                }
               
                // check if the provided ownerInstance is already connected.
                bool parameterValid = !string.IsNullOrEmpty(ownerId);
                if (parameterValid)
                {
                    // A non-empty ConnectionId means a physical session already exists; later
                    // owners reuse it and only increase their count.
                    bool alreadyConnected = !string.IsNullOrEmpty(ConnectionId);
    
                    // raise connection if first call
                    if (alreadyConnected == false)
                    {
                        // The protocol id is cleared first so that it stays null if this connect
                        // attempt fails.
                        this.CurrentProtocolId = null;

                        // Retrieve the connection association (physical protocol and address) from the Protocol Manager
                        byte modbusSlaveAddress = _ModbusConnectionDataSlaveAddressDefault;
                        string tcpIPServerIP = null;
                        ushort tcpIPServerPort = _ModbusTCPDefaultPort;

                        // A user address set through SetSlaveAddress overrides the one stored in
                        // the protocol manager; on TCP the IP and port are still read from it.
                        if (this.hasUserSlaveAddress)
                        {
                            modbusSlaveAddress = userSlaveAddress;
                        }
                        string physicalProtocolID = ProtocolsManager.GetWorkingPhysicalProtocol();
                        switch (physicalProtocolID)
                        {
                            case _ModbusId:
                                #region Serial modbus RTU

                                if (!hasUserSlaveAddress)
                                {
                                    object[] connectionInfo = ProtocolsManager.GetUserConnectionInfoAsObjects();
                                    // The serial connection info holds the slave address at index
                                    // 0; the TCP info holds IP, port and address at indexes 0, 1
                                    // and 2.
                                    modbusSlaveAddress = (byte)connectionInfo[_ModbusConnectionDataSlaveAddressIndex];
                                }

                                if (ConnectionDebugLogger.IsDebugEnabled)
                                {
                                    ConnectionDebugLogger.DebugFormat(_InformationMsgProtocolManagerConnectArgumentsDebugFormat, GetType().FullName, _FunctionNameConnect, ownerId, modbusSlaveAddress, _CommunicationRequestTimeOut);
                                }

                                object[] connectionDatas = null;
                                lock (communicationLockObject)
                                {
                                    // Once the global link is marked lost no connect is attempted,
                                    // and the null result below marks it lost again.
                                    if (!HasGlobalCommunicationLost)
                                    {
                                        connectionDatas = ProtocolsManager.Connect(modbusSlaveAddress, _CommunicationRequestTimeOut);
                                    }
                                }

                                if (ConnectionDebugLogger.IsDebugEnabled)
                                {
                                    if (connectionDatas != null)
                                    {
                                        ConnectionDebugLogger.DebugFormat(_InformationMsgProtocolManagerConnectReturnDebugFormat, GetType().FullName, _FunctionNameConnect, ownerId, connectionDatas[_ModbusConnectionResultConnectionIdIndex]);
                                    }
                                    else
                                    {
                                        ConnectionDebugLogger.DebugFormat(_InformationMsgProtocolManagerConnectReturnDebugFormat, GetType().FullName, _FunctionNameConnect, ownerId, connectionDatas);
                                    }
                                }

                                if (connectionDatas != null && connectionDatas.Length > 0)
                                {
                                    ConnectionId = (String)connectionDatas[_ModbusConnectionResultConnectionIdIndex];

                                    alreadyConnected = true;
                                    connected = ConnectionId;
                                }

                                bool timeOut = ProtocolsManager.IsInTimeout();

                                if (connectionDatas == null || timeOut)
                                {
                                    SetCommunicationLost();
                                }

                                break;
                            #endregion
                            
                            case _ModbusTCPId:
                                #region Modbus/TCP

                                object[] tcpConnectionInfo = ProtocolsManager.GetUserConnectionInfoAsObjects();
                                tcpIPServerIP = (String)tcpConnectionInfo[_ModbusTCPConnectionDataIpAddressIndex];
                                tcpIPServerPort = (ushort)tcpConnectionInfo[_ModbusTCPConnectionDataTcpPortIndex];
                                if (!hasUserSlaveAddress)
                                {
                                    modbusSlaveAddress = (byte)tcpConnectionInfo[_ModbusTCPConnectionDataSlaveAddressIndex];
                                }

                                if (ConnectionDebugLogger.IsDebugEnabled)
                                {
                                    ConnectionDebugLogger.DebugFormat(_InformationMsgProtocolManagerConnectArgumentsDebugFormat, GetType().FullName, _FunctionNameConnect, ownerId, modbusSlaveAddress, _CommunicationRequestTimeOut);
                                }

                                object[] tcpConnectionDatas = null;
                                lock (communicationLockObject)
                                {
                                    if (!HasGlobalCommunicationLost && !string.IsNullOrEmpty(tcpIPServerIP))
                                    {
                                        tcpConnectionDatas = ProtocolsManager.Connect(tcpIPServerIP, tcpIPServerPort, modbusSlaveAddress, _CommunicationRequestTimeOut);
                                    }
                                }

                                if (ConnectionDebugLogger.IsDebugEnabled)
                                {
                                    if (tcpConnectionDatas != null)
                                    {
                                        ConnectionDebugLogger.DebugFormat(_InformationMsgProtocolManagerConnectReturnDebugFormat, GetType().FullName, _FunctionNameConnect, ownerId, tcpConnectionDatas[_ModbusConnectionResultConnectionIdIndex]);
                                    }
                                    else
                                    {
                                        ConnectionDebugLogger.DebugFormat(_InformationMsgProtocolManagerConnectReturnDebugFormat, GetType().FullName, _FunctionNameConnect, ownerId, tcpConnectionDatas);
                                    }
                                }

                                if (tcpConnectionDatas != null && tcpConnectionDatas.Length > 0)
                                {
                                    ConnectionId = (String)tcpConnectionDatas[_ModbusConnectionResultConnectionIdIndex];

                                    alreadyConnected = true;
                                    connected = ConnectionId;
                                }

                                bool tcpTimeOut = ProtocolsManager.IsInTimeout();

                                if (tcpConnectionDatas == null || tcpTimeOut)
                                {
                                    SetCommunicationLost();
                                }

                                break;
                            #endregion
                            
                            default:
                                #region Other protocol

                                if (ConnectionDebugLogger.IsDebugEnabled)
                                {
                                    ConnectionDebugLogger.DebugFormat(_InformationMsgProtocolManagerConnectArgumentsDebugFormat, GetType().FullName, _FunctionNameConnect, ownerId, modbusSlaveAddress, _CommunicationRequestTimeOut);
                                }

                                object[] otherConnectionDatas = null;
                                lock (communicationLockObject)
                                {
                                    if (!HasGlobalCommunicationLost)
                                    {
                                        otherConnectionDatas = ProtocolsManager.Connect(modbusSlaveAddress, _CommunicationRequestTimeOut);
                                    }
                                }

                                if (ConnectionDebugLogger.IsDebugEnabled)
                                {
                                    if (otherConnectionDatas != null)
                                    {
                                        ConnectionDebugLogger.DebugFormat(_InformationMsgProtocolManagerConnectReturnDebugFormat, GetType().FullName, _FunctionNameConnect, ownerId, otherConnectionDatas[_ModbusConnectionResultConnectionIdIndex]);
                                    }
                                    else
                                    {
                                        ConnectionDebugLogger.DebugFormat(_InformationMsgProtocolManagerConnectReturnDebugFormat, GetType().FullName, _FunctionNameConnect, ownerId, otherConnectionDatas);
                                    }
                                }

                                if (otherConnectionDatas != null && otherConnectionDatas.Length > 0)
                                {
                                    ConnectionId = (String)otherConnectionDatas[_ModbusConnectionResultConnectionIdIndex];

                                    alreadyConnected = true;
                                    connected = ConnectionId;
                                }

                                bool otherTimeOut = ProtocolsManager.IsInTimeout();

                                if (otherConnectionDatas == null || otherTimeOut)
                                {
                                    SetCommunicationLost();
                                }

                                break;
                            #endregion
                        }

                        // The address actually used is remembered only for a successful session,
                        // and GetSlaveAddress reports it while any connection exists.
                        if (alreadyConnected)
                        {
                            this.CurrentProtocolId = physicalProtocolID;
                            usedSlaveAddress = modbusSlaveAddress;
                        }
                    }
                    else
                    {
                        connected = ConnectionId;
                    }

                    if (alreadyConnected)
                    {
                        #region owner connection manager

                        if (ConnectionDebugLogger.IsDebugEnabled)
                        {
                            ConnectionDebugLogger.DebugFormat(_InformationMsgOwnerConnectionDone, GetType().FullName, _FunctionNameConnect, ownerId);
                        }

                        OwnerConnectionData ownerConnectionData = null;

                        //Associating a ConnectionData with an OwnerConnectionsData
                        bool exist = OwnerConnectionDatas.ContainsKey(ownerId);
                        if (exist == false)
                        {
                            // associate only one connection data among other owner on connection.
                            ownerConnectionData = new OwnerConnectionData();
                            OwnerConnectionDatas.Add(
                                    ownerId,
                                    ownerConnectionData
                                );
                        }
                        else
                        {
                            // associate only one connection data among other owner on connection.
                            ownerConnectionData = OwnerConnectionDatas[ownerId];
                        }
                        // Each successful Connect by the same owner adds one, and Disconnect must
                        // be called the same number of times before the owner is removed.
                        ownerConnectionData.ConnectionsCount += 1;

                        // Counter of connection
                        connectionCounter++;

                        #endregion
                    }
                    else
                    {
                        #region owner disconnection manager

                        if (ConnectionDebugLogger.IsDebugEnabled)
                        {
                            ConnectionDebugLogger.DebugFormat(_ErrorMsgOwnerConnectionFailed, GetType().FullName, _FunctionNameConnect, ownerId);
                        }

                        #endregion
                    }
                }
                else
                {
                    // The formatted message is built but never used; a null or empty owner id only
                    // produces a debug log and a null result.
                    string newMessage = string.Format(
                        CultureInfo.InvariantCulture,
                        _ErrorMsgParameterCanNotBeNullOrEmpty,
                        GetType().FullName,
                        _FunctionNameConnect,
                        _ParameterNameOwnerId);

                    if (ConnectionDebugLogger.IsDebugEnabled)
                    {
                        ConnectionDebugLogger.DebugFormat(_ErrorMsgOwnerConnectionFailed, GetType().FullName, _FunctionNameConnect, ownerId);
                    }
                }

                if (ConnectionDebugLogger.IsDebugEnabled)
                {
                    ConnectionDebugLogger.DebugFormat(_InformationMsgEndOwnerConnection, GetType().FullName, _FunctionNameConnect, ownerId);
                }

                #endregion
            }

            return (connected);
        }

        public override bool Disconnect(string ownerId)
        {
            bool disconnected = false;

            lock (lockObject)
            {
                #region Check if the ownerInstance is connected.

                if (ConnectionDebugLogger.IsDebugEnabled)
                {
                    ConnectionDebugLogger.DebugFormat(_InformationMsgBeginOwnerDisconnection, GetType().FullName, _FunctionNameDisconnect, ownerId);
                }

                // check if the ownerInstance is connected.
                bool parameterValid = !string.IsNullOrEmpty(ownerId);
                if (parameterValid)
                {
                    if (OwnerConnectionDatas != null && OwnerConnectionDatas.Count != _OwnerConnectionEmptyCount)
                    {
                        // check if the provided ownerInstance is already connected.
                        bool alreadyConnected = OwnerConnectionDatas.ContainsKey(ownerId);
                        if (alreadyConnected)
                        {
                            #region owner disconnection manager

                            OwnerConnectionData ownerConnectionData = OwnerConnectionDatas[ownerId];

                            bool disconnectWithDevice = false;
                            // Only the final connection of a locked owner blocks the disconnect;
                            // with two or more connections the count simply drops by one and the
                            // lock stays recorded.
                            if (ownerConnectionData.ConnectionsCount == _OwnerConnectionOneCount)
                            {
                                disconnectWithDevice = ownerConnectionData.IsLocked;
                            }

                            // With the flag at 1, an owner holding its last connection while
                            // locked is unlocked first and then counted down, whatever the unlock
                            // result; without the flag such a disconnect is refused.
                            if (unlockOnDisconnect == 1) // case where disconnect is automatically make by owner when connections remaining and still owner locked
                            {
                                if (disconnectWithDevice)
                                {
                                    if (ownerConnectionData.IsLocked) // flag locked is true and lock is active
                                    {
                                        disconnectWithDevice = UnlockDevice(ownerId); // this function is used with flag value at 1
                                        disconnectWithDevice = false;
                                        unlockOnDisconnect = 0;
                                    }
                                }   
                            }

                            if (disconnectWithDevice == false) // unlocked disconnection i.e lock bit has been set to 0 and this function is used with flag 1.
                            {
                                ownerConnectionData.ConnectionsCount -= 1;

                                // Counter of connection
                                connectionCounter--;

                                // if no more connections associated to the owner, remove the owner from connections known by the device
                                if (ownerConnectionData.ConnectionsCount <= _OwnerConnectionEmptyCount)
                                {
                                    OwnerConnectionDatas.Remove(ownerId);
                                }

                                if (ConnectionDebugLogger.IsDebugEnabled)
                                {
                                    ConnectionDebugLogger.DebugFormat(_InformationMsgOwnerDisconnectionDone, GetType().FullName, _FunctionNameDisconnect, ownerId);
                                }

                                disconnected = true;
                            }
                            else // if the owner have to disconnected remaining connections
                            {
                                string newMessage = string.Format(
                                   CultureInfo.InvariantCulture,
                                   _ErrorMsgCanNotDisconnectBecauseNotUnlocked,
                                   GetType().FullName,
                                   _FunctionNameDisconnect,
                                   ownerId);
                                if (ConnectionDebugLogger.IsDebugEnabled)
                                {
                                    ConnectionDebugLogger.DebugFormat(_ErrorMsgOwnerDisconnectionFailed, GetType().FullName, _FunctionNameDisconnect, ownerId);
                                }
                            }
                            #endregion
                        }
                        else
                        {
                            #region owner disconnection manager

                            string newMessage = string.Format(
                                   CultureInfo.InvariantCulture,
                                   _ErrorMsgCanNotDisconnectBecauseNotConnected,
                                   GetType().FullName,
                                   _FunctionNameDisconnect,
                                   ownerId);
                            if (ConnectionDebugLogger.IsDebugEnabled)
                            {
                                ConnectionDebugLogger.DebugFormat(_ErrorMsgOwnerDisconnectionFailed, GetType().FullName, _FunctionNameDisconnect, ownerId);
                            }

                            #endregion
                        }

                        // no more connection opens
                        if (OwnerConnectionDatas.Count <= _OwnerConnectionDatasEmptyCount)
                        {
                            #region Disconnect

                            bool disconnectionSucceed = false;

                            if (ConnectionDebugLogger.IsDebugEnabled)
                            {
                                ConnectionDebugLogger.DebugFormat(_InformationMsgProtocolManagerDisconnectArgumentsDebugFormat, GetType().FullName, _FunctionNameDisconnect, ownerId, ConnectionId, _CommunicationRequestTimeOut);
                            }

                            object[] disconnection = null;
                            lock (communicationLockObject)
                            {
                                if (ProtocolsManager.GetActiveProtocol() != null)
                                {
                                    disconnection = ProtocolsManager.Disconnect(ConnectionId, _CommunicationRequestTimeOut);
                                }
                            }

                            if (ConnectionDebugLogger.IsDebugEnabled)
                            {
                                ConnectionDebugLogger.DebugFormat(_InformationMsgProtocolManagerDisconnectReturnDebugFormat, GetType().FullName, _FunctionNameDisconnect, ownerId, disconnection);
                            }

                            if (disconnection != null)
                            {
                                switch (currentProtocolId)
                                {
                                    case _ModbusId:
                                    case _ModbusTCPId:
                                        // The reply is accepted only if its first element echoes
                                        // the connection id being closed; any other reply leaves
                                        // ConnectionId set.
                                        if (disconnection.Length > _ModbusDisconnectionResultIdIndex && (string)disconnection[_ModbusDisconnectionResultIdIndex] == ConnectionId)
                                        {
                                            ConnectionId = null;
                                            CurrentProtocolId = null;
                                            disconnectionSucceed = true;
                                        }
                                        break;
                                    default:
                                        if (disconnection.Length > _ModbusDisconnectionResultIdIndex && (string)disconnection[_ModbusDisconnectionResultIdIndex] == ConnectionId)
                                        {
                                            ConnectionId = null;
                                            CurrentProtocolId = null;
                                            disconnectionSucceed = true;
                                        }
                                        break;
                                }
                            }

                            bool timeOut = ProtocolsManager.IsInTimeout();
                            
                            // A null reply or a protocol timeout is treated as a lost link: the
                            // session state is cleared anyway so the next Connect opens a fresh
                            // session instead of reusing a dead id.
                            if (disconnection == null || timeOut)
                            {
                                SetCommunicationLost();                                
                                ConnectionId = null;
                                CurrentProtocolId = null;
                                disconnectionSucceed = true;
                            }

                            if (disconnectionSucceed)
                            {
                                usedSlaveAddress = _ModbusConnectionDataSlaveAddressDefault;
                            }

                            // disconnected is true only if the owner was removed above and, when
                            // the last owner left, the physical disconnect also succeeded.
                            disconnected &= disconnectionSucceed;
                            #endregion
                        }
                    }
                }
                else
                {
                    string newMessage = string.Format(
                            CultureInfo.InvariantCulture,
                            _ErrorMsgParameterCanNotBeNullOrEmpty,
                            GetType().FullName,
                            _FunctionNameDisconnect,
                            _ParameterNameOwnerId);
                    if (ConnectionDebugLogger.IsDebugEnabled)
                    {
                        ConnectionDebugLogger.DebugFormat(_ErrorMsgOwnerDisconnectionFailed, GetType().FullName, _FunctionNameDisconnect, ownerId);
                    }
                }

                if (ConnectionDebugLogger.IsDebugEnabled)
                {
                    ConnectionDebugLogger.DebugFormat(_InformationMsgEndOwnerDisconnection, GetType().FullName, _FunctionNameDisconnect, ownerId);
                }

                #endregion
            }

            return (disconnected);
        }

        /// <summary>
        /// Indicate if the device is connected for the given owner.
        /// </summary>
        /// <returns></returns>
        public override bool IsConnected(string ownerId)
        {
            bool connected = false;

            lock (lockObject)
            {
                bool parameterValid = !string.IsNullOrEmpty(ownerId);
                if (parameterValid)
                {
                    connected = OwnerConnectionDatas.ContainsKey(ownerId);
                }
            }

            return (connected);
        }

        /// <summary>
        /// Retrive previously stored connection datas.
        /// </summary>
        /// <returns></returns>
        public override object GetConnectionData(string ownerId)
        {
            string connectionData = null;

            lock (lockObject)
            {
                connectionData = ConnectionId;
            }

            return (connectionData);
        }

        #endregion

        #region IConnectionTools locking device members

        /// <summary>
        /// Lock the services or the access to the services of the device.
        /// </summary>
        /// <param name="lockStates">Locking states to set/update for the device.</param>
        /// <param name="configurationIndex">Configuration/lock to change to access to the service. Set to 0 to use/update the last configuration.</param>
        /// <returns>True is success, else false.</returns>
        protected bool LockDevice(LockStates lockStates, ushort configurationIndex)
        {
            bool locked = false;

            if (ConnectionDebugLogger.IsDebugEnabled)
            {
                ConnectionDebugLogger.DebugFormat(_InformationMsgBeginLockDevice, GetType().FullName, _FunctionNameLockDevice);
            }

            // Each flag is tested separately so the service receives one boolean per lock state
            // bit.
            bool lockLocalDevice = ((uint)(lockStates & LockStates.LocalState) != 0);
            bool hmiLockLocalDevice = ((uint)(lockStates & LockStates.LocalHmiState) != 0);
            bool writeParameterLockLocalDevice = ((uint)(lockStates & LockStates.WriteParameterLocalState) != 0);
            bool savePersistentLockLocalDevice = ((uint)(lockStates & LockStates.SavePersistentParameterLocalState) != 0);
            // Secured mode is always sent as false.
            bool securedMode = false;
            bool ackMode = ((uint)(lockStates & LockStates.Ack) != 0);

            ushort lockId = _NullLockId;
            lockId = GetLockId(configurationIndex);

            if (ConnectionDebugLogger.IsDebugEnabled)
            {
                ConnectionDebugLogger.DebugFormat(_InformationMsgExecuteLockDeviceServiceArgumentsDebugFormat, GetType().FullName, _FunctionNameLockDevice, _LockDeviceServiceId, ConnectionId, lockId, configurationIndex, lockLocalDevice, hmiLockLocalDevice, writeParameterLockLocalDevice, savePersistentLockLocalDevice, securedMode, ackMode, _CommunicationRequestTimeOut);
            }

            object[] returnedLockResult = null;
            lock (communicationLockObject)
            {
                // No lock request is sent while the link is lost or in timeout; the null result
                // then leads to the lost-link check below.
                if (!HasGlobalCommunicationLost && !ProtocolsManager.IsInTimeout())
                {
                    returnedLockResult = ProtocolsManager.ExecuteCommunicationService(
                        _LockDeviceServiceId,
                        ConnectionId,
                        lockId,
                        configurationIndex,
                        lockLocalDevice,
                        hmiLockLocalDevice,
                        writeParameterLockLocalDevice,
                        savePersistentLockLocalDevice,
                        securedMode,
                        ackMode,
                        _CommunicationRequestTimeOut);
                }
            }

            if (ConnectionDebugLogger.IsDebugEnabled)
            {
                if (returnedLockResult != null)
                {
                    ConnectionDebugLogger.DebugFormat(_InformationMsgExecuteCommunicationServiceResultDebugFormat, GetType().FullName, _FunctionNameLockDevice, _LockDeviceServiceId, returnedLockResult[_LockResultResultIndex]);
                }
                else
                {
                    ConnectionDebugLogger.DebugFormat(_InformationMsgExecuteCommunicationServiceResultDebugFormat, GetType().FullName, _FunctionNameLockDevice, _LockDeviceServiceId, returnedLockResult);
                }
            }

            // The reply needs at least two elements: a true success flag at index 0 and a ushort
            // lock id at index 1; any other shape counts as failure.
            if (returnedLockResult != null && returnedLockResult.Length > 0 && returnedLockResult.Length > _LockResultSenderIdIndex)
            {
                if (returnedLockResult[_LockResultResultIndex] is bool && (bool)returnedLockResult[_LockResultResultIndex])
                {
                    if (returnedLockResult[_LockResultSenderIdIndex] is ushort)
                    {
                        // Success here also requires the configuration index to be 0 to 3, because
                        // SetLockId rejects anything else.
                        locked = SetLockId(configurationIndex, (ushort)returnedLockResult[_LockResultSenderIdIndex]);

                        if (ConnectionDebugLogger.IsDebugEnabled)
                        {
                            if (locked)
                            {
                                ConnectionDebugLogger.DebugFormat(_InformationMsgLockDeviceDone, GetType().FullName, _FunctionNameLockDevice, lockStates);
                            }
                        }
                    }
                }
            }

            bool timeOut = ProtocolsManager.IsInTimeout();
            
            // Only this path checks before flagging the link lost, unlike Connect and Disconnect
            // which set it directly.
            if (returnedLockResult == null || timeOut)
            {
                CheckAndSetCommunicationLost();
            }

            if (!locked)
            {
                if (ConnectionDebugLogger.IsDebugEnabled)
                {
                    ConnectionDebugLogger.DebugFormat(_ErrorMsgLockDeviceFailed, GetType().FullName, _FunctionNameLockDevice);
                }
            }

            if (ConnectionDebugLogger.IsDebugEnabled)
            {
                ConnectionDebugLogger.DebugFormat(_InformationMsgEndLockDevice, GetType().FullName, _FunctionNameLockDevice);
            }

            return (locked);
        }

        /// <summary>
        /// Lock the services or the access to the services of the device for the given owner.
        /// <para>
        /// This lock is not native to ITS version 1.0.0 but has been introduced at revision 1.1.0.<br/>
        /// At any time native V1.0.0 locking is not supported by this DD.
        /// No conflict of service access occur if an application locks a service while the monitoring or
        /// a service is active in an other application : its waits for the end of the service and acquire
        /// the expert mode for it. While the service is locked all other application wants wait for the
        /// store of desired state before the locking. When the service is unlocked its starts or acquire
        /// the desired expert state of the device.
        /// </para>
        /// <para>
        /// Into version 1.1.0 of the protocol, the lock do not acts with the identifier of configuration but
        /// with the identifier of the lock. However when more than one configuration can be set with a lock,
        /// the configuration can be changed.
        /// An extra lock can also be done with another id for the other configurations.
        /// </para>
        /// <para>
        /// After a lock on a device is acquired, for the same modbus device
        /// - no other application can read informations,
        /// - no other application can make write or service requests to the device until a new reconfiguration with the last ownerInstance lock.
        /// - no application will take the hand until the lock is release (the app could not unmount fbs connected from previous app)
        /// </para>
        /// </summary>
        /// <param name="ownerId">Identifier of the requesting application.</param>
        /// <param name="lockStates">Locking states to set/update for the device.</param>
        /// <param name="configurationIndex">Configuration/lock to change to access to the service. Set to 0 to use/update the last configuration.</param>
        /// <returns>True is success, else false.</returns>
        public override bool LockDevice(string ownerId, LockStates lockStates, ushort configurationIndex)
        {
            bool locked = false;

            lock (lockObject)
            {
				#region Check if the provided ownerId is already connected.

                if (ConnectionDebugLogger.IsDebugEnabled)
                {
                    ConnectionDebugLogger.DebugFormat(_InformationMsgBeginAskLockDevice, GetType().FullName, _FunctionNameLockDevice, ownerId, lockStates, configurationIndex);
                }
				
				// check if the provided ownerInstance is already connected.
                bool parameterValid = !string.IsNullOrEmpty(ownerId);
                if (parameterValid)
                {
					// check if the provided ownerInstance is already connected.
                    bool alreadyConnected = OwnerConnectionDatas.ContainsKey(ownerId);
                    if (alreadyConnected)
                    {
						// Recuperation of owner connection data of the associated ownerId
						OwnerConnectionData ownerConnectionData = OwnerConnectionDatas[ownerId];

                        #region Lock device

                        locked = true;

                        // locked on a configuration change the configuration
                        if (ownerConnectionData.IsLocked && ownerConnectionData.LockedConfigurationIndex != configurationIndex && configurationIndex != _NullConfigurationIndex)
                        {
                            locked = UnlockDevice(ownerId);
                        }

                        if (locked)
                        {
                            // build state of connection id with the new configuration, this requires to know all other states of locks
                            // register the current connection locking
                            if (!ownerConnectionData.IsLocked || (ownerConnectionData.LockStates != lockStates))
                            {
                                // protect versions of ITS where locking was not supported.
                                object previousUniqueLockStates = GetConnectionLockStates(ownerId, configurationIndex);
                                bool previousUniqueLockStatesValid = false;
                                int previousUniqueLockStatesInt = _NullLockStatesValue;
                                
                                if (previousUniqueLockStates != null)
                                {
                                    previousUniqueLockStatesValid = true;
                                    previousUniqueLockStatesInt = (int)(LockStates)previousUniqueLockStates;
                                }

                                // A locked owner changing its states always sends a request, even
                                // when the union already covers them, so the device sees the new
                                // sequence.
                                if (ownerConnectionData.IsLocked)
                                {
                                    // force lock to insure that sequence is understood.
                                    previousUniqueLockStatesValid = true;
                                }

                                int lockStatesInt = (int)lockStates;

                                // already all states lock
                                int mask = previousUniqueLockStatesInt & lockStatesInt;
                                bool alreadyDone = (mask == lockStatesInt);

                                // do the request if lock states are not already set for other owners
                                if (!alreadyDone || !previousUniqueLockStatesValid)
                                {
                                    // The request carries the union of other owners' states and
                                    // this owner's states, so one owner's lock never drops states
                                    // another owner still needs.
                                    int lockedStateInt = previousUniqueLockStatesInt | (int)lockStates;
                                    LockStates lockedState = (LockStates)lockedStateInt;
                                    locked = LockDevice(lockedState, configurationIndex);
                                }
                                else
                                {
                                    locked = true;
                                }
                            }
                            else
                            {
                                locked = true;
                            }
                        }

                        if (locked)
                        {
                            ownerConnectionData.LockStates = lockStates;
                            ownerConnectionData.IsLocked = true;
                            // The lock id is read back after LockDevice stored the value returned
                            // by the device for this configuration.
                            ownerConnectionData.LockId = GetLockId(configurationIndex);
                            ownerConnectionData.LockedConfigurationIndex = configurationIndex;

                            if (ConnectionDebugLogger.IsDebugEnabled)
                            {
                                ConnectionDebugLogger.DebugFormat(_InformationMsgAskLockDeviceDone, GetType().FullName, _FunctionNameLockDevice, ownerId);
                            }
                        }
                        else
                        {
                            if (ConnectionDebugLogger.IsDebugEnabled)
                            {
                                ConnectionDebugLogger.DebugFormat(_InformationMsgAskLockDeviceFailed, GetType().FullName, _FunctionNameLockDevice, ownerId);
                            }
                        }

                        #endregion
                    }
                    else
                    {
                        string newMessage = string.Format(
                                CultureInfo.InvariantCulture,
                                _ErrorMsgCanNotLockBecauseNotConnected,
                                GetType().FullName,
                                _FunctionNameLockDevice,
                                ownerId);
                        if (ConnectionDebugLogger.IsDebugEnabled)
                        {
                            ConnectionDebugLogger.DebugFormat(_InformationMsgAskLockDeviceFailed, GetType().FullName, _FunctionNameLockDevice, ownerId);
                        }
                    }
                }
                else
                {
                    string newMessage = string.Format(
                            CultureInfo.InvariantCulture,
                            _ErrorMsgParameterCanNotBeNullOrEmpty,
                            GetType().FullName,
                            _FunctionNameLockDevice,
                            _ParameterNameOwnerId);
                    if (ConnectionDebugLogger.IsDebugEnabled)
                    {
                        ConnectionDebugLogger.DebugFormat(_InformationMsgAskLockDeviceFailed, GetType().FullName, _FunctionNameLockDevice, ownerId);
                    }
                }

                if (ConnectionDebugLogger.IsDebugEnabled)
                {
                    ConnectionDebugLogger.DebugFormat(_InformationMsgEndAskLockDevice, GetType().FullName, _FunctionNameLockDevice, ownerId);
                }

                #endregion
            }

            return (locked);
        }

        /// <summary>
        /// Remove one device locking made by the given owner Id.
        /// <para>
        /// This unlock is done to restore the 1.1.0 version state before connection.<br/>
        /// If no lock exist, just return success to the caller.<br/>
        /// Change only the configured states and not the running states.
        /// </para>
        /// </summary>
        /// <param name="ownerId">Identifier of the requesting application.</param>
        /// <returns>True is success, else false.</returns>
        public override bool UnlockDevice(string ownerId)
        {
            bool unlocked = false;

            lock (lockObject)
            {
                try
                {
                    #region Check if the provided ownerId is already connected.

                    if (ConnectionDebugLogger.IsDebugEnabled)
                    {
                        ConnectionDebugLogger.DebugFormat(_InformationMsgBeginUnlockDevice, GetType().FullName, _FunctionNameUnlockDevice, ownerId);
                    }

                    // check if the provided ownerInstance is already connected.
                    bool parameterValid = !string.IsNullOrEmpty(ownerId);
                    if (parameterValid)
                    {
                        // check if the provided ownerInstance is already connected.
                        bool alreadyConnected = OwnerConnectionDatas.ContainsKey(ownerId);
                        if (alreadyConnected)
                        {
                            // Recuperation of connection data of the associated ownerId
                            OwnerConnectionData ownerConnectionData = OwnerConnectionDatas[ownerId];

                            // currently kocked
                            if (ownerConnectionData.IsLocked)
                            {
                                ushort lockConfigurationId = ownerConnectionData.LockedConfigurationIndex;

                                // search for current locking states for other owner instances with the same lock
                                object uniqueLockStates = GetConnectionLockStates(ownerId, lockConfigurationId);
                                bool restoring = false;
                                if (uniqueLockStates != null)
                                {
                                    restoring = true;
                                }

                                #region Unlock device

                                // if no other more lock
                                if (restoring == false)
                                {
                                    // With the link lost no request can reach the device, so the
                                    // local lock is released and reported as unlocked anyway.
                                    if (!HasGlobalCommunicationLost)
                                    {
                                        unlocked = LockDevice(LockStates.NullLockStates, lockConfigurationId);
                                    }
                                    else
                                    {
                                        unlocked = true;
                                    }
                                    // The stored lock id is cleared only when no other owner
                                    // shares the configuration, since the others still use it.
                                    SetLockId(lockConfigurationId, _NullLockId);
                                }
                                else
                                {
                                    #region check if unlocking is required regarding the current state

                                    int previousLockStates = (int)(LockStates)uniqueLockStates;
                                    // The XOR takes this owner's bits out of the shared value
                                    // where both hold them, and the AND keeps those of this
                                    // owner's bits that differ from the others' union.
                                    int desiredLockStates = previousLockStates ^ (int)ownerConnectionData.LockStates;
                                    // Example: others hold 0b0011 and this owner 0b0110; XOR gives
                                    // 0b0101, AND with 0b0110 gives 0b0100, so bit 2 is owned only
                                    // by this owner and the device is set back to 0b0011.
                                    int changedStates = desiredLockStates & (int)ownerConnectionData.LockStates;

                                    bool needUnlock = (changedStates != 0);
                                    if (needUnlock)
                                    {
                                        unlocked = LockDevice((LockStates)uniqueLockStates, lockConfigurationId);
                                    }
                                    else
                                    {
                                        // no request, consider as success.
                                        unlocked = true;
                                    }
                                    #endregion
                                }

                                // The owner's lock record is cleared whatever the device request
                                // returned, so a failed unlock still leaves this owner shown as
                                // unlocked.
                                ownerConnectionData.LockStates = LockStates.NullLockStates;
                                ownerConnectionData.IsLocked = false;
                                ownerConnectionData.LockId = _NullLockId;
                                ownerConnectionData.LockedConfigurationIndex = _NullConfigurationIndex;

                                #endregion
                            }
                            else
                            {
                                string newMessage = string.Format(
                                       CultureInfo.InvariantCulture,
                                       _ErrorMsgCanNotUnlockBecauseNotLocked,
                                       GetType().FullName,
                                       _FunctionNameUnlockDevice,
                                       ownerId);
                                if (ConnectionDebugLogger.IsDebugEnabled)
                                {
                                    ConnectionDebugLogger.DebugFormat(_ErrorMsgUnlockDeviceFailed, GetType().FullName, _FunctionNameUnlockDevice, ownerId);
                                }
                            }
                        }
                        else
                        {
                            string newMessage = string.Format(
                                   CultureInfo.InvariantCulture,
                                   _ErrorMsgCanNotUnlockBecauseNotConnected,
                                   GetType().FullName,
                                   _FunctionNameUnlockDevice,
                                   ownerId);
                            if (ConnectionDebugLogger.IsDebugEnabled)
                            {
                                ConnectionDebugLogger.DebugFormat(_ErrorMsgUnlockDeviceFailed, GetType().FullName, _FunctionNameUnlockDevice, ownerId);
                            }
                        }
                    }
                    else
                    {
                        string newMessage = string.Format(
                                CultureInfo.InvariantCulture,
                                _ErrorMsgParameterCanNotBeNullOrEmpty,
                                GetType().FullName,
                                _FunctionNameUnlockDevice,
                                _ParameterNameOwnerId);
                        if (ConnectionDebugLogger.IsDebugEnabled)
                        {
                            ConnectionDebugLogger.DebugFormat(_ErrorMsgUnlockDeviceFailed, GetType().FullName, _FunctionNameUnlockDevice, ownerId);
                        }
                    }

                    #endregion
                }
                finally
                {
                    if (ConnectionDebugLogger.IsDebugEnabled)
                    {
                        if (unlocked)
                        {
                            ConnectionDebugLogger.DebugFormat(_InformationMsgUnlockDeviceDone, GetType().FullName, _FunctionNameUnlockDevice, ownerId);
                        }
                        else
                        {
                            ConnectionDebugLogger.DebugFormat(_ErrorMsgUnlockDeviceFailed, GetType().FullName, _FunctionNameUnlockDevice, ownerId);
                        }

                        ConnectionDebugLogger.DebugFormat(_InformationMsgEndUnlockDevice, GetType().FullName, _FunctionNameUnlockDevice, ownerId);
                    }
                }
            }

            return (unlocked);
        }

        /// <summary>
        /// Retrieve the lock status for the given owner.
        /// </summary>
        /// <param name="ownerId">Identifier of the requesting application owner.</param>
        public override LockStates GetDeviceLockStatus(string ownerId)
        {
            LockStates lockState = LockStates.NullLockStates;

            lock (lockObject)
            {
                // owner can request lock only if connected
                bool parameterValid = !string.IsNullOrEmpty(ownerId);
                if (parameterValid)
                {
                    bool alreadyConnected = OwnerConnectionDatas.ContainsKey(ownerId);
                    if (alreadyConnected)
                    {
                        // Recuperation of connection data of the associated ownerId
                        OwnerConnectionData ownerConnectionData = OwnerConnectionDatas[ownerId];

                        lockState = ownerConnectionData.LockStates;
                    }
                }
            }

            return (lockState);
        }

        /// <summary>
        /// Retrieve if the locked stated for the requesting owner is active (locked).
        /// </summary>
        /// <param name="ownerId">Identifier of the requesting application owner.</param>
        public override bool GetDeviceLockedState(string ownerId)
        {
            bool isLocked = false;

            lock (lockObject)
            {
                // owner can request lock only if connected
                bool parameterValid = !string.IsNullOrEmpty(ownerId);
                if (parameterValid)
                {
                    bool alreadyConnected = OwnerConnectionDatas.ContainsKey(ownerId);
                    if (alreadyConnected)
                    {
                        // Recuperation of connection data of the associated ownerId
                        OwnerConnectionData ownerConnectionData = OwnerConnectionDatas[ownerId];

                        isLocked = ownerConnectionData.IsLocked;
                    }
                }
            }

            return (isLocked);
        }

        #endregion

        #region IConnectionTools protected methods

        /// <summary>
        /// Get the lock id for the given configuration index.
        /// </summary>
        /// <param name="configurationIndex">index from 1 to 3 to retrieve the specific lock id.</param>
        /// <returns>Id to pass to service read/write requests.</returns>
        protected ushort GetLockId(ushort configurationIndex)
        {
            ushort lockId = _NullLockId;

            // Indexes 1 to 3 map to table slots 0 to 2; index 0 shares slot 0 with configuration
            // 1; any larger index yields 0.
            if (configurationIndex >= _FirstConfigurationLockIdIndex && configurationIndex <= _LastConfigurationLockIdIndex)
            {
                lockId = _ConfigurationLockIds[configurationIndex - 1];
            }
            else if (configurationIndex == _NullConfigurationIndex)
            {
                lockId = _ConfigurationLockIds[0];
            }

            return (lockId);
        }

        /// <summary>
        /// Get the lock id used by the given owner (see ITS 1.1.0).
        /// </summary>
        /// <param name="ownerId">Id of owner.</param>
        /// <returns>Id to pass to service read/write requests.</returns>
        public ushort GetLockId(string ownerId)
        {
            ushort lockId = _NullLockId;

            lock (lockObject)
            {
                bool parameterValid = !string.IsNullOrEmpty(ownerId);

                if (parameterValid)
                {
                    bool alreadyConnected = OwnerConnectionDatas.ContainsKey(ownerId);
                    if (alreadyConnected)
                    {
                        OwnerConnectionData ownerDatas = OwnerConnectionDatas[ownerId];
                        if (ownerDatas.IsLocked)
                        {
                            lockId = ownerDatas.LockId;
                        }
                    }
                }
            }

            return (lockId);
        }

        /// <summary>
        /// Set the lock id for the given configuration index.
        /// </summary>
        /// <param name="configurationIndex">index from 1 to 3 to set the specific lock id.</param>
        /// <param name="lockId">Id to pass to service read/write requests.</param>
        /// <returns>True if lock set.</returns>
        protected bool SetLockId(ushort configurationIndex, ushort lockId)
        {
            bool ok = false;

            if (configurationIndex >= _FirstConfigurationLockIdIndex && configurationIndex <= _LastConfigurationLockIdIndex)
            {
                // Index 0 and index 1 write the same slot, so locking with index 0 overwrites the
                // id of configuration 1.
                _ConfigurationLockIds[configurationIndex - 1] = lockId;
                ok = true;
            }
            else if (configurationIndex == _NullConfigurationIndex)
            {
                _ConfigurationLockIds[0] = lockId;
                ok = true;
            }

            return (ok);
        }

        /// <summary>
        /// Retreive bits mask of all locking for other owner instances for the given configuration (target bits specific requirements).
        /// </summary>
        /// <param name="excludedOwnerId">Identifier of the owner to exclude from the search.</param>
        /// <param name="configurationIndex">Configuration to change to access to the service.</param>
        protected object GetConnectionLockStates(string excludedOwnerId, ushort configurationIndex)
        {
            // Owners whose lock is on a different configuration are ignored, so locks on separate
            // configurations never combine.
            int lockStatesInt = _NullLockStatesValue;

            bool found = false;
            foreach (KeyValuePair<string, OwnerConnectionData> ownerConnection in OwnerConnectionDatas)
            {
                if (ownerConnection.Key != excludedOwnerId && ownerConnection.Value.LockedConfigurationIndex == configurationIndex && ownerConnection.Value.IsLocked)
                {
                    lockStatesInt |= (int)ownerConnection.Value.LockStates;
                    found = true;
                }
            }

            {
                object lockStates = null;
                // Null, not a zero value, tells callers that no other owner holds a lock, which
                // they treat differently from an empty union.
                if (found)
                {
                    lockStates = (LockStates)lockStatesInt;
                }

                return (lockStates);
            }
        }

        /// <summary>
        /// Retrieve the lock id for the given owner
        /// </summary>
        /// <param name="ownerId">Identifier of the requesting application.</param>
        public override object GetUntypedLockId(string ownerId)
        {
            object lockId = null;

            lock (lockObject)
            {
                // owner can request lock only if connected
                bool parameterValid = !string.IsNullOrEmpty(ownerId);
                if (parameterValid)
                {
                    bool alreadyConnected = OwnerConnectionDatas.ContainsKey(ownerId);
                    if (alreadyConnected)
                    {
                        // Recuperation of connection data of the associated ownerId
                        OwnerConnectionData ownerConnectionData = OwnerConnectionDatas[ownerId];
                        if (ownerConnectionData.IsLocked)
                        {
                            // This calls the string overload again, reentering lockObject on the
                            // same thread, which a Monitor lock allows.
                            lockId = GetLockId(ownerId);
                        }
                    }
                }
            }

            return (lockId);
        }

        #endregion

    }
}
