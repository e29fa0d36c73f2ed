/*
 * Subclasses fill the descriptor list through SetStateDescriptors, which InitializeSynchronization
 * calls, register state computation managers, and supply UploadSourceValues. OnStart connects the
 * tools, and OnStop disconnects them. Each DoStep runs BeforeUpdate, UpdateStates and
 * UpdateMultiConfigurationStates in that order, then each manager in the order it was added, each
 * followed by AfterSynchronize. Every state path is rebuilt from statePmId and a fixed format on
 * each use, so attributes are looked up afresh every cycle rather than cached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ArchitectureLayer.Architecture;
using ArchitectureLayer.Services;
using ATV71Dtm.Drive.DeviceServices.Common.Tools;
using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;
using DD.SysDev.Architecture;
using global::ParametersManager.Valorizations;
using global::ParametersManager.Valorizations.Attributes;

namespace ATV71Dtm.Drive.DeviceServices.Common.StatesSynchronization
{
    /// <summary>
    /// Keeps the device states of the environment in step with the drive. Each cycle uploads the
    /// source values of the state descriptors, writes them into their source parameters, computes each
    /// state and writes it where it changed, then runs the state computation managers.
    /// </summary>
    public abstract class StatesSynchronizationService : CyclicService, ServiceTools.IExternalContext
    {
        public const string _ServiceId = "StatesSynchronization";
        /// <summary>
        /// {0} takes the state id, so "MotorRunning" gives "...|PRM#MotorRunning|ATB#value";
        /// DeviceStatePath then puts the statePmId node in front.
        /// </summary>
        private const string _DeviceStatePathFormat = "MDL#Environment|CFG#States|CFG#DeviceStates|PRM#{0}|ATB#value";
        /// <summary>
        /// Command panel states live in the ATVCommandState configuration and use the command.state
        /// attribute instead of value.
        /// </summary>
        private const string _CommandPanelStatePathFormat = "MDL#Environment|CFG#ATVCommandState|PRM#{0}|ATB#command.state";

        protected IKernel kernel;
        /// <summary>
        /// The id of the parameters manager that holds the states; it is the first node of every
        /// state path built here.
        /// </summary>
        private readonly string statePmId;
        /// <summary>
        /// Kept in the order added, which is the order UpdateStates computes and writes the states.
        /// </summary>
        private readonly List<StateDescriptor> stateDescriptors = new List<StateDescriptor>();
        /// <summary>
        /// Never cleared here, so a manager added twice runs twice in every cycle.
        /// </summary>
        private readonly List<IStateComputationManager> stateComputationManagers = new List<IStateComputationManager>();

        protected StatesSynchronizationService(IDeviceBrick serviceOwner, string statePmId)
            : base(_ServiceId, serviceOwner)
        {
            kernel = serviceOwner.Kernel;
            this.statePmId = statePmId;
            // Both this and StartSynchronization set the flag, so a service that is stopped and
            // restarted again treats its next cycle as a first synchronization.
            IsFirstSynchronization = true;
        }

        /// <summary>
        /// Must be set before the service starts, because StartSynchronization calls Connect on it.
        /// </summary>
        public ServiceTools ServiceTools { get; set; }

        /// <summary>The context the service gives its tools: transfers stop once it is stopped.</summary>
        public ServiceTools.IExternalContext ServiceToolsExternalContext
        {
            get { return this; }
        }

        /// <summary>
        /// An explicit implementation, so it is reached only through the interface; it becomes true
        /// as soon as the cyclic service is no longer started.
        /// </summary>
        bool ServiceTools.IExternalContext.HasToStopDataTransfer
        {
            get { return !IsStarted; }
        }

        /// <summary>True until the first cycle has ended.</summary>
        protected bool IsFirstSynchronization { get; private set; }

        #region State pathes and attributes
        /// <summary>
        /// Each getter rebuilds its path on every access. The attribute getters below also do a
        /// fresh lookup each time, and callers should check for null, as UpdateStates does.
        /// </summary>
        protected string _StateFullPathLocalModeForced { get { return DeviceStatePath("LocalModeForced"); } }
        protected string _StateFullPathMemorizationInProgress { get { return DeviceStatePath("MemoInProgress"); } }
        protected string _StateFullPathHighPowerSupply { get { return DeviceStatePath("HighPowerSupply"); } }
        protected string _StateFullPathMotorRunning { get { return DeviceStatePath("MotorRunning"); } }
        protected string _StateFullPathCurrentInjection { get { return DeviceStatePath("CurrentInjection"); } }
        protected string _StateFullPathRunningForward { get { return DeviceStatePath("RunningForward"); } }
        protected string StateFullPathOperationEnabled { get { return DeviceStatePath("OperationEnabled"); } }
        protected string _StateFullPathFault { get { return DeviceStatePath("InFault"); } }
        protected string _StateFullPathFaultResetAllowed { get { return DeviceStatePath("FaultResetAllowed"); } }
        protected string _StateFullPathDeviceControledByPS3 { get { return DeviceStatePath("DeviceControledByPS3"); } }
        protected string _StateFullPathLocalStop { get { return DeviceStatePath("LocalStop"); } }

        protected IAttribute StateIsConnected { get { return CommandPanelState("State_IsConnected"); } }
        protected IAttribute StateRunning { get { return CommandPanelState("State_IsRunning"); } }
        protected IAttribute _CommandPanelLocalForcedAttribute { get { return CommandPanelState("State_LocalForcingActive"); } }
        protected IAttribute _CommandPanelLocalStopAttribute { get { return CommandPanelState("State_LocalStop"); } }
        protected IAttribute CommandPanelOperationAttribute { get { return CommandPanelState("State_Operation"); } }
        protected IAttribute _CommandPanelResetAllowedAttribute { get { return CommandPanelState("State_ResetAllowed"); } }
        protected IAttribute _StateAttributeLocalModeForced { get { return StateAttribute(_StateFullPathLocalModeForced); } }
        protected IAttribute _StateAttributeForcedLocal { get { return StateAttribute(DeviceStatePath("ForcedLocal")); } }
        protected IAttribute _StateAttributeFault { get { return StateAttribute(_StateFullPathFault); } }
        protected IAttribute _StateAttributeMotorRunning { get { return StateAttribute(_StateFullPathMotorRunning); } }
        protected IAttribute _StateAttributeLocalStop { get { return StateAttribute(_StateFullPathLocalStop); } }
        protected IAttribute _StateAttributeCurrentInjection { get { return StateAttribute(_StateFullPathCurrentInjection); } }
        protected IAttribute StateAttributeOperationEnabled { get { return StateAttribute(StateFullPathOperationEnabled); } }
        protected IAttribute _StateAttributeFaultResetAllowed { get { return StateAttribute(_StateFullPathFaultResetAllowed); } }

        private string DeviceStatePath(string stateId)
        {
            return ElementPath._CreatePathFromNodes(statePmId, string.Format(CultureInfo.InvariantCulture, _DeviceStatePathFormat, stateId));
        }

        private IAttribute CommandPanelState(string stateId)
        {
            return StateAttribute(ElementPath._CreatePathFromNodes(statePmId, string.Format(CultureInfo.InvariantCulture, _CommandPanelStatePathFormat, stateId)));
        }

        private IAttribute StateAttribute(string fullPath)
        {
            return ParametersManagerTools._GetExistingAttribute(kernel, fullPath);
        }
        #endregion

        #region Set up
        protected void AddStateComputationManager(IStateComputationManager manager)
        {
            stateComputationManagers.Add(manager);
        }

        /// <summary>Builds the state descriptors; subclasses call it once their own set up is done.</summary>
        protected void InitializeSynchronization()
        {
            stateDescriptors.Clear();
            SetStateDescriptors();
        }

        /// <summary>Adds a descriptor; false when it is null or its id is taken.</summary>
        protected bool AddStateDescriptor(StateDescriptor stateDescriptor)
        {
            // Ids are compared with ordinal string equality by a linear scan; when the id is
            // already taken, the first descriptor stays and the new one is dropped.
            if (stateDescriptor == null || stateDescriptors.Any(d => d.Id == stateDescriptor.Id))
            {
                return false;
            }
            stateDescriptors.Add(stateDescriptor);
            return true;
        }

        protected abstract bool SetStateDescriptors();
        #endregion

        #region Cycle
        protected override void OnStart()
        {
            StartSynchronization();
        }

        /// <summary>
        /// Uses &amp;= rather than &amp;&amp;, so every manager still runs, and AfterSynchronize is
        /// still called, after an earlier failure. The first-synchronization flag is cleared even
        /// when the cycle failed.
        /// </summary>
        protected override bool DoStep()
        {
            BeforeUpdate();
            bool success = UpdateStates();
            UpdateMultiConfigurationStates();
            foreach (IStateComputationManager manager in stateComputationManagers)
            {
                success &= manager.Synchronize();
                AfterSynchronize(manager.StateManagerId);
            }
            IsFirstSynchronization = false;
            return success;
        }

        protected override void OnStop()
        {
            EndSynchronization();
        }

        /// <summary>Connects the tools; the first cycle to come counts as the first synchronization.</summary>
        protected virtual void StartSynchronization()
        {
            IsFirstSynchronization = true;
            // Connect runs after the flag is reset, so anything the tools trigger while connecting
            // already sees a first synchronization.
            ServiceTools.Connect();
        }

        protected virtual void EndSynchronization()
        {
            ServiceTools.Disconnect();
        }

        protected virtual void BeforeUpdate()
        {
        }

        /// <summary>Called after each state computation manager has run, with its id.</summary>
        protected virtual void AfterSynchronize(string stateManagerId)
        {
        }

        /// <summary>The source values by id.</summary>
        protected abstract IDictionary<string, object> UploadSourceValues(IList<string> parameterIds);

        /// <summary>
        /// Uploads the source values, writes them into their source parameters, then computes each
        /// state and writes it where it changed. False when a state could not be computed or written.
        /// </summary>
        protected virtual bool UpdateStates()
        {
            // All descriptors' source ids are merged into one upload, so a source shared by
            // several states is read only once per cycle.
            Dictionary<string, string> pathes = SourcePathes();
            // A null result counts as no values, so every descriptor that has sources then fails
            // the check below and the cycle reports false.
            IDictionary<string, object> values = UploadSourceValues(pathes.Keys.ToList()) ?? new Dictionary<string, object>();
            foreach (KeyValuePair<string, object> value in values.Where(v => v.Value != null))
            {
                // The target is the value attribute under the source parameter's path. Values
                // arrive keyed by source id, and pathes maps each id back to its full path.
                IAttribute source = StateAttribute(ElementPath._CreatePathFromNodes(pathes[value.Key], ElementPath._CreateNode(ElementPath._AttributeIndicator, ParametersManagerTools._ValueAttributeId)));
                if (source != null)
                {
                    source.ChangeFrom(this, value.Value);
                }
            }
            bool success = true;
            foreach (StateDescriptor descriptor in stateDescriptors)
            {
                // Only this descriptor's own sources with non-null values are passed on, so
                // ComputeState never sees unrelated or null entries.
                Dictionary<string, object> sources = descriptor.SourceParameterFullPathes.Keys
                    .Where(id => values.ContainsKey(id) && values[id] != null).ToDictionary(id => id, id => values[id]);
                IAttribute state = StateAttribute(descriptor.StateFullPath);
                // A missing state attribute or any missing source value marks the cycle as failed,
                // but the loop goes on to the remaining descriptors.
                if (state == null || sources.Count != descriptor.SourceParameterFullPathes.Count)
                {
                    success = false;
                    continue;
                }
                object computed = descriptor.ComputeState(sources);
                // The values are compared as invariant-culture text, so a computed true and a
                // stored true both give "True" and nothing is written; an int 5 and the string "5"
                // also count as equal.
                if (Convert.ToString(computed, CultureInfo.InvariantCulture) != Convert.ToString(state.AsObject(), CultureInfo.InvariantCulture))
                {
                    // The write happens only on a change, and a refused ChangeFrom fails the
                    // cycle.
                    success &= state.ChangeFrom(this, computed);
                }
            }
            return success;
        }

        /// <summary>Brings states that depend on the drive's configurations up to date; nothing here.</summary>
        protected virtual void UpdateMultiConfigurationStates()
        {
        }

        private Dictionary<string, string> SourcePathes()
        {
            Dictionary<string, string> pathes = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> source in stateDescriptors.SelectMany(d => d.SourceParameterFullPathes))
            {
                // When two descriptors give the same source id, the later one's path overwrites
                // the earlier one's, so only that path is uploaded and written to.
                pathes[source.Key] = source.Value;
            }
            return pathes;
        }
        #endregion
    }
}
