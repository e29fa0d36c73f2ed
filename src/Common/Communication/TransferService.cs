using System;
using System.Collections.Generic;
using System.Globalization;
using ArchitectureLayer.Architecture;
using ArchitectureLayer.Services;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using DD.FM.Architecture;
using DD.SysDev.Architecture;
using log4net;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Parameters;
using Ps2ParametersManager;
using static ATV71Dtm.Drive.DeviceServices.Common.Tools.ConfigurationTools;

namespace ATV71Dtm.Drive.DeviceServices.Common.Communication
{
    /// <summary>
    /// Base of the services that copy the whole configuration between the drive and the model
    /// (upload, download, refresh). It drives the sequence of hooks: launch check, connect and lock,
    /// protection unlock, AfterConnect, then per configuration the UMAS files and the parameters of
    /// TransferGroupId, then BeforeDisconnect, unlock, disconnect and CheckConnectionClosed.
    /// </summary>
    public abstract class TransferService : SynchronousService
    {
        private const string _ConfigurationFileName = "21.0.0.0";
        private const byte _ConfigurationFileType = 21;
        private const string _EnvironmentPmIdFormat = "{0}#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
        private const string _FunctionsManagerIdFormat = "{0}#FunctionModule#FunctionModule.DD.UserFunctions";
        private const string _UserProfileIdFormat = "{0}#UserProfile";
        private const string _FirmwareCompatibilityPath = "MDL#Environment|CFG#FirmwareCompatibility|ATB#";
        private const string _ProtectionRelockServiceId = "ATV71ProtectionRelock";
        private const string _EtiPath = "MDL#DeviceParameters|CFG#RAM|PRM#ETI";
        private const string _SiuPath = "MDL#DeviceParameters|CFG#RAM|PRM#SIU";
        private const ushort _EtiFlagMotorIsRunning = 0x0010;

        private readonly List<ServiceTools.UmasFileDescriptor> umasFileDescriptors = new List<ServiceTools.UmasFileDescriptor>();

        protected TransferService(string serviceId, IDeviceBrick serviceOwner)
            : base(serviceId, serviceOwner)
        {
            Device = serviceOwner;
            Ps2ParametersManager = serviceOwner.ParametersManager as Ps2ParametersManagerBrick;
            TransfertDebugLogger = LogManager.GetLogger(GetType());
        }

        /// <summary>Launch verdict: whether the transfer may start, and what the service returns when not.</summary>
        public class CanLaunchTransferResult
        {
            public bool canLaunchTransfer;
            public bool transferServiceResult;
        }

        public ServiceTools ServiceTools { get; set; }

        protected IKernel Kernel
        {
            get { return kernel; }
        }

        protected IDeviceBrick Device { get; private set; }

        protected Ps2ParametersManagerBrick Ps2ParametersManager { get; private set; }

        protected string TransferGroupId { get; set; }

        protected string TransferProgressTitle { get; set; }

        /// <summary>False when the transfer shows no progress under TransferProgressTitle.</summary>
        protected bool UseFdtProgressIndicator { get; set; } = true;

        protected bool HasCommunicationFailure { get; private set; }

        protected ILog TransfertDebugLogger { get; private set; }

        /// <summary>The UMAS files of one configuration; their contents are fresh for each configuration.</summary>
        protected IList<ServiceTools.UmasFileDescriptor> UmasFileDescriptors
        {
            get { return umasFileDescriptors; }
        }

        /// <summary>The sequence; returns { bool } (or the launch verdict's result when the launch is refused).</summary>
        protected override object[] DoExecute(params object[] arguments)
        {
            HasCommunicationFailure = false;
            if (UseFdtProgressIndicator && TransfertDebugLogger.IsInfoEnabled)
            {
                TransfertDebugLogger.Info(TransferProgressTitle);
            }
            bool result = ServiceTools.Connect();
            try
            {
                if (result)
                {
                    CanLaunchTransferResult launch = CanLaunchTransfer();
                    if (!launch.canLaunchTransfer)
                    {
                        return new object[] { launch.transferServiceResult };
                    }
                    result = LockDevice();
                    object[] unlock = result ? _ProtectionUnlock(Device) : null;
                    if (unlock != null && (bool)unlock[0])
                    {
                        result = AfterConnect();
                        result = result && TransferConfigurations();
                        result = result && AfterConfigurationTransfer();
                        UpdateCommunicationFailure();
                        result = BeforeDisconnect() && result;
                    }
                    else
                    {
                        result = false;
                    }
                }
            }
            finally
            {
                ServiceTools.UnlockDevice();
                ServiceTools.Disconnect();
            }
            result = CheckConnectionClosed() && result;
            return new object[] { result };
        }

