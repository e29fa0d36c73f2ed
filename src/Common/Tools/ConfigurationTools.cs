using System;
using System.Globalization;
using global::ParametersManager.Architecture;
using global::ParametersManager.Valorizations.Parameters;
using Ps2ParametersManager;

namespace ATV71Dtm.Drive.DeviceServices.Common.Tools
{
    /// <summary>
    /// The drive's configurations (parameter sets) as the services name them, their lock numbers
    /// and the local parameters manager's ids, and the drive's active configuration.
    /// </summary>
    public partial class ConfigurationTools
    {
        /// <summary>A configuration of the drive. Values above zero are the drive's sets.</summary>
        public enum ConfigurationId
        {
            /// <summary>Not known: no answer, or an answer that names no set.</summary>
            Unknown = -1,
            UNKNOWN = Unknown,
            undefined = Unknown,
            None = Unknown,
            NONE = Unknown,
            /// <summary>Whatever set the drive has active (lock number 0).</summary>
            Current = 0,
            Conf0 = 1,
            CONF0 = Conf0,
            Conf1 = 2,
            CONF1 = Conf1,
            Conf2 = 3,
            CONF2 = Conf2,
            /// <summary>The user's current set, whose number the drive's CNFS gives.</summary>
            ConfUserCurrentSet = 4,
            /// <summary>The motor constants set.</summary>
            MotorConsts = 5,
        }

        /// <summary>How the drive uses its configurations.</summary>
        public enum ConfigurationMode
        {
            /// <summary>One configuration.</summary>
            Standard,
            /// <summary>Only the current configuration.</summary>
            Curent,
            /// <summary>The configurations are switched by an assigned input (CNF1 set): all three count.</summary>
            MultiConfiguration,
        }

        /// <summary>The drive parameter assigning the switch to configuration 1 (0 = none).</summary>
        public const string _Cnf1ParameterPath = "MDL#DeviceParameters|CFG#RAM|PRM#CNF1";

        /// <summary>MultiConfiguration when the drive's CNF1 is assigned, otherwise Standard (read without lock).</summary>
        public static ConfigurationMode _GetDriveConfigurationMode(ServiceTools serviceTools, IParametersManagerPort parametersManager)
        {
            IParameter cnf1 = parametersManager == null ? null : parametersManager.GetElement(_Cnf1ParameterPath) as IParameter;
            object value = cnf1 == null ? null : serviceTools.UploadParameterValueAsObject(cnf1);
            return value != null && Convert.ToUInt32(value, CultureInfo.InvariantCulture) != 0 ? ConfigurationMode.MultiConfiguration : ConfigurationMode.Standard;
        }

        /// <summary>The drive parameter giving the active configuration: 0, 1 or 2 for CNF0..CNF2.</summary>
        public const string _ActiveConfigurationParameterPath = "MDL#DeviceParameters|CFG#RAM|PRM#CNFS";

        /// <summary>The lock number of a configuration: 1..3 for Conf0..Conf2, 0 (current) otherwise.</summary>
        public static uint _ConvertDriveToNumberConfiguration(ConfigurationId configuration)
        {
            switch (configuration)
            {
                case ConfigurationId.Conf0:
                case ConfigurationId.Conf1:
                case ConfigurationId.Conf2:
                    return (uint)configuration;
                default:
                    return 0;
            }
        }

        /// <summary>The configuration of a lock number: 0 is Current, 1..3 are Conf0..Conf2.</summary>
        public static ConfigurationId _ConvertNumberToDriveConfiguration(uint number)
        {
            return number <= (uint)ConfigurationId.Conf2 ? (ConfigurationId)number : ConfigurationId.Unknown;
        }

        public static ConfigurationId _ConvertPmToDriveConfiguration(Ps2ParametersManagerBrick.eConfId configuration)
        {
            switch (configuration)
            {
                case Ps2ParametersManagerBrick.eConfId.CONF0:
                    return ConfigurationId.Conf0;
                case Ps2ParametersManagerBrick.eConfId.CONF1:
                    return ConfigurationId.Conf1;
                case Ps2ParametersManagerBrick.eConfId.CONF2:
                    return ConfigurationId.Conf2;
                default:
                    return ConfigurationId.Unknown;
            }
        }

        /// <summary>The local id of Conf0..Conf2; any other configuration has none.</summary>
        public static Ps2ParametersManagerBrick.eConfId _ConvertDriveToPmConfiguration(ConfigurationId configuration)
        {
            switch (configuration)
            {
                case ConfigurationId.Conf0:
                    return Ps2ParametersManagerBrick.eConfId.CONF0;
                case ConfigurationId.Conf1:
                    return Ps2ParametersManagerBrick.eConfId.CONF1;
                case ConfigurationId.Conf2:
                    return Ps2ParametersManagerBrick.eConfId.CONF2;
                default:
                    throw new ArgumentOutOfRangeException("configuration", configuration, "no local configuration");
            }
        }

        /// <summary>
        /// The drive's active configuration, read from its CNFS register (no lock needed);
        /// Unknown when the model has no CNFS, the drive does not answer or names no set.
        /// </summary>
        public static ConfigurationId _GetDriveActiveConfiguration(ServiceTools serviceTools, IParametersManagerPort parametersManager)
        {
            IParameter activeConfiguration = parametersManager == null ? null : parametersManager.GetElement(_ActiveConfigurationParameterPath) as IParameter;
            object value = activeConfiguration == null ? null : serviceTools.UploadParameterValueAsObject(activeConfiguration);
            if (value == null)
            {
                return ConfigurationId.Unknown;
            }
            return _ConvertNumberToDriveConfiguration(Convert.ToUInt32(value, CultureInfo.InvariantCulture) + 1);
        }

        /// <summary>
        /// The drive's active configuration; with waitForAnswer, read again while it is Unknown,
        /// for up to timeout ms.
        /// </summary>
        public static ConfigurationId _GetDriveActiveConfiguration(ServiceTools serviceTools, IParametersManagerPort parametersManager, bool waitForAnswer, int timeout)
        {
            int start = Environment.TickCount;
            ConfigurationId configuration = _GetDriveActiveConfiguration(serviceTools, parametersManager);
            while (waitForAnswer && configuration == ConfigurationId.Unknown && Environment.TickCount - start < timeout)
            {
                configuration = _GetDriveActiveConfiguration(serviceTools, parametersManager);
            }
            return configuration;
        }

        public static Ps2ParametersManagerBrick.eConfId _GetLocalActiveConfiguration(Ps2ParametersManagerBrick parametersManager)
        {
            return parametersManager.ActiveGPId;
        }
    }
}
