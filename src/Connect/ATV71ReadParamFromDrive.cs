/*
 * Uploads the given parameters from the drive, but only while the environment's Synchronized
 * attribute reads "YES". DoExecute connects the service tools once and walks the arguments, each
 * of which may be a single IParameter or a List<IParameter>. Each non-null parameter is uploaded
 * through ReadParameter, and the finally block disconnects whenever the synchronized branch was
 * entered. The result is a one-element array whose flag stays false unless the device is
 * synchronized and connected.
 */
using System;
using ArchitectureLayer.Services;
using DD.SysDev.Architecture;
using DD.ProtMgr.Architecture;
using ParametersManager.Valorizations.Parameters;
using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools;
using System.Collections.Generic;
using ParametersManager.Valorizations.Attributes.Enum;
using ParametersManager.Valorizations.Attributes;
using ArchitectureLayer.Architecture.Attributes;

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.Connect
{
    [DefaultService(true)]
    public class ATV71ReadParamFromDrive : SynchronousService
    {
        #region constant
        private const string MB_ADDRESS = "mbAddress";
        private const string SERVICE_ID = "ReadSynchronizedParameter";
        private const string ACTION_ID = "ReadSynchronizedParameter";
        private const string SYNCHRONIZED_PARAM_PATH = "MDL#Environment|CFG#States|CFG#ApplicativeStates|PRM#Synchronized|ATB#value";
        private const string SYNCHRO_ON = "YES";

        #endregion
        #region private

        private readonly IDeviceBrick device;
        private readonly IProtocolsManagerPort protocolsManager;
        private ServiceToolsModbus m_Servicetools = null;
        private readonly SystemDeviceBrick systemDevice;
        private bool isConnected = false;

        #endregion

        public ATV71ReadParamFromDrive(IDeviceBrick serviceOwner)
            : base(SERVICE_ID, serviceOwner)
        {
            device = serviceOwner;
            systemDevice = device.ParentDevice as SystemDeviceBrick;
            protocolsManager = device.ProtocolsManager;
            m_Servicetools = new ServiceToolsModbusATV71("ReadSynchronizedParameter", device);
        }

        /// <summary>
        /// Reports true whenever a non-null parameter was handed to UploadParameter; the upload's
        /// own outcome is not checked, and only an exception, caught in DoExecute, turns the result
        /// false.
        /// </summary>
        private bool ReadParameter(IParameter parameToRead)
        {
            bool read = false;
            if (parameToRead != null)
            {
                m_Servicetools.UploadParameter(parameToRead, true);
                read = true;
            }
            return read;
        }

        protected override object[] DoExecute(params object[] arguments)
        {
            object[] returned = new object[] { false };
            // This lookup and cast run before the try, so a failure here reaches the caller
            // instead of yielding false.
            EnumAttribute<uint> synchronizedAttribute = (EnumAttribute<uint>)systemDevice.ExtraDataParametersManager.GetAttribute(SYNCHRONIZED_PARAM_PATH);
            if (synchronizedAttribute.AsString() == SYNCHRO_ON)
            {
            try
            {
                    int count = arguments.Length;                 
                    // Connect runs once for all arguments; if it fails, the loop skips every
                    // argument and the result stays false, yet Disconnect still runs.
                    bool success = m_Servicetools.Connect();
                for (int i = 0; i < arguments.Length; i++)
                {                    
                    if (success)
                    {                                   
                        if (arguments != null && arguments[i] != null)
                            {
                            
                            if (arguments[i] is List<IParameter>)
                            {
                                foreach (IParameter p in (List<IParameter>)arguments[i])
                                {
                                   // Each element overwrites the flag, so it reflects the last
                                   // element read: a list ending in null yields false, and an
                                   // empty list leaves the flag unchanged.
                                   returned[0] = ReadParameter(p);
                                }
                                
                            }
                            else if (arguments[i] is IParameter)
                            {
                                IParameter p = (IParameter)(arguments[i]);
                                returned[0] = ReadParameter(p);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception from connecting or uploading reports false.
                returned[0] = false;
            }
            finally
            {
                m_Servicetools.Disconnect();
            }
            }
            return returned;
        }
    }
}
