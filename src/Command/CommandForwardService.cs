/*
 * Sends the forward command. After the base class loads the command data, it clears bit 2 of the
 * drive's PS2K word and writes the result to the drive through the Modbus service tools. Only when
 * that write succeeds does it update the local PS2K value. If either step fails and the
 * environment model reports DeviceControledByPS3 as false, it shows an information dialog and sets
 * the Command_Disconnect command to true. The constructor resolves the root device, the
 * environment parameters manager and the function manager for the kernel's domain. If the
 * environment manager was not found then, it is looked up again when a failure occurs.
 */
namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.Command
{
    using System;
    using System.Collections.Generic;
    using ArchitectureLayer.Services;
    using DD.FM;
    using DD.FM.Architecture;
    using DD.SysDev.Architecture;
    using ParametersManager.Architecture;
    using ParametersManager.Valorizations.Attributes;
    using ATV71Dtm.Drive.DeviceServices.Common.Tools;
    using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;


    public class CommandForwardService : CommandBaseService
    {
        public const string _ServiceId = "ForwardCommandService";
        // masque du PS2K pour forcer la commande, masque == ~4=65531
        private const ushort _ForwardCommandSetMaskValue = 0xFFFB;

        private IDeviceBrick m_DeviceBrick;
        private ParametersManagerBrick envPmBrick;
        private readonly DeviceBrick systemDevice;
        private const string COMMAND_PANEL_DeviceControledByPS3_PATH = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#DeviceControledByPS3|ATB#value";
        private const string COMMAND_PANEL_COMMAND_DISCONNECT_PATH = "MDL#Environment|CFG#ATVCommandState|PRM#Command_Disconnect|ATB#command.state";
        private BooleanAttribute DeviceControledByPS3;
        private BooleanAttribute commandDisconnect;
        private readonly FunctionsManagerBrick functionManager;
        /// <summary>
        /// {0} is filled with the kernel's domain id, as in MDL_ENVIRONMENT_PATH.
        /// </summary>
        private const string _fmPath = "{0}#FunctionModule#FunctionModule.DD.UserFunctions";
        private const string MDL_ENVIRONMENT_PATH = "{0}#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";


        public CommandForwardService(ArchitectureLayer.Architecture.IArchitectureElement serviceOwner)
            : base(_ServiceId, serviceOwner)
        {
            this.m_DeviceBrick = serviceOwner as IDeviceBrick;
            if (this.m_DeviceBrick != null)
            {
                this.systemDevice = (DeviceBrick)this.GetRootDevice((DeviceBrick)this.m_DeviceBrick);
                if (this.kernel != null && this.envPmBrick == null)
                {
                    this.envPmBrick = this.m_DeviceBrick.Kernel.ElementsProvider.GetElement<ParametersManagerBrick>(string.Format(MDL_ENVIRONMENT_PATH, this.m_DeviceBrick.Kernel.DomainId));
                }
                if (this.systemDevice != null && this.systemDevice.Kernel != null)
                {
                    this.functionManager = this.systemDevice.Kernel.ElementsProvider.GetElement<FunctionsManagerBrick>(string.Format(_fmPath, this.systemDevice.Kernel.DomainId));
                }
            }
        }
        protected DD.SysDev.Architecture.IDeviceBrick GetRootDevice(DD.SysDev.Architecture.DeviceBrick deviceBrick)
        {
            DD.SysDev.Architecture.IDeviceBrick parentDeviceBrick = deviceBrick as DD.SysDev.Architecture.IDeviceBrick;

            // The second condition stops the walk at a device that is its own parent, so such a
            // root cannot loop forever. Example: drive, then module, then a system device whose
            // parent is null; the system device is returned.
            while (parentDeviceBrick.ParentDevice != null && parentDeviceBrick.ParentDevice != parentDeviceBrick)
            {
                parentDeviceBrick = parentDeviceBrick.ParentDevice;
            }

            return parentDeviceBrick;
        }

        protected  override object[] DoExecute(params object[] arguments)
        {
            bool result = true;

            //Recuperation du dictionnaire de données de commande.
            base.DoExecute(arguments);
            
            
            //Valeurs utiles à envoyer.
            ushort modifiedPS2K = ParametersManagerTools._GetAttributeUShortValue(this.AttributePS2KValue);


            // Example: PS2K 0x0007 & 0xFFFB = 0x0003. Bit 2 is cleared and every other bit is
            // kept.
            modifiedPS2K &= _ForwardCommandSetMaskValue;


            // With no ServiceTools in the command data, nothing is written and the result stays
            // true.
            if (this.ServiceTools == null)
            {
                return new object[] { result };
            }

            // The written value is the cached local PS2K with bit 2 cleared; the drive is not read
            // again first.
            bool writeSuccess = this.ServiceTools.WriteFunction(this.ParameterPS2K, modifiedPS2K);
            result &= writeSuccess;
            // The local value is updated only after a successful write, because the
            // short-circuited && skips the call otherwise, so the tool never shows a value that
            // the drive did not accept.
            writeSuccess = writeSuccess && this.AttributePS2KValue.ChangeFrom(this, modifiedPS2K);
            result &= writeSuccess;
              
            

            if (!result)
            {

                if (this.envPmBrick == null)
                {
                    // Looked up again here because the constructor lookup can be skipped or come
                    // back empty.
                    this.envPmBrick = this.m_DeviceBrick.Kernel.ElementsProvider.GetElement<ParametersManagerBrick>(string.Format(MDL_ENVIRONMENT_PATH, this.m_DeviceBrick.Kernel.DomainId));
                }
                if (this.envPmBrick != null)
                {
                    this.DeviceControledByPS3 = (BooleanAttribute)this.envPmBrick.parameterManagerPort.GetAttribute(COMMAND_PANEL_DeviceControledByPS3_PATH);
                }
                // Without the environment model or attribute, DeviceControledByPS3 is null and
                // the failure is reported without the warning.
                if (this.DeviceControledByPS3 != null && !this.DeviceControledByPS3.AsBoolean())
                {
                    // Shown only when the environment model reports DeviceControledByPS3 as false;
                    // a true value gives no dialog and no disconnect request.
                    this.functionManager.DisplayMessageDialogBox(
                        new MsgConf(MsgIco.Info, MsgStyle.OK, MsgBt.Default, Properties.Resources.DEVICE_CONTROLLED_OTHER_CHANNEL_CONFIG_HEADER),
                        new List<string> { Properties.Resources.DEVICE_CONTROLLED_OTHER_CHANNEL_MSG }
                    );

                    // disconnect if forwarding kill is not possible --> UMAS payload is not usable byPS2
                    if (this.envPmBrick != null)
                    {
                        this.commandDisconnect = (BooleanAttribute)this.envPmBrick.parameterManagerPort.GetAttribute(COMMAND_PANEL_COMMAND_DISCONNECT_PATH);
                    }
                    if (this.commandDisconnect != null)
                    {
                        // The disconnect is requested by setting this environment command
                        // attribute to true.
                        this.commandDisconnect.ChangeFrom(this, true);
                    }

                }

            }


            // Returns a single-element array with the combined outcome, the form that
            // CheckServiceExecutionResult reads.
            return new object[] {result};
        }
    }

}
