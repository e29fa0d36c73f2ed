using System;
using System.Collections.Generic;
using System.Globalization;
using ArchitectureLayer.Architecture;
using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;
using ATV71Dtm.Services.Common.Common;
using ATV71Dtm.Services.Common.Common.DtmStorage;
using DD.ProtMgr.Architecture;
using DD.SysDev.Architecture;
using global::ParametersManager.Architecture;
using global::ParametersManager.Descriptors.DataTypes;
using global::ParametersManager.Valorizations;
using global::ParametersManager.Valorizations.Attributes;
using global::ParametersManager.Valorizations.Groups;
using global::ParametersManager.Valorizations.Parameters;
using log4net;
using Ps2ParametersManager;
using ConfigurationId = ATV71Dtm.Drive.DeviceServices.Common.Tools.ConfigurationTools.ConfigurationId;

namespace ATV71Dtm.Drive.DeviceServices.Common.Tools
{
    /// <summary>
    /// What a service uses to reach the drive: the device's ports, the connection and lock of its
    /// owner, the drive's registers and functions, and the kernel-wide communication-loss state.
    /// </summary>
    public abstract class ServiceTools
    {
        /// <summary>Storage id of the kernel-wide communication-loss state.</summary>
        public const string _GlobalCommunicationLossId = "GlobalCommunicationLoss";
        /// <summary>Id of the parameters manager of the drive's parameters, after the domain id.</summary>
        public const string _DriveParametersManagerIdFormat = "{0}#DEV#Drive#DeviceModule.CD.ParameterModel";
        private const string _EditingAttributeId = "editing";
        private const string _ModbusAddressAttributeId = "mbAddress";

        protected readonly object lockObject = new object();
        protected bool inhibateGPUpdate;
        protected Ps2ParametersManagerBrick.eConfId? confId;

        private readonly IExternalContext externalContext;

        protected ServiceTools(IDeviceBrick device, IExternalContext externalContext)
        {
            this.externalContext = externalContext;
            Kernel = device.Kernel;
            ProtocolsManager = device.ProtocolsManager;
            ParametersManager = device.ParametersManager;
            ParametersManagerTools = new ParametersManagerTools(device.ParametersManager);
            CommunicationDebugLogger = LogManager.GetLogger(GetType());
        }

        #region nested types
        /// <summary>What the service running the tools tells them while they transfer data.</summary>
        public interface IExternalContext
        {
            /// <summary>True when the running transfer has to stop.</summary>
            bool HasToStopDataTransfer { get; }
        }

        /// <summary>A UMAS file of the drive: its identity, and its content once read or to write.</summary>
        public class UmasFileDescriptor
        {
            /// <summary>Bytes sent in one UMAS frame.</summary>
            public const ushort _DefaultUmasFilePacketSize = 240;

            public UmasFileDescriptor(string fileName, byte type, byte subType, byte version, byte subVersion)
            {
                FileName = fileName;
                Type = type;
                SubType = subType;
                Version = version;
                SubVersion = subVersion;
                UmasFilePacketSize = _DefaultUmasFilePacketSize;
            }

            public string FileName { get; private set; }
            public byte Type { get; private set; }
            public byte SubType { get; private set; }
            public byte Version { get; private set; }
            public byte SubVersion { get; private set; }
            public ushort UmasFilePacketSize { get; set; }
            public byte[] Content { get; set; }
        }

        /// <summary>
        /// Connects the tools and locks the drive as its lock states say, then undoes only that:
        /// Undetermined leaves the lock alone, any other states (none included, which opens a lock
        /// session) lock the drive.
        /// </summary>
        public class ConnectionManagerTool
        {
            private readonly ServiceTools serviceTools;
            private LockStates lockStates;
            private bool connected;
            private bool locked;
            private bool wasLocked;
            private LockStates previousLockStates;

            public ConnectionManagerTool(ServiceTools serviceTools, LockStates lockStates)
            {
                this.serviceTools = serviceTools;
                this.lockStates = lockStates;
            }

