namespace IXVEVO.PlatformCertificate.Util.Services
{
    /// <summary>
    /// Reads the device's BIOS settings.
    /// </summary>
    public interface IHpBiosSettings
    {
        /// <summary>
        /// Gets the device's Feature Byte.
        /// </summary>
        string GetFeatureByte();

        /// <summary>
        /// Gets the device's serial number.
        /// </summary>
        string GetSerialNumber();
    }
}
