/*
 * Builds a command-line host around a simulated drive and runs commands against it. The
 * constructor creates the kernel, the system and drive devices, the two parameters managers loaded
 * from the Data folder, the simulated drive with its protocols manager, the scope and a user
 * profile. It registers each of them under an id in the kernel's elements provider, then creates
 * the services by reflection. Run splits one command line into words and handles the built-in
 * words itself. Any other first word goes to the device's synchronous service of that name, with
 * key=value words applied as scope settings and parameter paths passed as IParameter arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using ArchitectureLayer.Architecture;
using ArchitectureLayer.Services;
using ATV71Dtm.Drive.DeviceServices.Common.Tools.ParametersManager;
using DD.SysDev.Architecture;
using DriveSimulator;
using ParametersManager.Architecture;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Parameters;
using Ps2ParametersManager;

namespace Example
{
    /// <summary>
    /// The host's part: the kernel, the system device and the drive's device object, every service
    /// of src/ created with the device as owner and registered under its id, and the host's own
    /// commands.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Prefix of every id registered below; the services rebuild those ids from Kernel.DomainId
        /// with the same formats, so the two must agree.
        /// </summary>
        public const string DomainId = "ATVLIFT";

        public Host()
        {
            // The kernel comes first because every brick below is built on it or registered in its
            // elements provider.
            Kernel = new Kernel(DomainId);
            SystemDevice = new SystemDeviceBrick("SystemDeviceModule", Kernel);
            Device = new DeviceBrick("DEV#Drive", Kernel, SystemDevice);
            Kernel.ElementsProvider.Register(SystemDevice.Id, SystemDevice);
            Kernel.ElementsProvider.Register(Device.Id, Device);
            // This id has the form CommandStopService reads in its constructor (domain, then
            // #FunctionModule#FunctionModule.DD.UserFunctions), so it must be registered before
            // RegisterServices runs.
            Kernel.ElementsProvider.Register(DomainId + "#FunctionModule#FunctionModule.DD.UserFunctions", new DD.FM.Architecture.FunctionsManagerBrick());
            DriveParametersManager = new Ps2ParametersManagerBrick(DomainId + "#DEV#Drive#DeviceModule.CD.ParameterModel");
            EnvironmentParametersManager = new ParametersManagerBrick(DomainId + "#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel");
            foreach (ParametersManagerBrick pm in ParametersManagers)
            {
                Kernel.ElementsProvider.Register(pm.PMId, pm);
            }
            // Model definitions are text files in the Data folder; the drive's model must be
            // loaded before MapDriveFunctions walks it.
            ParametersModelLoader.Load(DriveParametersManager, DataFile("DeviceParameters.txt"));
            ParametersModelLoader.Load(EnvironmentParametersManager, DataFile("Environment.txt"));
            Device.ParametersManager = DriveParametersManager;
            SystemDevice.ExtraDataParametersManager = EnvironmentParametersManager;
            // Created before MapDriveFunctions and the protocols manager, which both use it.
            Drive = new SimulatedDrive();
            MapDriveFunctions(DriveParametersManager.GetModels().Cast<PmElement>());
            // A missing setting, or a slave or port that does not parse, throws here and the host
            // is not built.
            Device.ProtocolsManager = new SimulatedProtocolsManager(Drive, LoadConnectionSettings());
            Scope = new ScopeGUI.ScopeGUIBrick("ScopeGUI", ScopeWindow.Create());
            Kernel.ElementsProvider.Register(Scope.Id, Scope);
            // transferRights is a comma-separated list whose entries are trimmed; TransferService
            // looks this profile up as the domain id plus #UserProfile.
            Kernel.ElementsProvider.Register(DomainId + "#UserProfile", new UserProfile(Setting("transferRights").Split(',').Select(t => t.Trim())));
            // Last, because service constructors may look up elements registered above.
            RegisterServices();
        }

        public Kernel Kernel { get; private set; }
        public SystemDeviceBrick SystemDevice { get; private set; }
        public DeviceBrick Device { get; private set; }
        public Ps2ParametersManagerBrick DriveParametersManager { get; private set; }
        public ParametersManagerBrick EnvironmentParametersManager { get; private set; }
        public SimulatedDrive Drive { get; private set; }
        public ScopeGUI.ScopeGUIBrick Scope { get; private set; }

        private IEnumerable<ParametersManagerBrick> ParametersManagers
        {
            // The drive manager comes first, and GetElement relies on that order.
            get { return new[] { DriveParametersManager, EnvironmentParametersManager }; }
        }

        private static string DataFile(string name)
        {
            // Resolved against the executable's directory, not the current directory.
            return System.IO.Path.Combine(AppContext.BaseDirectory, "Data", name);
        }

        /// <summary>Settings from host.settings (key=value lines), each overridable by HOST_&lt;KEY&gt;.</summary>
        private static DriveConnectionSettings LoadConnectionSettings()
        {
            // byte.Parse limits the slave to 0..255 and ushort.Parse limits the port to 0..65535;
            // out-of-range text throws OverflowException.
            return new DriveConnectionSettings
            {
                Protocol = Setting("protocol"),
                SlaveAddress = byte.Parse(Setting("slave"), CultureInfo.InvariantCulture),
                TcpAddress = Setting("tcpAddress"),
                TcpPort = ushort.Parse(Setting("tcpPort"), CultureInfo.InvariantCulture),
            };
        }

        private static string Setting(string key)
        {
            // The file is read again on each call. Lines without '=', and lines whose first
            // non-space character is '#', are skipped. The key is the text before the first '='
            // and the value is the rest, both trimmed, so "tcpPort = 502 " gives tcpPort → "502".
            // A key that appears twice makes ToDictionary throw.
            Dictionary<string, string> values = System.IO.File.ReadAllLines(System.IO.Path.Combine(AppContext.BaseDirectory, "host.settings"))
                .Where(l => l.Contains('=') && !l.TrimStart().StartsWith("#", StringComparison.Ordinal))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
            // The environment variable wins, so tcpPort is overridden by HOST_TCPPORT. With
            // neither present, the indexer throws KeyNotFoundException.
            return Environment.GetEnvironmentVariable("HOST_" + key.ToUpperInvariant()) ?? values[key];
        }

        /// <summary>Gives the drive the (function, function index) of each model parameter with a Modbus address.</summary>
        private void MapDriveFunctions(IEnumerable<PmElement> elements)
        {
            foreach (PmElement element in elements)
            {
                IAttribute address = element.GetAttribute("mbAddress");
                IAttribute function = element.GetAttribute(ParametersManagerTools._FunctionAttributeId);
                IAttribute index = element.GetAttribute(ParametersManagerTools._FunctionIndexAttributeId);
                // Only IParameter elements that carry all three attributes are mapped; other
                // elements are skipped but their children are still searched.
                if (element is IParameter && address != null && function != null && index != null)
                {
                    // The arguments are passed in the order function, function index, Modbus
                    // address.
                    Drive.MapFunction(ParametersManagerTools._GetAttributeUShortValue(function),
                        ParametersManagerTools._GetAttributeUShortValue(index), ParametersManagerTools._GetAttributeUShortValue(address));
                }
                // Recurses into the children of every element, parameters included, so the whole
                // tree under each model is walked.
                MapDriveFunctions(element.Children<PmElement>());
            }
        }

        /// <summary>The model element at this path, in whichever parameters manager holds it.</summary>
        public object GetElement(string path)
        {
            // Each manager is asked in turn and the first non-null element is returned; the result
            // is null when neither manager holds the path.
            return ParametersManagers.Select(pm => pm.GetElement(path)).FirstOrDefault(e => e != null);
        }

        private void RegisterServices()
        {
            Assembly services = typeof(ATV71Dtm.Drive.DeviceServices.Common.Modbus.Identification.DeepIdentifyService).Assembly;
            // Only concrete types derived from one of the three service bases are considered.
            foreach (Type type in services.GetTypes().Where(t => !t.IsAbstract && (typeof(SynchronousService).IsAssignableFrom(t)
                || typeof(CyclicService).IsAssignableFrom(t) || typeof(AsynchronousServiceLoop).IsAssignableFrom(t))))
            {
                // A usable constructor takes exactly one parameter whose type accepts a
                // DeviceBrick; types without one are skipped because the service stays null.
                ConstructorInfo constructor = type.GetConstructors().FirstOrDefault(c => c.GetParameters().Length == 1
                    && c.GetParameters()[0].ParameterType.IsAssignableFrom(typeof(DeviceBrick)));
                object service = constructor == null ? null : constructor.Invoke(new object[] { Device });
                // The tests run in this order, so a CyclicService is added as cyclic first.
                // Anything that passes neither test is a SynchronousService by the filter above,
                // which makes the final cast valid.
                if (service is CyclicService)
                {
                    Device.AddCyclicService((CyclicService)service);
                }
                else if (service is AsynchronousServiceLoop)
                {
                    Device.AddAsynchronousService(((AsynchronousServiceLoop)service).Id, service);
                }
                else if (service != null)
                {
                    Device.AddSynchronousService((SynchronousService)service);
                }
            }
        }

        /// <summary>Runs one command line and returns what it printed.</summary>
        public string Run(string commandLine)
        {
            // A null separator splits on any whitespace, and empty entries are dropped, so runs of
            // spaces act as one separator and a blank line gives no words.
            string[] words = commandLine.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return string.Empty;
            }
            switch (words[0])
            {
                case "get":
                    // get and set need a path word; Attribute throws ArgumentException when the
                    // path names no attribute.
                    return Attribute(words[1]).AsString();
                case "set":
                    // The value is the remaining words joined by single spaces. The attribute is
                    // read again afterwards, so the reply shows what it holds after the change.
                    Attribute(words[1]).ChangeFrom(this, string.Join(" ", words.Skip(2)));
                    return Attribute(words[1]).AsString();
                case "reg":
                    return Register(words);
                case "wait":
                    System.Threading.Thread.Sleep(int.Parse(words[1], CultureInfo.InvariantCulture));
                    return string.Empty;
                case "stop":
                    Kernel.ServicesManager.Stop(words[1]);
                    return string.Empty;
                case "file":
                    return ModelFile(words);
                case "drivefile":
                    // With text after the name, the drive file is written first as UTF-8 and then
                    // read back; a file the drive does not have reads as empty text.
                    if (words.Length > 2)
                    {
                        Drive.SetFile(words[1], Encoding.UTF8.GetBytes(string.Join(" ", words.Skip(2))));
                    }
                    return Encoding.UTF8.GetString(Drive.GetFile(words[1]) ?? new byte[0]);
                case "step":
                    // An unknown cyclic service gives a message rather than an exception.
                    return Device.CyclicServiceExists(words[1]) ? Device.StepCyclicService(words[1]).ToString() : "unknown service: " + words[1];
            }
            if (!Device.SynchronousServiceExists(words[0]))
            {
                return "unknown command: " + words[0];
            }
            // key=value words set the scope window, whose settings then come first.
            string[] settings = words.Skip(1).Where(w => w.Contains('=')).ToArray();
            // Settings apply in the order given and before the call, so "scope=SlowScope rate=..."
            // selects the slow scope first and then sets its rate.
            Array.ForEach(settings, w => ScopeWindow.Set(Scope.Attributes, w, Device.DeviceId));
            // The scope attributes are passed only when at least one setting was given, and then
            // as the first argument.
            object[] window = settings.Length > 0 ? new object[] { Scope.Attributes } : new object[0];
            // The remaining words keep their order after the window, and ToArgument converts each
            // one. For example, "Svc rate=X P", with P a parameter path, calls Svc with {
            // Scope.Attributes, the IParameter at P }.
            object[] result = Device.ExecuteSynchronousDeviceService(words[0], window.Concat(words.Skip(1).Where(w => !w.Contains('=')).Select(ToArgument)).ToArray());
            // A null result prints "null"; otherwise the items are joined by spaces, and a null
            // item prints as empty text.
            return result == null ? "null" : string.Join(" ", result.Select(r => Convert.ToString(r)));
        }

        /// <summary>reg &lt;address&gt; [&lt;value&gt;]: reads or sets a drive register (decimal address, value decimal or 0x hex).</summary>
        private string Register(string[] words)
        {
            // The address is decimal only.
            ushort address = ushort.Parse(words[1], CultureInfo.InvariantCulture);
            if (words.Length > 2)
            {
                string value = words[2];
                // For example, "reg 100 0x1F" writes 31 to register 100; a value above 65535
                // throws OverflowException.
                Drive.SetRegister(address, value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? ushort.Parse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                    : ushort.Parse(value, CultureInfo.InvariantCulture));
            }
            // The register is read back after any write, so the reply is what the drive holds.
            return Drive.GetRegister(address).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>file &lt;name&gt; [&lt;text&gt;]: reads or sets a file of the drive's model (version V1) as text.</summary>
        private string ModelFile(string[] words)
        {
            // Both the write and the read use version V1 of the file in the DeviceParameters
            // model.
            IModel model = DriveParametersManager.GetModel("DeviceParameters");
            if (words.Length > 2)
            {
                model.SetFileContent(words[1], "V1", Encoding.UTF8.GetBytes(string.Join(" ", words.Skip(2))));
            }
            return Encoding.UTF8.GetString(model.GetFileContent(words[1], "V1") ?? new byte[0]);
        }

        private IAttribute Attribute(string path)
        {
            IAttribute attribute = GetElement(path) as IAttribute;
            if (attribute == null)
            {
                throw new ArgumentException("no attribute at " + path);
            }
            // An unknown path and an element that is not an attribute both end in the exception
            // above.
            return attribute;
        }

        /// <summary>A parameter's path becomes that IParameter, paths joined by commas a List of them.</summary>
        private object ToArgument(string word)
        {
            // Each comma-separated part is resolved, and OfType drops the parts that are not
            // parameters.
            List<IParameter> parameters = word.Split(',').Select(GetElement).OfType<IParameter>().ToList();
            // Unless every part resolved, the word passes through as a string, so "A,B" with only
            // A a parameter stays "A,B".
            if (parameters.Count == 0 || parameters.Count != word.Split(',').Length)
            {
                return word;
            }
            // "A,B" with both parts resolved gives a List of two parameters, and "A" alone gives
            // that IParameter itself.
            return word.Contains(',') ? (object)parameters : parameters[0];
        }
    }
}
