// Stand-in for the host frame's device library (DD.SysDev.Architecture) and architecture library
// (ArchitectureLayer.Services): the non-fatal errors a device collects for the host to show, and their
// levels.
using System.Collections.Generic;
using ArchitectureLayer.Services;

namespace ArchitectureLayer.Services
{
    /// <summary>How grave a reported error is.</summary>
    public enum ErrorLevel
    {
        MESSAGE,
        Blocking,
        Critical,
        FATAL,
    }
}

namespace DD.SysDev.Architecture
{
    /// <summary>An error a device reports without stopping, collected for the host to show.</summary>
    public partial class NonFatalError
    {
    }

    /// <summary>Makes the non-fatal errors of a device.</summary>
    public partial class NonFatalErrorsFactory
    {
        public NonFatalError Create(string message, ErrorLevel level, string details)
        {
            return new NonFatalError();
        }
    }

    public partial interface IDeviceBrick
    {
        IList<NonFatalError> NonFatalErrors { get; }
        NonFatalErrorsFactory NonFatalErrorsFactory { get; }
    }

    public partial class DeviceBrick
    {
        private readonly List<NonFatalError> nonFatalErrors = new List<NonFatalError>();
        private readonly NonFatalErrorsFactory nonFatalErrorsFactory = new NonFatalErrorsFactory();

        /// <summary>The errors reported so far, for the host to show.</summary>
        public IList<NonFatalError> NonFatalErrors
        {
            get { return nonFatalErrors; }
        }

        public NonFatalErrorsFactory NonFatalErrorsFactory
        {
            get { return nonFatalErrorsFactory; }
        }
    }
}

namespace Ps2ParametersManager
{
    /// <summary>A service that tells whether its changes of parameters must not update the general parameters.</summary>
    public partial interface IGPInhibateGPUpdate
    {
    }
}
