// Stand-in for the parameters manager's descriptors of enumerated, mixed and register data types
// (ParametersManager.Descriptors.DataTypes.*): each gives the type it is built on.
using ParametersManager.Descriptors.DataTypes;
using ParametersManager.Valorizations.Attributes;

namespace ParametersManager.Descriptors.DataTypes.Enums
{
    public abstract partial class AbstractEnumType : PmDataType
    {
        private readonly IDataType internalType;

        protected AbstractEnumType(string id, IDataType internalType)
            : base(id)
        {
            this.internalType = internalType;
        }

        public IDataType GetInternalType()
        {
            return internalType;
        }
    }

    /// <summary>An enumerated type whose codes are held as T.</summary>
    public partial class EnumType<T> : AbstractEnumType
    {
        public EnumType(IDataType internalType)
            : base(typeof(T).Name, internalType)
        {
        }
    }
}

namespace ParametersManager.Descriptors.DataTypes.Mixed
{
    public abstract partial class AbstractMixedType : PmDataType
    {
        private readonly IDataType internalType;

        protected AbstractMixedType(string id, IDataType internalType)
            : base(id)
        {
            this.internalType = internalType;
        }

        public IDataType GetInternalType()
        {
            return internalType;
        }
    }
}

namespace ParametersManager.Valorizations.Attributes
{
    /// <summary>An attribute that stands for a register: its value is held in another attribute.</summary>
    public abstract partial class RegisterBaseAttribute : PmAttribute
    {
        protected RegisterBaseAttribute(string id, PmElement parent, IAttribute value)
            : base(id, parent, value.DataType.Id, null)
        {
            Value = value;
        }

        public new IAttribute Value { get; private set; }
    }
}
