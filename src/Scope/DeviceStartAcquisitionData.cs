/*
 * Runs one start-acquisition request for a scope. DoExecute takes the scope interface attributes
 * on its first call and checks the selected setup. For the fast scope only, it turns channels,
 * capture-data parameters, time base and trigger into raw values and writes them to the drive.
 * BeforeExecute must run first: InitializeBeforeExecute resolves the RAM configuration attributes
 * and the status and scope-state attributes of the parent system device, and fills three tables
 * that map displayed rate, delay and filter values to raw drive codes. The check methods return an
 * empty string when the setup is acceptable and a message otherwise, and DoExecute stops at the
 * first non-empty message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using ArchitectureLayer.Architecture;
using ArchitectureLayer.Services;
using DD.SysDev.Architecture;
using DD.SysDev.Scope.ScopeInterface;
using ParametersManager.Architecture;
using ParametersManager.Descriptors.DataTypes;
using ParametersManager.Descriptors.DataTypes.Enums;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Parameters;

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.src.Scope
{
    /// <summary>
    /// Synchronous scope service. It validates the scope setup and, for the fast scope only, writes
    /// the capture configuration into the drive's RAM parameters, after a stop command, in one synchronized write.
    /// </summary>
    public class DeviceStartAcquisitionData : SynchronousService
    {
        /// <summary>
        /// Values pushed into the launcher attribute; this class only ever sets ExecutionSucceeded,
        /// after a fast-scope configuration has been written successfully.
        /// </summary>
        private enum ScopeServiceStates
        {
            None,
            ExecuteServiceAsked,
            ExecutionSucceeded,
            ExecutionFailed,
            PrepareToExecuteService
        }

        protected const string SERVICE_ID = "DeviceStartAcquisition";
        /// <summary>
        /// Id of the internal service that writes parameters to the drive; it is called twice per
        /// fast-scope run, first with one parameter and then with the whole list.
        /// </summary>
        protected const string WRITE_PARAM_SERVICE_ID = "WriteSynchronizedParameter";
        public const string PARAMETERS_MANAGER_SERVICES_ID = "ParametersManagerServices";
        /// <summary>
        /// Fixed slot counts: four channel address parameters and three capture-data address
        /// parameters are resolved, and all of them are written on every run, with address 0 in
        /// unused slots.
        /// </summary>
        protected const int NUMBER_OF_CHANNELS = 4;
        protected const int NUMBER_OF_TRIGGER_INSTANT_VARIABLES = 3;
        /// <summary>
        /// Paths into the extra-data parameters manager of the parent system device, resolved in
        /// InitializeBeforeExecute.
        /// </summary>
        private const string WARNINGLABEL_PATH = "MDL#Environment|CFG#DTMStatusBar|PRM#WarningMessage_Area|ATB#label.Text";
        private const string CURRENTOPERATION_LABEL = "MDL#Environment|CFG#DTMStatusBar|PRM#CurrentOperation_Area|ATB#label.Text";
        private const string DEVICE_SCOPE_STATE_PATH = "MDL#Environment|CFG#DeviceStates|PRM#DeviceScopeState|ATB#IsScopeTriggeredViaSoMove";
        /// <summary>
        /// Format pattern for the element id of the parameters-manager brick; {0} is replaced by
        /// the kernel domain id.
        /// </summary>
        private const string MODEL_PATH = "{0}#DEV#Drive#DeviceModule.CD.ParameterModel";
        /// <summary>
        /// Stays null when the owner is a SystemDeviceBrick, and BeforeExecute then returns false
        /// without initializing anything.
        /// </summary>
        protected readonly DeviceBrick deviceBrick;
        /// <summary>
        /// Taken from the first argument of the first DoExecute call and kept for every later call,
        /// because bInitialized is then true.
        /// </summary>
        private ScopeInterfaceAttributes scopeInterfaceAttrs;
        protected bool bInitialized;
        /// <summary>
        /// Parameters of this device chosen for the channels and for capture data;
        /// ConfigureFastScopeInDrive clears and rebuilds both lists on each run.
        /// </summary>
        private IList<IParameter> channelPrms;
        private IList<IParameter> captureDataPrms;

        /// <summary>
        /// Value attributes of the drive's RAM scope parameters. Each one is changed in memory, and
        /// then its parent parameter is queued in scopeParameterList so that the final write
        /// carries it.
        /// </summary>
        IAttribute fScopeCommandAttr;
        IAttribute fScopeLogicalAdrAttr;
        IAttribute fScopeTimeBaseAttr;
        IAttribute fScopeTriggerAttr;
        IAttribute fScopeTriggerDelayAttr;
        IAttribute fScopeTriggerFilterTimeAttr;
        IAttribute fScopeTriggerMask1Attr;
        IAttribute fScopeTriggerMask2Attr;
        IAttribute fScopeTriggerTypeAttr;
        IAttribute fScopeTriggerValue1Attr;
        IAttribute fScopeTriggerValue2Attr;

        /// <summary>
        /// RAM address attributes indexed by slot: the first list holds the four channel slots and
        /// the second holds the three capture-data slots, both in slot-number order.
        /// </summary>
        private IList<IAttribute> logicalAdresses;
        private IList<IAttribute> logicalAdressesForCaptureDataSupportedPrms;
        /// <summary>
        /// Parent parameters of the changed attributes, in the order they were changed. DoExecute
        /// clears this list, and it is sent as a single list to the write service.
        /// </summary>
        private IList<IParameter> scopeParameterList;
        /// <summary>
        /// Attributes on the system device. The launcher receives a ScopeServiceStates value, and
        /// the scope-state attribute is set to true after a fast-scope start.
        /// </summary>
        IAttribute startAcquisitionServiceLauncher;
        StringAttribute warningLabelAttribute;
        StringAttribute currentOperationLabelAttribute;
        IAttribute isScopeTriggeredViaSoMoveAttr;

        /// <summary>
        /// Tables that map a displayed value to a raw code, filled from the groups FastRates,
        /// FastTriggerDelay and FastTriggerFilter. A key that is already present keeps its first
        /// raw code. The tables are never cleared, so repeated BeforeExecute calls can only add
        /// keys.
        /// </summary>
        private Dictionary<double, int> samplingRateValues = new Dictionary<double, int>();
        private Dictionary<double, int> samplingDelayValues = new Dictionary<double, int>();
        private Dictionary<double, int> samplingFilterValues = new Dictionary<double, int>();

        private Ps2ParametersManager.Ps2ParametersManagerBrick atv71ParametersManagerBrick;
        private IConfiguration ramConfiguration;

        /// <summary>
        /// Scratch fields shared by the three table-filling loops. The two strings are reset for
        /// each subgroup, so a pair is added only after both of its attributes have been read from
        /// that same subgroup.
        /// </summary>
        private double value;
        private int rawValue;
        private String valueString, rawValueString;

        public ScopeInterfaceAttributes ScopeInterfaceAttrs
        {
            get { return scopeInterfaceAttrs; }
        }

        /// <summary>
        /// An owner of type SystemDeviceBrick leaves deviceBrick null. Any other owner is cast
        /// directly to DeviceBrick, so an owner of an unrelated type throws InvalidCastException
        /// here.
        /// </summary>
        public DeviceStartAcquisitionData(IDeviceBrick serviceOwner) : base(SERVICE_ID, serviceOwner)
        {
            if (serviceOwner as SystemDeviceBrick != null)
                return;
            deviceBrick = (DeviceBrick)serviceOwner;

        }

        /// <summary>
        /// Follows ParentDevice links upward until it reaches a device with no parent, or a device
        /// that is its own parent, and returns that device. For example, a drive whose parent is a
        /// system device with no parent returns the system device.
        /// </summary>
        protected IDeviceBrick GetRootDevice(IDeviceBrick deviceBrick)
        {
            IDeviceBrick rootDevice = deviceBrick;
            while (rootDevice.ParentDevice != null && rootDevice.ParentDevice != rootDevice)
                rootDevice = rootDevice.ParentDevice;
            return rootDevice;
        }

        /// <summary>
        /// Resolves every attribute used later and fills the three lookup tables. None of the
        /// results is checked for null, so the model, the RAM configuration, the three groups and
        /// the parent SystemDeviceBrick must all exist, or a NullReferenceException follows.
        /// </summary>
        private void InitializeBeforeExecute()
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            // New lists are created on every call, so lists and attributes from an earlier call
            // are dropped.
            channelPrms = new List<IParameter>();
            captureDataPrms = new List<IParameter>();
            logicalAdresses = new List<IAttribute>();
            scopeParameterList = new List<IParameter>();
            logicalAdressesForCaptureDataSupportedPrms = new List<IAttribute>();

            IModel drivePm = deviceBrick.ParametersManager.GetModel("DeviceParameters");
            ramConfiguration = drivePm.GetConfiguration("RAM");
            // Each attribute is resolved with `as`, so a path missing from the RAM configuration
            // gives null, and the first ChangeFrom on that attribute throws.
            fScopeCommandAttr = ramConfiguration.GetChild("PRM#FCMD|ATB#Value") as IAttribute;
            logicalAdresses.Clear();
            // Slots are added in order 1 to 4, so logicalAdresses[0] holds slot 1;
            // ConfigureFastScopeInDrive relies on this index matching channelPrms. The invariant
            // culture keeps the digit in the path plain ASCII.
            for (int i = 1; i <= NUMBER_OF_CHANNELS; i++)
            {
                fScopeLogicalAdrAttr = ramConfiguration.GetChild("PRM#FC" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + "L|ATB#Value") as IAttribute;
                logicalAdresses.Add(fScopeLogicalAdrAttr);
            }
            // The three capture-data slots are added in the same way, in slot-number order.
            for (int i = 1; i <= NUMBER_OF_TRIGGER_INSTANT_VARIABLES; i++)
            {
                fScopeLogicalAdrAttr = ramConfiguration.GetChild("PRM#FV" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + "L|ATB#Value") as IAttribute;
                logicalAdressesForCaptureDataSupportedPrms.Add(fScopeLogicalAdrAttr);
            }
            fScopeTimeBaseAttr = ramConfiguration.GetChild("PRM#FTBA|ATB#Value") as IAttribute;
            fScopeTriggerTypeAttr = ramConfiguration.GetChild("PRM#FOPT|ATB#Value") as IAttribute;
            fScopeTriggerDelayAttr = ramConfiguration.GetChild("PRM#FTDY|ATB#Value") as IAttribute;
            fScopeTriggerAttr = ramConfiguration.GetChild("PRM#FCTL|ATB#Value") as IAttribute;
            fScopeTriggerMask1Attr = ramConfiguration.GetChild("PRM#FMS1|ATB#Value") as IAttribute;
            fScopeTriggerMask2Attr = ramConfiguration.GetChild("PRM#FMS2|ATB#Value") as IAttribute;
            fScopeTriggerValue1Attr = ramConfiguration.GetChild("PRM#FVL1|ATB#Value") as IAttribute;
            fScopeTriggerValue2Attr = ramConfiguration.GetChild("PRM#FVL2|ATB#Value") as IAttribute;
            fScopeTriggerFilterTimeAttr = ramConfiguration.GetChild("PRM#FTFL|ATB#Value") as IAttribute;
            
            // The parent device must be a SystemDeviceBrick; otherwise `as` yields null and
            // reading ExtraDataParametersManager on the next line throws.
            SystemDeviceBrick systemDeviceBrick = deviceBrick.ParentDevice as SystemDeviceBrick;
            
            IParametersManagerPort extraDataPmPort = systemDeviceBrick.ExtraDataParametersManager;

            startAcquisitionServiceLauncher = extraDataPmPort.GetAttribute("MDL#ExtraDataPM|CFG#ScopeServices|ATB#SystemStartAcquisition");
            IDeviceBrick rootDev = GetRootDevice(deviceBrick);
            
            // The two label attributes must be StringAttribute, because the cast is direct. The
            // scope-state attribute is not cast and may be null, which DoExecute checks before
            // using it.
            currentOperationLabelAttribute = (StringAttribute)extraDataPmPort.GetAttribute(CURRENTOPERATION_LABEL);
            warningLabelAttribute = (StringAttribute)extraDataPmPort.GetAttribute(WARNINGLABEL_PATH);
            isScopeTriggeredViaSoMoveAttr = (extraDataPmPort.GetAttribute(DEVICE_SCOPE_STATE_PATH));
            // Looks up the parameters-manager brick by the formatted id. `as` yields null if the
            // element is not a Ps2ParametersManagerBrick; the brick is used only to convert
            // enumerated trigger values.
            atv71ParametersManagerBrick = deviceBrick.Kernel.ElementsProvider.GetElement<ParametersManagerBrick>(
                string.Format(MODEL_PATH, deviceBrick.Kernel.DomainId)) as Ps2ParametersManager.Ps2ParametersManagerBrick;

            // Each FastRates subgroup is read for its ScopeValue (the displayed rate) and its
            // ScopeRawValue (the drive code). For example, ScopeValue "0.5" with ScopeRawValue "3"
            // stores the entry 0.5 → 3.
            IGroup rateGroup = drivePm.GetGroup("FastRates");
            IList<IGroup> rateSubGroups = rateGroup.GetSubgroups();

            foreach (IGroup subgroup in rateSubGroups)
            {
                valueString = null;
                rawValueString = null;
                Dictionary<string, IExtendedAttribute> rateSubGroupAtrributes = subgroup.GetAttributes();
                if (rateSubGroupAtrributes != null)
                {
                    foreach (KeyValuePair<string, IExtendedAttribute> atrribute in rateSubGroupAtrributes)
                    {                        
                        // Both key checks and the add test run for every entry. The entry is
                        // therefore added as soon as the second of the two attributes is read.
                        // Later entries of the same subgroup find the key already present and add
                        // nothing.
                        if (atrribute.Key.Equals("ScopeValue"))
                        {
                            valueString = atrribute.Value.AsString();
                            // double.Parse uses the current culture, so the decimal separator in
                            // the model text must match that culture, or a FormatException is
                            // thrown.
                            value = double.Parse(valueString);
                        }
                        if (atrribute.Key.Equals("ScopeRawValue"))
                        {
                            rawValueString = atrribute.Value.AsString();
                            rawValue = int.Parse(rawValueString);
                        }
                        if (valueString != null && rawValueString != null)
                        {
                            if(!samplingRateValues.ContainsKey(value))
                                samplingRateValues.Add(value, rawValue);
                        }
                    }
                }
            }            

            // Delay values are parsed with int.Parse, so a ScopeValue with a fraction throws
            // FormatException. The parsed int is stored in the table as a double key.
            IGroup triggerDelayGroup = drivePm.GetGroup("FastTriggerDelay");
            IList<IGroup> TriggerDelaySubGroups = triggerDelayGroup.GetSubgroups();

            foreach (IGroup subgroup in TriggerDelaySubGroups)
            {
                valueString = null;
                rawValueString = null;
                Dictionary<string, IExtendedAttribute> triggerSubGroupAtrributes = subgroup.GetAttributes();
                if (triggerSubGroupAtrributes != null)
                {
                    foreach (KeyValuePair<string, IExtendedAttribute> atrribute in triggerSubGroupAtrributes)
                    {
                        if (atrribute.Key.Equals("ScopeValue"))
                        {
                            valueString = atrribute.Value.AsString();
                            value = int.Parse(valueString);
                        }
                        if (atrribute.Key.Equals("ScopeRawValue"))
                        {
                            rawValueString = atrribute.Value.AsString();
                            rawValue = int.Parse(rawValueString);
                        }
                        if (valueString != null && rawValueString != null)
                        {
                            if (!samplingDelayValues.ContainsKey(value))
                                samplingDelayValues.Add(value, rawValue);
                        }
                    }
                }
            }            

            // Filter values are parsed as doubles, like the rates, and their raw codes as ints.
            IGroup triggerFilterGroup = drivePm.GetGroup("FastTriggerFilter");
            IList<IGroup> TriggerFilterSubGroups = triggerFilterGroup.GetSubgroups();
            foreach (IGroup subgroup in TriggerFilterSubGroups)
            {
                valueString = null;
                rawValueString = null;
                Dictionary<string, IExtendedAttribute> triggerSubGroupAtrributes = subgroup.GetAttributes();
                if (triggerSubGroupAtrributes != null)
                {
                    foreach (KeyValuePair<string, IExtendedAttribute> atrribute in triggerSubGroupAtrributes)
                    {
                        if (atrribute.Key.Equals("ScopeValue"))
                        {
                            valueString = atrribute.Value.AsString();
                            value = double.Parse(valueString);
                        }
                        if (atrribute.Key.Equals("ScopeRawValue"))
                        {
                            rawValueString = atrribute.Value.AsString();
                            rawValue = int.Parse(rawValueString);
                        }
                        if (valueString != null && rawValueString != null)
                        {
                            if (!samplingFilterValues.ContainsKey(value))
                                samplingFilterValues.Add(value, rawValue);
                        }
                    }
                }
            }
            sw.Stop();
        }

        /// <summary>
        /// Must run before DoExecute, because the lists that DoExecute uses are created here.
        /// Returns false without initializing when deviceBrick is null.
        /// </summary>
        public override bool BeforeExecute()
        {
            if (deviceBrick != null)
            {
                InitializeBeforeExecute();

                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds scopeParameterList in the order the attributes are changed, writes the command 0,
        /// then hands the whole list to one WriteSynchronizedParameter call. Returns an empty string on success,
        /// otherwise an error message.
        /// </summary>
        private String ConfigureFastScopeInDrive()
        {
            StringBuilder message = new StringBuilder();
            object[] servicesReturn = null;
            // Only channelPrms and captureDataPrms are cleared here. scopeParameterList is cleared
            // by DoExecute, so this method relies on being called from there.
            channelPrms.Clear();
            String acqType = scopeInterfaceAttrs.ScopeConfig.SelectedScopeAttr.AsString();
            ScopeSubConfigAttributes selectedConfiguration = null;
            // If no configuration or no trigger display matches, selectedTrigger stays null and
            // nothing is configured: the trigger is reported as not configured.
            bool foundConfiguration = scopeInterfaceAttrs.ScopeConfig.ScopeSubConfigDic.TryGetValue(acqType, out selectedConfiguration);
            ScopeTriggersSubConfigAttributes selectedTrigger = null;
            if (foundConfiguration)
            {
                String display = selectedConfiguration.TriggersConfig.SelectedDisplayAttr.AsString();
                if (selectedConfiguration.TriggersConfig.TriggersSubConfigDic.TryGetValue(display, out selectedTrigger))
                {
                    // Keeps only channels whose device name equals this device's id, in array
                    // order, and skips parameters that are not found. channelPrms can therefore be
                    // shorter than the array, and the remaining slots get address 0.
                    for (int i = 0; i < selectedConfiguration.ChannelsConfig.ChannelsArray.Length; i++)
                    {
                        ChannelAttributes channelAttr = selectedConfiguration.ChannelsConfig.ChannelsArray[i];
                        if (channelAttr.ParameterDeviceName.AsString().Equals(deviceBrick.DeviceId))
                        {
                            IParameter prm = deviceBrick.ParametersManager.GetElement(channelAttr.ParameterPath.AsString()) as IParameter;
                            if (prm != null)
                                channelPrms.Add(prm);
                        }
                    }
                }
            }
            // Returns before any attribute is changed or written, so the drive is left untouched.
            if (selectedTrigger == null)
                return ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties.Resources.SCOPE_TRIIGGER_NOT_CONFIGURED;
            captureDataPrms.Clear();
            bool captureDataEnabled = selectedConfiguration.CaptureDataEnabledAttr.Value;
            if (captureDataEnabled)
            {
                IList<String> capturedPrmDeviceNamesList = selectedConfiguration.CaptureDataDeviceNamesAttr.Value;
                IList<String> capturedPrmPathsList = selectedConfiguration.CaptureDataPathsAttr.Value;

                // Capture data is used only when the two lists have the same count. index advances
                // for every name, so names[k] pairs with paths[k]. Example: names [other, this,
                // this] with paths [p0, p1, p2] keeps p1 and p2.
                if (capturedPrmDeviceNamesList.Count == capturedPrmPathsList.Count)
                {
                    int index = 0;
                    foreach (String devName in capturedPrmDeviceNamesList)
                    {
                        if (devName.Equals(deviceBrick.DeviceId))
                        {
                            IParameter prm = deviceBrick.ParametersManager.GetElement(capturedPrmPathsList[index]) as IParameter;
                            if (prm != null)
                            {
                                captureDataPrms.Add(prm);
                            }
                        }
                        index++;
                    }
                }
            }

            ATV71ScopeUtils scopeUtilObject = new ATV71ScopeUtils();


            //--------------------------------------------Configure channels--------------------------------        
            for (int i = 0; i < NUMBER_OF_CHANNELS; i++)
            {
                // Writes the channel parameter's mbAddress for each of the four slots, or 0 when
                // the slot has no parameter or the parameter has no UInt16 mbAddress.
                ushort logicalAdress = 0;
                if (channelPrms.Count > i)
                {
                    IParameter selParam = channelPrms[i];
                    // An id containing ':' loses everything from its last colon on, and the base
                    // parameter is then taken from the RAM configuration. For example, "X:2"
                    // becomes "X".
                    if (selParam.Id.Contains(":"))
                    {
                        int index = selParam.Id.LastIndexOf(':');
                        String prmId = selParam.Id.Substring(0, index);
                        selParam = ramConfiguration.GetParameter(prmId);
                    }
                    UInt16Attribute mbAddressAttr = selParam.GetAttribute("mbAddress") as UInt16Attribute;
                    if (mbAddressAttr != null)
                        logicalAdress = mbAddressAttr.Value;
                }
                // The change is made in memory only; queuing the parent parameter is what gets the
                // change to the drive in the final write.
                logicalAdresses[i].ChangeFrom(this, logicalAdress);
                scopeParameterList.Add((IParameter)logicalAdresses[i].Parent);
            }

            //--------------------------------------Configure capture data for supported parameters------------
            for (int i = 0; i < NUMBER_OF_TRIGGER_INSTANT_VARIABLES; i++)
            {
                ushort logicalAdress = 0;
                if (captureDataPrms.Count > i)
                {
                    // Unlike the channel slots, the mbAddress attribute is cast without a check. A
                    // capture-data parameter that lacks a UInt16 mbAddress therefore throws here.
                    logicalAdress = ((UInt16Attribute)captureDataPrms[i].GetAttribute("mbAddress")).Value;
                }
                logicalAdressesForCaptureDataSupportedPrms[i].ChangeFrom(this, logicalAdress);
                scopeParameterList.Add((IParameter)logicalAdressesForCaptureDataSupportedPrms[i].Parent);
            }

            //--------------------------------------Configure time base ---------------------
            double rawRate = 0;
            // The rate is looked up by exact double key, and an unlisted rate writes 0. For
            // example, with the table {0.5 → 3}, a selected rate of 0.5 writes 3.
            double selectedRate = selectedConfiguration.SelectedRateAttr.Value;
            if (samplingRateValues.ContainsKey(selectedRate))
            {
                rawRate = samplingRateValues[selectedRate];
            }

            fScopeTimeBaseAttr.ChangeFrom(this, rawRate);
            scopeParameterList.Add((IParameter)fScopeTimeBaseAttr.Parent);

            //--------------------------------------Configure Trigger ---------------------
            bool firstTriggerConditionSelected = false;
            // Defaults that are written when the first condition is absent, unselected, or of a
            // type that no case matches: trigger type 0, values 0, masks 0, address 0 and filter
            // key 0.
            UInt32 triggerType = 0;
            Int16 value1 = 0, value2 = 0;
            Int16 mask1 = 0, mask2 = 0;
            UInt32 mbAddr = 0;
            Int16 enumVal1 = 0, enumVal2 = 0;
            int selTriggerFilterTime = 0;
            // Only the first condition of the first trigger drives the hardware settings. The
            // indexing assumes that both arrays have at least one element.
            TriggerConditionAttributes firstTriggerCondition = selectedTrigger.ScopeTriggersArray[0].TriggerConditionsArray[0];
            if (firstTriggerCondition != null)
            {
                firstTriggerConditionSelected = firstTriggerCondition.SelectedAttr.Value;
                if (firstTriggerConditionSelected)
                {
                    enumVal1 = enumVal2 = 0;
                    /***To fetch MbAddr and value for Trigger ***/
                    selTriggerFilterTime = selectedTrigger.ScopeTriggersArray[0].SelectedFilterAttr.Value;
                    IParameter triggerPrm = deviceBrick.ParametersManager.GetElement(firstTriggerCondition.ParameterPath.Value) as IParameter;
                    // Each failed lookup returns the same text. Channel, capture-data and
                    // time-base attributes are already changed in memory at that point, but
                    // nothing has been written to the drive yet.
                    if (triggerPrm == null) return "Error in configuring trigger data";
                    IAttribute addrAttr = triggerPrm.GetAttribute("mbAddress");
                    if (addrAttr == null) return "Error in configuring trigger data";
                    // `as` yields null if mbAddress is not a UInt16Attribute, and reading Value
                    // then throws.
                    mbAddr = (addrAttr as UInt16Attribute).Value;
                    IAttribute valueAttr = triggerPrm.GetAttribute("Value");
                    if (valueAttr == null) return "Error in configuring trigger data";
                    IDataType prmDataType = valueAttr.DataType;
                    // For an enumerated parameter, the Value1 text is a code that the
                    // parameters-manager brick converts to its number, and enumVal2 receives that
                    // same number.
                    if (prmDataType is EnumType<ushort>
                        || prmDataType is EnumType<short>)
                    {
                        {
                            String val = firstTriggerCondition.Value1Attr.Value;
                            String val2 = firstTriggerCondition.Value2Attr.Value;
                            enumVal1 = (Int16)atv71ParametersManagerBrick
                                .GetNumericValueForEnumCode(val, triggerPrm);
                            enumVal2 = enumVal1;
                        }
                    }
                    else
                    {
                        if (firstTriggerCondition.Value1Attr != null)
                        {
                            // Empty text leaves 0; text that does not fit in an Int16, such as a
                            // value above 32767, is refused.
                            if (!Int16.TryParse(firstTriggerCondition.Value1Attr.Value, out enumVal1) && !string.IsNullOrEmpty(firstTriggerCondition.Value1Attr.Value))
                                return "Error in configuring trigger data";
                        }
                        if (firstTriggerCondition.Value2Attr != null)
                        {
                            if (!Int16.TryParse(firstTriggerCondition.Value2Attr.Value, out enumVal2) && !string.IsNullOrEmpty(firstTriggerCondition.Value2Attr.Value))
                                return "Error in configuring trigger data";
                        }
                    }

                    // Maps the condition type to a drive trigger type and places the parsed
                    // numbers. Edge types use value1 only. BinaryAnd puts Value1 in value1 and
                    // Value2 in mask1. BinaryOr puts them in value2 and mask2. Window types use
                    // both as value1 and value2. Example: BinaryOr with "4" and "12" writes type
                    // 5, value1 0, value2 4, mask1 0, mask2 12.
                    switch (firstTriggerCondition.TypeAttr.Value)
                    {
                        case "GrowingEdge":
                            triggerType = 0;
                            value1 = enumVal1;
                            value2 = 0;
                            mask1 = 0;
                            mask2 = 0;
                            break;

                        case "FallingEdge":
                            triggerType = 1;
                            value1 = enumVal1;
                            value2 = 0;
                            mask1 = 0;
                            mask2 = 0;
                            break;

                        case "FallingGrowingEdge":
                            triggerType = 2;
                            value1 = enumVal1;
                            value2 = 0;
                            mask1 = 0;
                            mask2 = 0;
                            break;

                        case "BinaryAnd":
                            triggerType = 5;
                            value1 = enumVal1;
                            value2 = 0;
                            mask1 = enumVal2;
                            mask2 = 0;
                            break;

                        case "BinaryOr":
                            triggerType = 5;
                            value1 = 0;
                            value2 = enumVal1;
                            mask1 = 0;
                            mask2 = enumVal2;
                            break;

                        case "WindowsIn":
                            triggerType = 3;
                            value1 = enumVal1;
                            value2 = enumVal2;
                            mask1 = 0;
                            mask2 = 0;
                            break;

                        case "WindowsOut":
                            triggerType = 4;
                            value1 = enumVal1;
                            value2 = enumVal2;
                            mask1 = 0;
                            mask2 = 0;
                            break;
                    }
                }
            }

            // The filter key is the int from SelectedFilterAttr converted to double, and it stays
            // 0 when the condition is unselected. If the table holds that key, its raw code is
            // written; otherwise 0 is written.
            int rawfilterTime = 0;
            if(samplingFilterValues.ContainsKey(selTriggerFilterTime))
            {
                rawfilterTime = samplingFilterValues[selTriggerFilterTime];
            }
            fScopeTriggerFilterTimeAttr.ChangeFrom(this, rawfilterTime);// Time filtering
            scopeParameterList.Add((IParameter)fScopeTriggerFilterTimeAttr.Parent);

            fScopeTriggerTypeAttr.ChangeFrom(this, triggerType);
            scopeParameterList.Add((IParameter)fScopeTriggerTypeAttr.Parent);

            // The Int16 values are reinterpreted as ushort, so -1 is written as 65535 and 4 stays
            // 4.
            UInt16 mask = (ushort)mask1;
            fScopeTriggerMask1Attr.ChangeFrom(this, mask);
            scopeParameterList.Add((IParameter)fScopeTriggerMask1Attr.Parent);

            mask = (ushort)mask2;
            fScopeTriggerMask2Attr.ChangeFrom(this, mask);
            scopeParameterList.Add((IParameter)fScopeTriggerMask2Attr.Parent);

            UInt16 value = (ushort)value1;
            fScopeTriggerValue1Attr.ChangeFrom(this, value);
            scopeParameterList.Add((IParameter)fScopeTriggerValue1Attr.Parent);

            value = (ushort)value2;
            fScopeTriggerValue2Attr.ChangeFrom(this, value);
            scopeParameterList.Add((IParameter)fScopeTriggerValue2Attr.Parent);
            // The trigger address is the UInt16 mbAddress widened to UInt32, or 0 when no
            // condition is selected.
            fScopeTriggerAttr.ChangeFrom(this, mbAddr);
            scopeParameterList.Add((IParameter)fScopeTriggerAttr.Parent);


            // The delay is looked up by exact key in samplingDelayValues, whose keys are whole
            // numbers; an unlisted delay writes 0.
            double delayFetchedVal = selectedTrigger.ScopeTriggersArray[0].SelectedDelayAttr.Value;
            int rawDelay = 0;
            if(samplingDelayValues.ContainsKey(delayFetchedVal))
            {
                rawDelay = samplingDelayValues[delayFetchedVal];
            }

            fScopeTriggerDelayAttr.ChangeFrom(this, rawDelay);
            scopeParameterList.Add((IParameter)fScopeTriggerDelayAttr.Parent);

            // Any mode other than Single or Auto leaves 0, the same value that was written on its
            // own just before.
            int triggerMode = 0;
            if (selectedTrigger != null)
            {
                switch (selectedTrigger.SelectedModeAttr.Value)
                {
                    case "Single":
                        triggerMode = 1;
                        break;
                    case "Auto":
                        triggerMode = 2;
                        break;
                }
            }
            // Once the configuration is accepted, the command is first set to 0 and written on its own,
            // so the drive gets a stopped command ahead of the new settings; the list ends with the command set to the mode.
            fScopeCommandAttr.ChangeFrom(this, 0);
            kernel.ServicesManager.ExecuteInternalService(WRITE_PARAM_SERVICE_ID, deviceBrick, (IParameter)fScopeCommandAttr.Parent);
            fScopeCommandAttr.ChangeFrom(this, triggerMode);
            scopeParameterList.Add((IParameter)fScopeCommandAttr.Parent);

            servicesReturn = kernel.ServicesManager.ExecuteInternalService(WRITE_PARAM_SERVICE_ID, 
                deviceBrick, scopeParameterList);


            // Success requires a non-null array whose first element is boolean true. On any other
            // result the error text is returned, and the attributes remain changed in memory.
            if ((servicesReturn == null) || !((bool)(servicesReturn[0])))
            {
                message.Append(ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties.Resources.SCOPE_ERROR_WHILE_CONFIGURING);
            }
            return message.ToString();
        }

        /// <summary>
        /// Counts channels that have a parameter path and first-trigger conditions that have a
        /// parameter path, then counts how many of those conditions are unselected. It returns the
        /// first message that applies. If no configuration or no trigger display matches, it
        /// returns an empty string, so the check passes.
        /// </summary>
        private String CheckForChannelsAndTriggerParameter()
        {
            int unselectedConditionCount = 0;
            int enabledTriggerParameter = 0;
            int channelCount = 0;
            StringBuilder condition = new StringBuilder();
            ScopeSubConfigAttributes selectedConfiguration = null;
            ScopeTriggersSubConfigAttributes selectedTrigger = null;
            List<TriggerConditionAttributes> firstTriggerConditionList = new List<TriggerConditionAttributes>();
            String acqType = scopeInterfaceAttrs.ScopeConfig.SelectedScopeAttr.AsString();
            scopeInterfaceAttrs.ScopeConfig.ScopeSubConfigDic.TryGetValue(acqType, out selectedConfiguration);
            if (selectedConfiguration != null)
            {
                int channelsLength = selectedConfiguration.ChannelsConfig.ChannelsArray.Length;
                double confRate = selectedConfiguration.SelectedRateAttr.Value;
                for (int i = 0; i < channelsLength; i++)
                {
                    ChannelAttributes channelAttr = selectedConfiguration.ChannelsConfig.ChannelsArray[i];
                    if (channelAttr != null)
                    {
                        if (!string.IsNullOrEmpty(channelAttr.ParameterPath.Value))
                            channelCount++;
                    }
                }
                String display = selectedConfiguration.TriggersConfig.SelectedDisplayAttr.AsString();
                selectedConfiguration.TriggersConfig.TriggersSubConfigDic.TryGetValue(display, out selectedTrigger);
                if (selectedTrigger != null)
                {
                    // Both ScopeTriggersArray[0] and ScopeTriggersArray[1] are read, so the array
                    // needs at least two entries.
                    int firstTriggerLength = selectedTrigger.ScopeTriggersArray[0].TriggerConditionsArray.Length;
                    double triggerDelay = selectedTrigger.ScopeTriggersArray[1].SelectedDelayAttr.Value;
                    for (int i = 0; i < firstTriggerLength; i++)
                    {
                        TriggerConditionAttributes firstTriggerCondition = selectedTrigger.ScopeTriggersArray[0].TriggerConditionsArray[i];
                        if (firstTriggerCondition != null)
                        {
                            if (!string.IsNullOrEmpty(firstTriggerCondition.ParameterPath.Value))
                            {
                                enabledTriggerParameter++;
                                firstTriggerConditionList.Add(firstTriggerCondition);
                            }
                        }
                    }
                    foreach (TriggerConditionAttributes firstTriggerCondition in firstTriggerConditionList)
                    {
                        bool firstTriggerConditionSelected = firstTriggerCondition.SelectedAttr.Value;
                        if (!firstTriggerConditionSelected)
                        {
                            unselectedConditionCount++;
                        }
                    }
                    // The slow-scope checks run before the count checks and return at once. A
                    // positive delay is refused, and more than four channels at exactly rate
                    // 500000.0 is refused.
                    if (acqType.Equals("SlowScope"))
                    {
                        if (triggerDelay > 0.0)
                        {
                            condition.Append(ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties.Resources.TRIGGER_START_STOP_NO_POSITIVE_DELAY);
                            return condition.ToString();
                        }
                        if (channelCount > 4 && confRate == 500000.0)
                        {
                            condition.Append(ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties.Resources.SELECTED_RATE_IS_NOT_RECOMMENDED);
                            return condition.ToString();
                        }

                    }
                    // Branch order decides the message. AppendLine puts the trigger message on its
                    // own line after the channel message. For SlowScope, a missing trigger adds
                    // nothing, so only missing channels can fail it here.
                    if (channelCount == 0 && enabledTriggerParameter == 0)
                    {
                        condition.AppendLine(ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties.Resources.SCOPE_CHANNELS_NOT_CONFIGURED);
                        if (!acqType.Equals("SlowScope"))
                        {
                            condition.Append(ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties.Resources.SCOPE_TRIIGGER_NOT_CONFIGURED);
                        }

                    }
                    else if (enabledTriggerParameter == 0)
                    {
                        if (!acqType.Equals("SlowScope"))
                        {
                            condition.Append(ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties.Resources.SCOPE_TRIIGGER_NOT_CONFIGURED);
                        }
                    }
                    else if (channelCount == 0)
                    {
                        condition.Append(ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties.Resources.SCOPE_CHANNELS_NOT_CONFIGURED);
                    }
                    else
                    {
                        // Every condition that has a path is unselected. A single such condition
                        // gives one message and several give another; neither message is given for
                        // SlowScope. Example: a fast scope with two condition paths, both
                        // unselected, returns SCOPE_TRIIGGER_PARAMETERS_NOT_ENABLED.
                        if (unselectedConditionCount == firstTriggerConditionList.Count)
                        {
                            if (enabledTriggerParameter == 1)
                            {
                                if (!acqType.Equals("SlowScope"))
                                {
                                    condition.Append(ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties.Resources.SCOPE_TRIIGGER_NOT_ENABLED);
                                }
                            }
                            else
                            {
                                if (!acqType.Equals("SlowScope"))
                                {
                                    condition.Append(ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties.Resources.SCOPE_TRIIGGER_PARAMETERS_NOT_ENABLED);
                                }
                            }
                        }

                    }
                }
            }
            firstTriggerConditionList = null;
            return condition.ToString();
        }

        /// <summary>
        /// Applies only when a SlowScope configuration exists and both texts are non-null. Both are
        /// parsed as doubles in the current culture, and a rate greater than the duration is
        /// refused. For example, rate 10 with duration 5 fails, while rate 5 with duration 5
        /// passes. Non-numeric text throws FormatException.
        /// </summary>
        private String CheckForRateDurationCompatibility()
        {
            StringBuilder condition = new StringBuilder();
            ScopeSubConfigAttributes slowScopeConfiguration = null;
            scopeInterfaceAttrs.ScopeConfig.ScopeSubConfigDic.TryGetValue("SlowScope", out slowScopeConfiguration);
            if (slowScopeConfiguration != null)
            {
                string acqRate = slowScopeConfiguration.SelectedRateAttr.AsString();
                string acqDuration = slowScopeConfiguration.SelectedDurationAttr.AsString();
                if (acqRate != null && acqDuration != null)
                {
                    double rate = double.Parse(acqRate);
                    double duration = double.Parse(acqDuration);
                    if (rate > duration)
                    {
                        condition.Append(ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties.Resources.SCOPE_RATEDURATION_NOT_GOOD);
                    }
                }
            }
            return condition.ToString();
        }

        /// <summary>
        /// Returns null when no ScopeInterfaceAttributes was supplied on the first call. Otherwise
        /// it returns {false, message} at the first failed check, or {true, empty string}. A slow
        /// scope is only validated here, and nothing is written for it.
        /// </summary>
        protected override object[] DoExecute(params object[] arguments)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Needs BeforeExecute to have run first, because the list is created there; clearing
            // it here keeps parameters from an earlier run out of this run's write.
            scopeParameterList.Clear();
            String condition = "";
            if (!bInitialized)
            {
                // If the first argument is not a ScopeInterfaceAttributes, the field stays null
                // while bInitialized becomes true, so every later call also returns null.
                scopeInterfaceAttrs = arguments[0] as ScopeInterfaceAttributes;
                bInitialized = true;
            }
            if (scopeInterfaceAttrs == null)
            {
                return null;
            }
            string acqType = scopeInterfaceAttrs.ScopeConfig.SelectedScopeAttr.AsString();

            if (acqType.Equals("SlowScope"))
            {
                condition = CheckForRateDurationCompatibility();
                if (!string.IsNullOrEmpty(condition))
                {
                    return new object[] { false, condition };
                }
            }

            condition = CheckForChannelsAndTriggerParameter();
            if (!string.IsNullOrEmpty(condition))
            {
                return new object[] { false, condition };
            }
            if (acqType.Equals("FastScope"))
            {
                // The status is set before the drive is configured, and this method does not
                // change it again on failure.
                scopeInterfaceAttrs.ScopeAcquisition.StatusAttr.ChangeFrom(this, ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties.Resources.SCOPE_CONFIGURING);
                condition = ConfigureFastScopeInDrive();
                if (!string.IsNullOrEmpty(condition))
                {
                    return new object[] { false, condition };
                }
                // Reached only after a successful write. The launcher gets ExecutionSucceeded, and
                // the scope-state attribute, when it was resolved, gets true.
                startAcquisitionServiceLauncher.ChangeFrom(this, ScopeServiceStates.ExecutionSucceeded);
                if(null != isScopeTriggeredViaSoMoveAttr)
                    isScopeTriggeredViaSoMoveAttr.ChangeFrom(this, true);
            }

            sw.Stop();
            return new object[] {true, string.Empty};
        }

        /// <summary>
        /// Empty override: nothing is released or reset after execution.
        /// </summary>
        public override void EndExecute()
        {
        }
    }
}
