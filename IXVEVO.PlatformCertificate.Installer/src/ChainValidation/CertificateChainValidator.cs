/*
 * Checks an attribute certificate against its intermediate and root CA certificates. When the
 * caller passes neither CA, both are read from the ESP through an EspInstaller and DER-encoded. A
 * fresh CertificateChainValidationService then gives the verdict, and any exception along the way
 * is logged and returned as false.
 */
using System;
using IXVEVO.PlatformCertificate.Installer.Esp;
using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Logging.Adapters;
using IXVEVO.PlatformCertificate.Validator.Services;
using Org.BouncyCastle.X509;

namespace IXVEVO.PlatformCertificate.Installer.ChainValidation
{
    /// <summary>
    /// Hands the chain check on to <see cref="CertificateChainValidationService"/> and turns its failures into false.
    /// </summary>
    public class CertificateChainValidator : ICertificateChainValidator
    {
        private readonly ILoggerAdapter _logger;
        private readonly IEspInstaller _espInstaller;

        /// <summary>
        /// Initializes a new instance of the <see cref="CertificateChainValidator"/> class.
        /// </summary>
        /// <param name="logger">The logger adapter.</param>
        public CertificateChainValidator(ILoggerAdapter logger)
        {
            // A null logger falls back to the shared no-op adapter, so Validate can always log.
            // The EspInstaller gets this resolved adapter, not the possibly null argument.
            _logger = logger ?? NullLoggerAdapter.Instance;
            _espInstaller = new EspInstaller(logger: _logger);
        }

        /// <inheritdoc/>
        public bool Validate(X509V2AttributeCertificate certificate, byte[] icaBytes, byte[] rootCaBytes)
        {
            try
            {
                // The ESP is read only when both arguments are null. If just one is given, the
                // other stays null and goes to the service as it is.
                if (icaBytes == null && rootCaBytes == null)
                {
                    var (ica, rootCa) = _espInstaller.LoadCaCertificatesFromEsp();
                    // A CA missing from the ESP does not fail here; its bytes stay null and are
                    // passed on to the service.
                    icaBytes = ica?.GetEncoded();
                    rootCaBytes = rootCa?.GetEncoded();
                }

                // A new service is made for each call and disposed as soon as IsValid has been
                // read. Its first argument is always null here.
                using (var service = new CertificateChainValidationService(null, _logger))
                {
                    return service.ValidateChain(certificate, icaBytes, rootCaBytes).IsValid;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace. A failure in the ESP
                // read, in the encoding or in the service all end here as false.
                _logger.Error("Certificate chain validation failed. Reason: {Message}", ex.Message);
                return false;
            }
        }
    }
}
