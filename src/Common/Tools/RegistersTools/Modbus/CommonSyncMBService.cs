using ArchitectureLayer.Services;

namespace ATV71Dtm.Drive.DeviceServices.Common.Tools.RegistersTools.Modbus
{
    /// <summary>
    /// Base of the synchronous services that reach the drive's registers over Modbus: a service of
    /// its owner, known by its id.
    /// </summary>
    public abstract class CommonSyncMBService : SynchronousService
    {
        protected CommonSyncMBService(string serviceId, IServiceOwner serviceOwner)
            : base(serviceId, serviceOwner)
        {
        }
    }
}
