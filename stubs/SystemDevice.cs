// Stand-in for the host frame's device library (DD.SysDev.Architecture): the drive's device object,
// which holds its services by id, and the system device that is its parent.
using System.Collections.Generic;
using ArchitectureLayer.Architecture;
using ArchitectureLayer.Services;
using DD.ProtMgr.Architecture;
using ParametersManager.Architecture;

namespace DD.SysDev.Architecture
{
    /// <summary>A device of the project, owner of services.</summary>
    public partial interface IDeviceBrick : IServiceOwner
    {
        IDeviceBrick ParentDevice { get; }
        IParametersManagerPort ParametersManager { get; }
        IProtocolsManagerPort ProtocolsManager { get; }
        object[] ExecuteSynchronousDeviceService(string serviceId, params object[] arguments);
        bool SynchronousServiceExists(string serviceId);
    }

    public partial class DeviceBrick : IDeviceBrick
    {
        private readonly Dictionary<string, SynchronousService> synchronousServices = new Dictionary<string, SynchronousService>();

        public DeviceBrick(string id, IKernel kernel, IDeviceBrick parentDevice)
        {
            Id = id;
            DeviceId = id;
            Kernel = kernel;
            ParentDevice = parentDevice;
        }

        public string Id { get; private set; }
        public string DeviceId { get; private set; }
        public IKernel Kernel { get; private set; }
        public IDeviceBrick ParentDevice { get; private set; }
        public IParametersManagerPort ParametersManager { get; set; }
        public IProtocolsManagerPort ProtocolsManager { get; set; }

        /// <summary>The port of the environment's parameters manager (MDL#Environment, ...).</summary>
        public IParametersManagerPort ExtraDataParametersManager { get; set; }

        public void AddSynchronousService(SynchronousService service)
        {
            synchronousServices[service.Id] = service;
        }

        public bool SynchronousServiceExists(string serviceId)
        {
            return serviceId != null && synchronousServices.ContainsKey(serviceId);
        }

        public object[] ExecuteSynchronousDeviceService(string serviceId, params object[] arguments)
        {
            SynchronousService service;
            if (serviceId == null || !synchronousServices.TryGetValue(serviceId, out service))
            {
                return null;
            }
            return service.Execute(arguments);
        }
    }

    /// <summary>The system device, parent of the drive's device object.</summary>
    public partial class SystemDeviceBrick : DeviceBrick
    {
        public SystemDeviceBrick(string id, IKernel kernel)
            : base(id, kernel, null)
        {
        }
    }
}
