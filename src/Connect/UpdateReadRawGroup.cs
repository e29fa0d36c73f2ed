using System;
using System.Collections.Generic;
using System.Net.Sockets;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using DD.ProtMgr.Architecture;
using DD.SysDev.Architecture;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Parameters;

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.src.Connect
{
    /// <summary>
    /// This class constructs the read group and ask the ProtocolsManager to process the reading.
    /// </summary>
    internal class UpdateReadRawGroup : UpdateGroup
    {
        #region Constants

        /// <summary>
        /// System device address
        /// </summary>
        private const byte SYSTEM_DEVICE_ADD = 1;

        /// <summary>
        /// Port Id
        /// </summary>
        private const byte PORT_ID = 0;

        /// <summary>
        /// Maximum number of parameters in one group
        /// </summary>
        private const int MAX_PARAM_IN_GROUP = 24;

        /// <summary>
        /// Synchor action identifier
        /// </summary>
        private const string ACTION_ID = "ParametersSynchro";

        #endregion

        #region Attribute

        //Service tools
        private readonly ServiceTools serviceTools;


        /// <summary>
        /// Dictionary of parameters ID - raw values. Key is parameter ID. Value is raw value.
        /// </summary>
        public Dictionary<IParameter, ushort> RawParametersValuesDic
        {
            get { return rawParametersValuesDic; }
        }

        private readonly Dictionary<IParameter, ushort> rawParametersValuesDic = new Dictionary<IParameter, ushort>();

        protected object lockObject = new object();

        #endregion

        #region Constructor

        /// <summary>
        /// Basic constructor. No service tools.
        /// </summary>
        /// <param name="protocolsManager">The protocols manager.</param>
        /// <param name="changeOwner">The owner of change.</param>
        /// <param name="serviceTools"></param>
        public UpdateReadRawGroup(IProtocolsManagerPort protocolsManager, IDeviceBrick changeOwner, ServiceTools serviceTools) : base(MAX_PARAM_IN_GROUP, protocolsManager, changeOwner) {
            this.serviceTools = serviceTools;
        }

        #endregion

        #region Inherited function

        /// <summary>
        /// Adding a parameter already in the group counts as success and leaves its stored raw
        /// value untouched.
        /// </summary>
        public override bool AddOneParam(IParameter paramToAdd, ushort address)
        {
            var result = false;

            if (!dicoAddresses.ContainsKey(paramToAdd)) {

                result = AddOneParameterIfPossible(paramToAdd, address);

                if (result) {
                    // The entry exists so ReadParameters can update it; the 0 is overwritten on
                    // the first successful read.
                    rawParametersValuesDic.Add(paramToAdd, 0); // Init value not important.
                }
            }

            else
            {
                //already added
                result = true;
            }
            return result;
        }

        /// <summary>
        /// The raw value is dropped only when the base class actually removed the parameter,
        /// keeping both collections in step.
        /// </summary>
        public override bool RemoveOneParam(IParameter paramToRemove)
        {
            var result = RemoveOneParamIfPossible(paramToRemove);

            if (result)
            {
                rawParametersValuesDic.Remove(paramToRemove);
            }
            return result;
        }

        public override void ClearAllParams()
        {
            // Base entries and raw values are cleared together so the two never disagree.
            Clear();
            rawParametersValuesDic.Clear();
        }

        /// <summary>
        /// Execution of one step of synchronisation
        /// </summary>
        /// <returns></returns>
        public override RefreshResult PerformOnUpdateStep()
        {
            var returnValue = RefreshResult.Success;

            // With no addresses nothing is read and the step reports Success.
            if(addresses.Length != 0)
            {
                // Serializes reads so two steps never update the raw values at the same time.
                lock (lockObject)
                {
                    returnValue = ReadParameters();
                }
            }
            return returnValue;
        }

        public override bool Connect()
        {
            return true;
        }

        public override bool Disconnect()
        {
            return true;
        }

        #endregion

        #region Utilities
       
        /// <summary>
        /// Read parameters and affect the value to sych targets
        /// </summary>
        private RefreshResult ReadParameters()
        {
            // Set to 1 once this method has taken the lock itself, so the finally block releases
            // only a lock it acquired.
            var lockTaken = 0;
            // By default, return TimeOut.
            RefreshResult returnValue = RefreshResult.TimeOut;
            // While the protocol manager is in timeout no request is sent at all.
            if (protocolsManager.IsInTimeout())
            {
                // Cut all requests if in timeout. It should take one turn for PollManager to have a new (false) timeout state. Returning TimeOut will ensure the overall open state is closed.
                return returnValue;
            }

            // Without service tools nothing is read and the result stays TimeOut.
            if (serviceTools != null)
            {
                // Success unless a read below comes back null.
                returnValue = RefreshResult.Success;
                foreach (var param in parameters)
                {
                    ushort value = 0;

                    object functionRes = null;
                    try
                    {
                        // The device is locked around each read; a lock held by someone else is
                        // reused and left in place.
                        if (!serviceTools.DeviceIsLocked)
                        {
                            lockTaken = 1;
                            serviceTools.LockDevice(LockStates.LockSynchronous);
                        }
                        
                        functionRes = serviceTools.ReadFunction(param);

                        if (functionRes != null)
                        {
                            // The read result is unboxed straight to ushort, so any other boxed
                            // type throws here.
                            value = (ushort) functionRes;

                            // Only parameters registered through AddOneParam get a stored value.
                            if (rawParametersValuesDic.ContainsKey(param))
                                rawParametersValuesDic[param] = value;
                        }
                        else
                        {
                            // A null read marks the whole step as TimeOut, but the loop still
                            // tries the remaining parameters.
                            returnValue = RefreshResult.TimeOut;
                        }
                    }
                    finally
                    {
                        // lockTaken is cleared after each read, so a lock taken elsewhere before a
                        // later read is left in place.
                        if (serviceTools.DeviceIsLocked && lockTaken == 1)
                        {
                            // If the function Read Write is out we unlock the drive
                            serviceTools.UnlockDevice();
                        }
                        lockTaken = 0;
                    }
                }
            }
            return returnValue;
        }

        #endregion

    }
}
