namespace NotificationApp.NamedPipe.Message.DeviceNotification
{
    /// <summary>
    /// The service asks to (un)register for network-adapter changes.
    /// </summary>
    public class RegisterNetworkDeviceChanges
    {
        /// <summary>
        /// The events to report, or Unregister.
        /// </summary>
        public DeviceEvent EventToListen { get; set; }
    }
}
