namespace NotificationApp.NamedPipe.Message.RemoveNetworkIsolation
{
    /// <summary>
    /// Request to the service: remove the network isolation.
    /// </summary>
    public class ChangeNetworkIsolationState
    {
    }
}
