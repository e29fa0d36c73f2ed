using System.Collections.Generic;
using System.Linq;
using ArchitectureLayer.Architecture;
using ATV71Dtm.Drive.DeviceServices.Common.StatesSynchronization;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using global::ParametersManager.Architecture;
using global::ParametersManager.Valorizations.Groups;
using global::ParametersManager.Valorizations.Model;
using global::ParametersManager.Valorizations.Parameters;
using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;

namespace ATV71Dtm.Drive.DeviceServices.Common.FaultsSynchronization
{
    /// <summary>
    /// Brings the fault parameters of one group of the faults parameters manager up to date from the
    /// drive, and tells which of them changed in the last synchronization.
    /// </summary>
    public abstract class FaultsSynchronizationServiceATV71 : IStateComputationManager
    {
        private const string _FaultsModelId = "DeviceParameters";

        private readonly IKernel kernel;
        private readonly ServiceTools serviceTools;
        private readonly string faultsGroupId;
        private readonly List<string> changedStateIds = new List<string>();

        protected FaultsSynchronizationServiceATV71(IKernel kernel, ServiceTools serviceTools, string stateManagerId, string faultsGroupId)
        {
            this.kernel = kernel;
            this.serviceTools = serviceTools;
            this.faultsGroupId = faultsGroupId;
            StateManagerId = stateManagerId;
        }

        public string StateManagerId { get; private set; }

        /// <summary>The id, in the kernel, of the parameters manager holding the fault parameters.</summary>
        public string FaultsParametersManagerId { get; set; }

        /// <summary>The ids of the fault parameters whose value changed in the last synchronization.</summary>
        public IList<string> ChangedStateIds
        {
            get { return changedStateIds; }
        }

        /// <summary>Uploads the group's fault parameters and notes those that changed.</summary>
        public virtual bool Synchronize()
        {
            changedStateIds.Clear();
            IParametersManagerPort pm = kernel.ElementsProvider.GetElement<IParametersManagerPort>(FaultsParametersManagerId);
            IModel model = pm == null ? null : pm.GetModel(_FaultsModelId);
            IGroup group = model == null ? null : model.GetGroup(faultsGroupId);
            if (group == null)
            {
                return false;
            }
            IList<IParameter> faults = group.GetParameters();
            Dictionary<string, string> before = faults.ToDictionary(p => p.Id, p => p._GetParameterDefaultValueAttribute().AsString());
            bool success = serviceTools.UploadParametersByBlocks(faults);
            changedStateIds.AddRange(faults.Where(p => p._GetParameterDefaultValueAttribute().AsString() != before[p.Id]).Select(p => p.Id));
            return success;
        }
    }
}
