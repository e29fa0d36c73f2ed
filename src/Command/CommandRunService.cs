/*
 * Sends a run command to the drive by setting the run mask bits in the PS2K command word. It then
 * polls the ETI status register until the drive leaves its transitional state or about 2000 ms
 * pass, and reads LRS5 to see whether the motor is running with current present. The constructor
 * resolves the root device, the environment parameter manager and the function manager once, and
 * DoExecute reuses them, looking up the parameter manager again if it is still null. When the
 * command fails and the DeviceControledByPS3 attribute reads false, a warning dialog is shown and
 * the Command_Disconnect attribute is set to true.
 */
namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.Command
{
    using System;
    using System.Collections.Generic;

    using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;
    using ATV71Dtm.Services.Common.Common;

    public class CommandRunService : CommandBaseService
    {

        #region Public constants
        ///<summary>
        ///<para>Service Id.</para>
        ///</summary>
        public const string _ServiceId = "RunCommandService";
        #endregion

        #region Private constants

        /// Time duration to wait for result of run command.
        private const int _RunCommandResultWaitTime = 2000;
        /// ETI register bit which indicates that the state of the motor is running.
        private const int _ETIFlagMotorIsRunning = 0x0010;
        /// <summary>
        /// ETI bit that is set while the drive is in a transitional state; DoExecute keeps polling
        /// ETI for as long as this bit is set.
        /// </summary>
        private const int _ETIFlagDriveIsInTransitionalState = 0x0040;

        // LRS5 register bit which indicates that the state of the motor current is present(000b: No current, 001b: Current present).
        private const int _LRS5FlagMotorCurrentPresent = 0x2000;

        /// <summary>
        /// Attribute paths read through the environment parameter manager port, only when a run
        /// command has failed.
        /// </summary>
        private const string COMMAND_PANEL_DeviceControledByPS3_PATH = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#DeviceControledByPS3|ATB#value";
        private const string COMMAND_PANEL_COMMAND_DISCONNECT_PATH = "MDL#Environment|CFG#ATVCommandState|PRM#Command_Disconnect|ATB#command.state";
        /// <summary>
        /// Element-name patterns in which {0} is replaced with the kernel's DomainId to find the
        /// function manager and the environment parameter manager.
        /// </summary>
        private const string _fmPath = "{0}#FunctionModule#FunctionModule.DD.UserFunctions";
        private const string MDL_ENVIRONMENT_PATH = "{0}#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
        #endregion

        #region Private variables
        /// <summary>
        /// Owner cast to a device brick; it stays null when the owner is not one, and in that case
        /// the constructor resolves nothing else.
        /// </summary>
        private DD.SysDev.Architecture.IDeviceBrick m_DeviceBrick = null;
        /// <summary>
        /// Environment parameter manager, looked up in the constructor and looked up again in
        /// DoExecute while it is still null.
        /// </summary>
        private ParametersManager.Architecture.ParametersManagerBrick envPmBrick;
        /// <summary>
        /// Top of the owner's parent chain; its kernel supplies the function manager that shows the
        /// warning dialog.
        /// </summary>
        private readonly DD.SysDev.Architecture.DeviceBrick systemDevice;
        /// <summary>
        /// Both attributes are read again from envPmBrick on each failed run, and they keep the
        /// last value found when a later lookup is skipped.
        /// </summary>
        private ParametersManager.Valorizations.Attributes.BooleanAttribute DeviceControledByPS3;
        private ParametersManager.Valorizations.Attributes.BooleanAttribute commandDisconnect;
        private readonly DD.FM.Architecture.FunctionsManagerBrick functionManager;

        #endregion

        #region Public implementation
        ///<summary>
        ///<para>drive service constructor.</para>
        ///</summary>
        ///
        public CommandRunService(ArchitectureLayer.Architecture.IArchitectureElement serviceOwner)
            : base(_ServiceId, serviceOwner)
        {
            m_DeviceBrick = serviceOwner as DD.SysDev.Architecture.IDeviceBrick;

            if (m_DeviceBrick != null)
            {
                systemDevice = (DD.SysDev.Architecture.DeviceBrick)GetRootDevice((DD.SysDev.Architecture.DeviceBrick)m_DeviceBrick);

                // envPmBrick is always null at this point, so the lookup runs whenever the base
                // class has set kernel; it uses the owner's own kernel and DomainId.
                if (kernel != null && envPmBrick == null)
                    envPmBrick = m_DeviceBrick.Kernel.ElementsProvider.GetElement<ParametersManager.Architecture.ParametersManagerBrick>(
                        string.Format(MDL_ENVIRONMENT_PATH, m_DeviceBrick.Kernel.DomainId));

                if (systemDevice?.Kernel != null)
                {
                    functionManager = systemDevice.Kernel.ElementsProvider.GetElement<DD.FM.Architecture.FunctionsManagerBrick>(
                    string.Format(_fmPath, systemDevice.Kernel.DomainId));
                }
            }

        }
        /// <summary>
        /// Walks ParentDevice links upward and stops at a device with no parent or one that is its
        /// own parent, so a self-referencing root cannot loop forever; for example, A with parent
        /// B, where B is its own parent, returns B.
        /// </summary>
        protected DD.SysDev.Architecture.IDeviceBrick GetRootDevice(DD.SysDev.Architecture.DeviceBrick deviceBrick)
        {
            DD.SysDev.Architecture.IDeviceBrick localDevice = deviceBrick;
            while ((localDevice.ParentDevice != null) && (localDevice.ParentDevice != localDevice))
            {
                localDevice = localDevice.ParentDevice;
            }

            return localDevice;
        }

        /// <summary>
        /// Returns a one-element array holding the overall success flag. Success needs both the
        /// PS2K write and the attribute update. The running check only adds a second attribute
        /// update, so a motor that stays stopped does not by itself make the result false. When
        /// ServiceTools is null after the base call, nothing is written and the result stays true.
        /// </summary>
        protected override object[] DoExecute(params object[] arguments)
        {
            // Initializations.
            bool commandResult = true;
            bool retVal = false;
            // Executes base service first to get ServiceTools object.
            base.DoExecute(arguments);
            // Set Forced Local input bit of CMD.
            unchecked
            {
                // The current PS2K attribute value is ORed with the run mask from the base class,
                // so any bits already set stay set; the unchecked block makes the narrowing casts
                // wrap instead of throwing.
                ushort modifiedPS2K = ParametersManagerTools._GetAttributeUShortValue(AttributePS2KValue);
                modifiedPS2K = (ushort)(modifiedPS2K | _PS2KRunCommandSetMaskValue);
                if (ServiceTools != null)
                {
                    retVal = ServiceTools.WriteFunction(ParameterPS2K, modifiedPS2K);
                    // Both the register write and the attribute change must succeed for
                    // commandResult to stay true; the attribute changes only after a successful write.
                    retVal = retVal && AttributePS2KValue.ChangeFrom(this, modifiedPS2K);
                    commandResult &= retVal;
                }

                // Run the motor.
                bool motorRunningStatus = false;
                // Polling runs only when the write and the attribute update both succeeded.
                if (commandResult && ServiceTools != null)
                {
                    bool motorInTransitionalState = false;
                    object readObject = null;
                    ushort etiRegisterValue = 0;
                    int tick = 0;
                    // Elapsed time is measured in Environment.TickCount milliseconds. A null read
                    // leaves the previous transitional flag in place; that flag starts as false,
                    // so a failed first read ends the loop at once.
                    int startTick = System.Environment.TickCount;
                    do
                    {
                        readObject = ServiceTools.ReadFunction(ParameterETI);
                        if (readObject != null)
                        {
                            // The read value must be a boxed ushort for this unboxing cast; any
                            // other boxed type throws InvalidCastException.
                            etiRegisterValue = (ushort)readObject;
                            // Example: ETI 0x0050 has both the transitional bit (0x0040) and the
                            // running bit (0x0010) set, so polling continues; 0x0010 alone ends
                            // it.
                            motorInTransitionalState = (etiRegisterValue & _ETIFlagDriveIsInTransitionalState) == _ETIFlagDriveIsInTransitionalState;
                        }
                        tick = System.Environment.TickCount - startTick;
                    } while (motorInTransitionalState && tick <= _RunCommandResultWaitTime && !ServiceTools.HasGlobalCommunicationLoss);

                    object lrs5ReadObject = ServiceTools.ReadFunction(ParameterLRS5);
                    // readObject holds the last ETI read; if it or the LRS5 read is null, the
                    // motor is treated as not running.
                    if (readObject != null && lrs5ReadObject != null)
                    {
                        // Running means ETI bit 0x0010 and LRS5 bit 0x2000 are both set; for
                        // example, ETI 0x0010 with LRS5 0x2001 gives true, and with LRS5 0x0001
                        // gives false.
                        ushort lrs5RegisterValue = (ushort)lrs5ReadObject;

                        // Process only if current not in transitional state.
                        motorRunningStatus = (etiRegisterValue & _ETIFlagMotorIsRunning) == _ETIFlagMotorIsRunning && (lrs5RegisterValue & _LRS5FlagMotorCurrentPresent) == _LRS5FlagMotorCurrentPresent;

                    }
                }
                // Update the AttributePS2KValue attribute only if motor is running.
                if (motorRunningStatus)
                {
                    // Writes the same PS2K value to the attribute a second time, and a failure
                    // here makes the result false.
                    retVal = AttributePS2KValue.ChangeFrom(this, modifiedPS2K);
                    commandResult &= retVal;
                }
                // Result

                if (!commandResult)
                {
                    // Retries the lookup the constructor may have skipped, using m_DeviceBrick's
                    // kernel and DomainId.
                    if (envPmBrick == null)
                        envPmBrick = m_DeviceBrick.Kernel.ElementsProvider.GetElement<ParametersManager.Architecture.ParametersManagerBrick>(
                           string.Format(MDL_ENVIRONMENT_PATH, m_DeviceBrick.Kernel.DomainId));
                    if (envPmBrick != null)
                    {
                        DeviceControledByPS3 = (ParametersManager.Valorizations.Attributes.BooleanAttribute)envPmBrick
                            .parameterManagerPort.GetAttribute(COMMAND_PANEL_DeviceControledByPS3_PATH);
                    }
                    // The warning appears only when the attribute was found and reads false; a
                    // missing attribute or a true value skips both the dialog and the disconnect
                    // flag.
                    if (DeviceControledByPS3 != null && !DeviceControledByPS3.AsBoolean())
                    {
                        // load the function manager provider of drive system device
                        DD.FM.Architecture.IFunctionsProvider provider = functionManager;
                        // The dialog uses warning icon and style, a single OK button, and header
                        // and message text taken from resources.
                        var messageConfig = new DD.FM.MsgConf(DD.FM.MsgIco.Warning,
                            DD.FM.MsgStyle.Warning,
                            DD.FM.MsgBt.OK,
                            ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties.Resources.DEVICE_CONTROLLED_OTHER_CHANNEL_CONFIG_HEADER);
                        var contents = new List<string> { ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties.Resources.DEVICE_CONTROLLED_OTHER_CHANNEL_MSG };

                        provider.DisplayMessageDialogBox(messageConfig, contents);

                        // Set Command_Disconnect to true to avoid continous LocalMode messages.
                        if (envPmBrick != null)
                        {
                            commandDisconnect = (ParametersManager.Valorizations.Attributes.BooleanAttribute)envPmBrick
                         .parameterManagerPort.GetAttribute(COMMAND_PANEL_COMMAND_DISCONNECT_PATH);
                        }
                        if (commandDisconnect!=null)
                        { commandDisconnect.ChangeFrom(this, true); }
                   
                    }
                }
            }
            // The returned flag is the same whether or not the warning was shown.
            return new object[] { commandResult };
        }

        #endregion
    }
}
