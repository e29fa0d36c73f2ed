/*
 * Works out drive states for an ATV71 device from Modbus source parameters in the "RAM"
 * configuration, and mirrors several of them into the "CommandPanel" configuration.
 * SetStateDescriptors builds the descriptors: bit tests on single UInt16 words, custom
 * computations over several words, and direct copies of HMIS and LFT. UpdateStates runs after the
 * base update and derives the command panel flags from those states. It also writes the current
 * fault text and can force the fault state. BeforeUpdate, the attribute value-changed handler and
 * AfterSynchronize share the lftChanged flag to decide whether the history fault manager may
 * update.
 */
using System;
using System.Collections.Generic;
using log4net;
using ArchitectureLayer;
using ArchitectureLayer.Architecture;
using ArchitectureLayer.Services;
using ArchitectureLayer.Architecture.Attributes;
using DD.SysDev.Architecture;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Parameters;
using ParametersManager.Valorizations.Attributes;
using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;
using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools;
using ATV71Dtm.Drive.DeviceServices.Common.StatesSynchronization;

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.StatesSynchro
{
    /// <summary>
    /// The states synchronization service for the modbus ATV71 DTM.
    /// </summary>
    [DefaultService(true)]
    public class StatesSynchronizationModbusATV71Service : StatesSynchronizationService
    {

        #region Constants

        /// <summary>
        /// Passed to the base constructor as the parameters manager that holds the computed state
        /// attributes.
        /// </summary>
        private const string _StateParametersManagerId = @"ATVLIFT#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
        /// <summary>
        /// The source and command panel constants point at the same parameters manager id and the
        /// same "DeviceParameters" model. They differ only in configuration: "RAM" for the values
        /// read from the drive, "CommandPanel" for the mirrored values.
        /// </summary>
        private const string _SourceParametersParametersManagerId = @"ATVLIFT#DEV#Drive#DeviceModule.CD.ParameterModel";
        private const string _SourceParametersModelId = @"DeviceParameters";
        private const string _SourceParametersConfigurationId = @"RAM";
        private const string _CommandPanelParametersParametersManagerId = @"ATVLIFT#DEV#Drive#DeviceModule.CD.ParameterModel";
        private const string _CommandPanelParametersModelId = @"DeviceParameters";
        private const string _CommandPanelParametersConfigurationId = @"CommandPanel";

        /* Source parameters identifiers */
        private const string _ETIParameterId = @"ETI";
        /// <summary>
        /// Each id has two uses: it is the last node of a full path below, and it is the dictionary
        /// key under which a generic computation finds that parameter's value.
        /// </summary>
        private const string _ETAParameterId = @"ETA";
        private const string _LRS1ParameterId = @"LRS1";
        private const string _LRS4ParameterId = @"LRS4";
        private const string _LRS8ParameterId = @"LRS8";
        private const string _HMISParameterId = @"HMIS";
        private const string _CCCParameterId = @"CCC";
        private const string _CRCParameterId = @"CRC";
        private const string _FLOParameterId = @"FLO";
        private const string _IL1RParameterId = @"IL1R";
        private const string _LFTParameterId = @"LFT";

        /* Source parameters relative pathes */
        private static readonly string _SourceParametersRelativePath = ElementPath._CreatePathFromNodes(
                                                                            ElementPath._CreateNode(ElementPath._ModelIndicator, _SourceParametersModelId),
                                                                            ElementPath._CreateNode(ElementPath._ConfigurationIndicator, _SourceParametersConfigurationId)
                                                                        );
        /// <summary>
        /// Built like the source relative path, as a model node followed by a configuration node,
        /// but it selects the "CommandPanel" configuration.
        /// </summary>
        private static readonly string _CommandPanelParametersRelativePath = ElementPath._CreatePathFromNodes(
                                                                                ElementPath._CreateNode(ElementPath._ModelIndicator, _CommandPanelParametersModelId),
                                                                                ElementPath._CreateNode(ElementPath._ConfigurationIndicator, _CommandPanelParametersConfigurationId)
                                                                            );

        /* Source parameters full pathes */
        private static readonly string _ETIParameterFullPath = ElementPath._CreatePathFromNodes(
                                                                    _SourceParametersParametersManagerId,
                                                                    _SourceParametersRelativePath,
                                                                    ElementPath._CreateNode(ElementPath._ParameterIndicator, _ETIParameterId)
                                                                );

        /// <summary>
        /// Each source full path joins three parts: the parameters manager id, the
        /// model/configuration relative path, and a parameter node. The ETA path is the source word
        /// for the high power supply, running forward and operation enabled descriptors.
        /// </summary>
        private static readonly string _ETAParameterFullPath = ElementPath._CreatePathFromNodes(
                                                                    _SourceParametersParametersManagerId,
                                                                    _SourceParametersRelativePath,
                                                                    ElementPath._CreateNode(ElementPath._ParameterIndicator, _ETAParameterId)
                                                                );

        private static readonly string _LRS1ParameterFullPath = ElementPath._CreatePathFromNodes(
                                                                    _SourceParametersParametersManagerId,
                                                                    _SourceParametersRelativePath,
                                                                    ElementPath._CreateNode(ElementPath._ParameterIndicator, _LRS1ParameterId)
                                                                );

        private static readonly string _LRS4ParameterFullPath = ElementPath._CreatePathFromNodes(
                                                                    _SourceParametersParametersManagerId,
                                                                    _SourceParametersRelativePath,
                                                                    ElementPath._CreateNode(ElementPath._ParameterIndicator, _LRS4ParameterId)
                                                                );

        /// <summary>
        /// LRS8 is read only by LocalModeForcedComputation, through the local mode forced
        /// descriptor.
        /// </summary>
        private static readonly string _LRS8ParameterFullPath = ElementPath._CreatePathFromNodes(
                                                                    _SourceParametersParametersManagerId,
                                                                    _SourceParametersRelativePath,
                                                                    ElementPath._CreateNode(ElementPath._ParameterIndicator, _LRS8ParameterId)
                                                                );

        private static readonly string _HMISParameterFullPath = ElementPath._CreatePathFromNodes(
                                                                    _SourceParametersParametersManagerId,
                                                                    _SourceParametersRelativePath,
                                                                    ElementPath._CreateNode(ElementPath._ParameterIndicator, _HMISParameterId)
                                                                );

        private static readonly string _CCCParameterFullPath = ElementPath._CreatePathFromNodes(
                                                                    _SourceParametersParametersManagerId,
                                                                    _SourceParametersRelativePath,
                                                                    ElementPath._CreateNode(ElementPath._ParameterIndicator, _CCCParameterId)
                                                                );

        private static readonly string _CRCParameterFullPath = ElementPath._CreatePathFromNodes(
                                                                    _SourceParametersParametersManagerId,
                                                                    _SourceParametersRelativePath,
                                                                    ElementPath._CreateNode(ElementPath._ParameterIndicator, _CRCParameterId)
                                                                );

        /// <summary>
        /// Each mask/validation pair is passed to a StateDescriptorUIn16And in SetStateDescriptors,
        /// together with the full path of the source word it tests. In every pair here the
        /// validation value equals its mask.
        /// </summary>
        private const ushort _MemorizationInProgressETIMaskValue = 0x0001;
        private const ushort _MemorizationInProgressETIValidationValue = 0x0001;

        private const ushort _HighPowerSupplyETAMaskValue = 0x0010;
        private const ushort _HighPowerSupplyETAValidationValue = 0x0010;

        private const ushort _MotorRunningLRS1MaskValue = 0x0004;
        private const ushort _MotorRunningLRS1ValidationValue = 0x0004;

        private const ushort _CurrentInjectionETIMaskValue = 0x0020;
        private const ushort _CurrentInjectionETIValidationValue = 0x0020;

        private const ushort _RunningForwardETAMaskValue = 0x8000;
        /// <summary>
        /// There is no separate validation constant here. SetStateDescriptors passes this mask both
        /// as the mask and as the validation value.
        /// </summary>
        private const ushort OperationEnabledETAMaskValue = 0x0004;
        private const ushort _RunningForwardETAValidationValue = 0x8000;

        private const ushort _InFaultLRS1MaskValue = 0x0002;
        private const ushort _InFaultLRS1ValidationValue = 0x0002;

        private const ushort _FaultResetAllowedETIMaskValue = 0x0004;
        private const ushort _FaultResetAllowedETIValidationValue = 0x0004;

        /// <summary>
        /// Used by the nested LocalModeForcedComputation, which can read this private constant of
        /// the enclosing class. If this bit is set in LRS8, the result is true whatever FLO and
        /// IL1R hold.
        /// </summary>
        private const ushort _LocalModeForcedLRS8MaskValue = 0x0200;


        /// <summary>
        /// FLO and IL1R are the other two inputs of the local mode forced computation.
        /// </summary>
        private static readonly string _FLOParameterFullPath = ElementPath._CreatePathFromNodes(
                                                                    _SourceParametersParametersManagerId,
                                                                    _SourceParametersRelativePath,
                                                                    ElementPath._CreateNode(ElementPath._ParameterIndicator, _FLOParameterId)
                                                                );

        private static readonly string _IL1RParameterFullPath = ElementPath._CreatePathFromNodes(
                                                                    _SourceParametersParametersManagerId,
                                                                    _SourceParametersRelativePath,
                                                                    ElementPath._CreateNode(ElementPath._ParameterIndicator, _IL1RParameterId)
                                                                );

        /// <summary>
        /// LFT is the source of the "CommandPanelLft" copy descriptor.
        /// </summary>
        private static readonly string _LFTParameterFullPath = ElementPath._CreatePathFromNodes(
                                                                    _SourceParametersParametersManagerId,
                                                                    _SourceParametersRelativePath,
                                                                    ElementPath._CreateNode(ElementPath._ParameterIndicator, _LFTParameterId)
                                                                );

        /* Command panel parameters identifiers */
        private const string _CommandPanelStateParameterId = @"HMIS";
        /// <summary>
        /// These ids match the source HMIS and LFT ids, so the copy descriptors move each source
        /// value into the parameter of the same name in the CommandPanel configuration.
        /// </summary>
        private const string _CommandPanelFaultParameterId = @"LFT";

        /* Command panel parameters attributes identifiers */
        private const string _ValueAttributeDefaultId = @"Value";

        /* Command panel parameters attributes full pathes */
        private static readonly string _CommandPanelStateAttributeFullPath = ElementPath._CreatePathFromNodes(
                                                                                _CommandPanelParametersParametersManagerId,
                                                                                _CommandPanelParametersRelativePath,
                                                                                ElementPath._CreateNode(ElementPath._ParameterIndicator, _CommandPanelStateParameterId),
                                                                                ElementPath._CreateNode(ElementPath._AttributeIndicator, _ValueAttributeDefaultId)
                                                                            );
        /// <summary>
        /// The command panel paths add an attribute node for "Value", so they address the attribute
        /// itself. This fault path is the target of the LFT copy. StartSynchronization and
        /// EndSynchronization also use it to subscribe to and unsubscribe from its changes.
        /// </summary>
        private static readonly string _CommandPanelFaultAttributeFullPath = ElementPath._CreatePathFromNodes(
                                                                                _CommandPanelParametersParametersManagerId,
                                                                                _CommandPanelParametersRelativePath,
                                                                                ElementPath._CreateNode(ElementPath._ParameterIndicator, _CommandPanelFaultParameterId),
                                                                                ElementPath._CreateNode(ElementPath._AttributeIndicator, _ValueAttributeDefaultId)
                                                                            );

        /* State descriptors identifiers */
        private const string _StateIdCommandPanelHmis = "CommandPanelHmis";
        /// <summary>
        /// Names given to the two StateDescriptorSet copies, next to "CommandPanelHmis" above.
        /// </summary>
        private const string _StateIdCommandPanelLft = "CommandPanelLft";

        /// <summary>
        /// The six ids below are used only to build the paths uploaded by
        /// UpdateMultiConfigurationStates.
        /// </summary>
        private const string _CNF1ParameterId = "CNF1";
        private const string _CNF2ParameterId = "CNF2";
        private const string _CNFSParameterId = "CNFS";
        private const string _CHMParameterId = "CHM";
        private const string _RRSParameterId = "RRS";
        private const string _RINParameterId = "RIN";

        /// <summary>
        /// The field initializer can use a const that is declared after it, because const values
        /// are fixed at compile time.
        /// </summary>
        private readonly ILog communicationDebugLogger = LogManager.GetLogger(_DtmDriveCommunicationDebugLoggerId);
        public const string _DtmDriveCommunicationDebugLoggerId = "[DGB]ATV71 TreeView State Synchro";

        /// <summary>
        /// Built the same way as the other source paths. The six configuration-related paths are
        /// resolved in UpdateMultiConfigurationStates each time that method is called.
        /// </summary>
        private static readonly string _CNF1ParameterFullPath = ElementPath._CreatePathFromNodes(
                                                                    _SourceParametersParametersManagerId,
                                                                    _SourceParametersRelativePath,
                                                                    ElementPath._CreateNode(ElementPath._ParameterIndicator, _CNF1ParameterId)
                                                                );

        private static readonly string _CNF2ParameterFullPath = ElementPath._CreatePathFromNodes(
                                                                    _SourceParametersParametersManagerId,
                                                                    _SourceParametersRelativePath,
                                                                    ElementPath._CreateNode(ElementPath._ParameterIndicator, _CNF2ParameterId)
                                                                );

        private static readonly string _CNFSParameterFullPath = ElementPath._CreatePathFromNodes(
                                                                    _SourceParametersParametersManagerId,
                                                                    _SourceParametersRelativePath,
                                                                    ElementPath._CreateNode(ElementPath._ParameterIndicator, _CNFSParameterId)
                                                                );

        private static readonly string _CHMParameterFullPath = ElementPath._CreatePathFromNodes(
                                                                    _SourceParametersParametersManagerId,
                                                                    _SourceParametersRelativePath,
                                                                    ElementPath._CreateNode(ElementPath._ParameterIndicator, _CHMParameterId)
                                                                );

        private static readonly string _RRSParameterFullPath = ElementPath._CreatePathFromNodes(
                                                                    _SourceParametersParametersManagerId,
                                                                    _SourceParametersRelativePath,
                                                                    ElementPath._CreateNode(ElementPath._ParameterIndicator, _RRSParameterId)
                                                                );

        private static readonly string _RINParameterFullPath = ElementPath._CreatePathFromNodes(
                                                                    _SourceParametersParametersManagerId,
                                                                    _SourceParametersRelativePath,
                                                                    ElementPath._CreateNode(ElementPath._ParameterIndicator, _RINParameterId)
                                                                );

        #endregion

        #region Variable

        /// <summary>
        /// Cleared in BeforeUpdate and set by AttributeValueChangedHandler when the command panel
        /// LFT or CurrentFault value changes. AfterSynchronize reads it to decide whether history
        /// faults may update.
        /// </summary>
        private bool lftChanged;

        /// <summary>
        /// The "Value" attribute of the CommandPanel "CurrentFault" parameter. UpdateStates writes
        /// it on every connected cycle, with either the LFT text or "NOF".
        /// </summary>
        private IAttribute currentFault;

        /// <summary>
        /// The command panel LFT value. UpdateStates copies its text into currentFault while the
        /// fault state is true.
        /// </summary>
        private IAttribute lftValue;
        private IAttribute tunValue;
        /// <summary>
        /// The RAM "ADC" value. In UpdateStates, when the text is "CT" and current injection is
        /// active, operation is shown as off.
        /// </summary>
        private IAttribute adcValue;
        /// <summary>
        /// The command panel HMIS value. checkCFIFault compares its text with "FLT".
        /// </summary>
        private IAttribute hmisValue;

        /// <summary>
        /// Both fault managers are created in the constructor with the same kernel and
        /// ServiceTools. AfterSynchronize lets the current faults result gate whether the history
        /// manager can update.
        /// </summary>
        private readonly Common.FaultsSynchronization.CurrentFaultsSynchronizationServiceATV71 currentFaultSynchronizationService;
        private readonly Common.FaultsSynchronization.HistoryFaultsSynchronizationServiceATV71 historyFaultSynchronizationService;

        #endregion

        #region Constructor

        /// <summary>
        /// Gets a new StatesSynchronizationModbusATV71Service instance.
        /// </summary>
        /// <param name="serviceOwner">The owner of the StatesSynchronizationModbusATV71Service service instance.</param>
        public StatesSynchronizationModbusATV71Service(IDeviceBrick serviceOwner)
            : base(serviceOwner, _StateParametersManagerId)
        {
            // The kernel is passed on to both fault synchronization services.
            IKernel serviceKernel = serviceOwner.Kernel;

            // ServiceTools must exist first: the fault services receive it, and UploadSourceValues
            // and UpdateStates go through it.
            ServiceTools = new ServiceToolsModbusATV71("StatesSynchro", serviceOwner, ServiceToolsExternalContext);

            // Attribute references are resolved once, here, through the owner's parameters
            // manager. Later code uses these references rather than looking them up again.
            currentFault = serviceOwner.ParametersManager.GetModel(_CommandPanelParametersModelId).GetConfiguration(_CommandPanelParametersConfigurationId).GetParameter("CurrentFault").GetAttribute(_ValueAttributeDefaultId);
            lftValue = serviceOwner.ParametersManager.GetModel(_CommandPanelParametersModelId).GetConfiguration(_CommandPanelParametersConfigurationId).GetParameter(_CommandPanelFaultParameterId).GetAttribute(_ValueAttributeDefaultId);
            // TUN and ADC come from the RAM configuration, while CurrentFault, LFT and HMIS come
            // from the CommandPanel configuration.
            tunValue = serviceOwner.ParametersManager.GetModel(_SourceParametersModelId).GetConfiguration(_SourceParametersConfigurationId).GetParameter("TUN").GetAttribute(_ValueAttributeDefaultId);
            adcValue = serviceOwner.ParametersManager.GetModel(_SourceParametersModelId).GetConfiguration(_SourceParametersConfigurationId).GetParameter("ADC").GetAttribute(_ValueAttributeDefaultId); // ADC-Adaptation-I-R
            hmisValue = serviceOwner.ParametersManager.GetModel(_CommandPanelParametersModelId).GetConfiguration(_CommandPanelParametersConfigurationId).GetParameter(_CommandPanelStateParameterId).GetAttribute(_ValueAttributeDefaultId);

            // Set the service tools parameters manager reference to the parameters manager declared in the service owner.
            ServiceTools.ParametersManager = serviceOwner.ParametersManager;

            // Create fault synchronization services.
            currentFaultSynchronizationService = new Common.FaultsSynchronization.CurrentFaultsSynchronizationServiceATV71(serviceKernel, ServiceTools);
            // The fault managers look up their parameters in the owner's parameters manager,
            // identified by its PMId.
            currentFaultSynchronizationService.FaultsParametersManagerId = serviceOwner.ParametersManager.PMId;
            // Registration adds the manager to the base synchronization. AfterSynchronize later
            // receives a state manager id and compares it with "CurrentFaultsStateManager".
            AddStateComputationManager(currentFaultSynchronizationService);

            historyFaultSynchronizationService = new Common.FaultsSynchronization.HistoryFaultsSynchronizationServiceATV71(serviceKernel, ServiceTools);
            historyFaultSynchronizationService.FaultsParametersManagerId = serviceOwner.ParametersManager.PMId;
            AddStateComputationManager(historyFaultSynchronizationService);


            /* Synchronization initialization */
            // Synchronization intialization is done outside the base constructor in order to be able to use
            // Path.FaultsParametersManagerId property. The base constructor can be modified in another way.
            InitializeSynchronization();
        }

        #endregion

        #region State descriptors

        /// <summary>
        /// Defines a state descriptor implementation for a force local mode state.
        /// </summary>
        public class LocalModeForcedComputation : StateDescriptorGeneric.IComputation
        {
            /// <summary>
            /// FLO values at or above this trigger select an IL1R bit. The distance above the
            /// trigger is the shift applied to the default mask 0x0001.
            /// </summary>
            private const ushort _FLOTriggerValue = 0x0081;
            private const ushort _IL1RDefaultMaskValue = 0x0001;

            /// <summary>
            /// Process the given parameter value in order to deduce the state value.
            /// </summary>
            /// <param name="untypedValue">The untyped parameter value from which the state value is fetched.</param>
            /// <returns>The computed state value.</returns>
            public virtual object ComputeState(IDictionary<string, object> untypedValues)
            {
                // Stays false unless the FLO/IL1R test or the LRS8 bit sets it.
                bool state = false;
                // Unboxing requires each value in the dictionary to be a boxed ushort; any other
                // type throws InvalidCastException. A missing key throws KeyNotFoundException.
                ushort flo = (ushort)untypedValues[StatesSynchronizationModbusATV71Service._FLOParameterId];
                // Below the trigger, IL1R is not read at all, so only LRS8 can make the result
                // true.
                if (flo >= _FLOTriggerValue)
                {
                    // Example: FLO 0x0084 gives an adjustment of 3 and a mask of 0x0008, so IL1R
                    // 0x0009 yields true. C# uses only the low five bits of an int shift count, so
                    // an adjustment of 32 gives the mask 0x0001 again.
                    int terminalBitAdjustement = flo - _FLOTriggerValue;
                    int terminalMask = _IL1RDefaultMaskValue << terminalBitAdjustement;
                    ushort il1r = (ushort)untypedValues[StatesSynchronizationModbusATV71Service._IL1RParameterId];

                    state = (il1r & terminalMask) == terminalMask;
                }

                // Checked after the FLO/IL1R test, so a set LRS8 bit makes the result true
                // whatever that test gave.
                ushort lrs8 = (ushort)untypedValues[StatesSynchronizationModbusATV71Service._LRS8ParameterId];
                if ((lrs8 & _LocalModeForcedLRS8MaskValue) == _LocalModeForcedLRS8MaskValue)
                {
                    state = true;
                }
                return state;
            }
        }

        /// <summary>
        /// Defines a state descriptor implementation for a local stop state.
        /// </summary>
        public class LocalStopComputation : StateDescriptorGeneric.IComputation
        {
            /// <summary>
            /// Each of the three inputs can turn local stop on by itself, and none of them turns it
            /// off.
            /// </summary>
            private const ushort _ETILocalStopMask = 0x1000;
            private const ushort _ETILocalStopValue = 0x1000;
            private const ushort _LRS4LocalStopMask = 0x8000;
            private const ushort _LRS4LocalStopValue = 0x8000;
            private const ushort _HMISInjectionBreakingValue = 0x0001;
            private const ushort _HMISFreewheelStopControlValue = 0x0003;
            private const ushort _HMISFastStopValue = 0x0008;
            private const ushort _HMISPowerRemovalFunctionHasBeenActivatedValue = 0x000C;

            /// <summary>
            /// Process the given parameter value in order to deduce the state value.
            /// </summary>
            /// <param name="untypedValue">The untyped parameter value from which the state value is fetched.</param>
            /// <returns>The computed state value.</returns>
            public virtual object ComputeState(IDictionary<string, object> untypedValues)
            {
                // Begins false and is only ever set to true below, so the result is the OR of the
                // three conditions.
                bool state = false;
                ushort eti = (ushort)untypedValues[StatesSynchronizationModbusATV71Service._ETIParameterId];
                if ((eti & _ETILocalStopMask) == _ETILocalStopValue)
                {
                    state = true;
                }
                ushort lrs4 = (ushort)untypedValues[StatesSynchronizationModbusATV71Service._LRS4ParameterId];
                if ((lrs4 & _LRS4LocalStopMask) == _LRS4LocalStopValue)
                {
                    state = true;
                }
                // HMIS is compared as a whole value, not as bits. Example: 0x0003 or 0x000C gives
                // true; 0x0001 matches no case and leaves the result as it was.
                ushort hmis = (ushort)untypedValues[StatesSynchronizationModbusATV71Service._HMISParameterId];
                switch (hmis)
                {
                    case _HMISFreewheelStopControlValue:
                    case _HMISFastStopValue:
                    case _HMISPowerRemovalFunctionHasBeenActivatedValue:
                        state = true;
                        break;
                    default:
                        break;
                }
                return state;
            }
        }

        /// <summary>
        /// Defines a state descriptor implementation for the device controled by power stage 3.
        /// </summary>
        public class DeviceControledByPS3Computation : StateDescriptorGeneric.IComputation
        {
            /// <summary>
            /// The state needs bit 0x8000 set in both CCC and CRC.
            /// </summary>
            private const ushort _CCCMaskValue = 0x8000;
            private const ushort _CCCValidationValue = 0x8000;
            private const ushort _CRCMaskValue = 0x8000;
            private const ushort _CRCValidationValue = 0x8000;

            /// <summary>
            /// Process the given parameter values in order to deduce the state value.
            /// </summary>
            /// <param name="untypedValue">The untyped parameters values from which the state value is fetched.</param>
            /// <returns>The computed state value.</returns>
            public virtual object ComputeState(IDictionary<string, object> untypedValues)
            {
                // Because && short-circuits, CRC is only unboxed when the CCC test passes.
                bool state = (((ushort)untypedValues[StatesSynchronizationModbusATV71Service._CCCParameterId] & _CCCMaskValue) == _CCCValidationValue)
                    && (((ushort)untypedValues[StatesSynchronizationModbusATV71Service._CRCParameterId] & _CRCMaskValue) == _CRCValidationValue);
                return state;
            }
        }

        /// <summary>
        /// Fills all western states descriptors by adding them to the supervised states descriptors
        /// collection.
        /// </summary>
        /// <returns>True if all state descriptors are successfully added; false otherwise.<returns>
        protected override bool SetStateDescriptors()
        {
            // Every descriptor is added even after a failure. The non-short-circuit &= always
            // evaluates AddStateDescriptor, so the method returns true only if every add returned
            // true.
            bool success = true;

            #region Force local mode state descriptor

            /* Force local mode state descriptor */
            StateDescriptorGeneric.IComputation localModeForcedComputation = new LocalModeForcedComputation();
            // A generic descriptor writes its state to the given state path and takes its value
            // from the computation.
            StateDescriptorGeneric localModeForcedStateDescriptor = new StateDescriptorGeneric("LocalModeForced", _StateFullPathLocalModeForced, localModeForcedComputation, kernel);
            // The key in each pair must match the key the computation reads. The value is the full
            // path the descriptor fetches for that key.
            localModeForcedStateDescriptor.SetSourceParameterFullPathes(
                new KeyValuePair<string, string>(_FLOParameterId, _FLOParameterFullPath),
                new KeyValuePair<string, string>(_IL1RParameterId, _IL1RParameterFullPath),
                new KeyValuePair<string, string>(_LRS8ParameterId, _LRS8ParameterFullPath)
            );
            success &= AddStateDescriptor(localModeForcedStateDescriptor);

            #endregion

            #region Memorization in Progress

            // This and the next descriptors each test one UInt16 source word with a
            // mask/validation pair from the constants. All of them pass true for the flag
            // argument, except the running forward descriptor.
            success &= AddStateDescriptor(new StateDescriptorUIn16And("MemoInProgress", _ETIParameterFullPath, _StateFullPathMemorizationInProgress,
            _MemorizationInProgressETIMaskValue, _MemorizationInProgressETIValidationValue, true, kernel));

            #endregion

            #region High Power Supply Switched On

            success &= AddStateDescriptor(new StateDescriptorUIn16And("HighPowerSupply", _ETAParameterFullPath, _StateFullPathHighPowerSupply,
                _HighPowerSupplyETAMaskValue, _HighPowerSupplyETAValidationValue, true, kernel));

            #endregion

            #region Motor Running


            success &= AddStateDescriptor(new StateDescriptorUIn16And("MotorRunning", _LRS1ParameterFullPath, _StateFullPathMotorRunning,
                _MotorRunningLRS1MaskValue, _MotorRunningLRS1ValidationValue, true, kernel));


            #endregion

            #region Current Injection

            success &= AddStateDescriptor(new StateDescriptorUIn16And("CurrentInjection", _ETIParameterFullPath, _StateFullPathCurrentInjection,
            _CurrentInjectionETIMaskValue, _CurrentInjectionETIValidationValue, true, kernel));


            #endregion

            #region Running Forward

            // The only UInt16 descriptor here built with false for the flag before the kernel.
            success &= AddStateDescriptor(new StateDescriptorUIn16And("RunningForward", _ETAParameterFullPath, _StateFullPathRunningForward,
            _RunningForwardETAMaskValue, _RunningForwardETAValidationValue, false, kernel));

            // Reads the same ETA word as the high power supply and running forward descriptors,
            // but uses bit 0x0004. The mask is passed twice, as mask and as validation value.
            success &= AddStateDescriptor(new StateDescriptorUIn16And("OpeationEnabled", _ETAParameterFullPath, StateFullPathOperationEnabled,
            OperationEnabledETAMaskValue, OperationEnabledETAMaskValue, true,  kernel));

            #endregion

            #region Fault


            // Reads LRS1 like the motor running descriptor, but tests bit 0x0002.
            success &= AddStateDescriptor(new StateDescriptorUIn16And("InFault", _LRS1ParameterFullPath, _StateFullPathFault,
            _InFaultLRS1MaskValue, _InFaultLRS1ValidationValue, true, kernel));


            #endregion

            #region Fault Reset allowed

            // FaultResetAllowed
            success &= AddStateDescriptor(new StateDescriptorUIn16And("FaultResetAllowed", _ETIParameterFullPath, _StateFullPathFaultResetAllowed,
            _FaultResetAllowedETIMaskValue, _FaultResetAllowedETIValidationValue, true, kernel));

            #endregion

            #region Command panel

            // Each StateDescriptorSet takes a source parameter path and a target attribute path.
            // These two copy HMIS and LFT into the CommandPanel configuration.
            success &= AddStateDescriptor(new StateDescriptorSet(_StateIdCommandPanelHmis, _HMISParameterFullPath, _CommandPanelStateAttributeFullPath, kernel));
            success &= AddStateDescriptor(new StateDescriptorSet(_StateIdCommandPanelLft, _LFTParameterFullPath, _CommandPanelFaultAttributeFullPath, kernel));

            #endregion

            #region Device controled by PS3 state descriptor

            /* Device controled by PS3 state descriptor */
            StateDescriptorGeneric.IComputation deviceControledByPS3Computation = new DeviceControledByPS3Computation();
            // The computation needs both CCC and CRC, so both paths are registered under the ids
            // it reads.
            StateDescriptorGeneric deviceControledByPS3StateDescriptor = new StateDescriptorGeneric("DeviceControledByPS3", _StateFullPathDeviceControledByPS3, deviceControledByPS3Computation, kernel);
            deviceControledByPS3StateDescriptor.SetSourceParameterFullPathes(
                new KeyValuePair<string, string>(_CCCParameterId, _CCCParameterFullPath),
                new KeyValuePair<string, string>(_CRCParameterId, _CRCParameterFullPath)
            );
            success &= AddStateDescriptor(deviceControledByPS3StateDescriptor);

            #endregion

            #region Local stop state descriptor

            /* Local stop state descriptor */
            StateDescriptorGeneric.IComputation localStopComputation = new LocalStopComputation();
            // Registered with ETI, LRS4 and HMIS, the three keys LocalStopComputation reads.
            StateDescriptorGeneric localStopStateDescriptor = new StateDescriptorGeneric("LocalStop", _StateFullPathLocalStop, localStopComputation, kernel);
            localStopStateDescriptor.SetSourceParameterFullPathes(
                new KeyValuePair<string, string>(_ETIParameterId, _ETIParameterFullPath),
                new KeyValuePair<string, string>(_LRS4ParameterId, _LRS4ParameterFullPath),
                new KeyValuePair<string, string>(_HMISParameterId, _HMISParameterFullPath)
            );

            success &= AddStateDescriptor(localStopStateDescriptor);

            #endregion


            // Reports failure if any AddStateDescriptor call above returned false.
            return success;
        }

        #endregion

        #region Synchronization main methods

        /// <summary>
        /// Sets up states synchronization service ready to be run.
        /// </summary>
        protected override void StartSynchronization()
        {
            // The base start runs before the handlers are attached. EndSynchronization reverses
            // this order.
            base.StartSynchronization();

            // Search for a value in the parameter manager.
            IAttribute cfiValue = ParametersManagerTools._GetExistingAttribute(kernel, _CommandPanelFaultAttributeFullPath);

            // The attribute is looked up again by path here rather than taken from lftValue.
            // EndSynchronization repeats the same lookup to detach the handler.
            cfiValue.ValueChanged += AttributeValueChangedHandler;

            // The null check keeps start from throwing when the CurrentFault attribute was not
            // found in the constructor.
            if (currentFault != null)
            {
                currentFault.ValueChanged += AttributeValueChangedHandler;
            }
        }

        /// <summary>
        /// Resets the states synchronization service once it is stopped.
        /// </summary>
        protected override void EndSynchronization()
        {
            // Search for a value in the parameter manager.
            IAttribute cfiValue = ParametersManagerTools._GetExistingAttribute(kernel, _CommandPanelFaultAttributeFullPath);

            // The handlers are detached before the base end runs, which is the mirror of the order
            // in StartSynchronization.
            cfiValue.ValueChanged -= AttributeValueChangedHandler;

            if (currentFault != null)
            {
                currentFault.ValueChanged -= AttributeValueChangedHandler;
            }
            base.EndSynchronization();

        }

        protected override void BeforeUpdate()
        {
            // lftChanged is reset at the start of each update, so AfterSynchronize only sees LFT
            // or CurrentFault changes raised during this update.
            base.BeforeUpdate();
            lftChanged = false;
        }

        protected override void AfterSynchronize(string stateManagerId)
        {
            // Reset to true on every call. Only the current faults manager can turn it off, and
            // never on the first synchronization.
            historyFaultSynchronizationService.CanUpdate = true;
            if (!IsFirstSynchronization && stateManagerId == "CurrentFaultsStateManager")
            {
                IList<string> changedStates = currentFaultSynchronizationService.ChangedStateIds;
                // With no changed current fault states and no LFT or CurrentFault change this
                // cycle, history faults are blocked from updating.
                if(changedStates.Count == 0 && !lftChanged)
                {
                    historyFaultSynchronizationService.CanUpdate = false;
                }
            }
        }

        /// <summary>
        /// Uploads states non detectable by any notification from specified source.
        /// </summary>
        /// <param name="parameterIds">The collection of parameters identifiers.</param>
        protected override IDictionary<string, object> UploadSourceValues(IList<string> parameterIds)
        {
            // Reads the requested ids from the RAM configuration through ServiceTools.
            return ServiceTools.ReadFunctions(parameterIds, _SourceParametersRelativePath);
        }
        protected override bool UpdateStates()
        {
            // The base update runs first. The command panel work below runs only when ServiceTools
            // has a non-empty connection id; otherwise the base result is returned unchanged.
            bool successAll = base.UpdateStates();

            if (!String.IsNullOrEmpty(ServiceTools.ConnectionId))
            {
                bool success = false;
                bool stateIsConnected = StateIsConnected.AsBoolean();
                // When the forced state is true but the device is not connected, nothing is
                // written and success stays false. That makes this cycle report failure.
                if (_StateAttributeLocalModeForced.AsBoolean())
                {
                    if (stateIsConnected)
                    {
                        success = _CommandPanelLocalForcedAttribute.ChangeFrom(this, _StateAttributeLocalModeForced.AsObject());
                    }
                }
                else
                {
                    success = _CommandPanelLocalForcedAttribute.ChangeFrom(this, false);
                }
                successAll = successAll && success;

                // Mirrors the local mode forced state into the forced local state whether or not
                // the device is connected.
                success = _StateAttributeForcedLocal.ChangeFrom(this, _StateAttributeLocalModeForced.AsObject());
                successAll = successAll && success;

                // checkCFIFault runs on every cycle; its result (false unless it sets the fault
                // state) does not count against the cycle.
                checkCFIFault();

                // Example: with the fault state true and LFT holding some code, currentFault
                // receives that code's text; otherwise it receives "NOF".
                if (_StateAttributeFault.AsBoolean())
                {
                    currentFault.ChangeFrom(this, lftValue.AsString());
                }
                else
                {
                    currentFault.ChangeFrom(this, "NOF");
                }

                bool stateMotorRunning = _StateAttributeMotorRunning.AsBoolean();
                // While connected and running, local stop is only written when the command panel
                // value differs. If it already matches, success keeps the result of the forced
                // local write above.
                if (stateIsConnected && StateRunning.AsBoolean())
                {
                    if (_CommandPanelLocalStopAttribute.AsBoolean() != _StateAttributeLocalStop.AsBoolean())
                    {
                        success = _CommandPanelLocalStopAttribute.ChangeFrom(this, _StateAttributeLocalStop.AsObject());
                    }
                }
                else
                {
                    success = _CommandPanelLocalStopAttribute.ChangeFrom(this, false);
                }
                successAll = successAll && success;

                bool stateCurrentInjection = _StateAttributeCurrentInjection.AsBoolean();
                bool operationEnabled = StateAttributeOperationEnabled.AsBoolean() ;

                // Enabled without current injection shows operation as on. Enabled with injection
                // and ADC "CT" shows it as off. Enabled with injection and any other ADC text
                // writes nothing and keeps the previous success. Not enabled shows it as off.
                if (operationEnabled)
                {
                    if (!stateCurrentInjection)
                    {                        
                        success = CommandPanelOperationAttribute.ChangeFrom(this, true);
                    }
                    else
                    {
                        if (stateCurrentInjection && (adcValue.AsString().Equals("CT")))
                        {
                            success = CommandPanelOperationAttribute.ChangeFrom(this, false);
                        }
                    }
                }
                else
                {
                    success = CommandPanelOperationAttribute.ChangeFrom(this, false);
                }
                successAll = successAll && success;

                // Reset is offered when the drive reports that fault reset is allowed, or when the
                // fault state is true. Example: FaultResetAllowed false and Fault true give true.
                bool resetAllowed = _StateAttributeFaultResetAllowed.AsBoolean();
                if (!resetAllowed)
                {
                    resetAllowed = _StateAttributeFault.AsBoolean();
                }
                success = _CommandPanelResetAllowedAttribute.ChangeFrom(this, resetAllowed);
                successAll = successAll && success;
            }
            return successAll;
        }
        #endregion

        /// <summary>
        /// Sets the fault state to "True" when the command panel HMIS text is "FLT" and the RAM
        /// LRS1 text is "0". Otherwise it writes nothing and returns false.
        /// </summary>
        private bool checkCFIFault()
        {
            bool success = false;

            // LRS1 is fetched through the parameters manager on every call, unlike the attributes
            // cached in the constructor.
            IParameter lrs1Parameter = ServiceTools.ParametersManager.GetModel(_SourceParametersModelId).GetConfiguration(_SourceParametersConfigurationId).GetParameter(_LRS1ParameterId);

            IAttribute LRS1Value = lrs1Parameter.GetAttribute(_ValueAttributeDefaultId);
            bool cmdIsFault = hmisValue.AsString().Equals("FLT");
            if ((cmdIsFault) && (LRS1Value != null) && (LRS1Value.AsString() == "0"))
            {
                // The fault state attribute is found by its full path through the kernel, then
                // written through the parameters manager.
                IAttribute faultAttribute = ElementPath.GetExistingAttribute(_StateFullPathFault, kernel);
                // Set new value through the parameter manager.
                success = faultAttribute.ChangeFrom(this, "True");
            }

            return success;
        }


        /// <summary>
        /// Subscribed to the command panel LFT and CurrentFault attributes. The sender is not used;
        /// the parent parameter id decides whether to set lftChanged.
        /// </summary>
        private void AttributeValueChangedHandler(object sender, IAttribute attribute)
        {
            if (attribute != null)
            {
                if (attribute.Parent.Id == _CommandPanelFaultParameterId || attribute.Parent.Id == "CurrentFault")
                {
                    lftChanged = true;
                }
            }
        }

        /// <summary>
        /// Resolves the CNF1, CNF2, CNFS, CHM, RRS and RIN parameters from the RAM configuration
        /// each time, then hands all six to ServiceTools in one block upload.
        /// </summary>
        protected override void UpdateMultiConfigurationStates()
        {
            IParameter cnf1Parameter = ServiceTools.ParametersManagerTools.GetParameter(_CNF1ParameterFullPath);
            IParameter cnf2Parameter = ServiceTools.ParametersManagerTools.GetParameter(_CNF2ParameterFullPath);
            IParameter cnfsParameter = ServiceTools.ParametersManagerTools.GetParameter(_CNFSParameterFullPath);
            IParameter chmParameter = ServiceTools.ParametersManagerTools.GetParameter(_CHMParameterFullPath);
            IParameter rrsParameter = ServiceTools.ParametersManagerTools.GetParameter(_RRSParameterFullPath);
            IParameter rinParameter = ServiceTools.ParametersManagerTools.GetParameter(_RINParameterFullPath);

            IParameter[] parameters = new[] { cnf1Parameter, cnf2Parameter, cnfsParameter, chmParameter, rrsParameter, rinParameter };
            ServiceTools.UploadParametersByBlocks(parameters);
        }

    }

}
