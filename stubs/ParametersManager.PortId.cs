// Stand-in for the host's parameters manager port (ParametersManager.Architecture): the id it is
// registered under in the kernel.
namespace ParametersManager.Architecture
{
    public partial interface IParametersManagerPort
    {
        /// <summary>The id the manager is registered under in the kernel.</summary>
        string PMId { get; }
    }
}
