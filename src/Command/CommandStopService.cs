/*
 * Stops the motor through the PS2K command word and returns { bool }. It reads PS2K's value from
 * the model, clears bit 0, writes the result to the drive and, only when that succeeds, to the
 * model. On failure it looks up the environment parameters manager and caches it. When the
 * environment says the drive is not controlled by PS3, it shows a warning through the functions
 * manager resolved in the constructor and sets the disconnect command state. Without ServiceTools
 * nothing is written and the result is true.
 */
namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.Command
{
    using System.Collections.Generic;
    using DD.FM;
    using DD.FM.Architecture;
    using DD.SysDev.Architecture;
    using ParametersManager.Architecture;
    using ParametersManager.Valorizations.Attributes;
    using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;

    /// <summary>
    /// Stops the motor by clearing the run bit (bit 0) of PS2K on the drive and in the model; if that
    /// fails and the drive is not controlled by PS3, it warns the user and requests a disconnect.
    /// </summary>
    public class CommandStopService : CommandBaseService
    {
        public const string _ServiceId = "StopCommandService";
        // Clears bit 0 and keeps every other bit.
        private const ushort _StopCommandSetMaskValue = 0xFFFE;

        private const string COMMAND_PANEL_DeviceControledByPS3_PATH = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#DeviceControledByPS3|ATB#value";
        private const string COMMAND_PANEL_COMMAND_DISCONNECT_PATH = "MDL#Environment|CFG#ATVCommandState|PRM#Command_Disconnect|ATB#command.state";
        /// <summary>
        /// Both formats are filled with the kernel's domain id and match the ids the host registers
        /// the functions manager and the environment manager under.
        /// </summary>
        private const string _fmPath = "{0}#FunctionModule#FunctionModule.DD.UserFunctions";
        private const string MDL_ENVIRONMENT_PATH = "{0}#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";

        private readonly IDeviceBrick m_DeviceBrick;
        /// <summary>
        /// Looked up on the first failed stop and kept afterwards; if the lookup finds nothing, the
        /// field stays null and the lookup is repeated on the next failure.
        /// </summary>
        private ParametersManagerBrick envPmBrick;
        private readonly FunctionsManagerBrick functionManager;

        public CommandStopService(ArchitectureLayer.Architecture.IArchitectureElement serviceOwner)
            : base(_ServiceId, serviceOwner)
        {
            // When the owner is not an IDeviceBrick, no functions manager is resolved.
            this.m_DeviceBrick = serviceOwner as IDeviceBrick;
            if (this.m_DeviceBrick != null)
            {
                IDeviceBrick systemDevice = this.GetRootDevice(this.m_DeviceBrick);
                if (systemDevice.Kernel != null)
                {
                    this.functionManager = systemDevice.Kernel.ElementsProvider.GetElement<FunctionsManagerBrick>(string.Format(_fmPath, systemDevice.Kernel.DomainId));
                }
            }
        }

        protected IDeviceBrick GetRootDevice(IDeviceBrick deviceBrick)
        {
            IDeviceBrick rootDevice = deviceBrick;
            // Climbs parents to the top device; the self-parent test stops at a device that names
            // itself as its parent, instead of looping forever.
            while (rootDevice.ParentDevice != null && rootDevice.ParentDevice != rootDevice)
            {
                rootDevice = rootDevice.ParentDevice;
            }
            return rootDevice;
        }

        protected override object[] DoExecute(params object[] arguments)
        {
            bool result = true;
            base.DoExecute(arguments);

            ushort modifiedPS2K = ParametersManagerTools._GetAttributeUShortValue(this.AttributePS2KValue);
            // For example, a PS2K value of 0x0003 becomes 0x0002; only bit 0 changes.
            modifiedPS2K &= _StopCommandSetMaskValue;

            // Without ServiceTools the stop is reported as done, although nothing was sent.
            if (this.ServiceTools == null)
            {
                return new object[] { result };
            }

            // The model is changed only when the drive took the new value.
            result = this.ServiceTools.WriteFunction(this.ParameterPS2K, modifiedPS2K) && this.AttributePS2KValue.ChangeFrom(this, modifiedPS2K);

            if (!result)
            {
                if (this.envPmBrick == null)
                {
                    this.envPmBrick = this.m_DeviceBrick.Kernel.ElementsProvider.GetElement<ParametersManagerBrick>(string.Format(MDL_ENVIRONMENT_PATH, this.m_DeviceBrick.Kernel.DomainId));
                }
                BooleanAttribute deviceControledByPS3 = this.envPmBrick == null ? null : (BooleanAttribute)this.envPmBrick.parameterManagerPort.GetAttribute(COMMAND_PANEL_DeviceControledByPS3_PATH);
                // A missing attribute, or a drive controlled by PS3, ends here with result false
                // and no dialog.
                if (deviceControledByPS3 != null && !deviceControledByPS3.AsBoolean())
                {
                    this.functionManager.DisplayMessageDialogBox(
                        new MsgConf(MsgIco.Warning, MsgStyle.Warning, MsgBt.OK, Properties.Resources.DEVICE_CONTROLLED_OTHER_CHANNEL_CONFIG_HEADER),
                        new List<string> { Properties.Resources.DEVICE_CONTROLLED_OTHER_CHANNEL_MSG });
                    // Setting the disconnect command state asks the environment to close the connection.
                    this.envPmBrick.parameterManagerPort.GetAttribute(COMMAND_PANEL_COMMAND_DISCONNECT_PATH).ChangeFrom(this, true);
                }
            }

            return new object[] { result };
        }
    }
}
