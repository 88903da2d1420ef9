using IXVEVO.PlatformCertificate.Shared.Installer.Constants;

namespace IXVEVO.PlatformCertificate.Installer
{
    /// <summary>
    /// Installs platform certificate bundles into the EFI system partition and the UEFI variables, and removes them.
    /// </summary>
    public interface IFirmwarePlatformCertificateInstaller
    {
        /// <summary>
        /// Installs a platform certificate given as bytes: a bare certificate (stored as
        /// <c>HPInc.&lt;serial&gt;.BASE.cer</c>) or a zip bundle.
        /// </summary>
        /// <param name="certificateBytes">The certificate or zip bundle.</param>
        /// <param name="serialNumber">The device serial number; when null it is read from the certificate.</param>
        /// <param name="installRimBundle">Whether the RIM files of a bundle are installed.</param>
        /// <returns>The result of the installation.</returns>
        ReturnCode InstallCertificateBundleFromBytes(byte[] certificateBytes, string serialNumber = null, bool installRimBundle = true);

        /// <summary>
        /// Installs a platform certificate from a <c>.cer</c> or <c>.zip</c> file.
        /// </summary>
        /// <param name="filepath">The path of the file.</param>
        /// <param name="installRimBundle">Whether the RIM files of a bundle are installed.</param>
        /// <returns>The result of the installation.</returns>
        ReturnCode InstallCertificateBundleFromFile(string filepath, bool installRimBundle = true);

        /// <summary>
        /// Removes the platform certificate and RIM from the UEFI variables and the EFI system partition.
        /// </summary>
        /// <returns>True when every removal succeeded.</returns>
        bool DeleteAndCleanupPlatformCertificates();
    }
}
