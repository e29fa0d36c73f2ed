using System;

namespace ATV71Dtm.Drive.DeviceServices.Common.Tools
{
    /// <summary>
    /// What a lock of the drive holds back. The first five bits are the booleans sent with
    /// LOCK_DEVICE; the other members are the lock requests of the services, as those bits.
    /// A lock with no bit still opens a lock session (a lock id) for the function services.
    /// </summary>
    [Flags]
    public enum LockStates
    {
        /// <summary>No lock bit: a lock session only, or the release of a lock.</summary>
        NullLockStates = 0,
        NONE = NullLockStates,
        None = NullLockStates,
        Unlocked = NullLockStates,

        /// <summary>The drive's local control (terminals) is locked.</summary>
        LocalState = 0x01,
        /// <summary>The drive's local terminal (HMI) is locked.</summary>
        LocalHmiState = 0x02,
        /// <summary>Parameter writes from other masters are locked.</summary>
        WriteParameterLocalState = 0x04,
        /// <summary>Saves to persistent memory from other masters are locked.</summary>
        SavePersistentParameterLocalState = 0x08,
        /// <summary>The drive acknowledges the lock.</summary>
        Ack = 0x10,

        /// <summary>
        /// Not a lock bit: the lock is left as it is by a ConnectionManagerTool; given to
        /// LockDevice it opens a lock session without bits.
        /// </summary>
        Undetermined = 0x100,

        /// <summary>Reading whole families: no edit on the drive's terminal meanwhile.</summary>
        RemoteTerminalLocking = LocalHmiState | WriteParameterLocalState,
        /// <summary>Switching the drive's active configuration.</summary>
        ChangeConfiguration = LocalState | LocalHmiState | WriteParameterLocalState,
        /// <summary>The command panel drives the motor: local control and terminal locked.</summary>
        Command = LocalState | LocalHmiState,
        /// <summary>Synchronized-mode reads: the terminal is locked.</summary>
        LockSynchronous = LocalHmiState,
        /// <summary>Writing and saving parameters from the application.</summary>
        LockedModeApplication = WriteParameterLocalState | SavePersistentParameterLocalState,
        /// <summary>Full lock for a transfer to the drive.</summary>
        FDT = LocalState | LocalHmiState | WriteParameterLocalState | SavePersistentParameterLocalState,
        Download = FDT,
        /// <summary>Terminal and other writes locked, local control kept.</summary>
        LIMITED = LocalHmiState | WriteParameterLocalState,
        /// <summary>Reading the drive's memory (upload, refresh).</summary>
        RM = LocalHmiState | WriteParameterLocalState,
        NEEDED_BY_INTEGRATED = LocalHmiState | WriteParameterLocalState,
        /// <summary>Full lock with acknowledge, while the drive's consistency checks are off.</summary>
        DISABLE_CONSISTENCY = FDT | Ack,
        DisableConsistency = DISABLE_CONSISTENCY,
        Locked_DisableConsistency = DISABLE_CONSISTENCY,
    }
}
