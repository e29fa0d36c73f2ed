/*
 * Copies one source parameter's uploaded value into a state attribute unchanged; the constructor
 * registers that source under the id of its last path node.
 */
using System.Collections.Generic;
using ArchitectureLayer.Architecture;

namespace ATV71Dtm.Drive.DeviceServices.Common.StatesSynchronization
{
    /// <summary>A state that is a copy of its one source's value.</summary>
    public class StateDescriptorSet : StateDescriptor
    {
        public StateDescriptorSet(string id, string sourceFullPath, string targetFullPath, IKernel kernel)
            : base(id, targetFullPath, kernel)
        {
            SetSourceParameterFullPath(sourceFullPath);
        }

        public override object ComputeState(IDictionary<string, object> sourceValues)
        {
            // One source is registered, so the first value found is returned; an empty dictionary
            // gives null.
            foreach (object value in sourceValues.Values)
            {
                return value;
            }
            return null;
        }
    }
}
