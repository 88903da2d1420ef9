namespace NotificationApp.NamedPipe.Message.ResumeSuspendedItem
{
    /// <summary>
    /// Request to the service: resume the suspended item.
    /// </summary>
    public class ResumeSuspendedItem
    {
    }
}
