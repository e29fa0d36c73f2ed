/*
 * Provides the base accessor with its per-kernel tools object: a ServiceToolsModbusATV71 for the
 * device given at construction, under a fixed owner id.
 */
using ArchitectureLayer.Architecture;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using DD.SysDev.Architecture;

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools
{
    /// <summary>The kernel's shared tools object of the drive: one ServiceToolsModbusATV71 per kernel.</summary>
    public class GlobalServiceToolsModbusATV71Accessor : GlobalServiceToolsAccessor
    {
        private const string _OwnerId = "GlobalServiceToolsModbusATV71";
        private readonly IDeviceBrick device;

        public GlobalServiceToolsModbusATV71Accessor(IKernel kernel, IDeviceBrick device)
            : base(kernel)
        {
            this.device = device;
        }

        /// <summary>
        /// The base accessor calls this to build the shared object, using the device stored by the
        /// constructor.
        /// </summary>
        protected override ServiceTools CreateServiceTools()
        {
            return new ServiceToolsModbusATV71(_OwnerId, device);
        }
    }
}
