// Stand-in for the drive's parameters manager (Ps2ParametersManager), the parts the transfer
// services use: its consistency checks switched off and on, configuration updates held back, the
// active configuration chosen, the RAM values copied into it, and all configurations reset.
using System.Collections.Generic;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Parameters;

namespace Ps2ParametersManager
{
    public partial class Ps2ParametersManagerBrick
    {
        private readonly HashSet<eConfId> updateConsistencyDisabled = new HashSet<eConfId>();

        /// <summary>False while a transfer has switched the consistency checks off.</summary>
        public bool ConsistencyEnabled { get; private set; } = true;

        /// <summary>True while configuration updates are held back.</summary>
        public bool ConfigurationUpdateDisabled { get; private set; }

        public bool DisableConsistency()
        {
            ConsistencyEnabled = false;
            refreshConfiguration = ActiveGPId;
            return true;
        }

        public bool EnableConsistency()
        {
            ConsistencyEnabled = true;
            return true;
        }

        public void DisableConfigurationUpdate(bool disable)
        {
            ConfigurationUpdateDisabled = disable;
        }

        public void SetActiveConfiguration(eConfId configuration)
        {
            SwitchActiveConf(configuration);
        }

        public void DisableUpdateConsistency(eConfId configuration)
        {
            updateConsistencyDisabled.Add(configuration);
        }

        public void EnableUpdateConsistency(eConfId configuration)
        {
            updateConsistencyDisabled.Remove(configuration);
        }

        /// <summary>The active configuration takes the RAM values, unless its update is disabled.</summary>
        public void UpdateParameters()
        {
            if (!updateConsistencyDisabled.Contains(ActiveGPId))
            {
                UpdateActiveConfParameters();
            }
        }

        /// <summary>Empties the values of every configuration CONF0..CONF2 of each model.</summary>
        public void ResetAllConfigurations()
        {
            foreach (IModel model in GetModels())
            {
                foreach (eConfId configuration in new[] { eConfId.CONF0, eConfId.CONF1, eConfId.CONF2 })
                {
                    IConfiguration values = model.GetConfiguration(configuration.ToString());
                    foreach (IParameter parameter in values == null ? new List<IParameter>() : values.GetParameters())
                    {
                        IAttribute value = parameter.GetAttribute("Value");
                        if (value != null)
                        {
                            value.ChangeFrom(this, null);
                        }
                    }
                }
            }
        }
    }
}
