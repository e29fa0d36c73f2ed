// Stand-in for the drive's refusal of a read: registers it does not answer when a read takes them in.
using System.Collections.Generic;
using System.Linq;

namespace DriveSimulator
{
    public partial class SimulatedDrive
    {
        private readonly HashSet<ushort> unreadableRegisters = new HashSet<ushort>();

        /// <summary>Makes the drive refuse every READ_PARAMETER that takes in this register.</summary>
        public void RefuseRead(ushort address)
        {
            unreadableRegisters.Add(address);
        }

        private bool CanRead(ushort address, ushort count)
        {
            return !Enumerable.Range(address, count).Any(a => unreadableRegisters.Contains((ushort)a));
        }
    }
}
