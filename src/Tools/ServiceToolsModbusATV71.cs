/*
 * Modbus service tools for this drive. Each parameter is uploaded as one data item, and the
 * uploaded text is parsed as a hexadecimal 16-bit value. Communication loss is read from the
 * protocols manager's timeout state, with optional info logging around the check. A static
 * constructor builds the drive parameter-model path and the ACC parameter path from node helpers
 * once per type.
 */
#region using declaration

using System;
using System.Globalization;
using ArchitectureLayer.Architecture;
using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;
using DD.SysDev.Architecture;
using ParametersManager.Valorizations.Parameters;
using ParametersManager.Valorizations;
using System.Linq.Expressions;

#endregion declaration

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools
{
    public class ServiceToolsModbusATV71 : ServiceToolsModbus
    {
        /// <summary>
        /// Function names inserted as the second argument of the log messages below.
        /// </summary>
        private const string _FunctionNameGetValueFromUploadData = @"GetValueFromUploadData";
        private const string _FunctionNameCheckCommunicationLoss = @"CheckCommunicationLoss";

        /// <summary>
        /// Format arguments are the class name, the function name, then either the data and target
        /// type or the check result.
        /// </summary>
        private const string _ErrorMsgCanNotConvertDataToType = @"{0}-{1} : can not convert data ""{2}"" to type ""{3}"".";
        private const string _InfoMsgCommunicationLossCheckStart = @"{0}-{1} : information : communication loss check started.";
        private const string _InfoMsgCommunicationLossCheckEnd = @"{0}-{1} : information : communication loss check ended : ""{2}"".";

        private const ushort _UploadDataSizeNull = 0;
        private const ushort _UploadDataSizeDefault = 1;

        private const string _DriveParametersParametersManagerId = @"{0}#DEV#Drive#DeviceModule.CD.ParameterModel";
        private const string _DriveParametersModelId = @"DeviceParameters";
        private const string _DriveParametersConfigurationId = @"RAM";

        private const string _ACCParameterId = @"ACC";

        private static readonly string _DriveParametersFullPath;
        private static readonly string _ACCParameterFullPath;

       /// <summary>
       /// The four constructors only forward the owner id, the device and the optional external
       /// context and connection tools to the base class.
       /// </summary>
       public ServiceToolsModbusATV71(string ownerId, DD.SysDev.Architecture.IDeviceBrick device)
            : base(ownerId, device)
        {
        }

        public ServiceToolsModbusATV71(string ownerId, DD.SysDev.Architecture.IDeviceBrick device, ATV71Dtm.Drive.DeviceServices.Common.Tools.ServiceTools.IExternalContext externalContext)
            : base(ownerId, device, externalContext)
        {
        }


        public ServiceToolsModbusATV71(string ownerId, DD.SysDev.Architecture.IDeviceBrick device, ConnectionToolsModbus connectionTools)
            : base(ownerId, device, connectionTools)
        {
        }

        public ServiceToolsModbusATV71(string ownerId, DD.SysDev.Architecture.IDeviceBrick device, ATV71Dtm.Drive.DeviceServices.Common.Tools.ServiceTools.IExternalContext externalContext, ConnectionToolsModbus connectionTools)
            : base(ownerId, device, externalContext, connectionTools)
        {
        }



            /// <summary>
            /// The size does not depend on the parameter's type: any non-null parameter asks for
            /// exactly one item, and null asks for zero.
            /// </summary>
            protected override ushort GetUploadDataSize(IParameter parameter)
            {
                    ushort result = _UploadDataSizeNull;
                     if (parameter != null)
                     {
                         return _UploadDataSizeDefault;

                     }
            return result;
            }



            /// <summary>
            /// Null data or a null parameter gives null without looking up an address; otherwise
            /// the parameter's Modbus address is resolved and the address overload does the
            /// parsing.
            /// </summary>
            protected override object GetValueFromUploadData(object uploadedData, IParameter parameter)
            {
                    object result = null;
                    if (uploadedData != null && parameter != null)
                  {
                    ushort modbusAddress = GetModbusAddress(parameter);

                    result = GetValueFromUploadData(uploadedData, modbusAddress);
                  }
                return result;
      }

            protected override object GetValueFromUploadData(object uploadedData, ushort modbusAddress)
            {
                object result = null;
                if (uploadedData != null)
                {
                    try
                    {
                        // Parses the text form of the data as hex in the invariant culture: "00FF"
                        // gives 255 and "1A2B" gives 6699. A "0x" prefix, non-hex characters, or a
                        // value above FFFF such as "10000" throws, and the catch below handles it.
                        result = ushort.Parse(uploadedData.ToString(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    }
                     catch (Exception )
                    {
                        // A failed conversion is logged; the caller sees null.
                        CommunicationDebugLogger.ErrorFormat(CultureInfo.InvariantCulture, _ErrorMsgCanNotConvertDataToType, this.GetType().FullName, _FunctionNameGetValueFromUploadData, uploadedData, typeof(ushort).FullName);
                    }
                }

                return result;
            }



        /// <summary>
        /// Returns true when communication is considered lost; the result is exactly
        /// ProtocolsManager.IsInTimeout(), so the false initial value is always overwritten.
        /// </summary>
        public override bool CheckCommunicationLoss()
                {
                    bool result = false;//Assume Com Stay by default
                    // Logging is guarded by IsInfoEnabled, so the messages are not formatted when
                    // info logging is off.
                    if (CommunicationDebugLogger.IsInfoEnabled)
                    {
                        CommunicationDebugLogger.InfoFormat(_InfoMsgCommunicationLossCheckStart, this.GetType().FullName, _FunctionNameCheckCommunicationLoss);
                    }
        
                            result = ProtocolsManager.IsInTimeout();
                    
        
                    if (CommunicationDebugLogger.IsInfoEnabled)
                    {
                        CommunicationDebugLogger.InfoFormat(_InfoMsgCommunicationLossCheckEnd, this.GetType().FullName, _FunctionNameCheckCommunicationLoss, result);
                    }
        
                    return result;
              }

           
            #region constructor
            /// <summary>
            /// Runs once before the type is first used. The ACC path is built by appending a PRM
            /// node to the drive parameters path, so the RAM configuration path must be assigned
            /// first.
            /// </summary>
            static ServiceToolsModbusATV71()
            {
                _DriveParametersFullPath = global::ParametersManager.Valorizations.ElementPath._CreatePathFromNodes(new string[] { _DriveParametersParametersManagerId, global::ParametersManager.Valorizations.ElementPath._CreateNode("MDL", _DriveParametersModelId), global::ParametersManager.Valorizations.ElementPath._CreateNode("CFG", _DriveParametersConfigurationId) });
                _ACCParameterFullPath = global::ParametersManager.Valorizations.ElementPath._CreatePathFromNodes(new string[] { _DriveParametersFullPath, global::ParametersManager.Valorizations.ElementPath._CreateNode("PRM", _ACCParameterId) });
            
               
            }
            #endregion
        }
}
