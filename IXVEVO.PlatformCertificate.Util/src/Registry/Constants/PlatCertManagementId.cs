/*
 * Numeric ids 0 to 9 of the management step a status entry refers to; None, the default, marks an
 * unset value.
 */
namespace IXVEVO.PlatformCertificate.Registry.Constants
{
    /// <summary>
    /// Management actions reported with the status.
    /// </summary>
    public enum PlatCertManagementId
    {
        None = 0,
        GW = 1,
        TPMIdentityRequest = 2,
        CertificateDownload = 3,
        CertificateAuthenticate = 4,
        RecoverPlatCertIdentity = 5,
        InstallPlatformCertificate = 6,
        Retry = 7,
        /// <summary>
        /// This is an alias with the same value, 7, as Retry, so the two compare equal and a stored
        /// 7 cannot tell them apart.
        /// </summary>
        PlatCertRetry = Retry,
        InternalError = 8,
        PlatCertInternalFailure = 9,
    }
}
