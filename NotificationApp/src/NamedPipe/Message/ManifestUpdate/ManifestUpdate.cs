namespace NotificationApp.NamedPipe.Message.ManifestUpdate
{
    /// <summary>
    /// Settings of the service's manifest the dashboard shows.
    /// </summary>
    public class ManifestUpdate
    {
        /// <summary>
        /// How the service acts on a fault.
        /// </summary>
        public string FaultOperationMode { get; set; }

        /// <summary>
        /// Whether the user may overwrite protected items.
        /// </summary>
        public bool OverwritePermission { get; set; }
    }
}
