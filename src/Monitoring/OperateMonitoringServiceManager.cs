/*
 * Starts the asynchronous device service OperateMonitoringService on the owning device each time
 * this synchronous service runs, then returns at once. It passes itself as the launcher object,
 * but its launcher callback is empty, so any result it is handed is dropped.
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

using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools;

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.src.Monitoring
{
    class OperateMonitoringServiceManager : SynchronousService, IAsynchronousServiceLauncher
    {
        #region variable
        private const string SERVICE_ID = "OperateMonitoringServiceManager";
        private const string Operate_MonitoringService_ID = "OperateMonitoringService";
        private readonly DD.SysDev.Architecture.IDeviceBrick device;
        #endregion

        public OperateMonitoringServiceManager(DD.SysDev.Architecture.IDeviceBrick serviceOwner)
            : base(SERVICE_ID, serviceOwner)
        {
            device = serviceOwner;
        }


        protected override object[] DoExecute(params object[] arguments)
        {
            object[] result;
            result = new object[] { true };
            // The call is not awaited and null is passed as the argument list; true is returned
            // whether or not monitoring later succeeds.
            device.ExecuteAsynchronousDeviceService(Operate_MonitoringService_ID, this, null);
            return result;
        }

        #region IAsynchronousServiceLauncher implementation
        /// <summary>
        /// Completion results are discarded here, so a failed monitoring run is never reported to
        /// this service's caller.
        /// </summary>
        void IAsynchronousServiceLauncher.NotifyAsynchronousServiceExecutionFinished(string serviceId, ArchitectureLayer.Services.IServiceOwner owner, object[] result)
        {
        }
        #endregion




    }
}
