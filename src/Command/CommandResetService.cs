/*
 * Pulses a reset bit in the PS2K command register by writing it set and then cleared, and then
 * stores the final value in the model. If any step fails and the environment model says the device
 * is not controlled by PS3, it shows an information dialog and sets a disconnect command
 * attribute. The constructor resolves the root device, the environment parameters manager and the
 * function manager. DoExecute looks up the environment manager again at failure time if the
 * constructor did not get it.
 */
using ArchitectureLayer.Architecture;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;
using DD.SysDev.Architecture;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Parameters;
using System;
using System.Collections.Generic;
using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties;
using DD.FM.Architecture;
using DD.FM;

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.Command
{
    /// <summary>
    ///  Reset command service.
    /// </summary>
    public class CommandResetService : CommandBaseService
    {

        #region Consts

        public const string _ServiceId = "ResetCommandService";

        #endregion

        #region Private members

        // Set the 2nd bit of PS2K
        private const ushort _ResetCommandSetMaskValue = 2;
        // Reset the 1st bit of PS2K
        private const ushort _ResetCommandExtraResetMaskValue = 65534;
        // Reset the 2nd bit of PS2K
        private const ushort _ResetCommandResetMaskValue = 65533;

        /// <summary>
        /// Environment-model path of the flag that tells whether the device is controlled by PS3;
        /// it is read only after a failed reset.
        /// </summary>
        private const string COMMAND_PANEL_DeviceControledByPS3_PATH = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#DeviceControledByPS3|ATB#value";
        /// <summary>
        /// Environment-model path of the command attribute that is set to true to request a
        /// disconnect after a failed reset.
        /// </summary>
        private const string COMMAND_PANEL_COMMAND_DISCONNECT_PATH = "MDL#Environment|CFG#ATVCommandState|PRM#Command_Disconnect|ATB#command.state";
        /// <summary>
        /// Format string whose placeholder takes the root device kernel's DomainId and locates the
        /// function manager used for the dialog.
        /// </summary>
        private const string _fmPath = "{0}#FunctionModule#FunctionModule.DD.UserFunctions";
        private const string MDL_ENVIRONMENT_PATH = "{0}#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";

        private IDeviceBrick m_DeviceBrick;
        private ParametersManagerBrick envPmBrick;
        private readonly DeviceBrick systemDevice;
        private BooleanAttribute DeviceControledByPS3;
        private BooleanAttribute commandDisconnect;



        #endregion

        private readonly FunctionsManagerBrick functionManager;

        #region CTOR

        /// <summary>
        ///     Constructor.
        /// </summary>
        public CommandResetService(IArchitectureElement serviceOwner)
            : base(_ServiceId, serviceOwner)
        {
            // The owner must implement IDeviceBrick, or this cast throws; a null owner passes
            // through and skips all lookups below.
            this.m_DeviceBrick = (IDeviceBrick)serviceOwner;

            // With no device brick, systemDevice and functionManager stay null, and a failed reset
            // would then fail on functionManager when showing the dialog.
            if (this.m_DeviceBrick != null)
            {
                // Get the Root device
                systemDevice = (DeviceBrick)GetRootDevice((DeviceBrick)m_DeviceBrick);
                // The manager is fetched only when a kernel is available; otherwise it stays null
                // until DoExecute retries the lookup.
                if (kernel != null && this.envPmBrick == null)
                {
                    this.envPmBrick = m_DeviceBrick.Kernel.ElementsProvider.GetElement<ParametersManagerBrick>(
                                    String.Format(MDL_ENVIRONMENT_PATH, m_DeviceBrick.Kernel.DomainId));
                }

                if (this.systemDevice != null && this.systemDevice.Kernel != null)
                {
                    this.functionManager = systemDevice.Kernel.ElementsProvider.GetElement<FunctionsManagerBrick>(string.Format(_fmPath, systemDevice.Kernel.DomainId));

                }
            }
        }

        /// <summary>
        /// Follows ParentDevice links up to the top of the device tree.
        /// </summary>
        protected IDeviceBrick GetRootDevice(DeviceBrick deviceBrick)
        {

            IDeviceBrick rootDevice = deviceBrick;

            // Stops at a device with no parent or whose parent is itself, so a self-referencing
            // device cannot loop forever.
            while (rootDevice.ParentDevice != null && rootDevice.ParentDevice != rootDevice)
                rootDevice = rootDevice.ParentDevice;

            // Get the Root device
            return rootDevice;
        }



        #endregion CTOR

        #region CommandBaseService implementation

        /// <summary>
        /// Execute Command (write PS2K register with correct value).
        /// </summary>
        /// <param name="arguments"></param>
        /// <returns></returns>
        protected override object[] DoExecute(params object[] arguments)
        {
            bool commandResult = true;

            // Check arguments
            base.DoExecute(arguments);

            // Get Command value
            ushort ps2KValue = ParametersManagerTools._GetAttributeUShortValue(this.AttributePS2KValue);

            // Set Extra Reset Bit to the new PS2K value
            ps2KValue |= _ResetCommandSetMaskValue;
            // Sets bit 1 and clears bit 0; for example, 0x0005 becomes 0x0007 after the OR and
            // 0x0006 after the AND, which is then written.
            ps2KValue &= _ResetCommandExtraResetMaskValue;

            // Set the new value in the drive and in the model.
            bool result = ServiceTools.WriteFunction(ParameterPS2K, ps2KValue);

            // commandResult collects every step, so a single failed write makes the whole command
            // report false.
            commandResult &= result;

            // Reset the Extra Reset Bit to the PS2K value
            ps2KValue &= _ResetCommandResetMaskValue;

            // The bool &= does not short-circuit, so this write still runs after a failed first
            // write; from 0x0006 it writes 0x0004, which clears bit 1 again.
            result &= ServiceTools.WriteFunction(ParameterPS2K, ps2KValue);

            commandResult &= result;

            // The model receives the cleared value even if the drive writes failed.
            result &= this.AttributePS2KValue.ChangeFrom(this, ps2KValue);

            commandResult &= result;

            #region ReleaseRunningMode
            // The steps below run only when at least one write or the model update failed.
            if (!commandResult)
            {

                if (this.envPmBrick == null)
                {
                    this.envPmBrick = m_DeviceBrick.Kernel.ElementsProvider.GetElement<ParametersManagerBrick>(
                                        String.Format(MDL_ENVIRONMENT_PATH, m_DeviceBrick.Kernel.DomainId));
                }
                if (this.envPmBrick != null)
                {
                    DeviceControledByPS3 =
                        (BooleanAttribute)this.envPmBrick.parameterManagerPort.GetAttribute(
                            COMMAND_PANEL_DeviceControledByPS3_PATH);
                }
                // A missing flag attribute, or a flag that is true, skips both the dialog and the
                // disconnect.
                if (DeviceControledByPS3 != null && DeviceControledByPS3.AsBoolean() == false)
                {
                    this.functionManager.DisplayMessageDialogBox(new MsgConf(MsgIco.ICO_INFORMATION, MsgStyle.TYPE_OK, MsgBt.BT_OK, global::ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties.Resources.DEVICE_CONTROLLED_OTHER_CHANNEL_CONFIG_HEADER),
                                               new List<string>() { global::ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties.Resources.DEVICE_CONTROLLED_OTHER_CHANNEL_MSG });
                    if (this.envPmBrick != null)
                    {
                        this.commandDisconnect =
                            (BooleanAttribute)
                                this.envPmBrick.parameterManagerPort.GetAttribute(COMMAND_PANEL_COMMAND_DISCONNECT_PATH);
                    }

                    if (this.commandDisconnect != null)
                    {
                        // Setting the disconnect command to true is the last step, after the user
                        // has closed the dialog.
                        this.commandDisconnect.ChangeFrom(this, true);
                    }
                }
            }
            #endregion


            // The caller gets one element, the combined success of both writes and the model
            // update.
            return new object[] { commandResult };
        }

        #endregion CommandBaseService implementation
    }
}
