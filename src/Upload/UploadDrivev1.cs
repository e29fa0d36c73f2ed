/*
 * Uploads a drive's parameters and files over Modbus into the device parameters manager, and
 * afterwards rebuilds the oscilloscope settings in the environment model from the drive's scope
 * parameters. BeforeExecute resolves the scope parameter handles and fills three raw-to-display
 * lookup tables (rate, trigger delay, trigger filter). AfterConnect saves the drive's active
 * configuration and its CHM value in fields. BeforeConfigurationTransfer and BeforeDisconnect read
 * those fields to switch CHM and later restore it. BeforeDisconnect then maps the scope address
 * parameters to device parameter names and writes channels, trigger, filter, levels and captured
 * data into the FastScope configurations. That final step relies on the handles, groups and tables
 * that BeforeExecute set, so it only works after BeforeExecute has run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

using ArchitectureLayer.Architecture.Attributes;
using ArchitectureLayer.Services;
using ATV71CommonMessageBox;

using DD.FM.Architecture;
using DD.SysDev.Architecture;
using ATV71Dtm.Drive.DeviceServices.Common.Communication;
using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using static ATV71Dtm.Drive.DeviceServices.Common.Tools.ConfigurationTools;
using static ATV71Dtm.Drive.DeviceServices.Common.Tools.ServiceTools;

using log4net;

using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Attributes.Enum;
using ParametersManager.Valorizations.Attributes.Mixed;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Parameters;

using Ps2ParametersManager;

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.Upload
{
   /// <summary>
   /// Transfer service for the upload direction: its hooks share state through instance fields,
   /// including the configuration and CHM backups, the multi-configuration flag and the
   /// communication-loss flag.
   /// </summary>
   [DefaultService(true)]
   public class UploadDrivev1 : TransferService
   {
      /// <summary>
      /// The function-name constants fill the second placeholder of the log formats below; the
      /// first placeholder gets GetType().FullName.
      /// </summary>
      private const string _FunctionNameAfterConnect  = "AfterConnect";
      private const string _FunctionNameBeforeDisconnect = "BeforeDisconnect";
      private const string _FunctionNameBeforeConfigurationTransfer = "BeforeConfigurationTransfer";
      private const string _ErrorMsgChmValueHasNotBeenBackupedBeforeConfigurationTransfer = "{0}-{1} : CHM value has not been backuped before configuration(s) transfer.";
      private const string _WarningMsgCanNotGetEepromAccess = "{0}-{1} : can not get eeprom access.";
      private const string _WarningMsgCanNotEnableParametersManagerConsistency = "{0}-{1} : can not enable parameters manager consistency.";

      /// <summary>
      /// Maps a Modbus address, read from a scope address parameter, to the id of the supported
      /// parameter found at that address; an empty string means nothing matched. It is rebuilt on
      /// every call to UpdateLogicalAddressOfScopeParameters.
      /// </summary>
      private Dictionary<ushort, string> logicalAddressAndParamDic;
      /// <summary>
      /// Maps a scope key such as "FC1L" to the address read from that parameter. Together with the
      /// map above it resolves key to address to parameter name.
      /// </summary>
      private Dictionary<string, ushort> scopeParamAndLoicalAddressDic;
      private ushort modbusAddress;
      /// <summary>
      /// Scope handles are resolved by BeforeExecute under the RAM configuration path. Because they
      /// are cast with "as", each one is null when the element is missing or is not a parameter.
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
      protected IParameter fms1Parameter;
      protected IParameter fms2Parameter;
      protected IParameter fvl1Parameter;
      protected IParameter fvl2Parameter;
      protected IParameter foptParameter;
      private IParameter scopeParameter;
      protected IParameter fcmdParameter;
      /// <summary>
      /// Groups that list which parameters the drive supports as scope channels, trigger sources
      /// and captured data. UpdateOscilloscopeParameters checks resolved names against them.
      /// </summary>
      protected IGroup fastChannelsGroup;
      protected IGroup fastTriggersGroup;
      protected IGroup fastCapturedDatasGroup;
      /// <summary>
      /// Raw device value to displayed value, one table each for rate, delay and filter.
      /// BeforeExecute fills them and keeps the first value for each key, and they are never
      /// cleared, so a later run only adds keys that are new.
      /// </summary>
      protected SortedDictionary<int, double> samplingRateValues = new SortedDictionary<int, double>();
      protected SortedDictionary<int, double> samplingDelayValues = new SortedDictionary<int, double>();
      protected SortedDictionary<int, double> samplingFilterValues = new SortedDictionary<int, double>();
      /// <summary>
      /// UNITS configuration. GetParameterNumberOfDecimal looks up unit labels in it; it is null if
      /// the element is absent.
      /// </summary>
      protected IConfiguration unitConfiguration;

      /// <summary>
      /// Scratch fields for BeforeExecute's parsing loops, shared by all three tables and reset per
      /// subgroup.
      /// </summary>
      private double value;
      private int rawValue;
      private string valueString;
      private string rawValueString;




      /// <summary>
      /// Written as the Type of the trigger condition. UpdateOscilloscopeParameters chooses the
      /// member from the drive's FOPT value and the level/mask values.
      /// </summary>
      private enum TriggerConditionsTypes
      {
         FallingEdge  = 0,
         GrowingEdge,
         FallingGrowingEdge,
         WindowsOut,
         WindowsIn,
         BinaryAnd,
         BinaryOr
      }
      /// <summary>
      /// The member name (mode.ToString()) is written to the SelectedMode attribute, so renaming a
      /// member changes the stored string.
      /// </summary>
      private enum TriggerMode
      {
         Single=0,
         Auto,
         StartStop
      }

      /// <summary>
      /// Compared by numeric value with FCMD: STOP is 0, SGL is 1 and AUTO is 2.
      /// </summary>
      private enum DeviceTriggerMode
      {
         STOP,
         SGL,
         AUTO
      }

      /// <summary>
      /// Decides whether the trigger settings go to the standard or the expert trigger
      /// configuration.
      /// </summary>
      private enum SelectedDisplayType
      {
         Standard = 0,
         Expert   = 1,
      }

      /// <summary>
      /// Compared by numeric value with FOPT, from PSL as 0 up to BIT as 5; any other value matches
      /// no case.
      /// </summary>
      private enum EnumFOPT
      {
         PSL =0,
         NSL,
         PNSL,
         INW,
         OUTW,
         BIT
      }

      

      #region Constructor

      /// <summary>
      /// The service-tools accessor must exist before ServiceTools is read from it, and the
      /// connection manager is built on those tools in the unlocked state. The environment
      /// parameters manager is resolved per domain through the kernel.
      /// </summary>
      public UploadDrivev1(IDeviceBrick serviceOwner)
         : base(_ServiceId,serviceOwner)
      {
         kernel = serviceOwner.Kernel;

         TransferGroupId = _UploadGroupId;
         TransferProgressTitle = ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties.Resources.UploadParameters;
         globalServiceToolsAccessor = new GlobalServiceToolsModbusATV71Accessor(kernel, serviceOwner);
         ServiceTools = globalServiceToolsAccessor.GlobalServiceTools;
         connectionManagerTool = new ConnectionManagerTool(ServiceTools, LockStates.Unlocked);

         // environment path
         string environmentDataPath = string.Format(_PMID_SYSTEMDEVICEMODULE_EXTRADATAPM, kernel.DomainId);

         envPm = kernel.ElementsProvider.GetElement<ParametersManager.Architecture.ParametersManagerBrick>(environmentDataPath); 
         // Null when the element is missing or is not a configuration; decimal lookups then return
         // 0.
         unitConfiguration = Ps2ParametersManager.GetElement(_deviceModelConfPath + "UNITS") as IConfiguration;
      }

      #endregion

      #region Service overriding

      /// <summary>
      /// Resolves the handles once per execution and fills the lookup tables before the base run
      /// starts. The base class's result is returned unchanged.
      /// </summary>
      public override bool BeforeExecute()
      {
         fc1lParameter = Ps2ParametersManager.GetElement(_scopeParameterPath + "FC1L") as IParameter;
         fc2lParameter = Ps2ParametersManager.GetElement(_scopeParameterPath + "FC2L") as IParameter;
         fc3lParameter = Ps2ParametersManager.GetElement(_scopeParameterPath + "FC3L") as IParameter;
         fc4lParameter = Ps2ParametersManager.GetElement(_scopeParameterPath + "FC4L") as IParameter;
         sc1lParameter = Ps2ParametersManager.GetElement(_scopeParameterPath + "SC1L") as IParameter;
         sc2lParameter = Ps2ParametersManager.GetElement(_scopeParameterPath + "SC2L") as IParameter;
         sc3lParameter = Ps2ParametersManager.GetElement(_scopeParameterPath + "SC3L") as IParameter;
         sc4lParameter = Ps2ParametersManager.GetElement(_scopeParameterPath + "SC4L") as IParameter;
         fctlParameter = Ps2ParametersManager.GetElement(_scopeParameterPath + "FCTL") as IParameter;
         sctlParameter = Ps2ParametersManager.GetElement(_scopeParameterPath + "SCTL") as IParameter;
         fv1lParameter = Ps2ParametersManager.GetElement(_scopeParameterPath + "FV1L") as IParameter;
         fv2lParameter = Ps2ParametersManager.GetElement(_scopeParameterPath + "FV2L") as IParameter;
         fv3lParameter = Ps2ParametersManager.GetElement(_scopeParameterPath + "FV3L") as IParameter;
         ftdyParameter = Ps2ParametersManager.GetElement(_scopeParameterPath + "FTDY") as IParameter;
         ftbaParameter = Ps2ParametersManager.GetElement(_scopeParameterPath + "FTBA") as IParameter;
         stbaParameter = Ps2ParametersManager.GetElement(_scopeParameterPath + "STBA") as IParameter;
         ftflParameter = Ps2ParametersManager.GetElement(_scopeParameterPath + "FTFL") as IParameter;
         fms1Parameter = Ps2ParametersManager.GetElement(_scopeParameterPath + "FMS1") as IParameter;
         fms2Parameter = Ps2ParametersManager.GetElement(_scopeParameterPath + "FMS2") as IParameter;
         fvl1Parameter = Ps2ParametersManager.GetElement(_scopeParameterPath + "FVL1") as IParameter;
         fvl2Parameter = Ps2ParametersManager.GetElement(_scopeParameterPath + "FVL2") as IParameter;
         foptParameter = Ps2ParametersManager.GetElement(_scopeParameterPath + "FOPT") as IParameter;
         fcmdParameter = Ps2ParametersManager.GetElement(_scopeParameterPath + "FCMD") as IParameter;
         fastChannelsGroup = Ps2ParametersManager.GetElement("MDL#DeviceParameters|GRP#FastSupportedChannelParameters") as IGroup;
         fastTriggersGroup = Ps2ParametersManager.GetElement("MDL#DeviceParameters|GRP#FastSupportedTriggerParameters") as IGroup;
         fastCapturedDatasGroup = Ps2ParametersManager.GetElement("MDL#DeviceParameters|GRP#FastSupportedCaptureDataParameters") as IGroup;
         

         // Each FastRates subgroup carries a ScopeValue and a ScopeRawValue attribute. For
         // example, ScopeValue "0.5" with ScopeRawValue "3" gives samplingRateValues[3] = 0.5. A
         // subgroup that lacks either attribute adds nothing. A missing FastRates group makes
         // ratesGroup null.
         IGroup ratesGroup = Ps2ParametersManager.GetElement("MDL#DeviceParameters|GRP#FastRates") as IGroup;
         IList<IGroup> ratesSubGroups = ratesGroup.GetSubgroups();
         foreach (IGroup subgroup in ratesSubGroups)
         {
            // Resetting per subgroup ensures a pair is never formed from one subgroup's value and
            // another subgroup's raw value.
            valueString = null; 
            rawValueString = null;
            foreach (KeyValuePair<string, IExtendedAttribute> entryAttrContent in subgroup.GetAttributes())
            {
               if (entryAttrContent.Key.Equals("ScopeValue"))
               {
                  valueString = ((IAttribute)entryAttrContent.Value).AsString();
                  value = double.Parse(valueString);
               }

               if (entryAttrContent.Key.Equals("ScopeRawValue"))
               {
                  rawValueString = ((IAttribute)entryAttrContent.Value).AsString();
                  rawValue = int.Parse(rawValueString);
               }

               // The check runs after every attribute once both strings are set; ContainsKey makes
               // later runs keep the first value for a raw key.
               if (valueString != null && rawValueString != null)
               {
                  if (!samplingRateValues.ContainsKey(rawValue))
                  {
                     samplingRateValues.Add(rawValue, value);
                  }
               }
            }
         }

         // Same scheme for trigger delays. Here ScopeValue is parsed as an integer and stored as a
         // double.
         IGroup triggerDelayGroup = Ps2ParametersManager.GetElement("MDL#DeviceParameters|GRP#FastTriggerDelay") as IGroup;
         IList<IGroup> delaySubGroups = triggerDelayGroup.GetSubgroups();
         foreach (IGroup subgroup in delaySubGroups)
         {
            valueString = null;
            rawValueString = null;
            
            foreach (KeyValuePair<string, IExtendedAttribute> entryAttrContent in subgroup.GetAttributes())
            {
               if (entryAttrContent.Key.Equals("ScopeValue"))
               {
                  valueString = ((IAttribute)entryAttrContent.Value).AsString();
                  value = int.Parse(valueString);
               }

               if (entryAttrContent.Key.Equals("ScopeRawValue"))
               {
                  rawValueString = ((IAttribute)entryAttrContent.Value).AsString();
                  rawValue = int.Parse(rawValueString);
               }

               if (valueString != null && rawValueString != null)
               {
                  if (!samplingDelayValues.ContainsKey(rawValue))
                  {
                     samplingDelayValues.Add(rawValue, value);
                  }
               }
            }
         }

         // Same scheme for trigger filters, with ScopeValue parsed as a double.
         IGroup triggerFilterGroup = Ps2ParametersManager.GetElement("MDL#DeviceParameters|GRP#FastTriggerFilter") as IGroup;
         IList<IGroup> filterSubGroups = triggerFilterGroup.GetSubgroups();
         foreach (IGroup subgroup in filterSubGroups)
         {
            valueString = null;
            rawValueString = null;
            
            foreach (KeyValuePair<string, IExtendedAttribute> entryAttrContent in subgroup.GetAttributes())
            {
               if (entryAttrContent.Key.Equals("ScopeValue"))
               {
                  valueString = ((IAttribute)entryAttrContent.Value).AsString();
                  value = double.Parse(valueString);
               }

               if (entryAttrContent.Key.Equals("ScopeRawValue"))
               {
                  rawValueString = ((IAttribute)entryAttrContent.Value).AsString();
                  rawValue = int.Parse(rawValueString);
               }

               if (valueString != null && rawValueString != null)
               {
                  if (!samplingFilterValues.ContainsKey(rawValue))
                  {
                     samplingFilterValues.Add(rawValue, value);
                  }
               }
            }
         }

         return base.BeforeExecute();
      }

      #region Private And Protected Methods
        
      protected ConnectionManagerTool ConnectionManagerTool
      {
         get { return connectionManagerTool; }
      }
        
      protected GlobalServiceToolsAccessor GlobalServiceToolsAccessor
      {
         get{ return globalServiceToolsAccessor; }
      }

      /// <summary>
      /// Stores each non-empty file content in the DeviceParameters model under version "V1".
      /// Descriptors whose Content is null are skipped.
      /// </summary>
      protected override bool FinalizeUmasFiles(Ps2ParametersManagerBrick.eConfId Conf)
      {
         bool result = true;
         foreach (UmasFileDescriptor descriptor in UmasFileDescriptors)
         {
            if (descriptor.Content != null)
            {
               IModel model = Device.ParametersManager.GetModel(_ConfigurationParametersOwnerModelId);
               string finalFile = descriptor.FileName;

               if (descriptor.FileName == "21.0.0.0")
               {
                  finalFile = string.Format("21.0.0.0.{0}",Conf);
               }

               // With &&, once one store fails, SetFileContent is not called for the remaining
               // files and the method returns false.
               result = result && model.SetFileContent(finalFile, "V1", descriptor.Content);
            }
         }

         return result;
      }

      /// <summary>
      /// Clears parameter protection, points the hosted configuration at the drive's active one,
      /// then disables consistency. It connects briefly to back up CHM. The method returns true
      /// only when all of these succeed, and it returns false when the parameters manager is null.
      /// </summary>
      protected override bool AfterConnect()
      {
         bool result = false;

         UpdateProtectionAttribute();
         ConfigurationId remoteConfiguration = ConfigurationTools._GetDriveActiveConfiguration(ServiceTools, Ps2ParametersManager);
         // Unknown means the drive configuration could not be read; the hosted configuration is
         // then left as it was.
         if (remoteConfiguration != ConfigurationId.Unknown)
         {
            ServiceTools.SetHostedConfiguration(remoteConfiguration);
         }
         if (Ps2ParametersManager != null)
         {
            // This backup is compared in BeforeConfigurationTransfer and used as the target in
            // BeforeDisconnect.
            activeRemoteConfigurationBackup = GetRemoteActiveConf();
            result = Ps2ParametersManager.DisableConsistency();
            // A communication failure makes the step fail even if DisableConsistency succeeded.
            result = result && !HasCommunicationFailure;
         }

         if (result)
         {
            ConnectionManagerTool.SetLockStates(LockStates.Unlocked);
            result = ConnectionManagerTool.Connect();
            if (result)
            {
               // Reset so that only a successful CHM read, not the connection alone, makes
               // AfterConnect succeed.
               result = false;
               try
               {
                  IParameter param = Ps2ParametersManager.GetElement(_ChmParametersManagerPath) as IParameter;
                  if (param != null)
                  {
                     object rawValue = ServiceTools.ReadFunction(param);
                     if (rawValue != null)
                     {
                        // The unboxing cast requires ReadFunction to return a boxed ushort; any
                        // other boxed type throws InvalidCastException.
                        chmValueBackup = (ushort)rawValue;
                        result = true;
                     }
                  }
               }
               finally
               {
                  // Disconnects even when the read throws, so the connection is not left open
                  // after the backup.
                  ConnectionManagerTool.Disconnect();
               }

               if (!result && TransfertDebugLogger.IsErrorEnabled)
               {
                  string msg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgChmValueHasNotBeenBackupedBeforeConfigurationTransfer, GetType().FullName, _FunctionNameAfterConnect);
                  TransfertDebugLogger.Error(msg);
               }
            }
         }

         return result;
      }

      /// <summary>
      /// Chooses Connect when the current use case ends with the connect or create-online action
      /// name, and Upload otherwise, then runs the device's protection-unlock synchronous service.
      /// When that service does not exist, it reports success as { true, true }.
      /// </summary>
      protected override object[] _ProtectionUnlock(IDeviceBrick device)
      {
         CurrentAction action = CurrentAction.Upload;
         
         IAttribute currentUCatb = (IAttribute)envPm.GetElement(currentUCPath);
         string currentUCValue = currentUCatb.AsString();
         
         if((currentUCValue.EndsWith(CONNECT_ACTION) || (currentUCValue.EndsWith(CREATE_ONLINE_ACTION))))
         {
            action = CurrentAction.Connect;
         }

         object[] result = { true, true };
         if (device.SynchronousServiceExists("ATV71ProtectionUnlock"))
         {
            result = device.ExecuteSynchronousDeviceService("ATV71ProtectionUnlock", action);
         }

         return result;
      }

      /// <summary>
      /// Sets the Protection attribute to false on every parameter of the RAM configuration. A
      /// missing configuration changes nothing.
      /// </summary>
      private void UpdateProtectionAttribute()
      {
         IModel model = Device.ParametersManager.GetModel(_ConfigurationParametersOwnerModelId);
         IConfiguration configuration = model.GetConfiguration(_ConfigurationParametersOwnerConfigurationId);
         if (configuration != null)
         {
            foreach (IParameter param in configuration.GetParameters())
            {
               param.GetAttribute("Protection").ChangeFrom(this, false);
            }
         }
      }

      /// <summary>
      /// Locks through the service tools, passing LockStates.Unlocked, and returns their result.
      /// </summary>
      protected override bool LockDevice()
      {
         bool result = ServiceTools.LockDevice(LockStates.Unlocked);
         return result;
      }

      /// <summary>
      /// Before the parameter upload, copies a few values straight from the drive into the model.
      /// SIU is read first, and all configurations are reset only when SIU exists. After that, a
      /// fixed list of parameters is read one by one.
      /// </summary>
      protected override void PreUploadParameters()
      {
         const string pathSIU = "SIU";
         string path = _scopeParameterPath;
         object readValue = null;
         IParameter siuParameter = null;
         if (Ps2ParametersManager != null)
         {
            if (Ps2ParametersManager.GetElement(path + pathSIU) != null)
            {
               siuParameter = Ps2ParametersManager.GetElement(path + pathSIU) as IParameter;
               readValue = ServiceTools.ReadFunction(siuParameter);
               // A null read leaves the model value as it was.
               if (readValue != null)
               {
                  siuParameter.GetAttribute(VALUE).ChangeFrom(this, readValue);
               }

               //Reset all configurations
               Ps2ParametersManager.ResetAllConfigurations();
            }
         }

         // This list is read whether or not SIU exists; each id is resolved under the RAM
         // configuration path, and a null read keeps the old model value.
         List<string> FLTKparamList = new List<string>() { "RSMS", "RSM", "IDM", "LFM", "TRM", "NSL", "PPN", "ERCO", "TUS", "TFO2" };
         IParameter FLTKparam;

         foreach (string parameter in FLTKparamList)
         {
            FLTKparam = Ps2ParametersManager.GetElement(path + parameter) as IParameter;
            readValue = ServiceTools.ReadFunction(FLTKparam);
            if (readValue != null)
            {
               FLTKparam.GetAttribute(VALUE).ChangeFrom(this, readValue);
            }
         }
      }

         /// <summary>
         /// Constant answers with no device access.
         /// </summary>
         protected override bool LockDisableConsistency()
      {
         return true;
      }


      protected override bool UnLockDisableConsistency()
      {
         return false;
      }
        
      /// <summary>
      /// The configuration mode is read from the drive; CanLaunchTransfer derives the number of
      /// configurations from it.
      /// </summary>
      protected override ConfigurationMode GetConfMode()
      {
         ConfigurationMode confMode = ConfigurationTools._GetDriveConfigurationMode(ServiceTools, Ps2ParametersManager);
         return confMode;
      }

      /// <summary>
      /// Shows the firmware-incompatibility dialog for a known compatibility mode. It returns false
      /// only for DRIVE_INCONSISTENT. Any other mode shows nothing and returns true, and the result
      /// depends only on the mode, not on what the dialog returns.
      /// </summary>
      private bool ShowQuestionBox(string compatibilityMode)
      {

         bool result = true;
         string stringStmt = "";
         switch (compatibilityMode)
         {
            case "DRIVE_SUP":
               stringStmt = ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties.Resources.FWC_STMT_UPLOAD_DRIVE_SUPERIOR;
               break;
            case "DEVICE_INCONSISTENT":
               stringStmt = ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties.Resources.FWC_STMT_UPLOAD_DEVICE_INCONST;
               break;
            case "DRIVE_INCONSISTENT":
               stringStmt = ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties.Resources.FWC_STMT_UPLOAD_DRIVE_INCONST;
               result = false;
               break;
         }

         //Show a pop-up
         if (!stringStmt.Equals(""))
         {
            const string boxName = "FirmwareIncompatibilityDialogBox";
            DisplayModalDialogBox(boxName, stringStmt);
         }

         return result;
      }

      /// <summary>
      /// Starts from the base decision and adds firmware and configuration checks. It refuses when
      /// downgraded communication is in DOWNLOAD_ONLY mode, and it may refuse after the
      /// incompatibility dialog. It refuses a multi-configuration upload while the motor is
      /// running. Every refusal sets both canLaunchTransfer and transferServiceResult to false.
      /// </summary>
      protected override CanLaunchTransferResult CanLaunchTransfer()
      {
         CanLaunchTransferResult result = base.CanLaunchTransfer();

         // Reset on every check so that a previous transfer's value does not reach
         // BeforeDisconnect.
         isMultiConfiguration = false;

         if (result.canLaunchTransfer == true)
         {
            string compatibilityMode = " ";

            //if DFU YES & desynchronized, we won't allow Upload
            if (DowngradedCom() && DowngradedMode() == "DOWNLOAD_ONLY")
            {
               kernel.ServicesManager.NotifyError(ErrorLevel.FATAL, "Properties.Resources.ERROR_UPLOAD_ABORTED_FIRMWARE_VERSION");
               result.canLaunchTransfer = false;
               result.transferServiceResult = false;
               return result;
            }
            else
            {
               // The early return above guarantees that compatibilityMode always holds a real mode
               // when it is tested for DEVICE_INCONSISTENT below.
               compatibilityMode = CompatibilityMode();
               //if DFU YES & inconsistent, ask to user if he want to upload
               if (DowngradedCom() && CompatibilityMode() != "NUTRAL")
               {
                  if (!ShowQuestionBox(CompatibilityMode()))
                  {
                     result.canLaunchTransfer = false;
                     result.transferServiceResult = false;
                     return result;
                  }
               }

            }

            //trace to remember Pms are deleted for further download
            if ((compatibilityMode == "DEVICE_INCONSISTENT") && (Ps2ParametersManager != null))
            {
               Ps2ParametersManager.ResetAllConfigurations();
            }

            ConfigurationMode confMode = GetConfMode();
            uint confNumber = GetNbConf(confMode);

            // More than one configuration is a multi-configuration upload; for example, a mode
            // giving 3 configurations is refused while MotorIsRunning() is true.
            if (confNumber > 1)
            {
               result.canLaunchTransfer = !MotorIsRunning();
               if (!result.canLaunchTransfer)
               {
                  result.transferServiceResult = false;
                  CommonMessageBox.ShowInformation(ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties.Resources.UPLOAD_MULTI_NOT_ALLOWED_TITLE, 
                     ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties.Resources.UPLOAD_MULTI_NOT_ALLOWED_CONTENT, 
                     kernel);
               }

               // Set even when the transfer is refused; BeforeDisconnect uses it to also block
               // update consistency on the target configuration.
               isMultiConfiguration = true;
            }

         }
            
         return result;
      }

      #endregion

      /// <summary>
      /// Restores state after the upload in a fixed order: consistency, active configuration,
      /// parameter update, switching local and remote configuration, CHM restore under EEPROM
      /// access, relock, then GUI refresh. This part is skipped when communication has failed; the
      /// configuration-update block is lifted on every path.
      /// </summary>
      protected override bool BeforeDisconnect()
      {
         bool result = false;
         // Stays { true } unless the relock is called; it only matters when it is replaced.
         object[] lockResult = { true};

         // On communication failure only the configuration-update block is lifted; nothing is
         // written back to the device.
         if (!(HasCommunicationFailure))
         {
            if (Ps2ParametersManager != null)
            {
               // A failure here is only logged now and is folded into the result near the end of
               // this branch.
               bool enableConsistencyRes = Ps2ParametersManager.EnableConsistency();
               if (!enableConsistencyRes)
               {
                  if (TransfertDebugLogger.IsWarnEnabled)
                  {
                     string msg = string.Format(CultureInfo.InvariantCulture, _WarningMsgCanNotEnableParametersManagerConsistency, GetType().FullName, _FunctionNameBeforeDisconnect);
                     TransfertDebugLogger.Warn(msg);
                  }
               }

               //compute the devise configuration from active remote configuration
               Ps2ParametersManagerBrick.eConfId targetConf = Ps2ParametersManagerBrick.eConfId.CONF0;
               // Falls back to CONF0 when AfterConnect could not read the drive's active
               // configuration.
               if (activeRemoteConfigurationBackup != ConfigurationId.Unknown)
               {
                  targetConf = ConfigurationTools._ConvertDriveToPmConfiguration(activeRemoteConfigurationBackup);
               }

               Ps2ParametersManager.SetActiveConfiguration(targetConf);

               Ps2ParametersManagerBrick.eConfId pmConfIndex;

               //disable PM consistency for all configuration except target conf
               for (pmConfIndex = Ps2ParametersManagerBrick.eConfId.CONF0 ; pmConfIndex <= Ps2ParametersManagerBrick.eConfId.CONF2; ++pmConfIndex)
               {
                  if (pmConfIndex != targetConf)
                  {
                     Ps2ParametersManager.DisableUpdateConsistency(pmConfIndex);
                  }
               }

               //an other security in case of multi conf upload: force to disable consistency of target config
               if (isMultiConfiguration)
               {
                  Ps2ParametersManager.DisableUpdateConsistency(targetConf);
               }

               // Runs while update consistency is off for every configuration except the target
               // (and also off for the target in multi-configuration mode); the loops below turn
               // the same set back on.
               Ps2ParametersManager.UpdateParameters();

               //re-enable PM consistency for all configuration except target conf
               for (pmConfIndex = Ps2ParametersManagerBrick.eConfId.CONF0; pmConfIndex <= Ps2ParametersManagerBrick.eConfId.CONF2; ++pmConfIndex)
               {
                  if (pmConfIndex != targetConf)
                  {
                     Ps2ParametersManager.EnableUpdateConsistency(pmConfIndex);
                  }
               }

               if (isMultiConfiguration)
               {
                  Ps2ParametersManager.EnableUpdateConsistency(targetConf);
               }

               // Connects in the locked, consistency-disabled state for the configuration switch
               // and the CHM restore.
               ConnectionManagerTool.SetLockStates(LockStates.Locked_DisableConsistency);
               bool connected = ConnectionManagerTool.Connect();
               if (connected)
               {
                  bool eepromAccessRequested = false;
                  try
                  {
                     // EEPROM access is requested only when the switch succeeds; on failure the
                     // finally block still disconnects.
                     result = SwitchLocalAndRemoteConf(targetConf);
                     if (result)
                     {
                        eepromAccessRequested = DriveStatesTools._GetEepromAccess(kernel, _EepromAccessWaitTime);

                        if (eepromAccessRequested)
                        {
                           IParameter param = Ps2ParametersManager.GetElement(_ChmParametersManagerPath) as IParameter;
                           // CHM is written back when the read fails or differs from the backup;
                           // for example, backup 0 and current 1 lead to writing 0.
                           bool chmNeedsToBeRestored = true;
                           object paramCurrentValue = ServiceTools.ReadFunction(param);
                           if (paramCurrentValue != null)
                           {
                              ushort currentParamValue = (ushort)paramCurrentValue;
                              if (currentParamValue == chmValueBackup)
                              {
                                 chmNeedsToBeRestored = false;
                              }
                           }

                           if (chmNeedsToBeRestored)
                           {
                              // One retry after _ChmWritingWaitTime (1000 ms); a second failure
                              // leaves result false.
                              result = ServiceTools.WriteFunction(param, chmValueBackup);
                              if (!result)
                              {
                                 Thread.Sleep(_ChmWritingWaitTime);
                                 result = ServiceTools.WriteFunction(param, chmValueBackup);//try again
                              }
                              // The model takes the backup value even when both writes failed.
                              param.GetAttribute(VALUE).ChangeFrom(this, chmValueBackup);
                           }
                        }
                        else
                        {
                           if (TransfertDebugLogger.IsWarnEnabled)
                           {
                              TransfertDebugLogger.WarnFormat(CultureInfo.InvariantCulture, _WarningMsgCanNotGetEepromAccess, GetType().FullName, _FunctionNameBeforeDisconnect);
                           }
                           result = false;
                        }
                     }
                  }
                  finally
                  {
                     // Releases EEPROM access only when it was obtained.
                     if (eepromAccessRequested)
                     {
                        DriveStatesTools._ReleaseEepromAccess(kernel);
                     }

                     bool disconnected = ConnectionManagerTool.Disconnect();
                     // Lifts the configuration-update block that BeforeConfigurationTransfer sets;
                     // it is lifted on the connected path, the unconnected path and the
                     // communication-failure path.
                     Ps2ParametersManager.DisableConfigurationUpdate(false);
                     // A failed disconnect turns success into failure, but a successful one never
                     // turns failure into success.
                     result = (result == false) ? false : disconnected;
                  }
               }
               else
               {
                  Ps2ParametersManager.DisableConfigurationUpdate(false);
               }

               // Same folding for the consistency re-enable result from the start of this branch.
               result = (result == false) ? false : enableConsistencyRes;
            }

            IAttribute currentUCatb = (IAttribute)envPm.GetElement(currentUCPath);
            string currentUCValue = currentUCatb.AsString();
            
            // Relock is skipped for the connect and create-online use cases, the same cases that
            // make _ProtectionUnlock request Connect instead of Upload.
            if (!(currentUCValue.EndsWith(CONNECT_ACTION) || (currentUCValue.EndsWith(CREATE_ONLINE_ACTION))))
            {
               lockResult = _ProtectionRelock(Device);
               // A null relock result counts as failure; otherwise its first element must be a
               // bool.
               if(lockResult != null)
               {
                   result = result && (bool)lockResult[0];
               }
               else
               {
                   result = false;
               }
            }

            // These updates run whenever there was no communication failure, even when earlier
            // steps returned false.
            UpdateDeviceNameAttribute();
            UpdateOscilloscopeParameters();
         }
         else if (Ps2ParametersManager != null)
         {
            Ps2ParametersManager.DisableConfigurationUpdate(false);
         }

         // Checked on both paths. The danger screen is shown only when no refresh is currently
         // executing.
         if (ServiceTools.CheckCommunicationLoss() || isCommLost)
         {
            IAttribute refreshStateAttribute = ElementPath.GetExistingAttribute(string.Format(_RefreshStatePath, kernel.DomainId), kernel);
            if (!refreshStateAttribute.AsString().Equals("EXECUTE_INPROGRESS"))
            {
               FunctionsManagerBrick functionsManager = kernel.ElementsProvider.GetElement<FunctionsManagerBrick>(string.Format(FUNCTION_MANAGER_BRICK_PATH, kernel.DomainId));
               functionsManager.DisplayComplexDialogBoxNoBorder(_TransferInterruptionDangerScreenGuiId, new object[0]);
            }
         }

         return result;
      }

      /// <summary>
      /// Stamps the environment consistency time with local time as "HH:mm:ss" and copies the drive
      /// name label from the Conf0 display configuration into the project's device name. Each step
      /// is skipped when its attribute is missing.
      /// </summary>
      private void UpdateDeviceNameAttribute()
      {
         if (envPm != null)
         {
            string environmentURI = "MDL#Environment|CFG#ProjectInformation|ATB#DeviceName";
            string deviceNameURI = "MDL#DeviceParameters|CFG#UmasDisplay.Conf0|ATB#CustomLabel.DriveName";

            //update timestamp
            string timeStampURI = "MDL#Environment|CFG#Consistency|PRM#TimeStamp|ATB#TimeStampValue";
            IAttribute timeStampAttribute = (IAttribute)envPm.GetElement(timeStampURI);
            if (timeStampAttribute != null)
            {
                timeStampAttribute.ChangeFrom(this, DateTime.Now.ToString("HH:mm:ss"));
            }
            IAttribute environmentAttribute = (IAttribute)envPm.GetElement(environmentURI);
            IAttribute deviceName = Ps2ParametersManager.GetElement(deviceNameURI) as IAttribute;
            if (environmentAttribute != null && deviceName != null)
            {
                environmentAttribute.ChangeFromString(this, deviceName.AsString());
            }
         }
      }

      /// <summary>
      /// Rebuilds the environment oscilloscope settings from the uploaded scope parameters. It
      /// covers the sampling rate, four channels, trigger mode, condition and source, filter,
      /// levels, and up to three captured values, then makes the first scope GUI brick reload. It
      /// depends on the handles, groups and tables set in BeforeExecute.
      /// </summary>
      private void UpdateOscilloscopeParameters()
      {
         //Update the values of the LogicalAddress and the ScopeParameters
         UpdateLogicalAddressOfScopeParameters();

         IList<IParameter> supportedParameters = null;
         IAttribute mbAddressAtb = null;

         IConfiguration ramConfiguration = Ps2ParametersManager.GetElement("MDL#DeviceParameters|CFG#RAM") as IConfiguration;
         IGroup group = Ps2ParametersManager.GetElement("MDL#DeviceParameters|GRP#FastSupportedChannelParameters") as IGroup;
         if (group != null)
         {
            supportedParameters = group.GetParameters();
         }

         const string scopeParameterPath = "MDL#DeviceParameters|CFG#RAM|PRM#";

         const string sepStr = ":";
         const char sep = ':';

         // Only the part before the first ':' of an id is looked up in RAM to get its address. For
         // example, "ABC:01" reads ABC's mbAddress and later stores the name "ABC".
         foreach (IParameter parameter in supportedParameters)
         {

            if (parameter.Id.Contains(sepStr))
            {
               string[] splitedName = parameter.Id.Split(sep);
               scopeParameter = Ps2ParametersManager.GetElement(scopeParameterPath + splitedName[0]) as IParameter;
               if (scopeParameter != null)
               {
                  mbAddressAtb = scopeParameter.GetAttribute("mbAddress");
               }
            }
            else
            {
               mbAddressAtb = parameter.GetAttribute("mbAddress");
            }

            if (mbAddressAtb != null)
            {
               ushort value = ushort.Parse(mbAddressAtb.AsString());
               // Only addresses already taken from the scope parameters are filled, and address 0
               // is never named, so a slot set to 0 keeps "". A later parameter with the same
               // address overwrites an earlier one.
               if (logicalAddressAndParamDic.ContainsKey(value) && value != 0)
               {
                  if (parameter.Id.Contains(sepStr))
                  {
                     logicalAddressAndParamDic[value] = parameter.Id.Substring(0,(parameter.Id.LastIndexOf(sepStr)));
                  }
                  else
                  {
                     logicalAddressAndParamDic[value] = parameter.Id;
                  }
               }
            }
         }


         // get environment parameter model
         IModel environmentModel = envPm.GetModel("ExtraDataPM");

         IConfiguration scopemConfiguration = environmentModel.GetConfiguration("FastScope");
         IConfiguration channelConfiguration = scopemConfiguration.GetSubConfiguration("FastChannels");
         IList<IParameter> ParametersList = channelConfiguration.GetParameters();


         IList<IParameter> fastChannelParametersList = fastChannelsGroup.GetParameters();
         IList<IParameter> capturedDataParametersList = fastCapturedDatasGroup.GetParameters();
         IList<IParameter> triggerParameterList = fastTriggersGroup.GetParameters();


         /***************************************************
          * RATE
          * ************************************************
          */
         IParameter ratePrm = scopemConfiguration.GetParameter("Sampling");
         IAttribute rateATB= ratePrm.GetAttribute("SelectedRate");

         // The FTBA raw value is looked up in the rate table; for example, FTBA 3 with
         // samplingRateValues[3] = 0.5 writes 0.5. A missing key leaves SelectedRate unchanged.
         IAttribute scopeValueATB = ftbaParameter.GetAttribute(VALUE);
         if (scopeValueATB != null)
         {
            short scopeValue = short.Parse(scopeValueATB.AsObject().ToString());
            if (samplingRateValues.ContainsKey(scopeValue))
            {
               double rateValue = samplingRateValues[scopeValue];
               rateATB.ChangeFrom(this, rateValue);
            }
         }


         /***************************************************
         * CHANNELS
         * ************************************************
         */
         string scopeParamKey;
         ushort modAdd;
         string paramName;

         // Channel n uses key "FCnL" and the (n-1)th FastChannels parameter, so ParametersList
         // must hold at least four entries. Every address in scopeParamAndLoicalAddressDic is also
         // a key of logicalAddressAndParamDic, so the two indexers below cannot miss.
         for (int channel = 1; channel < 5; channel++)
         {
            IAttribute pathATB = ParametersList[channel - 1].GetAttribute("ParameterPath");
            IAttribute devNameATB = ParametersList[channel - 1].GetAttribute("ParameterDeviceName");
            const string dev = "DEV#Drive";
            string path = scopeParameterPath;

            scopeParamKey = "FC" + channel + "L";
            modAdd = scopeParamAndLoicalAddressDic[scopeParamKey];
            paramName = logicalAddressAndParamDic[modAdd];

            if (paramName == string.Empty)
            {
               devNameATB.ChangeFrom(this, "");
               pathATB.ChangeFrom(this, "");
            }
            else
            {
               bool contains = false;
               foreach (IParameter param in fastChannelParametersList)
               {
                  if (param.Id == paramName)
                  {
                     contains = true;
                     break;
                  }
                  else if (param.Id.Contains(":"))
                  {
                     int index = param.Id.LastIndexOf(':');
                     string strParam = param.Id.Substring(0, index);
                     if (strParam == paramName)
                     {
                        paramName = strParam + ":0" + (channel - 1);
                        contains = true;
                        break;
                     }
                  }
               }

               // A name that is not in the supported channel group clears the channel, the same as
               // an empty name.
               if (contains)
               {
                 string fullPath = path + paramName;
                 devNameATB.ChangeFrom(this, dev);
                 pathATB.ChangeFrom(this, fullPath);
               }
               else
               {
                  devNameATB.ChangeFrom(this, "");
                  pathATB.ChangeFrom(this, "");
               }
            }
         }

         /***************************************************
         * COMMAND
         * ************************************************
         */
         IAttribute foptAtb = foptParameter.GetAttribute(VALUE);
         // -1 matches no EnumFOPT case, so a missing FOPT keeps the default GrowingEdge condition.
         short foptValue = -1;
         if (foptAtb != null)
         {
             foptValue = short.Parse(foptAtb.AsObject().ToString());
         }
         else
         {
             foptValue = -1;
         }

         TriggerConditionsTypes conditionType = TriggerConditionsTypes.GrowingEdge;
         TriggerMode mode = TriggerMode.Single;
         SelectedDisplayType selectedDisplay = SelectedDisplayType.Standard;
         short fvl1Value           = 0;
         short fvl2Value           = 0;
         short fms1Value           = 0;
         short fms2Value           = 0;
         int   ftdy                = 0;
         double delay              = 0;

         IConfiguration triggersConfiguration = environmentModel.GetConfiguration("FastTriggers");
         IAttribute fvl1Atb = fvl1Parameter.GetAttribute(VALUE);
         IAttribute fvl2Atb = fvl2Parameter.GetAttribute(VALUE);
         IAttribute fms1Atb = fms1Parameter.GetAttribute(VALUE);
         IAttribute fms2Atb = fms2Parameter.GetAttribute(VALUE);
         IAttribute ftdyAtb = ftdyParameter.GetAttribute(VALUE);

         if (fvl1Atb != null)
         {
            // Convert.ToInt32 then a short cast: with overflow checking off, only the low 16 bits
            // are kept, so 65535 becomes -1.
            fvl1Value = (short)Convert.ToInt32(fvl1Atb.AsObject(), CultureInfo.InvariantCulture);
         }
         if (fvl2Atb != null)
         {
            fvl2Value = (short)Convert.ToInt32(fvl2Atb.AsObject(), CultureInfo.InvariantCulture);
         }
         if (fms1Atb != null)
         {
            fms1Value = (short)Convert.ToInt32(fms1Atb.AsObject(), CultureInfo.InvariantCulture);
         }
         if (fms2Atb != null)
         {
            fms2Value = (short)Convert.ToInt32(fms2Atb.AsObject(), CultureInfo.InvariantCulture);
         }

         //foptValue
         switch (foptValue)
         {
            case (short)EnumFOPT.PSL:
               conditionType = TriggerConditionsTypes.GrowingEdge;
               break;
            case (short)EnumFOPT.NSL:
               conditionType = TriggerConditionsTypes.FallingEdge;
               break;
            case (short)EnumFOPT.PNSL:
               conditionType = TriggerConditionsTypes.FallingGrowingEdge;
               break;
            case (short)EnumFOPT.INW:
               conditionType = TriggerConditionsTypes.WindowsIn;
               selectedDisplay = SelectedDisplayType.Expert;
               break;
            case (short)EnumFOPT.OUTW:
               conditionType = TriggerConditionsTypes.WindowsOut;
               selectedDisplay = SelectedDisplayType.Expert;
               break;
            case (short)EnumFOPT.BIT:
               conditionType = TriggerConditionsTypes.BinaryAnd;
               selectedDisplay = SelectedDisplayType.Expert;
               break;
         }

         //Binary And
         if (conditionType == TriggerConditionsTypes.BinaryAnd)
         {
            if ((fvl2Value == 0) && (fms2Value == 0) && ((fvl1Value != 0) || (fms1Value != 0)))
            {
               conditionType = TriggerConditionsTypes.BinaryAnd;
               selectedDisplay = SelectedDisplayType.Expert;
            }
            //Binary Or
            else if ((fvl1Value == 0) && (fms1Value == 0) && ((fvl2Value != 0) || (fms2Value != 0)))
            {
               conditionType = TriggerConditionsTypes.BinaryOr;
               selectedDisplay = SelectedDisplayType.Expert;
            }
         }

         if (ftdyAtb != null)
         {
            // FTDY is mapped through the delay table. A missing key keeps delay 0, and any
            // non-zero delay forces Expert display even for an edge condition.
            ftdy = int.Parse(ftdyAtb.AsString());
            if (samplingDelayValues.ContainsKey(ftdy))
            {
               delay = samplingDelayValues[ftdy];
            }
            if (delay != 0)
            {
               selectedDisplay = SelectedDisplayType.Expert;
            }
         }



         //Fcmd
         IParameter triggerCondition = null;
         IAttribute selectedFilterAtb = null;
         IAttribute type = null;
         IAttribute value1 = null;
         IAttribute value2 = null;

         IAttribute selectedDisplayAtb = triggersConfiguration.GetAttribute("SelectedDisplay");
         if (fcmdParameter != null)
         {
            IAttribute fcmd = fcmdParameter.GetAttribute(VALUE);
            int deviceTriggerMode = short.Parse(fcmd.AsObject().ToString());
            // STOP, SGL and unknown values all give Single and only AUTO gives Auto, so StartStop
            // is never chosen here. A null fcmdParameter keeps Single.
            switch (deviceTriggerMode)
            {
               case((int)DeviceTriggerMode.STOP):
                  mode = TriggerMode.Single;
                  break;

               case((int)DeviceTriggerMode.SGL):
                  mode = TriggerMode.Single;
                  break;

               case((int)DeviceTriggerMode.AUTO):
                  mode=TriggerMode.Auto;
                  break;

               default:
                  mode=TriggerMode.Single;
                  break;
            }
         }


         //we have reached Standard or Expert
         if (selectedDisplay == SelectedDisplayType.Standard)
         {
            IConfiguration sTriggerconf = null;
            IConfiguration oneTriggerconf = null;
            IAttribute modeAtb = null;

            selectedDisplayAtb.ChangeFrom(this, SelectedDisplayType.Standard);
            sTriggerconf = environmentModel.GetConfiguration("FastStandardTriggers");
            oneTriggerconf = sTriggerconf.GetSubConfiguration("FastStandardTrigger1");
            modeAtb = sTriggerconf.GetAttribute("SelectedMode");
            modeAtb.ChangeFrom(this, mode.ToString());
            IAttribute delayAtb = oneTriggerconf.GetAttribute("SelectedDelay");
            delayAtb.ChangeFrom(this, delay);

            triggerCondition = oneTriggerconf.GetParameter("Condition1");
            selectedFilterAtb = oneTriggerconf.GetAttribute("SelectedFilter");


         }
         else if (selectedDisplay == SelectedDisplayType.Expert)
         {
            selectedDisplayAtb.ChangeFrom(this, SelectedDisplayType.Expert);
            IConfiguration expertTriggersConf = environmentModel.GetConfiguration("FastExpertTriggers");
            IConfiguration expertTrigger1Conf = expertTriggersConf.GetSubConfiguration("FastExpertTrigger1");
            IAttribute modeAtb = expertTriggersConf.GetAttribute("SelectedMode");
            modeAtb.ChangeFrom(this, mode.ToString());
            IAttribute delayAtb = expertTrigger1Conf.GetAttribute("SelectedDelay");
            delayAtb.ChangeFrom(this, delay);
            triggerCondition = expertTrigger1Conf.GetParameter("Condition1");
            selectedFilterAtb = expertTrigger1Conf.GetAttribute("SelectedFilter");
         }

         IAttribute cmName = triggerCondition.GetAttribute("ParameterDeviceName");
         IAttribute cmPath = triggerCondition.GetAttribute("ParameterPath");
         IAttribute cmSelected = triggerCondition.GetAttribute("Selected");
         type = triggerCondition.GetAttribute("Type");
         IAttribute cmTriggered = triggerCondition.GetAttribute("Triggered");
         value1 = triggerCondition.GetAttribute("Value1");
         value2 = triggerCondition.GetAttribute("Value2");

         
         // The trigger source comes from FCTL and must match a supported trigger id exactly;
         // unlike channels, no ':' suffix matching is done.
         scopeParamKey = "FCTL";
         modAdd = scopeParamAndLoicalAddressDic[scopeParamKey];
         paramName = logicalAddressAndParamDic[modAdd];

         //We cannot create a format path if the value is "null"
         if (paramName == string.Empty)
         {
            cmName.ChangeFrom(this, "");
            cmPath.ChangeFrom(this, "");
         }
         else
         {
            bool contains=false;
            foreach (IParameter param in  triggerParameterList)
            {
               if(param.Id == paramName)
               {
                  contains = true;
                  break;
               }
            }

            if (contains)
            {
               const string dev = "DEV#Drive";
               string path = scopeParameterPath;
               string fullPath = path + paramName;
               cmName.ChangeFrom(this, dev); 
               cmPath.ChangeFrom(this, fullPath);
            }
            else
            {
               cmName.ChangeFrom(this, "");
               cmPath.ChangeFrom(this, "");
            }
         }

         // The condition is always marked selected and not triggered, whatever source was found.
         cmSelected.ChangeFrom(this, true);
         cmTriggered.ChangeFrom(this, false);
         type.ChangeFrom(this, conditionType);



         /***************************************************
          * FILTER
          * ************************************************
          */
         IAttribute filter = ftflParameter.GetAttribute(VALUE);
         if (filter != null)
         {
            short FTFL = short.Parse(filter.AsString());

            double filterValue = 0;
            if (samplingFilterValues.ContainsKey(FTFL))
            {
               filterValue= samplingFilterValues[FTFL];
            }

            if (selectedFilterAtb != null)
            {
               selectedFilterAtb.ChangeFrom(this, filterValue);
            }
         }




         /*********************************************
          * Trigger Level & Threshold
          * **********************************
          */
         double cmLevel1Value = 0;
         double cmLevel2Value = 0;
         string cmunLabel = string.Empty;

         // The levels are the raw FVL1 and FVL2 values with no decimal scaling. They stay 0 when
         // the trigger name is not a RAM parameter.
         IParameter cmTrigger = ramConfiguration.GetParameter(paramName);
         if (cmTrigger != null)
         {
            GetParameterNumberOfDecimal(cmTrigger);
            cmLevel1Value = fvl1Value;
            cmLevel2Value = fvl2Value;
            IExtendedAttribute unitLabelAtb = cmTrigger.GetAttribute("UnitLabel");
            if (unitLabelAtb != null)
            {
               cmunLabel = ((IAttribute)unitLabelAtb).AsDisplayedValue();
            }
         }

         string value1Str = "";
         string value2Str = "";

         //value1Str
         if (conditionType == TriggerConditionsTypes.WindowsIn || conditionType == TriggerConditionsTypes.WindowsOut)
         {
            value1Str = cmLevel1Value.ToString();
            value2Str = cmLevel2Value.ToString();
            value1.ChangeFrom(this, value1Str);
            value2.ChangeFrom(this, value2Str);
         }
         else if (conditionType == TriggerConditionsTypes.BinaryAnd)
         {
            value1Str = fvl1Value.ToString();
            value2Str = fms1Value.ToString();
            value1.ChangeFrom(this, value1Str);
            value2.ChangeFrom(this, value2Str);
         }
         else if (conditionType == TriggerConditionsTypes.BinaryOr)
         {
            value1Str = fvl2Value.ToString();
            value2Str = fms2Value.ToString();
            value1.ChangeFrom(this, value1Str);
            value2.ChangeFrom(this, value2Str);
         }
         else
         {
            value1Str = cmLevel1Value.ToString();
            value1.ChangeFrom(this, value1Str);
         }

         List<string> deviceNames = new List<string>();
         List<string> values4GUI = new List<string>();
         List<string> nameList = new List<string>();
         string scopeParameterPathForCC = string.Empty;

         // FV1L to FV3L are resolved like the channels but matched exactly against the
         // captured-data group. A matched name always adds its path, while a value is added only
         // when the RAM parameter also exists, so nameList can be longer than values4GUI.
         for (int i = 1; i < 4; i++)
         {
            string scopeParamKeyForCC = "FV" + i + "L";
            ushort modAddForCC = scopeParamAndLoicalAddressDic[scopeParamKeyForCC];
            string paramNameForCC = logicalAddressAndParamDic[modAddForCC];

            bool contains = false;
            foreach (IParameter param in capturedDataParametersList)
            {
               if (param.Id == paramNameForCC)
               {
                  contains = true;
                  break;
               }
            }

            if (contains)
            {
               scopeParameterPathForCC = scopeParameterPath + paramNameForCC;
               nameList.Add(scopeParameterPathForCC);
            }

            if (contains)
            {
               IParameter param = ramConfiguration.GetParameter(paramNameForCC);
               if (param != null)
               {
                  uint nbOfDecimal = GetParameterNumberOfDecimal(param);
                  int rawValue = 0;
                  double displayedValue = 0;
                  IExtendedAttribute valueAtb = param.GetAttribute(VALUE);
                  // A missing value or a failed parse shows 0. For example, raw 1234 with 1
                  // decimal and unit "Hz" shows "123.4 Hz".
                  if (valueAtb != null && (int.TryParse(((IAttribute)valueAtb).AsObject().ToString(), out rawValue)))
                  {
                     displayedValue = TransformRawValueToDisplayedValue(param, nbOfDecimal, rawValue);
                  }

                  IExtendedAttribute unitLabelAtb = param.GetAttribute("UnitLabel");
                  string unLabel = string.Empty;
                  if (unitLabelAtb != null)
                  {
                     unLabel = ((IAttribute)unitLabelAtb).AsDisplayedValue();
                  }
                  values4GUI.Add(displayedValue + " " + unLabel);
               }
            }
         }
         
         // There is one device name per displayed value, so deviceNames always has the same length
         // as values4GUI.
         for (int i = 0; i < values4GUI.Count; i++)
         {
            deviceNames.Add("DEV#Drive");
         }
         
         // Capture data is always enabled, and its three lists are replaced wholesale, not merged.
         if (scopemConfiguration != null)
         {
            IParameter captureData = scopemConfiguration.GetParameter("CaptureData");
            if(captureData != null)
            {
               IAttribute enable = captureData.GetAttribute("CaptureDataEnable");
               enable.ChangeFrom(this, true);
               ListOfStringsAttribute deviceNames4GUI = captureData.GetAttribute("ParameterDeviceNamesList") as ListOfStringsAttribute;

               deviceNames4GUI.ChangeFrom(this, deviceNames);
               ListOfStringsAttribute params4GUI = captureData.GetAttribute("ParametersList") as ListOfStringsAttribute;
               params4GUI.ChangeFrom(this, nameList);

               ListOfStringsAttribute values4GUIAtt = captureData.GetAttribute("ParametersValues") as ListOfStringsAttribute;
               values4GUIAtt.ChangeFrom(this, values4GUI);
            }
        
         }

         
         // Only the first scope GUI brick is reloaded, and at least one must exist or the index
         // throws.
         IList<ScopeGUI.ScopeGUIBrick> scopebricks = kernel.ElementsProvider.GetElements<ScopeGUI.ScopeGUIBrick>();
         scopebricks[0].ReloadScopeHmi();
      }

      /// <summary>
      /// For 16-bit value attributes, the raw value is reinterpreted as signed before scaling by
      /// 10^nbOfDecimal. For example, 65535 with 2 decimals becomes -1 / 100 = -0.01, while a
      /// 32-bit attribute keeps 65535 and gives 655.35.
      /// </summary>
      private double TransformRawValueToDisplayedValue(IParameter param, uint nbOfDecimal, int rawValue)
      {
         int value = 0;
         IExtendedAttribute valueAtb = param.GetAttribute(VALUE);
         
         if ((valueAtb is Int16EnumAttribute) || (valueAtb is Int16MixedAttribute) || (valueAtb is Int16Attribute))
         {
            value = (short)rawValue;
         }
         else
         {
            value = rawValue;
         }

         double result = Convert.ToDouble(value);

         if (nbOfDecimal > 0)
         {
            result /= Math.Pow(10, nbOfDecimal);
         }

         return result;
      }

      /// <summary>
      /// The UnitLabel text is used as a parameter id in the UNITS configuration, and its DecimalNb
      /// is returned. For example, a label whose unit parameter has DecimalNb 1 returns 1. Any
      /// missing or empty link returns 0.
      /// </summary>
      private uint GetParameterNumberOfDecimal(IParameter prm)
      {
         uint result = 0;
         StringAttribute unitLabelAtb = prm.GetAttribute("UnitLabel") as StringAttribute;
         if (unitLabelAtb != null)
         {
            string label = unitLabelAtb.AsString();
            if (!label.Equals(string.Empty))
            {
               if (unitConfiguration != null)
               {
                  IParameter unitParameter = unitConfiguration.GetParameter(label);
                  if (unitParameter != null)
                  {
                     UInt16Attribute nbDecAttribute = unitParameter.GetAttribute("DecimalNb") as UInt16Attribute;
                     if (nbDecAttribute != null)
                     {
                        result = nbDecAttribute.Value;
                     }
                  }
               }
            }
         }
         return result;
      }

      /// <summary>
      /// Reads the thirteen scope address parameters (FC1L to FC4L, SC1L to SC4L, FCTL, SCTL, FV1L
      /// to FV3L) into fresh maps. Each key records its address, and each distinct address gets one
      /// empty name. For example, FC1L and FV1L both at 5 share one entry and so resolve to the
      /// same name. A value that is not numeric or outside the ushort range throws.
      /// </summary>
      private void UpdateLogicalAddressOfScopeParameters()
      {
         logicalAddressAndParamDic = new Dictionary<ushort, string>();
         scopeParamAndLoicalAddressDic = new Dictionary<string, ushort>();
         modbusAddress = ushort.Parse(fc1lParameter.GetAttribute(VALUE).AsString());
         // The first add needs no ContainsKey check because the map has just been created.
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
      /// Acts only when the drive's active configuration differs from the one saved in
      /// AfterConnect; otherwise it returns true without touching the device. In that case it
      /// blocks configuration updates until BeforeDisconnect lifts the block, then writes
      /// _ChmYesValue to CHM under EEPROM access with one retry. It returns false on communication
      /// failure or when the parameters manager is null.
      /// </summary>
      protected override bool BeforeConfigurationTransfer()
      {
         bool result = true;

         ConfigurationId remoteConf = GetRemoteActiveConf();
         if (!(HasCommunicationFailure))
         {
            if (remoteConf != activeRemoteConfigurationBackup)
            {
               if (Ps2ParametersManager != null)
               {
                  Ps2ParametersManager.DisableConfigurationUpdate(true);

                  ConnectionManagerTool.SetLockStates(LockStates.Locked_DisableConsistency);
                  result = ConnectionManagerTool.Connect();                  
                  if (result)
                  {
                     bool eepromAccessRequested = false;
                     try
                     {
                        eepromAccessRequested = DriveStatesTools._GetEepromAccess(kernel, _EepromAccessWaitTime);
                        if (eepromAccessRequested)
                        {
                           IParameter param = Ps2ParametersManager.GetElement(_ChmParametersManagerPath) as IParameter;
                           result = ServiceTools.WriteFunction(param, _ChmYesValue);
                           if (!result)
                           {
                              Thread.Sleep(_ChmWritingWaitTime);
                              result = ServiceTools.WriteFunction(param, _ChmYesValue);//try again
                           }
                        }
                        else
                        {
                           if (TransfertDebugLogger.IsWarnEnabled)
                           {
                              TransfertDebugLogger.WarnFormat(CultureInfo.InvariantCulture, _WarningMsgCanNotGetEepromAccess, GetType().FullName, _FunctionNameBeforeConfigurationTransfer);
                           }

                           result = false;
                        }
                     }
                     finally
                     {
                        if (eepromAccessRequested)
                        {
                           DriveStatesTools._ReleaseEepromAccess(kernel);
                        }

                        bool disconnected = ConnectionManagerTool.Disconnect();
                        // As in BeforeDisconnect, a failed disconnect can only turn success into
                        // failure.
                        result = (result == false) ? false : disconnected;
                     }
                  }
               }
               else
               {
                  result = false;
               }

            }
            
         }
         else
         {
            result = false;
         }
         
         return result;
      }

      #region Private And Protected Methods

      #region TransferService overriding

      #region Specials functions

      /// <summary>
      /// Uploads one file through the service tools. A failed upload or a detected communication
      /// loss sets isCommLost, which makes BeforeDisconnect show the transfer-interruption screen.
      /// </summary>
      protected override bool TransferUmasFile(UmasFileDescriptor umasFileDescriptor)
      {
         bool result = false;
         result = ServiceTools.UploadUmasFile(umasFileDescriptor);
         if (!result  || ServiceTools.CheckCommunicationLoss())
         {
            kernel.ElementsProvider.GetElement<FunctionsManagerBrick>(string.Format(FUNCTION_MANAGER_BRICK_PATH, kernel.DomainId));
            isCommLost = true;
            result = false;
            
         }
         return result;
      }
      #endregion 

      protected override bool TransferParameter(IParameter parameter)
      {
         bool result = ServiceTools.UploadParameter(parameter);
         return result;
      }

      #endregion


      /// <summary>
      /// Returns false when the drive connection data is missing or is not a Modbus connection
      /// tool.
      /// </summary>
      protected override bool CheckConnectionClosed()
      {
         bool checkConnectionClosed = false;
         ConnectionToolsModbus connectionToolModbus = ServiceTools._GetDtmData(kernel, ServiceToolsModbus._DriveConnectionToolsId) as ConnectionToolsModbus;
         if (connectionToolModbus != null)
         {
            checkConnectionClosed = connectionToolModbus.CheckConnectionClosed();
         }
         return checkConnectionClosed;
      }
      #endregion

      #endregion

      #region Constants declaration

      /// <summary>
      /// Attribute name holding a parameter's value; nearly every read and write in this service
      /// goes through it.
      /// </summary>
      private const string VALUE = "Value";

      #endregion

      private const string _TransferInterruptionDangerScreenGuiId = "TransferInterruptionDangerScreen";
      /// <summary>
      /// Both path formats take kernel.DomainId as their only argument.
      /// </summary>
      private const string FUNCTION_MANAGER_BRICK_PATH = "{0}#FunctionModule#FunctionModule.DD.UserFunctions";

      #region Protected Constants declaration

      protected const string _SynchronizedAttributeParametersManagerPath = "MDL#Environment|CFG#States|CFG#ApplicativeStates|PRM#Synchronized|ATB#value";
      protected const string _SynchronizedAttributeEnumYesId = "YES";
      #endregion

      #region Private Constants declaration

      private const string _PMID_SYSTEMDEVICEMODULE_EXTRADATAPM = "{0}#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
      private const string _RefreshStatePath = "{0}#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel|MDL#Environment|CFG#States|CFG#ApplicativeStates|PRM#RefreshFunctionStatus|ATB#value";
      private const string _ServiceId = "UploadDevice";
      private const string _UploadGroupId = "ModbusSL_UploadDevice";
      public const string _ConfigurationParametersOwnerModelId = "DeviceParameters";
      public const string _ConfigurationParametersOwnerConfigurationId = "RAM";
      public const string _Cnf1ParameterId = "CNF1";
      private const string _scopeParameterPath = "MDL#DeviceParameters|CFG#RAM|PRM#";
      private const string _scopeGroupPath = "MDL#DeviceParameters|GRP#";
      private const string _deviceModelConfPath = "MDL#DeviceParameters|CFG#";
      private const string _ChmParameterId = "CHM";
      /// <summary>
      /// Full path of CHM, built from the same RAM path and id as the constants beside it.
      /// </summary>
      private const string _ChmParametersManagerPath = "MDL#DeviceParameters|CFG#RAM|PRM#CHM";
      private const ushort _ChmYesValue = 1;
      /// <summary>
      /// Milliseconds passed to Thread.Sleep before the single CHM write retry.
      /// </summary>
      private const int _ChmWritingWaitTime = 1000;
      private const int _EepromAccessWaitTime = 2500;
      private const int _ConsistencyWaitTime = 2000;

      /// <summary>
      /// Passed to the protection-unlock service, numbered from Upload = 1.
      /// </summary>
      private enum CurrentAction
      {
         Upload = 1,
         Download,
         Connect,
         ThirdPartyFDT,
         UnKnown
      }


      #endregion

      /// <summary>
      /// Compared with EndsWith against the current use-case attribute to tell connect and
      /// create-online runs from uploads.
      /// </summary>
      private const string CONNECT_ACTION = "ConnectToDevice";
      private const string CREATE_ONLINE_ACTION = "CreateProjectOnlineAction";

      #region Private Members declaration

      /// <summary>
      /// Set in AfterConnect; it is the reference in BeforeConfigurationTransfer and the target
      /// configuration in BeforeDisconnect.
      /// </summary>
      private ConfigurationId activeRemoteConfigurationBackup;
      /// <summary>
      /// CHM value read in AfterConnect and written back in BeforeDisconnect when the drive's value
      /// differs.
      /// </summary>
      private ushort chmValueBackup;
      private readonly ConnectionManagerTool connectionManagerTool;
      private readonly GlobalServiceToolsAccessor globalServiceToolsAccessor;
      private bool isMultiConfiguration = false;
      /// <summary>
      /// Set only by TransferUmasFile; read in BeforeDisconnect.
      /// </summary>
      private bool isCommLost = false;
      private ParametersManager.Architecture.ParametersManagerBrick envPm=null;
      /// <summary>
      /// Environment attribute holding the current use case; read by _ProtectionUnlock and
      /// BeforeDisconnect.
      /// </summary>
      private string currentUCPath = "MDL#Environment|CFG#States|CFG#ApplicativeStates|ATB#CurrentUC";

      #endregion
   }
}
