namespace IXVEVO.PlatformCertificate.Shared.Installer.Constants
{
    /// <summary>
    /// Result of a platform certificate installation.
    /// </summary>
    public enum ReturnCode
    {
        /// <summary>The certificate bundle was installed (or a newer one was already in place).</summary>
        Success = 0,

        /// <summary>The certificate holder does not name this device's endorsement key.</summary>
        FailureInvalidPlatformCertAgainstDevice = 1,

        /// <summary>The certificate does not chain to its ICA and root CA.</summary>
        FailureInvalidCertificateChain = 2,

        /// <summary>The certificate bundle could not be written to the EFI system partition.</summary>
        FailureInstallPlatformCertSwidFromEfi = 3,

        /// <summary>The certificate could not be written to its UEFI variable.</summary>
        FailureInstallUefiData = 4
    }
}
