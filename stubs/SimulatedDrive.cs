// Stand-in for the drive itself: its 16-bit registers by Modbus address, the same registers reached by
// (function, function index), a lock id per configuration index and the open session. Communication
// services are methods marked [CommunicationService(id)]; other partial files add services that way.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace DriveSimulator
{
    /// <summary>Marks a method of <see cref="SimulatedDrive"/> answering one communication service id.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommunicationServiceAttribute : Attribute
    {
        public CommunicationServiceAttribute(string serviceId)
        {
            ServiceId = serviceId;
        }

        public string ServiceId { get; private set; }
    }

    /// <summary>The simulated drive: registers, function table, locks and session.</summary>
    public partial class SimulatedDrive
    {
        private readonly Dictionary<ushort, ushort> registers = new Dictionary<ushort, ushort>();
        private readonly HashSet<ushort> readOnlyRegisters = new HashSet<ushort>();
        private readonly HashSet<ushort> missingRegisters = new HashSet<ushort>();
        private readonly Dictionary<Tuple<ushort, ushort>, ushort> functions = new Dictionary<Tuple<ushort, ushort>, ushort>();
        private readonly Dictionary<ushort, ushort> lockIds = new Dictionary<ushort, ushort>();
        private readonly HashSet<ushort> lockHeld = new HashSet<ushort>();
        private readonly Dictionary<string, MethodInfo> services;
        /// <summary>The register of the active configuration (CNFS): 0..2 for configurations 1..3.</summary>
        public const ushort ActiveConfigurationAddress = 8031;
        /// <summary>The states (local, local HMI, write parameter, save) of a lock for a configuration change.</summary>
        private static readonly bool[] ChangeConfigurationLock = { true, true, true, false };
        private ushort lastLockId;
        private int sessionCount;

        public SimulatedDrive()
        {
            services = GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.GetCustomAttribute<CommunicationServiceAttribute>() != null)
                .ToDictionary(m => m.GetCustomAttribute<CommunicationServiceAttribute>().ServiceId);
        }

        /// <summary>True while the drive does not answer (a cable pulled): the port then reports a timeout.</summary>
        public bool Unreachable { get; set; }

        /// <summary>The id of the open session, or null.</summary>
        public string SessionId { get; private set; }

        public ushort GetRegister(ushort address)
        {
            lock (registers)
            {
                ReactToCommandRead(address);
                ushort value;
                registers.TryGetValue(address, out value);
                return value;
            }
        }

        /// <summary>Sets a register as a person at the drive would (read-only registers too).</summary>
        public void SetRegister(ushort address, ushort value)
        {
            lock (registers)
            {
                registers[address] = value;
                ReactToCommandWrite(address, value);
            }
        }

        /// <summary>Makes the drive have no register at this Modbus address: a read of it is refused.</summary>
        public void RemoveRegister(ushort address)
        {
            missingRegisters.Add(address);
        }

        /// <summary>Makes (function, functionIndex) address the register at this Modbus address.</summary>
        public void MapFunction(ushort function, ushort functionIndex, ushort address)
        {
            functions[Tuple.Create(function, functionIndex)] = address;
        }

        /// <summary>The lock id held on this configuration index, 0 when none.</summary>
        public ushort GetLockId(ushort configurationIndex)
        {
            ushort id;
            lockIds.TryGetValue(configurationIndex, out id);
            return id;
        }

        /// <summary>Opens a session (locks of an earlier one are dropped) and returns its id.</summary>
        public string OpenSession()
        {
            lockIds.Clear();
            lockHeld.Clear();
            SessionId = "Session" + (++sessionCount).ToString(CultureInfo.InvariantCulture);
            return SessionId;
        }

        /// <summary>Closes the session with this id; false when it is not the open one.</summary>
        public bool CloseSession(string sessionId)
        {
            if (SessionId == null || sessionId != SessionId)
            {
                return false;
            }
            SessionId = null;
            lockIds.Clear();
            lockHeld.Clear();
            return true;
        }

        /// <summary>
        /// Answers a communication service; null when the drive is unreachable, the service unknown, or
        /// the first argument is not the open session's id.
        /// </summary>
        public object[] Execute(string serviceId, object[] arguments)
        {
            MethodInfo service;
            if (Unreachable || !services.TryGetValue(serviceId, out service) || SessionId == null
                || arguments.Length == 0 || !SessionId.Equals(arguments[0]))
            {
                return null;
            }
            lock (registers)
            {
                return (object[])service.Invoke(this, new object[] { arguments });
            }
        }

        private bool IsCurrentLockId(ushort lockId)
        {
            return lockId != 0 && lockIds.ContainsValue(lockId);
        }

        private bool CanWrite(IEnumerable<ushort> addresses)
        {
            return !addresses.Any(a => readOnlyRegisters.Contains(a) || IsStatusRegister(a));
        }

        /// <summary>
        /// (connId, ushort lockId, ushort cfgIndex, bool local, bool localHmi, bool writeParam,
        /// bool savePersistent, bool securedMode, bool ack, int timeout) -> [true, ushort lockId]. The holder
        /// of the current id may change its states; all states false keeps the id but frees the lock for
        /// a new holder; a lock held with states by another id is refused. A lock for a configuration
        /// change makes that configuration (1..3) the active one.
        /// </summary>
        [CommunicationService("LOCK_DEVICE")]
        private object[] LockDevice(object[] arguments)
        {
            ushort lockId = (ushort)arguments[1];
            ushort configurationIndex = (ushort)arguments[2];
            bool held = arguments.Skip(3).Take(6).Any(a => (bool)a);
            ushort current = GetLockId(configurationIndex);
            if (current == 0 || lockId != current)
            {
                if (lockHeld.Contains(configurationIndex))
                {
                    return new object[] { false, (ushort)0 };
                }
                lastLockId = (ushort)(lastLockId % ushort.MaxValue + 1);
                current = lastLockId;
                lockIds[configurationIndex] = current;
            }
            if (configurationIndex > 0 && arguments.Skip(3).Take(4).Cast<bool>().SequenceEqual(ChangeConfigurationLock))
            {
                registers[ActiveConfigurationAddress] = (ushort)(configurationIndex - 1);
            }
            if (held)
            {
                lockHeld.Add(configurationIndex);
            }
            else
            {
                lockHeld.Remove(configurationIndex);
            }
            return new object[] { true, current };
        }

        /// <summary>(connId, ushort address, ushort count, int timeout) -> [connId, 4 hex digits per word]; null for a missing register.</summary>
        [CommunicationService("READ_PARAMETER")]
        private object[] ReadParameter(object[] arguments)
        {
            ushort address = (ushort)arguments[1];
            ushort count = (ushort)arguments[2];
            StringBuilder hex = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                if (missingRegisters.Contains((ushort)(address + i)))
                {
                    return null;
                }
                hex.Append(GetRegister((ushort)(address + i)).ToString("X4", CultureInfo.InvariantCulture));
            }
            return new object[] { arguments[0], hex.ToString() };
        }

        /// <summary>(connId, ushort address, string hex, int timeout) -> [connId]; null when refused.</summary>
        [CommunicationService("WRITE_PARAMETER")]
        private object[] WriteParameter(object[] arguments)
        {
            ushort address = (ushort)arguments[1];
            string hex = (string)arguments[2];
            if (hex.Length == 0 || hex.Length % 4 != 0 && hex.Length > 4)
            {
                return null;
            }
            hex = hex.PadLeft(4, '0');
            ushort[] words = new ushort[hex.Length / 4];
            for (int i = 0; i < words.Length; i++)
            {
                if (!ushort.TryParse(hex.Substring(4 * i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out words[i]))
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

        /// <summary>Registers of count consecutive function indexes; null where (function, index) is unknown.</summary>
        private ushort?[] FunctionAddresses(ushort function, ushort functionIndex, ushort count)
        {
            ushort?[] addresses = new ushort?[count];
            for (int i = 0; i < count; i++)
            {
                ushort address;
                if (functions.TryGetValue(Tuple.Create(function, (ushort)(functionIndex + i)), out address))
                {
                    addresses[i] = address;
                }
            }
            return addresses;
        }

        /// <summary>
        /// (connId, ushort lockId, ushort function, ushort functionIndex, ushort count, int timeout)
        /// -> [true, null, null, ushort[count]]; [false] for a lock id that is not current. Unknown
        /// functions read as 0.
        /// </summary>
        [CommunicationService("READ_FUNCTION")]
        private object[] ReadFunction(object[] arguments)
        {
            if (!IsCurrentLockId((ushort)arguments[1]))
            {
                return new object[] { false };
            }
            ushort?[] addresses = FunctionAddresses((ushort)arguments[2], (ushort)arguments[3], (ushort)arguments[4]);
            ushort[] values = addresses.Select(a => a.HasValue ? GetRegister(a.Value) : (ushort)0).ToArray();
            return new object[] { true, null, null, values };
        }

        /// <summary>
        /// (connId, [ushort lockId, sent only when not 0], ushort function, ushort functionIndex,
        /// ushort count, ushort[] values, int timeout) -> [bool ok]. Refused without the current lock id
        /// or when a register is read-only; writes to unknown functions are dropped.
        /// </summary>
        [CommunicationService("WRITE_FUNCTION")]
        private object[] WriteFunction(object[] arguments)
        {
            int n = arguments.Length;
            ushort lockId = n == 7 ? (ushort)arguments[1] : (ushort)0;
            ushort count = (ushort)arguments[n - 3];
            ushort[] values = (ushort[])arguments[n - 2];
            ushort?[] addresses = FunctionAddresses((ushort)arguments[n - 5], (ushort)arguments[n - 4], count);
            if (!IsCurrentLockId(lockId) || values.Length < count
                || !CanWrite(addresses.Where(a => a.HasValue).Select(a => a.Value)))
            {
                return new object[] { false };
            }
            for (int i = 0; i < count; i++)
            {
                if (addresses[i].HasValue)
                {
                    SetRegister(addresses[i].Value, values[i]);
                }
            }
            return new object[] { true };
        }
    }
}
