/*
 * Scope configuration service that captures the scope interface attributes passed on its first
 * execution and exposes them through ScopeInterfaceAttrs.
 */
namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.src.Scope
{
    using System.Collections.Generic;


    using DD.SysDev.Architecture;
    using DD.SysDev.Scope.ScopeInterface;

    using ArchitectureLayer.Services;

    using ATV71Dtm.Drive.DeviceServices.Common;
    using ATV71Dtm.Drive.DeviceServices.Common.Tools;
    using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;

    using ParametersManager.Valorizations.Attributes;
    using ParametersManager.Valorizations.Parameters;
    using ParametersManager.Architecture;
    using ParametersManager.Valorizations.Model;
    using static ATV71Dtm.Drive.DeviceServices.Common.Tools.ServiceTools;
    using ArchitectureLayer.Architecture;
    


    public class DeviceConfigureScopeData: SynchronousService
    {
        protected const string SERVICE_ID = "DeviceConfigureScope";

        protected const int NUMBER_OF_CHANNELS = 4;
        protected readonly DeviceBrick deviceBrick;
        private ScopeInterfaceAttributes scopeInterfaceAttrs;
        public ScopeInterfaceAttributes ScopeInterfaceAttrs
        {
            get
            { return scopeInterfaceAttrs; }
        }
        private Dictionary<double, int> samplingRateValues= new Dictionary<double, int>();

        private readonly Dictionary<int, IParameter> channelsParameters = new Dictionary<int, IParameter>();

        protected bool bInitialized;

        public DeviceConfigureScopeData(IDeviceBrick serviceOwner):
            base (SERVICE_ID, serviceOwner)
        {
            // deviceBrick stays null when the owner is a SystemDeviceBrick.
            if (!(serviceOwner is SystemDeviceBrick))
            {
                deviceBrick = (DeviceBrick)serviceOwner;
            }
        }

        public override bool BeforeExecute()
        {
            return true;
        }
        protected override object[] DoExecute(params object[] arguments)
        {
            // Only the first call reads arguments[0], and an empty array throws there. If that
            // argument is not a ScopeInterfaceAttributes, the property stays null and later calls
            // do not try again.
            if (!bInitialized)
            {
                scopeInterfaceAttrs = arguments[0] as ScopeInterfaceAttributes;
                bInitialized = true;
            }
            
            // Reports success on every call.
            return new object[] { true, string.Empty };
        }

        public override void EndExecute()
        {
        }
    }
}
