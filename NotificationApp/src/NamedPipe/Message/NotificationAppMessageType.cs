namespace NotificationApp.NamedPipe.Message
{
    /// <summary>
    /// Kind of a NamedPipeMessage. XmlSerializer writes the member names, so they (misspelling
    /// included) are the wire contract with the service.
    /// </summary>
    public enum NotificationAppMessageType
    {
        IgnoreOtherPipes,
        Toast,
        SystemStatusUpdate,
        ManifestUpdate,
        UpdateUncompliantItem,
        FinishNotificationApp,
        DeactivateAgent,
        RegisterNetworkDeviceNodeChages,
        ResumeSuspendedItem,
        RemoveNetworkIsolation,
        NotifyNetworkDeviceNodeChanged,
    }
}
