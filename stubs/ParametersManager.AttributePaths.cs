// Stand-in for the host's parameters manager (ParametersManager.*), the parts the transfer services
// use: an attribute set from its text, and an attribute found by its full path (parameters manager id,
// then the path in it).
using ArchitectureLayer.Architecture;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Attributes;

namespace ParametersManager.Valorizations.Attributes
{
    public partial interface IAttribute
    {
        bool ChangeFromString(object source, string value);
    }

    public partial class PmAttribute
    {
        /// <summary>Takes the value from its text, converted to this attribute's type.</summary>
        public bool ChangeFromString(object source, string value)
        {
            return ChangeFrom(source, value);
        }
    }
}

namespace ParametersManager.Valorizations
{
    public static partial class ElementPath
    {
        /// <summary>The attribute at "&lt;parameters manager id&gt;|MDL#...|ATB#...", or null.</summary>
        public static IAttribute GetExistingAttribute(string fullPath, IKernel kernel)
        {
            int separator = fullPath.IndexOf(_NodeSeparator, System.StringComparison.Ordinal);
            ParametersManagerBrick parametersManager = separator < 0 ? null : kernel.ElementsProvider.GetElement<ParametersManagerBrick>(fullPath.Substring(0, separator));
            return parametersManager == null ? null : parametersManager.GetAttribute(fullPath.Substring(separator + 1));
        }
    }
}
