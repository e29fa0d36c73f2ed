// Stand-in for the host's parameters manager (ParametersManager.Valorizations): an attribute found by
// its full path, whose first node is the id of the parameters manager registered in the kernel.
using System;
using ArchitectureLayer.Architecture;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Attributes;

namespace ParametersManager.Valorizations
{
    public static partial class ElementPath
    {
        /// <summary>The attribute at "pmId|MDL#..|..|ATB#id", or null.</summary>
        public static IAttribute GetExistingAttribute(string fullPath, IKernel kernel)
        {
            int separator = fullPath.IndexOf(_NodeSeparator, StringComparison.Ordinal);
            IParametersManagerPort pm = separator < 0 ? null : kernel.ElementsProvider.GetElement<IParametersManagerPort>(fullPath.Substring(0, separator));
            return pm == null ? null : pm.GetAttribute(fullPath.Substring(separator + 1));
        }
    }
}

namespace ParametersManager.Architecture
{
    public partial interface IParametersManagerPort
    {
        /// <summary>The id the manager is registered under in the kernel.</summary>
        string PMId { get; }
    }
}
