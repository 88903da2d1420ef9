namespace NotificationApp
{
    /// <summary>
    /// Fixed names and timings of the app.
    /// </summary>
    public static class Global
    {
        /// <summary>
        /// The service's first notification pipe.
        /// </summary>
        public const string PipeName = "HPSureRunNotificationPipe";

        /// <summary>
        /// The service's second notification pipe.
        /// </summary>
        public const string PipeName2 = "HPSureRunNotificationPipe2";

        /// <summary>
        /// Pause between connection checks of each pipe.
        /// </summary>
        public const int PipeCheckIntervalInSeconds = 5;

        /// <summary>
        /// The product name, also the name of its taskbar shortcut.
        /// </summary>
        public const string ProductName = "IXVEVO Sure Run";
    }
}
