using System.Collections.Generic;
using ArchitectureLayer.Architecture;

namespace ATV71Dtm.Drive.DeviceServices.Common.StatesSynchronization
{
    /// <summary>A state computed from its sources by a computation of its own.</summary>
    public class StateDescriptorGeneric : StateDescriptor
    {
        /// <summary>Computes a state from source values keyed by source id.</summary>
        public interface IComputation
        {
            object ComputeState(IDictionary<string, object> untypedValues);
        }

        private readonly IComputation computation;

        public StateDescriptorGeneric(string id, string stateFullPath, IComputation computation, IKernel kernel)
            : base(id, stateFullPath, kernel)
        {
            this.computation = computation;
        }

        public override object ComputeState(IDictionary<string, object> sourceValues)
        {
            return computation.ComputeState(sourceValues);
        }
    }
}
