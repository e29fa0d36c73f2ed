// Stand-in for the drive's parameter writes: its status registers refuse them. (The save command,
// EepromSave in the model, is a plain register that keeps the number of the configuration saved.)

namespace DriveSimulator
{
    public partial class SimulatedDrive
    {
        /// <summary>The drive's status registers (3200..3299) are read-only.</summary>
        public const ushort FirstStatusAddress = 3200;
        public const ushort LastStatusAddress = 3299;

        private static bool IsStatusRegister(ushort address)
        {
            return address >= FirstStatusAddress && address <= LastStatusAddress;
        }
    }
}
