/*
 * Polls the drive's monitoring parameters in a repeating background step while the drive reports
 * an active configuration. BeforeRun connects and sets the wait time, DoOneStep rebuilds the list
 * from the OperateMonitoringParameters and IOMonitoringParameters groups and uploads each entry in
 * turn, and AfterRun disconnects only when the environment's Synchronized state is YES and the
 * protocol is not in timeout. Pause, stop and communication-loss checks are repeated between
 * uploads so a pass can be abandoned midway.
 */
using ArchitectureLayer.Architecture.Attributes;
using ArchitectureLayer.Services;
using DD.SysDev.Architecture;

using ParametersManager.Architecture;
using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using System.Collections.Generic;
using ParametersManager.Valorizations.Parameters;
using Ps2ParametersManager;
using ParametersManager.Valorizations.Groups;
using System;
using ParametersManager.Valorizations.Attributes.Enum;
using ParametersManager.Valorizations.Attributes;

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus {
    [DefaultService(true)]
    public class OperateMonitoringService : AsynchronousServiceLoop {
       
        private const string _ServiceId = "OperateMonitoringService";
        private const int _MaxUploadCount = 5;
        private const string _ExtraDataPath = "#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
        private const string OperateTabName = "OperateTab";
        private const string synchronizedParameterPath = "MDL#Environment|CFG#States|CFG#ApplicativeStates|PRM#Synchronized|ATB#value";
        private const string SynchronizedYes = "YES";
        /// <summary>
        /// Service tools created for this service id; every connect, upload and disconnect of the
        /// loop goes through them.
        /// </summary>
        private readonly ServiceToolsModbus serviceToolsModbus;
        private IParametersManagerPort devicePm;
        private List<IParameter> unmanagedByFamilyParameters;
        private List<IParameter> OperateIOParameters;
        private List<IParameter> uploadParameters;
        /// <summary>
        /// Position in uploadParameters; it is reset to 0 whenever a pass ends or is cut short, so
        /// each step starts from the first parameter.
        /// </summary>
        private int currentParameterIndex = 0; //when uploading
        private IAttribute activeTabAttribute;
        private UInt32EnumAttribute synchronizedAttribute;

        /// <summary>
        /// Initializes a new instance of the OperateMonitoringService class.
        /// </summary>
        public OperateMonitoringService(IDeviceBrick serviceOwner)
            : base(_ServiceId, serviceOwner) {
            this.devicePm = serviceOwner.ParametersManager;
            this.kernel = serviceOwner.Kernel;
            this.serviceToolsModbus = new ServiceToolsModbusATV71(_ServiceId, serviceOwner);
            string extraDataPmPath = this.kernel.DomainId + _ExtraDataPath;
            ParametersManagerBrick pm = kernel.ElementsProvider.GetElement<ParametersManagerBrick>(extraDataPmPath);
            if (pm != null)
            {
                // Left null if the extra-data parameters manager is not found or the attribute is
                // not a UInt32EnumAttribute; AfterRun then treats the device as not synchronized.
                synchronizedAttribute = pm.parameterManagerPort.GetAttribute(synchronizedParameterPath) as UInt32EnumAttribute;
            }
        }

        /// <summary>
        /// Rebuilds uploadParameters on each call: operate group parameters first, then the IO
        /// group parameters appended; a missing IO group adds nothing.
        /// </summary>
        public void GetMonitoredParameters() {
            if (this.devicePm != null) {
                IGroup uploadGroup = (IGroup)devicePm.GetElement("MDL#DeviceParameters|GRP#OperateMonitoringParameters");
                if (uploadGroup != null) {
                    // The cast requires GetParameters to return a List; with no operate group,
                    // the list starts empty and holds the IO parameters only.
                    uploadParameters = (List<IParameter>)uploadGroup.GetParameters();
                }
                else {
                    uploadParameters = new List<IParameter>();
                }
                IGroup ioGroup = (IGroup)devicePm.GetElement("MDL#DeviceParameters|GRP#IOMonitoringParameters");
                if (ioGroup != null) {
                    OperateIOParameters = (List<IParameter>)ioGroup.GetParameters();
                    if (OperateIOParameters != null) {
                        uploadParameters.AddRange(OperateIOParameters);
                    }
                }
            }
        }

        protected override void DoOneStep() {
            if (this.StopRequired() || this.PauseRequired()) {
                return;
            }
            // Reads the drive's active configuration with the arguments true and 1000; a NONE
            // result skips this step.
            ConfigurationTools.ConfigurationId remoteConfig = ConfigurationTools._GetDriveActiveConfiguration(serviceToolsModbus, this.devicePm, true, 1000);

            if (this.PauseRequired() || remoteConfig == ConfigurationTools.ConfigurationId.NONE) {
                return;
            }

            this.GetMonitoredParameters();
            // Runs Count + 1 times so the last iteration reaches the index check. Example with 3
            // parameters: indices 0, 1 and 2 are uploaded, then on the fourth iteration the index
            // equals 3, is reset to 0 and the step returns.
            for (int i = 0; i <= uploadParameters.Count; i++) {
                if (this.PauseRequired() || currentParameterIndex >= uploadParameters.Count || serviceToolsModbus.HasGlobalCommunicationLoss) {
                    currentParameterIndex = 0;
                    return;
                }

                if (!(this.PauseRequired()) && uploadParameters != null) {
                    IParameter parameter = uploadParameters[currentParameterIndex];
                    if (parameter != null) {
                        bool isOptional = true;
                        if (!(this.PauseRequired()) && serviceToolsModbus != null) {
                            // Each parameter is uploaded as optional.
                            serviceToolsModbus.UploadParameter(parameter, isOptional);
                        }
                    }
                }
                currentParameterIndex++;
            }

        }

        public override bool BeforeRun(params object[] arguments) {
            // Sets the loop wait time to 500 and reports the connect result as the outcome of
            // BeforeRun.
            ChangeWaitTime(500);
            return serviceToolsModbus.Connect();
        }

        private void activeTabAttribute_ValueChanged(object sender, IAttribute attribute) {
            
        }

        public override object[] AfterRun(bool interupted, params object[] arguments) {

            // Requires an exact match with YES; a null attribute counts as not synchronized.
            bool isSynchronized = (synchronizedAttribute != null) && string.Equals(synchronizedAttribute.AsString(), SynchronizedYes);

            string activeProtocol = serviceToolsModbus.ProtocolsManager.GetActiveProtocol();
            bool isInTimeOut = serviceToolsModbus.ProtocolsManager.IsInTimeout();

            // The connection stays open when no protocol is active, when not synchronized or when
            // the protocol is in timeout; the returned array is a single true in every case.
            if (!string.IsNullOrEmpty(activeProtocol)) {
                if(isSynchronized && !isInTimeOut) {
                    serviceToolsModbus.Disconnect();
                }
            }
            object[] returnValues = new object[1] { true };
            return returnValues;
        }
    }
}
