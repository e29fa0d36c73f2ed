using ArchitectureLayer.Architecture;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;

namespace ATV71Dtm.Drive.DeviceServices.Common.FaultsSynchronization
{
    /// <summary>Keeps the drive's fault history (group HistoryFaults) in step, while it may update.</summary>
    public class HistoryFaultsSynchronizationServiceATV71 : FaultsSynchronizationServiceATV71
    {
        public const string _StateManagerId = "HistoryFaultsStateManager";

        public HistoryFaultsSynchronizationServiceATV71(IKernel kernel, ServiceTools serviceTools)
            : base(kernel, serviceTools, _StateManagerId, "HistoryFaults")
        {
            CanUpdate = true;
        }

        /// <summary>False while the history has no reason to be read again.</summary>
        public bool CanUpdate { get; set; }

        public override bool Synchronize()
        {
            ChangedStateIds.Clear();
            return !CanUpdate || base.Synchronize();
        }
    }
}
