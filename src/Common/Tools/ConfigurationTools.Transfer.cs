/*
 * Reads the configuration mode from the local model's CNF1 default value, without asking the
 * drive. Also saves the drive's active configuration in EEPROM by handing Current to the general
 * save.
 */
using System;
using System.Globalization;
using global::ParametersManager.Architecture;
using global::ParametersManager.Valorizations.Attributes;
using global::ParametersManager.Valorizations.Parameters;
using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;

namespace ATV71Dtm.Drive.DeviceServices.Common.Tools
{
    public partial class ConfigurationTools
    {
        /// <summary>MultiConfiguration when the model's CNF1 is assigned, otherwise Standard.</summary>
        public static ConfigurationMode _GetLocalConfigurationMode(IParametersManagerPort parametersManager)
        {
            IParameter cnf1 = parametersManager == null ? null : parametersManager.GetElement(_Cnf1ParameterPath) as IParameter;
            IAttribute value = cnf1 == null ? null : cnf1._GetParameterDefaultValueAttribute();
            // Any nonzero CNF1 value counts as an assigned switch. For example, 0 gives Standard
            // and 3 gives MultiConfiguration. A missing CNF1 or Value attribute also gives
            // Standard.
            return value != null && Convert.ToUInt32(value.AsObject(), CultureInfo.InvariantCulture) != 0 ? ConfigurationMode.MultiConfiguration : ConfigurationMode.Standard;
        }

        /// <summary>Sends the drive the save of its active configuration in EEPROM.</summary>
        public static bool _SaveCurrentConfigurationInEeprom(ServiceTools serviceTools, IParametersManagerPort parametersManager)
        {
            // Current converts to lock number 0, so the drive saves whatever set it has active.
            // The result is false when the model lacks EepromSave.
            return _SaveConfigurationInEeprom(serviceTools, parametersManager, ConfigurationId.Current);
        }
    }
}
