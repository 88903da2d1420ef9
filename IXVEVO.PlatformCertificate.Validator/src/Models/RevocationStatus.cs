namespace IXVEVO.PlatformCertificate.Validator.Models
{
    /// <summary>
    ///     Revocation status of a certificate
    /// </summary>
    public enum RevocationStatus
    {
        /// <summary>The certificate is not listed as revoked, or takes no part in CRL checking</summary>
        PASSED,

        /// <summary>The certificate is listed in its CRL</summary>
        REVOKED,

        /// <summary>The CRL could not be obtained or read</summary>
        UNAVAILABLE
    }
}
