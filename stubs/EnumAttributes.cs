// Stand-in for the host's parameters manager (ParametersManager.Valorizations.Attributes.Enum): the
// enumerated attribute whose code is a UInt32, as the data files' Enum(...) attributes load.
using System.Collections.Generic;
using ParametersManager.Valorizations;

namespace ParametersManager.Valorizations.Attributes.Enum
{
    /// <summary>An enumerated attribute holding its code as a UInt32.</summary>
    public partial class UInt32EnumAttribute : EnumAttribute<uint>
    {
        public UInt32EnumAttribute(string id, PmElement parent, IEnumerable<string> names, string initialValue)
            : base(id, parent, names, initialValue)
        {
        }
    }
}
