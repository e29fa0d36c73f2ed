// Stand-in for the host frame's asynchronous services (ArchitectureLayer.Services, DD.SysDev.Architecture):
// a service loop on its own thread, its launcher's callback, and the device starting it by id (the
// kernel's services manager stops it, see ArchitectureLayer.Services.cs).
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

namespace DD.SysDev.Architecture
{
    public partial interface IDeviceBrick
    {
        bool ExecuteAsynchronousDeviceService(string serviceId, IAsynchronousServiceLauncher launcher, object[] arguments);
    }

    public partial class DeviceBrick
    {
        /// <summary>Starts the device's asynchronous service of this id; the kernel's services manager can stop it.</summary>
        public bool ExecuteAsynchronousDeviceService(string serviceId, IAsynchronousServiceLauncher launcher, object[] arguments)
        {
            object service;
            AsynchronousServiceLoop loop = serviceId != null && asynchronousServices.TryGetValue(serviceId, out service) ? service as AsynchronousServiceLoop : null;
            if (loop == null || !loop.Start(launcher, arguments))
            {
                return false;
            }
            Kernel.ServicesManager.AddRunningService(serviceId, loop.Stop);
            return true;
        }
    }
}
