#region Using directives

using System;
using System.Collections.Generic;

using ArchitectureLayer.Services;

using ParametersManager.Architecture;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Parameters;

using DD.SysDev.Architecture;

using ATV71Dtm.Drive.DeviceServices.Common.Connect;
using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;

#endregion

namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.Monitoring
{
    /// <summary>
    /// Monitoring service uploading the monitored drive parameters.
    /// </summary>
    public class MonitoredParameterDrive : SynchronizedModeSynchronousServiceBase
    {
        #region Private constants

        /// <summary>
        /// Service identifier.        
        /// </summary>
        private const string _ServiceId = "Monitoring";

        /// <summary>
        /// Max parameter count to upload in one service pass.
        /// </summary>
        private const int _MaxUploadCount = 5;

        /// <summary>
        /// Parameter value attribute name.
        /// </summary>
        private const string _Value = "Value";

        /// <summary>
        /// Value of the slot option-board parameter that identifies an Ethernet option board.
        /// </summary>
        private const string EthernetOptionBoard = @"ETH";
        #endregion
        #region Private read-only data

        /// <summary>
        /// Owning parameters manager.
        /// </summary>
        private IParametersManagerPort devicePm;

        /// <summary>
        /// Parameter list to upload.
        /// </summary>
        private List<IParameter> uploadParameters;

        /// <summary>
        /// Parameters uploaded as non-optional; also appended to the upload list.
        /// </summary>
        private List<IParameter> unmanagedByFamilyParameters;

        private List<IParameter> OperateIOParameters;

        private List<IParameter> OperateMonitoringParameters;

        #endregion

        /// <summary>
        /// Owning modbus service tools.
        /// </summary>
        private readonly ServiceToolsModbus serviceToolsModbus;

        #region Private data

        /// <summary>
        /// Current parameter index.        
        /// </summary>
        private int currentParameterIndex = 0;

        /// <summary>
        /// Cached option-board name; empty when no board was detected.
        /// </summary>
        private string boardName;

        /// <summary>
        /// True once option-board detection has run.
        /// </summary>
        private bool visited = false;
        #endregion
        #region Public methods   

        /// <summary>
        /// Initializes a new instance of the MonitoredParameterDrive class.
        /// </summary>
        /// <param name="serviceOwner">Owning device brick.</param> 
        public MonitoredParameterDrive(IDeviceBrick serviceOwner)
            : base(_ServiceId, serviceOwner)
        {
            boardName = string.Empty;
            devicePm = serviceOwner.ParametersManager;
            kernel = serviceOwner.Kernel;
            this.serviceToolsModbus = new ServiceToolsModbusATV71(_ServiceId, serviceOwner, ServiceToolsExternalContext);
        }


        public void GetMonitoredParameters()
        {
            // Either group may be missing; a missing active group gives an empty list, a missing
            // unmanaged group leaves the previous pass's list in place.
            IGroup activeParameters = (IGroup)devicePm.GetElement("MDL#DeviceParameters|GRP#ActiveMonitoringParameterList");
            IGroup unmanagedByFamilyGroup = (IGroup)devicePm.GetElement("MDL#DeviceParameters|GRP#UnmanagedByFamilyParameter");
            if (unmanagedByFamilyGroup != null)
            {
                unmanagedByFamilyParameters = (List<IParameter>)unmanagedByFamilyGroup.GetParameters();
            }
            if (activeParameters != null)
            {
                uploadParameters = (List<IParameter>)activeParameters.GetParameters();
            }
            else
            {
                uploadParameters = new List<IParameter>();
            }
            if (unmanagedByFamilyParameters != null)
            {
                // AddRange appends to the list returned by the active group, so the unmanaged
                // parameters are added again on every call; the upload list grows each pass.
                uploadParameters.AddRange(unmanagedByFamilyParameters);
            }
            // The option board is read only once per instance; later passes reuse the cached name
            // even if the slots change.
            if (!visited)
            {
                boardName = CheckForOptionBoard();
            }
            // The fault-clear flag is refreshed only when an Ethernet option board was detected in
            // slot 1 or slot 2.
            if (boardName.Equals(EthernetOptionBoard))
            {
                IParameter clear_fault= devicePm.GetModel("DeviceParameters").GetConfiguration(@"RAM").GetParameter("FDRE");
                if (clear_fault != null)
                {
                    this.serviceToolsModbus.UploadParameter(clear_fault);
                }
            }
        }

        private string CheckForOptionBoard()
        {
            string optionBoeardName = string.Empty;
            // Set before any lookup, so a missing parameters manager or slot parameter still marks
            // detection as done and leaves the empty name cached.
            visited = true;
            if (devicePm != null)
            {
                IParameter Slot1Board = devicePm.GetModel("DeviceParameters").GetConfiguration("RAM").GetParameter("O1CT");
                if (Slot1Board != null)
                {
                    optionBoeardName = Slot1Board.GetAttribute(_Value).AsString();
                    // Slot 1 wins when it holds the Ethernet board; otherwise slot 2's value is
                    // returned whatever it is, and the caller compares it with the Ethernet name.
                    if (optionBoeardName.Equals(EthernetOptionBoard))
                    {
                        return optionBoeardName;
                    }
                    else
                    {
                        IParameter Slot2Board = devicePm.GetModel("DeviceParameters").GetConfiguration("RAM").GetParameter("O2CT");
                        if (Slot2Board != null)
                        {
                            optionBoeardName = Slot2Board.GetAttribute(_Value).AsString();
                            return optionBoeardName;
                        }
                        return string.Empty;
                    }
                }
                else
                    return string.Empty;
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// Executes the service.
        /// <param name="arguments">Arguments.</param>
        /// <returns>The response.</returns>
        /// <inheritdoc/>
        /// </summary>
        protected override object[] DoExecute(params object[] arguments)
        {
            // Reads the drive's active configuration with the value 1000 passed through; when no
            // configuration is returned, the parameter upload is skipped but the alarm words are
            // still refreshed.
            ConfigurationTools.ConfigurationId config = ConfigurationTools._GetDriveActiveConfiguration(serviceToolsModbus, devicePm, true, 1000);
            if (config != ConfigurationTools.ConfigurationId.None)
            {
                // Selects the hosted configuration before parameters are collected and uploaded
                // for this pass.
                serviceToolsModbus.SetHostedConfiguration(config);
                GetMonitoredParameters();
                // The loop runs at most Count + 1 iterations, the last one meeting the end check, and
                // indexes from the persisted counter, so a pass that starts at index 3 of 5 uploads
                // only indexes 3 and 4.
                for (int i = 0; i <= uploadParameters.Count; i++)
                {
                    // The counter persists across passes and resets to 0 only here, so a pass can
                    // start mid-list and stops at the list end, on communication loss or on a stop
                    // request; the next pass then restarts from the first parameter.
                    if (currentParameterIndex >= uploadParameters.Count || this.serviceToolsModbus.HasGlobalCommunicationLoss ||
                        this.SynchronizedModeManager.IsStopSynchronizedModeRequested)
                    {
                        currentParameterIndex = 0;
                        break;
                    }
                    if (uploadParameters != null)
                    {
                        IParameter param = uploadParameters[currentParameterIndex];
                        if (param != null)
                        {
                            bool isOptional = true;
                            if (unmanagedByFamilyParameters != null)
                                isOptional = unmanagedByFamilyParameters.Contains(param) ? false : true;
                            if (serviceToolsModbus != null)
                                serviceToolsModbus.UploadParameter(param, isOptional);
                        }
                    }
                    // Advances even for null entries so they are skipped rather than retried.
                    currentParameterIndex++;
                }
            }
            //Command to keep the active alarm on the drive opened into the
            //drive alarm word (WR1).
            UpdateAlramParameter();
            // In synchronized mode the result is always null.
            return null; //return value should be always null in SynchronizedMode.
        }

        /// <summary>
        /// Uploads alarm words WR1 to WR4 independently; any word missing from the RAM
        /// configuration is skipped.
        /// </summary>
        private void UpdateAlramParameter()
        {
            if (devicePm != null)
            {
                IParameter wr1 = devicePm.GetModel("DeviceParameters").GetConfiguration("RAM").GetParameter("WR1");
                IParameter wr2 = devicePm.GetModel("DeviceParameters").GetConfiguration("RAM").GetParameter("WR2");
                IParameter wr3 = devicePm.GetModel("DeviceParameters").GetConfiguration("RAM").GetParameter("WR3");
                IParameter wr4 = devicePm.GetModel("DeviceParameters").GetConfiguration("RAM").GetParameter("WR4");

                if (wr1 != null)
                {
                    this.serviceToolsModbus.UploadParameter(wr1);
                }
                if (wr2 != null)
                {
                    this.serviceToolsModbus.UploadParameter(wr2);
                }
                if (wr3 != null)
                {
                    this.serviceToolsModbus.UploadParameter(wr3);
                }
                if (wr4 != null)
                {
                    this.serviceToolsModbus.UploadParameter(wr4);
                }
            }
        }
        #endregion

        #region Public methods (synchronized mode-related) 

        /// <summary>
        /// Opens the device connection.
        /// </summary>
        /// <returns>Whether the Synchronized mode can be launched.</returns>
        /// <inheritdoc/>
        public override bool BeforeExecute()
        {
            ///1) We open the service communication
            //-------------------------------------- 
            this.serviceToolsModbus.Connect();
            //We return that Synchronized mode is initializable.
            return true;
        }


        /// <summary>
        /// Closes the device connection.
        /// </summary>
        /// <inheritdoc/>
        public override void EndExecute()
        {
            ///1) We close the service connection    .
            this.serviceToolsModbus.Disconnect();
        }

        #endregion
    }
}
