using System;
using IXVEVO.PlatformCertificate.Validator.Models;
using Org.BouncyCastle.X509;

namespace IXVEVO.PlatformCertificate.Validator.Services
{
    /// <summary>
    ///     Validates platform certificates against the device EK certificate and the issuing CAs
    /// </summary>
    public interface IPlatformCertValidatorService : IDisposable
    {
        /// <summary>
        ///     Validates a platform certificate: EK holder, then the full chain up to the root CA
        /// </summary>
        /// <param name="platformCertificate">The platform certificate</param>
        /// <param name="ekCertificateBytes">The EK certificate</param>
        /// <param name="icaCertificateBytes">The ICA certificate</param>
        /// <param name="rootCaCertificateBytes">The Root CA certificate</param>
        /// <param name="validateRevocation">Whether to check each certificate against its CRL list</param>
        /// <returns>Certificate validation result; a failed check throws a CertificateValidationException</returns>
        CertificateValidationResult ValidatePlatformCertificate(X509V2AttributeCertificate platformCertificate,
            byte[] ekCertificateBytes, byte[] icaCertificateBytes, byte[] rootCaCertificateBytes, bool validateRevocation = false);

        /// <summary>
        ///     Validates a platform certificate: EK holder, then the certificate against its ICA (no root CA)
        /// </summary>
        /// <param name="platformCertificate">The platform certificate</param>
        /// <param name="ekCertificateBytes">The EK certificate</param>
        /// <param name="icaCertificateBytes">The ICA certificate</param>
        /// <param name="setValidityState">True to report a failed check in the result instead of throwing it</param>
        /// <returns>Certificate validation result</returns>
        CertificateValidationResult ValidatePlatformCertificate(X509V2AttributeCertificate platformCertificate,
            byte[] ekCertificateBytes, byte[] icaCertificateBytes, bool setValidityState);
    }
}
