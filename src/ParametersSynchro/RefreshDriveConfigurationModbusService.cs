#region USINGS

using System;
using System.Collections.Generic;
using System.Globalization;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using ATV71Dtm.Drive.DeviceServices.Common.Communication;
using ATV71Dtm.Drive.DeviceServices.Common.Connect;
using ArchitectureLayer.Architecture.Attributes;
using ArchitectureLayer.Services;
using DD.SysDev.Architecture;
using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools;
using System.Diagnostics.CodeAnalysis;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Parameters;
using Ps2ParametersManager;

#endregion

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.ParametersSynchro
{
    /// <summary>
    /// Service for transfer device parameters using UMAS protocol.
    /// </summary>
    [DefaultService(true)]
    public class RefreshDriveConfigurationModbusService : TransferService
    {
        #region Constants

        /// <summary>
        /// Function name shown in the consistency warning message.
        /// </summary>
        private const string _FunctionNameBeforeDisconnect = "BeforeDisconnect";

        /// <summary>
        /// Format arguments: {0} is the service type's full name, {1} is the function name.
        /// </summary>
        private const string _WarningMsgCanNotEnableParametersManagerConsistency = "{0}-{1} : can not enable parameters manager consistency.";

        private const string _ServiceId = "RefreshConfigurationDevice";

        /// <summary>
        /// UI group Id containing parameters interlocked by the device firmware 
        /// </summary>
        private const string _RefreshGroupId = "ModbusSL_RefreshDevice";
        #endregion

        #region Fields

        private SynchronizedModeTools synchronizedModeTools;

         
        private readonly ServiceTools.ConnectionManagerTool connectionManagerTool;

        private ParametersManagerBrick envPm;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the RefreshDriveConfigurationModbusService class using ServiceId and ServiceOwner.
        /// </summary>
        /// <param name="serviceOwner">Device owner of the service.</param>
        public RefreshDriveConfigurationModbusService(IDeviceBrick serviceOwner)
            : base(_ServiceId, serviceOwner)
        {
            this.kernel = serviceOwner.Kernel;
            // Selects the UI group whose parameters the base transfer refreshes.
            this.TransferGroupId = _RefreshGroupId;

            this.SynchronizedModeTools = new SynchronizedModeTools(this.kernel);
            
            // Service tools share the external context of the synchronized mode tools.
            this.ServiceTools = new ServiceToolsModbusATV71(_ServiceId, serviceOwner, this.SynchronizedModeTools.ServiceToolsExternalContext);


            // The connection manager keeps the drive unlocked during the refresh.
            this.connectionManagerTool = new ServiceTools.ConnectionManagerTool(this.ServiceTools, LockStates.Unlocked);

            // no fdt progress bar
            this.UseFdtProgressIndicator = false;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the umas synchronized mode tools.
        /// </summary>
        /// <value>
        /// The umas synchronized mode tools.
        /// </value>
        protected SynchronizedModeTools SynchronizedModeTools
        {
            get { return this.synchronizedModeTools; }
            set { this.synchronizedModeTools = value; }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Gets the connection manager tool.
        /// </summary>
        /// <value>
        /// The connection manager tool.
        /// </value>
        protected ServiceTools.ConnectionManagerTool ConnectionManagerTool
        {
            get { return this.connectionManagerTool; }
        }

        /// <summary>
        /// Finalize the UmasFileDescriptors ie. Method called after the download of all parameters.
        /// </summary>
        /// <returns>True if no errors occur, false otherwise.</returns>
        protected override bool FinalizeUmasFiles(Ps2ParametersManagerBrick.eConfId Conf)
        {
            bool result = true;

            if (!this.Ps2ParametersManager.ConfChangeDuringRefresh)
            {
                foreach (ServiceTools.UmasFileDescriptor umasFileDescriptor in this.UmasFileDescriptors)
                {
                    if (umasFileDescriptor.Content != null)
                    {
                        IModel modelDeviceParameters = this.Device.ParametersManager.GetModel("DeviceParameters");
                        string fileName = umasFileDescriptor.FileName;
                        // This file exists once for each configuration, so its name gets the
                        // configuration id appended, for example "21.0.0.0.Conf0" when Conf prints
                        // as Conf0.
                        if (umasFileDescriptor.FileName == "21.0.0.0")
                        {
                            fileName = string.Format("21.0.0.0.{0}", Conf);
                        }
                        if (!this.Ps2ParametersManager.ConfChangeDuringRefresh)
                        {
                            // After the first failure the && stops any further SetFileContent
                            // calls, but the loop keeps checking for a configuration change.
                            result = result && modelDeviceParameters.SetFileContent(fileName, "V1", umasFileDescriptor.Content);
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
            else
            {
                return false;
            }

            return result;
        }
        #region FDT command methods


        /// <summary>
        /// Event raised after connection achieved.
        /// </summary>
        /// <returns>True if success. Otherside false.</returns>
        protected override bool AfterConnect()
        {
            bool result = false;

            // Hosts the drive's active configuration so later reads target it; Unknown leaves the
            // hosted configuration unchanged.
            ConfigurationTools.ConfigurationId confId = ConfigurationTools._GetDriveActiveConfiguration(this.ServiceTools, this.Ps2ParametersManager);

            if (confId != ConfigurationTools.ConfigurationId.Unknown)
            {
                this.ServiceTools.SetHostedConfiguration(confId);
            }

            if (this.Ps2ParametersManager != null)
            {
                // Consistency is turned off during the refresh and turned back on in
                // BeforeDisconnect.
                result = this.Ps2ParametersManager.DisableConsistency();

                result = result && !this.HasCommunicationFailure;
            }

            return result;
        }

        /// <summary>
        /// Event raised before disconnection.
        /// </summary>
        /// <returns>True if success. Otherside false.</returns>
        protected override bool BeforeDisconnect()
        {
            bool result = false;

            // After a communication failure, consistency is not re-enabled, names are not updated
            // and false is returned.
            if (!this.HasCommunicationFailure && this.Ps2ParametersManager != null)
            {

                bool consistencyEnabled = this.Ps2ParametersManager.EnableConsistency();

                if (!consistencyEnabled && this.TransfertDebugLogger.IsWarnEnabled)
                {
                    string warningMessage = string.Format(CultureInfo.InvariantCulture, _WarningMsgCanNotEnableParametersManagerConsistency, this.GetType().FullName, _FunctionNameBeforeDisconnect);
                    this.TransfertDebugLogger.Warn(warningMessage);
                }
                // Device name and timestamp are updated before UpdateParameters so the refresh
                // includes them.
                UpdateDeviceNameAttribute();
                this.Ps2ParametersManager.UpdateParameters();
                

                result = consistencyEnabled;
            }

            return result;
        }
        
        /// <summary>
        /// Copies the drive name from configuration Conf0 into the project device name and stamps
        /// the environment with the time of day. Nothing happens if the environment model is not
        /// found.
        /// </summary>
        private void UpdateDeviceNameAttribute()
        {
            string envPmId = kernel.DomainId + "#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
            envPm = kernel.ElementsProvider.GetElement<ParametersManagerBrick>(envPmId);
            if(envPm != null)
            {
                string deviceNameParameterPath = "MDL#Environment|CFG#ProjectInformation|ATB#DeviceName";
                string timeStampAttributePath  = "MDL#Environment|CFG#Consistency|PRM#TimeStamp|ATB#TimeStampValue";
                string configDeviceNameAttributePath = "MDL#DeviceParameters|CFG#UmasDisplay.Conf0|ATB#CustomLabel.DriveName";

                IAttribute deviceName = envPm.GetElement(deviceNameParameterPath) as IAttribute;
                IAttribute timestamp  = envPm.GetElement(timeStampAttributePath) as IAttribute; 
                if(timestamp != null )
                {
                    // Only the time of day is stored, with no date.
                    timestamp.ChangeFrom(this, DateTime.Now.ToString("HH:mm:ss"));
                }
                
                IAttribute configDeviceName = this.Ps2ParametersManager.GetElement(configDeviceNameAttributePath) as IAttribute;
                if (deviceName != null && configDeviceName != null)
                {
                    deviceName.ChangeFromString(this, configDeviceName.AsString());
                }

                
                
            }
            
            
        }

        #endregion


        /// <summary>
        /// Gets the current device configuration mode
        /// </summary>
        /// <returns>The current configuration mode</returns>
        protected override ConfigurationTools.ConfigurationMode GetConfMode()
        {
            return ConfigurationTools.ConfigurationMode.Standard;
        }

       /// <summary>
       /// Gets the configuration to transfer
       /// </summary>
       /// <returns>The list of configuration to be transferred</returns>
        protected override IList<Ps2ParametersManagerBrick.eConfId> GetConfigurationsToTransfer()
        {
            // Holds only the drive's active configuration; it stays empty when that configuration
            // is Unknown, so nothing is transferred.
            List<Ps2ParametersManagerBrick.eConfId> TransferConfList = new List<Ps2ParametersManagerBrick.eConfId>();

            ConfigurationTools.ConfigurationId remoteActiveConf = this.GetRemoteActiveConf();
            if (remoteActiveConf != ConfigurationTools.ConfigurationId.Unknown)
            {
                Ps2ParametersManagerBrick.eConfId confId = ConfigurationTools._ConvertDriveToPmConfiguration(remoteActiveConf); 
               TransferConfList.Add(confId);
               
            }

            return TransferConfList;
        }

        /// <summary>
        /// Transfer a umas file descriptor.
        /// This method can be overrided.
        /// </summary>
        /// <param name="umasFileDescriptor">Umas file descriptor.</param>
        /// <returns>True if upload success. False otherwise.</returns>
        protected override bool TransferUmasFile(ServiceTools.UmasFileDescriptor umasFileDescriptor)
        {
            // A configuration change during the refresh stops the upload before the drive is asked
            // for the file.
            bool result =  !this.Ps2ParametersManager.ConfChangeDuringRefresh && this.ServiceTools.UploadUmasFile(umasFileDescriptor);

            return result;
        }

        /// <summary>
        /// Transfer a parameter.
        /// This method can be overrided.
        /// </summary>
        /// <param name="parameter">Parameter to transfer.</param>
        /// <returns>True if write success. False otherwise.</returns>
        protected override bool TransferParameter(IParameter parameter)
        {
            bool result = this.ServiceTools.UploadParameter(parameter);
            
            return result;
        }
        
        /// <summary>
        /// Checks the condition to close communicationChannel.
        /// </summary>
        /// <returns>True if condition is ok. False otherwise.</returns>
        protected override bool CheckConnectionClosed()
        {
            return true;
        }

        /// <summary>
        /// Check the condition to lock device.
        /// This method can be overrided.
        /// </summary>
        /// <returns>True if device can be locked. False otherwise.</returns>
        protected override bool LockDevice()
        {
           bool result = this.ServiceTools.LockDevice(LockStates.Unlocked);
            return result;
            
        }

        /// <summary>
        /// Prepare the device parameters before the refresh.
        /// This method can be overrided.
        /// </summary>
        protected override void PreUploadParameters()
        {
            // These parameters are read from the drive into RAM before the main upload, because IO
            // mapping and display table checks need their values first.
            List<string> ioAccessFromDeviceBeforeUpload = new List<string>(){
                //Following parameters are reing needed for IO mapping in different topologis            
                "RSMS",
                "RSM",
                "IDM",
                "LFM",
                "TRM",
                "NSL",
                "PPN",
                "ERCO",
                "TUS",
                // following parameters are reing needed for verification of displayTable (extrem conditions for some axcptional cnf setup)
                "TFO2"
            };

            string basicPath = "MDL#DeviceParameters|CFG#RAM|PRM#";
            object readValue = null;
            foreach (string io in ioAccessFromDeviceBeforeUpload)
            {
                IParameter param = null;
                if (Ps2ParametersManager != null && Ps2ParametersManager.GetElement(basicPath + io) != null)
                {
                    param = Ps2ParametersManager.GetElement(basicPath + io) as IParameter;
                    readValue = this.ServiceTools.ReadFunction(param);
                    if (readValue != null)
                    {
                        // A null read leaves the model value unchanged.
                        param.GetAttribute("Value").ChangeFrom(this, readValue);
                    }
                    // "SIU" is not in the list, so this reset is never reached with the list as it
                    // stands.
                    if (io == "SIU")
                    {
                        Ps2ParametersManager.ResetAllConfigurations();
                    }

                }
            }
        }

        /// <summary>
        /// Locks disable consistency mode.
        /// </summary>
        /// <returns>True if it's ok, false otherwise.</returns>
        protected override bool LockDisableConsistency()
        {
            return true;
        }

        /// <summary>
        /// unLocks disable consistency mode.
        /// </summary>
        /// <returns>True if it's ok, false otherwise.</returns>
        protected override bool UnLockDisableConsistency()
        {
            return false;
        }
        #endregion
    }
}
