// Stand-in for the host frame's device library (DD.SysDev.Architecture): the cyclic services the
// device runs (started and stepped by the host).
using System.Collections.Generic;
using ArchitectureLayer.Services;

namespace DD.SysDev.Architecture
{
    public partial class DeviceBrick
    {
        private readonly Dictionary<string, CyclicService> cyclicServices = new Dictionary<string, CyclicService>();

        public void AddCyclicService(CyclicService service)
        {
            cyclicServices[service.Id] = service;
        }

        public bool CyclicServiceExists(string serviceId)
        {
            return serviceId != null && cyclicServices.ContainsKey(serviceId);
        }

        /// <summary>Runs one cycle of the service (starting it the first time); what the cycle returned.</summary>
        public bool StepCyclicService(string serviceId)
        {
            return cyclicServices[serviceId].Step();
        }
    }
}
