/*
 * Validates a platform attribute certificate in two stages: first that its holder matches the
 * device's EK certificate, then that it chains to its issuers. Each stage is delegated to an
 * injected or default service. The full overload checks the whole chain up to the Root CA and
 * always throws on failure. The ICA-only overload checks just the platform certificate against its
 * ICA and, when asked, turns a CertificateValidationException into a failed result. Only a chain
 * validation service created here is disposed with this instance.
 */
using System;
using IXVEVO.PlatformCertificate.Registry.Constants;
using IXVEVO.PlatformCertificate.Util.Exceptions;
using IXVEVO.PlatformCertificate.Validator.Models;
using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Logging.Adapters;
using Org.BouncyCastle.X509;

namespace IXVEVO.PlatformCertificate.Validator.Services
{
    /// <summary>
    ///     Implementation of the platform certificate validator service.
    ///     Orchestrates validation of platform certificates using specialized services.
    /// </summary>
    public class PlatformCertValidatorService : IPlatformCertValidatorService, IDisposable
    {
        /// <summary>
        /// Compares the certificate's Holder with the EK certificate bytes; this class never
        /// disposes it.
        /// </summary>
        private readonly IEkValidationService _ekValidationService;
        private readonly ICertificateChainValidationService _chainValidationService;
        /// <summary>
        /// True only when the constructor created the chain service; only then does Dispose(bool)
        /// release it.
        /// </summary>
        private readonly bool _ownsChainValidationService;
        private readonly ILoggerAdapter _logger;

        /// <summary>
        ///     Initializes a new instance of the <see cref="PlatformCertValidatorService" /> class
        /// </summary>
        /// <param name="ekValidationService">The EK validation service to use</param>
        /// <param name="chainValidationService">The certificate chain validation service to use</param>
        /// <param name="logger">The logger adapter</param>
        public PlatformCertValidatorService(IEkValidationService ekValidationService = null,
            ICertificateChainValidationService chainValidationService = null, ILoggerAdapter logger = null)
        {
            // The default EK service is built without the logger.
            _ekValidationService = ekValidationService ?? new EkValidationService();
            // The caller's logger, possibly null, is forwarded so the default chain service and
            // its revocation service log to the same place.
            _chainValidationService = chainValidationService ?? new CertificateChainValidationService(null, logger);
            _ownsChainValidationService = chainValidationService == null;
            _logger = logger ?? NullLoggerAdapter.Instance;
        }

        /// <summary>
        ///     Validates a platform certificate with the provided certificates
        /// </summary>
        /// <param name="platformCertificate">The platform certificate</param>
        /// <param name="ekCertificateBytes">The EK certificate</param>
        /// <param name="icaCertificateBytes">The ICA certificate</param>
        /// <param name="rootCaCertificateBytes">The Root CA certificate</param>
        /// <param name="validateRevocation">Whether to check each certificate against its CRL list</param>
        /// <returns>Certificate validation result</returns>
        public CertificateValidationResult ValidatePlatformCertificate(X509V2AttributeCertificate platformCertificate,
            byte[] ekCertificateBytes, byte[] icaCertificateBytes, byte[] rootCaCertificateBytes, bool validateRevocation = false)
        {
            // First validate that the EK certificate matches the certificate holder
            ValidateHolder(platformCertificate, ekCertificateBytes);

            // Then validate the certificate chain
            return _chainValidationService.ValidateChain(platformCertificate, icaCertificateBytes, rootCaCertificateBytes, validateRevocation);
        }

        /// <summary>
        ///     Validates a platform certificate with the EK certificate and the ICA alone (no root CA)
        /// </summary>
        /// <param name="platformCertificate">The platform certificate</param>
        /// <param name="ekCertificateBytes">The EK certificate</param>
        /// <param name="icaCertificateBytes">The ICA certificate</param>
        /// <param name="setValidityState">True to report a failed check in the result instead of throwing it</param>
        /// <returns>Certificate validation result</returns>
        public CertificateValidationResult ValidatePlatformCertificate(X509V2AttributeCertificate platformCertificate,
            byte[] ekCertificateBytes, byte[] icaCertificateBytes, bool setValidityState)
        {
            // The holder check runs before the chain check, so a holder mismatch is reported even
            // when the chain is also bad.
            try
            {
                ValidateHolder(platformCertificate, ekCertificateBytes);
                return _chainValidationService.ValidateAgainstIca(platformCertificate, icaCertificateBytes);
            }
            catch (CertificateValidationException e) when (setValidityState)
            {
                // Reached only when setValidityState is true; with false, the exception filter
                // fails and the exception propagates. Exceptions of any other type always
                // propagate. All three flags are false, and the message comes from the exception.
                return new CertificateValidationResult(false, false, false, e.GetErrorMessage());
            }
        }

        /// <summary>
        ///     Throws when the platform certificate's holder is not the EK certificate on this device
        /// </summary>
        private void ValidateHolder(X509V2AttributeCertificate platformCertificate, byte[] ekCertificateBytes)
        {
            // A mismatch throws ValidationFailed with the EkCertHolderMismatch code; a match only
            // logs and returns.
            if (!_ekValidationService.IsCertificateHolderFromDevice(platformCertificate.Holder, ekCertificateBytes))
            {
                throw CertificateValidationException.ValidationFailed(
                    "Platform certificate holder (EK) does not match the EK certificate on this device", InternalErrorOpCodes.EkCertHolderMismatch);
            }

            _logger.Information("Successfully validated platform certificate EK holder");
        }

        /// <summary>
        ///     Releases resources used by this instance
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///     Releases resources used by this instance
        /// </summary>
        /// <param name="disposing">Whether to dispose managed resources</param>
        protected virtual void Dispose(bool disposing)
        {
            // Only a chain service built in the constructor is disposed; injected services and the
            // EK service are left alone.
            if (disposing && _ownsChainValidationService)
            {
                _chainValidationService.Dispose();
            }
        }
    }
}
