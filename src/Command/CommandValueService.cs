using System.Globalization;

using ArchitectureLayer.Architecture;

using DD.SysDev.Architecture;

using ParametersManager;
using ParametersManager.Valorizations.Parameters;

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.Command
{
    /// <summary>
    /// This service is used to write the speed to the drive.
    /// </summary>
    public class CommandValueService : CommandBaseService
    {
        #region Constants

        private const string _FunctionNameDoExecute = @"DoExecute";
        private const string _WarningMsgCanNotWriteCommandValue = @"{0}-{1} : can not write command value ""{2}"" to drive.";

        /// <summary>
        /// The key used to register this service in global service manager.
        /// </summary>
        public const string _ServiceId = @"CommandValueService";

        #endregion

        #region Parameters

        private const string _LFRParameterFullPath = @"MDL#DeviceParameters|CFG#RAM|PRM#LFR";

        #endregion

        #region Constructors

        /// <summary>
        /// create instance of CommandValueService
        /// </summary>
        /// <param name="serviceOwner">owner of this service</param>
        public CommandValueService(IArchitectureElement serviceOwner)
            : base(_ServiceId, serviceOwner)
        {
            // The owner must implement IDeviceBrick or the cast throws here.
            deviceBrickOwner = (IDeviceBrick)serviceOwner;
        }
        #endregion

        #region BaseService Members

        /// <summary>
        /// write the speed to the drive.
        /// </summary>
        protected override object[] DoExecute(params object[] arguments)
        {
            bool writeResult = false;

            // The base step runs before the speed is read and written.
            base.DoExecute(arguments);

            // The parameter is looked up once and cached; later calls reuse the same instance.
            if (parameterLFR == null)
            {
                parameterLFR = (IParameter)deviceBrickOwner.ParametersManager.GetElement(_LFRParameterFullPath);
            }

            ushort value = GetSpeed((SystemDeviceBrick)deviceBrickOwner.ParentDevice);

            // Without service tools nothing is written and false is returned; the speed was still
            // read above.
            if (ServiceTools == null)
            {
                return new object[] { writeResult };
            }

            writeResult = ServiceTools.WriteFunction(parameterLFR, value);

            // Only a failed write is logged, and only when warnings are enabled, so the message is
            // not formatted otherwise.
            if (!writeResult && CommandDebugLogger.IsWarnEnabled)
            {
                string message = string.Format(CultureInfo.InvariantCulture, _WarningMsgCanNotWriteCommandValue, GetType().FullName, _FunctionNameDoExecute, value);
                CommandDebugLogger.Warn(message);
            }

            // A write that reports success still counts as a failure when the shared tools report
            // global communication loss, so callers never see true while the link to the drive is
            // down.
            writeResult = writeResult && !ServiceTools.HasGlobalCommunicationLoss;

            return new object[] { writeResult };
        }
        #endregion

        #region Service Members

        /// <summary>
        /// the paramter to be writen to the drive
        /// </summary>
        private IParameter parameterLFR;

        /// <summary>
        /// Current drive
        /// </summary>
        private readonly IDeviceBrick deviceBrickOwner;

        #endregion
    }

}
