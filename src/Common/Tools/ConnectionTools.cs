using ArchitectureLayer.Architecture;
using DD.ProtMgr.Architecture;
using log4net;

namespace ATV71Dtm.Drive.DeviceServices.Common.Tools
{
    /// <summary>
    /// The session with the drive shared by the owners (services) of one kernel: connections,
    /// locks, and the kernel-wide communication-loss state it shares with ServiceTools.
    /// </summary>
    public abstract class ConnectionTools
    {
        protected ConnectionTools(IKernel kernel, IProtocolsManagerPort protocolsManager)
        {
            Kernel = kernel;
            ProtocolsManager = protocolsManager;
            ConnectionDebugLogger = LogManager.GetLogger(GetType());
        }

        protected IKernel Kernel { get; private set; }

        protected IProtocolsManagerPort ProtocolsManager { get; private set; }

        protected ILog ConnectionDebugLogger { get; private set; }

        /// <summary>The kernel-wide communication-loss state (see ServiceTools.HasGlobalCommunicationLoss).</summary>
        protected bool HasGlobalCommunicationLost
        {
            get { return ServiceTools._GetGlobalCommunicationLoss(Kernel); }
        }

        /// <summary>Marks the link with the drive lost for every service of the kernel.</summary>
        protected void SetCommunicationLost()
        {
            ServiceTools._SetGlobalCommunicationLoss(Kernel, true);
        }

        /// <summary>Marks the link lost when the protocols manager is in timeout.</summary>
        protected void CheckAndSetCommunicationLost()
        {
            if (ProtocolsManager.IsInTimeout())
            {
                SetCommunicationLost();
            }
        }

        public abstract bool CheckConnectionClosed();

        public abstract object Connect(string ownerId);

        public abstract bool Disconnect(string ownerId);

        public abstract bool IsConnected(string ownerId);

        public abstract object GetConnectionData(string ownerId);

        public abstract bool LockDevice(string ownerId, LockStates lockStates, ushort configurationIndex);

        public abstract bool UnlockDevice(string ownerId);

        public abstract LockStates GetDeviceLockStatus(string ownerId);

        public abstract bool GetDeviceLockedState(string ownerId);

        public abstract object GetUntypedLockId(string ownerId);
    }
}
