using System;

namespace NotificationApp.NamedPipe.Message.DeviceNotification
{
    /// <summary>
    /// Device events; Unregister (none) ends the listening.
    /// </summary>
    [Flags]
    public enum DeviceEvent
    {
        Unregister = 0,
        DevNodeChanged = 1,
    }
}
