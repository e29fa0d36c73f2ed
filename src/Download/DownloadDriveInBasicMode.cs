using System;
using System.Collections.Generic;

using ATV71Dtm.Drive.DeviceServices.Common.src.Communication;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using static ATV71Dtm.Drive.DeviceServices.Common.Tools.ConfigurationTools;
using static ATV71Dtm.Drive.DeviceServices.Common.Tools.ServiceTools;
using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties;
using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools;
using ATV71CommonMessageBox;
using log4net;
using ArchitectureLayer.Architecture.Attributes;
using ArchitectureLayer.Services;
using ArchitectureLayer.Architecture;
using System.Threading;
using Ps2ParametersManager;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Parameters;
using DD.SysDev.Architecture;
using ParametersManager.Valorizations.Attributes;
using DD.ProtMgr.Architecture;
using ParametersManager.Valorizations.Model;
using System.Globalization;
using DD.ProtMgr;
using DD.FM.Architecture;
using DD.FM;


#if ATV71_LIFT
using ATVLIFTDtm.Services.Common;
#else
#endif

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.src.Download
{
    /// <summary>
    ///  Class for the service in charge of driver download in Basic mode.
    /// </summary>
    [DefaultService(true)]
    public class DownloadDriveInBasicMode : TransferServiceInBasicMode
    {
        #region Private members and consts.

        private const string _FunctionNameUpdateConfigurationParameters = "UpdateConfigurationParameters";
        private const string _FunctionNameAfterConfigurationTransfer = "AfterConfigurationTransfer";
        private const string _WarningMsgCanNotGetEepromAccess = "{0}-{1} : can not get eeprom access.";
        private const string _ServiceId = "DownloadDeviceBasicMode";
        private const string _DownloadGroupId = "ModbusSL_DownloadDevice";
        public const string _ConfigurationParametersOwnerModelId = "DeviceParameters";
        public const string _ConfigurationParametersOwnerConfigurationId = "RAM";
        private const string _ChmParameterId = "CHM";
        private const string _fr1ParameterId = "FR1";
        private const string chmParametersManagerPath = "MDL#" + _ConfigurationParametersOwnerModelId + "|CFG#" + _ConfigurationParametersOwnerConfigurationId + "|PRM#" + _ChmParameterId;
        private const ushort _ChmYesValue = 1;
        private const int _ChmWritingWaitTime = 1000;
        private const int _EepromAccessWaitTime = 2500;
        private const int _ConsistencyWaitTime = 2000;
        public const int TIME_OUT = 30000;
        //Backing field
        private ParametersManagerBrick envPm;
        private Ps2ParametersManagerBrick.eConfId activeLocalConfigurationBackup;
        private readonly ConnectionManagerTool connectionManagerTool = null;
        private readonly GlobalServiceToolsAccessor globalServiceToolsAccessor = null;
        #endregion
        protected ConnectionManagerTool ConnectionManagerTool
        {
            get { return connectionManagerTool; }
        }

        protected GlobalServiceToolsAccessor GlobalServiceToolsAccessor
        {
            get { return globalServiceToolsAccessor; }
        }

        #region Constructor

        /// <summary>
        ///     Constructor.
        /// </summary>
        /// <param name="serviceOwner"></param>
        public DownloadDriveInBasicMode(IDeviceBrick serviceOwner)
            : base(_ServiceId, serviceOwner)
        {
            kernel = serviceOwner.Kernel;
            TransferGroupId = _DownloadGroupId;
            OBTransferGroupId = "DOWNLOAD_OBPARAMS";
            TransferProgressTitle = global::ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties.Resources.DownloadParameters;
            globalServiceToolsAccessor = new GlobalServiceToolsModbusATV71Accessor(kernel, serviceOwner);
            ServiceTools = globalServiceToolsAccessor.GlobalServiceTools;
            connectionManagerTool = new ConnectionManagerTool(ServiceTools, LockStates.NONE);

        }

        #endregion Constructor

        #region TransferServiceInBasicMode implementation


        /// <summary>
        /// Tansfer files preliminary tasks with initialize the file content and
        /// add it to the table of transfered objects.
        /// </summary>
        /// <returns>true if transfert should continue, false otherwise.</returns>
        protected override bool InitializeUmasFiles(Ps2ParametersManagerBrick.eConfId Conf)
        {

            bool resultStatus = true;

            IModel deviceModel;
            foreach (ServiceTools.UmasFileDescriptor uFile in UmasFileDescriptors)
            {
                //Get Configuration parameters owner
                deviceModel = this.Device.ParametersManager.GetModel(_ConfigurationParametersOwnerModelId);
                string fileName = uFile.FileName;

                if (fileName != "21.0.0.0")
                {                    
                    byte[] uFileContent = deviceModel.GetFileContent(fileName, "V1");
                    Boolean confFileContentIsValid = uFileContent != null;
                    if (confFileContentIsValid)
                    {
                        uFile.Content = uFileContent;
                    }
                    resultStatus &= confFileContentIsValid;
                }
            }

            return resultStatus;
        }

        private bool ShowQuestionBox(String compatibilityMode)
        {
           String msg = "";
            bool canTransfer = true;
            switch (compatibilityMode)
            {
                case "DRIVE_SUP":
                    break;

                case "DRIVE_INCONSISTENT":
                    msg = Properties.Resources.FWC_STMT_DOWNLOAD_DRIVE_INCONST;
                    canTransfer = false;
                    break;

                case "DEVICE_INCONSISTENT":
                    msg = Properties.Resources.FWC_STMT_DOWNLOAD_DEVICE_INCONST;
                    canTransfer = false;
                    break;

                case "DEVICE_INCONSISTENT_FUSION":
                    msg = Properties.Resources.FWC_STMT_DOWNLOAD_FUSION_INCONST;
                    canTransfer = false;
                    break;

            }

            if (!msg.Equals(""))
            {
                DisplayModalDialogBox("FirmwareIncompatibilityDialogBox", new Object[] { msg });
            }

            return canTransfer;
        }

        /// <summary>
        /// Transfer service tasks check.
        /// </summary>
        protected override CanLaunchTransferResult CanLaunchTransfer()
        {
            CanLaunchTransferResult canLaunchTransferResult = base.CanLaunchTransfer();

            if (DowngradedCom() && DowngradedMode() == "DOWNLOAD_ONLY")
            {
                this.kernel.ServicesManager.NotifyError(ErrorLevel.Critical, "Properties.Resources.ERROR_UPLOAD_ABORTED_FIRMWARE_VERSION");

            }
            else if (DowngradedCom() && CompatibilityMode() != "NUTRAL")
            {
                bool continueDownload = ShowQuestionBox(CompatibilityMode());
                if (!continueDownload)
                {
                    canLaunchTransferResult.canLaunchTransfer = false;
                    canLaunchTransferResult.transferServiceResult = false;
                    return canLaunchTransferResult;
                }
            }


            if (canLaunchTransferResult.canLaunchTransfer == true)
            {
                int downloadAllowed = CheckTransferRights(1);
                if (downloadAllowed == -1
                    || downloadAllowed == 0)//downlaod not allowed
                {
                    canLaunchTransferResult.canLaunchTransfer = false;
                    canLaunchTransferResult.transferServiceResult = false;
                    ATV71CommonMessageBox.CommonMessageBox.ShowInformation(Properties.Resources.DOWNLOAD_NOT_ALLOWED_CHECK_TRANSFER_RIGHTS_TITLE, 
                                                                           Properties.Resources.DOWNLOAD_NOT_ALLOWED_CHECK_TRANSFER_RIGHTS_CONTENT, kernel);
                }
            }

            if (canLaunchTransferResult.canLaunchTransfer == true)
            {
                bool IsEqual = false;
                canLaunchTransferResult.canLaunchTransfer = !MotorIsRunning();
                // Afin de s'assurer que la config active est bien envoyée, on vérifie si les config actives locale et drive sont egales.
                IsEqual = ActiveConfigurationsOfDriveAndGpInSync();
                if (!IsEqual)
                {
                    UpdateRAMParameterValuesToDriveActiveConfGp();
                }
                if (!canLaunchTransferResult.canLaunchTransfer)
                {
                    canLaunchTransferResult.transferServiceResult = false;
                    // Message multiflux.
                    ATV71CommonMessageBox.CommonMessageBox.ShowInformation(Properties.Resources.DOWNLOAD_MULTI_NOT_ALLOWED_TITLE, 
                                                                           Properties.Resources.DOWNLOAD_MULTI_NOT_ALLOWED_CONTENT, kernel);
                }
            }

            return canLaunchTransferResult;
        }//CanLaunchTransfer
        #endregion TransferServiceInBasicMode implementation

        #region TransferServiceInBasicMode abstract members implementation

        /// <summary>
        /// OVERRIDEN : for ATV71.
        /// </summary>
        /// <param name="umasFileDescriptor"></param>
        /// <returns></returns>
        protected override bool TransferUmasFile(ServiceTools.UmasFileDescriptor umasFileDescriptor)
        {
            return ServiceTools.DownloadUmasFile(umasFileDescriptor);
        }

        /// <summary>
        /// update using modbus service.
        /// </summary>
        /// <param name="blocks"></param>
        /// <returns></returns>
        protected override bool TransferListOfParameters(List<List<IParameter>> blocks)
        {
            bool result = blocks.Count > 0;

            foreach (List<IParameter> block in blocks)
            {
                result = DownloadOneBlockOfParameters(block) && result;
            }

            return result;
        }

        /// <summary>
        /// OVERRIDEN : for ATV71 as we download everything from RAM parameters.
        /// </summary>
        protected override bool PreUploadParameters()
        {
            List<string> lparamtoRead = new List<string> { "RSM", "NSL", "LFM", "TRM", "IDM", "TUS", "ERCO", "RSMS", "FCAO" };
            string firstPartPath = "MDL#DeviceParameters|CFG#RAM|PRM#";
            object readValue = null;

            foreach (string paramToRead in lparamtoRead)
            {
                IParameter updatedCommonParam = Ps2ParametersManager.GetElement(firstPartPath + paramToRead) as IParameter;
                readValue = ServiceTools.ReadFunction(updatedCommonParam);
                if (readValue != null)
                    updatedCommonParam.GetAttribute("Value").ChangeFrom(this, readValue);
            }
            return true;
        }


        public  bool DownloadOneBlockOfParameters(List<IParameter> block)
        {
            bool result = false;

            try
            {
                List<ushort> valuesToWrite = new List<ushort>();
                ushort firstMBAddress = _GetMBAddress(block[0]);
                ushort expectedMBAddress = firstMBAddress;
                foreach (IParameter p in block)
                {
                    if (expectedMBAddress != _GetMBAddress(p))//parameters must contains consecutive modbus addresses
                        throw new Exception("MODBUS addresses are not consecutive");
                    valuesToWrite.Add(_GetParameterValue(p));
                    expectedMBAddress = (ushort)(expectedMBAddress + 1);
                }
                result = WriteMultipleParameters(firstMBAddress, valuesToWrite);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            return result;
        }

        public bool WriteMultipleParameters(ushort mbAddress, IEnumerable<ushort> values)
        {
            List<string> listValues = new List<string>();
            bool result = false;
            try
            {
                foreach (ushort value in values)
                {
                    listValues.Add(value.ToString());
                }

                if (!ProtocolsManager.IsInTimeout())
                {
                    object[] OutPorts = ProtocolsManager.ExecuteCommunicationService("WRITE_MULTIPLE_PARAMETERS", new object[] { ConnectionId, mbAddress, listValues, TIME_OUT });

                    if ((String)OutPorts[0] == ConnectionId)
                        result = true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }

            return result;
        }

        /// <summary>
        /// OVERRIDEN : for ATV71.
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        protected override bool TransferParameter(IParameter parameter)
        {
            bool result = ServiceTools.DownloadParameter(parameter);
            return result;
        }

        /// <summary>
        /// OVERRIDEN : for ATV71.
        /// </summary>
        /// <returns></returns>
        protected override object[] _ProtectionUnlock(IDeviceBrick device)
        {
            object[] unLockResult = new object[] { true, true };
            if (device.SynchronousServiceExists("ATV71ProtectionUnlock"))
            {
                unLockResult = device.ExecuteSynchronousDeviceService("ATV71ProtectionUnlock", new object[]{CurrentAction.Download});
            }
            return unLockResult;
        }

        /// <summary>
        /// OVERRIDEN : for ATV71.
        /// </summary>
        /// <returns></returns>
        protected override bool CheckConnectionClosed()
        {
            bool closed = false;
            ConnectionToolsModbus connectionToolsModbus = ServiceTools._GetDtmData(kernel, "DriveConnectionTools") as ConnectionToolsModbus;
            if (connectionToolsModbus != null)
            {
                closed = connectionToolsModbus.CheckConnectionClosed();
            }
            return closed;
        }//CheckConnectionClosed

        /// <summary>
        /// OVERRIDEN : for ATV71.
        /// </summary>
        /// <returns>True if the device is locked (state updated), false otherwise.</returns>
        protected override bool LockDevice()
        {
            bool success = ServiceTools.LockDevice(LockStates.LIMITED);

            return success;
        }//LockDevice

        /// <summary>
        /// OVERRIDEN : for ATV71.
        /// </summary>
        /// <returns>True if the device is locked (state updated), false otherwise.</returns>
        protected override bool LockDisableConsistency()
        {
            bool success = ServiceTools.LockDevice(LockStates.DISABLE_CONSISTENCY);

            return success;
        }//LockDisableConsistency

        /// <summary>
        /// OVERRIDEN : for ATV71.
        /// </summary>
        /// <returns>True if the device is unlocked, false otherwise.</returns>
        protected override bool UnLockDisableConsistency()
        {
            bool success = ServiceTools.UnlockDevice();

            return success;
        }//UnLockDisableConsistency

        /// <summary>
        /// OVERRIDEN : for ATV71.
        /// </summary>
        /// <returns>Configuration mode.</returns>
        protected override ConfigurationTools.ConfigurationMode GetConfMode()
        {
            ConfigurationTools.ConfigurationMode config = ConfigurationTools._GetLocalConfigurationMode(Ps2ParametersManager);
            return config;
        }

        /// <summary>
        /// OVERRIDEN : for ATV71.
        /// Check if active configuration has not changed between upload and connection
        /// </summary>
        protected override bool AfterConnect()
        {
            Boolean resultSwitchConfig = false;
            ConfigurationTools.ConfigurationId driveActiveConfiguration = ConfigurationTools._GetDriveActiveConfiguration(ServiceTools, Ps2ParametersManager);
            if (driveActiveConfiguration != ConfigurationTools.ConfigurationId.UNKNOWN)
            {
                ServiceTools.SetHostedConfiguration(driveActiveConfiguration);
            }
            if (Ps2ParametersManager != null)
            {
                // we need to save current local active configuration
                // it must be switch only if UpdateConfigurationParameters works
                activeLocalConfigurationBackup = base.GetLocalActiveConf();
                switch (driveActiveConfiguration)
                {
                    case ConfigurationTools.ConfigurationId.CONF0:
                        activeLocalOriginalConfigurationBackup = Ps2ParametersManagerBrick.eConfId.CONF0;
                        break;
                    case ConfigurationTools.ConfigurationId.CONF1:
                        activeLocalOriginalConfigurationBackup = Ps2ParametersManagerBrick.eConfId.CONF1;
                        break;
                    case ConfigurationTools.ConfigurationId.CONF2:
                        activeLocalOriginalConfigurationBackup = Ps2ParametersManagerBrick.eConfId.CONF2;
                        break;
                }
                resultSwitchConfig = !HasCommunicationFailure;
            }
            if (envPm == null)
            {
                envPm = InitializeEnvPM(envPm);
                if (envPm != null && Ps2ParametersManager != null)
                {
                    string environmentPath = "MDL#Environment|CFG#ProjectInformation|ATB#DeviceName";
                    string drivePath = "MDL#DeviceParameters|CFG#UmasDisplay.Conf0|ATB#CustomLabel.DriveName";
                    IAttribute environmentAttribute = (IAttribute)envPm.GetElement(environmentPath);
                    IAttribute driveAttribute = Ps2ParametersManager.GetElement(drivePath) as IAttribute;
                    if (environmentAttribute != null && driveAttribute != null)
                    {
                        driveAttribute.ChangeFromString(this, environmentAttribute.AsString());
                    }
                }
            }
            return resultSwitchConfig;
        }

        /// <summary>
        ///EnvironmentDownload : initialization.
        /// </summary>
        private ParametersManagerBrick InitializeEnvPM(ParametersManagerBrick envPm)
        {
            string environmentModelPath = kernel.DomainId + "#" + SystemDeviceBrick.SystemDeviceModuleId + "#" + DD.Common.Definitions.StringCollection.ExtraModuleIdAndPath + "." + DD.Common.Definitions.StringCollection.ParameterModel;
            envPm = kernel.ElementsProvider.GetElement<ParametersManagerBrick>(environmentModelPath);
            return envPm;
        }

        /// <summary>
        /// OVERRIDEN : for ATV71.
        /// Check if active configuration has not changed between transfert and disconnection
        /// </summary>
        protected override bool BeforeDisconnect()
        {
            Boolean resultSwitchConfig = false;
            object[] protectionRelockResult = new object[] { false };
            string CurrentUCAttributePath = "MDL#Environment|CFG#States|CFG#ApplicativeStates|ATB#CurrentUC";
            if (envPm == null)
            {
                envPm = InitializeEnvPM(envPm);
            }
            if (Ps2ParametersManager != null)
            {
                ConnectionManagerTool.SetLockStates(LockStates.NONE);
                bool connectionResult = ConnectionManagerTool.Connect();
                if (connectionResult)
                {
                    try
                    {
                        resultSwitchConfig = SwitchLocalAndRemoteConf(activeLocalConfigurationBackup);
                    }
                    finally
                    {
                        bool deconnectionResult = ConnectionManagerTool.Disconnect();
                        resultSwitchConfig = resultSwitchConfig ? deconnectionResult : false;
                    }
                }
                bool updateConfigurationParametersResult = UpdateConfigurationParameters();
                resultSwitchConfig = resultSwitchConfig ? updateConfigurationParametersResult : false;
            }
            // Attribute CurrentUC
            IAttribute currentUCAttribute = (IAttribute)envPm.GetElement(CurrentUCAttributePath);
            string currentUC = currentUCAttribute.AsString();
            //Do not Protect the drive if we were ConnectToDevice action
            if (!String.IsNullOrEmpty(currentUC) && !(currentUC.EndsWith("ConnectToDevice")) &&
                !(currentUC.EndsWith("CreateProjectOnlineAction"))
                )
            {
                protectionRelockResult = _ProtectionRelock(Device);
                if (protectionRelockResult != null)
                {
                    resultSwitchConfig = resultSwitchConfig && (bool)protectionRelockResult[0];
                }
                else
                {
                    resultSwitchConfig = false;
                }
            }
            return resultSwitchConfig;
        }

        /// <summary>
        /// update RAM paramters
        /// </summary>
        /// <returns></returns>
        private bool UpdateConfigurationParameters()
        {
            bool result = false;
            ConnectionManagerTool localConnectionManagerTool = new ConnectionManagerTool(ServiceTools, LockStates.NEEDED_BY_INTEGRATED);
            bool connectionResult = localConnectionManagerTool.Connect();
            if (connectionResult)
            {
                bool bEepromAccess = false;
                try
                {
                    bEepromAccess = DriveStatesTools._GetEepromAccess(kernel, _EepromAccessWaitTime);
                    if (bEepromAccess)
                    {
                        // Update EPROM configuration.
                        IParameter configurationCommand1 = Ps2ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#CNF1") as IParameter;
                        IParameter configurationCommand2 = Ps2ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM|PRM#CNF2") as IParameter;
                        IParameter chm = Ps2ParametersManager.GetElement(chmParametersManagerPath) as IParameter;
                        result = ServiceTools.WriteFunction(configurationCommand1);
                        if (result)
                        {
                            result = ServiceTools.WriteFunction(configurationCommand2);
                        }
                        if (result)
                        {
                            result = ServiceTools.WriteFunction(chm);
                            if (!result)
                            {
                                Thread.Sleep(_ChmWritingWaitTime);
                                result = ServiceTools.WriteFunction(chm, _ChmYesValue);
                            }
                        }
                    }
                    else if (TransfertDebugLogger.IsWarnEnabled)
                    {
                        TransfertDebugLogger.WarnFormat(CultureInfo.InvariantCulture, _WarningMsgCanNotGetEepromAccess, GetType().FullName, _FunctionNameUpdateConfigurationParameters);
                    }
                }
                finally
                {
                    if (bEepromAccess)
                    {
                        DriveStatesTools._ReleaseEepromAccess(kernel);
                    }
                    bool deconnectionResult = localConnectionManagerTool.Disconnect();
                    result = (result ? deconnectionResult : false);
                }
            }
            return result;
        }
        /// <summary>
        /// manage the eeprom actions after the configuration transfered
        /// </summary>
        /// <returns></returns>
        protected override bool AfterConfigurationTransfer()
        {
            bool result = false;
            if (Ps2ParametersManager != null)
            {
                Thread.Sleep(_ConsistencyWaitTime);
                ConnectionManagerTool.SetLockStates(LockStates.NEEDED_BY_INTEGRATED);
                bool connectionResult = ConnectionManagerTool.Connect();
                if (connectionResult)
                {
                    result = false;
                    bool bEepromAccess = false;
                    try
                    {
                        bEepromAccess = DriveStatesTools._GetEepromAccess(kernel, _EepromAccessWaitTime);
                        if (bEepromAccess)
                        {
                            // Update EPROM configuration.
                            IParameter chmCommand = Ps2ParametersManager.GetElement(chmParametersManagerPath) as IParameter;
                            ConfigurationTools.ConfigurationId driveActiveConfiguration = ConfigurationTools._GetDriveActiveConfiguration(ServiceTools, Ps2ParametersManager);
                            string fr1Path = "MDL#" + _ConfigurationParametersOwnerModelId + "|CFG#" + driveActiveConfiguration + "|PRM#" + _fr1ParameterId;
                            IParameter fr1Command = Ps2ParametersManager.GetElement(fr1Path) as IParameter;
                            ServiceTools.WriteFunction(fr1Command);

                            result = ServiceTools.WriteFunction(chmCommand, _ChmYesValue);
                            if (!result)
                            {
                                Thread.Sleep(_ChmWritingWaitTime);
                                result = ServiceTools.WriteFunction(chmCommand, _ChmYesValue);
                            }

                            bool saveResult = ConfigurationTools._SaveCurrentConfigurationInEeprom(ServiceTools, Ps2ParametersManager);
                            result = result ? saveResult : false;

                        }
                        else if (TransfertDebugLogger.IsWarnEnabled)
                        {
                            TransfertDebugLogger.WarnFormat(CultureInfo.InvariantCulture, _WarningMsgCanNotGetEepromAccess, GetType().FullName, _FunctionNameAfterConfigurationTransfer);
                        }
                    }
                    finally
                    {
                        if (bEepromAccess)
                        {
                            DriveStatesTools._ReleaseEepromAccess(kernel);
                        }
                        bool deconnectionResult = ConnectionManagerTool.Disconnect();
                        result = (result ? deconnectionResult : false);
                    }
                }
            }
            return result;
        }

        #endregion TransferServiceInBasicMode abstract members implementation

        private enum CurrentAction
        {
            Upload = 1,
            Download = 2,
            Connect = 3,
            ThirdPartyFDT = 4,
            UnKnown = 5
        }

    }
}
