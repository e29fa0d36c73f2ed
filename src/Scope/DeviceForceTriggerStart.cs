/*
 * Provides a synchronous device service named DeviceForceTriggerStart that performs no device
 * action: BeforeExecute always allows execution, DoExecute always returns true followed by an
 * empty string, and EndExecute does nothing.
 */
using ArchitectureLayer.Services;
using ArchitectureLayer.Architecture.Attributes;

using DD.SysDev.Architecture;

using log4net;

using ATV71Dtm.Drive.DeviceServices.Common.Modbus;
using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;

using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Parameters;
using ParametersManager.Valorizations.Model;
using ParametersManager.Architecture;


namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.src.Scope
{
    internal class DeviceForceTriggerStart : SynchronousService
    {
		protected const string SERVICE_ID = "DeviceForceTriggerStart";

		public DeviceForceTriggerStart(IDeviceBrick serviceOwner)
            : base(SERVICE_ID, serviceOwner)
		{ }

		public override bool BeforeExecute() { return true; }

		protected override object[] DoExecute(params object[] arguments) { return new object[] { true, string.Empty}; }

		public override void EndExecute() { }
	}
}
