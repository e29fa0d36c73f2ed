/*
 * Reads the drive's current configuration over Modbus into the parameters manager in basic mode,
 * by overriding the transfer hooks of TransferServiceInBasicMode. AfterConnect records the drive's
 * active configuration as hosted and disables parameter consistency. PreUploadParameters reads a
 * fixed set of parameters one at a time. TransferListOfParameters reads runs of consecutive Modbus
 * registers in single requests. FinalizeUmasFiles stores uploaded UMAS file contents in the
 * DeviceParameters model. BeforeDisconnect re-enables consistency, stamps the time and copies the
 * drive name into the environment model. A configuration change flagged during refresh makes the
 * UMAS file steps return false.
 */
namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.src.RefreshConfiguration
{
    using System;
    using System.Collections.Generic;
    using System.Collections;

    using System.Globalization;

    using ArchitectureLayer.Architecture;
    using ArchitectureLayer.Architecture.Attributes;
    using ArchitectureLayer.Services;



    using DD.SysDev.Architecture;

    using Ps2ParametersManager;
    using ParametersManager.Valorizations.Attributes;
    using ParametersManager.Valorizations.Parameters;
    using ParametersManager.Valorizations.Model;
    using ParametersManager.Architecture;


    using ATV71Dtm.Drive.DeviceServices.Common.Connect;
    using ATV71Dtm.Drive.DeviceServices.Common.src.Communication;
    using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools;
    using ATV71Dtm.Drive.DeviceServices.Common.Tools;
    using static ATV71Dtm.Drive.DeviceServices.Common.Tools.ServiceTools;
    using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;


    [DefaultService(true)]
    public class RefreshDriveConfigurationModbusServiceInBasicMode : TransferServiceInBasicMode
    {
        #region Constants

        private const string _FunctionNameBeforeDisconnect = "BeforeDisconnect";

        private const string _WarningMsgCanNotEnableParametersManagerConsistency = "{0}-{1} : can not enable parameters manager consistency.";

        private const string _ServiceId = "RefreshConfigurationDeviceBasicMode";
        private const string _RefreshGroupId = "ModbusSL_RefreshDevice";

        #endregion

        
        
        #region Attributes

        private SynchronizedModeTools synchronizedModeTools;
        private readonly ConnectionManagerTool connectionManagerTool;
        private ParametersManagerBrick envPm;
        #endregion

        #region Constructor and initialization

        public RefreshDriveConfigurationModbusServiceInBasicMode(IDeviceBrick serviceOwner)
            : base(_ServiceId, serviceOwner)
        {
            // SynchronizedModeTools is built before ServiceTools because ServiceTools takes its
            // external context, and ConnectionManagerTool needs the finished ServiceTools, so
            // these steps must keep this order.
            this.kernel = serviceOwner.Kernel;
            this.TransferGroupId = _RefreshGroupId;
            this.OBTransferGroupId = "REFRESH_OBPARAMS";
            this.SynchronizedModeTools = new SynchronizedModeTools(this.kernel);
            this.ServiceTools = new ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools.ServiceToolsModbusATV71(
                _ServiceId,
                serviceOwner,
                this.SynchronizedModeTools.ServiceToolsExternalContext);

            this.connectionManagerTool = new ConnectionManagerTool(this.ServiceTools, LockStates.Undetermined);
            this.UseFdtProgressIndicator = false;
        }

        protected SynchronizedModeTools SynchronizedModeTools
        {
            get { return this.synchronizedModeTools; }
            set { this.synchronizedModeTools = value; }
        }

        protected ConnectionManagerTool ConnectionManagerTool
        {
            get { return this.connectionManagerTool; }
        }

        #endregion

        #region Protected services

        protected override bool FinalizeUmasFiles(Ps2ParametersManagerBrick.eConfId Conf)
        {
            bool result = true;
            // A configuration change flagged before or during the file loop returns false; files
            // already written stay in the model.
            if (!this.Ps2ParametersManager.ConfChangeDuringRefresh)
            {
                foreach (UmasFileDescriptor umasFileDescriptor in this.UmasFileDescriptors)
                {
                    // Descriptors without content are skipped and do not affect the result.
                    if (umasFileDescriptor.Content != null)
                    {
                        IModel modelDeviceParameters = this.Device.ParametersManager.GetModel("DeviceParameters");
                        string umasFileName = umasFileDescriptor.FileName;
                        if (!this.Ps2ParametersManager.ConfChangeDuringRefresh)
                        {
                            // Files with this name are left out of the model.
                            if (umasFileName != "21.0.0.0")
                            {
                                // After the first failed write, && skips every later write, but
                                // the loop still checks for configuration changes. Example: with
                                // three files whose second write fails, the third is not written
                                // and false is returned.
                                result = result && modelDeviceParameters.SetFileContent(umasFileName, "V1", umasFileDescriptor.Content);

                            }
                        }
                        // le changmeent de configuraionpendant le refresh des files il faut s'arreter
                        else
                        {
                            return false;
                        }
                    }
                }
                return result;
            }
            else
                return false;

        }
        protected override bool AfterConnect()
        {
            bool result = false;

            //Recuperation de la configuration hosted par le drive
            ConfigurationTools.ConfigurationId activeConfigurationId = ConfigurationTools._GetDriveActiveConfiguration(this.ServiceTools, this.Ps2ParametersManager);
            // An undefined drive configuration leaves the hosted configuration unchanged, but
            // consistency is still disabled below.
            if (activeConfigurationId != ConfigurationTools.ConfigurationId.undefined)
            {
                this.ServiceTools.SetHostedConfiguration(activeConfigurationId);
            }

            if (this.Ps2ParametersManager != null)
            {
                result = this.Ps2ParametersManager.DisableConsistency();
                // The result is false if the Ps2 parameters manager is missing, if consistency
                // cannot be disabled, or if communication has failed.
                result = result && !this.HasCommunicationFailure;
            }

            return result;
        }
        protected override bool PreUploadParameters()
        {
            // These eight RAM parameters are read one request at a time, not in register blocks.
            List<string> paramsToReceive = new List<string>();
            paramsToReceive.Add("RSM");
            paramsToReceive.Add("NSL");
            paramsToReceive.Add("LFM");
            paramsToReceive.Add("TRM");
            paramsToReceive.Add("IDM");
            paramsToReceive.Add("TUS");
            paramsToReceive.Add("ERCO");
            paramsToReceive.Add("RSMS");
            

            string basicPath = "MDL#DeviceParameters|CFG#RAM|PRM#";
            object value = null;

            foreach (string param in paramsToReceive)
            {
                IParameter p = this.Ps2ParametersManager.GetElement(basicPath + param) as IParameter;


                // A null read leaves the stored Value unchanged. The method returns true whatever
                // the reads give.
                value = this.ServiceTools.ReadFunction(p);
                // dirty should not change programing
                // work to get last value stored
                if (value != null)
                {
                    p.GetAttribute("Value").ChangeFrom(this, value);
                }


            }
            return true;
        }


        protected override bool BeforeDisconnect()
        {
            bool result = false;
            // This whole step is skipped after a communication failure, which also makes the
            // result false.
            if (!this.HasCommunicationFailure && this.Ps2ParametersManager != null)
            {
                bool consistencyEnabled = this.Ps2ParametersManager.EnableConsistency();
                if (!consistencyEnabled && this.TransfertDebugLogger.IsWarnEnabled)
                {
                    string msg = string.Format(CultureInfo.InvariantCulture, _WarningMsgCanNotEnableParametersManagerConsistency, this.GetType().FullName, _FunctionNameBeforeDisconnect);
                    this.TransfertDebugLogger.Warn(msg);
                }
                // The name update and parameter refresh run even when consistency could not be
                // enabled; only the returned result reflects that.
                this.UpdateDeviceNameAttribute();
                this.Ps2ParametersManager.UpdateParameters();
                result = consistencyEnabled;
            }
            return result;
        }



        private void UpdateDeviceNameAttribute()
        {
            // The environment model is looked up again on every call and kept in envPm.
            string envPmId = this.kernel.DomainId + "#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
            this.envPm = this.kernel.ElementsProvider.GetElement<ParametersManagerBrick>(envPmId);

            if (this.envPm != null)
            {
                //Recuperation du nom de l'équipement depuis le drive.
                string deviceNameAtId = "MDL#Environment|CFG#ProjectInformation|ATB#DeviceName";
                string customLabelAtId = "MDL#DeviceParameters|CFG#UmasDisplay.Conf0|ATB#CustomLabel.DriveName";

                string timeStampAtId = "MDL#Environment|CFG#Consistency|PRM#TimeStamp|ATB#TimeStampValue";

                IAttribute atDeviceName = this.envPm.GetElement(deviceNameAtId) as IAttribute;
                IAttribute atTimeStamp = this.envPm.GetElement(timeStampAtId) as IAttribute;

                if (atTimeStamp != null)
                {
                    // Uses local time in 24-hour form, for example 14:05:09. It is set even when
                    // the name attributes below are missing.
                    atTimeStamp.ChangeFrom(this, System.DateTime.Now.ToString("HH:mm:ss"));
                }

                //Recuperation du nom de l'équipement depuis l'équipement CFG#confX.
                IAttribute atCustomLabel = this.Ps2ParametersManager.GetElement(customLabelAtId) as IAttribute;


                if (atDeviceName != null && atCustomLabel != null)
                {
                    // Copies the Conf0 display label for the drive name into the project's device
                    // name; both attributes must exist.
                    atDeviceName.ChangeFromString(this, atCustomLabel.AsString());
                }
            }
        }

        #endregion
        #region Template methods implementation

        protected override ConfigurationTools.ConfigurationMode GetConfMode()
        {
            return ConfigurationTools.ConfigurationMode.Curent;
        }

        protected override IList<Ps2ParametersManagerBrick.eConfId> GetConfigurationsToTransfer()
        {
            List<Ps2ParametersManagerBrick.eConfId> result = new List<Ps2ParametersManagerBrick.eConfId>();

            // Returns at most one configuration, the drive's active one converted to the manager's
            // id. An undefined active configuration yields an empty list.
            ConfigurationTools.ConfigurationId remoteActiveConf = this.GetRemoteActiveConf();
            if (remoteActiveConf != ConfigurationTools.ConfigurationId.undefined)
            {
                Ps2ParametersManagerBrick.eConfId confId = ConfigurationTools._ConvertDriveToPmConfiguration(remoteActiveConf);
                result.Add(confId);
            }
            return result;

        }

        /// <summary>
        /// Every block is read even after a failure; the result is false if any block failed, and
        /// no blocks returns false.
        /// </summary>
        protected override bool TransferListOfParameters(List<List<IParameter>> blocks)
        {
            bool result = blocks.Count > 0;

            foreach (List<IParameter> block in blocks)
            {
                // The upload call sits left of &&, so it runs for every block; with result first,
                // one failure would skip all later blocks. Example: blocks ok, fail, ok are all
                // read, and false is returned.
                result = this.UploadOneBlockOfParameters(block) && result;
            }

            return result;
        }

        private bool UploadOneBlockOfParameters(List<IParameter> block)
        {
            bool result = false;

            try
            {
                // One Modbus read covers the whole block, starting at the first parameter's
                // address. An empty block throws here and gives false.
                ushort currentAddress = _GetMBAddress(block[0]);
                ushort nbOfParamsToLoad = (ushort)block.Count;

                ushort[] receivedValues = this.ServiceTools.ReadMultipleParameters(currentAddress, nbOfParamsToLoad);

                if (receivedValues != null)
                {
                    int currentIndex = 0;

                    foreach (IParameter parameter in block)
                    {
                        IAttribute valueAttribute = parameter.GetAttribute("Value");
                        IAttribute editing = parameter.GetAttribute("editing");

                        ushort receivedValue = receivedValues[currentIndex];

                        // Values are matched to parameters by position, so each parameter must sit
                        // at the next address. Example: with addresses 100, 101, 103, the first
                        // two are updated, then the gap throws; the block returns false and those
                        // two updates are kept.
                        if (_GetMBAddress(parameter) != currentAddress)
                        {
                            throw new Exception("MODBUS addresses are not consecutive");
                        }

                        // Parameters whose editing attribute is true keep their value, so a read
                        // does not overwrite a user edit. A missing editing attribute counts as
                        // not editing.
                        if ((editing == null) || (!editing.AsBoolean()))
                        {
                            valueAttribute.ChangeFrom(this, receivedValue);

                        }
                        
                        currentAddress++;
                        currentIndex++;

                        
                    }
                    result = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a reply with fewer values than the block, is written to
                // the console and becomes false.
                Console.WriteLine(ex.ToString());
            }

            return result;
        }


        protected override bool TransferUmasFile(UmasFileDescriptor umasFileDescriptor)
        {
            // Once a configuration change during refresh is flagged, the upload is not attempted.
            return ((!this.Ps2ParametersManager.ConfChangeDuringRefresh) && this.ServiceTools.UploadUmasFile(umasFileDescriptor));
        }

        protected override bool TransferParameter(IParameter parameter)
        {
            bool result = this.ServiceTools.UploadParameter(parameter);

            return result;
        }


        protected override bool CheckConnectionClosed()
        {
            return true;
        }
        #endregion

        protected override bool LockDevice()
        {
            bool result = this.ServiceTools.LockDevice(LockStates.Undetermined);
            return result;
        }

        /// <summary>
        /// Locking for consistency always reports success and unlocking always reports false;
        /// neither method touches the device.
        /// </summary>
        protected override bool LockDisableConsistency()
        {

            return true;
        }

        protected override bool UnLockDisableConsistency()
        {


            return false;
        }


    }
}
