/*
 * Runs the drive's parameter download over Modbus by supplying the hooks of TransferService:
 * loading configuration file contents, deciding whether a download may start, and the work done
 * after connecting, after the configuration transfer and before disconnecting. CanLaunchTransfer
 * gates the start on firmware compatibility or SIU agreement, transfer rights and the motor being
 * stopped. AfterConnect saves the local active configuration in activeLocalConfigurationBackup,
 * which BeforeDisconnect later reads, so AfterConnect must run first for that backup to hold a
 * real value. The configuration writes (CNF1, CNF2, CHM, FR1) are done on a fresh connection while
 * EEPROM access is held, and that access is released in a finally block.
 */
namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.Download {
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Globalization;
    using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools;
    
    using ATV71Dtm.Drive.DeviceServices.Common.Modbus;
    using ATV71Dtm.Drive.DeviceServices.Common.Tools;
    using ArchitectureLayer.Architecture.Attributes;
    using DD.SysDev.Architecture;
    using ATV71Dtm.Drive.DeviceServices.Common.Communication;
    using ConnectionManagerTool = ATV71Dtm.Drive.DeviceServices.Common.Tools.ServiceTools.ConnectionManagerTool;
    using log4net;
    using ParametersManager.Architecture;
    using ParametersManager.Valorizations.Model;
    using ParametersManager.Valorizations.Parameters;
    using ParametersManager.Valorizations.Attributes;
    using Ps2ParametersManager;
    
    [DefaultServiceAttribute(true)]
    public class DownloadDrivev1
        : TransferService {
        private const string _FunctionNameUpdateConfigurationParameters = "UpdateConfigurationParameters";
        private const string _FunctionNameAfterConfigurationTransfer = "AfterConfigurationTransfer";
        /// <summary>
        /// Formatted with the class full name and the calling method name when EEPROM access cannot
        /// be obtained.
        /// </summary>
        private const string _WarningMsgCanNotGetEepromAccess = "{0}-{1} : can not get eeprom access.";
        private const string _ServiceId = "DownloadDevice";
        private const string _DownloadGroupId = "ModbusSL_DownloadDevice";
        public const string _ConfigurationParametersOwnerModelId = "DeviceParameters";
        public const string _ConfigurationParametersOwnerConfigurationId = "RAM";
        private const string _ChmParameterId = "CHM";
        private const string _fr1ParameterId = "FR1";
        /// <summary>
        /// Path of the CHM parameter in the RAM configuration; it is written last in
        /// UpdateConfigurationParameters and with value 1 in AfterConfigurationTransfer.
        /// </summary>
        private const string chmParametersManagerPath = "MDL#DeviceParameters|CFG#RAM|PRM#CHM";
        /// <summary>
        /// Value written to CHM on a retry and in AfterConfigurationTransfer, instead of the
        /// parameter's own value.
        /// </summary>
        private const ushort _ChmYesValue = 1;
        /// <summary>
        /// Milliseconds slept before the single retry of a failed CHM write.
        /// </summary>
        private const int _ChmWritingWaitTime = 1000;
        /// <summary>
        /// Passed to DriveStatesTools._GetEepromAccess as the wait allowed for obtaining EEPROM
        /// access.
        /// </summary>
        private const int _EepromAccessWaitTime = 2500;
        /// <summary>
        /// Milliseconds slept at the start of AfterConfigurationTransfer before reconnecting.
        /// </summary>
        private const int _ConsistencyWaitTime = 2000;
        // private objects
        private ParametersManagerBrick envPm = null;
        /// <summary>
        /// Local active configuration captured in AfterConnect and handed to
        /// SwitchLocalAndRemoteConf in BeforeDisconnect; before AfterConnect runs it holds the
        /// enum's default value.
        /// </summary>
        private Ps2ParametersManagerBrick.eConfId activeLocalConfigurationBackup;
        readonly ATV71Dtm.Drive.DeviceServices.Common.Tools.ServiceTools.ConnectionManagerTool connectionManagerTool;
        readonly GlobalServiceToolsAccessor globalServiceToolsAccessor;

        public DownloadDrivev1(IDeviceBrick serviceOwner)
            : base(_ServiceId, serviceOwner) {
            this.kernel = serviceOwner.Kernel;
            this.TransferGroupId = _DownloadGroupId;
            this.TransferProgressTitle = Properties.Resources.DownloadParameters;
            
            // The accessor supplies the ServiceTools instance that every download, read, write and
            // lock call in this class goes through.
            this.globalServiceToolsAccessor = new GlobalServiceToolsModbusATV71Accessor(this.kernel, serviceOwner);
            this.ServiceTools = globalServiceToolsAccessor.GlobalServiceTools;

           
            // Shared connection helper that starts with no lock; BeforeDisconnect resets it to
            // LockStates.None and AfterConfigurationTransfer switches it to DisableConsistency, so
            // each user sets the lock state before connecting.
            this.connectionManagerTool = new ConnectionManagerTool(this.ServiceTools, LockStates.None);
        }

        protected ConnectionManagerTool ConnectionManagerTool {
            get { return this.connectionManagerTool; }
        }

        protected GlobalServiceToolsAccessor GlobalServiceToolsAccessor {
            get { return this.globalServiceToolsAccessor; }

        }
        /// <summary>
        /// Method to select all umas files to download.
        /// need to be overriden to download more umas file than only config.
        /// </summary>
        /// <returns>true if umas file to be downloaded were found</returns>
        protected override bool InitializeUmasFiles(Ps2ParametersManagerBrick.eConfId Conf) {
            // Starts true and is ANDed per descriptor, so an empty descriptor list yields true,
            // while one missing file yields false and the remaining descriptors are still loaded.
            bool result = true;
            foreach (ServiceTools.UmasFileDescriptor umasFileDescriptor in base.UmasFileDescriptors) {
                IModel confModel = base.Device.ParametersManager.GetModel(_ConfigurationParametersOwnerModelId);


                String FileName = umasFileDescriptor.FileName;
                if (umasFileDescriptor.FileName == "21.0.0.0")
                {
                    FileName = String.Format("21.0.0.0.{0}", Conf);
                }
                // A null result leaves the descriptor's previous Content in place.
                byte [] data = confModel.GetFileContent(FileName, "V1");
                bool umasContentAvailable = (data != null);
                if (umasContentAvailable) {
                    umasFileDescriptor.Content = data;
                }
                result &= umasContentAvailable;
            }
            return result;
        }

        /// <summary>
        ///check for device firmware version mismatch
        /// </summary>
        /// <returns>true if user wants to continue transfer</returns>
        private bool ShowQuestionBox(string compatibilityMode)
        {
            // An empty title means no dialog is shown; only the two inconsistent cases and a
            // DRIVE_LESS refusal set one.
            string dialogBoxTitle = "";

            bool continueTransfer = true;
            // DRIVE_SUP and any unlisted mode continue silently; both INCONSISTENT modes stop the
            // transfer; DRIVE_LESS stops only when CheckSIUparamValueForFirmwareCompat returns a
            // message.
            switch (compatibilityMode)
            {
                case "DRIVE_SUP":
                    break;
                case "DRIVE_INCONSISTENT":
                    dialogBoxTitle = Properties.Resources.FWC_STMT_DOWNLOAD_DRIVE_INCONST;
                    continueTransfer = false;
                    break;
                case "DRIVE_LESS":
                    dialogBoxTitle = CheckSIUparamValueForFirmwareCompat();
                    continueTransfer = string.IsNullOrEmpty(dialogBoxTitle);
                    break;
                case "DEVICE_INCONSISTENT":
                    dialogBoxTitle = Properties.Resources.FWC_STMT_DOWNLOAD_DEVICE_INCONST;
                    continueTransfer = false;
                    break;


            }
            if (!dialogBoxTitle.Equals(""))
            {
                this.DisplayModalDialogBox("FirmwareIncompatibilityDialogBox", dialogBoxTitle);
            }
            return continueTransfer;
        }

        /// <summary>
        /// Returns the SIU warning text only when the local SIU parameter exists and its Value
        /// compares equal to "NO" (case-sensitive); otherwise it returns an empty string, which
        /// lets a DRIVE_LESS transfer continue.
        /// </summary>
        private string CheckSIUparamValueForFirmwareCompat() {
            string strDialogBoxString = string.Empty;
            if (Ps2ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#SIU") != null) {
                IParameter siuElt = Ps2ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#SIU") as IParameter;
                if (siuElt != null && siuElt.GetAttribute("Value") != null && string.Compare(siuElt.GetAttribute("Value").AsString(), "NO") == 0) {
                    strDialogBoxString = Properties.Resources.FWC_STMT_DOWNLOAD_DEVICE_INCONST_SIU;
                }
            }
            return strDialogBoxString;
        }
        protected override CanLaunchTransferResult CanLaunchTransfer() {
            // The checks below only switch this base result off and never switch it on.
            CanLaunchTransferResult result = base.CanLaunchTransfer();

            // Three exclusive paths: a downgraded DOWNLOAD_ONLY link reports a blocking error and
            // leaves the result as it is, a downgraded link in another compatibility mode asks the
            // user, and a normal link checks that the local and drive SIU settings agree.
            if (DowngradedCom() && DowngradedMode() == "DOWNLOAD_ONLY")
            {
                Kernel.ServicesManager.NotifyError(ArchitectureLayer.Services.ErrorLevel.Blocking, "Properties.Resources.ERROR_UPLOAD_ABORTED_FIRMWARE_VERSION");
            }
            else if (DowngradedCom() && CompatibilityMode() != "NUTRAL")
            {
                if (!ShowQuestionBox(this.CompatibilityMode()))
                {
                    result.canLaunchTransfer = false;
                    result.transferServiceResult = false;
                    return result;
                }
            }
            else
            {
                if (!ValidateSIUparameterValue()){
                    result.canLaunchTransfer = false;
                    result.transferServiceResult = false;
                    return result;
                }
            }
    
            if (result.canLaunchTransfer)
            {
                // Rights are checked only if the transfer can still launch; a return of -1 or 0
                // blocks it and informs the user.
                int transferRight = CheckTransferRights(1);
                if (transferRight == -1 || transferRight == 0)
                {
                    result.canLaunchTransfer = false;
                    result.transferServiceResult = false;
                    ATV71CommonMessageBox.CommonMessageBox.ShowInformation(Properties.Resources.DOWNLOAD_NOT_ALLOWED_CHECK_TRANSFER_RIGHTS_TITLE, Properties.Resources.DOWNLOAD_NOT_ALLOWED_CHECK_TRANSFER_RIGHTS_CONTENT, this.Kernel);
                }
            }
            if (result.canLaunchTransfer)
            {
                // A running motor blocks the download and the user is told why.
                result.canLaunchTransfer = !MotorIsRunning();
                if (!result.canLaunchTransfer) {
                    result.transferServiceResult = false;
                    ATV71CommonMessageBox.CommonMessageBox.ShowInformation(Properties.Resources.DOWNLOAD_MULTI_NOT_ALLOWED_TITLE, Properties.Resources.DOWNLOAD_MULTI_NOT_ALLOWED_CONTENT, this.Kernel);
                }
            }
            return result;
        }
        /// <summary>
        /// Returns true whenever the comparison cannot be made: no local SIU parameter, no value
        /// from the drive, or no local Value attribute.
        /// </summary>
        private bool ValidateSIUparameterValue() {
            bool blnRetVal = true;
            string strDialogBoxString = string.Empty;
            if (Ps2ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#SIU") != null) {
                IParameter localSiuElt = Ps2ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#SIU") as IParameter;
                if (localSiuElt != null) {
                    object operationResult = base.IsSIUParamAvailableInDrive();
                    if (operationResult != null && localSiuElt.GetAttribute("Value") != null) {
                        uint SIUVal = 0;
                        // Maps the local text to enumSIU (NO = 0, YES = 1); any other text leaves
                        // 0, so it compares like NO.
                        switch (localSiuElt.GetAttribute("Value").AsString()) {
                            case "YES":
                                SIUVal = Convert.ToUInt32((int)DownloadDrivev1.enumSIU.YES);
                                break;
                            case "NO":
                                SIUVal = Convert.ToUInt32((int)DownloadDrivev1.enumSIU.NO);
                                break;
                        }
                        uint deviceSIUVal = 0;
                        // Example: local YES gives 1; if the drive reports 0 the values differ, a
                        // mismatch dialog is shown and the transfer is refused. Convert.ToUInt16
                        // throws if the drive value does not fit in 0..65535.
                        deviceSIUVal = System.Convert.ToUInt16(operationResult);
                        if (deviceSIUVal != SIUVal) {
                            strDialogBoxString = Properties.Resources.DOWNLOAD_DEVICE_SIU_MISMATCH;
                            blnRetVal = false;
                        }
                        else if (Ps2ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#SIUE") != null) {
                            IParameter param = Ps2ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#SIUE") as IParameter;
                            if (param != null) {
                                param.GetAttribute("Value").ChangeFromString(this, localSiuElt.GetAttribute("Value").AsString());
                            }
                        }
                    }
                }
            }
            if (!string.IsNullOrEmpty(strDialogBoxString)) {
                this.DisplayModalDialogBox("FirmwareIncompatibilityDialogBox", strDialogBoxString);
            }
            return blnRetVal;
        }
        protected override bool TransferUmasFile(ServiceTools.UmasFileDescriptor umasFileDescriptor) {
            return ServiceTools.DownloadUmasFile(umasFileDescriptor);
        }

        protected override bool TransferParameter(IParameter parameter) {
            bool paramTransfered = ServiceTools.DownloadParameter(parameter);
            return paramTransfered;
        }

        protected override object[] _ProtectionUnlock(IDeviceBrick device) {
            // Without an ATV71ProtectionUnlock service on the device, unlocking is reported as
            // succeeded with both result entries true.
            object[] serviceResult = new object[2] { true, true };
            if (device.SynchronousServiceExists("ATV71ProtectionUnlock")) {
                serviceResult = device.ExecuteSynchronousDeviceService("ATV71ProtectionUnlock", CurrentAction.Download);
            }
            return serviceResult;
        }

        protected override bool CheckConnectionClosed() {
            bool closed = false;
            // Reports the connection as not closed when the kernel data under DriveConnectionTools
            // is missing or is not a ConnectionToolsModbus.
            ConnectionToolsModbus tool = ATV71Dtm.Drive.DeviceServices.Common.Tools.ServiceTools._GetDtmData(this.kernel, "DriveConnectionTools") as ConnectionToolsModbus;
            if (tool != null) {
                closed = tool.CheckConnectionClosed();
            }
            return closed;
        }

        protected override bool LockDevice() {
            // Lock states by hook: LockDevice uses FDT, LockDisableConsistency uses Download, and
            // UnLockDisableConsistency releases through UnlockDevice.
            bool locked = ServiceTools.LockDevice(LockStates.FDT);
            return locked;
        }

        /// <summary>
        /// This function read parameters that always need to be read from the drive, regarless of the current configuration.
        /// </summary>
        protected override void PreUploadParameters() {
          
            List<string> parameters = new List<string>() { "RSMS", "RSM", "IDM", "LFM", "TRM", "NSL", "PPN", "ERCO", "TUS", "TFO2" };
            string path = "MDL#DeviceParameters|CFG#RAM|PRM#";
            object readVal = null;
            // Each listed parameter present in the local model is read from the drive and stored
            // locally when the read returns a value; absent parameters are skipped and a null read
            // keeps the local value.
            foreach (string parameter in parameters) {
                IParameter pa = null;
                if (this.Ps2ParametersManager != null && (Ps2ParametersManager.GetElement(path + parameter) != null)) {
                    pa = Ps2ParametersManager.GetElement(path + parameter) as IParameter;
                    readVal = ServiceTools.ReadFunction(pa);
                    if (readVal != null) {
                        pa.GetAttribute("Value").ChangeFrom(this, readVal);
                    }
                    if (parameter == "SIU") {
                        this.Ps2ParametersManager.ResetAllConfigurations();
                    }
                }
            }
        }

        protected override bool LockDisableConsistency() {
            bool locked = ServiceTools.LockDevice(LockStates.Download);
            return locked;
        }
        protected override bool UnLockDisableConsistency()
        {
            bool unlocked = ServiceTools.UnlockDevice();
            return unlocked;
        }
        protected override ConfigurationTools.ConfigurationMode GetConfMode() {          
            ConfigurationTools.ConfigurationMode mode =  ConfigurationTools._GetLocalConfigurationMode(this.Ps2ParametersManager);
            return mode;
        }

        protected override bool AfterConnect() {
            bool communicationOk=false;
            // When the drive reports an active configuration, ServiceTools is set to host it; NONE
            // leaves the hosted configuration unchanged.
            var remoteConf = ConfigurationTools._GetDriveActiveConfiguration(this.ServiceTools, this.Ps2ParametersManager);
            if (remoteConf != ConfigurationTools.ConfigurationId.NONE) {
                this.ServiceTools.SetHostedConfiguration(remoteConf);
            }
            // Without a local parameters manager no backup is taken and the method reports false;
            // otherwise the result is the absence of a communication failure.
            if (Ps2ParametersManager != null) {
                activeLocalConfigurationBackup = this.GetLocalActiveConf();
                communicationOk = !HasCommunicationFailure;
            }

            // Done once: the project's device name is copied into the DriveName custom label of
            // UmasDisplay.Conf0, skipped when either element is missing.
            if (this.envPm == null) {
                this.envPm = InitializeEnvPM(this.envPm);
                if (this.envPm != null && this.Ps2ParametersManager != null) {
                    string strDriveNameParamPath = "MDL#Environment|CFG#ProjectInformation|ATB#DeviceName";
                    string strUcNameDefParamPath = "MDL#DeviceParameters|CFG#UmasDisplay.Conf0|ATB#CustomLabel.DriveName";
                    IAttribute drivename = (IAttribute)this.envPm.GetElement(strDriveNameParamPath);
                    IAttribute defUCName = this.Ps2ParametersManager.GetElement(strUcNameDefParamPath) as IAttribute;
                    if (drivename != null && defUCName != null)
                        defUCName.ChangeFromString(this, drivename.AsString());
                }
            }
            return communicationOk;
        }

        protected override bool BeforeDisconnect() {
            // Stays false unless SwitchLocalAndRemoteConf succeeds, so a failed connect makes the
            // whole result false even though UpdateConfigurationParameters still runs.
            bool preActionsResult = false;
            object[] results = new object[1] { false };
            string deviceUCParamPath = this.Kernel.DomainId + "#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
            string strcurrentUctPath = "MDL#Environment|CFG#States|CFG#ApplicativeStates|ATB#CurrentUC";
            ParametersManagerBrick pm = kernel.ElementsProvider.GetElement<ParametersManagerBrick>(deviceUCParamPath);
            // If the first lookup is null, InitializeEnvPM repeats the same lookup under the same
            // path.
            if (pm == null) {
                pm = InitializeEnvPM(pm);
            }
            if (Ps2ParametersManager != null)
            {
                // The shared tool is reset to no lock before reconnecting, since
                // AfterConfigurationTransfer may have left it at DisableConsistency.
                ConnectionManagerTool.SetLockStates(LockStates.None);
                bool bConnected = ConnectionManagerTool.Connect();
                if (bConnected) {
                    try {
                        preActionsResult = SwitchLocalAndRemoteConf(activeLocalConfigurationBackup);
                    }
                    finally {
                        // Disconnect runs even if the switch throws, and its result is ANDed into
                        // the outcome.
                        bool bDisConnected = ConnectionManagerTool.Disconnect();
                        preActionsResult = preActionsResult && bDisConnected;
                    }
                }
                bool bResult = UpdateConfigurationParameters();
                preActionsResult = preActionsResult && bResult;
            }
            IAttribute currentUcVal = (IAttribute)pm.GetElement(strcurrentUctPath);
            string currentUC = currentUcVal.AsString();
            // Protection is relocked except when the current use case name ends with
            // ConnectToDevice or CreateProjectOnlineAction; a null relock result counts as
            // failure, otherwise its first entry must be true.
            if (!(currentUC.EndsWith("ConnectToDevice") || currentUC.EndsWith("CreateProjectOnlineAction"))) {
                results = _ProtectionRelock(this.Device);
                if (results != null) {
                    preActionsResult = preActionsResult && (bool)results[0];
                }
                else {
                    preActionsResult = false;
                }
            }
            return preActionsResult;
        }

        /// <summary>
        /// Ignores the value passed in and returns the parameters manager found under the domain's
        /// extra-data path, or null.
        /// </summary>
        private ParametersManagerBrick InitializeEnvPM(ParametersManagerBrick envPm) {
            string deviceUCParamPath = this.Kernel.DomainId + "#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
            envPm = kernel.ElementsProvider.GetElement<ParametersManagerBrick>(deviceUCParamPath);
            return envPm;
        }

        private bool UpdateConfigurationParameters() {
            bool result = false;
            
            // A separate tool with a DisableConsistency lock is used here, so the lock state of
            // the shared ConnectionManagerTool is not changed.
            var connectionManager = new ConnectionManagerTool(this.ServiceTools, LockStates.DisableConsistency);
            var connectResult = connectionManager.Connect();
            
            if (connectResult)
            {
                var eepromAccess = false;
                try
                {
                    // EEPROM access is requested only after connecting; without it nothing is
                    // written, a warning is logged and the result stays false.
                    eepromAccess = DriveStatesTools._GetEepromAccess(this.Kernel, _EepromAccessWaitTime);
                    if (eepromAccess)
                    {
                        IParameter configurationParam1 = Ps2ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#CNF1") as IParameter;
                        IParameter configurationParam2 = Ps2ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#CNF2") as IParameter;
                        IParameter chmParam = Ps2ParametersManager.GetElement(chmParametersManagerPath) as IParameter;
                        // CNF1, CNF2 and CHM are written in that order, each only if the previous
                        // write succeeded.
                        result = ServiceTools.WriteFunction(configurationParam1);
                        if (result)
                            result = ServiceTools.WriteFunction(configurationParam2);
                        if (result) {
                            result = ServiceTools.WriteFunction(chmParam);

                            // A failed CHM write is retried once after 1000 ms with the value 1
                            // instead of the parameter's own value.
                            if (!result) {
                                Thread.Sleep(_ChmWritingWaitTime);
                                result = ServiceTools.WriteFunction(chmParam, _ChmYesValue);
                            }
                        }
                    }
                    else {
                        if (TransfertDebugLogger.IsWarnEnabled) {
                            TransfertDebugLogger.WarnFormat(CultureInfo.InvariantCulture, _WarningMsgCanNotGetEepromAccess, this.GetType().FullName, _FunctionNameUpdateConfigurationParameters);
                        }
                    }
                }
                finally {
                    // Access is released only if it was obtained; the disconnect result does not
                    // affect the returned value.
                    if (eepromAccess)
                        DriveStatesTools._ReleaseEepromAccess(this.Kernel);
                    connectionManager.Disconnect();
                }
            }

           

            return result;
        }

        protected override bool AfterConfigurationTransfer()
        {
            bool result = false;
            
            if (this.Ps2ParametersManager != null)
            {
                // Waits 2000 ms before reconnecting the shared tool with consistency disabled.
                Thread.Sleep(_ConsistencyWaitTime);
                ConnectionManagerTool.SetLockStates(LockStates.DisableConsistency);
                bool connectResult = ConnectionManagerTool.Connect();
                if (connectResult)
                {
                    result = false;

                   

                    var eepromAccess = false;
                    try
                    {
                        eepromAccess = DriveStatesTools._GetEepromAccess(this.Kernel, _EepromAccessWaitTime);

                        if (eepromAccess)
                        {
                            IParameter chmParam = Ps2ParametersManager.GetElement(chmParametersManagerPath) as IParameter;
                            ConfigurationTools.ConfigurationId remoteConfig = ConfigurationTools._GetDriveActiveConfiguration(this.ServiceTools, this.Ps2ParametersManager);
                            // FR1 is taken from the configuration the drive reports active; for an
                            // id whose name is C the path becomes
                            // MDL#DeviceParameters|CFG#C|PRM#FR1.
                            string fr1ParameterPath = "MDL#DeviceParameters|CFG#" + remoteConfig + "|PRM#FR1";
                            IParameter fr1Param = Ps2ParametersManager.GetElement(fr1ParameterPath) as IParameter;

                            // The FR1 write result is not checked; only the CHM write, the EEPROM
                            // save and the disconnect decide the result.
                            ServiceTools.WriteFunction(fr1Param);
                            // CHM is written with value 1 and retried once after 1000 ms if that
                            // fails.
                            result = ServiceTools.WriteFunction(chmParam, _ChmYesValue);

                            if (!result)
                            {
                                Thread.Sleep(_ChmWritingWaitTime);
                                result = ServiceTools.WriteFunction(chmParam, _ChmYesValue);
                            }
                            
                            // The save runs even if the CHM write failed; both must succeed for a
                            // true result.
                            bool eepromWritten = ConfigurationTools._SaveCurrentConfigurationInEeprom(this.ServiceTools, this.Ps2ParametersManager);

                            result = result && eepromWritten;
                        }
                        else
                        {
                            if (TransfertDebugLogger.IsWarnEnabled)
                            {
                                TransfertDebugLogger.WarnFormat(CultureInfo.InvariantCulture, _WarningMsgCanNotGetEepromAccess, GetType().FullName, _FunctionNameAfterConfigurationTransfer);
                            }
                        }
                    }
                    finally
                    {
                        if (eepromAccess)
                            DriveStatesTools._ReleaseEepromAccess(Kernel);
                        // A failed disconnect turns the result false.
                        bool disconnectResult = ConnectionManagerTool.Disconnect();
                        result = result && disconnectResult;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Connect, ThirdPartyFDT and UnKnown take 3, 4 and 5 by counting on from Download;
        /// Download is the value passed to the unlock service.
        /// </summary>
        enum CurrentAction { Upload = 1, Download = 2, Connect, ThirdPartyFDT, UnKnown };
        /// <summary>
        /// NO is 0 and YES is 1; ValidateSIUparameterValue compares these numbers with the SIU
        /// value the drive reports.
        /// </summary>
        enum enumSIU { NO, YES };
    }

}
