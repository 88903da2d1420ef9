using System;

namespace NotificationApp.NamedPipe.Message.ResumeSuspendedItem
{
    /// <summary>
    /// Request to the service: resume the suspended item.
    /// </summary>
    public class ResumeSuspendedItem
    {
        /// <summary>
        /// The Guid of the item to resume, as QuarantinedItem carries it.
        /// </summary>
        public Guid Guid { get; set; }
    }
}
