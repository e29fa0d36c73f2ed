using System.Runtime.CompilerServices;
using System.Threading;
using ArchitectureLayer.Architecture;

namespace ATV71Dtm.Drive.DeviceServices.Common.Tools
{
    /// <summary>
    /// The drive's EEPROM access: one holder at a time for a whole kernel, taken with a wait time in
    /// milliseconds and released by its holder.
    /// </summary>
    public static class DriveStatesTools
    {
        private static readonly ConditionalWeakTable<IKernel, SemaphoreSlim> eepromAccesses = new ConditionalWeakTable<IKernel, SemaphoreSlim>();

        /// <summary>Takes the kernel's EEPROM access; false when another holder kept it for the whole wait time.</summary>
        public static bool _GetEepromAccess(IKernel kernel, int waitTime)
        {
            return eepromAccesses.GetValue(kernel, k => new SemaphoreSlim(1, 1)).Wait(waitTime);
        }

        /// <summary>Gives the kernel's EEPROM access back; nothing happens when it is not taken.</summary>
        public static void _ReleaseEepromAccess(IKernel kernel)
        {
            SemaphoreSlim access;
            if (eepromAccesses.TryGetValue(kernel, out access) && access.CurrentCount == 0)
            {
                access.Release();
            }
        }
    }
}
