/*
 * Implements the Modbus form of ServiceTools. It reads and writes drive values through
 * ProtocolsManager.ExecuteCommunicationService, using service ids for parameter, function, family
 * and UMAS file exchanges. Function-addressed transfers have two stages. SortFunctionsWithAddress
 * groups FunctionAddress objects by function and orders them by index.
 * TransferSortedFunctionsWithAddress then cuts each group into runs of at most 26 indexes and
 * passes each run to an upload or download launcher, which calls back into
 * ReadFunctionsWithAddress or WriteFunctionsWithAddress. Family and block uploads unpack the
 * values they read into the "Value" attributes of the parameters manager model. Connection, lock
 * id, lock state and hosted configuration come from a lazily obtained ConnectionToolsModbus keyed
 * by OwnerId, and each exchange runs under lockObject.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Threading;

using log4net;

using DD.ProtMgr.Architecture;
using DD.SysDev.Architecture;

using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;
using ATV71Dtm.Services.Common.Common.DtmStorage;
using static ATV71Dtm.Services.Common.Common.DataStorageTools;

using ParametersManager.Architecture;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Parameters;
using ParametersManager.Descriptors.DataTypes;

using ParametersManager.Valorizations.Attributes;
using Ps2ParametersManager;

using ConfigurationId = ATV71Dtm.Drive.DeviceServices.Common.Tools.ConfigurationTools.ConfigurationId;

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools
{
    public abstract class ServiceToolsModbus : ServiceTools
    {
        #region constants

        #region function and parameter names
        /// <summary>
        /// These names appear only inside log and error message text, as the {1} argument, so that
        /// a message can be traced back to the method that built it.
        /// </summary>
        private const string _FunctionNameUploadParameterValueFromAddressAsObject = "UploadParameterValueFromAddressAsObject";
        private const string _FunctionNameUploadParameterValueAsObject = "UploadParameterValueAsObject";
        private const string _FunctionNameUploadParameterValueFromAddressAsString = "UploadParameterValueFromAddressAsString";
        private const string _FunctionNameUploadParameterValueAsString = "UploadParameterValueAsString";
        private const string _FunctionNameDownloadParameterValue = "DownloadParameterValue";

        private const string _FunctionNameWriteFunctionWithAddress = "WriteFunctionWithAddress";
        private const string _FunctionNameWriteFunctionsWithAddress = "WriteFunctionsWithAddress";
        private const string _FunctionNameReadFunctionWithAddress = "ReadFunctionWithAddress";
        private const string _FunctionNameReadFunctionsWithAddress = "ReadFunctionsWithAddress";
        private const string _FunctionNameTransferFunctionsRange = "TransferFunctionsRange";
        private const string _FunctionNameTransferSortedFunctionsWithAddress = "TransferSortedFunctionsWithAddress";

        private const string _FunctionNameSwitchRemoteConfiguration = "SwitchRemoteConfiguration";
        private const string _FunctionNameSwitchConfiguration = "SwitchConfiguration";
        private const string _FunctionNameLockDevice = "LockDevice";
        private const string _FunctionNameConnectionTools = "ConnectionTools";
        private const string _FunctionNameReadFunction = "ReadFunction";
        private const string _FunctionNameWriteFunction = "WriteFunction";
        private const string _FunctionNameSortFunctionsWithAddress = "SortFunctionsWithAddress";
        private const string _FunctionNameHostedConfiguration = "HostedConfiguration";
        private const string _FunctionNameUploadOneBlockOfParameters = "UploadOneBlockOfParameters";
        private const string _FunctionNameReadMultipleParameters = "ReadMultipleParameters";
        private const string _FunctionNameDownloadUmasFile = "DownloadUmasFile";

        /// <summary>
        /// Argument names that are inserted into "can not be null" and "can not retrieve value"
        /// messages to say which input was rejected.
        /// </summary>
        private const string _ParameterNameParameter = "parameter";
        private const string _ParameterNameValueDataType = "valueDataType";
        private const string _ParameterNameValueString = "valueString";
        private const string _ParameterNameAddressDataFirstArgument = "addressDatas first argument";
        private const string _ParameterNameAddressDataSecondArgument = "addressDatas second argument";
        private const string _ParameterNameAddressDataThirdArgument = "addressDatas third argument";
        private const string _ParameterNameStartAddress = "startAddress";
        private const string _ParameterNameAddress = "address";

        #endregion
        #region constants
        /// <summary>
        /// Service ids passed as the first argument of ExecuteCommunicationService. The remaining
        /// arguments and the shape of the returned object array depend on which id is used.
        /// </summary>
        protected const string _ReadParameterServiceId = "READ_PARAMETER";
        protected const string _WriteParameterServiceId = "WRITE_PARAMETER";

        protected const string _ReadFunctionServiceId = "READ_FUNCTION";
        protected const string _WriteFunctionServiceId = "WRITE_FUNCTION";
        protected const string _ReadFamilyServiceId = "READ_FAMILY";

        /// <summary>
        /// Holds the same text as _ReadFunctionServiceId, so both constants name the same service.
        /// </summary>
        protected const string _ReadFunctionsServiceId = "READ_FUNCTION";
        /// <summary>
        /// Word count used when a single function is read or written. ReadFunctionWithAddress and
        /// WriteFunctionWithAddress pass this 1 as the count.
        /// </summary>
        protected const ushort _WriteFunctionWithAddressDataSendSize = 1;
        protected const byte _WriteFunctionServiceParametersCount = 1;
        /// <summary>
        /// Slots in the object array returned for READ_FUNCTION and WRITE_FUNCTION. Slot 0 holds
        /// the boolean outcome. For reads and family reads, slot 3 holds the ushort[] of values.
        /// </summary>
        protected const byte _WriteFunctionServiceReturnResultIndex = 0;

        protected const ushort _ReadFunctionWithAddressDataSendSize = 1;
        protected const byte _ReadFunctionServiceReturnResultIndex = 0;
        protected const byte _ReadFunctionServiceReturnValuesIndex = 3;
        protected const byte _ReadFunctionServiceReturnValueIndex = 0;
        /// <summary>
        /// UploadParameterValueFromAddressAsObject and the string overload both require exactly two
        /// arguments: a boxed ushort address at index 0 and a boxed ushort size at index 1.
        /// </summary>
        private const int _UploadParameterValueFromAddressAsObjectArgumentsCount = 2;
        private const int _UploadParameterValueFromAddressAsObjectAddressArgumentIndex = 0;
        private const int _UploadParameterValueFromAddressAsObjectSizeArgumentIndex = 1;
        private const int _WriteFunctionWithAddressArgumentsCount = 3;
        private const int _WriteFunctionWithAddressFunctionArgumentIndex = 0;
        private const int _WriteFunctionWithAddressFunctionIndexArgumentIndex = 1;
        private const int _WriteFunctionWithAddressDataSizeArgumentIndex = 2;
        protected const int _ReadFunctionWithAddressArgumentsCount = 1;
        protected const int _ReadFunctionWithAddressFunctionAddressArgumentIndex = 0;
        protected const int _ReadFunctionWithAddressFunctionIndexArgumentIndex = 1;
        protected const int _ReadFunctionWithAddressDataSizeArgumentIndex = 2;
        /// <summary>
        /// In READ_PARAMETER responses, slot 0 is compared with ConnectionId by the string uploads,
        /// and slot 1 holds the value text.
        /// </summary>
        protected const int _ReadParameterServiceReturnResultIndex = 0;
        protected const int _ReadParameterServiceReturnDataIndex = 1;
        /// <summary>
        /// Attribute names looked up on groups and parameters. "Rank" is parsed as the ushort
        /// family rank. "editing" decides whether an uploaded value may overwrite the parameter.
        /// "Value" receives uploaded values. "mbAddress" orders parameters and splits them into
        /// blocks.
        /// </summary>
        private const string ATTRIBUTE_RANK = "Rank";
        private const string ATTRIBUTE_EDITING = "editing";
        private const string ATTRIBUTE_VALUE = "Value";
        private const string ATTRIBUTE_MODBUS_ADDRESS = "mbAddress";

        // uses for the custom functions which uses the UMAS protocol
        protected const string _UmasUploadServiceId = "UmasUpload";
        /// <summary>
        /// The two identity bytes are passed unchanged as the fourth and fifth arguments of the
        /// UmasUpload call. The result flag is read from slot 0 and the file content from slot 1.
        /// </summary>
        protected const byte _UmasUploadServiceIdentity1 = 0x53;
        protected const byte _UmasUploadServiceIdentity2 = 0x54;
        protected const int _UmasUploadReturnResultIndex = 0;
        protected const int _UmasUploadReturnDataIndex = 1;

        // uses for the custom functions which uses the UMAS protocol
        protected const string _UmasDownloadServiceId = "UmasDownload";
        /// <summary>
        /// Same identity arguments for UmasDownload. Only slot 0, the boolean result, is read from
        /// its response.
        /// </summary>
        protected const byte _UmasDownloadServiceIdentity1 = 0x53;
        protected const byte _UmasDownloadServiceIdentity2 = 0x54;
        protected const int _UmasDownloadReturnResultIndex = 0;
        #endregion

        #region debug format
        /// <summary>
        /// Format strings for log4net DebugFormat. The placeholders must keep the order in which
        /// each caller passes its arguments, so adding an argument to a service call means updating
        /// the matching format too.
        /// </summary>
        public const string _ProtocolManagerConnectArgumentsDebugFormat =
            "Call to ProtocolsManager.Connect with arguments :\r\n" +
            "    modbus address = \"{0}\"\r\n" +
            "    time out       = \"{1}\"";
        public const string _ProtocolManagerConnectReturnDebugFormat =
            "Return from ProtocolsManager.Connect with data = \"{0}\"";

        public const string _ProtocolManagerDisconnectArgumentsDebugFormat =
            "Call to ProtocolsManager.Disconnect with arguments :\r\n" +
            "    connection id = \"{0}\"\r\n" +
            "    time out      = \"{1}\"";
        public const string _ProtocolManagerDisconnectReturnDebugFormat =
            "Return from ProtocolsManager.Disconnect with data = \"{0}\"";

        public const string _ExecuteLockDeviceServiceArgumentsDebugFormat =
            "Call to ExecuteCommunicationService with arguments :\r\n" +
            "    service id            = \"{0}\"\r\n" +
            "    connection id         = \"{1}\"\r\n" +
            "    lock id               = \"{2}\"\r\n" +
            "    configuration id      = \"{3}\"\r\n" +
            "    write command         = \"{4}\"\r\n" +
            "    write reference       = \"{5}\"\r\n" +
            "    write parameters      = \"{6}\"\r\n" +
            "    read/write parameters = \"{7}\"\r\n" +
            "    ask lock              = \"{8}\"\r\n" +
            "    disable consistency   = \"{9}\"\r\n" +
            "    time out              = \"{10}\"";

        /// <summary>
        /// Same text as the lock format, which keeps a lock call and an unlock call printed in the
        /// same layout.
        /// </summary>
        public const string _ExecuteUnlockDeviceServiceArgumentsDebugFormat =
            "Call to ExecuteCommunicationService with arguments :\r\n" +
            "    service id            = \"{0}\"\r\n" +
            "    connection id         = \"{1}\"\r\n" +
            "    lock id               = \"{2}\"\r\n" +
            "    configuration id      = \"{3}\"\r\n" +
            "    write command         = \"{4}\"\r\n" +
            "    write reference       = \"{5}\"\r\n" +
            "    write parameters      = \"{6}\"\r\n" +
            "    read/write parameters = \"{7}\"\r\n" +
            "    ask lock              = \"{8}\"\r\n" +
            "    disable consistency   = \"{9}\"\r\n" +
            "    time out              = \"{10}\"";

        /// <summary>
        /// Filled by ReadFunctionsWithAddress in the order service id, connection id, lock id,
        /// start function, start index, word count, time out.
        /// </summary>
        public const string _ExecuteReadFunctionServiceArgumentsDebugFormat =
            "Call to ExecuteCommunicationService with arguments :\r\n" +
            "    service id     = \"{0}\"\r\n" +
            "    connection id  = \"{1}\"\r\n" +
            "    lock id        = \"{2}\"\r\n" +
            "    function       = \"{3}\"\r\n" +
            "    function index = \"{4}\"\r\n" +
            "    data size      = \"{5}\"\r\n" +
            "    time out       = \"{6}\"";

        /// <summary>
        /// Filled by WriteFunctionsWithAddress. Placeholder {6} receives the value array already
        /// turned into "[a][b]..." text by ConvertArrayToStringForDebug.
        /// </summary>
        public const string _ExecuteWriteFunctionServiceArgumentsDebugFormat =
            "Call to ExecuteCommunicationService with arguments :\r\n" +
            "    service id     = \"{0}\"\r\n" +
            "    connection id  = \"{1}\"\r\n" +
            "    lock id        = \"{2}\"\r\n" +
            "    function       = \"{3}\"\r\n" +
            "    function index = \"{4}\"\r\n" +
            "    data size      = \"{5}\"\r\n" +
            "    data send      = \"{6}\"\r\n" +
            "    time out       = \"{7}\"";

        public const string _ExecuteReadParameterServiceArgumentsDebugFormat =
            "Call to ExecuteCommunicationService with arguments :\r\n" +
            "    service id     = \"{0}\"\r\n" +
            "    connection id  = \"{1}\"\r\n" +
            "    modbus address = \"{2}\"\r\n" +
            "    data size      = \"{3}\"\r\n" +
            "    time out       = \"{4}\"";

        /// <summary>
        /// Filled by the family reads. "family rank" is {3}, and "start address" is the parameter
        /// position inside the family.
        /// </summary>
        public const string _ExecuteReadFamilyServiceArgumentsDebugFormat =
            "Call to ExecuteCommunicationService with arguments :\r\n" +
            "    service id     = \"{0}\"\r\n" +
            "    connection id  = \"{1}\"\r\n" +
            "    lock id        = \"{2}\"\r\n" +
            "    family rank    = \"{3}\"\r\n" +
            "    start address  = \"{4}\"\r\n" +
            "    data size      = \"{5}\"\r\n" +
            "    time out       = \"{6}\"";

        public const string _ExecuteWriteParameterServiceArgumentsDebugFormat =
            "Call to ExecuteCommunicationService with arguments :\r\n" +
            "    service id     = \"{0}\"\r\n" +
            "    connection id  = \"{1}\"\r\n" +
            "    modbus address = \"{2}\"\r\n" +
            "    data value     = \"{3}\"\r\n" +
            "    time out       = \"{4}\"";

        /// <summary>
        /// Placeholder {10} never appears, so the content byte array, passed at position 10, is not
        /// printed, and the time out is still taken from {11}. Callers must keep passing all twelve
        /// arguments in call order.
        /// </summary>
        public const string _ExecuteUmasDownloadServiceArgumentsDebugFormat =
            "Call to ExecuteCommunicationService with arguments :\r\n" +
            "    service id     = \"{0}\"\r\n" +
            "    connection id  = \"{1}\"\r\n" +
            "    lock id        = \"{2}\"\r\n" +
            "    identity 1     = \"{3}\"\r\n" +
            "    identity 2     = \"{4}\"\r\n" +
            "    type           = \"{5}\"\r\n" +
            "    sub type       = \"{6}\"\r\n" +
            "    version        = \"{7}\"\r\n" +
            "    sub version    = \"{8}\"\r\n" +
            "    packet size    = \"{9}\"\r\n" +
            "    content not displayed\r\n" +
            "    time out       = \"{11}\"";

        public const string _ExecuteUmasUploadServiceArgumentsDebugFormat =
            "Call to ExecuteCommunicationService with arguments :\r\n" +
            "    service id     = \"{0}\"\r\n" +
            "    connection id  = \"{1}\"\r\n" +
            "    lock id        = \"{2}\"\r\n" +
            "    identity 1     = \"{3}\"\r\n" +
            "    identity 2     = \"{4}\"\r\n" +
            "    type           = \"{5}\"\r\n" +
            "    sub type       = \"{6}\"\r\n" +
            "    version        = \"{7}\"\r\n" +
            "    sub version    = \"{8}\"\r\n" +
            "    packet size    = \"{9}\"\r\n" +
            "    time out       = \"{10}\"";

        /// <summary>
        /// Callers pass the service id and either slot 0 of the response or null, so only the first
        /// element of a reply is ever logged.
        /// </summary>
        public const string _ExecuteCommunicationServiceResultDebugFormat =
            "Return from ExecuteCommunicationService \"{0}\" with data = \"{1}\"";

        /// <summary>
        /// Messages from ReadParametersFromFamily. The block message receives the begin list index,
        /// the end list index and their inclusive count.
        /// </summary>
        private const string _NoParameterToUpload = "There is no parameter to upload";
        private const string _OneParameterToUpload = "There is one parameter to upload : {0}";
        private const string _UploadAnOptimizedBlockParameter = "Uploading an optimized block from adress {0} to {1}, totaling {2} parameters";
        #endregion
        #endregion

        #region error messages format
        /// <summary>
        /// Every error format starts with {0} as the full type name and {1} as the method name. The
        /// later placeholders are specific to each message.
        /// </summary>
        private const string _ErrorMsgParameterCanNotBeNull = "{0}-{1} : error : parameter \"{2}\" can not be null.";
        /// <summary>
        /// Here {3} is the function index and {4} the function, so callers pass the index before
        /// the function. _ErrorMsgCanNotReadFunctions uses the opposite order.
        /// </summary>
        private const string _ErrorMsgCanNotWriteFunctions = "{0}-{1} : error : can not write \"{2}\" functions from function \"{4}\" with index \"{3}\".";
        private const string _ErrorMsgCanNotReadFunctionForParameter = "{0}-{1} : error : can not read function for parameter \"{2}\".";
        private const string _ErrorMsgCanNotWriteFunctionForParameter = "{0}-{1} : error : can not write function for parameter \"{2}\".";
        private const string _ErrorMsgNonConsecutiveFunctionsTransferNotAllowed = "{0}-{1} : error : non consecutive functions transfer is not allowed.";
        private const string _ErrorMsgCanNotReadFunctions = "{0}-{1} : error : can not read \"{2}\" functions from function \"{3}\" with index \"{4}\".";
        private const string _ErrorMsgNoValueToDowloadForFunction = "{0}-{1} : error : no value to download for function \"{2}\" with index \"{3}\".";
        private const string _ErrorMsgBadFunctionArgumentsCount = "{0}-{1} : error : bad function arguments count, found \"{2}\", expect \"{3}\".";
        private const string _ErrorMsgCanNotRetrieveValueOfTypeFrom = "{0}-{1} : error : can not retrieve value of type \"{2}\" from parameter \"{3}\".";
        private const string _ErrorMsgCanNotRetrieveParameterWithAddressFromDrive = "{0}-{1} : error : can not retrieve parameter with address \"{2}\" from drive.";
        private const string _ErrorMsgCanNotRetrieveParameterFromDrive = "{0}-{1} : error : can not retrieve parameter \"{2}\" from drive.";
        private const string _ErrorMsgCanNotRetrieveValueOfTypeFromArgument = "{0}-{1} : error : can not retrieve value of type \"{2}\" from argument \"{3}\".";
        private const string _ErrorMsgNoConnectionToolsAssigned = "{0}-{1} : error : no connection tools has been assigned.";
        private const string _ErrorMsgBadObjectTypeFound = "{0}-{1} : error : object of type \"{2}\", type \"{3}\" was expected.";
        private const string _ErrorMsgBadUploadedValuesCount = "{0}-{1} : error : \"{2}\" values have been uploaded, \"{3}\" was expected.";
        private const string _ErrorMsgValuesCountDifferFromFunctionsCount = "{0}-{1} : error : values count \"{2}\" differ from functions count \"{3}\".";
        private const string _WarningMsgBadObjectTypeFound = "{0}-{1} : warning : object of type \"{2}\", type \"{3}\" was expected.";
        /// <summary>
        /// Lock messages take the owner id as {2} and the requested LockStates as {3}.
        /// </summary>
        private const string _InformationMsgTryToLock = "{0}-{1} : information : \"{2}\" try to lock drive with \"{3}\".";
        private const string _InformationMsgSuccededToLock = "{0}-{1} : information : \"{2}\" has succeeded to lock drive with \"{3}\".";
        private const string _WarningMsgFailedToLock = "{0}-{1} : warning : \"{2}\" has failed to lock drive with \"{3}\".";
        private const string _ErrorMsgSwitchConfigurationNoConnection = "{0}-{1} : error : \"{2}\" has not locked the drive, can not switch configuration.";
        private const string _InfoMsgSwitchConfigurationDriveSwitched = "{0}-{1} : information : drive has been switched to configuration \"{2}\" for \"{3}\".";
        private const string _ErrorMsgSwitchConfigurationDriveNotSwitched = "{0}-{1} : error : can not switch drive to configuration \"{2}\" for \"{3}\".";
        private const string _InformationMsgHostedConfigurationChanged = "{0}-{1} : information : hosted configuration changed to \"{2}\" for \"{3}\".";
        /// <summary>
        /// The start message puts the owner at {2}, the old configuration at {3} and the new one at
        /// {4}. The end message uses {2} for the owner and {3} for the new configuration.
        /// </summary>
        private const string _InformationMsgSwitchConfigurationStart = "{0}-{1} : information : switch from configuration \"{3}\" to \"{4}\" for \"{2}\" : start.";
        private const string _InformationMsgSwitchConfigurationEnd = "{0}-{1} : information : switch to configuration \"{3}\" for \"{2}\" : End.";
        private const string _InformationMsgSwitchConfigurationDone = "{0}-{1} : information : change hosted configuration to \"{2}\" for \"{3}\" : done.";
        private const string _InformationMsgSwitchConfigurationFailed = "{0}-{1} : information : change hosted configuration to \"{2}\" for \"{3}\" : failed.";
        private const string _InformationMsgLaunchSortedFunctionsTransfer = "{0}-{1} : information : launch sorted functions transfer \"{2}\".";
        private const string _InformationMsgSortedFunctionsTransferEnded = "{0}-{1} : information : sorted functions transfer ended with result \"{2}\".";

        #endregion

        #region custom classes

        /// <summary>
        /// Class which encapsulate a function address.
        /// </summary>
        public class FunctionAddress
        {
            #region constants
            /// <summary>
            /// Zero is both the default function and the default index. A FunctionAddress built
            /// from a null parameter, or with the parameterless constructor, keeps these values.
            /// </summary>
            public const ushort _NullFunction = 0;
            public const ushort _NullFunctionIndex = 0;

            /// <summary>
            /// The base ToString of a class that does not override it returns the full type name,
            /// so each address prints as that name followed by its function and index.
            /// </summary>
            private const string _ToStringFormat = "{0} : function = \"{1}\", function index = \"{2}\"";
            #endregion

            #region data

            /// <summary>
            /// FunctionAddress does not override Equals or GetHashCode, so dictionaries keyed by it
            /// compare instances by reference. Two objects with the same function and index are
            /// different keys, and only the original instance finds a stored value.
            /// </summary>
            private ushort function;
            private ushort functionIndex;
            #endregion

            #region constructors
            public FunctionAddress()
            {
            }

            public FunctionAddress(ushort function, ushort functionIndex)
            {
                Function = function;
                FunctionIndex = functionIndex;
            }

            /// <summary>
            /// Reads the function and the function index from the parameter through
            /// ParametersManagerTools. A null parameter leaves both at 0.
            /// </summary>
            public FunctionAddress(ParametersManager.Valorizations.Parameters.IParameter parameter)
            {
                if (parameter != null)
                {
                    Function = ParametersManagerTools._GetParameterFunction(parameter);
                    FunctionIndex = ParametersManagerTools._GetParameterFunctionIndex(parameter);
                }
            }
            #endregion

            #region properties
            public ushort Function
            {
                get
                {
                    return function;
                }
                set
                {
                    function = value;
                }
            }

            public ushort FunctionIndex
            {
                get
                {
                    return functionIndex;
                }
                set
                {
                    functionIndex = value;
                }
            }
            #endregion

            #region overrides
            /// <summary>
            /// Used in the transfer logs through ConvertEnumerableToStringForDebug.
            /// </summary>
            public override string ToString()
            {
                return string.Format(CultureInfo.InvariantCulture, _ToStringFormat, base.ToString(),
                                    Function, FunctionIndex);
            }
            #endregion
        }

        #region transfer sorted functions range launcher classes

        #region transfer sorted functions range launcher class
        /// <summary>
        /// Strategy passed to TransferSortedFunctionsWithAddress. It receives one run of addresses
        /// of a single function, sorted by index, and performs the read or write. Returning false
        /// makes the overall result false and ends the remaining runs of that function.
        /// </summary>
        protected abstract class TransferSortedFunctionsRangeLauncher
        {
            #region methods
            public abstract bool TransferFunctionsRange(LinkedList<FunctionAddress> functionAddresses, bool allowNonConsecutiveFunctionsTransfer);
            #endregion
        }
        #endregion

        #region upload sorted functions range launcher class
        /// <summary>
        /// Upload strategy. It stores each uploaded word in the caller's dictionary under the
        /// FunctionAddress instance it was requested with, so the caller reads results back with
        /// the same objects.
        /// </summary>
        protected class UploadSortedFunctionsRangeLauncher : TransferSortedFunctionsRangeLauncher
        {
            #region constructors
            /// <summary>
            /// The dictionary is shared with the caller and filled in place. The serviceTools
            /// reference is used to call the protected ReadFunctionsWithAddress.
            /// </summary>
            public UploadSortedFunctionsRangeLauncher(IDictionary<object, object> functionValues, ServiceToolsModbus serviceTools)
            {
                this.serviceTools = serviceTools;
                this.functionValues = functionValues;
            }
            #endregion

            #region properties
            /// <summary>
            /// Optional logger, checked for null before use, so a launcher without a logger reports
            /// size mismatches only through its return value.
            /// </summary>
            public ILog DebugLogger
            {
                get
                {
                    return debugLogger;
                }
                set
                {
                    debugLogger = value;
                }
            }
            #endregion

            #region methods
            /// <summary>
            /// Reads the whole span from the first to the last index in one call, then stores one
            /// value per listed address. Example: indexes 5, 7 and 9 give a count of 9 - 5 + 1 = 5.
            /// With non-consecutive transfer allowed, index 7 takes values[7 - 5], which is
            /// values[2]. Without it, addresses take values[0], values[1] and so on in list order,
            /// which lines up only because that mode receives consecutive runs.
            /// </summary>
            public override bool TransferFunctionsRange(LinkedList<FunctionAddress> functionAddresses, bool allowNonConsecutiveFunctionsTransfer)
            {
                bool done = false;

                // An empty or missing list, or a missing dictionary, returns false without any
                // exchange.
                if ((functionAddresses != null) && (functionValues != null) && (functionAddresses.Count != 0))
                {
                    // get first and last function address
                    LinkedListNode<FunctionAddress> firstFunctionAddress = functionAddresses.First;
                    // The list arrives sorted by index, so the first and last nodes bound the span
                    // that has to be read.
                    LinkedListNode<FunctionAddress> lastFunctionAddress = functionAddresses.Last;

                    // compute functions count
                    ushort functionsCount = (ushort)((lastFunctionAddress.Value.FunctionIndex - firstFunctionAddress.Value.FunctionIndex) + _IndexToCountOffset);

                    // upload functions
                    ushort[] values = serviceTools.ReadFunctionsWithAddress(firstFunctionAddress.Value, functionsCount);
                    // A null array means the read was skipped or failed. done stays false and
                    // nothing is stored.
                    if (values != null)
                    {
                        // A reply whose length differs from the requested count is logged, if a
                        // logger is set, and the whole run fails without storing any value.
                        if (values.Length == functionsCount)
                        {
                            // create value dictionary
                            ushort firstFunctionAddressIndex = firstFunctionAddress.Value.FunctionIndex;
                            ushort nextFunctionValueIndex = 0;
                            LinkedListNode<FunctionAddress> currentFunctionAddress = firstFunctionAddress;
                            do
                            {
                                // get current consecutive function address index
                                ushort consecutiveFunctionAddressIndex;
                                // In non-consecutive mode, the slot is found from the index
                                // distance to the first address, so gaps in the list skip the
                                // words read for unrequested indexes.
                                if (allowNonConsecutiveFunctionsTransfer == true)
                                {
                                    // get any function addresse
                                    consecutiveFunctionAddressIndex = (ushort)(currentFunctionAddress.Value.FunctionIndex - firstFunctionAddressIndex);
                                }
                                else
                                {
                                    // get consecutive function address
                                    consecutiveFunctionAddressIndex = nextFunctionValueIndex;
                                    nextFunctionValueIndex++;
                                }

                                // get current function value
                                ushort currentFunctionValue = values[consecutiveFunctionAddressIndex];

                                // store it in dictionary
                                bool isFunctionAddressAlreadyRegistered = functionValues.ContainsKey(currentFunctionAddress.Value);
                                // Replacing rather than adding keeps a repeated address object
                                // from throwing. Since keys compare by reference, only the same
                                // FunctionAddress instance counts as a repeat.
                                if (isFunctionAddressAlreadyRegistered == true)
                                {
                                    // replace function value
                                    functionValues[currentFunctionAddress.Value] = currentFunctionValue;
                                }
                                else
                                {
                                    // add function value
                                    functionValues.Add(currentFunctionAddress.Value, currentFunctionValue);
                                }

                                // get next function address
                                currentFunctionAddress = currentFunctionAddress.Next;

                            } while (currentFunctionAddress != null);

                            // Reached only after every node of the run has received a value.
                            done = true;
                        }
                        else if ((DebugLogger != null) && (DebugLogger.IsErrorEnabled))
                        {
                            string msg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgBadUploadedValuesCount,
                                /*0*/ GetType().FullName,
                                /*1*/ _FunctionNameTransferFunctionsRange,
                                /*2*/ values.Length,
                                /*3*/ functionsCount);
                            DebugLogger.Error(msg);
                        }
                    }
                }

                return done;
            }
            #endregion

            #region data
            private readonly ServiceToolsModbus serviceTools;
            private readonly IDictionary<object, object> functionValues;
            private ILog debugLogger;
            #endregion
        }
        #endregion

        #region download sorted functions range launcher class
        /// <summary>
        /// Download strategy. It gathers the caller's values for a run of consecutive indexes and
        /// writes them in one WRITE_FUNCTION exchange.
        /// </summary>
        protected class DownloadSortedFunctionsRangeLauncher : TransferSortedFunctionsRangeLauncher
        {
            #region constructors
            /// <summary>
            /// The caller's dictionary must map every FunctionAddress instance in the run to the
            /// word to write. The lookup is by reference.
            /// </summary>
            public DownloadSortedFunctionsRangeLauncher(IDictionary<FunctionAddress, ushort> functionValues, ServiceToolsModbus serviceTools)
            {
                this.serviceTools = serviceTools;
                this.functionValues = functionValues;
            }
            #endregion

            #region properties
            public ILog DebugLogger
            {
                get
                {
                    return debugLogger;
                }
                set
                {
                    debugLogger = value;
                }
            }
            #endregion

            #region methods
            /// <summary>
            /// Builds the value array in list order and writes it in one WriteFunctionsWithAddress
            /// call from the first address. Example: indexes 4, 5 and 6 give a count of 3 and
            /// valueRange = {v4, v5, v6}. If any address has no entry, the loop breaks, the filled
            /// count stays below the span, and nothing is written.
            /// </summary>
            public override bool TransferFunctionsRange(LinkedList<FunctionAddress> functionAddresses, bool allowNonConsecutiveFunctionsTransfer)
            {
                bool done = false;

                // Same guard as the upload launcher: no list, no values, or an empty list leaves
                // done false.
                if ((functionAddresses != null) && (functionValues != null) && (functionAddresses.Count != 0))
                {
                    // get first and last function address
                    LinkedListNode<FunctionAddress> firstFunctionAddress = functionAddresses.First;
                    LinkedListNode<FunctionAddress> lastFunctionAddress = functionAddresses.Last;

                    // compute functions count
                    ushort functionsCount = (ushort)((lastFunctionAddress.Value.FunctionIndex - firstFunctionAddress.Value.FunctionIndex) + _IndexToCountOffset);

                    // create value range
                    ushort[] valueRange = new ushort[functionsCount];
                    // The loop ends when as many values as the span length are stored. It relies
                    // on the run being consecutive, so the node count equals the span.
                    LinkedListNode<FunctionAddress> currentFunctionAddress = firstFunctionAddress;
                    int currentFunctionValueIndex = 0;
                    // for every function address
                    do
                    {
                        // get current function address value
                        bool doesValueExists = functionValues.ContainsKey(currentFunctionAddress.Value);
                        // A value is found only under the same FunctionAddress instance that was
                        // added to functionValues.
                        if (doesValueExists == true)
                        {
                            ushort currentFunctionValue = functionValues[currentFunctionAddress.Value];

                            // store it in value range
                            valueRange[currentFunctionValueIndex] = currentFunctionValue;
                            currentFunctionValueIndex++;
                        }
                        else
                        {
                            if ((DebugLogger != null) && (DebugLogger.IsErrorEnabled))
                            {
                                string msg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgNoValueToDowloadForFunction,
                                    /*0*/ GetType().FullName,
                                    /*1*/ _FunctionNameTransferFunctionsRange,
                                    /*2*/ currentFunctionAddress.Value.Function,
                                    /*3*/ currentFunctionAddress.Value.FunctionIndex);
                                DebugLogger.Error(msg);
                            }

                            // Stopping here leaves currentFunctionValueIndex below functionsCount,
                            // which skips the write below.
                            break;
                        }

                        // get next function address
                        currentFunctionAddress = currentFunctionAddress.Next;

                    } while (currentFunctionValueIndex < functionsCount);

                    // The write happens only when every slot of valueRange was filled from the
                    // dictionary.
                    if (currentFunctionValueIndex >= functionsCount)
                    {
                        // write functions
                        done = serviceTools.WriteFunctionsWithAddress(firstFunctionAddress.Value, functionsCount, valueRange);
                    }
                }

                return done;
            }
            #endregion

            #region data
            private readonly ServiceToolsModbus serviceTools;
            private readonly IDictionary<FunctionAddress, ushort> functionValues;
            private ILog debugLogger;
            #endregion
        }
        #endregion

        #region sorted functions range class
        /// <summary>
        /// Holds a list of function addresses and reports the indexes of its first and last nodes.
        /// It also carries its own value dictionary.
        /// </summary>
        protected class SortedFunctionsRange
        {
            public const ushort _NullFunctionIndex = 0;

            #region constructors
            public SortedFunctionsRange()
            {
            }

            /// <summary>
            /// A null address leaves the range empty instead of storing a null node.
            /// </summary>
            public SortedFunctionsRange(FunctionAddress functionAddress)
            {
                // add function address into list if not null
                if (functionAddress != null)
                {
                    FunctionAddresses.AddFirst(functionAddress);
                }
            }
            #endregion

            #region properties
            public bool IsEmpty
            {
                get
                {
                    bool isEmpty = true;
                    if (FunctionAddresses.Count > 0)
                    {
                        isEmpty = false;
                    }

                    return isEmpty;
                }
            }

            /// <summary>
            /// Returns the index of the first node, which is the lowest only when the list was
            /// filled in sorted order. It returns 0 for an empty range, which looks the same as a
            /// real index 0, so IsEmpty must be checked to tell them apart.
            /// </summary>
            public ushort StartFunctionIndex
            {
                get
                {
                    ushort startIndex = _NullFunctionIndex;
                    if (IsEmpty == false)
                    {
                        startIndex = FunctionAddresses.First.Value.FunctionIndex;
                    }

                    return startIndex;
                }
            }

            /// <summary>
            /// Index of the last node, or 0 for an empty range, with the same ambiguity as
            /// StartFunctionIndex.
            /// </summary>
            public ushort EndFunctionIndex
            {
                get
                {
                    ushort endIndex = _NullFunctionIndex;
                    if (IsEmpty == false)
                    {
                        endIndex = FunctionAddresses.Last.Value.FunctionIndex;
                    }

                    return endIndex;
                }
            }

            public Dictionary<object, object> FunctionValues
            {
                get
                {
                    return functionValues;
                }
            }

            public LinkedList<FunctionAddress> FunctionAddresses
            {
                get
                {
                    return functionAddresses;
                }
            }
            #endregion

            #region data
            private LinkedList<FunctionAddress> functionAddresses = new LinkedList<FunctionAddress>();
            private Dictionary<object, object> functionValues = new Dictionary<object, object>();
            #endregion
        }
        #endregion

        #endregion

        /// <summary>
        /// Pairs a parameter id with its zero-based position in the family's GetParameters list.
        /// ReadParametersFromFamily uses the position both to measure spans and as the READ_FAMILY
        /// start index.
        /// </summary>
        protected class SortedParameter
        {
            public string parameterId = string.Empty;
            public uint parameterPosition;

            public SortedParameter(string id, uint position)
            {
                parameterId = id;
                parameterPosition = position;
            }
        }

        /// <summary>
        /// 30 * 1000 = 30000, passed as the time-out argument of every ExecuteCommunicationService
        /// call in this class.
        /// </summary>
        public const int _CommunicationRequestTimeOut = 30 * 1000;

        #endregion

        #region enumerations
        /// <summary>
        /// Argument layout for UploadParameterValueFromAddressToPM: boxed ushort address, boxed
        /// ushort size, an IParametersManagerPort, and a group name. ArgumentCount is the exact
        /// length required.
        /// </summary>
        private enum _UploadParameterValueFromAddressToPM
        {
            AddressArgumentIndex = 0,
            SizeArgumentIndex = 1,

            PMIndex = 2,
            GroupNameIndex = 3,

            ArgumentCount = 4
        }
        #endregion

        #region custom class
        /// <summary>
        /// Cursor for uploading a family over several calls to GetOneFamily(family, context).
        /// UploadStartIndex is the next parameter position. UploadCountStep caps how many
        /// parameters one call may read. UploadFinished is set once the end is reached.
        /// </summary>
        public class GetOneFamilyContext
        {
            private const int _UploadResetIndex = 0;

            private int uploadStartIndex;
            private bool uploadFinished;
            /// <summary>
            /// Default per-call cap, used when the parameterless constructor is called.
            /// </summary>
            private int uploadCountStep = 32767;

            public GetOneFamilyContext()
            {
            }

            public GetOneFamilyContext(int uploadCountStep)
            {
                UploadCountStep = uploadCountStep;
            }

            /// <summary>
            /// Rewinds to position 0 and clears the finished flag, so the next GetOneFamily call
            /// starts the family again.
            /// </summary>
            public void Reset()
            {
                UploadStartIndex = _UploadResetIndex;
                UploadFinished = false;
            }

            public int UploadStartIndex
            {
                get
                {
                    return uploadStartIndex;
                }

                set
                {
                    uploadStartIndex = value;
                }
            }

            public int UploadCountStep
            {
                get
                {
                    return uploadCountStep;
                }

                set
                {
                    uploadCountStep = value;
                }
            }

            public bool UploadFinished
            {
                get
                {
                    return uploadFinished;
                }

                set
                {
                    uploadFinished = value;
                }
            }
        }
        #endregion

        #region constructors
        /// <summary>
        /// Without connection tools, connectionTools stays null, and ConnectionTools obtains one
        /// through CreateConnectionTools on first use.
        /// </summary>
        protected ServiceToolsModbus(string ownerId, IDeviceBrick device)
            : this(ownerId, device, (IExternalContext)null)
        {
        }

        protected ServiceToolsModbus(string ownerId, IDeviceBrick device, IExternalContext externalContext)
            : base(device, externalContext)
        {
            this.ownerId = ownerId;
        }

        protected ServiceToolsModbus(string ownerId, IDeviceBrick device, ConnectionToolsModbus connectionTools)
            : this(ownerId, device, (IExternalContext)null, connectionTools)
        {
        }

        /// <summary>
        /// Injected connection tools bypass the lazy lookup. A null argument falls back to it.
        /// </summary>
        protected ServiceToolsModbus(string ownerId, IDeviceBrick device, IExternalContext externalContext, ConnectionToolsModbus connectionTools)
            : this(ownerId, device, externalContext)
        {
            this.connectionTools = connectionTools;
        }
        #endregion

        #region properties
        /// <summary>
        /// Passed to every ConnectionTools call (connect, lock, unlock, lock id, lock state) to
        /// name this instance's connection and lock.
        /// </summary>
        public string OwnerId
        {
            get
            {
                return ownerId;
            }
        }

        /// <summary>
        /// Created on first access and then cached. Every connection, lock and state query of this
        /// class goes through this property.
        /// </summary>
        protected ConnectionToolsModbus ConnectionTools
        {
            get
            {
                if (connectionTools == null)
                {
                    connectionTools = CreateConnectionTools();
                }

                return connectionTools;
            }
        }

        /// <summary>
        /// Read only by CreateConnectionTools, so it must be set before the first ConnectionTools
        /// access to have any effect.
        /// </summary>
        protected string ConnectionToolsId
        {
            get
            {
                return connectionToolsId;
            }
            set
            {
                connectionToolsId = value;
            }
        }
        #endregion

        #region methods

        #region abstract methods
        /// <summary>
        /// Subclasses supply the size argument for READ_PARAMETER and turn the returned text into a
        /// typed value. The address overload of GetValueFromUploadData is the one called by
        /// UploadParameterValueFromAddressAsObject.
        /// </summary>
        protected abstract ushort GetUploadDataSize(IParameter parameter);

        protected abstract object GetValueFromUploadData(object uploadedData, IParameter parameter);

        protected abstract object GetValueFromUploadData(object uploadedData, ushort modbusAddress);
        #endregion

        #region connection tools methods
        /// <summary>
        /// Asks GetDtmDataWithCreate for the entry under ConnectionToolsId and passes
        /// CreatePersistentConnectionTools as the creator. The result is cast to
        /// ConnectionToolsModbus, so the stored entry must be of that type.
        /// </summary>
        protected virtual ConnectionToolsModbus CreateConnectionTools()
        {
            return (ConnectionToolsModbus)GetDtmDataWithCreate(ConnectionToolsId, new DataParameterLessCreatorDefault(CreatePersistentConnectionTools));
        }

        protected virtual ConnectionToolsModbus CreatePersistentConnectionTools()
        {
            // Built from the base class's Kernel and ProtocolsManager.
            return new ConnectionToolsModbus(Kernel, ProtocolsManager);
        }

        /// <summary>
        /// Refreshes DeviceIsLocked first, then clears the lock id when unlocked or fetches it from
        /// the connection tools when locked. This keeps UntypedLockId consistent with the lock
        /// state.
        /// </summary>
        protected void UpdateUntypedLockId()
        {
            DeviceIsLocked = ConnectionTools.GetDeviceLockedState(OwnerId);

            if (DeviceIsLocked == false)
            {
                UntypedLockId = null;
            }
            else
            {
                UntypedLockId = ConnectionTools.GetLockId(OwnerId);
            }
        }

        #endregion

        #region upload methods

        /// <summary>
        /// Boxes the Modbus address from GetModbusAddress for callers that only see the untyped
        /// interface.
        /// </summary>
        public override object GetUntypedProtocolAddress (IParameter parameter)
        {
          return GetModbusAddress (parameter);
        }

        /// <summary>
        /// Virtual hook used by the uploads and DownloadParameterValue to find the READ_PARAMETER
        /// and WRITE_PARAMETER address. A subclass can change where those requests go.
        /// </summary>
        public virtual ushort GetProtocolAddress(IParameter parameter)
        {
            return GetModbusAddress(parameter);
        }

        /// <summary>
        /// Read functions with address.
        /// Returned array length is equal to <paramref name="functionsCount"/> parameter value.
        /// </summary>
        /// <param name="startAddress">Start function address.</param>
        /// <param name="functionsCount">The functions count to read from <paramref name="startAddress"/> function.</param>
        /// <returns>The requested function values.</returns>
        protected ushort[] ReadFunctionsWithAddress(FunctionAddress startAddress, ushort functionsCount)
        {
            // Returns null when startAddress is null, when the device is not locked, when the
            // exchange is skipped or throws, or when the reply lacks true in slot 0 and a ushort[]
            // in slot 3. The array length is not checked here, so callers compare it with the
            // count.
            ushort[] uploadedValues = null;

            if (startAddress != null)
            {
                // READ_FUNCTION carries LockId, so without a lock no request is sent and null is
                // returned silently.
                if (DeviceIsLocked)
                {
                    // get start function and function index
                    ushort startFunction = startAddress.Function;
                    ushort startFunctionIndex = startAddress.FunctionIndex;

                    try
                    {
                        // debug info
                        if (CommunicationDebugLogger.IsDebugEnabled)
                        {
                            CommunicationDebugLogger.DebugFormat(_ExecuteReadFunctionServiceArgumentsDebugFormat,
                                _ReadFunctionServiceId,
                                ConnectionId,
                                LockId,
                                startFunction,
                                startFunctionIndex,
                                functionsCount,
                                _CommunicationRequestTimeOut);
                        }

                        object[] responses = null;
                        // Serializes this exchange with the other service calls of the instance
                        // that lock lockObject. The loss and time-out checks sit inside the lock,
                        // so they see the state at the moment of sending.
                        lock (lockObject)
                        {
                            // While a global communication loss is flagged or the protocol manager
                            // reports a time-out, no request is sent and responses stays null.
                            if (HasGlobalCommunicationLoss == false &&
                                ProtocolsManager.IsInTimeout() == false)
                            {
                                // read functions
                                responses = ProtocolsManager.ExecuteCommunicationService(_ReadFunctionServiceId,
                                                                                         ConnectionId,
                                                                                         LockId,
                                                                                         startFunction,
                                                                                         startFunctionIndex,
                                                                                         functionsCount,
                                                                                         _CommunicationRequestTimeOut);
                            }
                        }

                        // debug info
                        if (CommunicationDebugLogger.IsDebugEnabled)
                        {
                            if (responses != null)
                            {
                                CommunicationDebugLogger.DebugFormat(_ExecuteCommunicationServiceResultDebugFormat,
                                    _ReadFunctionServiceId, responses[0]);
                            }
                            else
                            {
                                CommunicationDebugLogger.DebugFormat(_ExecuteCommunicationServiceResultDebugFormat,
                                    _ReadFunctionServiceId, responses);
                            }
                        }

                        // All four conditions must hold. A reply with a false result, or with a
                        // different object in slot 3, yields null just as a missing reply does.
                        if (responses != null)
                        {
                            // check that response contains required results
                            if ((responses.Length > 0) &&
                                (responses.Length > _ReadFunctionServiceReturnValuesIndex) &&
                                (responses[_ReadFunctionServiceReturnResultIndex] is bool) &&
                                ((bool)responses[_ReadFunctionServiceReturnResultIndex] == true) &&
                                (responses[_ReadFunctionServiceReturnValuesIndex] is ushort[]))
                            {
                                uploadedValues = (ushort[])responses[_ReadFunctionServiceReturnValuesIndex];
                            }
                        }
                        else
                        {
                            // A null response, whether the call was skipped or returned nothing,
                            // is passed to CheckAndSetCommunicationLoss.
                            CheckAndSetCommunicationLoss();
                        }
                    }
                    catch (Exception e)
                    {
                        // trace exception
                        string msg = string.Format(CultureInfo.InvariantCulture, "{0}-{1} : error : exception \"{2}\" : \"{3}\".", GetType().FullName,
                            _FunctionNameReadFunctionsWithAddress, e.GetType().FullName, e.Message);
                        // Exceptions from the service call are logged with the count, function and
                        // index. The method still returns null.
                        string msg2 = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotReadFunctions,
                            /*0*/GetType().FullName,
                            /*1*/ _FunctionNameReadFunctionsWithAddress,
                            /*2*/ functionsCount,
                            /*3*/ startFunction,
                            /*4*/ startFunctionIndex);
                        CommunicationDebugLogger.Error(msg);
                        CommunicationDebugLogger.Error(msg2);
                    }
                }
            }
            else if (CommunicationDebugLogger.IsErrorEnabled)
            {
                // debug message
                string msg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNull,
                    /*0*/GetType().FullName,
                    /*1*/ _FunctionNameReadFunctionsWithAddress,
                    /*2*/ _ParameterNameStartAddress);
                CommunicationDebugLogger.Error(msg);
            }

            return uploadedValues;
        }

        /// <summary>
        /// Public single-function read. The address must be a FunctionAddress, and the result is
        /// the boxed ushort value or null.
        /// </summary>
        public override object ReadFunctionWithAddress(object address)
        {
            object uploadedValue = null;

            // Public entry points call AutoResetGlobalCommunicationLoss before any exchange. The
            // protected helpers they call do not.
            AutoResetGlobalCommunicationLoss();

            if (DeviceIsLocked)
            {
                // Any other object type, including null, produces no read and a null result.
                FunctionAddress functionAddress = address as FunctionAddress;
                if (functionAddress != null)
                {
                    // The count passed here is _ReadFunctionWithAddressDataSendSize, which is 1.
                    // So exactly one word is read and element 0 is returned.
                    ushort[] uploadedValues = ReadFunctionsWithAddress(functionAddress, _ReadFunctionWithAddressDataSendSize);
                    if (uploadedValues != null)
                    {
                        uploadedValue = uploadedValues[_ReadFunctionServiceReturnValueIndex];
                    }
                }
                else
                {
                    // debug message
                    string msg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotRetrieveValueOfTypeFromArgument,
                        /*0*/GetType().FullName,
                        /*1*/ _FunctionNameReadFunctionWithAddress,
                        /*2*/ typeof(FunctionAddress),
                        /*3*/ _ParameterNameAddress);
                }
            }

            return uploadedValue;
        }

        /// <summary>
        /// Uploads many functions in as few READ_FUNCTION exchanges as possible. Example: function
        /// 2 with indexes 10, 12 and 40. The first run reaches up to 10 + 26 - 1 = 35, so 10 and 12
        /// share one read of 3 words, and 40 starts a second read of 1 word. The result is keyed by
        /// the same FunctionAddress objects that were passed in.
        /// </summary>
        public override IDictionary<object, object> ReadFunctionsWithAddress(IList<object> addresses)
        {
            IDictionary<object, object> uploadedValues = null;

            AutoResetGlobalCommunicationLoss();

            // Nothing is read while the device is unlocked or addresses is null, and the result is
            // then null.
            if ((DeviceIsLocked) && (addresses != null))
            {
                // get sorted functions
                IDictionary<ushort, LinkedList<FunctionAddress>> sortedFunctions = SortFunctionsWithAddress(addresses);

                // checking there are addresses to upload
                if (sortedFunctions.Count != 0)
                {
                    // create upload dictionnary
                    IDictionary<object, object> functionValues = new Dictionary<object, object>();

                    // create upload sorted functions range launcher
                    var transferLauncher = new UploadSortedFunctionsRangeLauncher(functionValues, this);
                    // The launcher writes into functionValues, which becomes the result only if
                    // every run succeeds.
                    transferLauncher.DebugLogger = CommunicationDebugLogger;

                    // transfer functions
                    bool isTransferDone = TransferSortedFunctionsWithAddress(sortedFunctions, transferLauncher, true);
                    // If any run fails, the values already collected are dropped and null is
                    // returned.
                    if (isTransferDone == true)
                    {
                        // store dictionary
                        uploadedValues = functionValues;
                    }
                }
            }

            return uploadedValues;
        }

        /// <summary>
        /// Builds a FunctionAddress from the parameter's function and index and reads one word.
        /// Exceptions are caught and leave the result null.
        /// </summary>
        public override object ReadFunction(IParameter parameter)
        {
            object uploadedValue = null;

            if ((DeviceIsLocked) && (parameter != null))
            {
                try
                {
                    uploadedValue = ReadFunctionWithAddress(new FunctionAddress(parameter));
                }
                catch (Exception e)
                {
                    string msg = string.Format(CultureInfo.InvariantCulture, "{0}-{1} : error : exception \"{2}\" : \"{3}\".",
                    /*0*/ GetType().FullName,
                    /*1*/ _ErrorMsgCanNotReadFunctionForParameter,
                    /*2*/ e.GetType().FullName,
                    /*3*/ e.Message);
                    string msg2 = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotReadFunctionForParameter,
                        /*0*/ GetType().FullName,
                        /*1*/ _FunctionNameReadFunction,
                        /*2*/ parameter.Path);
                }
            }

            return uploadedValue;
        }

        /// <summary>
        /// Maps parameters to function addresses, uploads them in grouped runs, and maps the values
        /// back to the parameters. Any failed run makes the whole result null.
        /// </summary>
        public override IDictionary<IParameter, object> ReadFunctions(IList<IParameter> parameters)
        {
            Dictionary<IParameter, object> uploadedValues = null;

            if ((DeviceIsLocked) && (parameters != null))
            {
                int parametersCount = parameters.Count;

                // create dictionaries
                Dictionary<FunctionAddress, IParameter> parameterFromFunctionAddress = new Dictionary<FunctionAddress, IParameter>();
                List<object> functionAddresses = new List<object>();

                // fill dictionaries
                for (int parameterIndex = 0; parameterIndex < parametersCount; parameterIndex++)
                {
                    IParameter parameter = parameters[parameterIndex];
                    // Each parameter gets a new FunctionAddress. Keys compare by reference, so
                    // parameters sharing a function and index, or the same parameter listed twice,
                    // still get distinct keys and Add cannot collide.
                    FunctionAddress functionAddress = new FunctionAddress(parameter);

                    // store parameter value
                    parameterFromFunctionAddress.Add(functionAddress, parameter);

                    // store function address
                    functionAddresses.Add(functionAddress);
                }

                // upload parameter values
                IDictionary<object, object> parameterValues = ReadFunctionsWithAddress(functionAddresses);
                // A non-null dictionary holds an entry for every listed address, since the
                // launcher stores one value per node, so each key is found in
                // parameterFromFunctionAddress.
                if (parameterValues != null)
                {
                    // create value dictionary
                    uploadedValues = new Dictionary<IParameter, object>();

                    // fill value dictionary
                    foreach (var functionValue in parameterValues)
                    {
                        // get parameter
                        IParameter parameter = parameterFromFunctionAddress[(FunctionAddress)functionValue.Key];

                        // store value
                        uploadedValues[parameter] = functionValue.Value;
                    }
                }
            }

            return uploadedValues;
        }

        /// <summary>
        /// Both arguments must be boxed ushort values. An int such as a literal 5 fails the `is
        /// ushort` test, and the method returns null without reading.
        /// </summary>
        public override object UploadParameterValueFromAddressAsObject(params object[] addressDatas)
        {
            object uploadedValue = null;

            // checking arguments count
            if (addressDatas.Length == _UploadParameterValueFromAddressAsObjectArgumentsCount)
            {
                // checking first argument
                object objAddress = addressDatas[_UploadParameterValueFromAddressAsObjectAddressArgumentIndex];
                if (objAddress is ushort)
                {
                    // checking second argument
                    object objSize = addressDatas[_UploadParameterValueFromAddressAsObjectSizeArgumentIndex];
                    if (objSize is ushort)
                    {
                        // retrieve arguments
                        ushort address = (ushort)objAddress;
                        ushort size = (ushort)objSize;

                        // upload value as string
                        string valueString = UploadParameterValueFromAddressAsString(address, size);
                        // The text is read through the string overload, and then the subclass's
                        // GetValueFromUploadData(string, address) turns it into a typed value.
                        if (valueString != null)
                        {
                            // retrieve value
                            try
                            {
                                // Exceptions thrown by the subclass conversion are caught, and the
                                // result stays null.
                                uploadedValue = GetValueFromUploadData(valueString, address);
                            }
                            catch (Exception e)
                            {
                                string msg = string.Format(CultureInfo.InvariantCulture, "{0}-{1} : error : exception \"{2}\" : \"{3}\".", GetType().FullName,
                                            _FunctionNameUploadParameterValueFromAddressAsObject, e.GetType().FullName, e.Message);
                                string msg2 = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotRetrieveValueOfTypeFrom,
                                    /*0*/ GetType().FullName,
                                    /*1*/ _FunctionNameUploadParameterValueFromAddressAsObject,
                                    /*2*/ typeof(ushort).FullName,
                                    /*3*/ valueString);
                            }
                        }
                    }
                    else
                    {
                        string msg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotRetrieveValueOfTypeFromArgument,
                          /*0*/ GetType().FullName,
                          /*1*/ _FunctionNameUploadParameterValueFromAddressAsObject,
                          /*2*/ typeof(ushort),
                          /*3*/ _ParameterNameAddressDataSecondArgument);
                    }
                }
                else
                {
                    string msg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotRetrieveValueOfTypeFromArgument,
                        /*0*/ GetType().FullName,
                        /*1*/ _FunctionNameUploadParameterValueFromAddressAsObject,
                        /*2*/ typeof(ushort),
                        /*3*/ _ParameterNameAddressDataFirstArgument);
                }
            }
            else
            {
                string msg = string.Format(CultureInfo.InvariantCulture,
                    _ErrorMsgBadFunctionArgumentsCount,
                    /*0*/ GetType().FullName,
                    /*1*/ _FunctionNameUploadParameterValueFromAddressAsObject,
                    /*2*/ addressDatas.Length,
                    /*3*/ _UploadParameterValueFromAddressAsObjectArgumentsCount);
            }

            return uploadedValue;
        }

        /// <summary>
        /// Address and size come from GetProtocolAddress and the subclass's GetUploadDataSize.
        /// Passing them as ushort locals boxes them as ushort, which the argument checks of the
        /// address overload require.
        /// </summary>
        public override object UploadParameterValueAsObject(IParameter parameter)
        {
            object uploadedValue = null;

            // checking parameter
            if (parameter != null)
            {
                // retrieve parameter address
                ushort address = GetProtocolAddress(parameter);

                // retrieve data size
                ushort size = GetUploadDataSize(parameter);

                // upload value
                uploadedValue = UploadParameterValueFromAddressAsObject(address, size);

                // checking upload value access
                if (uploadedValue == null)
                {
                    string msg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotRetrieveParameterFromDrive,
                        /*0*/ GetType().FullName,
                        /*1*/ _FunctionNameUploadParameterValueAsObject,
                        /*2*/ parameter.Path);
                }
            }

            return uploadedValue;
        }

        /// <summary>
        /// Reads the raw READ_PARAMETER text at an address. It returns null for a wrong argument
        /// count or types, a skipped or missing reply, or a reply not matching this connection.
        /// </summary>
        public override string UploadParameterValueFromAddressAsString(params object[] addressDatas)
        {
            string valueString = null;

            // Clears any auto-resettable communication loss before checking it inside the lock
            // below.
            AutoResetGlobalCommunicationLoss();

            // checking arguments count
            if (addressDatas.Length == _UploadParameterValueFromAddressAsObjectArgumentsCount)
            {
                // checking first argument
                object objAddress = addressDatas[_UploadParameterValueFromAddressAsObjectAddressArgumentIndex];
                if (objAddress is ushort)
                {
                    // checking second argument
                    object objSize = addressDatas[_UploadParameterValueFromAddressAsObjectSizeArgumentIndex];
                    if (objSize is ushort)
                    {
                        // retrieve arguments
                        ushort address = (ushort)objAddress;
                        ushort size = (ushort)objSize;

                        // debug info
                        if (CommunicationDebugLogger.IsDebugEnabled)
                        {
                            CommunicationDebugLogger.DebugFormat(_ExecuteReadParameterServiceArgumentsDebugFormat,
                                _ReadParameterServiceId,
                                ConnectionId,
                                address,
                                size,
                                _CommunicationRequestTimeOut);
                        }

                        object[] responses = null;
                        // Same lock-and-check pattern as the function reads. READ_PARAMETER does
                        // not carry a lock id, so no device lock is required.
                        lock (lockObject)
                        {
                            if (HasGlobalCommunicationLoss == false &&
                                ProtocolsManager.IsInTimeout() == false)
                            {
                                // read value
                                responses = ProtocolsManager.ExecuteCommunicationService(_ReadParameterServiceId,
                                                                                         ConnectionId,
                                                                                         address,
                                                                                         size,
                                                                                         _CommunicationRequestTimeOut);
                            }
                        }

                        // debug info
                        if (CommunicationDebugLogger.IsDebugEnabled)
                        {
                            if (responses != null)
                            {
                                CommunicationDebugLogger.DebugFormat(_ExecuteCommunicationServiceResultDebugFormat,
                                    _ReadParameterServiceId, responses[0]);
                            }
                            else
                            {
                                CommunicationDebugLogger.DebugFormat(_ExecuteCommunicationServiceResultDebugFormat,
                                    _ReadParameterServiceId, responses);
                            }
                        }

                        if (responses != null)
                        {
                            // check response
                            if (responses.Length > 0)
                            {
                                // Slot 0 must be a string equal to ConnectionId. Otherwise slot 1
                                // is ignored and null is returned.
                                string resultConnectionId = responses[_ReadParameterServiceReturnResultIndex] as string;
                                if (resultConnectionId != null)
                                {
                                    if ((resultConnectionId.Equals(ConnectionId)) && (responses.Length > _ReadParameterServiceReturnDataIndex))
                                    {
                                        // retrieve value
                                        valueString = (string)responses[_ReadParameterServiceReturnDataIndex];
                                    }
                                }
                            }
                        }
                        else
                        {
                            CheckAndSetCommunicationLoss();
                        }

                        if (valueString == null)
                        {
                            string msg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotRetrieveParameterWithAddressFromDrive,
                                /*0*/ GetType().FullName,
                                /*1*/ _FunctionNameUploadParameterValueFromAddressAsString,
                                /*2*/ address);
                        }
                    }
                    else
                    {
                        string msg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotRetrieveValueOfTypeFromArgument,
                          /*0*/ GetType().FullName,
                          /*1*/ _FunctionNameUploadParameterValueFromAddressAsString,
                          /*2*/ typeof(ushort),
                          /*3*/ _ParameterNameAddressDataSecondArgument);
                    }
                }
                else
                {
                    string msg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotRetrieveValueOfTypeFromArgument,
                        /*0*/ GetType().FullName,
                        /*1*/ _FunctionNameUploadParameterValueFromAddressAsString,
                        /*2*/ typeof(ushort),
                        /*3*/ _ParameterNameAddressDataFirstArgument);
                }
            }

            return valueString;
        }

        /// <summary>
        /// Reads the packed text at an address and unpacks it into the named group of every model
        /// of the given parameters manager port. Example: a group of 3 parameters with a subgroup
        /// of 2 uses text characters 0-11 for the group and 12-19 for the subgroup. The raw text is
        /// returned whether or not any group was found.
        /// </summary>
        public override string UploadParameterValueFromAddressToPM(params object[] addressDatas)
        {
            string valueString = null;

            AutoResetGlobalCommunicationLoss();

            // checking arguments count
            if (addressDatas.Length == (int)_UploadParameterValueFromAddressToPM.ArgumentCount)
            {
                // checking first argument
                object objAddress = addressDatas[(int)_UploadParameterValueFromAddressToPM.AddressArgumentIndex];
                if (objAddress is ushort)
                {
                    // checking second argument
                    object objSize = addressDatas[(int)_UploadParameterValueFromAddressToPM.SizeArgumentIndex];
                    if (objSize is ushort)
                    {
                        // retrieve arguments
                        ushort address = (ushort)objAddress;
                        ushort size = (ushort)objSize;

                        // debug info
                        if (CommunicationDebugLogger.IsDebugEnabled)
                        {
                            CommunicationDebugLogger.DebugFormat(_ExecuteReadParameterServiceArgumentsDebugFormat,
                                _ReadParameterServiceId,
                                ConnectionId,
                                address,
                                size,
                                _CommunicationRequestTimeOut);
                        }

                        object[] responses = null;
                        lock (lockObject)
                        {
                            if (HasGlobalCommunicationLoss == false &&
                                ProtocolsManager.IsInTimeout() == false)
                            {
                                // read value
                                responses = ProtocolsManager.ExecuteCommunicationService(_ReadParameterServiceId,
                                                                                         ConnectionId,
                                                                                         address,
                                                                                         size,
                                                                                         _CommunicationRequestTimeOut);
                            }
                        }

                        // debug info
                        if (CommunicationDebugLogger.IsDebugEnabled)
                        {
                            if (responses != null)
                            {
                                CommunicationDebugLogger.DebugFormat(_ExecuteCommunicationServiceResultDebugFormat,
                                    _ReadParameterServiceId, responses[0]);
                            }
                            else
                            {
                                CommunicationDebugLogger.DebugFormat(_ExecuteCommunicationServiceResultDebugFormat,
                                    _ReadParameterServiceId, responses);
                            }
                        }

                        if (responses != null)
                        {
                            // check response
                            if (responses.Length > 0)
                            {
                                string resultConnectionId = responses[_ReadParameterServiceReturnResultIndex] as string;
                                // The reply is accepted only when slot 0 echoes ConnectionId and
                                // slot 1 exists. Any other reply clears valueString below.
                                if ((resultConnectionId != null) &&
                                    (resultConnectionId.Equals(ConnectionId)) &&
                                    (responses.Length > _ReadParameterServiceReturnDataIndex))
                                {
                                    // retrieve value
                                    valueString = (string)responses[_ReadParameterServiceReturnDataIndex];

                                    // The third and fourth arguments are read with as, so a wrong
                                    // type gives null. That skips the copy, but the raw text is
                                    // still returned.
                                    IParametersManagerPort parametersManagerPort = addressDatas[(int)_UploadParameterValueFromAddressToPM.PMIndex] as IParametersManagerPort;
                                    string name = addressDatas[(int)_UploadParameterValueFromAddressToPM.GroupNameIndex] as string;

                                    // The text length is compared with the size argument before
                                    // unpacking. Shorter text is returned without touching any
                                    // group.
                                    if ((valueString.Length >= size) && (parametersManagerPort != null) && (name != null))
                                    {
                                        // Every model holding a group with this name receives the
                                        // values. position restarts at 0 for each model, so each
                                        // model is filled from the start of the same text.
                                        foreach (IModel model in parametersManagerPort.GetModels())
                                        {
                                            IGroup group = model.GetGroup(name);

                                            if (group != null)
                                            {
                                                int position = 0;
                                                // The group's own parameters are filled first, then
                                                // each subgroup in order. The shared ref position
                                                // carries on from where the previous group stopped.
                                                CopyParameterValuesFromResponseToParameterGroup(valueString, group, ref position);

                                                // Handling subgroups
                                                foreach (IGroup subgroup in group.GetSubgroups())
                                                {
                                                    CopyParameterValuesFromResponseToParameterGroup(valueString, subgroup, ref position);
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // A reply that fails the connection check returns null instead
                                    // of its text.
                                    valueString = null;
                                }
                            }
                        }
                        else
                        {
                            CheckAndSetCommunicationLoss();
                        }

                        if (valueString == null)
                        {
                            string msg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotRetrieveParameterWithAddressFromDrive,
                                /*0*/ GetType().FullName,
                                /*1*/ _FunctionNameUploadParameterValueFromAddressAsString,
                                /*2*/ address);
                        }
                    }
                    else
                    {
                        string msg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotRetrieveValueOfTypeFromArgument,
                          /*0*/ GetType().FullName,
                          /*1*/ _FunctionNameUploadParameterValueFromAddressAsString,
                          /*2*/ typeof(ushort),
                          /*3*/ _ParameterNameAddressDataSecondArgument);
                    }
                }
                else
                {
                    string msg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotRetrieveValueOfTypeFromArgument,
                        /*0*/ GetType().FullName,
                        /*1*/ _FunctionNameUploadParameterValueFromAddressAsString,
                        /*2*/ typeof(ushort),
                        /*3*/ _ParameterNameAddressDataFirstArgument);
                }
            }

            return valueString;
        }

        /// <summary>
        /// Consumes four hexadecimal characters per parameter, in the group's parameter order, and
        /// advances the caller's position. Example: "00FF0010" fills the first parameter with 255
        /// and the second with 16, leaving the position at 8. The text must have four characters
        /// left for each parameter walked, because Substring throws otherwise.
        /// </summary>
        private bool CopyParameterValuesFromResponseToParameterGroup(string response, IGroup group, ref int indexInTheResponse)
        {
            bool success = true;
            foreach (IParameter param in group.GetParameters())
            {
                ushort paramValue;

                // Parsing uses invariant culture and hexadecimal style, so "ffff" and "FFFF" both
                // give 65535, and a non-hex chunk gives false.
                if (ushort.TryParse(response.Substring(indexInTheResponse, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out paramValue))
                {
                    // The value is pushed through the "Value" attribute's ChangeFrom with this
                    // instance as the source of the change.
                    IAttribute attributeValue = param.GetAttribute(ATTRIBUTE_VALUE);
                    attributeValue.ChangeFrom(this, paramValue);
                }
                else
                {
                    // On the first bad chunk the walk stops before advancing, so position still
                    // points at that chunk.
                    success = false;
                    break;
                }

                indexInTheResponse += 4;
            }
            return success;
        }
        /// <summary>
        /// Reads a parameter as text and converts it to decimal text for the given data type. The
        /// word count comes from the data type's word size rather than from GetUploadDataSize.
        /// </summary>
        public override string UploadParameterValueAsString(IParameter parameter, IDataType valueDataType)
        {
            string valueString = null;

            AutoResetGlobalCommunicationLoss();

            // retrieve parameter address
            ushort address = GetProtocolAddress(parameter);

            // retrieve data size
            ushort size = (ushort)ParametersManagerTools._GetDataWordSize(valueDataType);

            // debug info
            if (CommunicationDebugLogger.IsDebugEnabled)
            {
                CommunicationDebugLogger.DebugFormat(_ExecuteReadParameterServiceArgumentsDebugFormat,
                    _ReadParameterServiceId,
                    ConnectionId,
                    address,
                    size,
                    _CommunicationRequestTimeOut);
            }

            object[] responses = null;
            lock (lockObject)
            {
                if (HasGlobalCommunicationLoss == false &&
                    ProtocolsManager.IsInTimeout() == false)
                {
                    // read value
                    responses = ProtocolsManager.ExecuteCommunicationService(_ReadParameterServiceId,
                                                                             ConnectionId,
                                                                             address,
                                                                             size,
                                                                             _CommunicationRequestTimeOut);
                }
            }

            // debug info
            if (CommunicationDebugLogger.IsDebugEnabled)
            {
                if (responses != null)
                {
                    CommunicationDebugLogger.DebugFormat(_ExecuteCommunicationServiceResultDebugFormat,
                        _ReadParameterServiceId, responses[0]);
                }
                else
                {
                    CommunicationDebugLogger.DebugFormat(_ExecuteCommunicationServiceResultDebugFormat,
                        _ReadParameterServiceId, responses);
                }
            }

            // Unlike the address overload, slot 0 is not compared with ConnectionId here. Only
            // slot 1 is taken.
            if (responses != null)
            {
                // retrieve uploaded value
                string uploadedValue = null;
                try
                {
                    // The value sits in slot 1. A response without that slot, or with a wrong
                    // type there, is caught below.
                    uploadedValue = (string)responses[_ReadParameterServiceReturnDataIndex];
                }
                catch (Exception e) when (e is InvalidCastException || e is IndexOutOfRangeException)
                {
                    string msg = string.Format(CultureInfo.InvariantCulture, "{0}-{1} : error : exception \"{2}\" : \"{3}\".", GetType().FullName,
                        _FunctionNameUploadParameterValueAsString, e.GetType().FullName, e.Message);
                    uploadedValue = null;
                }

                // checking uploaded value
                if (uploadedValue != null)
                {
                    // treat uploaded data
                    valueString = _ConvertHexadecimalToDecimalValueString(uploadedValue, valueDataType);
                }
            }
            else
            {
                CheckAndSetCommunicationLoss();
            }

            return valueString;
        }

        /// <summary>
        /// Upload function from UMAS file.
        /// </summary>
        /// <param name="umasFileDescriptor">A placeholder for UMAS file upload result.</param>
        /// <returns>True if UMAS file uploaded, else false.</returns>
        public override bool UploadUmasFile(UmasFileDescriptor umasFileDescriptor)
        {
            // The descriptor must not be null, since its fields are read for the log and the
            // request. On success its Content is replaced by the uploaded bytes.
            bool uploaded = false;

            AutoResetGlobalCommunicationLoss();

            // debug info
            if (CommunicationDebugLogger.IsDebugEnabled)
            {
                CommunicationDebugLogger.DebugFormat(_ExecuteUmasUploadServiceArgumentsDebugFormat,
                    _UmasUploadServiceId,
                    ConnectionId,
                    UntypedLockId,
                    _UmasUploadServiceIdentity1,
                    _UmasUploadServiceIdentity2,
                    umasFileDescriptor.Type,
                    umasFileDescriptor.SubType,
                    umasFileDescriptor.Version,
                    umasFileDescriptor.SubVersion,
                    umasFileDescriptor.UmasFilePacketSize,
                    _CommunicationRequestTimeOut);
            }

            object[] responses = null;
            // The request carries UntypedLockId, the boxed lock id kept up to date by
            // UpdateUntypedLockId and UnlockDevice.
            lock (lockObject)
            {
                if (HasGlobalCommunicationLoss == false &&
                    ProtocolsManager.IsInTimeout() == false)
                {
                    // upload umas file
                    responses = ProtocolsManager.ExecuteCommunicationService(_UmasUploadServiceId,
                                                                             ConnectionId,
                                                                             UntypedLockId,
                                                                             _UmasUploadServiceIdentity1,
                                                                             _UmasUploadServiceIdentity2,
                                                                             umasFileDescriptor.Type,
                                                                             umasFileDescriptor.SubType,
                                                                             umasFileDescriptor.Version,
                                                                             umasFileDescriptor.SubVersion,
                                                                             umasFileDescriptor.UmasFilePacketSize,
                                                                             _CommunicationRequestTimeOut);
                }
            }

            // debug info
            if (CommunicationDebugLogger.IsDebugEnabled)
            {
                if (responses != null)
                {
                    CommunicationDebugLogger.DebugFormat(_ExecuteCommunicationServiceResultDebugFormat,
                        _UmasUploadServiceId, responses[0]);
                }
                else
                {
                    CommunicationDebugLogger.DebugFormat(_ExecuteCommunicationServiceResultDebugFormat,
                        _UmasUploadServiceId, responses);
                }
            }

            // At least two slots are needed before reading slot 0 as bool and slot 1 as byte[].
            if (responses != null)
            {
                // check that response contains required results
                if (responses.Length > _UmasUploadReturnDataIndex)
                {
                    // retrieve return result
                    uploaded = (bool)responses[_UmasUploadReturnResultIndex];

                    // A false result is passed to CheckAndSetCommunicationLoss too, the same as a
                    // null response.
                    if (uploaded == true)
                    {
                        // store content
                        umasFileDescriptor.Content = (byte[])responses[_UmasUploadReturnDataIndex];
                    }
                    else
                    {
                        CheckAndSetCommunicationLoss();
                    }
                }
            }
            else
            {
                CheckAndSetCommunicationLoss();
            }

            return uploaded;
        }

        #endregion

        #region additional upload process methods

        /// <summary>
        /// Upload one family.
        /// </summary>
        /// <param name="family">The family to upload.</param>
        /// <returns>True if family uploaded, else false.</returns>
        public bool GetOneFamily(IGroup family)
        {
            // done starts true and is combined with each stage. Any false stage makes the whole
            // upload false, but values already applied to the model stay applied.
            bool done = true;

            if (CommunicationDebugLogger.IsDebugEnabled == true)
            {
                CommunicationDebugLogger.Debug("ServiceToolsModbus GetOneFamily : begin");
            }

            AutoResetGlobalCommunicationLoss();

            // Read family rank
            IAttribute attributeFamilyRank = family.GetAttribute(ATTRIBUTE_RANK);
            string valueFamilyRank = attributeFamilyRank.AsString();
            // ushort.Parse throws for a rank that is not a number or is above 65535. This happens
            // before the device is locked, and the exception leaves the method.
            ushort familyRank = ushort.Parse(valueFamilyRank);

            // Read family parameters count
            IList<IParameter> parameters = family.GetParameters();
            int totalParametersCount = parameters.Count;

            // The device is locked with RemoteTerminalLocking for the whole upload. The finally
            // block below unlocks it whenever it is still locked.
            done &= LockDevice(LockStates.RemoteTerminalLocking);

            if (done == true)
            {
                if (CommunicationDebugLogger.IsDebugEnabled == true)
                {
                    CommunicationDebugLogger.Debug("ServiceToolsModbus GetOneFamily : locked");
                }

                bool needToUpdateGP = false;

                // compute step parameters count
                int stepParametersCount = (totalParametersCount > _FunctionsTransferMaximumCount) ? _FunctionsTransferMaximumCount : totalParametersCount;

                // currentParameterIndex is both the position in the parameters list and the start
                // position sent to READ_FAMILY.
                int currentParameterIndex = 0;
                // for every parameter
                try
                {
                    // Values are read only when the drive's active configuration equals the local
                    // one converted to drive numbering. Otherwise they could land in the wrong
                    // configuration.
                    ConfigurationId remoteConfiguration = GetRemoteActiveConfiguration();
                    ConfigurationId localConfiguration = ConfigurationTools._ConvertPmToDriveConfiguration(GetLocalActiveConfiguration());
                    done = (remoteConfiguration == localConfiguration);
                    if (done)
                    {
                        // inhibateGPUpdate stays set for the whole transfer and is cleared in the
                        // finally block. confId records the parameters manager's active id at the
                        // start.
                        inhibateGPUpdate = true;
                        this.confId = this.Ps2PM.ActiveGPId;

                        ushort[] uploadedParameters = null;
                        needToUpdateGP = true;
                        // Each pass reads at most 26 parameters. Example: 60 parameters give
                        // requests of 26, 26 and 8 starting at positions 0, 26 and 52, and the
                        // loop ends at 60.
                        do
                        {
                            uint parametersReadCount = 0;

                            // compute step parameters count
                            stepParametersCount = (stepParametersCount > _FunctionsTransferMaximumCount) ? _FunctionsTransferMaximumCount : stepParametersCount;

                            // upload family byblocks (stepParametersCount values at a time)
                            if (CommunicationDebugLogger.IsDebugEnabled)
                            {
                                CommunicationDebugLogger.DebugFormat(_ExecuteReadFamilyServiceArgumentsDebugFormat,
                                     _ReadFamilyServiceId,
                                     ConnectionId,
                                     LockId,
                                     familyRank,
                                     currentParameterIndex,
                                     stepParametersCount,
                                     _CommunicationRequestTimeOut);
                            }

                            object[] responses = null;
                            lock (lockObject)
                            {
                                if (HasGlobalCommunicationLoss == false &&
                                    ProtocolsManager.IsInTimeout() == false)
                                {
                                    // READ_FAMILY arguments are the family rank, the start
                                    // position inside the family, and the number of values wanted.
                                    responses = ProtocolsManager.ExecuteCommunicationService(_ReadFamilyServiceId,
                                                                                         ConnectionId,
                                                                                         LockId,
                                                                                         familyRank,
                                                                                         currentParameterIndex,
                                                                                         stepParametersCount,
                                                                                         _CommunicationRequestTimeOut);
                                }
                            }

                            if (CommunicationDebugLogger.IsDebugEnabled)
                            {
                                if (responses != null)
                                {
                                    CommunicationDebugLogger.DebugFormat(_ExecuteCommunicationServiceResultDebugFormat, _ReadFamilyServiceId, responses[0]);
                                }
                                else
                                {
                                    CommunicationDebugLogger.DebugFormat(_ExecuteCommunicationServiceResultDebugFormat, _ReadFamilyServiceId, responses);
                                }
                            }

                            if (responses == null)
                            {
                                CheckAndSetCommunicationLoss();
                            }

                            // Slot 0 is read as the bool outcome. A missing reply, an empty reply
                            // or a false result ends the loop with done false.
                            if (responses == null ||
                                responses.Length < 1 ||
                                !(bool)responses[_ReadFunctionServiceReturnResultIndex])
                            {
                                done = false;

                                if (CommunicationDebugLogger.IsDebugEnabled)
                                {
                                    CommunicationDebugLogger.Debug("ServiceToolsModbus GetOneFamily : read failed");
                                }

                                break;
                            }

                            // get uploaded parameters
                            uploadedParameters = null;
                            if (responses.Length > _ReadFunctionServiceReturnValuesIndex)
                            {
                                uploadedParameters = (ushort[])responses[_ReadFunctionServiceReturnValuesIndex];
                            }

                            if (uploadedParameters != null)
                            {
                                // A short reply shrinks the expected total so the loop cannot go
                                // past what the drive holds. Example: asking 26 and getting 20
                                // lowers the total by 6. The 20 values are still applied, and done
                                // false then ends the loop.
                                if (stepParametersCount != uploadedParameters.Length)
                                {
                                    // update parameter count
                                    totalParametersCount -= (stepParametersCount - uploadedParameters.Length);

                                    // update step parameters count
                                    stepParametersCount = uploadedParameters.Length;

                                    // error
                                    done = false;
                                }

                                if (CommunicationDebugLogger.IsDebugEnabled)
                                {
                                    CommunicationDebugLogger.Debug("ServiceToolsModbus GetOneFamily : start PM replacement");
                                }

                                // Values are matched to parameters by position: parameter
                                // currentParameterIndex + k receives uploadedParameters[k].
                                for (int uploadedValueIndex = currentParameterIndex; (uploadedValueIndex < currentParameterIndex + stepParametersCount); parametersReadCount++, uploadedValueIndex++)
                                {
                                    // replace editable parameters
                                    IParameter parameter = parameters[uploadedValueIndex];
                                    IAttribute editing = parameter.GetAttribute(ATTRIBUTE_EDITING);
                                    // Only parameters with an "editing" attribute that is false
                                    // are overwritten. A parameter being edited, or one without
                                    // that attribute, keeps its local value.
                                    if ((editing != null) &&
                                        (editing.AsBoolean() == false))
                                    {
                                        IAttribute attributeValue = parameter.GetAttribute(ATTRIBUTE_VALUE);
                                        if (attributeValue != null)
                                        {
                                            ushort parameterValue = uploadedParameters[uploadedValueIndex - currentParameterIndex];

                                            // Write access to the parameters manager is requested
                                            // for each value, waiting up to 5000
                                            // (_PmExclusiveAccessWaitTime), and released in
                                            // finally even if ChangeFrom throws. A refusal skips
                                            // that value and marks the upload failed.
                                            bool hasPmWriteAccess = Ps2PM.GetWritingAccess(_PmExclusiveAccessWaitTime);
                                            if (hasPmWriteAccess == true)
                                            {
                                                try
                                                {
                                                    attributeValue.ChangeFrom(this, parameterValue);
                                                }
                                                finally
                                                {
                                                    Ps2PM.ReleaseWritingAccess();
                                                }
                                            }
                                            else
                                            {
                                                if (CommunicationDebugLogger.IsWarnEnabled)
                                                {
                                                    CommunicationDebugLogger.WarnFormat("ServiceToolsModbus GetOneFamily : can not get exclusive PM access for parameter \"{0}\".", attributeValue.Parent.Path);
                                                }

                                                done = false;
                                            }
                                        }
                                    }
                                }

                                if (CommunicationDebugLogger.IsDebugEnabled)
                                {
                                    CommunicationDebugLogger.Debug("ServiceToolsModbus GetOneFamily : end PM replacement");
                                }

                                // Update current family index
                                currentParameterIndex += (int)parametersReadCount;

                                // Update step parameters count
                                stepParametersCount = totalParametersCount - currentParameterIndex;
                            }

                            // Sleeping off
                            Thread.Sleep(_GetOneFamilySleepTime);

                        } // Repeating until family end is reached
                        while ((currentParameterIndex < totalParametersCount) && (uploadedParameters != null) && (done == true) && (HasToStopDataTransfer == false));

                        // This is reached with parameters still unread only when the loop was cut
                        // short. A communication loss fails the upload and skips the model
                        // refresh. A stop request skips the refresh but keeps done as it was.
                        if (currentParameterIndex < totalParametersCount)
                        {
                            if (HasGlobalCommunicationLoss == true)
                            {
                                needToUpdateGP = false;
                                done = false;
                            }
                            else if (HasToStopDataTransfer == true)
                            {
                                needToUpdateGP = false;
                            }
                        }
                    }
                    else
                    {
                        // On a configuration mismatch nothing is read and done stays false. The
                        // local parameters manager is switched to the drive's configuration when
                        // that id is above zero.
                        if (remoteConfiguration > 0)
                        {
                            Ps2PM.SwitchActiveConf(ConfigurationTools._ConvertDriveToPmConfiguration(remoteConfiguration));
                        }
                    }

                }
                finally
                {
                    // The unlock runs on every path after a successful lock, including exceptions
                    // from the reads or the model.
                    inhibateGPUpdate = false;
                    bool unlockStatus = true;
                    if (DeviceIsLocked)
                    {
                        unlockStatus = UnlockDevice();
                    }

                    if (unlockStatus == true)
                    {
                        if (CommunicationDebugLogger.IsDebugEnabled == true)
                        {
                            CommunicationDebugLogger.Debug("ServiceToolsModbus GetOneFamily : unlocked");
                        }
                    }
                    else if (CommunicationDebugLogger.IsDebugEnabled == true)
                    {
                        CommunicationDebugLogger.Debug("ServiceToolsModbus GetOneFamily : unlock failed");
                    }

                    // A failed unlock turns a successful upload into a failure, but never turns a
                    // failure into a success.
                    done = (done == false) ? false : unlockStatus;

                    var localPm = Ps2PM;
                    if (localPm != null)
                    {
                        // UpdateActiveConfParameters runs only when the configurations matched and
                        // the loop was not cut short by a loss or a stop request.
                        if (needToUpdateGP == true)
                        {
                            if (CommunicationDebugLogger.IsDebugEnabled == true)
                            {
                                CommunicationDebugLogger.DebugFormat("GetOneFamily: BEGIN Update conf (Family {0})", familyRank);
                            }
                            localPm.UpdateActiveConfParameters();
                            if (CommunicationDebugLogger.IsDebugEnabled == true)
                            {
                                CommunicationDebugLogger.DebugFormat("GetOneFamily: END Update conf (Family {0})", familyRank);
                            }
                        }
                    }
                }
            }
            else if (CommunicationDebugLogger.IsDebugEnabled == true)
            {
                CommunicationDebugLogger.Debug("ServiceToolsModbus GetOneFamily : lock failed");
            }

            if (CommunicationDebugLogger.IsDebugEnabled == true)
            {
                CommunicationDebugLogger.Debug("ServiceToolsModbus GetOneFamily : end");
            }

            return done;
        }

        /// <summary>
        /// Upload a partial family content.
        /// </summary>
        /// <param name="family">The family to upload.</param>
        /// <param name="context">Context for the family upload.</param>
        /// <returns>Return is always true when context is valid else false.</returns>
        public bool GetOneFamily(IGroup family, GetOneFamilyContext context)
        {
            // Reads at most context.UploadCountStep parameters per call, starting at
            // context.UploadStartIndex, and then moves the cursor forward. Repeated calls walk the
            // whole family.
            bool done = true;

            if ((family != null) && (context != null))
            {
                if (CommunicationDebugLogger.IsDebugEnabled == true)
                {
                    CommunicationDebugLogger.Debug("ServiceToolsModbus GetOneFamily : begin");
                }

                // A finished context, or a step of zero or less, returns false without locking or
                // reading.
                if ((context.UploadFinished == false) && (context.UploadCountStep > 0))
                {
                    AutoResetGlobalCommunicationLoss();

                    // Read family rank
                    IAttribute attributeFamilyRank = family.GetAttribute(ATTRIBUTE_RANK);
                    string valueFamilyRank = attributeFamilyRank.AsString();
                    ushort familyRank = ushort.Parse(valueFamilyRank);

                    // Read family parameters count
                    IList<IParameter> parameters = family.GetParameters();
                    int totalParametersCount = parameters.Count;

                    // The lock and unlock happen on every call, so each slice of the family is
                    // read under its own lock.
                    done &= LockDevice(LockStates.RemoteTerminalLocking);

                    if (done == true)
                    {
                        if (CommunicationDebugLogger.IsDebugEnabled == true)
                        {
                            CommunicationDebugLogger.Debug("ServiceToolsModbus GetOneFamily : locked");
                        }

                        bool needToUpdateGP = false;

                        // This starting value is replaced inside the loop, where the real step is
                        // computed for each request.
                        int stepParametersCount = context.UploadCountStep;

                        // Retrieve current parameter index
                        int currentParameterIndex = context.UploadStartIndex;

                        // compute parameters left count
                        int parametersLeftCount = totalParametersCount - currentParameterIndex;

                        // When nothing is left, the device is unlocked again and nothing is read.
                        if (parametersLeftCount > 0)
                        {
                            // for every parameter
                            try
                            {
                                // Same configuration check as the single-call form. On a mismatch
                                // the cursor is left unchanged.
                                ConfigurationId remoteConfiguration = GetRemoteActiveConfiguration();
                                ConfigurationId localConfiguration = ConfigurationTools._ConvertPmToDriveConfiguration(GetLocalActiveConfiguration());
                                done = (remoteConfiguration == localConfiguration);
                                if (done)
                                {
                                    inhibateGPUpdate = true;
                                    this.confId = this.Ps2PM.ActiveGPId;
                                    ushort[] uploadedParameters = null;
                                    needToUpdateGP = true;

                                    int parametersUploadedCount = 0;

                                    do
                                    {
                                        // Updating parameter count to upload
                                        parametersLeftCount = totalParametersCount - currentParameterIndex;

                                        // compute step parameters count
                                        stepParametersCount = (parametersLeftCount > _FunctionsTransferMaximumCount) ? _FunctionsTransferMaximumCount : parametersLeftCount;
                                        // The step is the smallest of the parameters left, 26, the
                                        // per-call cap, and what remains of this call's budget.
                                        // Example: cap 40 and 100 parameters from position 0 give
                                        // requests of 26 and then min(74, 26, 40 - 26) = 14,
                                        // ending this call at position 40.
                                        stepParametersCount = (stepParametersCount > context.UploadCountStep) ? context.UploadCountStep : stepParametersCount;
                                        int stepParametersCountToSend = context.UploadCountStep - (currentParameterIndex - context.UploadStartIndex);
                                        stepParametersCount = (stepParametersCount > stepParametersCountToSend) ? stepParametersCountToSend : stepParametersCount;

                                        uint parametersReadCount = 0;

                                        // upload family byblocks (stepParametersCount values at a time)
                                        if (CommunicationDebugLogger.IsDebugEnabled)
                                        {
                                             CommunicationDebugLogger.DebugFormat(_ExecuteReadFamilyServiceArgumentsDebugFormat,
                                                 _ReadFamilyServiceId,
                                                 ConnectionId,
                                                 LockId,
                                                 familyRank,
                                                 currentParameterIndex,
                                                 stepParametersCount,
                                                 _CommunicationRequestTimeOut);
                                        }

                                        object[] responses = null;
                                        lock (lockObject)
                                        {
                                            if (HasGlobalCommunicationLoss == false &&
                                                ProtocolsManager.IsInTimeout() == false)
                                            {
                                                responses = ProtocolsManager.ExecuteCommunicationService(_ReadFamilyServiceId,
                                                                                                     ConnectionId,
                                                                                                     LockId,
                                                                                                     familyRank,
                                                                                                     currentParameterIndex,
                                                                                                     stepParametersCount,
                                                                                                     _CommunicationRequestTimeOut);
                                            }
                                        }

                                        if (CommunicationDebugLogger.IsDebugEnabled)
                                        {
                                            if (responses != null)
                                            {
                                                CommunicationDebugLogger.DebugFormat(_ExecuteCommunicationServiceResultDebugFormat, _ReadFamilyServiceId, responses[0]);
                                            }
                                            else
                                            {
                                                CommunicationDebugLogger.DebugFormat(_ExecuteCommunicationServiceResultDebugFormat, _ReadFamilyServiceId, responses);
                                            }
                                        }

                                        if (responses == null)
                                        {
                                            CheckAndSetCommunicationLoss();
                                        }

                                        if (responses == null ||
                                            responses.Length < 1 ||
                                            !(bool)responses[_ReadFunctionServiceReturnResultIndex])
                                        {
                                            done = false;

                                            if (CommunicationDebugLogger.IsDebugEnabled)
                                            {
                                                CommunicationDebugLogger.Debug("ServiceToolsModbus GetOneFamily : read failed");
                                            }

                                            break;
                                        }

                                        // get uploaded parameters
                                        uploadedParameters = null;
                                        if (responses.Length > _ReadFunctionServiceReturnValuesIndex)
                                        {
                                            uploadedParameters = (ushort[])responses[_ReadFunctionServiceReturnValuesIndex];
                                        }

                                        if (uploadedParameters != null)
                                        {
                                            // As in the single-call form, a short reply shrinks
                                            // the total, applies the values received, and marks
                                            // the call failed.
                                            if (stepParametersCount != uploadedParameters.Length)
                                            {
                                                // update parameter count
                                                totalParametersCount -= (stepParametersCount - uploadedParameters.Length);

                                                // update step parameters count
                                                stepParametersCount = uploadedParameters.Length;

                                                // error
                                                done = false;
                                            }

                                            if (CommunicationDebugLogger.IsDebugEnabled)
                                            {
                                                CommunicationDebugLogger.Debug("ServiceToolsModbus GetOneFamily : start PM replacement");
                                            }

                                            for (int uploadedValueIndex = currentParameterIndex; (uploadedValueIndex < currentParameterIndex + stepParametersCount); parametersReadCount++, uploadedValueIndex++)
                                            {
                                                // replace editable parameters
                                                IParameter parameter = parameters[uploadedValueIndex];
                                                IAttribute editing = parameter.GetAttribute(ATTRIBUTE_EDITING);
                                                if ((editing != null) &&
                                                    (editing.AsBoolean() == false))
                                                {
                                                    IAttribute attributeValue = parameter.GetAttribute(ATTRIBUTE_VALUE);
                                                    if (attributeValue != null)
                                                    {
                                                        ushort parameterValue = uploadedParameters[uploadedValueIndex - currentParameterIndex];

                                                        bool hasPmWriteAccess = Ps2PM.GetWritingAccess(_PmExclusiveAccessWaitTime);
                                                        if (hasPmWriteAccess == true)
                                                        {
                                                            try
                                                            {
                                                                attributeValue.ChangeFrom(this, parameterValue);
                                                            }
                                                            finally
                                                            {
                                                                Ps2PM.ReleaseWritingAccess();
                                                            }
                                                        }
                                                        else
                                                        {
                                                            if (CommunicationDebugLogger.IsWarnEnabled)
                                                            {
                                                                CommunicationDebugLogger.WarnFormat("ServiceToolsModbus GetOneFamily : can not get exclusive PM access for parameter \"{0}\".", attributeValue.Parent.Path);
                                                            }

                                                            done = false;
                                                        }
                                                    }
                                                }
                                            }

                                            if (CommunicationDebugLogger.IsDebugEnabled)
                                            {
                                                CommunicationDebugLogger.Debug("ServiceToolsModbus GetOneFamily : end PM replacement");
                                            }

                                            // Update current family index
                                            currentParameterIndex += (int)parametersReadCount;

                                            // Update step parameters count
                                            stepParametersCount = totalParametersCount - currentParameterIndex;

                                            // Update incremental parameter count uploaded
                                            parametersUploadedCount += (int)parametersReadCount;
                                        }

                                        // Sleeping off
                                        Thread.Sleep(_GetOneFamilySleepTime);

                                    } // Repeating until family end is reached
                                    // Besides the single-call conditions, the loop also stops once
                                    // this call has read its budget of UploadCountStep parameters.
                                    while ((parametersUploadedCount < context.UploadCountStep) &&
                                        (currentParameterIndex < totalParametersCount) &&
                                        (uploadedParameters != null) &&
                                        (done == true) &&
                                        (HasToStopDataTransfer == false));

                                    // The cursor advances by the parameters actually read,
                                    // including the partial count of a short reply. The next call
                                    // resumes at that position.
                                    context.UploadStartIndex = currentParameterIndex;
                                    if (currentParameterIndex >= totalParametersCount)
                                    {
                                        // UploadFinished is set only on this transfer path. The
                                        // "nothing left" path below unlocks without setting it.
                                        context.UploadFinished = true;
                                    }

                                    // The early-stop checks apply only when the call ended before
                                    // both its budget and the family end were reached.
                                    if ((parametersUploadedCount < context.UploadCountStep) &&
                                        (currentParameterIndex < totalParametersCount))
                                    {
                                        if (HasGlobalCommunicationLoss == true)
                                        {
                                            needToUpdateGP = false;
                                            done = false;
                                        }
                                        else if (HasToStopDataTransfer == true)
                                        {
                                            needToUpdateGP = false;
                                        }
                                    }
                                }
                                else
                                {
                                    if (remoteConfiguration > 0)
                                    {
                                        Ps2PM.SwitchActiveConf(ConfigurationTools._ConvertDriveToPmConfiguration(remoteConfiguration));
                                    }
                                }

                            }
                            finally
                            {
                                inhibateGPUpdate = false;
                                bool unlockStatus = true;
                                if (DeviceIsLocked)
                                {
                                    unlockStatus = UnlockDevice();
                                }

                                if (unlockStatus == true)
                                {
                                    if (CommunicationDebugLogger.IsDebugEnabled == true)
                                    {
                                        CommunicationDebugLogger.Debug("ServiceToolsModbus GetOneFamily : unlocked");
                                    }
                                }
                                else if (CommunicationDebugLogger.IsDebugEnabled == true)
                                {
                                    CommunicationDebugLogger.Debug("ServiceToolsModbus GetOneFamily : unlock failed");
                                }
                                done = (done == false) ? false : unlockStatus;

                                var localPm = Ps2PM;
                                if (localPm != null)
                                {
                                    if (needToUpdateGP == true)
                                    {
                                        if (CommunicationDebugLogger.IsDebugEnabled == true)
                                        {
                                            CommunicationDebugLogger.DebugFormat("GetOneFamily: BEGIN Update conf (Family {0})", familyRank);
                                        }
                                        localPm.UpdateActiveConfParameters();
                                        if (CommunicationDebugLogger.IsDebugEnabled == true)
                                        {
                                            CommunicationDebugLogger.DebugFormat("GetOneFamily: END Update conf (Family {0})", familyRank);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // With no parameters left, the fresh lock is released at once, and the
                            // unlock result becomes the return value.
                            done = UnlockDevice();
                        }
                    }
                    else if (CommunicationDebugLogger.IsDebugEnabled == true)
                    {
                        CommunicationDebugLogger.Debug("ServiceToolsModbus GetOneFamily : lock failed");
                    }
                }
                else
                {
                    done = false;
                }

                if (CommunicationDebugLogger.IsDebugEnabled == true)
                {
                    CommunicationDebugLogger.Debug("ServiceToolsModbus GetOneFamily : end");
                }
            }

            return done;
        }

        /// <summary>
        /// Reads selected parameters of a family and returns id-to-value pairs. Positions close
        /// together are read in one READ_FAMILY exchange, and isolated ones are read through
        /// READ_PARAMETER. It returns null when any read, the connection, or a stop or loss fails
        /// the transfer.
        /// </summary>
        public override Dictionary<string, object> ReadParametersFromFamily(IList<string> parameterIds, IGroup familyGroup)
        {

            AutoResetGlobalCommunicationLoss();

            Dictionary<string, object> paramValues = new Dictionary<string, object>();
            bool done = true;

            // Sort sames address parameters
            // create dictionary of  { param unique ID => {function number , function index}}
            // sort dictionary in a list : [(num1, ind1),(num2, ind2),...]
            IList<SortedParameter> sortedParameters = new List<SortedParameter>();

            uint position = 0;
            // The family list is walked in order, so sortedParameters ends in ascending position
            // order, which the grouping below relies on. Ids not found in the family are skipped.
            for (position = 0; position < familyGroup.GetParameters().Count; position++)
            {
                if (parameterIds.Contains(familyGroup.GetParameters()[(int)position].Id))
                {
                    sortedParameters.Add(new SortedParameter(familyGroup.GetParameters()[(int)position].Id, position));
                }
            }

                if (sortedParameters.Count != 0)
                {
                    uint begin = 0;
                    uint end = 0;
                    uint param1_position = 0;
                    uint param2_position = 0;

                    // The connection and lock are managed by ConnectionManagerTool for the whole
                    // loop. A failed connect leaves done false, so the loop never runs.
                    ConnectionManagerTool connectionTool = new ConnectionManagerTool(this, LockStates.RemoteTerminalLocking);
                    done &= connectionTool.Connect();

                    try
                    {
                        while ((begin < sortedParameters.Count) && (done == true) &&
                                (HasToStopDataTransfer == false))
                        {
                            // Groups are built from begin while positions stay within 26 of the
                            // first. Example: positions 3, 10 and 40 give a block of list entries
                            // 0-1 (positions 3 to 10), then entry 2 on its own.
                            param1_position = sortedParameters[(int)begin].parameterPosition;
                            uint i = begin;
                            int deltaAddress = 0;

                            for (i = begin; i < sortedParameters.Count; i++)
                            {
                                param2_position = sortedParameters[(int)i].parameterPosition;
                                deltaAddress = (int)(param2_position - param1_position);


                                // A parameter 26 or more positions past the group's first one
                                // starts a new group. The first parameter has a distance of 0, so
                                // end never falls below begin.
                                if (deltaAddress >= _FunctionsTransferMaximumCount)
                                {
                                    end = i - 1;
                                    break;
                                }

                                end = i;
                            }

                            // A lone parameter is read through UploadParameterValueAsObject at its
                            // Modbus address rather than through READ_FAMILY. A null value fails
                            // the whole call.
                            if (begin == end)
                            {
                                if (CommunicationDebugLogger.IsDebugEnabled)
                                {
                                    CommunicationDebugLogger.DebugFormat(_OneParameterToUpload, sortedParameters[(int)begin].parameterId);
                                }

                                object objParamValue = null;
                                objParamValue = UploadParameterValueAsObject(familyGroup.GetParameter(sortedParameters[(int)begin].parameterId));

                                if (objParamValue != null)
                                {
                                    paramValues.Add(sortedParameters[(int)begin].parameterId, objParamValue);
                                }
                                else
                                {
                                    done = false;
                                }
                            }
                            else
                            {
                                if (CommunicationDebugLogger.IsDebugEnabled)
                                {
                                    CommunicationDebugLogger.DebugFormat(_UploadAnOptimizedBlockParameter, begin, end, (end - begin + _IndexToCountOffset));
                                }

                                // Two or more parameters are read as one family span from the
                                // first position to the last, and only the listed ones are kept.
                                Dictionary<string, object> uploadedParameters = UserDefinedBlockUpload(familyGroup, (int)begin, (int)end, sortedParameters);
                                if (uploadedParameters != null)
                                {
                                    foreach (var uploadedParameter in uploadedParameters)
                                    {
                                        // An id already present keeps its first value.
                                        if (!paramValues.ContainsKey(uploadedParameter.Key))
                                        {
                                            paramValues.Add(uploadedParameter.Key, uploadedParameter.Value);
                                        }
                                    }
                                }
                                else
                                {
                                    done = false;
                                }

                            }

                            // The next group starts right after the last entry of this one.
                            begin = end + 1;
                            if (begin >= sortedParameters.Count)
                            {
                                break;
                            }

                            // Sleeping off
                            Thread.Sleep(_ReadParametersFromFamilySleepTime);
                        }

                        // Stopping with entries left means a loss or a stop request. Either case
                        // makes the result null.
                        if (begin < sortedParameters.Count)
                        {
                            if (HasGlobalCommunicationLoss == true)
                            {
                                done = false;
                            }
                            else if (HasToStopDataTransfer == true)
                            {
                                done = false;
                            }
                        }
                    }
                    finally
                    {
                        // The device is unlocked and disconnected even when a read throws.
                        connectionTool.Disconnect();
                    }
                }

            return (done == false)? null : paramValues;
        }

        /// <summary>
        /// Reads one READ_FAMILY span covering list entries listIndexBegin to listIndexEnd and
        /// returns their values by id. It connects and locks through its own ConnectionManagerTool
        /// and returns null on any failure, including a failed disconnect.
        /// </summary>
        protected Dictionary<string, object> UserDefinedBlockUpload(
            IGroup family,
            int listIndexBegin,
            int listIndexEnd,
            IList<SortedParameter> sortedParameterList)
        {
            bool done = true;

            int requestSize = 0;

            ushort familyRank = 0;

            Dictionary<string, object> uploadedParameters = new Dictionary<string, object>();

            //Read family rank
            IAttribute attributeFamilyRank = family.GetAttribute(ATTRIBUTE_RANK);
            string valueFamilyRank = attributeFamilyRank.AsString();
            // ushort.Parse throws for a non-numeric or too-large rank, before any connection is
            // made.
            familyRank = ushort.Parse(valueFamilyRank);

            ConnectionManagerTool connectionTool = new ConnectionManagerTool(this, LockStates.RemoteTerminalLocking);
            done &= connectionTool.Connect();

            if (done == true)
            {
                try
                {
                    // The request spans every position between the first and the last selected
                    // one. Example: positions 3 and 10 give 10 - 3 + 1 = 8 values, with the
                    // unselected positions in between read and discarded.
                    requestSize = (int)sortedParameterList[listIndexEnd].parameterPosition - (int)sortedParameterList[listIndexBegin].parameterPosition + _IndexToCountOffset;

                    // upload family byblocks
                    object[] responses = null;
                    lock (lockObject)
                    {
                        if (HasGlobalCommunicationLoss == false &&
                            ProtocolsManager.IsInTimeout() == false)
                        {
                            if (CommunicationDebugLogger.IsDebugEnabled)
                            {
                                CommunicationDebugLogger.DebugFormat(_ExecuteReadFamilyServiceArgumentsDebugFormat,
                                     _ReadFamilyServiceId,
                                     ConnectionId,
                                     LockId,
                                     family.Id,
                                     sortedParameterList[listIndexBegin].parameterPosition,
                                     requestSize,
                                     _CommunicationRequestTimeOut);
                            }

                            responses = ProtocolsManager.ExecuteCommunicationService(_ReadFamilyServiceId,
                                                                                     ConnectionId,
                                                                                     LockId,
                                                                                     familyRank,
                                                                                     sortedParameterList[listIndexBegin].parameterPosition,
                                                                                     requestSize,
                                                                                     _CommunicationRequestTimeOut);
                            if (CommunicationDebugLogger.IsDebugEnabled)
                            {
                                if (responses != null)
                                {
                                    CommunicationDebugLogger.DebugFormat(_ExecuteCommunicationServiceResultDebugFormat, _ReadFamilyServiceId, responses[0]);
                                }
                                else
                                {
                                    CommunicationDebugLogger.DebugFormat(_ExecuteCommunicationServiceResultDebugFormat, _ReadFamilyServiceId, responses);
                                }
                            }
                        }
                    }

                    if (responses == null)
                    {
                        CheckAndSetCommunicationLoss();
                    }

                    // Slot 0 is read as the bool outcome of the family read. A missing or false
                    // outcome marks the block failed.
                    if (responses == null ||
                        responses.Length < 1 ||
                        !(bool)responses[_ReadFunctionServiceReturnResultIndex])
                    {
                        done = false;

                        if (CommunicationDebugLogger.IsDebugEnabled)
                        {
                            CommunicationDebugLogger.Debug("ServiceToolsModbus UserDefinedBlockUpload : read failed");
                        }
                    }

                    // get uploaded parameters
                    ushort[] uploadedValues = null;
                    // Checking done first keeps Length from being read on a null response.
                    if (done == true && responses.Length > _ReadFunctionServiceReturnValuesIndex)
                    {
                        uploadedValues = (ushort[])responses[_ReadFunctionServiceReturnValuesIndex];
                    }

                    if (uploadedValues != null)
                    {

                        int i = 0;
                        uploadedParameters.Clear();

                        for (i = 0; i <= listIndexEnd - listIndexBegin; i++)
                        {
                            IParameter parameter = family.GetParameter(sortedParameterList[listIndexBegin + i].parameterId);

                            // Each selected parameter takes the value at its distance from the
                            // span start. For positions 3 and 10, position 10 reads
                            // uploadedValues[7].
                            uint deltaPosition = sortedParameterList[listIndexBegin + i].parameterPosition - sortedParameterList[listIndexBegin].parameterPosition;

                            ushort parameterValue = uploadedValues[(int)deltaPosition];

                            uploadedParameters.Add(parameter.Id, parameterValue);
                        }
                    }

                }
                finally
                {
                    // The disconnect runs even when the read throws. A failed disconnect turns a
                    // successful block into a null result.
                    bool disconnectSuccess = connectionTool.Disconnect();
                    done = done ? disconnectSuccess : false;
                }
            }

            return done ? uploadedParameters : null;
        }

        /// <summary>
        /// Sorts and splits the parameters into consecutive Modbus address blocks and uploads each
        /// one. Every block is tried even after one fails, and the result is true only if all
        /// succeed.
        /// </summary>
        public override bool UploadParametersByBlocks(IList<IParameter> parameters)
        {
            bool done = true;

            List<List<IParameter>> parameterBlocks = _CreateBlocksOfParameters(parameters);
            foreach (var block in parameterBlocks)
            {
                done &= UploadOneBlockOfParameters(block);
            }

            return done;
        }

        /// <summary>
        /// Converts the "mbAddress" attribute value with Convert.ToUInt16, which throws for values
        /// outside 0-65535 or text that is not a number.
        /// </summary>
        public static ushort _GetMBAddress(IParameter param)
        {
            IAttribute p_attr = param.GetAttribute(ATTRIBUTE_MODBUS_ADDRESS);

            return Convert.ToUInt16(p_attr.AsObject());
        }

        /// <summary>
        /// Convert.ToInt32 followed by a ushort cast. In an unchecked context a value of -1 becomes
        /// 65535, and 70000 wraps to 4464.
        /// </summary>
        public static ushort _GetParameterValue(IParameter param)
        {
            IAttribute p_attr = param.GetAttribute(ATTRIBUTE_VALUE);

            return (ushort)Convert.ToInt32(p_attr.AsObject());
        }

        /// <summary>
        /// Comparison used by List.Sort to order parameters by Modbus address.
        /// </summary>
        private static int _CompareByMBAddress(IParameter param1, IParameter param2)
        {
            ushort adr1 = _GetMBAddress(param1);
            ushort adr2 = _GetMBAddress(param2);

            return adr1.CompareTo(adr2);
        }

        /// <summary>
        /// Splits parameters into runs of consecutive Modbus addresses, each at most 61 long.
        /// Example: addresses 10, 11, 12 and 20 give [10, 11, 12] and [20]. Seventy consecutive
        /// addresses give blocks of 61 and 9. The caller's list is copied before sorting and is
        /// left unchanged.
        /// </summary>
        public static List<List<IParameter>> _CreateBlocksOfParameters(IList<IParameter> parameters)
        {
            List<List<IParameter>> blocks = new List<List<IParameter>>();
            List<IParameter> currentSubList = null;
            IParameter prevParam = null;
            List<IParameter> sortedList = new List<IParameter>(parameters);

            // sort the list by MOdbus Address
            sortedList.Sort(_CompareByMBAddress);

            foreach (IParameter p in sortedList)
            {
                // A new block starts at the first parameter, at any gap, at a repeated address
                // (which is not prev + 1), or when the current block reaches 61 entries.
                if (prevParam == null || _GetMBAddress(p) != _GetMBAddress(prevParam) + 1 || currentSubList.Count >= _MAX_BLOCK_SIZE)
                {
                    currentSubList = new List<IParameter>();
                    blocks.Add(currentSubList);
                }

                currentSubList.Add(p);

                prevParam = p;
            }

            return blocks;
        }

        /// <summary>
        /// Reads a block in one READ_PARAMETER exchange starting at the first parameter's address.
        /// The block must be non-empty and hold strictly consecutive addresses. An empty block
        /// throws on block[0], and the exception is caught, returning false.
        /// </summary>
        public override bool UploadOneBlockOfParameters(IList<IParameter> block)
        {
            bool success = false;
            try
            {
                ushort start = _GetMBAddress(block[0]);
                ushort size = (ushort)block.Count;

                // The word count equals the number of parameters, so each parameter receives one
                // 16-bit word.
                ushort[] values = ReadMultipleParameters(start, size);

                if (values != null)
                {
                    int pos = 0;
                    // inhibateGPUpdate is set while the values are applied and cleared after the
                    // catch on every path. confId records the active id at the start.
                    inhibateGPUpdate = true;
                    this.confId = this.Ps2PM.ActiveGPId;

                    foreach (IParameter p in block)
                    {
                        IAttribute p_attrVal = p.GetAttribute(ATTRIBUTE_VALUE);
                        IAttribute p_attrEditing = p.GetAttribute(ATTRIBUTE_EDITING);
                        ushort val = values[pos];

                        // Each parameter must sit at the running address start + pos. A mismatch
                        // throws, is caught below, and returns false, but the parameters before it
                        // have already been changed.
                        if (_GetMBAddress(p) != start)
                        {
                            // This should not happen at all, but here to be safe
                            throw new Exception("MODBUS addresses are not consecutive");
                        }

                        // As in the family uploads, only parameters whose "editing" attribute is
                        // false receive the read value.
                        if (p_attrEditing != null && p_attrEditing.AsBoolean() == false)
                        {
                            p_attrVal.ChangeFrom(this, val);
                        }

                        start++;
                        pos++;
                    }
                    success = true;
                }
            }
            catch (Exception e)
            {
                string msg = string.Format(CultureInfo.InvariantCulture, "{0}-{1} : error : exception \"{2}\" : \"{3}\".", GetType().FullName,
                            _FunctionNameUploadOneBlockOfParameters, e.GetType().FullName, e.Message);

            }

            inhibateGPUpdate = false;

            return success;
        }

        /// <summary>
        /// Reads nbOfRegisters words at startAdd and decodes the reply text four hexadecimal
        /// characters per word. Example: two words with text "000A0014" give {10, 20}. A reply too
        /// short for the count, or any other exception, returns null.
        /// </summary>
        public override ushort[] ReadMultipleParameters(ushort startAdd, ushort nbOfRegisters)
        {
            ushort[] values = null;

            try
            {
                // The loss and time-out checks are made before taking the lock, and only the
                // service call itself runs inside it.
                if (HasGlobalCommunicationLoss == false &&
                    ProtocolsManager.IsInTimeout() == false)
                {
                    object[] responses;
                    lock (lockObject)
                    {
                        responses = ProtocolsManager.ExecuteCommunicationService(_ReadParameterServiceId,
                                                                                 ConnectionId,
                                                                                 startAdd,
                                                                                 nbOfRegisters,
                                                                                 _CommunicationRequestTimeOut);
                    }
                    if (responses != null)
                    {
                        values = new ushort[nbOfRegisters];

                        // Slot 1 is taken as text without comparing slot 0 with ConnectionId,
                        // unlike UploadParameterValueFromAddressAsString.
                        string valuesS = (string)responses[_ReadParameterServiceReturnDataIndex];
                        for (int i = 0; i < nbOfRegisters; i++)
                        {
                            string valueS = valuesS.Substring(i * 4, 4);
                            values[i] = ushort.Parse(valueS, NumberStyles.HexNumber);

                        }
                    }
                    else
                    {
                        CheckAndSetCommunicationLoss();
                    }
                }
            }
            catch (Exception e)
            {
                string msg = string.Format(CultureInfo.InvariantCulture, "{0}-{1} : error : exception \"{2}\" : \"{3}\".", GetType().FullName,
                    _FunctionNameReadMultipleParameters, e.GetType().FullName, e.Message);

                values = null;
            }

            return values;
        }

        #region write methods

        /// <summary>
        /// Write functions with address.
        /// </summary>
        /// <param name="startAddress">Start function address.</param>
        /// <param name="functionsCount">The functions count to write from <paramref name="startAddress"/> function.</param>
        /// <param name="values">The functions values.</param>
        /// <returns>True if functions written, else false.</returns>
        protected bool WriteFunctionsWithAddress(FunctionAddress startAddress, ushort functionsCount, ushort[] values)
        {
            // Writes functionsCount words from startAddress in one WRITE_FUNCTION exchange. It
            // requires non-null arguments, at least functionsCount values, a locked device and a
            // non-null lock id. Otherwise it returns false without sending.
            bool done = false;

            // checking parameters
            if ((startAddress != null) && (values != null))
            {
                // checking values count
                if (values.Length >= functionsCount)
                {
                    // checking that device is locked
                    if (DeviceIsLocked)
                    {
                        // get start function and function index
                        ushort startFunction = startAddress.Function;
                        ushort startFunctionIndex = startAddress.FunctionIndex;

                        try
                        {
                            // debug info
                            if (CommunicationDebugLogger.IsDebugEnabled)
                            {

                                CommunicationDebugLogger.DebugFormat(_ExecuteWriteFunctionServiceArgumentsDebugFormat,
                                    _WriteFunctionServiceId,
                                    ConnectionId,
                                    LockId,
                                    startFunction,
                                    startFunctionIndex,
                                    _WriteFunctionWithAddressDataSendSize,
                                    ConvertArrayToStringForDebug(values),
                                    _CommunicationRequestTimeOut);
                            }

                            object[] responses = null;
                            lock (lockObject)
                            {
                                // The lock id is read inside the lock, so the value checked is the
                                // one sent. A null lock id means no request goes out.
                                ushort lockId = LockId;
                                if ((HasGlobalCommunicationLoss == false) &&
                                    (ProtocolsManager.IsInTimeout() == false) &&
                                    (lockId != ConnectionToolsModbus._NullLockId))
                                {
                                    // write functions
                                    responses = ProtocolsManager.ExecuteCommunicationService(_WriteFunctionServiceId,
                                                                                             ConnectionId,
                                                                                             lockId,
                                                                                             startFunction,
                                                                                             startFunctionIndex,
                                                                                             functionsCount,
                                                                                             values,
                                                                                             _CommunicationRequestTimeOut);
                                }
                            }

                            // debug info
                            if (CommunicationDebugLogger.IsDebugEnabled)
                            {
                                if (responses != null)
                                {
                                     CommunicationDebugLogger.DebugFormat(_ExecuteCommunicationServiceResultDebugFormat,
                                        _WriteFunctionServiceId, responses[0]);
                                }
                                else
                                {
                                    CommunicationDebugLogger.DebugFormat(_ExecuteCommunicationServiceResultDebugFormat,
                                        _WriteFunctionServiceId, responses);
                                }
                            }

                            // The result is true only when slot 0 exists and holds true. A
                            // non-bool slot 0 leaves done false.
                            if (responses != null)
                            {
                                // check that response contains required results
                                if ((responses.Length > 0) &&
                                    (responses.Length > _WriteFunctionServiceReturnResultIndex))
                                {
                                    // retrieve return result
                                    if (responses[_WriteFunctionServiceReturnResultIndex] is bool)
                                    {
                                        done = (bool)responses[_WriteFunctionServiceReturnResultIndex];
                                    }
                                }
                            }
                            else
                            {
                                // As with reads, a skipped or empty write is passed to
                                // CheckAndSetCommunicationLoss.
                                CheckAndSetCommunicationLoss();
                            }
                        }
                        catch (Exception e)
                        {
                            // trace exception
                            string msg = string.Format(CultureInfo.InvariantCulture, "{0}-{1} : error : exception \"{2}\" : \"{3}\".", GetType().FullName,
                                _WriteFunctionServiceId, e.GetType().FullName, e.Message);
                            string msg2 = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotWriteFunctions,
                                /*0*/GetType().FullName,
                                /*1*/ _WriteFunctionServiceId,
                                /*2*/ functionsCount,
                                /*3*/ startFunctionIndex,
                                /*4*/ startFunction);
                        }
                    }
                }
                else if (CommunicationDebugLogger.IsErrorEnabled)
                {
                    // debug message
                    string msg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgValuesCountDifferFromFunctionsCount,
                        /*0*/GetType().FullName,
                        /*1*/ _FunctionNameWriteFunctionsWithAddress,
                        /*2*/ values.Length,
                        /*3*/ functionsCount);
                    CommunicationDebugLogger.Error(msg);
                }
            }
            else if (CommunicationDebugLogger.IsErrorEnabled)
            {
                // debug message
                string msg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgParameterCanNotBeNull,
                    /*0*/GetType().FullName,
                    /*1*/ _FunctionNameWriteFunctionsWithAddress,
                    /*2*/ _ParameterNameStartAddress);
                CommunicationDebugLogger.Error(msg);
            }

            return done;
        }

        /// <summary>
        /// Wraps one value in a one-element array and writes it at the given FunctionAddress. Any
        /// other address type returns false.
        /// </summary>
        public override bool WriteFunctionWithAddress(object address, ushort value)
        {
            bool done = false;

            AutoResetGlobalCommunicationLoss();

            if (DeviceIsLocked)
            {
                FunctionAddress functionAddress = address as FunctionAddress;
                if (functionAddress != null)
                {
                    ushort[] values = new ushort[] { value };
                    done = WriteFunctionsWithAddress(functionAddress, _WriteFunctionWithAddressDataSendSize, values);
                }
                else
                {
                    // debug message
                    string msg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotRetrieveValueOfTypeFromArgument,
                        /*0*/GetType().FullName,
                        /*1*/ _FunctionNameWriteFunctionWithAddress,
                        /*2*/ typeof(FunctionAddress),
                        /*3*/ _ParameterNameAddress);
                }
            }

            return done;
        }

        /// <summary>
        /// Writes one word at the function and index taken from the parameter. Exceptions are
        /// caught and return false.
        /// </summary>
        public override bool WriteFunction(IParameter parameter, ushort value)
        {
            bool done = false;

            if (DeviceIsLocked)
            {
                try
                {
                    done = WriteFunctionWithAddress(new FunctionAddress(parameter), value);
                }
                catch (Exception e)
                {
                    string msg = string.Format(CultureInfo.InvariantCulture, "{0}-{1} : error : exception \"{2}\" : \"{3}\".",
                    /*0*/ GetType().FullName,
                    /*1*/ _FunctionNameWriteFunction,
                    /*2*/ e.GetType().FullName,
                    /*3*/ e.Message);
                    string msg2 = string.Format(CultureInfo.InvariantCulture, _ErrorMsgCanNotWriteFunctionForParameter,
                        /*0*/ GetType().FullName,
                        /*1*/ _FunctionNameWriteFunction,
                        /*2*/ parameter.Path);
                }
            }

            return done;
        }

        /// <summary>
        /// Writes, for each parameter, the value from
        /// ParametersManagerTools._GetParameterDefaultUShortValue, grouped into runs of consecutive
        /// function indexes.
        /// </summary>
        public override bool WriteFunctions(IList<IParameter> parameters)
        {
            bool done = false;

            if ((DeviceIsLocked) && (parameters != null))
            {
                // compute values count
                int parametersCount = parameters.Count;

                // create address and value lists
                List<object> functionAddresses = new List<object>();
                List<ushort> values = new List<ushort>();

                // fill lists
                for (int parameterIndex = 0; parameterIndex < parametersCount; parameterIndex++)
                {
                    IParameter parameter = parameters[parameterIndex];
                    FunctionAddress functionAddress = new FunctionAddress(parameter);

                    // store function address
                    functionAddresses.Add(functionAddress);

                    // store value
                    ushort value = ParametersManagerTools._GetParameterDefaultUShortValue(parameter);
                    values.Add(value);
                }

                // write values
                done = WriteFunctionsWithAddress(functionAddresses, values);
            }

            return done;
        }

        /// <summary>
        /// Pairs addresses with values by position and writes them in runs of consecutive indexes.
        /// Extra values beyond the address count are ignored. Example: function 3 with indexes 4,
        /// 5, 6 and 9 gives one write of 3 words from index 4 and a second write of 1 word at index
        /// 9.
        /// </summary>
        public override bool WriteFunctionsWithAddress(IList<object> addresses, IList<ushort> values)
        {
            bool done = false;

            // Reset first so that a recoverable loss does not block the writes below.
            AutoResetGlobalCommunicationLoss();

            if ((DeviceIsLocked) && (addresses != null) && (values != null))
            {
                // checking collections count
                if (addresses.Count <= values.Count)
                {
                    // sort functions addresses
                    IDictionary<ushort, LinkedList<FunctionAddress>> sortedFunctions = SortFunctionsWithAddress(addresses);

                    // checking there are addresses to upload
                    if (sortedFunctions.Count != 0)
                    {
                        // create function value dictionnary
                        Dictionary<FunctionAddress, ushort> functionValues = new Dictionary<FunctionAddress, ushort>();

                        // fill function value dictionary
                        int functionsCount = addresses.Count;
                        for (int functionIndex = 0; functionIndex < functionsCount; functionIndex++)
                        {
                            // Every element must be a FunctionAddress, because the cast throws
                            // otherwise. The same instance listed twice makes Dictionary.Add
                            // throw, since keys are per instance.
                            functionValues.Add((FunctionAddress)addresses[functionIndex], values[functionIndex]);
                        }

                        // create download sorted functions range launcher
                        var transferLauncher = new DownloadSortedFunctionsRangeLauncher(functionValues, this);
                        // Non-consecutive transfer is disabled for writes, so every WRITE_FUNCTION
                        // covers only indexes that have a value.
                        transferLauncher.DebugLogger = CommunicationDebugLogger;

                        // transfer functions
                        done = TransferSortedFunctionsWithAddress(sortedFunctions, transferLauncher, false);
                    }
                }
                else if (CommunicationDebugLogger.IsErrorEnabled)
                {
                    // debug message
                    string msg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgValuesCountDifferFromFunctionsCount,
                        /*0*/GetType().FullName,
                        /*1*/ _FunctionNameWriteFunctionsWithAddress,
                        /*2*/ values.Count,
                        /*3*/ addresses.Count);
                    CommunicationDebugLogger.Error(msg);
                }
            }

            return done;
        }

        /// <summary>
        /// Builds a FunctionAddress for each parameter and writes the given values in the same
        /// order. There must be at least as many values as parameters.
        /// </summary>
        public override bool WriteFunctions(IList<IParameter> parameters, IList<ushort> values)
        {
            bool done = false;

            if ((DeviceIsLocked) && (parameters != null) && (values != null))
            {
                // checking collections count
                if (parameters.Count <= values.Count)
                {
                    // compute parameter count
                    int parametersCount = parameters.Count;

                    // create addresses list
                    List<object> functionAddresses = new List<object>();

                    // fill list
                    for (int parameterIndex = 0; parameterIndex < parametersCount; parameterIndex++)
                    {
                        IParameter parameter = parameters[parameterIndex];
                        FunctionAddress functionAddress = new FunctionAddress(parameter);

                        // store function address
                        functionAddresses.Add(functionAddress);
                    }

                    // write values
                    done = WriteFunctionsWithAddress(functionAddresses, values);
                }
                else if (CommunicationDebugLogger.IsErrorEnabled)
                {
                    // debug message
                    string msg = string.Format(CultureInfo.InvariantCulture, _ErrorMsgValuesCountDifferFromFunctionsCount,
                        /*0*/GetType().FullName,
                        /*1*/ _FunctionNameWriteFunctionsWithAddress,
                        /*2*/ values.Count,
                        /*3*/ parameters.Count);
                    CommunicationDebugLogger.Error(msg);
                }
            }

            return done;
        }

        /// <summary>
        /// Converts the text to hexadecimal for the data type and writes it at the parameter's
        /// Modbus address. WRITE_PARAMETER carries no lock id, so no device lock is checked.
        /// </summary>
        public override bool DownloadParameterValue(IParameter parameter, string valueString, IDataType valueDataType)
        {
            bool done = false;

            AutoResetGlobalCommunicationLoss();

            // retrieve parameter address
            ushort address = GetProtocolAddress(parameter);

            // convert value to hexadecimal string
            string valueStringHex = _ConvertValueToHexadecimalString(valueString, valueDataType);

            // A null or empty conversion result means the value could not be formatted, and
            // nothing is sent.
            bool valueStringFormatOk = !string.IsNullOrEmpty(valueStringHex);
            if (valueStringFormatOk)
            {
                // debug info
                if (CommunicationDebugLogger.IsDebugEnabled)
                {
                    CommunicationDebugLogger.DebugFormat(_ExecuteWriteParameterServiceArgumentsDebugFormat,
                        _WriteParameterServiceId,
                        ConnectionId,
                        address,
                        valueStringHex,
                        _CommunicationRequestTimeOut);
                }

                object[] responses = null;
                lock (lockObject)
                {
                    if (HasGlobalCommunicationLoss == false &&
                        ProtocolsManager.IsInTimeout() == false)
                    {
                        // write value
                        responses = ProtocolsManager.ExecuteCommunicationService(_WriteParameterServiceId,
                                                                                 ConnectionId,
                                                                                 address,
                                                                                 valueStringHex,
                                                                                 _CommunicationRequestTimeOut);
                    }
                }

                // debug info
                if (CommunicationDebugLogger.IsDebugEnabled)
                {
                    if (responses != null)
                    {
                        CommunicationDebugLogger.DebugFormat(_ExecuteCommunicationServiceResultDebugFormat,
                            _WriteParameterServiceId, responses[0]);
                    }
                    else
                    {
                        CommunicationDebugLogger.DebugFormat(_ExecuteCommunicationServiceResultDebugFormat,
                            _WriteParameterServiceId, responses);
                    }
                }

                // check for response
                if (responses != null)
                {
                    // Any non-null response counts as success. Its content is not inspected.
                    done = true;
                }
                else
                {
                    CheckAndSetCommunicationLoss();
                }
            }

            return done;
        }

        /// <summary>
        /// Download a UMAS file.
        /// </summary>
        /// <param name="umasFileDescriptor">The UMAS file to download. Its content attribute must be filled.</param>
        /// <returns>True if UMAS file downloaded, else false.</returns>
        public override bool DownloadUmasFile(UmasFileDescriptor umasFileDescriptor)
        {
            bool done = true;

            AutoResetGlobalCommunicationLoss();

            // checking that content in not null
            if (umasFileDescriptor.Content != null)
            {
                // Once content is present, done is reset to false, so only a true slot 0 in the
                // reply can make it true.
                done = false;

                // debug info
                if (CommunicationDebugLogger.IsDebugEnabled)
                {
                    CommunicationDebugLogger.DebugFormat(_ExecuteUmasDownloadServiceArgumentsDebugFormat,
                        _UmasDownloadServiceId,
                        ConnectionId,
                        UntypedLockId,
                        _UmasDownloadServiceIdentity1,
                        _UmasDownloadServiceIdentity2,
                        umasFileDescriptor.Type,
                        umasFileDescriptor.SubType,
                        umasFileDescriptor.Version,
                        umasFileDescriptor.SubVersion,
                        umasFileDescriptor.UmasFilePacketSize,
                        umasFileDescriptor.Content,
                        _CommunicationRequestTimeOut);
                }

                object[] responses = null;
                lock (lockObject)
                {
                    if (HasGlobalCommunicationLoss == false &&
                        ProtocolsManager.IsInTimeout() == false)
                    {
                        // download umas file
                        responses = ProtocolsManager.ExecuteCommunicationService(_UmasDownloadServiceId,
                                                                                 ConnectionId,
                                                                                 UntypedLockId,
                                                                                 _UmasDownloadServiceIdentity1,
                                                                                 _UmasDownloadServiceIdentity2,
                                                                                 umasFileDescriptor.Type,
                                                                                 umasFileDescriptor.SubType,
                                                                                 umasFileDescriptor.Version,
                                                                                 umasFileDescriptor.SubVersion,
                                                                                 umasFileDescriptor.UmasFilePacketSize,
                                                                                 umasFileDescriptor.Content,
                                                                                 _CommunicationRequestTimeOut);
                    }
                }

                // debug info
                if (CommunicationDebugLogger.IsDebugEnabled)
                {
                    if (responses != null)
                    {
                        CommunicationDebugLogger.DebugFormat(_ExecuteCommunicationServiceResultDebugFormat,
                            _UmasDownloadServiceId, responses[0]);
                    }
                    else
                    {
                        CommunicationDebugLogger.DebugFormat(_ExecuteCommunicationServiceResultDebugFormat,
                            _UmasDownloadServiceId, responses);
                    }
                }

                if (responses != null)
                {
                    // check that response contains required results
                    if (responses.Length > _UmasDownloadReturnResultIndex)
                    {
                        // retrieve return result
                        done = (bool)responses[_UmasDownloadReturnResultIndex];
                    }
                }
                else
                {
                    CheckAndSetCommunicationLoss();
                }
            }

            return done;
        }

        /// <summary>
        /// Download a UMAS file.
        /// </summary>
        /// <param name="umasFileName">The file name of the UMAS file to download.</param>
        /// <returns>True if UMAS file downloaded, else false.</returns>
        public bool DownloadUmasFile(string umasFileName)
        {
            bool done = false;

            try
            {
                string[] umasParameters = umasFileName.Split('.');
                byte sType = byte.Parse(umasParameters[0]);
                byte sSubType = byte.Parse(umasParameters[1]);
                byte sVersion = byte.Parse(umasParameters[2]);
                byte sSubVersion = byte.Parse(umasParameters[3]);

                UmasFileDescriptor umasFileDesc = new UmasFileDescriptor(umasFileName, sType, sSubType, sVersion, sSubVersion);

                IModel model = ParametersManager.GetModel("DeviceParameters");

                umasFileDesc.Content = model.GetFileContent(umasFileName, "V1");


                // A missing file content returns false without any exchange.
                if (umasFileDesc.Content != null)
                {
                    done = DownloadUmasFile(umasFileDesc);
                }
            }
            catch (Exception e)
            {
                string msg = string.Format(CultureInfo.InvariantCulture, "{0}-{1} : error : exception \"{2}\" : \"{3}\".", GetType().FullName,
                    _FunctionNameDownloadUmasFile, e.GetType().FullName, e.Message);
                done = false;
            }

            return done;
        }
        #endregion

        #endregion

        #region common methods
        /// <summary>
        /// Connects the base first. Only if that succeeds does it connect through the connection
        /// tools, then refresh ConnectionId and the stored connection flag.
        /// </summary>
        public override bool Connect()
        {
            bool done = base.Connect();

            if (done == true)
            {
                AutoResetGlobalCommunicationLoss();

                ConnectionTools.Connect(OwnerId);

                ConnectionId = (string)ConnectionTools.GetConnectionData(OwnerId);

                IsConnected = ConnectionTools.IsConnected(OwnerId);

                // isConnected is the field just written through the IsConnected setter, so the
                // result reflects the connection tools' state right after connecting.
                done = done && isConnected;
            }

            return done;
        }

        /// <summary>
        /// Disconnects through the connection tools first, then refreshes ConnectionId.
        /// base.Disconnect runs whatever the first result was, and both must succeed for true.
        /// </summary>
        public override bool Disconnect()
        {
            AutoResetGlobalCommunicationLoss();

            ConnectionTools.Disconnect(OwnerId);

            ConnectionId = (string)ConnectionTools.GetConnectionData(OwnerId);

            bool disconnected = !ConnectionTools.IsConnected(OwnerId);

            bool propertiesDisconnected = base.Disconnect();

            disconnected = (disconnected == false) ? false : propertiesDisconnected;

            return disconnected;
        }

        /// <summary>
        /// The getter asks the connection tools on every read. The setter only stores the field
        /// that Connect reads back.
        /// </summary>
        public override bool IsConnected
        {
            get
            {
                return ConnectionTools.IsConnected(OwnerId);
            }

            protected set
            {
                isConnected = value;
            }
        }
        #endregion

        #region configuration methods
        /// <summary>
        /// Lock device.
        /// </summary>
        /// <param name="requestAction">Lock state required.</param>
        /// <returns>True if device locked, else false.</returns>
        public override bool LockDevice(LockStates requestAction)
        {
            // Locks on the current hosted configuration, converted to its numeric form.
            bool status = LockDevice(requestAction, ConfigurationTools._ConvertDriveToNumberConfiguration(hostedConfiguration));

            return status;
        }

        /// <summary>
        /// Lock device of a specific configuration.
        /// </summary>
        /// <param name="requestAction">Lock state required.</param>
        /// <param name="configuration">Configuration on which lock will be done.</param>
        /// <returns>True if device locked, else false.</returns>
        public override bool LockDevice(LockStates requestAction, ConfigurationId configuration)
        {
            bool status = LockDevice(requestAction, ConfigurationTools._ConvertDriveToNumberConfiguration(configuration));

            return status;
        }

        /// <summary>
        /// Lock device.
        /// </summary>
        /// <param name="requestAction">Lock state required.</param>
        /// <param name="configurationToLock">Configuration to lock.</param>
        /// <returns>True if device locked, else false.</returns>
        protected virtual bool LockDevice(LockStates requestAction, uint configurationToLock)
        {
            // Locks through the connection tools, then refreshes the lock id and lock state. On
            // success it records the locked configuration as the hosted one.
            bool done;

            if (CommunicationDebugLogger.IsInfoEnabled)
            {
                // debug info
                CommunicationDebugLogger.InfoFormat(_InformationMsgTryToLock,
                   /*0*/ GetType().FullName,
                   /*1*/ _FunctionNameLockDevice,
                   /*2*/ OwnerId,
                   /* 3*/ requestAction);
            }

            AutoResetGlobalCommunicationLoss();

            // The configuration number is narrowed to ushort for the connection tools.
            done = ConnectionTools.LockDevice(OwnerId, requestAction, (ushort)configurationToLock);

            UpdateUntypedLockId();

            DeviceIsLocked = ConnectionTools.GetDeviceLockedState(OwnerId);

            // hostedConfiguration changes only after a successful lock, so a refused lock keeps
            // the old value.
            if (done)
            {
                // update hosted configuration
                hostedConfiguration = ConfigurationTools._ConvertNumberToDriveConfiguration(configurationToLock);
                if (CommunicationDebugLogger.IsInfoEnabled)
                {
                    // debug info
                    string msg = string.Format(CultureInfo.InvariantCulture, _InformationMsgSuccededToLock,
                        /*0*/ GetType().FullName,
                        /*1*/ _FunctionNameLockDevice,
                        /*2*/ OwnerId,
                        /* 3*/ requestAction);
                    CommunicationDebugLogger.Info(msg);
                }
            }
            else if (CommunicationDebugLogger.IsWarnEnabled)
            {
                // debug info
                string msg = string.Format(CultureInfo.InvariantCulture, _WarningMsgFailedToLock,
                    /*0*/ GetType().FullName,
                    /*1*/ _FunctionNameLockDevice,
                    /*2*/ OwnerId,
                    /* 3*/ requestAction);
                CommunicationDebugLogger.Warn(msg);
            }

            return done;
        }

        /// <summary>
        /// Starts as ConfigurationId.Current. A successful lock, a configuration switch, or
        /// SetHostedConfiguration while unlocked changes it.
        /// </summary>
        public override ConfigurationId HostedConfiguration
        {
            get
            {
                return hostedConfiguration;
            }
        }

        /// <summary>
        /// Set hosted configuration name.
        /// </summary>
        /// <param name="newConfiguration">New hosted configuration id.</param>
        /// <returns>
        /// True if hosted configuration changed, else false.
        /// </returns>
        public override bool SetHostedConfiguration(ConfigurationId newConfiguration)
        {
            // Local switch without waiting. While unlocked this only records the new id. While
            // locked the device is relocked on the new configuration.
            bool done = SwitchConfiguration(newConfiguration, false, false);

            return done;
        }

        /// <summary>
        /// Switch Remote Configuration.
        /// </summary>
        /// <param name="newConfiguration">New configuration id.</param>
        /// <param name="waitSwitchEnd">Wait for switch end.</param>
        /// <returns>
        /// True if remote configuration switched, else false.
        /// </returns>
        public override bool SwitchRemoteConfiguration(ConfigurationId newConfiguration, bool waitSwitchEnd)
        {
            bool done = SwitchConfiguration(newConfiguration, true, waitSwitchEnd);

            return done;
        }

        /// <summary>
        /// Moves the lock, and optionally the drive, to a new configuration. Unlocked and local, it
        /// only records the id. Unlocked and remote, it fails. Locked, it relocks with the new
        /// configuration number and, for remote switches, can wait for the drive to report it
        /// before restoring the earlier lock state.
        /// </summary>
        protected bool SwitchConfiguration(ConfigurationId newConfiguration, bool switchRemoteConfiguration, bool waitSwitchEnd)
        {
            bool done = false;

            if (CommunicationDebugLogger.IsInfoEnabled)
            {
                // debug info
                CommunicationDebugLogger.InfoFormat(_InformationMsgSwitchConfigurationStart,
                    /*0*/ GetType().FullName,
                    /* 1*/ _FunctionNameSwitchConfiguration,
                    /* 2*/ OwnerId,
                    /* 3*/ hostedConfiguration,
                    /* 4*/ newConfiguration);
            }

            // The device must already be locked for any exchange. The unlocked cases are handled
            // after this block.
            if (DeviceIsLocked == true)
            {
                try
                {
                    // For a local switch the current value is the hosted configuration. For a
                    // remote switch it is read from the drive.
                    ConfigurationId currentConfiguration = hostedConfiguration;
                    if (switchRemoteConfiguration == true)
                    {
                        // retrieve active configuration
                        currentConfiguration = ConfigurationTools._GetDriveActiveConfiguration(this, ParametersManager);
                    }

                    // checking configuration
                    if ((currentConfiguration != newConfiguration) || (hostedConfiguration != newConfiguration))
                    {
                        // retrieve lock state
                        LockStates lockingStatus = ConnectionTools.GetDeviceLockStatus(OwnerId);

                        // retrieve number configuration
                        ushort numberConfiguration = (ushort)ConfigurationTools._ConvertDriveToNumberConfiguration(newConfiguration);

                        // locking device
                        LockStates lockingStatusForSwitch = lockingStatus;
                        // A remote switch locks with ChangeConfiguration, while a local switch
                        // keeps the current lock state and only changes the configuration number.
                        if (switchRemoteConfiguration == true)
                        {
                            lockingStatusForSwitch = LockStates.ChangeConfiguration;
                        }
                        // Lock id and lock state are refreshed right after this lock, and again in
                        // the finally block.
                        done = ConnectionTools.LockDevice(OwnerId, lockingStatusForSwitch, numberConfiguration);

                        // retrieve lock state
                        UpdateUntypedLockId();
                        DeviceIsLocked = ConnectionTools.GetDeviceLockedState(OwnerId);

                        // checking lock status
                        if (done)
                        {
                            // store configuration
                            ConfigurationId oldConfiguration = hostedConfiguration;
                            // The old value is kept so it can be restored if the drive does not
                            // confirm a remote switch in time.
                            hostedConfiguration = newConfiguration;

                            string protocol = base.ProtocolsManager.GetActiveProtocol();
                            // Over Modbus/TCP, the earlier lock state is restored right away with the
                            // new configuration number, and there is no wait for the drive to finish
                            // switching.
                            if (protocol == ConnectionToolsModbus._ModbusTCPId)
                            {
                                // retrieve number configuration
                                numberConfiguration = (ushort)ConfigurationTools._ConvertDriveToNumberConfiguration(hostedConfiguration);

                                // restore back lock state
                                ConnectionTools.LockDevice(OwnerId, lockingStatus, numberConfiguration);
                            }
                            else if (switchRemoteConfiguration == true)
                            {
                                // Without waiting, the switch counts as done once the lock was
                                // accepted.
                                if (waitSwitchEnd == true)
                                {
                                    // wait for switch end
                                    int remainingTime = _SwitchRemoteConfigurationEndWaitTime;
                                    currentConfiguration = ConfigurationTools._GetDriveActiveConfiguration(this, ParametersManager);
                                    int beginTime = Environment.TickCount;
                                    // Polls the drive's active configuration until it matches or
                                    // 5000 ms have passed on Environment.TickCount. Sleep(0) only
                                    // gives up the rest of the time slice, so polling is back to
                                    // back.
                                    while ((currentConfiguration != newConfiguration) && (remainingTime > _RemainingTimeEnd))
                                    {
                                        Thread.Sleep(_SwitchRemoteConfigurationSleepTime);

                                        // update remaining time
                                        remainingTime = _SwitchRemoteConfigurationEndWaitTime - (Environment.TickCount - beginTime);

                                        // get current configuration
                                        currentConfiguration = ConfigurationTools._GetDriveActiveConfiguration(this, ParametersManager);
                                    }

                                    // On time-out the switch fails, and the hosted configuration
                                    // goes back to the old one. The relock below then uses that
                                    // restored number.
                                    if (currentConfiguration != newConfiguration)
                                    {
                                        done = false;
                                        hostedConfiguration = oldConfiguration;
                                    }
                                }

                                // retrieve number configuration
                                numberConfiguration = (ushort)ConfigurationTools._ConvertDriveToNumberConfiguration(hostedConfiguration);

                                // restore back lock state
                                ConnectionTools.LockDevice(OwnerId, lockingStatus, numberConfiguration);
                            }
                            else
                            {
                                done = true;
                            }
                        }
                    }
                    else
                    {
                        // no configuration change needed
                        done = true;
                    }
                }
                finally
                {
                    // Lock id and state are refreshed on every path, including exceptions from the
                    // configuration reads or the lock calls.
                    UpdateUntypedLockId();
                    DeviceIsLocked = ConnectionTools.GetDeviceLockedState(OwnerId);

                    if (done)
                    {
                        if (CommunicationDebugLogger.IsInfoEnabled)
                        {
                            // debug info
                            CommunicationDebugLogger.InfoFormat(CultureInfo.InvariantCulture, _InfoMsgSwitchConfigurationDriveSwitched,
                                /*0*/ GetType().FullName,
                                /*1*/ _FunctionNameSwitchRemoteConfiguration,
                                /*2*/ newConfiguration,
                                /*3*/ OwnerId);
                        }
                    }
                    else if (CommunicationDebugLogger.IsWarnEnabled)
                    {
                        // debug info
                        CommunicationDebugLogger.WarnFormat(CultureInfo.InvariantCulture, _ErrorMsgSwitchConfigurationDriveNotSwitched,
                            /*0*/ GetType().FullName,
                            /*1*/ _FunctionNameSwitchRemoteConfiguration,
                            /*2*/ newConfiguration,
                            /*3*/ OwnerId);
                    }

                }
            }
            else if (switchRemoteConfiguration == true)
            {
                // debug message
                if (CommunicationDebugLogger.IsErrorEnabled)
                {
                    CommunicationDebugLogger.ErrorFormat(_ErrorMsgSwitchConfigurationNoConnection,
                        GetType().FullName, _FunctionNameSwitchConfiguration, OwnerId);
                }
            }
            else
            {
                // While unlocked, a local switch only records the new id, and nothing is sent to
                // the drive.
                hostedConfiguration = newConfiguration;
                done = true;
            }

            if (done == true)
            {
                // info log message
                if (CommunicationDebugLogger.IsInfoEnabled)
                {
                    CommunicationDebugLogger.InfoFormat(_InformationMsgSwitchConfigurationDone,
                        GetType().FullName, _FunctionNameSwitchConfiguration, hostedConfiguration, OwnerId);
                }
            }
            else if (CommunicationDebugLogger.IsErrorEnabled == true)
            {
                CommunicationDebugLogger.ErrorFormat(_InformationMsgSwitchConfigurationFailed,
                        GetType().FullName, _FunctionNameSwitchConfiguration, hostedConfiguration, OwnerId);
            }

            if (CommunicationDebugLogger.IsInfoEnabled)
            {
                CommunicationDebugLogger.InfoFormat(_InformationMsgSwitchConfigurationEnd,
                        GetType().FullName, _FunctionNameSwitchConfiguration, OwnerId, newConfiguration);
            }

            return done;
        }

        /// <summary>
        /// Switch Remote Configuration.
        /// </summary>
        /// <param name="newConfiguration">New configuration id.</param>
        /// <returns>
        /// True if remote configuration switched, else false.
        /// </returns>
        public override bool SwitchRemoteConfiguration(ConfigurationId newConfiguration)
        {
            // The single-argument form always waits for the drive to report the new configuration.
            bool done = SwitchRemoteConfiguration(newConfiguration, true);

            return done;
        }
        #endregion

        #region lock methods
        /// <summary>
        /// Unlock device.
        /// </summary>
        /// <returns>True if device unlocked, else false.</returns>
        public override bool UnlockDevice()
        {
            // Returns the connection tools' result, then refreshes the lock state and lock id the
            // same way UpdateUntypedLockId does.
            bool unlocked = ConnectionTools.UnlockDevice(OwnerId);

            DeviceIsLocked = ConnectionTools.GetDeviceLockedState(OwnerId);

            if (DeviceIsLocked == false)
            {
                UntypedLockId = null;
            }
            else
            {
                UntypedLockId = ConnectionTools.GetLockId(OwnerId);
            }

            return unlocked;
        }

        /// <summary>
        /// Get device lock state.
        /// </summary>
        /// <returns>The device lock state.</returns>
        public override LockStates GetLockDeviceStatus()
        {
            LockStates state = ConnectionTools.GetDeviceLockStatus(OwnerId);

            return state;
        }

        /// <summary>
        /// Reads the lock id from the connection tools on each access. It gives
        /// ConnectionToolsModbus._NullLockId when none is held, and the unboxing requires a stored
        /// ushort.
        /// </summary>
        public ushort LockId
        {
            get
            {
                ushort id = ConnectionToolsModbus._NullLockId;

                object objId = ConnectionTools.GetUntypedLockId(OwnerId);
                if (objId != null)
                {
                    id = (ushort)objId;
                }

                return id;
            }
        }
        #endregion

        #region active configuration methods

        /// <summary>
        /// Retrieve the active configuration.
        /// </summary>
        /// <returns>The active configuration.</returns>
        public override ConfigurationTools.ConfigurationId GetRemoteActiveConfiguration()
        {
            // Asks ConfigurationTools for the drive's active configuration, passing the parameter
            // manager port of Ps2PM.
            ConfigurationTools.ConfigurationId activeConfigurationId = ConfigurationTools._GetDriveActiveConfiguration(this, Ps2PM.parameterManagerPort);

            return activeConfigurationId;
        }

        /// <summary>
        /// Retrieve the local active configuration.
        /// </summary>
        /// <returns>The local active configuration.</returns>
        public override Ps2ParametersManagerBrick.eConfId GetLocalActiveConfiguration()
        {
            // Local active configuration as held by Ps2PM. The family uploads convert it to drive
            // numbering before comparing.
            Ps2ParametersManagerBrick.eConfId activeConfigurationId = ConfigurationTools._GetLocalActiveConfiguration(this.Ps2PM);

            return activeConfigurationId;
        }
        #endregion

        #region optimized functions management methods
        /// <summary>
        /// Sort functions with address.
        /// NOTE : all elements of the collection must be objects of type <see cref="FunctionAddress"/> and whithout duplicates.
        /// </summary>
        /// <param name="addressDatas">The addresses.</param>
        /// <returns>The addresses with sorted functions and function indexes.
        /// This collection is a dictionary of :
        /// KEY : function code
        /// VALUE : a sorted linked list of address informations.</returns>
        protected IDictionary<ushort, LinkedList<FunctionAddress>> SortFunctionsWithAddress(IList<object> addressDatas)
        {
            // create dictionary
            Dictionary<ushort, LinkedList<FunctionAddress>> sortedFunctions = new Dictionary<ushort, LinkedList<FunctionAddress>>();

            // for each function address
            int functionsCount = addressDatas.Count;
            // Builds one linked list per function code, each kept sorted by function index through
            // insertion. Null entries are skipped silently. Other types are logged as warnings and
            // skipped.
            for (int functionIndex = 0; functionIndex < functionsCount; functionIndex++)
            {
                object addressData = addressDatas[functionIndex];
                if (addressData != null)
                {
                    // checking object type
                    FunctionAddress functionAddress = addressData as FunctionAddress;
                    if (functionAddress != null)
                    {
                        // get function
                        ushort currentFunction = functionAddress.Function;

                        // checking if function is already stored in dictionary
                        if (sortedFunctions.ContainsKey(currentFunction) == false)
                        {
                            // function not exists, create list
                            LinkedList<FunctionAddress> functionAddressList = new LinkedList<FunctionAddress>();
                            // The first address of a function starts its list, so a later lookup
                            // of Last always finds a node.
                            functionAddressList.AddFirst(functionAddress);
                            sortedFunctions.Add(currentFunction, functionAddressList);
                        }
                        else
                        {
                            // function exists, get function addresses list
                            LinkedList<FunctionAddress> functionAddressList = sortedFunctions[currentFunction];

                            // get function index
                            ushort currentFunctionIndex = functionAddress.FunctionIndex;

                            // checking if index goes at list tail
                            if (currentFunctionIndex >= functionAddressList.Last.Value.FunctionIndex)
                            {
                                // add at list tail
                                functionAddressList.AddLast(functionAddress);
                            }
                            else
                            {
                                // insert function address sorted in list
                                LinkedListNode<FunctionAddress> functionAddressNode = functionAddressList.First;
                                // Inserts before the first node with a strictly greater index.
                                // Equal indexes therefore keep their input order, for example 5a,
                                // 5b and then 3 give 3, 5a, 5b.
                                do
                                {
                                    // checking function index to add position
                                    if (currentFunctionIndex < functionAddressNode.Value.FunctionIndex)
                                    {
                                        // insert object
                                        functionAddressList.AddBefore(functionAddressNode, functionAddress);

                                        // force exit
                                        break;
                                    }
                                    else
                                    {
                                        // get next function address
                                        functionAddressNode = functionAddressNode.Next;
                                    }
                                }
                                while (functionAddressNode != null);
                            }
                        }
                    }
                    else if (CommunicationDebugLogger.IsWarnEnabled)
                    {
                        // debug message
                        string msg = string.Format(CultureInfo.InvariantCulture, _WarningMsgBadObjectTypeFound,
                            /*0*/GetType().FullName,
                            /*1*/ _FunctionNameSortFunctionsWithAddress,
                            /*2*/ addressData.GetType().FullName,
                            /*3*/ typeof(FunctionAddress).FullName);
                        CommunicationDebugLogger.Warn(msg);
                    }
                }
            }

            return sortedFunctions;
        }

        /// <summary>
        /// Transfer sorted functions with address.
        /// NOTE : sortedFunctions must be sorted functions.
        /// </summary>
        /// <param name="sortedFunctions">The sorted functions.</param>
        /// <param name="transferLauncher">The functions range transfer launcher.</param>
        /// <param name="allowNonConsecutiveFunctionsTransfer">If true be able to transfer function range with non consecutive function indexes.</param>
        /// <returns>True if all functions transferred, else false.</returns>
        protected bool TransferSortedFunctionsWithAddress(IDictionary<ushort, LinkedList<FunctionAddress>> sortedFunctions, TransferSortedFunctionsRangeLauncher transferLauncher, bool allowNonConsecutiveFunctionsTransfer)
        {
            // Walks each function's sorted list and cuts it into runs that the launcher transfers
            // one at a time. The result is true only when at least one function was given and
            // every launched run succeeded.
            bool done = false;

            if ((sortedFunctions != null) && (sortedFunctions.Count != 0))
            {
                done = true;

                // for every group of function
                foreach (ushort function in sortedFunctions.Keys)
                {
                    // create a list of function address
                    ushort startFunctionIndex = SortedFunctionsRange._NullFunctionIndex;
                    ushort endFunctionIndex = SortedFunctionsRange._NullFunctionIndex;
                    ushort currentFunctionIndex = FunctionAddress._NullFunctionIndex;

                    bool exitLoop = false;
                    // Dictionary key order decides which function is transferred first. Each list
                    // was built non-empty by SortFunctionsWithAddress.
                    if (sortedFunctions[function].First != null)
                    {
                        // create "to request" function address list
                        LinkedList<FunctionAddress> requestedFunctionAddresses = new LinkedList<FunctionAddress>();

                        bool endOfListReached = false;
                        LinkedListNode<FunctionAddress> currentFunctionAddressNode = sortedFunctions[function].First;

                        do
                        {
                            // check for a list element
                            if (currentFunctionAddressNode != null)
                            {
                                // get current function address
                                FunctionAddress currentFunctionAddress = currentFunctionAddressNode.Value;

                                // The first address of a run fixes the highest index the run may
                                // reach and, in consecutive mode, the next index expected.
                                if (requestedFunctionAddresses.Count <= 0)
                                {
                                    // store start function address
                                    startFunctionIndex = currentFunctionAddress.FunctionIndex;

                                    // compute end function address index
                                    int functionAddressRange = _FunctionMaximumIndex - startFunctionIndex + _IndexToCountOffset;
                                    // A run covers at most 26 indexes, capped at 65535. Example:
                                    // start 100 gives an end of 100 + 26 - 1 = 125. Start 65530
                                    // gives a range of 65535 - 65530 + 1 = 6, so the end is 65535.
                                    if (functionAddressRange <= _FunctionsTransferMaximumCount)
                                    {
                                        endFunctionIndex = _FunctionMaximumIndex;
                                    }
                                    else
                                    {
                                        endFunctionIndex = (ushort)((startFunctionIndex + _FunctionsTransferMaximumCount) - _FunctionIndexConsecutiveOffset);
                                    }

                                    // add it
                                    requestedFunctionAddresses.AddFirst(currentFunctionAddress);

                                    // compute next expected function index
                                    currentFunctionIndex = (ushort)(startFunctionIndex + _FunctionIndexConsecutiveOffset);
                                }
                                else if (currentFunctionAddress.FunctionIndex > endFunctionIndex)
                                {
                                    // out of reachable addresses
                                    exitLoop = true;
                                }
                                else if (allowNonConsecutiveFunctionsTransfer == true)
                                {
                                    // add current function address
                                    requestedFunctionAddresses.AddLast(currentFunctionAddress);
                                }
                                else if (currentFunctionAddress.FunctionIndex == currentFunctionIndex)
                                {
                                    // add current function address
                                    requestedFunctionAddresses.AddLast(currentFunctionAddress);

                                    // compute next expected function index
                                    currentFunctionIndex++;
                                }
                                else
                                {
                                    // non consecutive function
                                    exitLoop = true;
                                }

                                // checking force exit value
                                if (exitLoop == false)
                                {
                                    // get next function address
                                    currentFunctionAddressNode = currentFunctionAddressNode.Next;
                                }
                            }
                            else
                            {
                                // end of list reached
                                exitLoop = true;

                                // set read loop exit
                                endOfListReached = true;
                            }

                            // checking force exit value
                            if (exitLoop == true)
                            {
                                // transfer functions
                                if ((CommunicationDebugLogger.IsInfoEnabled))
                                {
                                    // debug message
                                    string msg = string.Format(CultureInfo.InvariantCulture, _InformationMsgLaunchSortedFunctionsTransfer,
                                        /*0*/GetType().FullName,
                                        /*1*/ _FunctionNameTransferSortedFunctionsWithAddress,
                                        /*2*/ ConvertEnumerableToStringForDebug(requestedFunctionAddresses));
                                    CommunicationDebugLogger.Info(msg);
                                }

                                // A node that ended the run is not advanced past, so after the
                                // list is cleared it becomes the first address of the next run. No
                                // address is dropped.
                                bool isTransferSuccessfull = transferLauncher.TransferFunctionsRange(requestedFunctionAddresses, allowNonConsecutiveFunctionsTransfer);
                                // Once a run fails, done stays false, and the do-while ends after
                                // the current run of this function.
                                done = (done == false) ? false : isTransferSuccessfull;

                                if ((CommunicationDebugLogger.IsInfoEnabled))
                                {
                                    // debug message
                                    string msg = string.Format(CultureInfo.InvariantCulture, _InformationMsgSortedFunctionsTransferEnded,
                                        /*0*/GetType().FullName,
                                        /*1*/ _FunctionNameTransferSortedFunctionsWithAddress,
                                        /*2*/ isTransferSuccessfull);
                                    CommunicationDebugLogger.Info(msg);
                                }

                                // reset for loop
                                exitLoop = false;

                                // clear multi function address list
                                requestedFunctionAddresses.Clear();
                            }

                        } while (endOfListReached != true && done != false);
                    }
                }
            }

            return done;
        }
        #endregion

        #region debug display methods
        /// <summary>
        /// Renders each element as "[value]" with invariant culture. Example: {1, 2} gives
        /// "[1][2]". Used for the write debug log.
        /// </summary>
        protected static string ConvertArrayToStringForDebug(Array arrayToConvert)
        {
            StringBuilder convertedString = new StringBuilder(_DefaultDebugStringCapacity);

            int arrayLength = arrayToConvert.Length;
            for (int arrayIndex = 0; arrayIndex < arrayLength; arrayIndex++)
            {
                convertedString.AppendFormat(CultureInfo.InvariantCulture, _DebugStringArrayElementFormat,
                    /*0*/ Convert.ToString(arrayToConvert.GetValue(arrayIndex), CultureInfo.InvariantCulture));
            }

            return convertedString.ToString();
        }

        /// <summary>
        /// Renders each element's ToString as "[text]". For FunctionAddress runs each element shows
        /// its type name, function and index.
        /// </summary>
        protected static string ConvertEnumerableToStringForDebug(System.Collections.IEnumerable enumerableToConvert)
        {
            StringBuilder convertedString = new StringBuilder(_DefaultDebugStringCapacity);

            foreach (object element in enumerableToConvert)
            {
                convertedString.AppendFormat(CultureInfo.InvariantCulture, _DebugStringEnumerableElementFormat,
                    /*0*/ element.ToString());
            }

            return convertedString.ToString();
        }
        #endregion

        #endregion

        #region data

        #region common
        /// <summary>
        /// Default ConnectionToolsId under which the connection tools are looked up.
        /// </summary>
        public const string _DriveConnectionToolsId = "DriveConnectionTools";

        private readonly string ownerId;
        private string connectionToolsId = _DriveConnectionToolsId;
        private ConnectionToolsModbus connectionTools;
        /// <summary>
        /// Starts as ConfigurationId.Current until a lock or switch records a real configuration.
        /// </summary>
        private ConfigurationId hostedConfiguration = ConfigurationId.Current;
        /// <summary>
        /// Written by the IsConnected setter and read back by Connect. The IsConnected getter does
        /// not use it.
        /// </summary>
        private bool isConnected;
        #endregion

        #region PM
        /// <summary>
        /// 5 * 1000 = 5000, the wait passed to Ps2PM.GetWritingAccess before each value write in
        /// the family uploads.
        /// </summary>
        private const int _PmExclusiveAccessWaitTime = 5 * 1000; // 5 seconds
        #endregion

        #region uploads variables
        /// <summary>
        /// Zero, so Thread.Sleep between family requests only gives up the rest of the time slice.
        /// </summary>
        private const int _GetOneFamilySleepTime = 0;
        #endregion

        #region parameters variables
        private const int _ReadParametersFromFamilySleepTime = 0;
        #endregion

        #region configuration variables
        private const int _SwitchRemoteConfigurationSleepTime = 0;
        /// <summary>
        /// Limit of the wait loop in SwitchConfiguration, compared against elapsed
        /// Environment.TickCount milliseconds.
        /// </summary>
        private const int _SwitchRemoteConfigurationEndWaitTime = 5 * 1000; // 5 seconds
        private const int _RemainingTimeEnd = 0;
        #endregion

        #region optimized functions variables
        /// <summary>
        /// Cap on values per function or family request, used for function runs, family steps and
        /// family-read grouping.
        /// </summary>
        private const int _FunctionsTransferMaximumCount = 26;
        private const ushort _FunctionNullIndex = 0;
        /// <summary>
        /// Highest function index. Runs starting near it are cut at this value instead of
        /// overflowing.
        /// </summary>
        private const ushort _FunctionMaximumIndex = 65535;
        private const ushort _FunctionIndexConsecutiveOffset = 1;
        /// <summary>
        /// Adds one to turn an inclusive index span into a count, for example indexes 5 to 9 give
        /// 5.
        /// </summary>
        private const int _IndexToCountOffset = 1;
        #endregion


        /// <summary>
        /// Cap on parameters per consecutive Modbus address block in _CreateBlocksOfParameters.
        /// </summary>
        private const int _MAX_BLOCK_SIZE = 61;

        #endregion

        #region debug display methods
        /// <summary>
        /// Starting StringBuilder capacity for the debug renderings. Longer output grows the
        /// builder as usual.
        /// </summary>
        protected const int _DefaultDebugStringCapacity = 50;


        protected const string _DebugStringArrayElementFormat = "[{0}]";
        protected const string _DebugStringEnumerableElementFormat = "[{0}]";
        #endregion

    }
}
