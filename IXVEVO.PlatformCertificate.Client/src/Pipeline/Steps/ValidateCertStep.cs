using System;
using System.Threading.Tasks;
using IXVEVO.PlatformCertificate.Client.Pipeline.Models;
using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Logging.Adapters;
using IXVEVO.PlatformCertificate.Util.Exceptions;
using IXVEVO.PlatformCertificate.Validator.Services;
using Org.BouncyCastle.X509;

namespace IXVEVO.PlatformCertificate.Client.Pipeline.Steps
{
    /// <summary>
    /// Pipeline step 5 — Validates the downloaded platform certificate against the device's EK certificate and
    /// its chain (ICA, root CA) before it is installed.
    /// </summary>
    public class ValidateCertStep : IPipelineStep
    {
        private readonly ILoggerAdapter _logger;

        public ValidateCertStep(ILoggerAdapter logger)
        {
            _logger = logger ?? NullLoggerAdapter.Instance;
        }

        /// <inheritdoc/>
        public int Number => 5;

        /// <inheritdoc/>
        public string Name => "Validate Certificates";

        /// <summary>
        /// Step 5 — Validates <see cref="PipelineContext.PlatformCertificate"/> with the EK certificate, ICA and root CA.
        /// </summary>
        /// <exception cref="CertificateValidationException">Thrown when the certificate or its chain is not valid.</exception>
        public Task<bool> ExecuteAsync(PipelineContext context)
        {
            _logger.Information("Validating the platform certificate and its chain");

            try
            {
                using (var validator = new PlatformCertValidatorService(logger: _logger))
                {
                    validator.ValidatePlatformCertificate(
                        new X509V2AttributeCertificate(context.PlatformCertificate),
                        context.EkCertificate,
                        context.IcaCertificateBytes,
                        context.RootCaCertificateBytes);
                }
            }
            catch (Exception ex) when (ex is not CertificateValidationException)
            {
                // An unreadable certificate is a validation failure too.
                throw CertificateValidationException.ChainValidationFailed(ex);
            }

            _logger.Information("Platform certificate validated");
            return Task.FromResult(true);
        }
    }
}
