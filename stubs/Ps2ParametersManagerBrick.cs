// Stand-in for the drive's parameters manager (Ps2ParametersManager): its active configuration
// (parameter set), the exclusive write access to its values, and the copy of the RAM values into
// the active set.
using System.Threading;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Parameters;

namespace Ps2ParametersManager
{
    public partial class Ps2ParametersManagerBrick
    {
        private readonly SemaphoreSlim writingAccess = new SemaphoreSlim(1, 1);

        /// <summary>The active configuration of the local model.</summary>
        public eConfId ActiveGPId { get; private set; }

        /// <summary>Takes the exclusive write access, waiting up to this many milliseconds.</summary>
        public bool GetWritingAccess(int millisecondsTimeout)
        {
            return writingAccess.Wait(millisecondsTimeout);
        }

        public void ReleaseWritingAccess()
        {
            writingAccess.Release();
        }

        public void SwitchActiveConf(eConfId configuration)
        {
            ActiveGPId = configuration;
        }

        /// <summary>
        /// Each model's configuration named as the active one (CFG#CONF0..2) takes the "Value" of
        /// the RAM parameters of the same id; a model without it has nothing to update.
        /// </summary>
        public void UpdateActiveConfParameters()
        {
            foreach (IModel model in GetModels())
            {
                IConfiguration ram = model.GetConfiguration("RAM");
                IConfiguration active = model.GetConfiguration(ActiveGPId.ToString());
                if (ram == null || active == null)
                {
                    continue;
                }
                foreach (IParameter parameter in ram.GetParameters())
                {
                    IParameter target = active.GetParameter(parameter.Id);
                    IAttribute value = parameter.GetAttribute("Value");
                    if (target != null && value != null && target.GetAttribute("Value") != null)
                    {
                        target.GetAttribute("Value").ChangeFrom(this, value.AsObject());
                    }
                }
            }
        }
    }
}
