/*
 * Reads a drive's parameters, fault history and files over Modbus into the local parameters
 * manager by overriding hooks of TransferServiceInBasicMode. CanLaunchTransfer vets compatibility
 * and multi-configuration. AfterConnect disables consistency and saves the active remote
 * configuration and the CHM value. BeforeConfigurationTransfer writes CHM when that configuration
 * has changed, and BeforeDisconnect restores both and re-enables consistency. AfterConnect must
 * run before those two hooks because they rely on its backups, and a private routine copies
 * fast-scope settings into the extra-data model.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ArchitectureLayer.Architecture.Attributes;
using ArchitectureLayer.Services;
using ParametersManager.Architecture;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Attributes.Enum;
using ParametersManager.Valorizations.Attributes.Mixed;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Parameters;
using DD.FM.Architecture;
using DD.SysDev.Architecture;
using log4net;
using System.Globalization;
using ATV71Dtm.Drive.DeviceServices.Common.src.Communication;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using static ATV71Dtm.Drive.DeviceServices.Common.Tools.ServiceTools;
using static ATV71Dtm.Drive.DeviceServices.Common.Tools.ConfigurationTools;
using eConfId = Ps2ParametersManager.Ps2ParametersManagerBrick.eConfId;
using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools;
using ScopeGUI;

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.src.Upload
{
    /// <summary>
    /// Each overridden hook below is one step of the transfer sequence driven by
    /// TransferServiceInBasicMode. The instance fields carry state between these steps, so a step
    /// that reads a backup depends on the step that wrote it having run first.
    /// </summary>
    [DefaultService(true)]
    public class UploadDriveInBasicMode : TransferServiceInBasicMode
    {
        //Function name       
        private const string _FunctionNameAfterConnect = "AfterConnect";
        private const string _FunctionNameBeforeDisconnect = "BeforeDisconnect";
        private const string _FunctionNameBeforeConfigurationTransfer = "BeforeConfigurationTransfer";

        // History fault configuration identifier format (0="HistoryFaults-i", with i number of the history fault)
        private const string _FaultsConfigurationIdFormat = "HistoryFaults-{0}";

        // Error messages
        private const string _ErrorMsgChmValueHasNotBeenBackupedBeforeConfigurationTransfer = "{0}-{1} : CHM value has not been backuped before configuration(s) transfer.";
        /// <summary>
        /// Logged by the log4net logger only when its warning level is enabled: once when EEPROM
        /// access cannot be obtained, and once when consistency cannot be re-enabled.
        /// </summary>
        private const string _WarningMsgCanNotGetEepromAccess = "{0}-{1} : can not get eeprom access.";
        private const string _WarningMsgCanNotEnableParametersManagerConsistency = "{0}-{1} : can not enable parameters manager consistency.";

        /// <summary>
        /// Attribute id that holds a parameter's current value. Read results in this class are
        /// written through GetAttribute(VALUE).ChangeFrom, with this service passed as the change
        /// source.
        /// </summary>
        private const string VALUE = "Value";

        // ID of Graphic configuration
        private const string _TransferInterruptionDangerScreenGuiId = "TransferInterruptionDangerScreen";

        /// <summary>
        /// Formatted with kernel.DomainId to locate the FunctionsManagerBrick that shows the
        /// transfer-interruption danger screen.
        /// </summary>
        private const string FUNCTION_MANAGER_BRICK_PATH = "{0}#FunctionModule#FunctionModule.DD.UserFunctions";

        /// <summary>
        /// Path and enum id of the environment model's Synchronized attribute, exposed as protected
        /// constants for derived classes.
        /// </summary>
        protected const string _SynchronizedAttributeParametersManagerPath = "MDL#Environment|CFG#States|CFG#ApplicativeStates|PRM#Synchronized|ATB#value";
        protected const string _SynchronizedAttributeEnumYesId = "YES";
        private const string _PMID_SYSTEMDEVICEMODULE_EXTRADATAPM = @"{0}#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
        /// <summary>
        /// Formatted with kernel.DomainId. BeforeDisconnect reads this attribute and shows the
        /// interruption screen only when its value is not EXECUTE_INPROGRESS.
        /// </summary>
        private const string _RefreshStatePath = @"{0}#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel" +
                                                     @"|MDL#Environment|CFG#States|CFG#ApplicativeStates|PRM#RefreshFunctionStatus|ATB#value";

        /// <summary>
        /// The service id is handed to the base constructor, and the group id is assigned to
        /// TransferGroupId in the constructor.
        /// </summary>
        private const string _ServiceId = "UploadDeviceBasicMode";
        private const string _UploadGroupId = "ModbusSL_UploadDevice";
        /// <summary>
        /// Model and configuration ids that locate the drive's RAM parameters. FinalizeUmasFiles,
        /// UploadFaultHistory and UpdateProtectionAttribute all look up DeviceParameters through
        /// these.
        /// </summary>
        public const string _ConfigurationParametersOwnerModelId = "DeviceParameters";
        public const string _ConfigurationParametersOwnerConfigurationId = "RAM";
        public const string _Cnf1ParameterId = "CNF1";

        /// <summary>
        /// Prefixes joined with a parameter or group id. For example, _scopeParameterPath + RSM
        /// gives MDL#DeviceParameters|CFG#RAM|PRM#RSM, the form used by PreUploadParameters and the
        /// scope routines.
        /// </summary>
        private const string _scopeParameterPath = "MDL#DeviceParameters|CFG#RAM|PRM#";
        private const string _scopeGroupPath = "MDL#DeviceParameters|GRP#";
        private const string _deviceModelConfPath = "MDL#DeviceParameters|CFG#";

        private const string _ChmParameterId = "CHM";
        /// <summary>
        /// Full path of CHM inside the RAM configuration, equal to _scopeParameterPath +
        /// _ChmParameterId. AfterConnect, BeforeConfigurationTransfer and BeforeDisconnect all
        /// fetch CHM through it.
        /// </summary>
        private const string _ChmParametersManagerPath = "MDL#DeviceParameters|CFG#RAM|PRM#CHM";
        private const ushort _ChmYesValue = 1;
        /// <summary>
        /// Thread.Sleep delay, in milliseconds, between a failed CHM write and its single retry.
        /// </summary>
        private const int _ChmWritingWaitTime = 1000;
        /// <summary>
        /// Passed to DriveStatesTools._GetEepromAccess as its wait argument before any CHM write.
        /// </summary>
        private const int _EepromAccessWaitTime = 2500;
        private const int _ConsistencyWaitTime = 2000;

        /// <summary>
        /// Suffixes of the CurrentUC attribute value that mark a connect use case. When either one
        /// matches, _ProtectionUnlock reports a Connect action and BeforeDisconnect skips the
        /// protection relock.
        /// </summary>
        private const string CONNECT_ACTION = "ConnectToDevice";
        private const string CREATE_ONLINE_ACTION = "CreateProjectOnlineAction";

        /// <summary>
        /// Id templates for fault history entries. UploadFaultHistory fills {0} with 1 to 8, so
        /// DP{0} yields DP1 to DP8, and the 13 templates give 104 parameter reads per call.
        /// </summary>
        private List<string> faultHistoryParameters = new List<string>(){"DP{0}","EP{0}","IP{0}","CMP{0}","LCP{0}","RFP{0}","RTP{0}","ULP{0}","THP{0}","DCC{0}","DRC{0}","MD{0}","DM{0}"};
       
        //paramètres du Fast Scope_BEGIN
        private Dictionary<ushort, string> logicalAddressAndParamDic;
        /// <summary>
        /// Both maps are filled by UpdateLogicalAddressOfScopeParameters. This one maps each scope
        /// setting id, such as FC1L, to the address held in its value. logicalAddressAndParamDic
        /// maps each distinct address to the device parameter id found there; that id starts as an
        /// empty string.
        /// </summary>
        private Dictionary<string, ushort> scopeParamAndLoicalAddressDic;
        /// <summary>
        /// Scratch holder for the address most recently parsed in
        /// UpdateLogicalAddressOfScopeParameters.
        /// </summary>
        private ushort modbusAddress;

        /// <summary>
        /// Fast-scope setting parameters read by the scope routines. The fc, sc and fv ones hold
        /// addresses parsed as ushort. ftba, ftdy and ftfl hold enum values looked up in the
        /// sampling dictionaries. fopt holds the trigger option and fcmd the trigger mode.
        /// </summary>
        protected IParameter fc1lParameter;
        protected IParameter fc2lParameter;
        protected IParameter fc3lParameter;
        protected IParameter fc4lParameter;
        protected IParameter sc1lParameter;
        protected IParameter sc2lParameter;
        protected IParameter sc3lParameter;
        protected IParameter sc4lParameter;
        protected IParameter fctlParameter;
        protected IParameter sctlParameter;
        protected IParameter fv1lParameter;
        protected IParameter fv2lParameter;
        protected IParameter fv3lParameter;
        protected IParameter ftdyParameter;
        protected IParameter ftbaParameter;
        protected IParameter stbaParameter;
        protected IParameter ftflParameter;
        /// <summary>
        /// fvl1, fvl2, fms1 and fms2 give the trigger thresholds. UpdateOscilloscopeParameters
        /// casts each one to short and uses their zero or nonzero pattern to refine a bit trigger.
        /// </summary>
        protected IParameter fms1Parameter;
        protected IParameter fms2Parameter;
        protected IParameter fvl1Parameter;
        protected IParameter fvl2Parameter;
        protected IParameter foptParameter;
        /// <summary>
        /// While supported channels are scanned, this is reassigned to the base parameter of a bit
        /// entry. Its mbAddress attribute is then used for that bit entry.
        /// </summary>
        private IParameter scopeParameter;
        protected IParameter fcmdParameter;
        //paramètres du Fast Scope_END

        protected IGroup fastChannelsGroup;

        /// <summary>
        /// The parameter lists of these groups decide whether a channel, trigger or captured-data
        /// id can be displayed. An id that is absent from its group is written as empty.
        /// </summary>
        protected IGroup fastTriggersGroup;

        protected IGroup fastCapturedDatasGroup;

        /// <summary>
        /// Keyed by the device's enum value, each dictionary holds the matching rate, delay or
        /// filter. Lookups check ContainsKey first, so an unknown enum value leaves the rate
        /// unchanged and sets the delay or filter to 0.
        /// </summary>
        protected SortedDictionary<int, double> samplingRateValues = new SortedDictionary<int, double>();
        protected SortedDictionary<int, double> samplingDelayValues = new SortedDictionary<int, double>();
        protected SortedDictionary<int, double> samplingFilterValues = new SortedDictionary<int, double>();

        /// <summary>
        /// Enum permettant de distinguer le type de l'action en cours 
        /// (Download,Upload ou Connect)
        /// </summary>
        private enum CurrentAction
        {
            /// <summary>
            /// Upload is 1, so Download through UnKnown take 2 to 5. _ProtectionUnlock sends only
            /// Upload or Connect to the unlock service.
            /// </summary>
            Upload = 1,
            Download,
            Connect,
            ThirdPartyFDT,
            UnKnown,
        }
        /// <summary>
        /// Enum des types de condiitons de déclenchement
        /// </summary>
        private enum TriggerConditionsTypes
        {
            /// <summary>
            /// Written to the trigger condition's Type attribute. The value comes from the FOPT
            /// mapping and, for bit triggers, from the threshold pattern.
            /// </summary>
            FallingEdge,
            GrowingEdge,
            FallingGrowingEdge,
            WindowsOut,
            WindowsIn,
            BinaryAnd,
            BinaryOr
        }

        /// <summary>
        /// Enum des modes de déclenchement
        /// </summary>
        private enum DeviceTriggerMode
        {
            /// <summary>
            /// STOP is 0, SGL is 1 and AUTO is 2. The FCMD value is compared against these as a
            /// ushort.
            /// </summary>
            STOP,
            SGL,
            AUTO
        }


        /// <summary>
        /// Enum des affichages disponibles dans le nouveau mode Scope
        /// </summary>
        private enum SelectedDisplayType
        {
            /// <summary>
            /// Expert is chosen for window or bit triggers, or for a nonzero delay. It decides
            /// whether the standard or the expert trigger configurations receive the settings.
            /// </summary>
            Standard,
            Expert
        }

        /// <summary>
        /// Enum des modes de déclenchement dans le nouveau mode Scope
        /// </summary>
        private enum TriggerMode
        {
            /// <summary>
            /// Its ToString result, Single or Auto here, is written to the SelectedMode attribute.
            /// </summary>
            Single,
            Auto,
            StartStop
        }

        /// <summary>
        /// Enum des informations liées au filtre de capture
        /// </summary>
        private enum EnumFOPT
        {
            /// <summary>
            /// The FOPT value is parsed as short and cast to this enum, so PSL is 0 through BIT at
            /// 5. A number outside 0 to 5 casts without error, matches no case, and keeps the
            /// rising-edge standard default.
            /// </summary>
            PSL,
            NSL,
            PNSL,
            INW,
            OUTW,
            BIT
        }
        /// <summary>
        /// UNITS configuration, looked up once in the constructor. GetParameterNumberOfDecimal
        /// reads decimal counts from it and returns 0 when it is null.
        /// </summary>
        protected IConfiguration unitConfiguration;

        private double value;
        private int rawValue;
        private string valueString;
        private string rawValueString;

        /// <summary>
        /// Saved by AfterConnect. BeforeConfigurationTransfer compares it with the current remote
        /// configuration, and BeforeDisconnect reselects it. chmValueBackup is likewise read by
        /// AfterConnect and written back by BeforeDisconnect when the drive's CHM differs from it.
        /// </summary>
        private ConfigurationId activeRemoteConfigurationBackup;
        private ushort chmValueBackup;

        // Connection management
        private readonly ConnectionManagerTool connectionManagerTool;

        // Global service tools
        private readonly GlobalServiceToolsAccessor globalServiceToolsAccessor;

        /// <summary>
        /// Does this service transfer multi-configuration parameters?
        /// </summary>
        private bool isMultiConfiguration = false;
        /// <summary>
        /// Set by TransferUmasFile after a failed or interrupted file transfer. BeforeDisconnect
        /// treats it like a detected communication loss.
        /// </summary>
        private bool isCommLost = false;

        /// <summary>
        /// Extra-data parameters manager found in the constructor. It holds the CurrentUC,
        /// DeviceName and TimeStamp environment attributes and the fast-scope configurations.
        /// </summary>
        private ParametersManagerBrick envPm;
        /// <summary>
        /// Read with EndsWith to tell a connect use case apart from an upload.
        /// </summary>
        private string currentUCPath = "MDL#Environment|CFG#States|CFG#ApplicativeStates|ATB#CurrentUC";

        #region Constructor

        /// <summary>
        /// Order matters here: kernel must be set before the tools accessor is built from it, and
        /// ServiceTools must be assigned before ConnectionManagerTool, which is created from it.
        /// </summary>
        public UploadDriveInBasicMode(DD.SysDev.Architecture.IDeviceBrick serviceOwner) : base(_ServiceId, serviceOwner)
        {
            kernel = serviceOwner.Kernel;
            TransferGroupId = _UploadGroupId;
            OBTransferGroupId = "UPLOAD_OBPARAMS";

            // Title shown while the transfer progresses.
            TransferProgressTitle = Properties.Resources.UploadParameters;

            globalServiceToolsAccessor = new GlobalServiceToolsModbusATV71Accessor(kernel, serviceOwner);
            ServiceTools = globalServiceToolsAccessor.GlobalServiceTools;
            connectionManagerTool = new ConnectionManagerTool(ServiceTools, LockStates.NONE);

            //Start envPm initialisation
            string envPmPath = string.Format(_PMID_SYSTEMDEVICEMODULE_EXTRADATAPM, kernel.DomainId);
            // The path is built from kernel.DomainId, so the extra-data model of this drive's own
            // domain is used.
            envPm = kernel.ElementsProvider.GetElement<ParametersManagerBrick>(envPmPath);
            //End envPm initialisation

            unitConfiguration = Ps2ParametersManager.GetElement("MDL#DeviceParameters|CFG#UNITS") as IConfiguration;
        }
       
        #endregion

        #region Provided Interface

        
        /// <summary>
        /// Exposes the shared connection tool to derived classes. The hooks here connect and
        /// disconnect through it around each device exchange.
        /// </summary>
        protected ConnectionManagerTool ConnectionManagerTool
        {
            get
            {
                return connectionManagerTool;
            }
        }

        /// <summary>
        /// Exposes the accessor built in the constructor, from which ServiceTools was taken.
        /// </summary>
        protected GlobalServiceToolsAccessor GlobalServiceToolsAccessor
        {
            get
            {
                return globalServiceToolsAccessor;
            }
        }
        #endregion 

        #region Internal Business

        /// <summary>
        /// Convert the UMAS data into parameter data.
        /// </summary>
        /// <returns>true if succeeded; otherwise false.</returns>
        protected override bool FinalizeUmasFiles(eConfId Conf)
        {
            // Starts true, so an empty descriptor list reports success.
            bool result = true;
            foreach (UmasFileDescriptor umasFileDescriptor in UmasFileDescriptors)
            {
                // Descriptors whose Content is null are skipped and do not affect the result.
                if (umasFileDescriptor.Content != null)
                {
                    // The DeviceParameters model is looked up again for each descriptor that has
                    // content.
                    IModel modelDeviceParameters = Device.ParametersManager.GetModel(_ConfigurationParametersOwnerModelId);
                    string fileId = umasFileDescriptor.FileName;
                    if (fileId != "21.0.0.0")
                    {
                        // The && short-circuits: after the first SetFileContent failure, result
                        // stays false and later files are not stored, although the loop keeps
                        // going. Example: with files A, B and C where B fails, A is stored, B is
                        // attempted, and C is not attempted.
                        result = result && modelDeviceParameters.SetFileContent(fileId, "V1", umasFileDescriptor.Content);
                    }
                }
            }
            return result;
        }

        protected override CanLaunchTransferResult CanLaunchTransfer()
        {
            // The base checks run first. The compatibility and configuration checks apply only
            // when the base allows the transfer.
            CanLaunchTransferResult ret = base.CanLaunchTransfer();
            // Cleared on every call so that a previous transfer's multi-configuration state cannot
            // carry into this one.
            isMultiConfiguration = false;
            if (ret.canLaunchTransfer)
            {
                string compatibilityMode = " ";
                // With downgraded communication and DOWNLOAD_ONLY mode, the upload is refused with
                // a critical error, and both result flags are set to false.
                if (DowngradedCom() && DowngradedMode() == "DOWNLOAD_ONLY")
                {
                    // Upload is not possible in DOWNLOAD_ONLY mode
                    kernel.ServicesManager.NotifyError(ErrorLevel.Critical,
                        "Properties.Resources.ERROR_UPLOAD_ABORTED_FIRMWARE_VERSION");
                    ret.canLaunchTransfer = false;
                    ret.transferServiceResult = false;
                    return ret;
                }
                else
                {
                    // Stored for the DEVICE_INCONSISTENT check below, which therefore applies
                    // whether or not communication is downgraded.
                    compatibilityMode = CompatibilityMode();
                    // Under downgraded communication, any mode other than NUTRAL goes through
                    // ShowQuestionBox, and a false answer stops the transfer.
                    if (DowngradedCom() && CompatibilityMode() != "NUTRAL")
                    {
                        if (!ShowQuestionBox(CompatibilityMode()))
                        {
                            ret.canLaunchTransfer = false;
                            ret.transferServiceResult = false;
                            return ret;
                        }
                    }
                }

                // Reset all inconsistent configurations
                if (compatibilityMode == "DEVICE_INCONSISTENT")
                {
                    // When the mode is DEVICE_INCONSISTENT, all configurations in the parameters
                    // manager are reset before the upload.
                    if (Ps2ParametersManager != null)
                    {
                        Ps2ParametersManager.ResetAllConfigurations();
                    }
                }

                // Does the service transfer multi-configuration parameters?
                ConfigurationMode confMode = GetConfMode();
                // More than one configuration means a multi-configuration upload. It is refused,
                // with an information box, while MotorIsRunning returns true.
                uint nbConf = GetNbConf(confMode);
                if (nbConf > 1)
                {
                    // Multi-configuration service
                    ret.canLaunchTransfer = !MotorIsRunning();
                    if (!ret.canLaunchTransfer)
                    {
                        ret.transferServiceResult = false;
                        ATV71CommonMessageBox.CommonMessageBox.ShowInformation(Properties.Resources.UPLOAD_MULTI_NOT_ALLOWED_TITLE,
                            Properties.Resources.UPLOAD_MULTI_NOT_ALLOWED_CONTENT, kernel);
                    }
                    // Set even when the upload was refused; the next CanLaunchTransfer clears it.
                    isMultiConfiguration = true;
                }
            }
            return ret;
        }

        private bool ShowQuestionBox(string compatibilityMode)
        {
            // Only DRIVE_INCONSISTENT returns false. DRIVE_SUP and DEVICE_INCONSISTENT show their
            // statement and let the transfer go on, and any other mode shows nothing and returns
            // true.
            bool continueTransfer = true;
            
            string statement = "";
            switch (compatibilityMode)
            {
                case "DRIVE_SUP":
                    statement = Properties.Resources.FWC_STMT_UPLOAD_DRIVE_SUPERIOR;
                    break;
                case "DRIVE_INCONSISTENT":
                    statement = Properties.Resources.FWC_STMT_UPLOAD_DRIVE_INCONST;
                    continueTransfer = false;
                    break;
                case "DEVICE_INCONSISTENT":
                    statement = Properties.Resources.FWC_STMT_UPLOAD_DEVICE_INCONST;
                    break;
            }
           
            // An empty statement means the mode matched no case, so no dialog appears.
            if (!statement.Equals(""))
            {
                DisplayModalDialogBox("FirmwareIncompatibilityDialogBox", new object[]
                {
                    statement
                }
                    );
            }
                
            return continueTransfer;
        }

        /// <summary>
        /// Operations which are to be made after connection:
        /// - Update Protection attribute
        /// - Connect to device
        /// - Read and backup CHM value
        /// - Disconnect from device.
        /// </summary>
        /// <returns></returns>
        protected override bool AfterConnect()
        {
            // Stays false when there is no parameters manager, so the hook then fails without
            // touching the device.
            bool opSucceeded = false;

            // Protection flags are cleared before anything is read from the drive.
            UpdateProtectionAttribute();

            // Backup active remote configuration
            ConfigurationId driveActiveConfiguration = ConfigurationTools._GetDriveActiveConfiguration(ServiceTools,
                Ps2ParametersManager);
            // A None result leaves the hosted configuration unchanged.
            if (driveActiveConfiguration != ConfigurationId.None)
            {
                ServiceTools.SetHostedConfiguration(driveActiveConfiguration);
            }

            // Lock consistency and parameter update...
            if (Ps2ParametersManager != null)
            {
                // ... and backup active remote configuration
                activeRemoteConfigurationBackup = GetRemoteActiveConf();
                // Consistency stays disabled through the transfer, and BeforeDisconnect re-enables
                // it. A communication failure that is already flagged also fails the hook.
                opSucceeded = Ps2ParametersManager.DisableConsistency();
                opSucceeded = opSucceeded && !HasCommunicationFailure;
            }

            if (opSucceeded)
            {
                // Prepare the connection.
                ConnectionManagerTool.SetLockStates(LockStates.NONE);

                // Connect to device.
                opSucceeded = ConnectionManagerTool.Connect();

                if (opSucceeded)
                {
                    // Reset so that only a successful CHM read makes the hook succeed.
                    opSucceeded = false;

                    try
                    {
                        // Backup CHM parameter value.
                        IParameter chmParameter = Ps2ParametersManager.GetElement(_ChmParametersManagerPath) as IParameter;
                        if (chmParameter != null)
                        {
                            // The read result is unboxed as a ushort. A null result leaves
                            // chmValueBackup unchanged and fails the hook.
                            object readResult = ServiceTools.ReadFunction(chmParameter);
                            if (readResult != null)
                            {
                                chmValueBackup = (ushort)readResult;
                                opSucceeded = true;
                            }
                        }
                    }
                    finally
                    {
                        // Disconnect from device.
                        ConnectionManagerTool.Disconnect();
                    }

                    // Logged only when the connection succeeded but CHM could not be read. A
                    // failed Connect returns false without this message.
                    if (!opSucceeded && TransfertDebugLogger.IsErrorEnabled)
                    {
                        string msg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgChmValueHasNotBeenBackupedBeforeConfigurationTransfer, this.GetType().FullName, _FunctionNameAfterConnect);
                        TransfertDebugLogger.Error(msg);
                    }
                }
            }

            return opSucceeded;
        }

        protected override bool TransferListOfParameters(List<List<IParameter>> blocks)
        {
            // An empty list of blocks fails the upload.
            bool opSucceeded = blocks.Count > 0;

            // Each block is read with one multi-register request. A failed block fails the upload.
            foreach (List<IParameter> block in blocks) {
                // The block call comes first in the expression, so every block is still read after
                // one fails. Example: with three blocks and the second failing, all three are read
                // and false is returned.
                opSucceeded = UploadOneBlockOfParameters(block) && opSucceeded;
            }
            
            return opSucceeded;
        }

        private bool UploadOneBlockOfParameters(List<IParameter> block)
        {
            bool opSucceeded = false;

            try
            {
                // Addresses in a block must run consecutively from the first parameter's address.
                // An empty block makes block[0] throw, and the catch turns that into false.
                ushort mbAddress = _GetMBAddress(block[0]);
                ushort nbOfRegistersToBeRead = (ushort)block.Count;
                // One request reads as many registers as the block has parameters.
                ushort[] registers = ServiceTools.ReadMultipleParameters(mbAddress, nbOfRegistersToBeRead);

                if (registers != null)
                {
                
                    int readRegistersOffset = 0;
                    foreach (IParameter myParameter in block)
                    {
                        IAttribute valueAttrib = myParameter.GetAttribute(VALUE);
                        IAttribute editingAttrib = myParameter.GetAttribute("editing");
                        // Register n of the reply belongs to the n-th parameter of the block.
                        ushort registerValue = registers[readRegistersOffset];

                        // Each parameter is checked against the expected next address. Example:
                        // addresses 100, 101, 103 update the first two parameters, then throw at
                        // the third, so those two stay written and the block is reported as
                        // failed.
                        if (_GetMBAddress(myParameter) != mbAddress)
                        {
                            throw new Exception("MODBUS addresses are not consecutive");
                        }
                        // Parameters whose editing attribute is true keep their local value, but
                        // their register is still consumed.
                        if (editingAttrib == null || !editingAttrib.AsBoolean())
                        {
                            valueAttrib.ChangeFrom(this, registerValue);
                        }
                
                        mbAddress++;
                        readRegistersOffset++;

                    }
                    
                    opSucceeded = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including an index error from a reply shorter than the block,
                // ends up here. The exception is printed to the console and the block returns
                // false.
                Console.WriteLine(ex.ToString());
            }

            return opSucceeded;
        }

        protected override bool PreUploadParameters()
        {
            // These eight parameters are read one by one before the main upload. A null read keeps
            // the local value, and the method reports true regardless.
            var listOfPathToDisplayedValue = new List<string>();
            listOfPathToDisplayedValue.Add("RSM");
            listOfPathToDisplayedValue.Add("NSL");
            listOfPathToDisplayedValue.Add("LFM");
            listOfPathToDisplayedValue.Add("TRM");
            listOfPathToDisplayedValue.Add("IDM");
            listOfPathToDisplayedValue.Add("TUS");
            listOfPathToDisplayedValue.Add("ERCO");
            listOfPathToDisplayedValue.Add("RSMS");

            var pathPrefix = _scopeParameterPath;
            object rawValue = null;

            foreach (var path in listOfPathToDisplayedValue)
            {
                var p = Ps2ParametersManager.GetElement(pathPrefix+path) as IParameter;
                rawValue = ServiceTools.ReadFunction(p);
                if (rawValue != null)
                {
                    p.GetAttribute(VALUE).ChangeFrom(this, rawValue);
                }
            }

            return true;
        }


        /// <summary>
        /// Refreshes environment data after an upload: it stamps TimeStamp with the local time and
        /// copies the drive's custom label into DeviceName. Nothing happens when envPm is null.
        /// </summary>
        private void UpdateDeviceNameAttribute()
        {
            if (envPm != null)
            {
                string attribPathDeviceName = "MDL#Environment|CFG#ProjectInformation|ATB#DeviceName";
                string attribPathDriveName =
                    "MDL#DeviceParameters|CFG#UmasDisplay.Conf0|ATB#CustomLabel.DriveName";
                string timeStampPrmPath = "MDL#Environment|CFG#Consistency|PRM#TimeStamp|ATB#TimeStampValue";

                // Update TimeStamp
                var timeStampAtb = (IAttribute)envPm.GetElement(timeStampPrmPath);
                if (timeStampAtb != null)
                    timeStampAtb.ChangeFrom(this, DateTime.Now.ToString(@"HH:mm:ss"));

                IAttribute deviceNameAtb = (IAttribute)envPm.GetElement(attribPathDeviceName);
                IAttribute driveNameAtb = Ps2ParametersManager.GetElement(attribPathDriveName) as IAttribute;

                // DeviceName is changed only when both attributes exist.
                if ((deviceNameAtb != null) && (driveNameAtb != null))
                {
                    deviceNameAtb.ChangeFromString(this, driveNameAtb.AsString());
                }
            }
        }

        protected override bool UploadFaultHistory()
        {
            List<IParameter> parametersOfHistoryFault = new List<IParameter>();
            bool opSucceeded = false;
            // For each template and each history index from 1 to 8, the RAM parameter is read, and
            // the result is copied into both it and the matching _HF parameter of HistoryFaults-i.
            // Example: DP{0} with i = 3 reads DP3 and writes DP3_HF in HistoryFaults-3.
            foreach (string historyParam in faultHistoryParameters)
            {
                for (int i = 1; i < 9; i++)
                {
                    object readResult = null;

                    // The model is looked up again on every iteration, and a missing model skips
                    // the read.
                    IModel modelDeviceParameters = Device.ParametersManager.GetModel(_ConfigurationParametersOwnerModelId);

                    if (modelDeviceParameters != null)
                    {
                        IConfiguration faultsConfigConfiguration =
                            modelDeviceParameters.GetConfiguration(_ConfigurationParametersOwnerConfigurationId);
                        IConfiguration faultsConfigurationHF = modelDeviceParameters.GetConfiguration(string.Format(_FaultsConfigurationIdFormat, i));
                        IParameter historyParameter = faultsConfigConfiguration.GetParameter(string.Format(historyParam, i));
                        IParameter historyParameterHF = faultsConfigurationHF.GetParameter(string.Format(historyParam, i)+"_HF");
                        readResult = ServiceTools.ReadFunction(historyParameter);
                        if (readResult != null)
                        {
                            historyParameter.GetAttribute(VALUE).ChangeFrom(this, readResult);
                            historyParameterHF.GetAttribute(VALUE).ChangeFrom(this, readResult);
                            // One successful read is enough for the method to report success;
                            // failed reads are skipped.
                            opSucceeded = true;
                        }  
                    }
                }
            }
            return opSucceeded;
        }

        protected override object[] _ProtectionUnlock(DD.SysDev.Architecture.IDeviceBrick device)
        {
            // Upload is the default. A CurrentUC value ending in a connect action switches it to
            // Connect; for example, a value ending in CreateProjectOnlineAction sends Connect.
            CurrentAction currentAction = CurrentAction.Upload;
            IAttribute currentUCatb = envPm.GetElement(currentUCPath) as IAttribute;
            string currentUCValue = currentUCatb.AsString();

            if (currentUCValue.EndsWith(CONNECT_ACTION)
                || currentUCValue.EndsWith(CREATE_ONLINE_ACTION))
            {
                currentAction = CurrentAction.Connect;
            }

            // Returned unchanged when the unlock service does not exist, so callers then receive
            // two true values.
            object[] objRet = { true, true };
            if (device.SynchronousServiceExists("ATV71ProtectionUnlock"))
            {
                objRet = device.ExecuteSynchronousDeviceService("ATV71ProtectionUnlock", new object[] { currentAction });
            }
            return objRet;
        }

        /// <summary>
        /// Sets the Protection attribute to false on every RAM parameter that has one. AfterConnect
        /// calls this as its first step.
        /// </summary>
        private void UpdateProtectionAttribute()
        {
            IModel model = Device.ParametersManager.GetModel(_ConfigurationParametersOwnerModelId);         
            IConfiguration deviceParametersConfiguration = model.GetConfiguration(_ConfigurationParametersOwnerConfigurationId);           
           
            if (deviceParametersConfiguration != null)
            {
                foreach (IParameter parameter in deviceParametersConfiguration.GetParameters())
                {
                    IExtendedAttribute protectionAttribute = parameter.GetAttribute("Protection");
                    if (protectionAttribute != null)
                    {
                        protectionAttribute.ChangeFrom(this, false);
                    }
                }
            }
        }

        /// <summary>
        /// End-of-transfer sequence, in this order: re-enable consistency, select the
        /// configuration, refresh parameters, reconnect to switch configuration and restore CHM,
        /// relock, then update names. All of it is skipped after a communication failure; the
        /// configuration-update block is lifted on every path.
        /// </summary>
        protected override bool BeforeDisconnect()
        {
            bool opSucceeded = true;
            object[] ret;
            // ret keeps this default when no relock runs.
            ret = new object[] { true };

            if (!HasCommunicationFailure)
            {
                if (Ps2ParametersManager != null)
                {
                    // Enable consistency
                    bool enableConsistencyResult = Ps2ParametersManager.EnableConsistency();
                    if (!enableConsistencyResult && TransfertDebugLogger.IsWarnEnabled)
                    {
                        string msg = string.Format(CultureInfo.InvariantCulture, _WarningMsgCanNotEnableParametersManagerConsistency, this.GetType().FullName, _FunctionNameBeforeDisconnect);
                        TransfertDebugLogger.Warn(msg);
                    }

                    // Select in PM the previously active remote configuration
                    eConfId pmConfigSelected = eConfId.CONF0;
                    // When no remote configuration was saved, CONF0 is selected.
                    if (activeRemoteConfigurationBackup != ConfigurationId.None)
                    {
                        pmConfigSelected =
                            ConfigurationTools._ConvertDriveToPmConfiguration(activeRemoteConfigurationBackup);
                    }
                    Ps2ParametersManager.SetActiveConfiguration(pmConfigSelected);

                    // Every configuration except the selected one has its update consistency
                    // disabled around UpdateParameters and enabled right after. In
                    // multi-configuration mode the selected one is held too, so all three are
                    // held. Example: with CONF1 selected in single mode, only CONF0 and CONF2 are
                    // held.
                    for (eConfId i = eConfId.CONF0; i <= eConfId.CONF2; i++)
                    {
                        if (i != pmConfigSelected)
                        {
                            Ps2ParametersManager.DisableUpdateConsistency(i);
                        }
                    }
                    if (isMultiConfiguration)
                    {
                        Ps2ParametersManager.DisableUpdateConsistency(pmConfigSelected);
                    }

                    // Update parameters that are present in the Parameter Accessor (--> OV)
                    Ps2ParametersManager.UpdateParameters();
                
                    // Mirrors the loop above, releasing the same set of configurations.
                    for (eConfId i = eConfId.CONF0; i <= eConfId.CONF2; i++)
                    {
                        if (i != pmConfigSelected)
                        {
                            Ps2ParametersManager.EnableUpdateConsistency(i);
                        }
                    }
                    if (isMultiConfiguration)
                    {
                        Ps2ParametersManager.EnableUpdateConsistency(pmConfigSelected);
                    }

                    // Operations that need a device communication are made here.
                    ConnectionManagerTool.SetLockStates(LockStates.RM);
                    // The RM lock state is set before connecting for the configuration switch and
                    // the CHM restore.
                    bool connected = ConnectionManagerTool.Connect();
                    if (connected)
                    {
                        bool getEepromAccess = false;
                        bool released = false;
                        IParameter chmParameter = null;
                        bool writeFunctionSucceeded;

                        try
                        {
                            // Enable/Disable multi-configuration as needed
                            opSucceeded = SwitchLocalAndRemoteConf(pmConfigSelected);

                            // Refresh CHM parameter
                            if (opSucceeded)
                            {
                                // CHM is restored only after the configuration switch succeeds and
                                // EEPROM access is obtained. Failing to get access fails the hook.
                                getEepromAccess = DriveStatesTools._GetEepromAccess(kernel, _EepromAccessWaitTime);
                                if (getEepromAccess)
                                {
                                    chmParameter = Ps2ParametersManager.GetElement(_ChmParametersManagerPath) as IParameter;

                                    // CHM counts as changed unless a read returns exactly the
                                    // backup value, so an unreadable CHM is rewritten.
                                    bool isChmValueChanged = true;
                                    object chmValueReadFromDevice = ServiceTools.ReadFunction(chmParameter);
                                    if (chmValueReadFromDevice != null)
                                    {
                                        var chmValueAsUshort = (ushort) chmValueReadFromDevice;
                                        if (chmValueAsUshort == chmValueBackup)
                                        {
                                            isChmValueChanged = false;
                                        }
                                    }

                                    if (isChmValueChanged)
                                    {
                                        // If the write fails, the method waits 1 s and writes the
                                        // backup value again. The local CHM attribute is set to the
                                        // backup value either way, and the second write's result
                                        // does not affect opSucceeded.
                                        writeFunctionSucceeded = ServiceTools.WriteFunction(chmParameter, chmValueBackup);
                                        if (!writeFunctionSucceeded)
                                        {
                                            // Wait CHM writting
                                            Thread.Sleep(_ChmWritingWaitTime);
                                            writeFunctionSucceeded = ServiceTools.WriteFunction(chmParameter, chmValueBackup);
                                        }
                                        chmParameter.GetAttribute(VALUE).ChangeFrom(this, chmValueBackup);
                                    }
                                }
                                else
                                {
                                    if (TransfertDebugLogger.IsWarnEnabled)
                                    {
                                        TransfertDebugLogger.WarnFormat(CultureInfo.InvariantCulture, _WarningMsgCanNotGetEepromAccess, this.GetType().FullName, _FunctionNameBeforeDisconnect);
                                    }
                                    opSucceeded = false;
                                }
                            }
                        }
                        finally
                        {
                            // EEPROM access is released only if it was obtained. The device is
                            // then disconnected, and the configuration-update block set by
                            // BeforeConfigurationTransfer is lifted.
                            if (getEepromAccess)
                            {
                                DriveStatesTools._ReleaseEepromAccess(kernel);
                            }

                            released = ConnectionManagerTool.Disconnect();
                            Ps2ParametersManager.DisableConfigurationUpdate(false);
                            // Success also requires the disconnect to succeed.
                            opSucceeded = opSucceeded ? released : false;
                        }
                    }
                    else
                    {
                        // The block is lifted even when the connection fails. The connect failure
                        // itself does not change opSucceeded here.
                        Ps2ParametersManager.DisableConfigurationUpdate(false);
                    }
                    // A failed EnableConsistency fails the hook, after all the other steps have
                    // already run.
                    opSucceeded = opSucceeded ? enableConsistencyResult : false;
                }  

                IAttribute currentUCatb = envPm.GetElement(currentUCPath) as IAttribute;
                string currentUCValue = currentUCatb.AsString();
                // The relock runs for uploads but not for connect use cases or an empty CurrentUC.
                // A null reply counts as failure; otherwise the reply's first element decides.
                if (!string.IsNullOrEmpty(currentUCValue) && !currentUCValue.EndsWith(CONNECT_ACTION)
                    && !currentUCValue.EndsWith(CREATE_ONLINE_ACTION))
                {
                    ret = _ProtectionRelock(Device);
                    if (ret != null)
                    {
                        opSucceeded = opSucceeded && (bool)ret[0];
                    }
                    else
                    {
                        opSucceeded = false;
                    }
                }
               
                // These two updates run whenever no communication failure was flagged, even
                // without a parameters manager.
                UpdateActiveConfGpToRAM();
                UpdateDeviceNameAttribute();
            }
            else if (Ps2ParametersManager != null)
            {
                // After a communication failure, only the configuration-update block is lifted.
                Ps2ParametersManager.DisableConfigurationUpdate(false);
            }

            // The danger screen is shown after a communication loss or a failed file transfer,
            // unless a refresh is in progress. This does not change the return value.
            if (ServiceTools.CheckCommunicationLoss() || isCommLost)
            {
                IAttribute refreshStateAttribute = ElementPath.GetExistingAttribute(string.Format(_RefreshStatePath, kernel.DomainId), kernel);
                if (!refreshStateAttribute.AsString().Equals("EXECUTE_INPROGRESS"))
                {
                    var functionManager = kernel.ElementsProvider.GetElement<FunctionsManagerBrick>(string.Format(FUNCTION_MANAGER_BRICK_PATH, kernel.DomainId));
                    functionManager.DisplayComplexDialogBoxNoBorder(_TransferInterruptionDangerScreenGuiId);
                }
            }

            return opSucceeded;
        }


        /// <summary>
        /// Mothode de mise à jour des valeurs nécessaires au déclenchement du scope.
        /// On donne au scope les paramètres à remontés pour mettre à jour sa description et mettre à jour son déclenchement
        /// par exemple: les paramètres à remonter n'ont pas les mêmes adresses physique  entre ligne ATV61 et ATV71.
        /// </summary>
        private void UpdateOscilloscopeParameters()
        {
            //on met à jour les valeurs nécessaires pour la remontée scope
            UpdateLogicalAddressOfScopeParameters();

            IList<IParameter> listeFC = null;
            IAttribute mbAddress = null;

            // rAMConf later resolves trigger and captured-data ids to parameters, to get their
            // units and decimal counts.
            IConfiguration rAMConf = Ps2ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM") as IConfiguration;
            IGroup supportedChannelsGroup = Ps2ParametersManager.GetElement("MDL#DeviceParameters|GRP#FastSupportedChannelParameters") as IGroup;

            if (supportedChannelsGroup != null)
            {
                listeFC = supportedChannelsGroup.GetParameters();
            }

            string prefix = _scopeParameterPath;
            string prmDevName = "DEV#Drive";

            int index = 0;
            string[] pathsList;
            ushort logicalAdd;

            // Fills logicalAddressAndParamDic with the device parameter found at each scope
            // address. A bit id such as ABC:05 takes its address from the base parameter ABC and
            // is stored without the part after the last colon. Address 0, and addresses that no
            // scope setting points to, are ignored. When several parameters share an address, the
            // last one scanned wins.
            foreach (IParameter param in listeFC)
            {
                if (param.Id.Contains(":"))
                {
                    pathsList = param.Id.Split(':');
                    scopeParameter = Ps2ParametersManager.GetElement(_scopeParameterPath + pathsList[0]) as IParameter;
                    if (scopeParameter != null)
                    {
                        mbAddress = scopeParameter.GetAttribute("mbAddress");
                    }
                }
                else
                {
                    mbAddress = param.GetAttribute("mbAddress");
                }

                if (mbAddress != null)
                {
                    // ushort.Parse throws if mbAddress is not a plain number from 0 to 65535.
                    logicalAdd = ushort.Parse(mbAddress.AsString());

                    if (logicalAddressAndParamDic.ContainsKey(logicalAdd) && logicalAdd != 0)
                    {
                        if (param.Id.Contains(":"))
                            logicalAddressAndParamDic[logicalAdd] = param.Id.Substring(0, param.Id.LastIndexOf(":"));
                        else
                            logicalAddressAndParamDic[logicalAdd] = param.Id;
                    }
                }
            }

            #region Fast scope_BEGIN

            // From here on, the extra-data model receives the scope settings: the sampling rate,
            // four channels, the trigger and the captured data.
            IModel pm = envPm.GetModel("ExtraDataPM");

            IConfiguration extraDataFastScopeConf = pm.GetConfiguration("FastScope");
            IConfiguration extraDataFastChannelsConf = extraDataFastScopeConf.GetSubConfiguration("FastChannels");

            IList<IParameter> extraDataSupportedFastChannelsParametersList = extraDataFastChannelsConf.GetParameters();

            IList<IParameter> extraDataFastChannelsParametersList = fastChannelsGroup.GetParameters();
            IList<IParameter> extraDataFastTriggersParametersList = fastTriggersGroup.GetParameters();
            IList<IParameter> extraDataFastCapturedDatasParametersList = fastCapturedDatasGroup.GetParameters();
            IParameter extraDataSamplingParameter = extraDataFastScopeConf.GetParameter("Sampling");
            IAttribute extraDataSetPointSamplingAttribute = extraDataSamplingParameter.GetAttribute("SelectedRate");

            // Fast channel sampling
            IAttribute ftbaAttribute = ftbaParameter.GetAttribute(VALUE);
            if (ftbaAttribute != null)
            {
                // The FTBA enum value picks the sampling rate. An unknown value leaves
                // SelectedRate as it was.
                short deviceSelectedSamplingRateEnumValue = short.Parse(ftbaAttribute.AsObject().ToString());
                if (samplingRateValues.ContainsKey(deviceSelectedSamplingRateEnumValue))
                {
                    double selectedSamplingRate = samplingRateValues[deviceSelectedSamplingRateEnumValue];
                    extraDataSetPointSamplingAttribute.ChangeFrom(this, selectedSamplingRate);
                }   
            }

            #region Fast support Channel
            string parameterLogicalMbAddressKey;
            string paramID;
            string paramDevName;
            ushort logicalMbAddress;
            bool hasParameterLogicalMbAddress;
            int pos;
            string parameterId;
            IAttribute parameterDisplayedValueAttribute;
            IAttribute parameterStringDevNameAttribute;
            // Channels 1 to 4 pair with FC1L to FC4L and with supported-channel entries 0 to 3. A
            // channel whose address maps to no parameter, or to one missing from the fast channels
            // group, gets an empty device name and path.
            for (int i = 1; i < 5; i++)
            {
                //mark the path
                parameterDisplayedValueAttribute = extraDataSupportedFastChannelsParametersList[i - 1].GetAttribute("ParameterPath");
                parameterStringDevNameAttribute = extraDataSupportedFastChannelsParametersList[i - 1].GetAttribute("ParameterDeviceName");

                parameterLogicalMbAddressKey = "FC" + i + "L";
                //address
                logicalMbAddress = scopeParamAndLoicalAddressDic[parameterLogicalMbAddressKey];
                //id
                paramID = logicalAddressAndParamDic[logicalMbAddress];

                if (paramID == string.Empty)
                {
                    parameterStringDevNameAttribute.ChangeFrom(this, string.Empty);
                    parameterDisplayedValueAttribute.ChangeFrom(this, string.Empty);
                    continue;
                }

                hasParameterLogicalMbAddress = false;
                foreach (IParameter param in extraDataFastChannelsParametersList)
                {
                    if (param.Id == paramID)
                    {
                        hasParameterLogicalMbAddress = true;
                        break;
                    }

                    else if (param.Id.Contains(":"))  // Parameter bit
                    {
                        // A bit entry matches by its base id, and the id then becomes the base,
                        // plus :0, plus the channel index counted from 0. Example: channel 3
                        // matching an ABC bit entry gives ABC:02.
                        pos = param.Id.LastIndexOf(':');
                        parameterId = param.Id.Substring(0, pos);
                        if (parameterId == paramID)
                        {
                            paramID = parameterId + ":0" + (i - 1);
                            hasParameterLogicalMbAddress = true;
                            break;
                        }
                    }
                }

                if (hasParameterLogicalMbAddress)
                {
                    // A shown channel gets the device name DEV#Drive and the path prefix + id, for
                    // example MDL#DeviceParameters|CFG#RAM|PRM#ABC.
                    paramDevName = prefix + paramID;

                    //assign path and device name to both elements
                    parameterStringDevNameAttribute.ChangeFrom(this, prmDevName);
                    parameterDisplayedValueAttribute.ChangeFrom(this, paramDevName);
                    ++index;
                }
                else
                {
                    parameterStringDevNameAttribute.ChangeFrom(this, string.Empty);
                    parameterDisplayedValueAttribute.ChangeFrom(this, string.Empty);
                }
            }
            #endregion END Fast Capture

            #region Fast triggers

            IAttribute foptAttribute = foptParameter.GetAttribute(VALUE);
            TriggerConditionsTypes triggerConditionType = TriggerConditionsTypes.GrowingEdge;
            SelectedDisplayType selectedDisplayType = SelectedDisplayType.Standard;
            short thresholdUpApplicaleValue = 0;
            short thresholdDownApplicaleValue = 0;
            short expectationThresholdApplicableValue = 0;
            short discardThresholdApplicableValue = 0;

            IConfiguration extraDataFastTriggersConf = pm.GetConfiguration("FastTriggers");

            IAttribute thresholdUpAttribute = fvl1Parameter.GetAttribute(VALUE);
            IAttribute thresholdDownAttribute = fvl2Parameter.GetAttribute(VALUE);
            IAttribute windowSizeAttribute = fms1Parameter.GetAttribute(VALUE);
            IAttribute bitMasqSizeAttribute = fms2Parameter.GetAttribute(VALUE);
            IAttribute triggerDelayAttribute = ftdyParameter.GetAttribute(VALUE);

            // Each threshold is converted with Convert.ToInt32 and cast to short, which keeps the
            // low 16 bits. A missing attribute leaves the threshold at 0.
            if (thresholdUpAttribute != null)
            {
                var thresholdUp = System.Convert.ToInt32(thresholdUpAttribute.AsObject(), CultureInfo.InvariantCulture);
                thresholdUpApplicaleValue = (short) thresholdUp;
            }

            if (thresholdDownAttribute != null)
            {
                var thresholdDown = System.Convert.ToInt32(thresholdDownAttribute.AsObject(), CultureInfo.InvariantCulture);
                thresholdDownApplicaleValue = (short)thresholdDown;
            }

            if (windowSizeAttribute != null)
            {
                var expectationThreshold =
                    System.Convert.ToInt32(windowSizeAttribute.AsObject(), CultureInfo.InvariantCulture);
                expectationThresholdApplicableValue = (short)expectationThreshold;
            }

            if (bitMasqSizeAttribute != null)
            {
                var discardThreshold =
                    System.Convert.ToInt32(bitMasqSizeAttribute.AsObject(), CultureInfo.InvariantCulture);
                discardThresholdApplicableValue = (short)discardThreshold;
            }

            if (foptAttribute != null)
            {
                EnumFOPT enumFOPT = (EnumFOPT)short.Parse(foptAttribute.AsObject().ToString());

                // Edge options stay in the standard display; window and bit options switch it to
                // expert.
                switch (enumFOPT)
                {
                    case EnumFOPT.PSL: triggerConditionType = TriggerConditionsTypes.GrowingEdge; break;
                    case EnumFOPT.NSL: triggerConditionType = TriggerConditionsTypes.FallingEdge; break;
                    case EnumFOPT.PNSL: triggerConditionType = TriggerConditionsTypes.FallingGrowingEdge; break;
                    case EnumFOPT.INW: triggerConditionType = TriggerConditionsTypes.WindowsIn; selectedDisplayType = SelectedDisplayType.Expert; break;
                    case EnumFOPT.OUTW: triggerConditionType = TriggerConditionsTypes.WindowsOut; selectedDisplayType = SelectedDisplayType.Expert; break;
                    case EnumFOPT.BIT: triggerConditionType = TriggerConditionsTypes.BinaryAnd; selectedDisplayType = SelectedDisplayType.Expert; break;
                }
            }

            // A bit trigger becomes BinaryAnd when only FVL1 or FMS1 is nonzero, and BinaryOr when
            // only FVL2 or FMS2 is nonzero. All zeros, or a mix of both, stays BinaryAnd. Example:
            // FVL1 0, FMS1 0 and FVL2 5 give BinaryOr.
            if (triggerConditionType == TriggerConditionsTypes.BinaryAnd)
            {
                if (thresholdDownApplicaleValue == 0 && discardThresholdApplicableValue == 0
                    && (thresholdUpApplicaleValue != 0 || expectationThresholdApplicableValue != 0))
                {
                    triggerConditionType = TriggerConditionsTypes.BinaryAnd;
                    selectedDisplayType = SelectedDisplayType.Expert;
                }
                else if (thresholdUpApplicaleValue == 0 && expectationThresholdApplicableValue == 0
                    && (thresholdDownApplicaleValue != 0 || discardThresholdApplicableValue != 0))
                {
                    triggerConditionType = TriggerConditionsTypes.BinaryOr;
                    selectedDisplayType = SelectedDisplayType.Expert;
                }
            }

            /* Update Trigger Delay*/
            double triggerDelay = 0;
            if (triggerDelayAttribute != null)
            {
                // FTDY is parsed from its string form. An unknown enum value keeps the delay at 0,
                // and any nonzero delay forces the expert display.
                int deviceSelectedSamplingDelayEnumValue = int.Parse(triggerDelayAttribute.AsString());
                if (samplingDelayValues.ContainsKey(deviceSelectedSamplingDelayEnumValue))
                {
                    triggerDelay = samplingDelayValues[deviceSelectedSamplingDelayEnumValue];
                }

                if (triggerDelay != 0)
                {
                    selectedDisplayType = SelectedDisplayType.Expert;
                }
            }

            IParameter triggerCondition = null;

            IAttribute parameterStandardDevNameAttribute, parameterStandardPathAttribute;
            IAttribute selectedAttribute, typeAttribute, triggeredAttribute, value1Attribute, value2Attribute;

            IAttribute standardTriggerFilterAttrib = null;

            IAttribute expertTriggerFilterAttrib = null;

            IAttribute displayTypeAttrib;

            TriggerMode triggerMode = TriggerMode.Single;
            ushort scopeTriggerModeValue = 0;
            if (fcmdParameter != null)
            {
                var triggerModeAttrib = fcmdParameter.GetAttribute(VALUE);
                scopeTriggerModeValue = (ushort)int.Parse(triggerModeAttrib.AsObject().ToString());

                // STOP, SGL and unknown values all map to Single; only AUTO maps to Auto.
                switch (scopeTriggerModeValue)
                {
                    case (ushort)DeviceTriggerMode.STOP:
                        triggerMode = TriggerMode.Single;
                        break;
                    case (ushort)DeviceTriggerMode.SGL:
                        triggerMode = TriggerMode.Single;
                        break;
                    case (ushort)DeviceTriggerMode.AUTO:
                        triggerMode = TriggerMode.Auto;
                        break;
                    default:
                        triggerMode = TriggerMode.Single;
                        break;
                }
            }


            #region condition1light新机制

            displayTypeAttrib = extraDataFastTriggersConf.GetAttribute("SelectedDisplay");

            // The display type decides whether the mode, delay, condition and filter are written
            // to the standard or the expert trigger configuration. Only that side's filter
            // attribute is fetched, so the other one stays null.
            if (selectedDisplayType == SelectedDisplayType.Standard)
            {
                displayTypeAttrib.ChangeFrom(this, SelectedDisplayType.Standard);

                IConfiguration standardTriggerConf = pm.GetConfiguration("FastStandardTriggers");
                IConfiguration standardTrigger1 = standardTriggerConf.GetSubConfiguration("FastStandardTrigger1");

                IAttribute standardScopeModeAttrib = standardTriggerConf.GetAttribute("SelectedMode");
                standardScopeModeAttrib.ChangeFrom(this, triggerMode.ToString());

                IAttribute standardTriggerDelayAttrib1 = standardTrigger1.GetAttribute("SelectedDelay");
                standardTriggerDelayAttrib1.ChangeFrom(this, triggerDelay);

                triggerCondition = standardTrigger1.GetParameter("Condition1");
                standardTriggerFilterAttrib = standardTrigger1.GetAttribute("SelectedFilter");
                
            }

            else if (selectedDisplayType == SelectedDisplayType.Expert)
            {
                displayTypeAttrib.ChangeFrom(this, SelectedDisplayType.Expert);

                IConfiguration expertTriggerConf = pm.GetConfiguration("FastExpertTriggers");
                IConfiguration expertTrigger1 = expertTriggerConf.GetSubConfiguration("FastExpertTrigger1");


                IAttribute expertScopeModeAttrib = expertTriggerConf.GetAttribute("SelectedMode");
                expertScopeModeAttrib.ChangeFrom(this, triggerMode.ToString());

                IAttribute expertTriggerDelayAttrib1 = expertTrigger1.GetAttribute("SelectedDelay");
                expertTriggerDelayAttrib1.ChangeFrom(this, triggerDelay);

                triggerCondition = expertTrigger1.GetParameter("Condition1");
                expertTriggerFilterAttrib = expertTrigger1.GetAttribute("SelectedFilter");
            }

            // Condition1 of the first trigger receives the trigger parameter and its values.
            parameterStandardDevNameAttribute = triggerCondition.GetAttribute("ParameterDeviceName");
            parameterStandardPathAttribute = triggerCondition.GetAttribute("ParameterPath");
            selectedAttribute = triggerCondition.GetAttribute("Selected");
            typeAttribute = triggerCondition.GetAttribute("Type");
            triggeredAttribute = triggerCondition.GetAttribute("Triggered");
            value1Attribute = triggerCondition.GetAttribute("Value1");
            value2Attribute = triggerCondition.GetAttribute("Value2");

            paramID = string.Empty;
            // The trigger source comes from the FCTL address. Without that key, paramID stays
            // empty and the source is cleared.
            if (scopeParamAndLoicalAddressDic.ContainsKey("FCTL"))
            {
                logicalMbAddress = scopeParamAndLoicalAddressDic["FCTL"];
                paramID = logicalAddressAndParamDic[logicalMbAddress];
            }

            if (paramID == string.Empty)
            {
                parameterStandardDevNameAttribute.ChangeFrom(this, string.Empty);
                parameterStandardPathAttribute.ChangeFrom(this, string.Empty);
            }
            else
            {
                hasParameterLogicalMbAddress = false;
                // Unlike channels, trigger ids are matched exactly, and bit entries are not
                // expanded here.
                foreach (IParameter param in extraDataFastTriggersParametersList)
                {
                    if (param.Id == paramID)
                    {
                        hasParameterLogicalMbAddress = true;
                        break;
                    }
                }

                if (hasParameterLogicalMbAddress)
                {
                    paramDevName = prefix + paramID;
                    parameterStandardDevNameAttribute.ChangeFrom(this, prmDevName);
                    parameterStandardPathAttribute.ChangeFrom(this, paramDevName);
                }
                else
                {
                    parameterStandardDevNameAttribute.ChangeFrom(this, string.Empty);
                    parameterStandardPathAttribute.ChangeFrom(this, string.Empty);
                }
            }
            // The condition is marked as selected and not yet triggered, with the type derived
            // above.
            selectedAttribute.ChangeFrom(this, true);
            triggeredAttribute.ChangeFrom(this, false);
            typeAttribute.ChangeFrom(this, triggerConditionType);
            IAttribute ftflAttribute = ftflParameter.GetAttribute(VALUE);
            if (ftflAttribute != null)
            {
                // FTFL picks the filter value, and an unknown enum value writes 0.
                var deviceEnumValue = short.Parse(ftflAttribute.AsString());
                double filterValue = 0;
                if (samplingFilterValues.ContainsKey(deviceEnumValue))
                {
                    filterValue = samplingFilterValues[deviceEnumValue];
                }

                if (standardTriggerFilterAttrib != null)
                {
                    standardTriggerFilterAttrib.ChangeFrom(this, filterValue);
                }

                if (expertTriggerFilterAttrib != null)
                {
                    expertTriggerFilterAttrib.ChangeFrom(this, filterValue);
                }
            }

            double thresholdUpValue = 0;
            double thresholdDownValue = 0;
            string units = string.Empty;
            // Thresholds are filled only when the trigger id resolves to a RAM parameter;
            // otherwise both show 0. The raw short values are used without decimal scaling.
            IParameter prm = rAMConf.GetParameter(paramID);
            if (prm != null)
            {
                uint nbrOfDecimal = GetParameterNumberOfDecimal(prm);

                thresholdUpValue = thresholdUpApplicaleValue;
                thresholdDownValue = thresholdDownApplicaleValue;
               
                IExtendedAttribute paramUnitAttribute = prm.GetAttribute("UnitLabel");
                if (paramUnitAttribute != null)
                {
                    units = paramUnitAttribute.AsDisplayedValue();
                }
            }

            string displayedThreshold1 = thresholdUpValue.ToString();
            string displayedThreshold2 = thresholdDownValue.ToString();

            // Window triggers show both thresholds, BinaryAnd shows FVL1 and FMS1, and BinaryOr
            // shows FVL2 and FMS2. Edge triggers write only Value1.
            if (triggerConditionType == TriggerConditionsTypes.WindowsIn ||
                triggerConditionType == TriggerConditionsTypes.WindowsOut)
            {
                value1Attribute.ChangeFrom(this, displayedThreshold1);
                value2Attribute.ChangeFrom(this, displayedThreshold2);
            }
            else if (triggerConditionType == TriggerConditionsTypes.BinaryAnd)
            {
                string displayedThresholdUp = thresholdUpApplicaleValue.ToString();
                string displayedExpectationThreshold = expectationThresholdApplicableValue.ToString();
                value1Attribute.ChangeFrom(this, displayedThresholdUp);
                value2Attribute.ChangeFrom(this, displayedExpectationThreshold);
            }
            else if (triggerConditionType == TriggerConditionsTypes.BinaryOr)
            {
                string displayedThresholdDown = thresholdDownApplicaleValue.ToString();
                string displayedDiscardThreshold = discardThresholdApplicableValue.ToString();
                value1Attribute.ChangeFrom(this, displayedThresholdDown);
                value2Attribute.ChangeFrom(this, displayedDiscardThreshold);
            }
            else
            {
                value1Attribute.ChangeFrom(this, displayedThreshold1);
            }

            #endregion END condition1light

            #region expert condition2light
            List<string> fVDevNames = new List<string>();
            List<string> fvValues = new List<string>();
            List<string> fvLabels = new List<string>();
            string valuePath = string.Empty;
            // Captured values 1 to 3 come from FV1L to FV3L. Each one found in the captured-data
            // group adds its path to fvLabels. When it also resolves in RAM, a scaled value with
            // its unit is added to fvValues; a value that does not parse as Int32 shows 0.
            // Example: raw 125 with one decimal and unit A gives 12.5 A, formatted with the
            // current culture.
            for (int i = 1; i < 4; i++)
            {
                logicalMbAddress = scopeParamAndLoicalAddressDic["FV" + i + "L"];
                parameterId = logicalAddressAndParamDic[logicalMbAddress];

                hasParameterLogicalMbAddress = false;

                foreach (IParameter param in extraDataFastCapturedDatasParametersList)
                {
                    if (param.Id == parameterId)
                    {
                        hasParameterLogicalMbAddress = true;
                        break;
                    }
                }
                if (hasParameterLogicalMbAddress)
                {
                    valuePath = prefix + parameterId;
                    fvLabels.Add(valuePath);
                }
                if (hasParameterLogicalMbAddress)
                {
                    prm = rAMConf.GetParameter(parameterId);
                    if (prm != null)
                    {
                        uint nbrOfDecimal = GetParameterNumberOfDecimal(prm);

                        int rawValue = 0;
                        double displayedValue = 0;
                        IAttribute valueAttrib = prm.GetAttribute(VALUE);
                        if (valueAttrib != null && Int32.TryParse(valueAttrib.AsObject().ToString(), out rawValue))
                        {
                            displayedValue = TransformRawValueToDisplayedValue(prm, nbrOfDecimal, rawValue);
                        }

                        IExtendedAttribute paramUnitAttribute = prm.GetAttribute("UnitLabel");

                        units = String.Empty;
                        if (paramUnitAttribute != null)
                        {
                            units = paramUnitAttribute.AsDisplayedValue();
                        }
                        string formattedDisplayedValue = displayedValue + " " + units;
                        fvValues.Add(formattedDisplayedValue);
                    }
                }
            }

            // Adds one DEV#Drive entry for each displayed value.
            for (int i = 0; i < fvValues.Count; i++)
                fVDevNames.Add(prmDevName);


            if (extraDataFastScopeConf != null)
            {
                IParameter scopeCaptureConfigParam = extraDataFastScopeConf.GetParameter("CaptureData");
                if (scopeCaptureConfigParam != null)
                {
                    // Capture is enabled, and the three lists replace the previous ones.
                    IAttribute captureDataEnable = scopeCaptureConfigParam.GetAttribute("CaptureDataEnable");
                    captureDataEnable.ChangeFrom(this, true);

                    var nameListAttrib =
                        scopeCaptureConfigParam.GetAttribute("ParameterDeviceNamesList") as ListOfStringsAttribute;
                    nameListAttrib.ChangeFrom(this, fVDevNames);

                    var pathNameListAttrib =
                        scopeCaptureConfigParam.GetAttribute("ParametersList") as ListOfStringsAttribute;
                    pathNameListAttrib.ChangeFrom(this, fvLabels);

                    var valuesNameListAttrib =
                        scopeCaptureConfigParam.GetAttribute("ParametersValues") as ListOfStringsAttribute;
                    valuesNameListAttrib.ChangeFrom(this, fvValues);
                }
            }

            // The first scope GUI brick reloads so that the new settings appear. Indexing [0]
            // requires at least one such brick to exist.
            var scopeHmi = kernel.ElementsProvider.GetElements<ScopeGUI.ScopeGUIBrick>();
            scopeHmi[0].ReloadScopeHmi();
            #endregion END expert condition2light

            #endregion END FAST triggers

            #endregion END Fast Scope
        }

        /// <summary>
        /// This method calculates the displayed value from the raw value taking into
        /// account the formatting and unit of the specified parameter.
        /// </summary>
        /// <param name="param"></param>
        /// <param name="nbOfDecimal"></param>
        /// <param name="rawValue"></param>
        /// <returns></returns>
        private double TransformRawValueToDisplayedValue(IParameter param, uint nbOfDecimal, int rawValue)
        {
            int value = 0;
            IExtendedAttribute attribute = param.GetAttribute(VALUE);
            // For 16-bit signed attribute types, the raw value is narrowed to short, so register
            // values above 32767 become negative. Example: 65535 becomes -1.
            if (attribute is Int16EnumAttribute || attribute is Int16MixedAttribute || attribute is Int16Attribute)
            {
                value = (short)rawValue;
            }
            else
            {
                value = rawValue;
            }

            double result = System.Convert.ToDouble(value);
            // The value is divided by 10 to the power of the decimal count. Example: raw 1234 with
            // 2 decimals gives 12.34.
            if (nbOfDecimal > 0)
            {
                result /= Math.Pow(10, nbOfDecimal);
            }

            return result;
        }

        private uint GetParameterNumberOfDecimal(IParameter prm)
        {
            // Follows UnitLabel to the parameter of the same name in the UNITS configuration and
            // reads its DecimalNb. An empty label, or a missing label, unit, configuration or
            // attribute, yields 0.
            uint nbOfDecimal = 0;
            StringAttribute unitLabelAttrib = prm.GetAttribute("UnitLabel") as StringAttribute;
            if (unitLabelAttrib != null)
            {
                string paramUnitLabel = unitLabelAttrib.AsString();
                if (!paramUnitLabel.Equals(string.Empty) && unitConfiguration != null)
                {
                    IParameter unitParameterOfParam = unitConfiguration.GetParameter(paramUnitLabel);
                    if (unitParameterOfParam != null)
                    {
                        UInt16Attribute decimalAttribute =
                            unitParameterOfParam.GetAttribute("DecimalNb") as UInt16Attribute;
                        if (decimalAttribute != null)
                        {
                            nbOfDecimal = decimalAttribute.Value;
                        }
                    }
                }
            }
            return nbOfDecimal;
        }

        private void UpdateLogicalAddressOfScopeParameters()
        {
            // Both maps are rebuilt on every call, so addresses from a previous run do not remain.
            logicalAddressAndParamDic = new Dictionary<ushort, string>();
            scopeParamAndLoicalAddressDic = new Dictionary<string, ushort>();

            // FC1L's address is added unconditionally as the first entry, and every later address
            // is added only if it is new. All 13 setting ids always go into
            // scopeParamAndLoicalAddressDic. Example: FC1L and FC2L both set to 3201 give a single
            // address entry. A value that is not a valid ushort makes Parse throw.
            modbusAddress = ushort.Parse(fc1lParameter.GetAttribute(VALUE).AsString());
            logicalAddressAndParamDic.Add(modbusAddress, "");
            scopeParamAndLoicalAddressDic.Add("FC1L", modbusAddress);

            modbusAddress = ushort.Parse(fc2lParameter.GetAttribute(VALUE).AsString());
            scopeParamAndLoicalAddressDic.Add("FC2L", modbusAddress);
            if (!logicalAddressAndParamDic.ContainsKey(modbusAddress))
            {
                logicalAddressAndParamDic.Add(modbusAddress, "");
            }

            modbusAddress = ushort.Parse(fc3lParameter.GetAttribute(VALUE).AsString());
            scopeParamAndLoicalAddressDic.Add("FC3L", modbusAddress);
            if (!logicalAddressAndParamDic.ContainsKey(modbusAddress))
            {
                logicalAddressAndParamDic.Add(modbusAddress, "");
            }

            modbusAddress = ushort.Parse(fc4lParameter.GetAttribute(VALUE).AsString());
            scopeParamAndLoicalAddressDic.Add("FC4L", modbusAddress);
            if (!logicalAddressAndParamDic.ContainsKey(modbusAddress))
            {
                logicalAddressAndParamDic.Add(modbusAddress, "");
            }

            modbusAddress = ushort.Parse(sc1lParameter.GetAttribute(VALUE).AsString());
            scopeParamAndLoicalAddressDic.Add("SC1L", modbusAddress);
            if (!logicalAddressAndParamDic.ContainsKey(modbusAddress))
            {
                logicalAddressAndParamDic.Add(modbusAddress, "");
            }

            modbusAddress = ushort.Parse(sc2lParameter.GetAttribute(VALUE).AsString());
            scopeParamAndLoicalAddressDic.Add("SC2L", modbusAddress);
            if (!logicalAddressAndParamDic.ContainsKey(modbusAddress))
            {
                logicalAddressAndParamDic.Add(modbusAddress, "");
            }

            modbusAddress = ushort.Parse(sc3lParameter.GetAttribute(VALUE).AsString());
            scopeParamAndLoicalAddressDic.Add("SC3L", modbusAddress);
            if (!logicalAddressAndParamDic.ContainsKey(modbusAddress))
            {
                logicalAddressAndParamDic.Add(modbusAddress, "");
            }

            modbusAddress = ushort.Parse(sc4lParameter.GetAttribute(VALUE).AsString());
            scopeParamAndLoicalAddressDic.Add("SC4L", modbusAddress);
            if (!logicalAddressAndParamDic.ContainsKey(modbusAddress))
            {
                logicalAddressAndParamDic.Add(modbusAddress, "");
            }

            modbusAddress = ushort.Parse(fctlParameter.GetAttribute(VALUE).AsString());
            scopeParamAndLoicalAddressDic.Add("FCTL", modbusAddress);
            if (!logicalAddressAndParamDic.ContainsKey(modbusAddress))
            {
                logicalAddressAndParamDic.Add(modbusAddress, "");
            }

            modbusAddress = ushort.Parse(sctlParameter.GetAttribute(VALUE).AsString());
            scopeParamAndLoicalAddressDic.Add("SCTL", modbusAddress);
            if (!logicalAddressAndParamDic.ContainsKey(modbusAddress))
            {
                logicalAddressAndParamDic.Add(modbusAddress, "");
            }

            modbusAddress = ushort.Parse(fv1lParameter.GetAttribute(VALUE).AsString());
            scopeParamAndLoicalAddressDic.Add("FV1L", modbusAddress);
            if (!logicalAddressAndParamDic.ContainsKey(modbusAddress))
            {
                logicalAddressAndParamDic.Add(modbusAddress, "");
            }

            modbusAddress = ushort.Parse(fv2lParameter.GetAttribute(VALUE).AsString());
            scopeParamAndLoicalAddressDic.Add("FV2L", modbusAddress);
            if (!logicalAddressAndParamDic.ContainsKey(modbusAddress))
            {
                logicalAddressAndParamDic.Add(modbusAddress, "");
            }

            modbusAddress = ushort.Parse(fv3lParameter.GetAttribute(VALUE).AsString());
            scopeParamAndLoicalAddressDic.Add("FV3L", modbusAddress);
            if (!logicalAddressAndParamDic.ContainsKey(modbusAddress))
            {
                logicalAddressAndParamDic.Add(modbusAddress, "");
            }
        }

        /// <summary>
        /// Get active remote configuration.
        /// Lock consistency and parameter update.
        /// Get active remote configuration.
        /// Compare these configurations.
        /// -> if here
        /// </summary>
        /// <returns></returns>
        protected override bool BeforeConfigurationTransfer()
        {
            bool opSucceeded = true;
            // Read before the communication check, so this query runs even when a failure is
            // already flagged.
            ConfigurationId remoteActiveConfigurationId = GetRemoteActiveConf();

            if (!HasCommunicationFailure)
            {
                // The device is contacted only when the remote active configuration differs from
                // the one saved in AfterConnect. Otherwise the hook succeeds without a connection.
                if (remoteActiveConfigurationId != activeRemoteConfigurationBackup)
                {
                    if (Ps2ParametersManager != null)
                    {
                        // Configuration update stays disabled until BeforeDisconnect calls
                        // DisableConfigurationUpdate(false).
                        Ps2ParametersManager.DisableConfigurationUpdate(true);

                        // Operations that need a device communication are made here.
                        ConnectionManagerTool.SetLockStates(LockStates.RM);
                        opSucceeded = ConnectionManagerTool.Connect();
                        if (opSucceeded)
                        {
                            bool getEepromAccess = false;
                            bool released = false;

                            try
                            {
                                // Refresh CHM parameter
                                getEepromAccess = DriveStatesTools._GetEepromAccess(kernel, _EepromAccessWaitTime);
                                if (getEepromAccess)
                                {
                                    IParameter chmParameter = Ps2ParametersManager.GetElement(_ChmParametersManagerPath) as IParameter;
                                    // _ChmYesValue is written, with one retry after
                                    // _ChmWritingWaitTime if the first write fails. The retry's
                                    // result is final.
                                    opSucceeded = ServiceTools.WriteFunction(chmParameter, _ChmYesValue);
                                    if (!opSucceeded)
                                    {
                                        // Wait CHM writting
                                        Thread.Sleep(_ChmWritingWaitTime);
                                        opSucceeded = ServiceTools.WriteFunction(chmParameter, _ChmYesValue);
                                    }
                                }
                                else
                                {
                                    if (TransfertDebugLogger.IsWarnEnabled)
                                    {
                                        TransfertDebugLogger.WarnFormat(CultureInfo.InvariantCulture, _WarningMsgCanNotGetEepromAccess, this.GetType().FullName, _FunctionNameBeforeConfigurationTransfer);
                                    }
                                    opSucceeded = false;
                                }
                            }
                            finally
                            {
                                if (getEepromAccess)
                                {
                                    DriveStatesTools._ReleaseEepromAccess(kernel);
                                }
                                released = ConnectionManagerTool.Disconnect();
                                // A failed disconnect fails the hook, even after a successful
                                // write.
                                opSucceeded = opSucceeded ? released : false;
                            }
                        }
                    }
                    else
                    {
                        // When the configuration changed but there is no parameters manager, the
                        // hook fails.
                        opSucceeded = false;
                    }
                }
            }
            else
            {
                opSucceeded = false;
            }

            return opSucceeded;
        }
        protected override bool TransferUmasFile(UmasFileDescriptor umasFileDescriptor)
        {
            bool opSucceeded = false;
            opSucceeded = ServiceTools.UploadUmasFile(umasFileDescriptor);
            // A failed upload or a detected communication loss sets isCommLost and fails this
            // step. BeforeDisconnect later uses that flag for the danger screen.
            if (!opSucceeded || ServiceTools.CheckCommunicationLoss())
            {
                var functionManager = kernel.ElementsProvider.GetElement<FunctionsManagerBrick>(string.Format(FUNCTION_MANAGER_BRICK_PATH, kernel.DomainId));
                isCommLost = true;
                opSucceeded = false;
            }
            return opSucceeded;
        }
        protected override bool TransferParameter(IParameter parameter)
        {
            bool opSucceeded = ServiceTools.UploadParameter(parameter);
            return opSucceeded;
        }

        protected override bool CheckConnectionClosed()
        {
            // Reports the connection as closed when no Modbus connection tools are registered
            // under the drive connection id.
            bool closed = true;
            ConnectionToolsModbus connectionTools = _GetDtmData(kernel, ServiceToolsModbus._DriveConnectionToolsId) as ConnectionToolsModbus;
            if (connectionTools != null)
            {
                closed = connectionTools.CheckConnectionClosed();
            }
            return closed;
        }

        protected override bool LockDevice()
        {
            // The device is locked with LockStates.NONE, the same state used for the CHM read in
            // AfterConnect.
            bool locked = ServiceTools.LockDevice(LockStates.NONE);
            return locked;
        }

        protected override bool LockDisableConsistency()
        {
            // These two hooks return fixed answers without device access: LockDisableConsistency
            // returns true and UnLockDisableConsistency returns false.
            return true;
        }

        protected override bool UnLockDisableConsistency()
        {
            return false;
        }

        /// <summary>
        /// Provides the configuration mode (A) or not (O).
        /// </summary>
        /// <returns>A name-spaced configuration mode value.</returns>
        protected override ConfigurationMode GetConfMode()
        {
            // Reads the mode from the drive through ServiceTools. CanLaunchTransfer passes the
            // result to GetNbConf to count configurations.
            ConfigurationMode confMode = ConfigurationTools._GetDriveConfigurationMode(ServiceTools, Ps2ParametersManager);
            return confMode;
        }
        #endregion

    }
}