        private bool TransferConfigurations()
        {
            bool result = BeforeConfigurationTransfer();
            UpdateCommunicationFailure();
            result = result && LockDisableConsistency() && RunPreUploadParameters();
            IList<Ps2ParametersManagerBrick.eConfId> configurations = GetConfigurationsToTransfer();
            foreach (Ps2ParametersManagerBrick.eConfId configuration in configurations)
            {
                if (!result || HasCommunicationFailure)
                {
                    break;
                }
                if (configurations.Count > 1)
                {
                    result = SwitchLocalAndRemoteConf(configuration);
                }
                CreateUmasFileDescriptors();
                if (InitializeUmasFiles(configuration))
                {
                    foreach (ServiceTools.UmasFileDescriptor descriptor in UmasFileDescriptors)
                    {
                        result = result && TransferUmasFile(descriptor);
                    }
                }
                result = result && TransferParameters() && FinalizeUmasFiles(configuration);
                UpdateCommunicationFailure();
            }
            UnLockDisableConsistency();
            return result && !HasCommunicationFailure;
        }

        private void CreateUmasFileDescriptors()
        {
            umasFileDescriptors.Clear();
            umasFileDescriptors.Add(new ServiceTools.UmasFileDescriptor(_ConfigurationFileName, _ConfigurationFileType, 0, 0, 0));
        }

        private void UpdateCommunicationFailure()
        {
            HasCommunicationFailure = HasCommunicationFailure || ServiceTools.CheckCommunicationLoss();
        }

        /// <summary>Runs PreUploadParameters; the basic mode's hook returns a result.</summary>
        protected virtual bool RunPreUploadParameters()
        {
            PreUploadParameters();
            return true;
        }

        /// <summary>Transfers the parameters of TransferGroupId one by one.</summary>
        protected virtual bool TransferParameters()
        {
            bool result = true;
            foreach (IParameter parameter in GetTransferGroupParameters(TransferGroupId))
            {
                result = TransferParameter(parameter) && result;
            }
            return result;
        }

        protected IList<IParameter> GetTransferGroupParameters(string groupId)
        {
            IGroup group = groupId == null ? null : Ps2ParametersManager.GetElement("MDL#DeviceParameters|GRP#" + groupId) as IGroup;
            return group == null ? new List<IParameter>() : group.GetParameters();
        }

        #region Hooks

        protected virtual CanLaunchTransferResult CanLaunchTransfer()
        {
            return new CanLaunchTransferResult { canLaunchTransfer = Ps2ParametersManager != null, transferServiceResult = false };
        }

        protected virtual object[] _ProtectionUnlock(IDeviceBrick device)
        {
            return new object[] { true, false };
        }

        protected abstract bool LockDevice();

        protected abstract bool AfterConnect();

        protected virtual void PreUploadParameters()
        {
        }

        protected abstract bool LockDisableConsistency();

        protected abstract bool UnLockDisableConsistency();

        protected abstract ConfigurationMode GetConfMode();

        /// <summary>The configurations to transfer: all of them in a multi-configuration mode, else the drive's active one.</summary>
        protected virtual IList<Ps2ParametersManagerBrick.eConfId> GetConfigurationsToTransfer()
        {
            List<Ps2ParametersManagerBrick.eConfId> configurations = new List<Ps2ParametersManagerBrick.eConfId>();
            uint count = GetNbConf(GetConfMode());
            if (count > 1)
            {
                for (uint i = 0; i < count; i++)
                {
                    configurations.Add((Ps2ParametersManagerBrick.eConfId)i);
                }
            }
            else
            {
                ConfigurationId remote = GetRemoteActiveConf();
                configurations.Add(_ConvertDriveToNumberConfiguration(remote) > 0 ? _ConvertDriveToPmConfiguration(remote) : Ps2ParametersManagerBrick.eConfId.CONF0);
            }
            return configurations;
        }

        protected virtual bool BeforeConfigurationTransfer()
        {
            return true;
        }

        /// <summary>Fills the contents of the UMAS files to send; false when some are missing (the files are then not sent).</summary>
        protected virtual bool InitializeUmasFiles(Ps2ParametersManagerBrick.eConfId conf)
        {
            return true;
        }

        protected abstract bool TransferUmasFile(ServiceTools.UmasFileDescriptor umasFileDescriptor);

        protected abstract bool TransferParameter(IParameter parameter);

        protected virtual bool FinalizeUmasFiles(Ps2ParametersManagerBrick.eConfId conf)
        {
            return true;
        }

        protected virtual bool AfterConfigurationTransfer()
        {
            return true;
        }

        protected abstract bool BeforeDisconnect();

        protected abstract bool CheckConnectionClosed();

        #endregion

        #region Helpers

