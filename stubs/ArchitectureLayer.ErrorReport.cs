// Stand-in for the host's services manager (ArchitectureLayer.Services): the error report, printed
// with its level.
using System;
using ArchitectureLayer.Services;

namespace ArchitectureLayer.Architecture
{
    public partial class ServicesManager
    {
        /// <summary>Reports an error to the user.</summary>
        public void NotifyError(ErrorLevel level, string message)
        {
            Console.WriteLine("[{0}] {1}", level, message);
        }
    }
}