            public void SetLockStates(LockStates lockStates)
            {
                this.lockStates = lockStates;
            }

            public bool Connect()
            {
                if (!serviceTools.IsConnected)
                {
                    if (!serviceTools.Connect())
                    {
                        return false;
                    }
                    connected = true;
                }
                if (lockStates == LockStates.Undetermined)
                {
                    return true;
                }
                wasLocked = serviceTools.DeviceIsLocked;
                previousLockStates = wasLocked ? serviceTools.GetLockDeviceStatus() : LockStates.NullLockStates;
                locked = serviceTools.LockDevice(lockStates);
                return locked;
            }

            /// <summary>Restores the earlier lock, or unlocks, then disconnects if Connect connected.</summary>
            public bool Disconnect()
            {
                bool done = true;
                if (locked)
                {
                    done = wasLocked ? serviceTools.LockDevice(previousLockStates) : serviceTools.UnlockDevice();
                    locked = false;
                }
                if (connected)
                {
                    done &= serviceTools.Disconnect();
                    connected = false;
                }
                return done;
            }
        }
        #endregion

        #region properties
        public IKernel Kernel { get; private set; }

        public IProtocolsManagerPort ProtocolsManager { get; private set; }

        public IParametersManagerPort ParametersManager { get; set; }

        public ParametersManagerTools ParametersManagerTools { get; private set; }

        /// <summary>The drive's parameters manager, as the host registers it in the kernel.</summary>
        protected Ps2ParametersManagerBrick Ps2PM
        {
            get { return Kernel.ElementsProvider.GetElement<Ps2ParametersManagerBrick>(string.Format(CultureInfo.InvariantCulture, _DriveParametersManagerIdFormat, Kernel.DomainId)); }
        }

        public string ConnectionId { get; protected set; }

        public bool DeviceIsLocked { get; protected set; }

        /// <summary>The lock id (boxed ushort) while locked, null otherwise.</summary>
        protected object UntypedLockId { get; set; }

        public virtual bool IsConnected { get; protected set; }

        public abstract ConfigurationId HostedConfiguration { get; }

        public bool HasGlobalCommunicationLoss
        {
            get { return _GetGlobalCommunicationLoss(Kernel); }
        }

        protected ILog CommunicationDebugLogger { get; private set; }

        protected bool HasToStopDataTransfer
        {
            get { return externalContext != null && externalContext.HasToStopDataTransfer; }
        }
        #endregion

        #region communication loss
        /// <summary>True once the link with the kernel's drive was found lost, until reset.</summary>
        public static bool _GetGlobalCommunicationLoss(IKernel kernel)
        {
            return DataStorageTools._GetDtmData(kernel, _GlobalCommunicationLossId) is bool lost && lost;
        }

        internal static void _SetGlobalCommunicationLoss(IKernel kernel, bool lost)
        {
            DataStorageTools._StoreDtmData(kernel, _GlobalCommunicationLossId, lost);
        }

        /// <summary>True when the link with the drive is lost.</summary>
        public abstract bool CheckCommunicationLoss();

        protected void CheckAndSetCommunicationLoss()
        {
            if (CheckCommunicationLoss())
            {
                _SetGlobalCommunicationLoss(Kernel, true);
            }
        }

        /// <summary>Clears the loss once the protocols manager is out of timeout, so the link can be opened again.</summary>
        protected void AutoResetGlobalCommunicationLoss()
        {
            if (HasGlobalCommunicationLoss && ProtocolsManager != null && !ProtocolsManager.IsInTimeout())
            {
                _SetGlobalCommunicationLoss(Kernel, false);
            }
        }
        #endregion

        #region connection
        /// <summary>True when the device has the ports the tools talk through.</summary>
        public virtual bool Connect()
        {
            return ProtocolsManager != null && ParametersManager != null;
        }

        public virtual bool Disconnect()
        {
            return true;
        }

