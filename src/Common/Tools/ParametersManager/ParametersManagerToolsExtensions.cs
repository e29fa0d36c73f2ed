/*
 * Lets any IParameter look up its "Value" attribute, the default value that the configuration and
 * service tools read and change, by that attribute id.
 */
using global::ParametersManager.Valorizations.Attributes;
using global::ParametersManager.Valorizations.Parameters;

namespace ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager
{
    public static class ParametersManagerToolsExtensions
    {
        /// <summary>The parameter's default attribute, "Value".</summary>
        public static IAttribute _GetParameterDefaultValueAttribute(this IParameter parameter)
        {
            return parameter.GetAttribute(ParametersManagerTools._ValueAttributeId);
        }
    }
}
