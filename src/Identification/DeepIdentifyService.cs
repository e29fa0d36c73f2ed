/*
 * Registers a synchronous device service, with the default-service attribute set to true, whose
 * execution does no work and reports success.
 */
using ArchitectureLayer.Architecture;
using ArchitectureLayer.Architecture.Attributes;
using ArchitectureLayer.Services;
using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties;
using DD.FM.Architecture;
using DD.SysDev.Architecture;
using ParametersManager.Architecture;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;
using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;


namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.Identification
{
    [ArchitectureLayer.Architecture.Attributes.DefaultServiceAttribute(true)]
    public class DeepIdentifyService : SynchronousService
    {
        private const string SERVICE_ID = "UpdateTopologyFromPhysical";

        public DeepIdentifyService(DD.SysDev.Architecture.IDeviceBrick serviceOwner)
            : base(SERVICE_ID, serviceOwner)
        {

        }

        /// <summary>
        /// Arguments are ignored, and the result array always holds a single true, so callers never
        /// see a failure from this service.
        /// </summary>
        protected override object[] DoExecute(params object[] arguments)
        {
            return new object[] { true };
        }   
    }
}
