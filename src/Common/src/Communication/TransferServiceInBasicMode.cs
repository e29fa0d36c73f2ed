/*
 * Runs the basic-mode transfer in three parts: the main group goes as address blocks through the
 * subclass's TransferListOfParameters, the second group goes one parameter at a time, and the
 * fault history comes last. The result is true only if every part succeeded. A failed part does
 * not skip the later ones. Helper methods compare the model's and the drive's active
 * configurations and copy a configuration's values into the RAM configuration of the
 * "DeviceParameters" model.
 */
using System.Collections.Generic;
using ATV71Dtm.Drive.DeviceServices.Common.Communication;
using ATV71Dtm.Drive.DeviceServices.Common.Modbus.Tools;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using DD.ProtMgr.Architecture;
using DD.SysDev.Architecture;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Parameters;
using Ps2ParametersManager;
using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;

namespace ATV71Dtm.Drive.DeviceServices.Common.src.Communication
{
    /// <summary>
    /// Transfer service of the basic mode: the same sequence as <see cref="TransferService"/>, but
    /// the parameters of TransferGroupId go in blocks of consecutive Modbus addresses, those of
    /// OBTransferGroupId one by one, and each configuration ends with the fault history.
    /// </summary>
    public abstract class TransferServiceInBasicMode : TransferService
    {
        protected TransferServiceInBasicMode(string serviceId, IDeviceBrick serviceOwner)
            : base(serviceId, serviceOwner)
        {
        }

        /// <summary>The local configuration matching the drive's active one when the transfer connected.</summary>
        protected Ps2ParametersManagerBrick.eConfId activeLocalOriginalConfigurationBackup;

        protected string OBTransferGroupId { get; set; }

        protected IProtocolsManagerPort ProtocolsManager
        {
            get { return ServiceTools.ProtocolsManager; }
        }

        protected string ConnectionId
        {
            get { return ServiceTools.ConnectionId; }
        }

        /// <summary>
        /// Delegates to the abstract PreUploadParameters below, which is declared with new, so each
        /// subclass must supply its own pre-upload step.
        /// </summary>
        protected override bool RunPreUploadParameters()
        {
            return PreUploadParameters();
        }

        protected new abstract bool PreUploadParameters();

        protected override bool TransferParameters()
        {
            List<List<IParameter>> blocks = ServiceToolsModbus._CreateBlocksOfParameters(GetTransferGroupParameters(TransferGroupId));
            bool result = TransferListOfParameters(blocks);
            foreach (IParameter parameter in GetTransferGroupParameters(OBTransferGroupId))
            {
                // The call comes before &&, so each parameter is still transferred after an
                // earlier failure. result stays false once any transfer fails.
                result = TransferParameter(parameter) && result;
            }
            // The fault history is uploaded even when the parameters failed, because the call is
            // evaluated before result.
            return UploadFaultHistory() && result;
        }

        protected abstract bool TransferListOfParameters(List<List<IParameter>> blocks);

        /// <summary>
        /// The base returns true, so a subclass without a fault history does not fail the transfer.
        /// </summary>
        protected virtual bool UploadFaultHistory()
        {
            return true;
        }

        protected static ushort _GetMBAddress(IParameter parameter)
        {
            return ServiceToolsModbus._GetMBAddress(parameter);
        }

        protected static ushort _GetParameterValue(IParameter parameter)
        {
            return ServiceToolsModbus._GetParameterValue(parameter);
        }

        /// <summary>True when the model's active configuration is the drive's active one.</summary>
        protected bool ActiveConfigurationsOfDriveAndGpInSync()
        {
            // The local id is converted to the drive's numbering before comparing, since the two
            // sides name configurations differently.
            return ConfigurationTools._ConvertPmToDriveConfiguration(GetLocalActiveConf()) == GetRemoteActiveConf();
        }

        /// <summary>Copies the values of the model's configuration that is the drive's active one into RAM.</summary>
        protected void UpdateRAMParameterValuesToDriveActiveConfGp()
        {
            ConfigurationTools.ConfigurationId remote = GetRemoteActiveConf();
            // Copies only when the drive's configuration converts to a number above zero;
            // otherwise RAM is left unchanged.
            if (ConfigurationTools._ConvertDriveToNumberConfiguration(remote) > 0)
            {
                CopyConfigurationToRAM(ConfigurationTools._ConvertDriveToPmConfiguration(remote));
            }
        }

        /// <summary>Copies the values of the model's active configuration into RAM.</summary>
        protected void UpdateActiveConfGpToRAM()
        {
            CopyConfigurationToRAM(Ps2ParametersManager.ActiveGPId);
        }

        /// <summary>
        /// Does nothing if the model lacks either configuration. For each source parameter, it
        /// writes the source's value attribute into the RAM parameter with the same id. Parameters
        /// absent from RAM, or lacking that attribute on either side, are skipped.
        /// </summary>
        private void CopyConfigurationToRAM(Ps2ParametersManagerBrick.eConfId configuration)
        {
            IModel model = Device.ParametersManager.GetModel("DeviceParameters");
            IConfiguration active = model.GetConfiguration(configuration.ToString());
            IConfiguration ram = model.GetConfiguration("RAM");
            if (active == null || ram == null)
            {
                return;
            }
            foreach (IParameter parameter in active.GetParameters())
            {
                IParameter ramParameter = ram.GetParameter(parameter.Id);
                IAttribute ramValue = ramParameter == null ? null : ramParameter._GetParameterDefaultValueAttribute();
                IAttribute value = parameter._GetParameterDefaultValueAttribute();
                if (ramValue != null && value != null)
                {
                    // this is passed as the origin of the change.
                    ramValue.ChangeFrom(this, value.AsObject());
                }
            }
        }
    }
}
