// Stand-in for the drive's files read by UMAS transfers (its configuration file 21.0.0.0, ...):
// files by name "type.subType.version.subVersion" (the configuration file from the start, empty),
// answered to UmasUpload.
using System.Collections.Generic;

namespace DriveSimulator
{
    public partial class SimulatedDrive
    {
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]> { { "21.0.0.0", new byte[0] } };

        /// <summary>Puts a file on the drive under its name "type.subType.version.subVersion".</summary>
        public void SetFile(string name, byte[] content)
        {
            files[name] = content;
        }

        public byte[] GetFile(string name)
        {
            byte[] content;
            files.TryGetValue(name, out content);
            return content;
        }

        /// <summary>
        /// (connId, lockId or null, byte 0x53, byte 0x54, byte type, byte subType, byte version,
        /// byte subVersion, ushort packetSize, int timeout) -> [true, byte[] content]; [false] when
        /// the drive has no such file.
        /// </summary>
        [CommunicationService("UmasUpload")]
        private object[] UmasUpload(object[] arguments)
        {
            byte[] content = GetFile(string.Format("{0}.{1}.{2}.{3}", arguments[4], arguments[5], arguments[6], arguments[7]));
            return content == null ? new object[] { false } : new object[] { true, content };
        }
    }
}
