using System;
using IXVEVO.PlatformCertificate.Validator.Models;
using Org.BouncyCastle.X509;

namespace IXVEVO.PlatformCertificate.Validator.Services
{
    /// <summary>
    ///     Validates the chain Root CA, ICA, platform certificate
    /// </summary>
    public interface ICertificateChainValidationService : IDisposable
    {
        /// <summary>
        ///     Validates the platform certificate chain with ICA and Root CA certificates
        /// </summary>
        /// <param name="platformCertificate">The platform certificate</param>
        /// <param name="icaCertificateBytes">The ICA certificate</param>
        /// <param name="rootCaCertificateBytes">The Root CA certificate</param>
        /// <param name="validateRevocation">Whether to check each certificate against its CRL list</param>
        /// <returns>The validation result; a failed check throws a CertificateValidationException</returns>
        CertificateValidationResult ValidateChain(X509V2AttributeCertificate platformCertificate, byte[] icaCertificateBytes,
            byte[] rootCaCertificateBytes, bool validateRevocation = false);

        /// <summary>
        ///     Validates the platform certificate against its issuing ICA only
        /// </summary>
        /// <param name="platformCertificate">The platform certificate</param>
        /// <param name="icaCertificateBytes">The ICA certificate</param>
        /// <returns>The validation result; a failed check throws a CertificateValidationException</returns>
        CertificateValidationResult ValidateAgainstIca(X509V2AttributeCertificate platformCertificate, byte[] icaCertificateBytes);
    }
}
