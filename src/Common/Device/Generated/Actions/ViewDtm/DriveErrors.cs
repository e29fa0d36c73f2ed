namespace ATV71Dtm.Drive.DeviceServices.Common.Device.Generated.Actions.ViewDtm
{
    /// <summary>
    /// The drive's error messages shown to the user; each holds the placeholder _ERRORCODE where its
    /// code goes.
    /// </summary>
    public static class DriveErrors
    {
        public const string _ERRORCODE = "<ERRORCODE>";

        public const string _ATV71DtmError_53006 = "Error " + _ERRORCODE + ": the drive is in its motor constants configuration, so the command panel can not take control of it.";
    }
}
