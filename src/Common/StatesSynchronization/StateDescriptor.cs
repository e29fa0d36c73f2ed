using System;
using System.Collections.Generic;
using ArchitectureLayer.Architecture;
using global::ParametersManager.Valorizations;

namespace ATV71Dtm.Drive.DeviceServices.Common.StatesSynchronization
{
    /// <summary>
    /// A state kept in step with source parameters: the full path of the state attribute, the full
    /// paths of its sources by parameter id, and the rule that computes the state from their values.
    /// </summary>
    public abstract class StateDescriptor
    {
        private readonly Dictionary<string, string> sourceParameterFullPathes = new Dictionary<string, string>();

        protected StateDescriptor(string id, string stateFullPath, IKernel kernel)
        {
            Id = id;
            StateFullPath = stateFullPath;
        }

        public string Id { get; private set; }
        public string StateFullPath { get; private set; }

        /// <summary>The full path of each source parameter, by the id its values are keyed with.</summary>
        public IDictionary<string, string> SourceParameterFullPathes
        {
            get { return sourceParameterFullPathes; }
        }

        public void SetSourceParameterFullPathes(params KeyValuePair<string, string>[] sources)
        {
            sourceParameterFullPathes.Clear();
            foreach (KeyValuePair<string, string> source in sources)
            {
                sourceParameterFullPathes[source.Key] = source.Value;
            }
        }

        /// <summary>Adds one source keyed by the id of its last node (PRM#ETI gives ETI).</summary>
        protected void SetSourceParameterFullPath(string sourceFullPath)
        {
            string node = sourceFullPath.Substring(sourceFullPath.LastIndexOf(ElementPath._NodeSeparator, StringComparison.Ordinal) + 1);
            sourceParameterFullPathes[node.Substring(node.IndexOf(ElementPath._TypeSeparator, StringComparison.Ordinal) + 1)] = sourceFullPath;
        }

        /// <summary>The state from the source values, keyed by source id.</summary>
        public abstract object ComputeState(IDictionary<string, object> sourceValues);
    }
}
