/*
 * Writes the parameters passed as service arguments to the drive over Modbus, then saves the
 * configuration in EEPROM. The constructor finds the root device, builds the Modbus service tools
 * and collects the parameters of each model's writable group, also caching the CNFS value
 * attribute. DoExecute works out which configuration to lock. For each IParameter or
 * List<IParameter> argument it connects, locks the device in application mode, gets EEPROM access,
 * writes through WriteParameter and saves through SaveConfigurationInEeprom. EEPROM access, the
 * lock and the connection are released after each argument, and a finally block handles early
 * exits and exceptions.
 */
#region USINGS
using System.Collections.Generic;
using System;

using ParametersManager.Architecture;
using DD.SysDev.Architecture;

using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using ParametersManager.Valorizations.Parameters;

using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Attributes;

using ATV71Dtm.Drive.DeviceServices.Common.Tools.RegistersTools.Modbus;
using ArchitectureLayer.Architecture.Attributes;
using Ps2ParametersManager;

using ArchitectureLayer.Services;
#endregion
namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.WriteParameters
{
    /// <summary>
    /// A service to write parameters to the device and save the configuration in eeprom
    /// </summary>
    [DefaultService(true)]
    public class ATV71WriteParamete : CommonSyncMBService
    {
        #region Constants
        private const string _ServiceId = "WriteSynchronizedParameter";
        /// <summary>
        /// Id of the group looked up in every model; its parameters and its subgroups' parameters
        /// fill writableParameters.
        /// </summary>
        private const string _WritableGroupId = "ModbusSL_WritableParameters";
        private const string _WriteParameterId = "WriteParameters";

        /// <summary>
        /// Wait limit passed to DriveStatesTools._GetEepromAccess when asking for EEPROM access.
        /// </summary>
        private const int _EepromAccessWaitTime = 5000;
        #endregion

        #region Fields
        private readonly IParametersManagerPort usedParametersManager;
        private ServiceTools serviceTools;
        /// <summary>
        /// Keyed by parameter path, so a parameter found in several groups is kept once, as first
        /// found.
        /// </summary>
        private readonly Dictionary<string, IParameter> writableParameters = new Dictionary<string, IParameter>();
        private readonly IDeviceBrick device;
        /// <summary>
        /// Root of the device hierarchy; its ExtraDataParametersManager holds the
        /// multiconfiguration state read in DoExecute.
        /// </summary>
        readonly DeviceBrick m_DeviceBrick;
        /// <summary>
        /// Taken for each argument, so arguments from concurrent calls on this instance are handled
        /// one at a time.
        /// </summary>
        Object lockObj = new Object();
        #endregion

        #region Constructors
        /// <summary>
        /// ATV71WriteParamete
        /// </summary>
        /// <param name="serviceOwner"></param>
        public ATV71WriteParamete(IDeviceBrick serviceOwner)
            : base(_ServiceId, (IServiceOwner)serviceOwner)
        {
            // Resolved before the other fields are set, because GetRootDevice only walks
            // ParentDevice links.
            m_DeviceBrick = (DeviceBrick)GetRootDevice((DeviceBrick)serviceOwner);
            this.device = serviceOwner;
            this.usedParametersManager = serviceOwner.ParametersManager;
            this.serviceTools = new Tools.ServiceToolsModbusATV71(_WriteParameterId, this.device);
            // Runs last because it needs device to be set; it also fills cnfsParameterValueAttr.
            this.GetWritableParameters();          
        }
        #endregion

        #region Methods

        void GetWritableParameters()
        {
            IParametersManagerPort paramManager = device.ParametersManager;
            if (paramManager != null)
            {              
                // Cached here once and read by DoExecute to turn the user current set into a
                // specific configuration.
                cnfsParameterValueAttr = paramManager.GetModel("DeviceParameters").GetConfiguration("RAM").GetParameter("CNFS").GetAttribute("Value");
                                             
                IList<IModel> models = paramManager.GetModels();
                foreach (IModel model in models)
                {
                    IGroup writableGroup = model.GetGroup(_WritableGroupId);
                    if (writableGroup != null)
                    {
                        // The group's own parameters are added first, then those of each subgroup
                        // that GetSubgroups returns.
                        this.GetWritableParameters(writableGroup);

                        foreach (IGroup subGroup in writableGroup.GetSubgroups())
                        {
                            this.GetWritableParameters(subGroup);
                        }
                    }
                }
                
            }
        }

        private void GetWritableParameters(IGroup group)
        {
            if (group != null)
            {
                foreach (IParameter parameter in group.GetParameters())
                {
                    // Skips paths already present, since Dictionary.Add would throw on a duplicate
                    // key.
                    bool isAlreadyAdded = this.writableParameters.ContainsKey(parameter.Path);
                    if (!isAlreadyAdded)
                    {
                        this.writableParameters.Add(parameter.Path, parameter);
                    }
                }
            }
        }

        /// <summary>
        /// Get root device of the device brick
        /// </summary>
        /// <param name="deviceBrick">Device brick</param>
        /// <returns>IDeviceBrick</returns>
        protected static IDeviceBrick GetRootDevice(DeviceBrick deviceBrick)
        {
            IDeviceBrick result = deviceBrick;
            // Stops at a device with no parent or one that is its own parent. Example: C has
            // parent B, B has parent A, and A has parent null, so the loop returns A.
            while (result.ParentDevice != null && result.ParentDevice != result)
            {
                result = result.ParentDevice;
            }

            return result;
        }

        /// <summary>
        /// function called when writableSynchronizedParameters Service is exeecuted
        /// </summary>
        protected override object[] DoExecute(params object[] arguments)
        {
            bool result = false;
            bool lockIsSucceed;

            bool eepromAccessAvailable = false;
            ConfigurationTools.ConfigurationId configurationId = ConfigurationTools.ConfigurationId.Unknown;

            // Stays Unknown unless a lock succeeds; it is declared outside the loop, so a value
            // set for one argument carries over to later ones.
            ConfigurationTools.ConfigurationId toSaveConfId = ConfigurationTools.ConfigurationId.Unknown;
            Ps2ParametersManager.Ps2ParametersManagerPort genPM = device.ParametersManager as Ps2ParametersManagerPort;
            configurationId = ConfigurationTools._ConvertPmToDriveConfiguration(genPM.ActiveGPId);
            // When the parameters manager reports the user current set, the cached CNFS value
            // picks the real one: "CNF0", "CNF1" or "CNF2" map to Conf0, Conf1 or Conf2. Any other
            // text keeps ConfUserCurrentSet.
            if (configurationId == ConfigurationTools.ConfigurationId.ConfUserCurrentSet && this.cnfsParameterValueAttr != null)
            {
                if (cnfsParameterValueAttr.AsString().Equals("CNF0"))
                {
                    configurationId = ConfigurationTools.ConfigurationId.Conf0;
                }
                else if (cnfsParameterValueAttr.AsString().Equals("CNF1"))
                {
                    configurationId = ConfigurationTools.ConfigurationId.Conf1;
                }
                else if (cnfsParameterValueAttr.AsString().Equals("CNF2"))
                {
                    configurationId = ConfigurationTools.ConfigurationId.Conf2;
                }
            }

            // Arguments of any other type are ignored, so a call with none of the two accepted
            // types returns false.
            foreach (object obj in arguments)
            {
                lock (lockObj)
                {
                    if ((obj is List<IParameter>) || (obj is IParameter))
                    {
                        try
                        {
                            bool writeSucceeded = true;
                            // A failed connect fails the service and stops the arguments.
                            bool isConnected = this.serviceTools.Connect();

                            if (isConnected)
                            {
                                lockIsSucceed = false;
                                // Locking is tried only with a known configuration and no global
                                // communication loss; without a lock, no EEPROM access is
                                // requested and WriteParameter writes nothing.
                                if (!lockIsSucceed && (configurationId != ConfigurationTools.ConfigurationId.Unknown) && (!this.serviceTools.HasGlobalCommunicationLoss))
                                {
                                    //read active multiconf from Environment Ps2Model//
                                    IAttribute multiConfEnabled = null;
                                    string attrPath = "MDL#Environment|CFG#States|CFG#ApplicativeStates|PRM#MulticonfActivatedStatus|ATB#MulticonfActivated";
                                    multiConfEnabled = m_DeviceBrick.ExtraDataParametersManager.GetAttribute(attrPath);

                                    // With multiconfiguration active, the disconnect command
                                    // service runs before the lock when that service exists.
                                    if ((multiConfEnabled != null && multiConfEnabled.AsBoolean()) && this.device.SynchronousServiceExists("DisconnectCommandService"))
                                    {
                                        this.device.ExecuteSynchronousDeviceService("DisconnectCommandService", new object[] { });
                                    }

                                    lockIsSucceed = this.serviceTools.LockDevice(LockStates.LockedModeApplication,
                                                                             configurationId);

                                    // After the lock attempt, the connect command runs if it
                                    // exists, and the multiconfiguration flag is cleared whether
                                    // or not the disconnect command ran.
                                    if ((multiConfEnabled != null && multiConfEnabled.AsBoolean()))
                                    {
                                        if (this.device.SynchronousServiceExists("ConnectCommandService"))
                                        {
                                            this.device.ExecuteSynchronousDeviceService("ConnectCommandService", new object[] { });
                                        }

                                        multiConfEnabled.ChangeFrom(this, false);
                                    }

                                    if (lockIsSucceed)
                                    {
                                        toSaveConfId = configurationId;

                                        // Access is requested only when not already held, and only
                                        // after a successful lock.
                                        if (!eepromAccessAvailable)
                                        {
                                            eepromAccessAvailable = DriveStatesTools._GetEepromAccess(this.serviceTools.Kernel, _EepromAccessWaitTime);
                                        }
                                    }
                                }

                                if (obj is IParameter)
                                {
                                    writeSucceeded = this.WriteParameter(eepromAccessAvailable,obj as IParameter);
                                }

                                if (obj is List<IParameter>)
                                {
                                    // A list stops at its first failed write, and that failure
                                    // fails the whole service.
                                    foreach (IParameter param in (List<IParameter>)obj)
                                    {
                                        writeSucceeded = this.WriteParameter(eepromAccessAvailable,param);
                                        if (!writeSucceeded)
                                        {
                                            break;
                                        }
                                    }
                                }

                                if (writeSucceeded)
                                {
                                    // Saving happens even when WriteParameter skipped the writes
                                    // because there was no EEPROM access.
                                    bool saveConfSucceeded = this.SaveConfigurationInEeprom(toSaveConfId);

                                    // In this branch writeSucceeded is true, so result is the save
                                    // outcome; a later argument can overwrite it, so the returned
                                    // value reflects the last argument handled.
                                    result = writeSucceeded ? saveConfSucceeded : false;
                                }
                                else
                                {
                                    // A failed write fails the service and stops the arguments.
                                    result = false;
                                    break;
                                }

                                // Releases access and clears the flag so the finally block does
                                // not release it a second time; after the break above, the finally
                                // block does the release instead.
                                if (eepromAccessAvailable)
                                {
                                    DriveStatesTools._ReleaseEepromAccess(this.serviceTools.Kernel);
                                    eepromAccessAvailable = false;
                                }

                                // Unlocks after each argument, so the next argument locks again.
                                if (this.serviceTools.DeviceIsLocked)
                                {
                                    this.serviceTools.UnlockDevice();
                                    lockIsSucceed = false;
                                }
                            }
                            else
                            {
                                result = false;
                                break;
                            }
                        }
                        finally
                        {
                            // Reached on every exit from the try, including exceptions thrown by
                            // the tools, so EEPROM access, the lock and the connection are
                            // released before the exception propagates.
                            if (eepromAccessAvailable)
                            {
                                DriveStatesTools._ReleaseEepromAccess(this.serviceTools.Kernel);
                            }

                            if (this.serviceTools.DeviceIsLocked)
                            {
                                this.serviceTools.UnlockDevice();
                            }
                            if (this.serviceTools.IsConnected)
                            {
                                // Disconnects after each argument, so every argument opens its own
                                // connection.
                                this.serviceTools.Disconnect();
                            }
                        }
                    }
                }
            }

            // A single boolean, false when no argument was processed or the last processed one
            // failed.
            return new object[] { result };
        }

        /// <summary>
        /// Writes a IParameter in the device.
        /// </summary>
        /// <param name="hasEpromAccessAvailable">True if an eeprom access is avalaible. False otherwise.</param>
        /// <param name="parameterToDownload">Parameter to write.</param>
        /// <returns>True if parameter has been successfully writed, false otherwise.</returns>
        private bool WriteParameter(bool hasEpromAccessAvailable, IParameter parameterToDownload)
        {
            bool writeIsOk = true;

            // Writes nothing when EEPROM access was not obtained or communication is globally
            // lost, and in that case still returns true.
            if (hasEpromAccessAvailable && !this.serviceTools.HasGlobalCommunicationLoss)
            {
                writeIsOk &= this.serviceTools.WriteFunction(parameterToDownload);
            }

            return writeIsOk;
        }

        /// <summary>
        /// Stays null when the device has no parameters manager, which makes DoExecute keep
        /// ConfUserCurrentSet as the configuration.
        /// </summary>
        private IAttribute cnfsParameterValueAttr = null;

        /// <summary>
        /// Save configuration in eeprom
        /// </summary>
        /// <param name="configurationId">Configuration identifier to save</param>
        /// <returns>True if write action has been successfully done, false otherwise.</returns>
        private bool SaveConfigurationInEeprom(ConfigurationTools.ConfigurationId configurationId)
        {
            bool saveResult = false;

            // On global communication loss the save is not attempted and false is returned.
            if (!this.serviceTools.HasGlobalCommunicationLoss)
            {            

                // May receive Unknown when no lock succeeded for any argument so far.
                saveResult =ConfigurationTools._SaveConfigurationInEeprom(this.serviceTools, this.usedParametersManager, configurationId);
            }

            return saveResult;
        }

        #endregion
    }
}
