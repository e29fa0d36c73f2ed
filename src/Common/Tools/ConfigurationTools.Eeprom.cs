using global::ParametersManager.Architecture;
using global::ParametersManager.Valorizations.Parameters;

namespace ATV71Dtm.Drive.DeviceServices.Common.Tools
{
    public partial class ConfigurationTools
    {
        /// <summary>The drive's save command: writing a configuration's lock number saves that configuration in EEPROM.</summary>
        public const string _SaveCommandParameterPath = "MDL#DeviceParameters|CFG#RAM|PRM#EepromSave";

        /// <summary>
        /// Sends the drive the save of this configuration in EEPROM, through the locked service tools;
        /// false for an Unknown configuration, a model without the save command or a refused write.
        /// </summary>
        public static bool _SaveConfigurationInEeprom(ServiceTools serviceTools, IParametersManagerPort parametersManager, ConfigurationId configuration)
        {
            IParameter saveCommand = parametersManager == null ? null : parametersManager.GetElement(_SaveCommandParameterPath) as IParameter;
            if (saveCommand == null || configuration == ConfigurationId.Unknown)
            {
                return false;
            }
            return serviceTools.WriteFunction(saveCommand, (ushort)_ConvertDriveToNumberConfiguration(configuration));
        }
    }
}
