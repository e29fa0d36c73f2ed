// Stand-in for the host's user profile (ArchitectureLayer.Architecture): the transfers the logged-in
// user may run, as the start's settings give them.
using System.Collections.Generic;

namespace ArchitectureLayer.Architecture
{
    /// <summary>The logged-in user's profile: the transfers ("upload", "download") it allows.</summary>
    public partial class UserProfile
    {
        public const string _UploadTransfer = "upload";
        public const string _DownloadTransfer = "download";

        private readonly HashSet<string> allowedTransfers;

        public UserProfile(IEnumerable<string> allowedTransfers)
        {
            this.allowedTransfers = new HashSet<string>(allowedTransfers);
        }

        public bool IsTransferAllowed(string transfer)
        {
            return allowedTransfers.Contains(transfer);
        }
    }
}
