/*
 * Keeps a command panel's forward and reverse flags in step with a drive parameter, and on each
 * execution writes a speed value while the device is locked. The first DoExecute call runs
 * Initialize, which looks up four boolean attributes in the environment parameter model and
 * creates a linker that watches the RRS value. Linker callbacks then arrive through
 * NotificationLinkedDataHasChanged. Before that first call the attribute fields are null and no
 * link exists, which is why ChangeReverseCommandAllowed guards every attribute against null.
 */
using System;
using ArchitectureLayer.Services;
using DD.SysDev.Architecture;
using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Attributes;
using Linker;

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.Command
{
    public class CommandBackgroundService : CommandBaseService, ILinkerOwner
    {
        #region Static Fields

        public const string _ServiceId = "CommandBackgroundService";

        #endregion

        #region Fields

        /// <summary>
        /// Bound once in Initialize from the four command-panel paths below; all four are null
        /// until then.
        /// </summary>
        private ParametersManager.Valorizations.Attributes.BooleanAttribute reverseCommandAllowed;
        private ParametersManager.Valorizations.Attributes.BooleanAttribute forwardCommandAllowed;
        private ParametersManager.Valorizations.Attributes.BooleanAttribute reverseCommandState;
        private ParametersManager.Valorizations.Attributes.BooleanAttribute forwardCommandState;

        /// <summary>
        /// Cleared only at the end of Initialize, so a failure part-way leaves it true and the next
        /// DoExecute runs Initialize again.
        /// </summary>
        private bool firstLoop = true;
        private ILinker linker;

        #endregion

        #region Constructors
        const string MDL_ENVIRONMENT_PATH = "{0}#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
        private ParametersManagerBrick envPmBrick;
        const string COMMAND_PANEL_REVERSE_ALLOWED_ATTRIBUTE_PATH = "MDL#Environment|CFG#CommandStates|PRM#Command.ReverseAllowed|ATB#command.state";        
        private const string COMMAND_PANEL_FWD_ALLOWED_ATTRIBUTE_PATH = "MDL#Environment|CFG#CommandStates|PRM#Command.ForwardAllowed|ATB#command.state";
        private const string COMMAND_PANEL_FWD_STATE_ATTRIBUTE_PATH = "MDL#Environment|CFG#CommandStates|PRM#Command.ForwardState|ATB#command.state";
        private const string COMMAND_PANEL_REVERSE_STATE_ATTRIBUTE_PATH = "MDL#Environment|CFG#CommandStates|PRM#Command.ReverseState|ATB#command.state";
        private IDeviceBrick deviceBrick;
        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="serviceOwner"></param>
        public CommandBackgroundService(ArchitectureLayer.Architecture.IArchitectureElement serviceOwner)
            : base(_ServiceId, serviceOwner)
        {
            // The owner is cast here, so an owner that is not an IDeviceBrick fails at
            // construction; Initialize later reads its Kernel for the domain id.
            deviceBrick = (IDeviceBrick)serviceOwner;
        }
        /// <summary>
        /// The {0} placeholder is filled with the kernel's domain id in Initialize, giving the full
        /// path the linker watches under RRS_VAL.
        /// </summary>
        const string RRSParameterPath = "{0}#DEV#Drive#DeviceModule.CD.ParameterModel|MDL#DeviceParameters|CFG#RAM|PRM#RRS|ATB#Value";        
        const string RRS_VAL = "RRS_VAL";
        #endregion
        private void Initialize()
        {
            envPmBrick = deviceBrick.Kernel.ElementsProvider.GetElement<ParametersManagerBrick>(string.Format(MDL_ENVIRONMENT_PATH, deviceBrick.Kernel.DomainId));
            reverseCommandAllowed = (BooleanAttribute)envPmBrick.parameterManagerPort.GetAttribute(COMMAND_PANEL_REVERSE_ALLOWED_ATTRIBUTE_PATH); 
            forwardCommandState = (BooleanAttribute)envPmBrick.parameterManagerPort.GetAttribute(COMMAND_PANEL_FWD_STATE_ATTRIBUTE_PATH);
            reverseCommandState = (BooleanAttribute)envPmBrick.parameterManagerPort.GetAttribute(COMMAND_PANEL_REVERSE_STATE_ATTRIBUTE_PATH);
            forwardCommandAllowed = (BooleanAttribute)envPmBrick.parameterManagerPort.GetAttribute(COMMAND_PANEL_FWD_ALLOWED_ATTRIBUTE_PATH);
            
            // The linker calls back through this object as ILinkerOwner; registering RRS_VAL
            // routes changes on that path to NotificationLinkedDataHasChanged.
            linker = new Linker.Linker(this, kernel);            
            linker.RegisterLink(RRS_VAL, string.Format(RRSParameterPath, deviceBrick.Kernel.DomainId));            
            firstLoop = false;
        }

        /// <summary>
        /// Initializes on the first call, then writes the speed reference while the device is locked.
        /// </summary>
        /// <param name="arguments"></param>
        /// <returns>Returns an array holding true.</returns>
        protected override object[] DoExecute(params object[] arguments)
        {
            if (firstLoop)
            {
                Initialize();
            }
            // Base work runs on every call, including the first, after Initialize has bound the
            // fields.
            base.DoExecute(arguments);
            // Order matters here: ServiceTools is tested for null before DeviceIsLocked is read,
            // and nothing is written while global communication is lost.
            if (!HasGlobalCommunicationLost && ServiceTools != null && ServiceTools.DeviceIsLocked)
            {
                ushort speed = GetSpeed((SystemDeviceBrick)deviceBrick.ParentDevice);
                
                ServiceTools.WriteFunction(ParameterLFR, speed);
            }
            
            // The result is a single true whether or not the speed was written.
            return new object[] { true };
        }

        public virtual void NotificationLinkedDataHasChanged(object objectId, object newValue)
        {
            string linkId = objectId as string;
            if (linkId == RRS_VAL)
            {                
                // The value is unboxed as short, so it must arrive as a boxed short or the cast
                // throws. Example: 0 gives false, which forces forward allowed and forward state
                // true and clears both reverse flags; 1 or -1 gives true, which only sets reverse
                // allowed and leaves the other three flags as they were.
                bool reverseAllowed = !((short)newValue == 0);                
                ChangeReverseCommandAllowed(reverseAllowed);
            }
        }
        private void ChangeReverseCommandAllowed(bool allowed)
        {
            if (!allowed)
            {
                if (forwardCommandAllowed != null)
                {
                    forwardCommandAllowed.ChangeFrom(this, true);
                }
                if (forwardCommandState != null)
                {
                    forwardCommandState.ChangeFrom(this, true);
                }
                if (reverseCommandAllowed != null)
                {
                    reverseCommandAllowed.ChangeFrom(this, false);
                }
                if (reverseCommandState != null)
                {
                    reverseCommandState.ChangeFrom(this, false);
                }
            }
            else
            {
                if (reverseCommandAllowed != null)
                {
                    reverseCommandAllowed.ChangeFrom(this, true);
                }
            }
        }        
    }
}
