namespace ATV71Dtm.Drive.DeviceServices.Common.Modbus.src.Connect
{
    /// <summary>
    /// Result of one refresh step.
    /// </summary>
    public enum RefreshResult
    {
        /// <summary>
        /// Outcome of a single refresh step; TimeOut is also returned when reads are cut short.
        /// </summary>
        Success = 0,
        TimeOut = 1,
        NeedReConnect = 2
    }
}
