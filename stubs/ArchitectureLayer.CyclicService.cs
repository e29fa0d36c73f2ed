// Stand-in for the host frame's cyclic services (ArchitectureLayer.Services): a service the host
// starts once, then steps on each of its cycles until it stops it (the states synchronization).
using ArchitectureLayer.Architecture;

namespace ArchitectureLayer.Services
{
    /// <summary>A service the host starts, steps cycle after cycle, and stops.</summary>
    public abstract partial class CyclicService
    {
        protected CyclicService(string serviceId, IArchitectureElement serviceOwner)
        {
            Id = serviceId;
        }

        public string Id { get; private set; }
        public bool IsStarted { get; private set; }

        public void Start()
        {
            if (!IsStarted)
            {
                IsStarted = true;
                OnStart();
            }
        }

        /// <summary>One cycle; the service is started first if it is not yet.</summary>
        public bool Step()
        {
            Start();
            return DoStep();
        }

        protected abstract void OnStart();

        protected abstract bool DoStep();

        protected abstract void OnStop();
    }
}
