// Stand-in for the drive parameters manager's port (Ps2ParametersManager.Ps2ParametersManagerPort):
// the port of the drive's parameters manager, which names the configuration it holds as active.
using ParametersManager.Architecture;

namespace Ps2ParametersManager
{
    /// <summary>The port of the drive's parameters manager: its models and its active configuration.</summary>
    public partial interface Ps2ParametersManagerPort : IParametersManagerPort
    {
        Ps2ParametersManagerBrick.eConfId ActiveGPId { get; }
    }

    public partial class Ps2ParametersManagerBrick : Ps2ParametersManagerPort
    {
    }
}
