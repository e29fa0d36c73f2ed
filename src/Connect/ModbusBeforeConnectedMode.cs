/*
 * Runs as the synchronous service that comes before a device switches to connected mode. DoExecute
 * finds the current use-case and connection-status attributes in the project's parameter model and
 * writes status 2. Unless the use-case is empty or ends with the connect or create-online action,
 * it runs the device's protection-unlock service through _ProtectionUnlock. If the unlock passes,
 * it writes status 1 and connects the Modbus service tools from the synchronized-mode accessor
 * when they are not already connected. A refused unlock or a failed connect leaves status 0, and
 * the bool outcome is returned as the only element of an array.
 */
using System;
using ArchitectureLayer.Services;
using ATV71Dtm.Drive.DeviceServices.Common;
using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools;
using DD.ProtMgr.Architecture;
using DD.SysDev.Architecture;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Attributes;

using log4net;

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.Connect
{
    /// <summary>
    /// Enumeration for modal result.
    /// </summary>
    public enum ModalResult { mrCancel = 0, mrOk = 1, mrHelp = 2, mrNone = 3, mrError = 4 , mrCancelConfirm = 5}

    /// <summary>
    /// This class executes service before switching in connected mode.
    /// </summary>
    class ModbusBeforeConnectedMode : SynchronousService
    {
        // Current DD
        readonly IDeviceBrick currentDevice;
        // Service used to manage second ServiceTools on DD Master.
        readonly SynchronizedModeServiceToolsAccessor synchronizedModeServiceToolsAccessor;
        //_logger used to track Synchronized Mode
        readonly ILog synchronizedModeDebugLogger = LogManager.GetLogger(_DtmDriveSynchronizedModeDebugLoggerId);

        /// <summary>
        /// Service Constructor
        /// </summary>
        /// <param name="serviceOwner"></param>
        public ModbusBeforeConnectedMode(IServiceOwner serviceOwner)
            : base(_BeforeConnectedModeServiceId, serviceOwner)
        {
            // The owner must be an IDeviceBrick, since the cast throws InvalidCastException
            // otherwise; the same cast is repeated to build the accessor.
            currentDevice = (IDeviceBrick)serviceOwner;

            // Initializes SynchronizedModeServiceTools as if it was a service of this device.
            synchronizedModeServiceToolsAccessor = new SynchronizedModeServiceToolsAccessor(((IDeviceBrick)serviceOwner).Kernel, (IDeviceBrick)serviceOwner);
        }
        
        
        
        private const string _FunctionNameDoExecute = "DoExecute";
        private const string _ErrorMsgCanNotGetParametersWriter = "{0}-{1} : error : can not get parameters writer.";
        private const string _BeforeConnectedModeServiceId = "BeforeConnectedMode";
        private const string CREATE_ONLINE_ACTION = "CreateProjectOnlineAction";
        private const string CONNECT_ACTION = "ConnectToDevice";
        
        
        public const string _DtmDriveSynchronizedModeDebugLoggerId = "Dtm.Drive.SynchronizedMode";
        /// <summary>
        /// Only ThirdPartyFDT is used here, as the argument passed to the protection-unlock device
        /// service.
        /// </summary>
        protected enum CurrentAction
        {
            Upload = 1,
            Download = 2,
            Connect = 3,
            ThirdPartyFDT = 4,
            UnKnown = 5
        }


        /// <summary>
        /// This function performs the service after checking arguments.
        /// </summary>
        /// <param name="arguments">Arguments of the service.</param>
        /// <returns>Service result.</returns>
        protected override object[] DoExecute(params object[] arguments)
        {
            var result = true;
            bool globalCheckProtectionUnlock = true;


            // The parameter model is addressed by the kernel's domain id, so each domain resolves
            // its own ParametersManagerBrick.
            string ParamDefinitionModuleName = $"{kernel.DomainId}#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel";

            string connectionStatusPath = $"MDL#Environment|CFG#ApplicativeStates|PRM#ConnexionStatus|ATB#value";

            string currentUc = $"MDL#Environment|CFG#States|CFG#ApplicativeStates|ATB#CurrentUC";

            var currentProjectPmb = kernel.ElementsProvider.GetElement<ParametersManagerBrick>(ParamDefinitionModuleName);
        
            var currentUCAttb = (IAttribute)currentProjectPmb.GetElement(currentUc);


            var connectionStatusAttb = (IAttribute)currentProjectPmb.GetElement(connectionStatusPath);
            
            // Status 2 is written before any unlock decision; every path below then overwrites it
            // with 1 or 0.
            connectionStatusAttb.ChangeFrom(this, 2u);

            var stringUc = currentUCAttb.AsString();
            // A null or empty use-case skips the unlock, and so does one such as
            // "X.ConnectToDevice" or "X.CreateProjectOnlineAction"; globalCheckProtectionUnlock
            // then stays true and connection goes ahead.
            if (!string.IsNullOrEmpty(stringUc) && !stringUc.EndsWith(CONNECT_ACTION) && !stringUc.EndsWith(CREATE_ONLINE_ACTION))
            {
                //Protection unlock 
                object[] resultService = _ProtectionUnlock(this.currentDevice);

                // The unlock reply needs a bool first element, and the code reads a second element
                // too; the default reply from _ProtectionUnlock is {true, mrOk}.
                globalCheckProtectionUnlock = (bool)resultService[0];

                // A true bool in the second slot overrides a false first slot; the default reply
                // holds a ModalResult there, so it falls to the else branch.
                if (resultService[1] is bool && (bool)resultService[1])    //UnlockFunctionExists
                {
                    globalCheckProtectionUnlock = true;
                    result = true;
                }
                else
                {
                    // With the default {true, mrOk}, the first element is true, so result stays
                    // true; {false, false} gives result false and status 0 below.
                    if (globalCheckProtectionUnlock) // no UnlockFunctionExists not an error -..._old DD
                    {
                        result = true;
                    }
                    else
                    {
                        globalCheckProtectionUnlock = false;
                        result = false;
                    }
                }
            }

            if (globalCheckProtectionUnlock)
            {
              
                // Status 1 is written before connecting, and set to 0 if Connect then fails.
                connectionStatusAttb.ChangeFrom(this, 1u);


                // An already connected tool is left alone, so status stays 1 and result keeps its
                // unlock value.
                if (!this.SynchronizedModeServiceTools.IsConnected)
                {
                    bool connected = this.SynchronizedModeServiceTools.Connect();
                    // The combined result is false whenever the connect fails, even when the
                    // unlock passed.
                    result = result ? connected : false;
                    if (!connected)
                    {
                        connectionStatusAttb.ChangeFrom(this, 0u);
                    }
                }

            }else {

                // When the unlock is refused, no connect is attempted and status drops straight to
                // 0.
                connectionStatusAttb.ChangeFrom(this, 0u);
            }


            return new object[] { result };
        }

        /// <summary>
        /// Returns {true, mrOk} when the device has no ATV71ProtectionUnlock service, so devices
        /// without it are treated as unlocked; the "as" cast gives null if the service returns
        /// something other than object[].
        /// </summary>
        protected object[] _ProtectionUnlock(DD.SysDev.Architecture.IDeviceBrick device) { 
            object[] returnValue = new object[]{true,  ModalResult.mrOk}; 
            if (device.SynchronousServiceExists("ATV71ProtectionUnlock"))
            {
                returnValue =
                        device.ExecuteSynchronousDeviceService("ATV71ProtectionUnlock",
                                                               CurrentAction.ThirdPartyFDT) as object[];
            }
            return returnValue;
        }

        /// <summary>
        /// Same lookup as _ProtectionUnlock, but it passes a null argument and its default reply is
        /// only {true}.
        /// </summary>
        private object[] ProtectionUnlock(DD.SysDev.Architecture.IDeviceBrick device)
        {
            object[] returnValue = new object[] { true };
            if (device.SynchronousServiceExists("ATV71ProtectionUnlock"))
            {
                returnValue =
                        device.ExecuteSynchronousDeviceService("ATV71ProtectionUnlock", null) as object[];
            }
            return returnValue;
        }

        /// <summary>
        /// Queries ProtectionAskState; a device without that service yields {true, mrOk}.
        /// </summary>
        private object[] ProtectionState(DD.SysDev.Architecture.IDeviceBrick device)
        {
            object[] returnValue = { true , ModalResult.mrOk };
            if (device.SynchronousServiceExists("ProtectionAskState"))
            {
                returnValue =
                    device.ExecuteSynchronousDeviceService("ProtectionAskState", null) as object[];
            }
            return returnValue;
        }

        /// <summary>
        /// Works on the root device's kernel, so the tab changes apply to the top of the device
        /// tree; it disables the topology, parameter-list and fault tabs, then activates the
        /// monitoring tab, and returns true.
        /// </summary>
        private bool OnlyMonitoringTabDisplay(DD.SysDev.Architecture.IDeviceBrick device)
        {
            DD.SysDev.Architecture.IDeviceBrick rootDevice = GetRootDevice(device as DD.SysDev.Architecture.DeviceBrick);
            rootDevice.Kernel.ServicesManager.ExecuteInternalService("DeviceView.TabsPanel.EnableTab", "System", "TopologyTabPage", false);
            rootDevice.Kernel.ServicesManager.ExecuteInternalService("DeviceView.TabsPanel.EnableTab", "System", "ParametersListTabPage", false);
            rootDevice.Kernel.ServicesManager.ExecuteInternalService("DeviceView.TabsPanel.EnableTab", "System", "FaultTabPage", false);

            rootDevice.Kernel.ServicesManager.ExecuteInternalService("DeviceView.TabsPanel.ActivateTab", "System", "MonitoringTabPage");

            return true;
        }

        protected DD.SysDev.Architecture.IDeviceBrick GetRootDevice(DD.SysDev.Architecture.DeviceBrick _deviceBrick)
        {
            DD.SysDev.Architecture.IDeviceBrick device = _deviceBrick;
            // Climbs parent links until a device has no parent or is its own parent; that device
            // is returned as the root.
            while ((device.ParentDevice != null) && (device.ParentDevice != device))
            {
                device = device.ParentDevice;
            }
            return device;
        }

        /// <summary>
        /// Gets the service tool
        /// </summary>
        private ServiceToolsModbus SynchronizedModeServiceTools
        {
            // Every access asks the accessor again; nothing is cached in this class.
            get { return (ServiceToolsModbus)synchronizedModeServiceToolsAccessor.SynchronizedModeServiceTools; }
        }

        /// <summary>
        /// Gets the debug _logger dedicated to Synchronized Mode debug.
        /// </summary>
        protected ILog SynchronizedModeDebugLogger
        {
            get { return synchronizedModeDebugLogger; }
        }

    }
}
