// Stand-in for the drive's answers to a configuration download: files written by UmasDownload
// (kept with those UmasUpload reads) and blocks of registers written by WRITE_MULTIPLE_PARAMETERS.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DriveSimulator
{
    public partial class SimulatedDrive
    {
        /// <summary>
        /// (connId, lockId, byte 0x53, byte 0x54, byte type, byte subType, byte version, byte subVersion,
        /// ushort packetSize, byte[] content, int timeout) -> [bool ok]; refused without the current lock id.
        /// The file is kept under "type.subType.version.subVersion".
        /// </summary>
        [CommunicationService("UmasDownload")]
        private object[] UmasDownload(object[] arguments)
        {
            if (!(arguments[1] is ushort) || !IsCurrentLockId((ushort)arguments[1]))
            {
                return new object[] { false };
            }
            SetFile(string.Format("{0}.{1}.{2}.{3}", arguments[4], arguments[5], arguments[6], arguments[7]), (byte[])arguments[9]);
            return new object[] { true };
        }

        /// <summary>
        /// (connId, ushort address, List&lt;string&gt; decimal values, int timeout) -> [connId]; null when a
        /// value is not a word or a register is read-only.
        /// </summary>
        [CommunicationService("WRITE_MULTIPLE_PARAMETERS")]
        private object[] WriteMultipleParameters(object[] arguments)
        {
            ushort address = (ushort)arguments[1];
            List<string> values = (List<string>)arguments[2];
            ushort[] words = new ushort[values.Count];
            for (int i = 0; i < words.Length; i++)
            {
                if (!ushort.TryParse(values[i], NumberStyles.None, CultureInfo.InvariantCulture, out words[i]))
                {
                    return null;
                }
            }
            if (!CanWrite(words.Select((w, i) => (ushort)(address + i))))
            {
                return null;
            }
            for (int i = 0; i < words.Length; i++)
            {
                SetRegister((ushort)(address + i), words[i]);
            }
            return new object[] { arguments[0] };
        }
    }
}