        public abstract bool LockDevice(LockStates requestAction);

        public abstract bool LockDevice(LockStates requestAction, ConfigurationId configuration);

        public abstract bool UnlockDevice();

        public abstract LockStates GetLockDeviceStatus();

        public abstract bool SetHostedConfiguration(ConfigurationId newConfiguration);

        public abstract bool SwitchRemoteConfiguration(ConfigurationId newConfiguration, bool waitSwitchEnd);

        public abstract bool SwitchRemoteConfiguration(ConfigurationId newConfiguration);

        public abstract ConfigurationId GetRemoteActiveConfiguration();

        public abstract Ps2ParametersManagerBrick.eConfId GetLocalActiveConfiguration();
        #endregion

        #region functions
        public abstract object GetUntypedProtocolAddress(IParameter parameter);

        public abstract object ReadFunctionWithAddress(object address);

        public abstract IDictionary<object, object> ReadFunctionsWithAddress(IList<object> addresses);

        public abstract object ReadFunction(IParameter parameter);

        public abstract IDictionary<IParameter, object> ReadFunctions(IList<IParameter> parameters);

        /// <summary>
        /// Reads the parameters of these ids under the relative path (MDL#..|CFG#..) of the
        /// parameters manager from the drive's registers; id to value, null when not read.
        /// </summary>
        public IDictionary<string, object> ReadFunctions(IList<string> parameterIds, string relativePath)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            foreach (string id in parameterIds)
            {
                string path = ElementPath._CreatePathFromNodes(relativePath, ElementPath._CreateNode(ElementPath._ParameterIndicator, id));
                IParameter parameter = ParametersManager == null ? null : ParametersManager.GetElement(path) as IParameter;
                values[id] = parameter == null ? null : UploadParameterValueAsObject(parameter);
            }
            return values;
        }

        public abstract bool WriteFunctionWithAddress(object address, ushort value);

        public abstract bool WriteFunction(IParameter parameter, ushort value);

        /// <summary>Writes the parameter's "Value" to its function.</summary>
        public bool WriteFunction(IParameter parameter)
        {
            return WriteFunction(parameter, ParametersManagerTools._GetParameterDefaultUShortValue(parameter));
        }

        public abstract bool WriteFunctions(IList<IParameter> parameters);

        public abstract bool WriteFunctionsWithAddress(IList<object> addresses, IList<ushort> values);

        public abstract bool WriteFunctions(IList<IParameter> parameters, IList<ushort> values);
        #endregion

        #region registers
        public abstract object UploadParameterValueFromAddressAsObject(params object[] addressDatas);

        public abstract string UploadParameterValueFromAddressAsString(params object[] addressDatas);

        public abstract string UploadParameterValueFromAddressToPM(params object[] addressDatas);

        public abstract object UploadParameterValueAsObject(IParameter parameter);

        public abstract string UploadParameterValueAsString(IParameter parameter, IDataType valueDataType);

        public abstract bool DownloadParameterValue(IParameter parameter, string valueString, IDataType valueDataType);

        public abstract bool UploadParametersByBlocks(IList<IParameter> parameters);

        public abstract bool UploadOneBlockOfParameters(IList<IParameter> block);

        public abstract ushort[] ReadMultipleParameters(ushort startAdd, ushort nbOfRegisters);

        public abstract Dictionary<string, object> ReadParametersFromFamily(IList<string> parameterIds, IGroup familyGroup);

        public bool UploadParameter(IParameter parameter)
        {
            return UploadParameter(parameter, false);
        }

