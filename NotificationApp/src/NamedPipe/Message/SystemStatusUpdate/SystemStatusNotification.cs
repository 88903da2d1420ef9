using System.Collections.Generic;
using NotificationApp.NamedPipe.Message.UpdateUncompliantItem;

namespace NotificationApp.NamedPipe.Message.SystemStatusUpdate
{
    /// <summary>
    /// The service's status and its full list of uncompliant items.
    /// </summary>
    public class SystemStatusNotification
    {
        /// <summary>
        /// The status text the dashboard shows.
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Replaces the dashboard's list.
        /// </summary>
        public List<QuarantinedItem> UncompliantItems { get; set; } = new List<QuarantinedItem>();
    }
}
