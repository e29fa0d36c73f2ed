/*
 * A synchronous service whose pre-check always allows execution, whose run returns success with an
 * empty string, and whose end step does nothing; no device is touched.
 */
using ArchitectureLayer.Architecture;
using ArchitectureLayer.Architecture.Attributes;
using ArchitectureLayer.Services;
using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Properties;
using DD.FM.Architecture;
using DD.SysDev.Architecture;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Attributes;
using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;
using ParametersManager.Valorizations.Parameters;

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.src.Scope
{
    class DeviceForceTriggerStop : SynchronousService
    {
        #region Constantes
        protected const string SERVICE_ID = "DeviceForceTriggerStop";
        #endregion

        public DeviceForceTriggerStop(DD.SysDev.Architecture.IDeviceBrick serviceOwner) :
            base(SERVICE_ID, serviceOwner)
        {
        }
        /// <summary>
        /// Returning true means execution is never blocked at this step.
        /// </summary>
        public override bool BeforeExecute()
        {
            return true;
        }
        protected override object[] DoExecute(params object[] arguments)
        {
            // Two-element result: true in the first slot and an empty string in the second,
            // regardless of the arguments.
            return new object[] { true, string.Empty };

        }

        public override void EndExecute()
        {
        }
    }
}
