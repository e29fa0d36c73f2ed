using System.Runtime.CompilerServices;
using ArchitectureLayer.Architecture;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;

namespace ATV71Dtm.Drive.DeviceServices.Common.Connect
{
    /// <summary>
    /// The synchronized mode of one kernel: whether it is asked to stop. As the tools' external
    /// context it tells running transfers to stop then.
    /// </summary>
    public class SynchronizedModeManager : ServiceTools.IExternalContext
    {
        private static readonly ConditionalWeakTable<IKernel, SynchronizedModeManager> managers = new ConditionalWeakTable<IKernel, SynchronizedModeManager>();

        /// <summary>The kernel's synchronized mode manager, created on first use.</summary>
        public static SynchronizedModeManager _GetSynchronizedModeManager(IKernel kernel)
        {
            return managers.GetValue(kernel, k => new SynchronizedModeManager());
        }

        /// <summary>True once whoever ends the synchronized mode has asked it to stop.</summary>
        public bool IsStopSynchronizedModeRequested { get; set; }

        public bool HasToStopDataTransfer
        {
            get { return IsStopSynchronizedModeRequested; }
        }
    }
}
