/*
 * Fixes the fault base to the CurrentFaults group with its own state manager id; since Synchronize
 * is not overridden, every call uploads the group and records which fault values changed.
 */
using ArchitectureLayer.Architecture;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;

namespace ATV71Dtm.Drive.DeviceServices.Common.FaultsSynchronization
{
    /// <summary>Keeps the drive's current faults (group CurrentFaults) in step.</summary>
    public class CurrentFaultsSynchronizationServiceATV71 : FaultsSynchronizationServiceATV71
    {
        public const string _StateManagerId = "CurrentFaultsStateManager";

        public CurrentFaultsSynchronizationServiceATV71(IKernel kernel, ServiceTools serviceTools)
            : base(kernel, serviceTools, _StateManagerId, "CurrentFaults")
        {
        }
    }
}
