/*
 * Moves a device into operate mode once a Modbus connection is up. DoExecute stops the operate and
 * IO monitoring services if they exist, then unlocks and disconnects the synchronized-mode service
 * tools. It sets the connection status to ConnectingOperate, asks the device for its protection
 * state and relocks if that state is false. It then sets the status to Operate and clears the
 * device-state flags through ResetLocalStopMode. The protection helpers call synchronous device
 * services by name and fall back to a single true when a service is not registered, so a device
 * lacking them counts as protected and is never relocked.
 */
using System;
using ArchitectureLayer.Services;
using DD.SysDev.Architecture;
using ParametersManager.Architecture;
using DD.ProtMgr.Architecture;
using log4net;
using ParametersManager.Valorizations.Parameters;
using ParametersManager.Valorizations.Attributes;

using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools;


#region

using ParametersManager.Valorizations.Attributes.Enum;


#endregion

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.Connect
{
    /// <summary>
    /// Runs synchronously under the AfterConnectedMode id; the owner passed in must be an
    /// IDeviceBrick, because the constructor casts it.
    /// </summary>
    class ModbusAfterConnectedMode : SynchronousService
    {
        #region  Constants

        private const string _FunctionNameDoExecute = "DoExecute";
        private const string _ErrorMsgCanNotGetParametersWriter = "{0}-{1} : error : can not get parameters writer.";
        private const string _ErrorMsgParametersWriterEndNotDetected = "{0}-{1} : error : parameters writer end not detected after waiting \"{2}\" ms.";

        private const string _AFTER_MB_CONNECTED_ID = "AfterConnectedMode";

        // Time in milliseconds
        private const int _ParametersWriterEndWaitTime = 2000;
        /// <summary>
        /// The same path is built by concatenation in DoExecute; {0} is the kernel's domain id.
        /// </summary>
        private const string cExtraParameterBrickPath = "{0}#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";

        // State Management
        private const string _LocalStop_Path = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#LocalStop|ATB#value";
        private const string _ForcedLocal_Path = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#ForcedLocal|ATB#value";
        private const string _MemoInProgress_Path = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#MemoInProgress|ATB#value";
        private const string _HighPowerSupply_Path = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#HighPowerSupply|ATB#value";
        private const string _MotorRunning_Path = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#MotorRunning|ATB#value";
        private const string _CurrentInjection_Path = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#CurrentInjection|ATB#value";
        private const string _RunningForward_Path = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#RunningForward|ATB#value";
        private const string _InFault_Path = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#InFault|ATB#value";
        private const string _FaultResetAllowed_Path = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#FaultResetAllowed|ATB#value";
        private const string _DeviceControledByPS3_Path = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#DeviceControledByPS3|ATB#value";        
        private const string _LocalModeForced_Path = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#LocalModeForced|ATB#value";

        #endregion

        #region class fields

        private readonly IDeviceBrick currentDevice;
        /// <summary>
        /// Created once from the owner's kernel and device; SynchronizedModeServiceTools reads its
        /// tools on every access.
        /// </summary>
        private readonly SynchronizedModeServiceToolsAccessor synchronizedModeServiceToolsAccessor = null;
        /// <summary>
        /// Named logger exposed through SynchronizedModeDebugLogger; DoExecute and its helpers
        /// write nothing to it.
        /// </summary>
        private readonly ILog synchronizedModeDebugLogger = LogManager.GetLogger("Dtm.Drive.SynchronizedMode");

        #endregion

        /// <summary>
        /// constructor
        /// </summary>
        public ModbusAfterConnectedMode(IServiceOwner serviceOwner)
            : base(_AFTER_MB_CONNECTED_ID, serviceOwner)
        {
            currentDevice = (IDeviceBrick)serviceOwner;            
            // The accessor receives the owner's kernel and the owner itself; a failed cast
            // surfaces here at construction.
            synchronizedModeServiceToolsAccessor = new SynchronizedModeServiceToolsAccessor(((IDeviceBrick)serviceOwner).Kernel, ((IDeviceBrick)serviceOwner));
        }

        protected override object[] DoExecute(params object[] arguments)
        {
            //Module Management
            if (currentDevice.AsynchronousServiceExists("OperateMonitoringService"))
            {
                // Each monitoring service is stopped only when the device reports that it exists.
                kernel.ServicesManager.Stop("OperateMonitoringService");
            }
            if (currentDevice.AsynchronousServiceExists("IOMonitoringService"))
            {
                kernel.ServicesManager.Stop("IOMonitoringService");
            }

            // defensive programming
            if (SynchronizedModeServiceTools.DeviceIsLocked)
            {
                SynchronizedModeServiceTools.UnlockDevice();
            }

            if (SynchronizedModeServiceTools.IsConnected)
            {
                SynchronizedModeServiceTools.Disconnect();
            }

            // state communication ok
            string extraDataPMPath = kernel.DomainId + "#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";
            ParametersManagerBrick extraDataPM = kernel.ElementsProvider.GetElement<ParametersManagerBrick>(extraDataPMPath);

            string connectionStatusPath = "MDL#Environment|CFG#ApplicativeStates|PRM#ConnexionStatus|ATB#value";
            // Both status writes below go to this one attribute: ConnectingOperate now, Operate
            // after the protection step.
            IAttribute connectionStatusAttribute = (IAttribute)extraDataPM.GetElement(connectionStatusPath);

            connectionStatusAttribute.ChangeFrom(this, (uint)DTMModbusPortStateEnum.ConnectingOperate);

            // Element 0 of the service result is unboxed as bool. With no ProtectionAskState
            // service, the default { true } is used and the relock branch is skipped.
            bool protectionState = (bool)ProtectionState(currentDevice)[0];

            if (protectionState)
            {
                if (!SynchronizedModeServiceTools.HasGlobalCommunicationLoss)
                {
                }
            }
            else
            {
                // Relock runs only when the reported state is false; its result is ignored.
                ProtectionRelock(currentDevice);
            }

            // Operate is set whatever the protection step returned.
            connectionStatusAttribute.ChangeFrom(this, (uint)DTMModbusPortStateEnum.Operate);

            // Flags are cleared last, after the status has reached Operate.
            ResetLocalStopMode();
            return (new object[] { });
        }

        /// <summary>
        /// Looks up twelve attributes, the eleven DeviceStates paths plus the local-forcing command
        /// state, then sets every one to false, starting with the command state. All lookups finish
        /// before any write.
        /// </summary>
        protected void ResetLocalStopMode()
        {
            // Same parameter model as in DoExecute, fetched again through the formatted path
            // constant.
            ParametersManagerBrick extraDataPM = (ParametersManagerBrick)kernel.ElementsProvider.GetElement(
                    string.Format(cExtraParameterBrickPath, kernel.DomainId));

            IAttribute localStopAttribute = (IAttribute)extraDataPM.GetElement(_LocalStop_Path);
            IAttribute forcedLocalAttribute = (IAttribute)extraDataPM.GetElement(_ForcedLocal_Path);
            IAttribute memoInProgressAttribute = (IAttribute)extraDataPM.GetElement(_MemoInProgress_Path);
            IAttribute hvpsAttribute = (IAttribute)extraDataPM.GetElement(_HighPowerSupply_Path);
            IAttribute motorRunningAttribute = (IAttribute)extraDataPM.GetElement(_MotorRunning_Path);
            IAttribute currentInjectionAttribute = (IAttribute)extraDataPM.GetElement(_CurrentInjection_Path);
            IAttribute runningForwardAttribute = (IAttribute)extraDataPM.GetElement(_RunningForward_Path);
            IAttribute inFaultAttribute = (IAttribute)extraDataPM.GetElement(_InFault_Path);
            IAttribute faultResetAllowedAttribute = (IAttribute)extraDataPM.GetElement(_FaultResetAllowed_Path);
            IAttribute deviceControledByPS3Attribute = (IAttribute)extraDataPM.GetElement(_DeviceControledByPS3_Path);
            IAttribute localModeForcedAttribute = (IAttribute)extraDataPM.GetElement(_LocalModeForced_Path);
            
            // The local-forcing command state lives under CFG#ATVCommandState rather than
            // DeviceStates, so its path is written inline.
            IAttribute testModeAttribute = (IAttribute)extraDataPM.GetElement("MDL#Environment|CFG#ATVCommandState|PRM#State_LocalForcingActive|ATB#command.state");

            // Reset Management
            testModeAttribute.ChangeFrom(this, false);
            localStopAttribute.ChangeFrom(this, false);
            forcedLocalAttribute.ChangeFrom(this, false);
            memoInProgressAttribute.ChangeFrom(this, false);
            hvpsAttribute.ChangeFrom(this, false);
            motorRunningAttribute.ChangeFrom(this, false);
            currentInjectionAttribute.ChangeFrom(this, false);
            runningForwardAttribute.ChangeFrom(this, false);
            inFaultAttribute.ChangeFrom(this, false);
            faultResetAllowedAttribute.ChangeFrom(this, false);
            deviceControledByPS3Attribute.ChangeFrom(this, false);
            localModeForcedAttribute.ChangeFrom(this, false);
        }

        /// <summary>
        /// Returns { true } when no ProtectionAskState service is registered, otherwise whatever
        /// that service returns; DoExecute reads only element 0.
        /// </summary>
        private object[] ProtectionState(IDeviceBrick device)
        {
            object[] result = new object[] { true };
            if (device.SynchronousServiceExists("ProtectionAskState"))
            {
                result = device.ExecuteSynchronousDeviceService("ProtectionAskState", null);
            }
            return result;
        }

        /// <summary>
        /// Returns the relock result when ATV71ProtectionRelock exists, else a single true.
        /// </summary>
        private object[] ProtectionRelock(IDeviceBrick device)
        {
            object[] result = new object[] { true };
            if (device.SynchronousServiceExists("ATV71ProtectionRelock"))
            {
                result = device.ExecuteSynchronousDeviceService("ATV71ProtectionRelock", null);
            }
            return result;
        }

        private object[] DisplayAllTabs(IDeviceBrick device)
        {
            object[] result = new object[] { true };
            IDeviceBrick rootDevice = GetRootDevice(device as DeviceBrick);
            rootDevice.Kernel.ServicesManager.ExecuteInternalService("DeviceView.TabsPanel.EnableTab", "System", "MonitoringTabPage", false);
            rootDevice.Kernel.ServicesManager.ExecuteInternalService("DeviceView.TabsPanel.EnableTab", "System", "TopologyTabPage", true);
            rootDevice.Kernel.ServicesManager.ExecuteInternalService("DeviceView.TabsPanel.EnableTab", "System", "ParametersListTabPage", true);
            rootDevice.Kernel.ServicesManager.ExecuteInternalService("DeviceView.TabsPanel.EnableTab", "System", "FaultTabPage", true);
            rootDevice.Kernel.ServicesManager.ExecuteInternalService("DeviceView.TabsPanel.EnableTab", "System", "MonitoringTabPage", true);
            rootDevice.Kernel.ServicesManager.ExecuteInternalService("DeviceView.TabsPanel.ActivateTab", "System", "ParametersListTabPage");
            return result;
        }
        /// <summary>
        /// Casts the accessor's current tools to ServiceToolsModbus on each access, so nothing is
        /// cached in this class.
        /// </summary>
        private ServiceToolsModbus SynchronizedModeServiceTools
        {
            get { return (ServiceToolsModbus)synchronizedModeServiceToolsAccessor.SynchronizedModeServiceTools; }
        }

        protected ILog SynchronizedModeDebugLogger
        {
            get { return synchronizedModeDebugLogger; }
        }
        /*return the ROOT Device of given device*/
        protected IDeviceBrick GetRootDevice(DeviceBrick _deviceBrick)
        {
            IDeviceBrick currentDevice = _deviceBrick;
            // Walks up until a device has no parent or is its own parent. Example: for A whose
            // parent is B, and B whose parent is null, the result is B.
            while ((currentDevice.ParentDevice != null) && (currentDevice.ParentDevice != currentDevice))
            {
                currentDevice = currentDevice.ParentDevice;
            }
            return currentDevice;
        }               
    }
}