        protected Ps2ParametersManagerBrick.eConfId GetLocalActiveConf()
        {
            return ServiceTools.GetLocalActiveConfiguration();
        }

        protected ConfigurationId GetRemoteActiveConf()
        {
            return ServiceTools.GetRemoteActiveConfiguration();
        }

        /// <summary>The number of configurations to transfer in this mode: the drive's three in multi-configuration, else one.</summary>
        protected uint GetNbConf(ConfigurationMode mode)
        {
            return mode == ConfigurationMode.MultiConfiguration ? 3u : 1u;
        }

        /// <summary>True when the drive's ETI says the motor is running (read from the drive).</summary>
        protected bool MotorIsRunning()
        {
            IParameter eti = Ps2ParametersManager.GetElement(_EtiPath) as IParameter;
            object value = eti == null ? null : ServiceTools.UploadParameterValueAsObject(eti);
            return value != null && (Convert.ToUInt16(value, CultureInfo.InvariantCulture) & _EtiFlagMotorIsRunning) != 0;
        }

        /// <summary>The drive's SIU value, or null when the model has no SIU or the drive does not answer.</summary>
        protected object IsSIUParamAvailableInDrive()
        {
            IParameter siu = Ps2ParametersManager.GetElement(_SiuPath) as IParameter;
            return siu == null ? null : ServiceTools.UploadParameterValueAsObject(siu);
        }

        /// <summary>
        /// The user's right for a transfer (0 upload, 1 download) as the host's user profile holds it:
        /// -1 when there is no profile, 0 when the profile forbids it, 1 when it allows it.
        /// </summary>
        protected int CheckTransferRights(int direction)
        {
            UserProfile profile = kernel.ElementsProvider.GetElement<UserProfile>(string.Format(_UserProfileIdFormat, kernel.DomainId));
            if (profile == null)
            {
                return -1;
            }
            return profile.IsTransferAllowed(direction == 1 ? UserProfile._DownloadTransfer : UserProfile._UploadTransfer) ? 1 : 0;
        }

        /// <summary>True when the host found the drive's firmware not matching the device's (environment model).</summary>
        protected bool DowngradedCom()
        {
            IAttribute attribute = GetEnvironmentAttribute(_FirmwareCompatibilityPath + "DowngradedCom");
            return attribute != null && attribute.AsBoolean();
        }

        /// <summary>The transfers the downgraded communication allows ("DOWNLOAD_ONLY", ...).</summary>
        protected string DowngradedMode()
        {
            IAttribute attribute = GetEnvironmentAttribute(_FirmwareCompatibilityPath + "DowngradedMode");
            return attribute == null ? string.Empty : attribute.AsString();
        }

        /// <summary>The verdict of the firmware comparison: "NUTRAL", "DRIVE_SUP", "DRIVE_INCONSISTENT", ...</summary>
        protected string CompatibilityMode()
        {
            IAttribute attribute = GetEnvironmentAttribute(_FirmwareCompatibilityPath + "CompatibilityMode");
            return attribute == null ? "NUTRAL" : attribute.AsString();
        }

        private IAttribute GetEnvironmentAttribute(string path)
        {
            ParametersManagerBrick environment = kernel.ElementsProvider.GetElement<ParametersManagerBrick>(string.Format(_EnvironmentPmIdFormat, kernel.DomainId));
            return environment == null ? null : environment.GetElement(path) as IAttribute;
        }

        /// <summary>Shows a host dialog box by its GUI id.</summary>
        protected void DisplayModalDialogBox(string guiId, params object[] arguments)
        {
            FunctionsManagerBrick functionsManager = kernel.ElementsProvider.GetElement<FunctionsManagerBrick>(string.Format(_FunctionsManagerIdFormat, kernel.DomainId));
            if (functionsManager != null)
            {
                functionsManager.DisplayModalDialogBox(guiId, arguments);
            }
        }

        /// <summary>Makes this configuration the model's active one and the drive's, switching the drive only when it differs.</summary>
        protected bool SwitchLocalAndRemoteConf(Ps2ParametersManagerBrick.eConfId conf)
        {
            Ps2ParametersManager.SetActiveConfiguration(conf);
            ConfigurationId remote = _ConvertPmToDriveConfiguration(conf);
            return GetRemoteActiveConf() == remote || ServiceTools.SwitchRemoteConfiguration(remote);
        }

        /// <summary>The relock service's reply, or { true } when the device has none.</summary>
        protected object[] _ProtectionRelock(IDeviceBrick device)
        {
            object[] result = { true };
            if (device.SynchronousServiceExists(_ProtectionRelockServiceId))
            {
                result = device.ExecuteSynchronousDeviceService(_ProtectionRelockServiceId);
            }
            return result;
        }

        #endregion
    }
}
