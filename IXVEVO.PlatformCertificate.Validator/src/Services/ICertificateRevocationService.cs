using System;
using IXVEVO.PlatformCertificate.Validator.Models;
using Org.BouncyCastle.X509;

namespace IXVEVO.PlatformCertificate.Validator.Services
{
    /// <summary>
    ///     Checks certificates against the CRLs named in their CRL distribution points
    /// </summary>
    public interface ICertificateRevocationService : IDisposable
    {
        /// <summary>
        ///     Checks an X.509 certificate for revocation
        /// </summary>
        /// <param name="certificate">The certificate to check</param>
        /// <param name="issuerCertificate">The certificate of its issuer, whose key must have signed the CRL</param>
        /// <returns>The revocation result</returns>
        RevocationResult CheckCertificateRevocation(X509Certificate certificate, X509Certificate issuerCertificate);

        /// <summary>
        ///     Checks an X.509 v2 attribute certificate for revocation
        /// </summary>
        /// <param name="certificate">The attribute certificate to check</param>
        /// <param name="issuerCertificate">The certificate of its issuer, whose key must have signed the CRL</param>
        /// <returns>The revocation result</returns>
        RevocationResult CheckCertificateRevocation(X509V2AttributeCertificate certificate, X509Certificate issuerCertificate);
    }
}
