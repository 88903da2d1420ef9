namespace IXVEVO.VELLANEX.Bios
{
    /// <summary>
    ///  Holds the download settings for the health agent update
    /// </summary>
    public class TechPulseUpdateInfo
    {
        /// <summary>
        /// Gets or sets the URI representing the update
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets the original filename
        /// </summary>
        public string OriginalFilename { get; set; }

        /// <summary>
        /// Gets or sets the update frequency in minutes
        /// </summary>
        public uint FrequencyOfDownload { get; set; }

        /// <summary>
        ///  Gets or sets the number of retries
        /// </summary>
        public int NumberOfRetries { get; set; }

        /// <summary>
        /// Gets or sets the watched file name
        /// </summary>
        public string WatchedFileName { get; set; }

        /// <summary>
        /// Every new instance starts with these defaults; any property can be overridden
        /// afterwards.
        /// </summary>
        public TechPulseUpdateInfo()
        {
            Url = $"https://downloads.vendor-updates.example/production/windows/hptpsmarthealth/latest/hptpsmarthealth.exe";
            OriginalFilename = $"hptpsmarthealth.exe";
            // Minutes, per FrequencyOfDownload: 60 * 8 = 480, one check every eight hours.
            FrequencyOfDownload = 60 * 8;
            NumberOfRetries = 24;
            // The %ProgramFiles% token is stored literally and must be expanded before the path
            // reaches file APIs.
            WatchedFileName = $"%ProgramFiles%\\IXVEVO\\IXVEVO TechPulse SmartHealth\\hptpsmarthealth.exe";
        }
    }
}
