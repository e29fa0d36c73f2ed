// Stand-in for the drive's parameters manager (Ps2ParametersManager), the part the refresh of the
// configuration uses: whether the active configuration changed while the refresh had the
// consistency checks switched off.
namespace Ps2ParametersManager
{
    public partial class Ps2ParametersManagerBrick
    {
        /// <summary>The active configuration when the consistency checks were switched off.</summary>
        private eConfId refreshConfiguration;

        /// <summary>True while the consistency checks are off and the active configuration is no longer the one they were switched off in.</summary>
        public bool ConfChangeDuringRefresh
        {
            get { return !ConsistencyEnabled && ActiveGPId != refreshConfiguration; }
        }
    }
}
