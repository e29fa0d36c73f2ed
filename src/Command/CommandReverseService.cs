/*
 * Sets bit 2 of the drive's PS2K command word, writes the word through the service tools and then
 * mirrors it into the local attribute. The constructor finds the root device and looks up the
 * environment parameter manager and the function manager through kernel element providers, with
 * each path formatted with a domain id. If the write or the attribute update fails, DoExecute
 * reads the environment's DeviceControledByPS3 flag. When that flag is false, it shows a dialog
 * and sets the Command_Disconnect attribute to true.
 */
using System;
using System.Collections.Generic;
using ArchitectureLayer.Architecture;
using ArchitectureLayer.Architecture.Attributes;
using ArchitectureLayer.Services;
using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties;
using DD.FM;
using DD.FM.Architecture;
using DD.SysDev.Architecture;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Attributes;
using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;
using ParametersManager.Valorizations.Parameters;

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.Command
{
    public class CommandReverseService : CommandBaseService
    {
        public const string _ServiceId = "ReverseCommandService";
        /// <summary>
        /// OR-ed into the PS2K value, so only bit 2 is forced on and the other bits are kept:
        /// 0x0001 becomes 0x0005, while 0x0004 stays 0x0004.
        /// </summary>
        private const ushort _ReverseCommandSetMaskValue = 0x0004;
        private readonly DD.SysDev.Architecture.DeviceBrick systemDevice;
        BooleanAttribute DeviceControledByPS3;
        BooleanAttribute commandDisconnect;
        private const string _fmPath = "{0}#FunctionModule#FunctionModule.DD.UserFunctions";

        private DD.SysDev.Architecture.IDeviceBrick m_DeviceBrick;
        private ParametersManager.Architecture.ParametersManagerBrick envPmBrick;
        private const string COMMAND_PANEL_DeviceControledByPS3_PATH = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#DeviceControledByPS3|ATB#value";
        private const string COMMAND_PANEL_COMMAND_DISCONNECT_PATH = "MDL#Environment|CFG#ATVCommandState|PRM#Command_Disconnect|ATB#command.state";
        private const string MDL_ENVIRONMENT_PATH = "{0}#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
        private DD.FM.Architecture.FunctionsManagerBrick functionManager;


        #region constructor
        public CommandReverseService(ArchitectureLayer.Architecture.IArchitectureElement serviceOwner)
            : base(_ServiceId, serviceOwner)

        {
            // If the owner is not a device brick, every lookup is skipped and envPmBrick and
            // functionManager stay null.
            m_DeviceBrick = serviceOwner as DD.SysDev.Architecture.IDeviceBrick;
            if (m_DeviceBrick != null)
            {
                // pouvoir rappeler une méthode du Services d'un autre device
                this.systemDevice = GetRootDevice((DD.SysDev.Architecture.DeviceBrick)m_DeviceBrick) as DD.SysDev.Architecture.DeviceBrick;

                // pouvoir utiliser les paramètres "Commande panel"
                if(this.kernel!=null && envPmBrick == null)
                    envPmBrick = m_DeviceBrick.Kernel.ElementsProvider.GetElement<ParametersManager.Architecture.ParametersManagerBrick>(string.Format(MDL_ENVIRONMENT_PATH, m_DeviceBrick.Kernel.DomainId));


                // function manager
                if (this.systemDevice != null && this.systemDevice.Kernel != null)
                {
                // Taken from the root device's kernel, not the owner's, with the root kernel's
                // domain id formatted into the path.
                this.functionManager = this.systemDevice.Kernel.ElementsProvider.GetElement<DD.FM.Architecture.FunctionsManagerBrick>(string.Format(_fmPath, this.systemDevice.Kernel.DomainId));
                }
              
            }
        }

        /// <summary>
        /// Follows ParentDevice links upward and stops at a device whose parent is null or itself.
        /// For a chain A→B→C where C has no parent, A gives C, and a parentless device is returned
        /// unchanged.
        /// </summary>
        protected DD.SysDev.Architecture.IDeviceBrick GetRootDevice(DD.SysDev.Architecture.DeviceBrick deviceBrick)
        {
            DD.SysDev.Architecture.IDeviceBrick currentDevice = deviceBrick;
            while (currentDevice.ParentDevice != null && currentDevice.ParentDevice != currentDevice)
            {
                currentDevice = currentDevice.ParentDevice;
            }
            return currentDevice;
        }


        #endregion

        #region methode Execute

        protected override object[] DoExecute(params object[] arguments)
        {
            bool result = true;
            bool stepResult;
            ushort attributeValue;
            base.DoExecute(arguments);

            attributeValue = ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager.ParametersManagerTools._GetAttributeUShortValue(this.AttributePS2KValue);
            attributeValue |= _ReverseCommandSetMaskValue;

            // Without service tools nothing is written and true is returned, so no warning is
            // shown either.
            if (this.ServiceTools != null)
            {
                // send the request
                stepResult = this.ServiceTools.WriteFunction(this.ParameterPS2K, attributeValue);
                result = result && stepResult;

                // change attribute value
                stepResult = result && this.AttributePS2KValue.ChangeFrom(this, attributeValue);
                result = result && stepResult;
            }
            else
            {
                return new object[] { result };
            }

            if (!result)
            {
                // Looked up again here because the constructor skips this lookup when the kernel
                // is null.
                if (envPmBrick == null)
                    envPmBrick = m_DeviceBrick.Kernel.ElementsProvider.GetElement<ParametersManager.Architecture.ParametersManagerBrick>(string.Format(MDL_ENVIRONMENT_PATH, m_DeviceBrick.Kernel.DomainId));
                if (envPmBrick != null)
                    DeviceControledByPS3 = (BooleanAttribute)envPmBrick.parameterManagerPort.GetAttribute(COMMAND_PANEL_DeviceControledByPS3_PATH);
                // The warning runs only when the flag exists and reads false; a missing flag or a
                // true value just returns false.
                if (DeviceControledByPS3 != null && !DeviceControledByPS3.AsBoolean())
                {
                    this.functionManager.DisplayMessageDialogBox(
                           new MsgConf(MsgIco.NoIco, MsgStyle.LeftAlign, MsgBt.Ok, Properties.Resources.DEVICE_CONTROLLED_OTHER_CHANNEL_CONFIG_HEADER),
                           new List<string>() { Properties.Resources.DEVICE_CONTROLLED_OTHER_CHANNEL_MSG });

                    if(envPmBrick != null)
                        commandDisconnect = (BooleanAttribute)envPmBrick.parameterManagerPort.GetAttribute(COMMAND_PANEL_COMMAND_DISCONNECT_PATH);
                    // The outcome of the disconnect change does not affect the returned result.
                    if (commandDisconnect != null)
                        commandDisconnect.ChangeFrom(this, true);
                }
            }
            return new object[] { result };
        }
        #endregion
    }
}
