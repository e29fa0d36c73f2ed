using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ArchitectureLayer.Architecture;
using ArchitectureLayer.Services;
using DD.SysDev.Architecture;

namespace Example
{
    /// <summary>
    /// The host's part: the kernel, the system device and the drive's device object, every service
    /// of src/ created with the device as owner and registered under its id, and the host's own
    /// commands.
    /// </summary>
    public class Host
    {
        public const string DomainId = "ATVLIFT";

        public Host()
        {
            Kernel = new Kernel(DomainId);
            SystemDevice = new SystemDeviceBrick("SystemDeviceModule", Kernel);
            Device = new DeviceBrick("DEV#Drive", Kernel, SystemDevice);
            Kernel.ElementsProvider.Register(SystemDevice.Id, SystemDevice);
            Kernel.ElementsProvider.Register(Device.Id, Device);
            RegisterServices();
        }

        public Kernel Kernel { get; private set; }
        public SystemDeviceBrick SystemDevice { get; private set; }
        public DeviceBrick Device { get; private set; }

        private void RegisterServices()
        {
            Assembly services = typeof(ATV71Dtm.Drive.DeviceServices.Common.Modbus.Identification.DeepIdentifyService).Assembly;
            foreach (Type type in services.GetTypes().Where(t => !t.IsAbstract && typeof(SynchronousService).IsAssignableFrom(t)))
            {
                ConstructorInfo constructor = type.GetConstructors().FirstOrDefault(c => c.GetParameters().Length == 1
                    && c.GetParameters()[0].ParameterType.IsAssignableFrom(typeof(DeviceBrick)));
                if (constructor != null)
                {
                    Device.AddSynchronousService((SynchronousService)constructor.Invoke(new object[] { Device }));
                }
            }
        }

        /// <summary>Runs one command line and returns what it printed.</summary>
        public string Run(string commandLine)
        {
            string[] words = commandLine.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return string.Empty;
            }
            if (!Device.SynchronousServiceExists(words[0]))
            {
                return "unknown command: " + words[0];
            }
            object[] result = Device.ExecuteSynchronousDeviceService(words[0], words.Skip(1).Select(ToArgument).ToArray());
            return result == null ? "null" : string.Join(" ", result.Select(r => Convert.ToString(r)));
        }

        private object ToArgument(string word)
        {
            return word;
        }
    }
}
