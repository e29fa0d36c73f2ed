// Stand-in for the parameters manager's boolean attribute (ParametersManager.Valorizations.Attributes):
// the loader makes one for each attribute of type Boolean.
using ParametersManager.Valorizations;

namespace ParametersManager.Valorizations.Attributes
{
    /// <summary>An attribute holding a bool.</summary>
    public partial class BooleanAttribute : PmAttribute
    {
        public BooleanAttribute(string id, PmElement parent, string initialValue)
            : base(id, parent, "Boolean", initialValue)
        {
        }
    }
}
