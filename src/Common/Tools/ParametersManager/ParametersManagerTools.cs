using System;
using System.Globalization;
using ArchitectureLayer.Architecture;
using global::ParametersManager.Architecture;
using global::ParametersManager.Descriptors.DataTypes;
using global::ParametersManager.Valorizations.Attributes;
using global::ParametersManager.Valorizations.Parameters;

namespace ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager
{
    /// <summary>
    /// Reads what the drive's parameter model says of a parameter: its default "Value" attribute and
    /// the function and function index that address it on the drive.
    /// </summary>
    public class ParametersManagerTools
    {
        public const string _ValueAttributeId = "Value";
        public const string _FunctionAttributeId = "Function";
        public const string _FunctionIndexAttributeId = "FunctionIndex";

        private readonly IParametersManagerPort parametersManager;

        public ParametersManagerTools(IParametersManagerPort parametersManager)
        {
            this.parametersManager = parametersManager;
        }

        /// <summary>The attribute at this full path (parameters manager id first), or null.</summary>
        public static IAttribute _GetExistingAttribute(IKernel kernel, string fullPath)
        {
            return global::ParametersManager.Valorizations.ElementPath.GetExistingAttribute(fullPath, kernel);
        }

        /// <summary>The parameter at this path of the model (or full path, the manager's id first), or null.</summary>
        public IParameter GetParameter(string path)
        {
            if (parametersManager != null && path.StartsWith(parametersManager.PMId + "|", StringComparison.Ordinal))
            {
                path = path.Substring(parametersManager.PMId.Length + 1);
            }
            return parametersManager == null ? null : parametersManager.GetElement(path) as IParameter;
        }

        public static ushort _GetAttributeUShortValue(IAttribute attribute)
        {
            return Convert.ToUInt16(Convert.ToInt64(attribute.AsObject(), CultureInfo.InvariantCulture) & 0xFFFF);
        }

        public static ushort _GetParameterFunction(IParameter parameter)
        {
            return _GetAttributeUShortValue(parameter.GetAttribute(_FunctionAttributeId));
        }

        public static ushort _GetParameterFunctionIndex(IParameter parameter)
        {
            return _GetAttributeUShortValue(parameter.GetAttribute(_FunctionIndexAttributeId));
        }

        /// <summary>The value of the parameter's default attribute as one word (signed values in two's complement).</summary>
        public static ushort _GetParameterDefaultUShortValue(IParameter parameter)
        {
            return _GetAttributeUShortValue(parameter._GetParameterDefaultValueAttribute());
        }

        /// <summary>Words a value of this type takes on the drive.</summary>
        public static int _GetDataWordSize(IDataType dataType)
        {
            switch (dataType == null ? null : dataType.Id)
            {
                case "Int32":
                case "UInt32":
                case "Single":
                    return 2;
                case "Int64":
                case "UInt64":
                case "Double":
                    return 4;
                default:
                    return 1;
            }
        }
    }
}
