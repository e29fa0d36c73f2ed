using System.Runtime.CompilerServices;
using ArchitectureLayer.Architecture;
using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools;
using DD.SysDev.Architecture;

namespace ATV71Dtm.Drive.DeviceServices.Common
{
    /// <summary>
    /// Gives a device's services the service tools of synchronized mode: one ServiceToolsModbusATV71
    /// per kernel, made for the first device that asks, so the service that connects them and the
    /// one that disconnects them hold the same object.
    /// </summary>
    public class SynchronizedModeServiceToolsAccessor
    {
        private const string _SynchronizedModeServiceToolsOwnerId = "SynchronizedMode";

        private static readonly ConditionalWeakTable<IKernel, ServiceToolsModbusATV71> synchronizedModeServiceTools = new ConditionalWeakTable<IKernel, ServiceToolsModbusATV71>();

        private readonly IKernel kernel;
        private readonly IDeviceBrick device;

        public SynchronizedModeServiceToolsAccessor(IKernel kernel, IDeviceBrick device)
        {
            this.kernel = kernel;
            this.device = device;
        }

        /// <summary>
        /// The kernel's synchronized-mode service tools.
        /// </summary>
        public Tools.ServiceTools SynchronizedModeServiceTools
        {
            get { return synchronizedModeServiceTools.GetValue(kernel, k => new ServiceToolsModbusATV71(_SynchronizedModeServiceToolsOwnerId, device)); }
        }
    }
}
