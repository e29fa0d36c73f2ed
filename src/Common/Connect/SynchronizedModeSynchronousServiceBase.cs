using ArchitectureLayer.Services;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;

namespace ATV71Dtm.Drive.DeviceServices.Common.Connect
{
    /// <summary>
    /// A synchronous service the host runs in synchronized mode (BeforeExecute, DoExecute each
    /// pass, EndExecute), with the kernel's synchronized mode manager and the context its tools take.
    /// </summary>
    public abstract class SynchronizedModeSynchronousServiceBase : SynchronousService
    {
        private readonly SynchronizedModeTools synchronizedModeTools;

        protected SynchronizedModeSynchronousServiceBase(string serviceId, IServiceOwner serviceOwner)
            : base(serviceId, serviceOwner)
        {
            synchronizedModeTools = new SynchronizedModeTools(serviceOwner.Kernel);
        }

        protected SynchronizedModeManager SynchronizedModeManager
        {
            get { return synchronizedModeTools.SynchronizedModeManager; }
        }

        protected ServiceTools.IExternalContext ServiceToolsExternalContext
        {
            get { return synchronizedModeTools.ServiceToolsExternalContext; }
        }
    }
}
