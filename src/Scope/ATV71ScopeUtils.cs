using System;
using ParametersManager.Descriptors.DataTypes;
using ParametersManager.Descriptors.DataTypes.Enums;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Parameters;
using DD.ProtMgr.Architecture;
using ParametersManager.Descriptors.DataTypes.Mixed;
using log4net;

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.src.Scope
{
    /// <summary>
    /// Helpers for the oscilloscope view that inspect parameter attributes.
    /// </summary>
    public class ATV71ScopeUtils
    {
        /// <summary>
        /// Returns true unless the resolved data type id starts with "U"; enums and mixed types are
        /// judged by their internal type, registers by their value's type.
        /// </summary>
        public bool IsAttributeSigned(IAttribute Attribute)
        {


            IDataType type = null;
            // Gets the underlying enumeration type if it's an IAttribute for an enum.
            var enumAttributeDataType = Attribute.DataType as AbstractEnumType;
            if (enumAttributeDataType != null)
            {
                type = enumAttributeDataType.GetInternalType();
            }
            else
            {
                // Gets the underlying mixed type if it's an IAttribute for a mixed.
                var mixedAttributeDataType = Attribute.DataType as AbstractMixedType;
                if (mixedAttributeDataType != null)
                {
                    type = mixedAttributeDataType.GetInternalType();
                }
                else
                {
                    // Gets the underlying register's attribute type if it's an IAttribute for a register.
                    var registerAttribute = Attribute as RegisterBaseAttribute;
                    if (registerAttribute != null)
                    {
                        type = registerAttribute.Value.DataType;
                    }
                    else
                    {
                        type = Attribute.DataType;
                    }
                }
            }

            // Only the "U" prefix is tested, so any type id not starting with it counts as signed;
            // a null type throws here.
            return !type.Id.StartsWith("U");
            
        }


    }
}
