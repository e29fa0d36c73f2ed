// Stand-in for the host's system device ids (DD.SysDev.Architecture, DD.Common.Definitions): the
// parts of the id under which the system device's extra data parameter model is registered.
namespace DD.SysDev.Architecture
{
    public partial class SystemDeviceBrick
    {
        public const string SystemDeviceModuleId = "SystemDeviceModule";
    }
}

namespace DD.Common.Definitions
{
    /// <summary>Fixed parts of the host's element ids.</summary>
    public static partial class StringCollection
    {
        public const string ExtraModuleIdAndPath = "SystemDeviceModule.CD.ExtraData";
        public const string ParameterModel = "ParameterModel";
    }
}
