/*
 * Provides shared state and helpers for drive command services. DoExecute loads a command-data
 * dictionary from DTM data storage. The ServiceTools property reads and writes the Modbus tool
 * object kept in that dictionary under a fixed key. The drive parameters PS2K, LFR, LRS1, LRS5 and
 * ETI are looked up by path in the owner device's parameters manager on first use, then cached
 * together with their value attributes. Derived services call base.DoExecute first, so that
 * CommandData, and with it ServiceTools, is in place before they read run, connection or lock
 * state or write parameters.
 */
namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.Command
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Globalization;

    using ArchitectureLayer.Services;

    using DD.FM;
    using DD.FM.Architecture;
    using DD.SysDev.Architecture;

    using log4net;
    using ParametersManager.Valorizations.Attributes;
    using ParametersManager.Valorizations.Parameters;
    using ParametersManager.Architecture;

    using ATV71Dtm.Drive.DeviceServices.Common.Tools;
    using static ATV71Dtm.Drive.DeviceServices.Common.Tools.ServiceTools;
    using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;
    using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools;
    using ATV71Dtm.Services.Common.Common;
    using Ps2ParametersManager;


    /// <summary>
    /// Implements IGPInhibateGPUpdate in two ways: InhibateGPUpdate reports the
    /// inhibateGPToPMUpdate flag, and ConfId always returns null.
    /// </summary>
    public abstract class CommandBaseService : SynchronousService, IGPInhibateGPUpdate  
    {
        #region Constants

        protected const string _FunctionNameCheckServiceExecutionResult = "CheckServiceExecutionResult";
        private const string _FunctionNameGetCommandData = "GetCommandData";
        private const string _FunctionNameGetSpeed = "GetSpeed";
        
        /// <summary>
        /// The format arguments are, in order: the runtime type name, the calling function name,
        /// the service id, the expected type name and the found type name.
        /// </summary>
        private const string _ErrorMsgCanNotEvaluateServiceExecutionResult = "{0}-{1} : can not evaluate service \"{2}\" execution result : type \"{3}\" is expected, type \"{4}\" has been found.";
        private const string _ErrorMsgNoServiceReturnedData = "{0}-{1} : service \"{2}\" has no return data.";
        private const string _ErrorMsgCanNotRetrieveCommandDataFromServiceArguments = "{0}-{1} : can not retrieve command data from the service arguments.";
        private const string _ErrorMsgCanNotRetrieveSpeedDataFromCommandData = "{0}-{1} : can not retrieve speed data from the command data.";

        /// <summary>
        /// Only the first element of a service's returned array carries its bool outcome.
        /// </summary>
        private const int _ServiceExecutionResultIndex = 0;
        private const int _CommandDataServiceArgumantIndex = 0;

        /// <summary>
        /// Key under which DTM data storage holds the command dictionary.
        /// </summary>
        protected const string _CommandDataId = "CommandData";
        /// <summary>
        /// Key of the ServiceToolsModbus entry inside the command dictionary.
        /// </summary>
        protected const string _ServiceToolsCommandDataId = "ServiceTools";
        public const string _ServiceToolsId = "DriveCommandServiceTools";
        
        /// <summary>
        /// Each path names a model, a configuration and a parameter in MDL#|CFG#|PRM# form; all
        /// five point into the RAM configuration of DeviceParameters.
        /// </summary>
        private const string _PS2KParameterFullPath = "MDL#DeviceParameters|CFG#RAM|PRM#PS2K";
        private const string _LFRParameterFullPath = "MDL#DeviceParameters|CFG#RAM|PRM#LFR";
        private const string _LRS1ParameterFullPath = "MDL#DeviceParameters|CFG#RAM|PRM#LRS1";
        private const string _LRS5ParameterFullPath = "MDL#DeviceParameters|CFG#RAM|PRM#LRS5";
        private const string _ETIParameterFullPath = "MDL#DeviceParameters|CFG#RAM|PRM#ETI";
        /// <summary>
        /// This path lies in the environment model and is read through the system device's
        /// extra-data parameters manager, not through the owner device's manager.
        /// </summary>
        private const string COMMAND_VALUE = "MDL#Environment|CFG#ATVCommandState|PRM#Command_Value|ATB#command.value";
        /// <summary>
        /// Bit 0 of PS2K marks a run command, and HasRunningState tests it.
        /// </summary>
        protected const ushort _PS2KRunCommandSetMaskValue = 0x01;
        protected const ushort _PS2KNoCommandMaskValue = 0x00;

        public const string _DtmDriveCommandDebugLoggerId = "Dtm.Drive.Command";
        #endregion


        /// <summary>
        /// GetCommandData and the ServiceTools accessors share this dictionary; it stays null until
        /// the first DoExecute.
        /// </summary>
        private IDictionary<string, object> commandData;
        
 
        private readonly IDeviceBrick ownerDevice;

        private ParametersManager.Valorizations.Parameters.IParameter parameterPS2K = null;
        private ParametersManager.Valorizations.Parameters.IParameter parameterLFR = null;
        private IAttribute attributePS2KValue = null;

        private IParameter parameterLRS1 = null;
        private IAttribute attributeLRS1Value = null;
        
        /// <summary>
        /// log4net returns the same logger for the same name, so every command service writes to
        /// one log.
        /// </summary>
        private readonly ILog commandDebugLogger = LogManager.GetLogger(_DtmDriveCommandDebugLoggerId);
        /// <summary>
        /// Starts true, so InhibateGPUpdate reports inhibition until a derived service clears it.
        /// </summary>
        private bool inhibateGPToPMUpdate = true;

        private IParameter parameterLRS5 = null;
        private IAttribute attributeLRS5Value = null;

        private ParametersManager.Valorizations.Parameters.IParameter parameterETI = null;
        private ParametersManager.Valorizations.Attributes.IAttribute attributeETIValue = null;

        


        public CommandBaseService(string serviceId, ArchitectureLayer.Architecture.IArchitectureElement serviceOwner)
            : base(serviceId, serviceOwner)
        {

            // This is null when the owner is not an IDeviceBrick, and the parameter properties
            // below dereference it on first use, so they need a device owner.
            this.ownerDevice = serviceOwner as IDeviceBrick;

        }
        protected  override object[] DoExecute(params object[] arguments)
        {
            // GetCommandData reloads the dictionary only when it is null or empty.
            // CommandForwardService ignores the null return and builds its own result.
            this.CommandData = this.GetCommandData(arguments);
            return null;
        }

       

   


        

        protected ILog CommandDebugLogger
        {
            get { return this.commandDebugLogger; }
        }
        protected bool InhibateGPToPMUpdate
        {
            get { return this.inhibateGPToPMUpdate; }

            set { this.inhibateGPToPMUpdate = value; }
        }
        #region Attribute accessors

        protected IDictionary<string, object> CommandData
        {
            get { return this.commandData; }
            set
            {
                this.commandData = value;
                
            }
        }
        protected ServiceToolsModbus ServiceTools
        {
            get
            {
                // Returns null when CommandData is missing, has no entry under the key, or holds
                // an object that is not a ServiceToolsModbus.
                ServiceToolsModbus serviceTools = null;
                if (this.CommandData != null)
                {
                    bool containsServiceTools = this.CommandData.ContainsKey(_ServiceToolsCommandDataId);
                    if (containsServiceTools)
                    {
                        serviceTools = this.commandData[_ServiceToolsCommandDataId] as ServiceToolsModbus;
                    }
                }
                
                return serviceTools;
            }

            set
            {
                // When CommandData is null the assignment is dropped without notice, so DoExecute
                // must have run before this setter is used.
                if (this.CommandData != null)
                {
                    bool containsServiceTools = this.CommandData.ContainsKey(_ServiceToolsCommandDataId);
                    if (containsServiceTools)
                    {
                        // Assigns through the indexer when the key exists, because Add throws on
                        // an existing key.
                        this.commandData[_ServiceToolsCommandDataId] = value;
                    }
                    else
                    {
                        this.commandData.Add(_ServiceToolsCommandDataId, value);
                    }
                }
            }
        }

        


        protected IDeviceBrick OwnerDevice
        {
            get
            {
                return this.ownerDevice;
            }
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Only a bool in the first element counts; null, an empty array or a non-bool all give
        /// false. A non-bool is logged as an error.
        /// </summary>
        protected bool CheckServiceExecutionResult(object[] serviceReturn, string serviceId)
        {
            bool result = false;

            if (serviceReturn != null)
            {
                if (serviceReturn.Length > 0)
                {
                    try
                    {
                        result = (bool)serviceReturn[_ServiceExecutionResultIndex];
                    }
                    catch (InvalidCastException)
                    {
                        string errorMessage = string.Format(
                            CultureInfo.InvariantCulture,
                            _ErrorMsgCanNotEvaluateServiceExecutionResult,
                            this.GetType().FullName,
                            _FunctionNameCheckServiceExecutionResult,
                            serviceId,
                            typeof(bool).FullName,
                            serviceReturn[_ServiceExecutionResultIndex].GetType().FullName);
                        CommandDebugLogger.Error(errorMessage);
                    }
                }

                else
                {
                    string errorMessage = string.Format(
                        CultureInfo.InvariantCulture,
                        _ErrorMsgNoServiceReturnedData,
                        this.GetType().FullName,
                        _FunctionNameCheckServiceExecutionResult,
                        serviceId);
                }
            }
            else
            {
                string errorMessage = string.Format(
                    CultureInfo.InvariantCulture,
                    _ErrorMsgNoServiceReturnedData,
                    this.GetType().FullName,
                    _FunctionNameCheckServiceExecutionResult,
                    serviceId);
            }

            return result;
        }


     


        //**********OIF Start*****************************************
        protected bool HasRunningState
        {
            get
            {
                bool result = false;
                // Unboxing requires the attribute to hold exactly a ushort; a boxed int would
                // throw InvalidCastException. Example: PS2K = 0x0005 gives 5 & 1 = 1, so running;
                // 0x0004 gives 0, so not running.
                ushort psk = (ushort)this.AttributePS2KValue.AsObject();

                if ((psk & _PS2KRunCommandSetMaskValue) != 0)
                {
                    result = true;
                }

                return result;
            }
        }

        protected bool IsConnected
        {
            // Connected means the tool holds a non-empty connection id. This needs ServiceTools
            // present, as do IsLocked and the writes of derived services.
            get { return (string.IsNullOrEmpty( this.ServiceTools.ConnectionId)==false); }
        }

        protected bool IsLocked
        {
            get { return this.ServiceTools.DeviceIsLocked; }
        }
        protected bool HasGlobalCommunicationLost
        {
            get
            {
                bool error = false;
                // Without a command-data tool, the kernel-wide communication-loss state is used
                // instead, so this also answers before DoExecute has loaded CommandData.
                if (this.ServiceTools != null)
                {
                    error = this.ServiceTools.HasGlobalCommunicationLoss;
                }
                else
                {
                    error = global::ATV71Dtm.Drive.DeviceServices.Common.Tools.ServiceTools._GetGlobalCommunicationLoss(this.kernel);
                }
                return error;
            }
        }

        protected IParameter ParameterPS2K
        {
            get
            {
                // The lookup is retried on each access until it yields an IParameter; from then on
                // the cached instance is kept for the life of the service. The other parameter
                // properties follow the same rule.
                if (this.parameterPS2K == null)
                {
                    this.parameterPS2K = this.ownerDevice.ParametersManager.GetElement(_PS2KParameterFullPath) as IParameter;
                }

                return this.parameterPS2K;
            }
        }
        protected IAttribute AttributePS2KValue
        {
            get
            {
                // The default value attribute is cached once found, so later reads and ChangeFrom
                // calls go through this same attribute instance.
                if (this.attributePS2KValue == null)
                {
                    this.attributePS2KValue = this.ParameterPS2K._GetParameterDefaultValueAttribute();
                }

                return this.attributePS2KValue;
            }
        }

        protected IParameter ParameterLRS1
        {
            get
            {
                if (this.parameterLRS1 == null)
                {
                    this.parameterLRS1 = this.ownerDevice.ParametersManager.GetElement(_LRS1ParameterFullPath) as IParameter;
                }

                return this.parameterLRS1;
            }
        }
        protected IAttribute AttributeLRS1Value
        {
            get
            {
                if (this.attributeLRS1Value == null)
                {
                    this.attributeLRS1Value = this.ParameterLRS1._GetParameterDefaultValueAttribute();
                }

                return this.attributeLRS1Value;
            }
        }
        protected IParameter ParameterLRS5
        {
            get
            {
                if (this.parameterLRS5 == null)
                {
                    this.parameterLRS5 = this.ownerDevice.ParametersManager.GetElement(_LRS5ParameterFullPath) as IParameter;
                }

                return this.parameterLRS5;
            }
        }
        protected ParametersManager.Valorizations.Parameters.IParameter ParameterETI
        {
            get
            {
                if (this.parameterETI == null)
                {
                    this.parameterETI = this.ownerDevice.ParametersManager.GetElement(_ETIParameterFullPath) as ParametersManager.Valorizations.Parameters.IParameter;
                }

                return this.parameterETI;
            }
        }
        protected ParametersManager.Valorizations.Parameters.IParameter ParameterLFR
        {
            get
            {
                if (this.parameterLFR == null)
                {
                    this.parameterLFR = this.ownerDevice.ParametersManager.GetElement(_LFRParameterFullPath) as ParametersManager.Valorizations.Parameters.IParameter;
                }

                return this.parameterLFR;
            }
        }
        protected IAttribute AttributeLRS5Value
        {
            get
            {
                if (this.attributeLRS5Value == null)
                {
                    this.attributeLRS5Value = this.ParameterLRS5._GetParameterDefaultValueAttribute();
                }

                return this.attributeLRS5Value;
            }
        }
        protected ParametersManager.Valorizations.Attributes.IAttribute AttributeETIValue
        {
            get
            {
                if (this.attributeETIValue == null)
                {
                    this.attributeETIValue = this.ParameterETI._GetParameterDefaultValueAttribute();
                }

                return this.attributeETIValue;
            }
        }

        protected IDictionary<string, object> GetCommandData(object[] arguments)
        {


            // A non-empty dictionary is kept as it is. A null or empty one is replaced by the
            // stored one, or by a new empty dictionary when storage holds none or holds another
            // type.
            if (this.commandData == null || this.commandData.Count == 0)
            {
                this.commandData = DataStorageTools._GetDtmData(this.kernel, _CommandDataId) as IDictionary<string, object>;
                if (this.commandData == null)
                {
                    this.commandData = new Dictionary<string, object>();
                }

            }

            return this.commandData;
        }

        protected ushort GetSpeed(SystemDeviceBrick systemDevice)
        {
            // Returns 0 when the system device or the command attribute is missing.
            ushort value = 0;
            if (systemDevice != null)
            {
                //Recuperation du parametre CMD à reception du processus de controle.
                ParametersManager.Valorizations.Attributes.IAttribute cmdAttribute = systemDevice.ExtraDataParametersManager.GetAttribute(COMMAND_VALUE); ;

                if (cmdAttribute != null)
                {
                    // As in HasRunningState, the attribute value must be a boxed ushort.
                    value = (ushort)cmdAttribute.AsObject();
                }

            }
            return value;

        }

        //**********OIF Stop*****************************************

        public bool InhibateGPUpdate { get { return this.InhibateGPToPMUpdate; } }
        public Ps2ParametersManagerBrick.eConfId? ConfId { get { return null;} }
        #endregion
    }
}
