// Stand-in for the host's functions manager (DD.FM.Architecture).
namespace DD.FM.Architecture
{
    /// <summary>The host's functions manager brick.</summary>
    public partial class FunctionsManagerBrick
    {
    }
}