        /// <summary>
        /// Reads the parameter from the drive into its "Value", unless it is being edited. An
        /// optional parameter the drive does not answer, while the link holds, is skipped as read.
        /// </summary>
        public bool UploadParameter(IParameter parameter, bool isOptional)
        {
            IAttribute value = parameter._GetParameterDefaultValueAttribute();
            object word = value == null ? null : UploadParameterValueAsObject(parameter);
            if (word == null)
            {
                bool skipped = value != null && isOptional && !HasGlobalCommunicationLoss;
                if (!skipped && CommunicationDebugLogger.IsWarnEnabled)
                {
                    CommunicationDebugLogger.WarnFormat("{0} : parameter \"{1}\" not read.", GetType().FullName, parameter.Path);
                }
                return skipped;
            }
            IAttribute editing = parameter.GetAttribute(_EditingAttributeId);
            if (editing != null && editing.AsBoolean())
            {
                return true;
            }
            string hex = Convert.ToUInt64(word, CultureInfo.InvariantCulture).ToString("X4", CultureInfo.InvariantCulture);
            return value.ChangeFrom(this, _ConvertHexadecimalToDecimalValueString(hex, value.DataType));
        }

        /// <summary>Writes the parameter's "Value" (its code, for named values) to its register.</summary>
        public bool DownloadParameter(IParameter parameter)
        {
            IAttribute value = parameter._GetParameterDefaultValueAttribute();
            return value != null && DownloadParameterValue(parameter, Convert.ToString(value.AsObject(), CultureInfo.InvariantCulture), value.DataType);
        }

        protected ushort GetModbusAddress(IParameter parameter)
        {
            return ParametersManagerTools._GetAttributeUShortValue(parameter.GetAttribute(_ModbusAddressAttributeId));
        }

        /// <summary>
        /// The value of hex words (4 digits each) as text of the data type: signed types in two's
        /// complement, Boolean as True/False. Null when the text is no hex number.
        /// </summary>
        protected static string _ConvertHexadecimalToDecimalValueString(string hexadecimalValue, IDataType dataType)
        {
            ulong raw;
            if (!ulong.TryParse(hexadecimalValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out raw))
            {
                return null;
            }
            int bits = 16 * ParametersManagerTools._GetDataWordSize(dataType);
            switch (dataType == null ? null : dataType.Id)
            {
                case "Boolean":
                    return (raw != 0).ToString(CultureInfo.InvariantCulture);
                case "Int16":
                case "Int32":
                case "Int64":
                    long signed = bits < 64 && (raw & (1UL << (bits - 1))) != 0 ? (long)raw - (1L << bits) : (long)raw;
                    return signed.ToString(CultureInfo.InvariantCulture);
                default:
                    return raw.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>A value's text as hex words (4 digits each) of the data type; null when it is no number.</summary>
        protected static string _ConvertValueToHexadecimalString(string valueString, IDataType dataType)
        {
            bool flag;
            decimal number;
            if (bool.TryParse(valueString, out flag))
            {
                number = flag ? 1 : 0;
            }
            else if (!decimal.TryParse(valueString, NumberStyles.Number, CultureInfo.InvariantCulture, out number) || number != decimal.Truncate(number)
                || number < long.MinValue || number > ulong.MaxValue)
            {
                return null;
            }
            int words = ParametersManagerTools._GetDataWordSize(dataType);
            ulong raw = number < 0 ? unchecked((ulong)(long)number) : (ulong)number;
            if (words < 4)
            {
                raw &= (1UL << (16 * words)) - 1;
            }
            return raw.ToString("X" + (4 * words).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }
        #endregion

        #region UMAS
        public abstract bool UploadUmasFile(UmasFileDescriptor umasFileDescriptor);

        public abstract bool DownloadUmasFile(UmasFileDescriptor umasFileDescriptor);
        #endregion

        #region DTM storage
        /// <summary>The data stored for the kernel under this id, or null.</summary>
        public static object _GetDtmData(IKernel kernel, string id)
        {
            return DataStorageTools._GetDtmData(kernel, id);
        }

        /// <summary>The kernel's data under this id, created by the creator and stored when there is none.</summary>
        protected object GetDtmDataWithCreate(string id, DataParameterLessCreatorDefault creator)
        {
            return DataStorageTools._GetDtmDataWithCreate(Kernel, id, creator);
        }
        #endregion
    }
}
