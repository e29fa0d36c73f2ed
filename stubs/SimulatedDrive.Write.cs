// Stand-in for the drive's reactions to parameter writes: its status registers, which refuse writes,
// and the save of a configuration in EEPROM that a write of the save command register asks for.
using System.Collections.Generic;

namespace DriveSimulator
{
    public partial class SimulatedDrive
    {
        /// <summary>The save command register: writing n saves configuration n (0 the active one) in EEPROM.</summary>
        public const ushort SaveCommandAddress = 8001;
        /// <summary>The drive's status registers (3200..3299) are read-only.</summary>
        public const ushort FirstStatusAddress = 3200;
        public const ushort LastStatusAddress = 3299;

        private readonly Dictionary<ushort, Dictionary<ushort, ushort>> eeprom = new Dictionary<ushort, Dictionary<ushort, ushort>>();

        /// <summary>The register values saved in EEPROM for this configuration number, or null when never saved.</summary>
        public IDictionary<ushort, ushort> GetSavedConfiguration(ushort configurationNumber)
        {
            Dictionary<ushort, ushort> saved;
            eeprom.TryGetValue(configurationNumber, out saved);
            return saved;
        }

        private static bool IsStatusRegister(ushort address)
        {
            return address >= FirstStatusAddress && address <= LastStatusAddress;
        }

        /// <summary>A write of the save command register copies the registers into that configuration's EEPROM.</summary>
        private void ReactToWrite(ushort address, ushort value)
        {
            if (address == SaveCommandAddress)
            {
                eeprom[value] = new Dictionary<ushort, ushort>(registers);
            }
        }
    }
}
