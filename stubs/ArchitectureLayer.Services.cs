// Stand-in for the host frame's kernel and device library (ArchitectureLayer, DD.SysDev.Architecture),
// the parts the connection modes use: the services manager's stop and internal services, elements
// by id without a type, the kernel of a synchronous service and a device's asynchronous services.
using System;
using System.Collections.Generic;
using ArchitectureLayer.Architecture;
using DD.SysDev.Architecture;

namespace ArchitectureLayer.Architecture
{
    public partial class ElementsProvider
    {
        public object GetElement(string id)
        {
            return GetElement<object>(id);
        }
    }

    public partial class ServicesManager
    {
        private readonly Dictionary<string, Action> runningServices = new Dictionary<string, Action>();

        /// <summary>Notes an asynchronous service started under this id and how to stop it.</summary>
        public void AddRunningService(string serviceId, Action stop)
        {
            lock (runningServices)
            {
                runningServices[serviceId] = stop;
            }
        }

        /// <summary>Stops the asynchronous service running under this id, if one is.</summary>
        public void Stop(string serviceId)
        {
            Action stop;
            lock (runningServices)
            {
                if (!runningServices.TryGetValue(serviceId, out stop))
                {
                    return;
                }
                runningServices.Remove(serviceId);
            }
            stop();
        }

        /// <summary>Runs a service of the device given first, with the other arguments; null when there is none.</summary>
        public object[] ExecuteInternalService(string serviceId, params object[] arguments)
        {
            IDeviceBrick device = arguments != null && arguments.Length > 0 ? arguments[0] as IDeviceBrick : null;
            if (device == null || !device.SynchronousServiceExists(serviceId))
            {
                return null;
            }
            object[] serviceArguments = new object[arguments.Length - 1];
            Array.Copy(arguments, 1, serviceArguments, 0, serviceArguments.Length);
            return device.ExecuteSynchronousDeviceService(serviceId, serviceArguments);
        }
    }
}

namespace ArchitectureLayer.Services
{
    public abstract partial class SynchronousService
    {
        private IKernel ownKernel;

        /// <summary>The owner's kernel, unless the service set its own.</summary>
        protected IKernel kernel
        {
            get { return ownKernel ?? ServiceOwner.Kernel; }
            set { ownKernel = value; }
        }
    }
}

namespace DD.SysDev.Architecture
{
    public partial interface IDeviceBrick
    {
        bool AsynchronousServiceExists(string serviceId);
    }

    public partial class DeviceBrick
    {
        private readonly Dictionary<string, object> asynchronousServices = new Dictionary<string, object>();

        public void AddAsynchronousService(string serviceId, object service)
        {
            asynchronousServices[serviceId] = service;
        }

        public bool AsynchronousServiceExists(string serviceId)
        {
            return serviceId != null && asynchronousServices.ContainsKey(serviceId);
        }
    }
}
