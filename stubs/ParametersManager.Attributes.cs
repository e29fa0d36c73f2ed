// Stand-in for the parameters manager's attributes (ParametersManager.Valorizations.Attributes, .Enum,
// .Mixed) the upload uses: any attribute changed and shown through its base interface, the signed
// 16-bit attributes the scope mapping tells apart, the list of strings (data type ListOfStrings in the
// model files, items separated by ','), the UInt16 attribute, and the Int16/UInt16 attribute namespaces
// the upload imports.
using System.Collections.Generic;
using ParametersManager.Valorizations;

namespace ParametersManager.Valorizations.Attributes
{
    public partial interface IExtendedAttribute
    {
        bool ChangeFrom(object source, object value);
        string AsDisplayedValue();
    }

    public partial class PmAttribute
    {
        /// <summary>The value as shown to the user: its text (an enum's name).</summary>
        public string AsDisplayedValue()
        {
            return AsString();
        }
    }

    /// <summary>An attribute holding a list of strings.</summary>
    public partial class ListOfStringsAttribute : PmAttribute
    {
        public ListOfStringsAttribute(string id, PmElement parent, string initialValue)
            : base(id, parent, "ListOfStrings", initialValue)
        {
        }

        /// <summary>A list is copied; a text is split at ','.</summary>
        protected override object Convert(object source)
        {
            if (source == null)
            {
                return null;
            }
            IEnumerable<string> items = source as IEnumerable<string>;
            return items != null ? new List<string>(items) : new List<string>(((string)source).Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries));
        }

        public override string AsString()
        {
            return string.Join(",", (List<string>)Value);
        }
    }

    /// <summary>An attribute holding an Int16 (data type Int16 in the model files).</summary>
    public partial class Int16Attribute : PmAttribute
    {
        public Int16Attribute(string id, PmElement parent, string initialValue)
            : base(id, parent, "Int16", initialValue)
        {
        }
    }

    /// <summary>An attribute holding a UInt16 (data type UInt16 in the model files).</summary>
    public partial class UInt16Attribute : PmAttribute
    {
        public UInt16Attribute(string id, PmElement parent, string initialValue)
            : base(id, parent, "UInt16", initialValue)
        {
        }

        public new ushort Value
        {
            get { return (ushort)base.Value; }
        }
    }
}

namespace ParametersManager.Valorizations.Attributes.Enum
{
    /// <summary>A list of named values coded as Int16; the model files make none.</summary>
    public abstract partial class Int16EnumAttribute : PmAttribute
    {
        protected Int16EnumAttribute(string id, PmElement parent, string initialValue)
            : base(id, parent, "Int16", initialValue)
        {
        }
    }
}

namespace ParametersManager.Valorizations.Attributes.Mixed
{
    /// <summary>An Int16 value or one of some named values; the model files make none.</summary>
    public abstract partial class Int16MixedAttribute : PmAttribute
    {
        protected Int16MixedAttribute(string id, PmElement parent, string initialValue)
            : base(id, parent, "Int16", initialValue)
        {
        }
    }
}
