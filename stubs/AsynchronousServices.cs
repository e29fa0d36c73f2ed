// Stand-in for the host frame's asynchronous services (ArchitectureLayer.Services, DD.SysDev.Architecture):
// a service loop on its own thread, its launcher's callback, the device starting it by id and the
// kernel's services manager stopping it.
using System.Collections.Generic;
using System.Threading;
using ArchitectureLayer.Architecture;
using ArchitectureLayer.Services;

namespace ArchitectureLayer.Services
{
    /// <summary>Who started an asynchronous service, told when it has finished.</summary>
    public partial interface IAsynchronousServiceLauncher
    {
        void NotifyAsynchronousServiceExecutionFinished(string serviceId, IServiceOwner owner, object[] result);
    }

    /// <summary>
    /// A service run on its own thread: BeforeRun, then DoOneStep every wait time until a stop or a
    /// pause is asked, then AfterRun; the launcher is told the result.
    /// </summary>
    public abstract partial class AsynchronousServiceLoop
    {
        private readonly ManualResetEvent stopOrPause = new ManualResetEvent(false);
        private volatile bool stopRequired;
        private volatile bool pauseRequired;
        private int waitTime = 1000;
        private Thread thread;

        protected IKernel kernel;

        protected AsynchronousServiceLoop(string serviceId, IServiceOwner serviceOwner)
        {
            Id = serviceId;
            ServiceOwner = serviceOwner;
        }

        public string Id { get; private set; }
        public IServiceOwner ServiceOwner { get; private set; }

        /// <summary>Starts the loop on its own thread, unless it is running already.</summary>
        public bool Start(IAsynchronousServiceLauncher launcher, object[] arguments)
        {
            if (thread != null && thread.IsAlive)
            {
                return false;
            }
            stopRequired = false;
            pauseRequired = false;
            stopOrPause.Reset();
            thread = new Thread(() => Run(launcher, arguments ?? new object[0])) { IsBackground = true, Name = Id };
            thread.Start();
            return true;
        }

        /// <summary>Asks the loop to stop and waits until AfterRun has returned.</summary>
        public void Stop()
        {
            stopRequired = true;
            stopOrPause.Set();
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
        }

        private void Run(IAsynchronousServiceLauncher launcher, object[] arguments)
        {
            object[] result = null;
            if (BeforeRun(arguments))
            {
                while (!StopRequired() && !PauseRequired())
                {
                    DoOneStep();
                    stopOrPause.WaitOne(waitTime);
                }
                result = AfterRun(true, arguments);
            }
            if (launcher != null)
            {
                launcher.NotifyAsynchronousServiceExecutionFinished(Id, ServiceOwner, result);
            }
        }

        protected abstract void DoOneStep();

        public virtual bool BeforeRun(params object[] arguments)
        {
            return true;
        }

        public virtual object[] AfterRun(bool interupted, params object[] arguments)
        {
            return null;
        }

        protected bool StopRequired()
        {
            return stopRequired;
        }

        protected bool PauseRequired()
        {
            return pauseRequired;
        }

        protected void ChangeWaitTime(int milliseconds)
        {
            waitTime = milliseconds;
        }
    }
}

namespace ArchitectureLayer.Architecture
{
    public partial class ServicesManager
    {
        private readonly Dictionary<string, AsynchronousServiceLoop> asynchronousServices = new Dictionary<string, AsynchronousServiceLoop>();

        /// <summary>Starts an asynchronous service; Stop finds it by its id.</summary>
        public bool Start(AsynchronousServiceLoop service, IAsynchronousServiceLauncher launcher, object[] arguments)
        {
            lock (asynchronousServices)
            {
                asynchronousServices[service.Id] = service;
            }
            return service.Start(launcher, arguments);
        }

        /// <summary>Stops the asynchronous service started under this id, once it has run AfterRun.</summary>
        public void Stop(string serviceId)
        {
            AsynchronousServiceLoop service;
            lock (asynchronousServices)
            {
                if (!asynchronousServices.TryGetValue(serviceId, out service))
                {
                    return;
                }
                asynchronousServices.Remove(serviceId);
            }
            service.Stop();
        }
    }
}

namespace DD.SysDev.Architecture
{
    public partial interface IDeviceBrick
    {
        bool ExecuteAsynchronousDeviceService(string serviceId, IAsynchronousServiceLauncher launcher, object[] arguments);
    }

    public partial class DeviceBrick
    {
        private readonly Dictionary<string, AsynchronousServiceLoop> asynchronousServices = new Dictionary<string, AsynchronousServiceLoop>();

        public void AddAsynchronousService(AsynchronousServiceLoop service)
        {
            asynchronousServices[service.Id] = service;
        }

        /// <summary>Starts the device's asynchronous service of this id through the kernel's services manager.</summary>
        public bool ExecuteAsynchronousDeviceService(string serviceId, IAsynchronousServiceLauncher launcher, object[] arguments)
        {
            AsynchronousServiceLoop service;
            if (serviceId == null || !asynchronousServices.TryGetValue(serviceId, out service))
            {
                return false;
            }
            return Kernel.ServicesManager.Start(service, launcher, arguments);
        }
    }
}
