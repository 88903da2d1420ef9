/*
 * Pipe message envelope: a type tag choosing the handler, plus a serialized payload string.
 */
namespace NotificationApp.NamedPipe.Message
{
    public class NamedPipeMessage
    {
        public NotificationAppMessageType MessageType { get; set; }
        public string Message { get; set; }

        public NamedPipeMessage()
        {
        }
    }
}
