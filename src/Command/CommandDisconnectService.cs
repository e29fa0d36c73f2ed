using System.Collections.Generic;
using ArchitectureLayer.Architecture;
using DD.SysDev.Architecture;
using ATV71Dtm.Services.Common.Common;
using System.Globalization;

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.Command
{
    /// <summary>
    /// Stops a running motor, unlocks and disconnects the drive, then removes the stored command
    /// data.
    /// </summary>
    public class CommandDisconnectService : CommandBaseService
    {
        #region Private constants
        /// <summary>
        /// <para>Service Id.</para>
        /// </summary>
        public const string _ServiceId = "DisconnectCommandService";

        private const string _FunctionNameDoExecute = "DoExecute";
        private const string _ErrorMsgServiceCanNotUnlockDrive = "{0}-{1} : the service \"{2}\" can not unlock the drive.";
        #endregion


        public CommandDisconnectService(ArchitectureLayer.Architecture.IArchitectureElement serviceOwner)
            : base(_ServiceId, serviceOwner)
        {
        }

        protected override object[] DoExecute(params object[] arguments)
        {
            // Unlock and disconnect failures turn this result false unless communication was
            // lost.
            bool commandResult = true;

            // Executes base service first to get ServiceTools object.
            base.DoExecute(arguments);

            // No communication tools means there is nothing to stop, unlock or disconnect.
            if (ServiceTools == null)
            {
                commandResult = true;
                return new object[] { commandResult };
            }
            // Stop the motor if device is in running state.
            if (this.HasRunningState)
            {
                IDictionary<string, object> stopArguments = this.GetCommandData(arguments);
                OwnerDevice.ExecuteSynchronousDeviceService(CommandStopService._ServiceId, stopArguments);
            }
            // Unlock device if it is locked even in case of communication loss.
            if (ServiceTools.DeviceIsLocked)
            {
                bool unlockSuccess = false;
                // During a communication loss, an unlock is tried only while still connected. The
                // outcome then does not affect commandResult.
                if (this.HasGlobalCommunicationLost)
                {
                    if (ServiceTools.DeviceIsLocked && ServiceTools.IsConnected == true)
                    {
                        unlockSuccess = ServiceTools.UnlockDevice();
                    }
                    else
                    {
                        unlockSuccess = false;
                    }
                }
                else if (ServiceTools.DeviceIsLocked)
                {
                    unlockSuccess = ServiceTools.UnlockDevice();
                }

                if (!HasGlobalCommunicationLost)
                {
                    commandResult = commandResult && unlockSuccess;
                }

                // In case of unlocking failed.
                if (!unlockSuccess && CommandDebugLogger.IsErrorEnabled)
                {
                    string errorMessage = string.Format(CultureInfo.InvariantCulture, _ErrorMsgServiceCanNotUnlockDrive, this.GetType().FullName,
                        _FunctionNameDoExecute, _ServiceId);
                    CommandDebugLogger.Error(errorMessage);
                }
            }
            // Disconnect device only if it is connected.
            if (ServiceTools.IsConnected)
            {
                bool disconnectSuccess = false;

                // Check whether drive is physically connected.
                bool communicationLost = ServiceTools.CheckCommunicationLoss();

                // true here means communication was lost. The method returns after removing the
                // command data and clearing ServiceTools.
                if (communicationLost)
                {
                    // There was some communication loss so just disconnect and return.
                    if (ServiceTools.DeviceIsLocked)
                    {
                        ServiceTools.UnlockDevice();
                    }
                    ServiceTools.Disconnect();
                    this.ServiceTools = null;
                    DataStorageTools._RemoveDtmData(this.kernel, _CommandDataId);
                    return new object[] { true };
                }

                // Normal flow if drive is physically connected.
                disconnectSuccess = ServiceTools.Disconnect();
                if (!HasGlobalCommunicationLost)
                {
                    commandResult = commandResult && disconnectSuccess;
                }

                // In case of failed to disconnecting.
                if (!disconnectSuccess && CommandDebugLogger.IsErrorEnabled)
                {
                    // The unlock message template is reused for a disconnect failure.
                    string errorMessage = string.Format(CultureInfo.InvariantCulture, _ErrorMsgServiceCanNotUnlockDrive, this.GetType().FullName,
                        _FunctionNameDoExecute, _ServiceId);
                    CommandDebugLogger.Error(errorMessage);
                }
                // Cleared so that later calls take the null-tools path.
                this.ServiceTools = null;
            }

            // Remove the command data from data storage.
            DataStorageTools._RemoveDtmData(this.kernel, _CommandDataId);

            // Returns result.
            return new object[] { commandResult };
        }
    }
}
