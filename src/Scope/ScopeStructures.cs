namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.src.Scope
{
    /// <summary>
    /// Description of one scope channel.
    /// </summary>
    public struct Channel
    {
        /// <summary>
        /// One channel of the scope, addressed in three forms, with its captured samples in Points.
        /// </summary>
        public uint LogicalAddress;
        public ushort ModbusAddress;
        public uint PhysicalAddress;
        public int[] Points;
    }

    /// <summary>
    /// Description of the scope trigger.
    /// </summary>
    public struct Trigger
    {
        /// <summary>
        /// Trigger settings for the scope, including which signal triggers and the sampling time.
        /// </summary>
        public uint TriggerLogical;
        public ushort TriggerModbus;
        public uint TriggerPhysical;
        public uint SamplingTime;
        public uint TriggerMask1;
        public uint TriggerMask2;
        public uint TriggerValue1;
        public uint TriggerValue2;
        public ushort TriggerOperation;
        /// <summary>
        /// Signed, unlike the other 16-bit fields, so the delay can be negative.
        /// </summary>
        public short TriggerDelay;
        public ushort TriggerPositionInTable;
        public ushort ScopeMode;
        public ushort TriggerFilter;
    }

    /// <summary>
    /// User data for the scope.
    /// </summary>
    public struct UserData
    {
        /// <summary>
        /// One parameter value sent along with the scope setup.
        /// </summary>
        public int LogicalAddress;
        public int PhysicalAddress;
        public int ParameterValue;
    }
}
