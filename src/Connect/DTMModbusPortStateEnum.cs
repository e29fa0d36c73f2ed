namespace ATV71Dtm.Drive.DeviceServices.Common
{
    /// <summary>
    /// States of the Modbus port written to the environment's connection status when synchronized
    /// mode ends (BeforeConnectedMode writes the raw values 0, 1 and 2 while it connects).
    /// </summary>
    public enum DTMModbusPortStateEnum : uint
    {
        ConnectingOperate = 3,
        Operate = 4
    }
}
