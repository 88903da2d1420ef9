namespace NotificationApp.NamedPipe.Message.DeviceNotification
{
    /// <summary>
    /// Tells the service a registered device event happened.
    /// </summary>
    public class DeviceNotification
    {
        /// <summary>
        /// The event.
        /// </summary>
        public DeviceEvent EventDispatched { get; set; }

        /// <summary>
        /// The device interface name, if known.
        /// </summary>
        public string Dbcc_name { get; set; }
    }
}
