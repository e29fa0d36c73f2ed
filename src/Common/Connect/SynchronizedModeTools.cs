using ArchitectureLayer.Architecture;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;

namespace ATV71Dtm.Drive.DeviceServices.Common.Connect
{
    /// <summary>What a service running in synchronized mode uses: the kernel's manager, and the context its tools are given.</summary>
    public class SynchronizedModeTools
    {
        public SynchronizedModeTools(IKernel kernel)
        {
            SynchronizedModeManager = SynchronizedModeManager._GetSynchronizedModeManager(kernel);
        }

        public SynchronizedModeManager SynchronizedModeManager { get; private set; }

        public ServiceTools.IExternalContext ServiceToolsExternalContext
        {
            get { return SynchronizedModeManager; }
        }
    }
}
