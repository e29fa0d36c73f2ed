// Stand-in for the drive's motor control: how the simulated drive reacts to its command word PS2K
// (run, fault reset, reverse), to a fault and to another channel taking control, and the status it
// shows in ETI and LRS5. The speed reference LFR is a plain register the drive holds.
using System;

namespace DriveSimulator
{
    public partial class SimulatedDrive
    {
        public const ushort PS2KAddress = 7101;
        public const ushort ETIAddress = 9103;
        public const ushort LRS5Address = 7105;
        /// <summary>LRS1, whose bit 0x0002 shows the drive in fault.</summary>
        public const ushort LRS1Address = 7104;
        /// <summary>The channel that commands the drive; 0 is the Modbus link, any other value makes the drive refuse PS2K.</summary>
        public const ushort CommandChannelAddress = 7108;

        public const ushort PS2KRun = 0x0001;
        public const ushort PS2KFaultReset = 0x0002;
        public const ushort PS2KReverse = 0x0004;
        public const ushort LRS1Fault = 0x0002;
        public const ushort ETIRunning = 0x0010;
        public const ushort ETITransitional = 0x0040;
        public const ushort ETIReverse = 0x8000;
        public const ushort LRS5CurrentPresent = 0x2000;

        /// <summary>How long ETI shows the transitional state after a run command.</summary>
        private const int StartingTimeMs = 50;

        private long startingSince = -1;

        private ushort Word(ushort address)
        {
            ushort value;
            registers.TryGetValue(address, out value);
            return value;
        }

        /// <summary>A start under way ends once its time is up: ETI shows running and LRS5 current present.</summary>
        private void ReactToCommandRead(ushort address)
        {
            if ((address == ETIAddress || address == LRS5Address) && startingSince >= 0
                && Environment.TickCount64 - startingSince >= StartingTimeMs)
            {
                startingSince = -1;
                bool reverse = (Word(PS2KAddress) & PS2KReverse) != 0;
                registers[ETIAddress] = (ushort)(Word(ETIAddress) & ~ETITransitional | ETIRunning | (reverse ? ETIReverse : 0));
                registers[LRS5Address] = (ushort)(Word(LRS5Address) | LRS5CurrentPresent);
            }
        }

        private void ReactToCommandWrite(ushort address, ushort value)
        {
            if (address == CommandChannelAddress)
            {
                if (value == 0)
                {
                    readOnlyRegisters.Remove(PS2KAddress);
                }
                else
                {
                    readOnlyRegisters.Add(PS2KAddress);
                }
            }
            else if (address == LRS1Address && (value & LRS1Fault) != 0)
            {
                StopMotor();
            }
            else if (address == PS2KAddress)
            {
                if ((value & PS2KFaultReset) != 0)
                {
                    registers[LRS1Address] = (ushort)(Word(LRS1Address) & ~LRS1Fault);
                }
                bool moving = startingSince >= 0 || (Word(ETIAddress) & ETIRunning) != 0;
                if ((value & PS2KRun) == 0 || (Word(LRS1Address) & LRS1Fault) != 0)
                {
                    StopMotor();
                }
                else if (!moving)
                {
                    startingSince = Environment.TickCount64;
                    registers[ETIAddress] = (ushort)(Word(ETIAddress) | ETITransitional);
                }
                else if ((Word(ETIAddress) & ETIRunning) != 0)
                {
                    registers[ETIAddress] = (ushort)((value & PS2KReverse) != 0 ? Word(ETIAddress) | ETIReverse : Word(ETIAddress) & ~ETIReverse);
                }
            }
        }

        private void StopMotor()
        {
            startingSince = -1;
            registers[ETIAddress] = (ushort)(Word(ETIAddress) & ~(ETIRunning | ETITransitional | ETIReverse));
            registers[LRS5Address] = (ushort)(Word(LRS5Address) & ~LRS5CurrentPresent);
        }
    }
}
