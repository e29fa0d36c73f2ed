using System.Runtime.CompilerServices;
using ArchitectureLayer.Architecture;

namespace ATV71Dtm.Drive.DeviceServices.Common.Tools
{
    /// <summary>
    /// Gives the services of a kernel one shared tools object: the first accessor of the kernel
    /// creates it, the others get the same one.
    /// </summary>
    public abstract class GlobalServiceToolsAccessor
    {
        private static readonly ConditionalWeakTable<IKernel, ServiceTools> globalServiceTools = new ConditionalWeakTable<IKernel, ServiceTools>();
        private readonly IKernel kernel;

        protected GlobalServiceToolsAccessor(IKernel kernel)
        {
            this.kernel = kernel;
        }

        public ServiceTools GlobalServiceTools
        {
            get { return globalServiceTools.GetValue(kernel, k => CreateServiceTools()); }
        }

        /// <summary>Creates the kernel's tools object, once per kernel.</summary>
        protected abstract ServiceTools CreateServiceTools();
    }
}
