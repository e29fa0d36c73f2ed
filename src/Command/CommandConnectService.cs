/*
 * Runs a connect command against a drive through Modbus service tools. It finds the environment
 * parameter model for the kernel's domain and reads two command-panel boolean attributes from it.
 * It then runs the base command and stores the command data. When not already connected, it
 * connects, reads the drive's active configuration, sets the hosted configuration to match and
 * locks the device for command use. The result array holds whether the lock was taken.
 */
using ArchitectureLayer.Architecture;
using ArchitectureLayer.Services;
using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using ATV71Dtm.Services.Common.Common;
using DD.SysDev.Architecture;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Attributes;
using System;
using System.IO;
using System.Threading;
using ATV71Dtm.Drive.DeviceServices.Common.Device.Generated.Actions.ViewDtm;

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.Command
{
    public class CommandConnectService : CommandBaseService
    {
        public const string _ServiceId = "ConnectCommandService";

        //Command state
        private const string COMMAND_PANEL_STATE_CONNECTED_PATH = "MDL#Environment|CFG#ATVCommandState|PRM#State_IsConnected|ATB#command.state";
        private const string COMMAND_PANEL_DeviceControledByPS3_PATH = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#DeviceControledByPS3|ATB#value";

        /// <summary>
        /// The {0} placeholder is filled with the kernel's DomainId in DoExecute to locate the
        /// environment ParametersManagerBrick.
        /// </summary>
        private const string MDL_ENVIRONMENT_PATH = "{0}#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";

        private ParametersManagerBrick envPmBrick;
        private BooleanAttribute commandActive;
        private BooleanAttribute DeviceControledByPS3;
        
        private IDeviceBrick deviceBrick;

        public CommandConnectService(IArchitectureElement serviceOwner) : base(_ServiceId, serviceOwner)
        {
            // The owner must implement IDeviceBrick; any other owner makes this cast throw
            // InvalidCastException when the service is built.
            this.deviceBrick = (IDeviceBrick)serviceOwner;
        }

        protected override object[] DoExecute(params object[] arguments)
        {
            // Both attribute paths above are read through this brick's port, so it must resolve
            // before either GetAttribute call.
            envPmBrick = deviceBrick.Kernel.ElementsProvider.GetElement<ParametersManagerBrick>(String.Format(MDL_ENVIRONMENT_PATH, deviceBrick.Kernel.DomainId));
            //Command pannel
            commandActive = (BooleanAttribute)envPmBrick.parameterManagerPort.GetAttribute(COMMAND_PANEL_STATE_CONNECTED_PATH);
            DeviceControledByPS3 = (BooleanAttribute)envPmBrick.parameterManagerPort.GetAttribute(COMMAND_PANEL_DeviceControledByPS3_PATH);
            // Stays false unless LockDevice succeeds, so an already connected device or a failed
            // connect also returns false.
            bool deviceLocked = false;
            base.DoExecute(arguments);

            // Construct service tools
            ServiceTools = new ServiceToolsModbusATV71(_ServiceToolsId, OwnerDevice);

            // Command data is stored and published before any connection attempt, so it is stored
            // even when connecting fails.
            DataStorageTools._StoreDtmData(this.kernel, _CommandDataId, CommandData, bPublish: true);

            if (!IsConnected)
            {
                // Connect the drive
                bool commandIsConnected = ServiceTools.Connect();

                if (commandIsConnected)
                {
                    // Determine the active configuration of the ATV
                    ConfigurationTools.ConfigurationId driveConfiguration = ConfigurationTools._GetDriveActiveConfiguration(ServiceTools, OwnerDevice.ParametersManager);

                    // For the MotorConsts configuration the hosted configuration is left unchanged
                    // and no lock is attempted; a message-level non-fatal error 53006 is recorded
                    // instead.
                    if (driveConfiguration != ConfigurationTools.ConfigurationId.MotorConsts)
                    {
                        // Hosted configuration must be set according to the drive internal configuration
                        ServiceTools.SetHostedConfiguration(driveConfiguration);
                        // Lock drive
                        deviceLocked = ServiceTools.LockDevice(LockStates.Command);
                    }
                    else
                    {
                        OwnerDevice.NonFatalErrors.Add(OwnerDevice.NonFatalErrorsFactory.Create(DriveErrors._ATV71DtmError_53006.Replace(DriveErrors._ERRORCODE, "53006"), ErrorLevel.MESSAGE, DriveErrors._ATV71DtmError_53006.Replace(DriveErrors._ERRORCODE, "53006")));
                    }

                    // The connection is kept only while the drive is locked; a refused lock or the
                    // MotorConsts case disconnects again.
                    if (!deviceLocked)
                    {
                        ServiceTools.Disconnect();
                    }

                }
            }
            //Command pannel
            commandActive = (BooleanAttribute)envPmBrick.parameterManagerPort.GetAttribute(COMMAND_PANEL_STATE_CONNECTED_PATH);
            DeviceControledByPS3 = (BooleanAttribute)envPmBrick.parameterManagerPort.GetAttribute(COMMAND_PANEL_DeviceControledByPS3_PATH);

            // A single-element array: true only when this call connected and locked the drive.
            return new object[] { deviceLocked };
        }
    }
}
