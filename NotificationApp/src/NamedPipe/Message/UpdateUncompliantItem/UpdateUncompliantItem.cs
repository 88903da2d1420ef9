namespace NotificationApp.NamedPipe.Message.UpdateUncompliantItem
{
    /// <summary>
    /// One uncompliant item to update in, or add to, the dashboard's list.
    /// </summary>
    public class UpdateUncompliantItem
    {
        /// <summary>
        /// The item.
        /// </summary>
        public QuarantinedItem ItemToUpdate { get; set; }
    }
}
