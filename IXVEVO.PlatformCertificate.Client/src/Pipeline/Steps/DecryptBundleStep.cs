using System;
using System.Threading.Tasks;
using IXVEVO.PlatformCertificate.Client.Pipeline.Models;
using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Logging.Adapters;
using IXVEVO.PlatformCertificate.Registry.Constants;
using IXVEVO.PlatformCertificate.Util.Bundle;
using IXVEVO.PlatformCertificate.Util.Exceptions;

namespace IXVEVO.PlatformCertificate.Client.Pipeline.Steps
{
    /// <summary>
    /// Pipeline step 4 — Decrypts the <see cref="PipelineContext.EncryptedBundleData"/> returned by the server
    /// using the TPM's RSA private key, stores the resulting raw bundle bytes in
    /// <see cref="PipelineContext.CertificatePackage"/>, then extracts and stores the
    /// platform certificate, ICA certificate, and Root CA certificate bytes into the
    /// corresponding context fields.
    /// </summary>
    public class DecryptBundleStep : IPipelineStep
    {
        private readonly ILoggerAdapter _logger;

        public DecryptBundleStep(ILoggerAdapter logger)
        {
            _logger = logger ?? NullLoggerAdapter.Instance;
        }

        /// <inheritdoc/>
        public int Number => 4;

        /// <inheritdoc/>
        public string Name => "Decrypt and Unzip Bundle";

        /// <summary>
        /// Step 4 — Decrypt Bundle From Server and Populate corresponding bytes fields in PipelineContext object
        /// </summary>
        /// <returns>
        /// <c>true</c> if the step completed its work normally; <c>false</c> if the pipeline should stop.
        /// </returns>
        /// <exception cref="DecryptionException">
        /// Thrown when decryption fails, the decrypted bytes are empty, or the bundle
        /// extraction step fails.
        /// </exception>
        public Task<bool> ExecuteAsync(PipelineContext context)
        {
            // An empty bundle is rejected here, before the TPM is asked to decrypt it.
            if (context.EncryptedBundleData == null || context.EncryptedBundleData.VerifyEmpty())
                throw DecryptionException.BundleDecryptionFailed(
                    "No encrypted bundle data found to be decrypted",
                    InternalErrorOpCodes.DecryptionNoData);

            // ── Step 4a: Decrypt ───────────────────────────────────────────────
            var decryptedBundle = context.TpmInterfaceService.RetrieveCertificatePackage(context.EncryptedBundleData);

            if (decryptedBundle == null || decryptedBundle.Length == 0)
            {
                throw DecryptionException.BundleDecryptionFailed(
                    "Failed to decrypt the certificate package",
                    InternalErrorOpCodes.DecryptionFailed);
            }

            // The whole decrypted package is kept because step 6 installs it from these bytes, not
            // from the extracted fields.
            context.CertificatePackage = decryptedBundle;
            _logger.Information("Certificate package decrypted successfully");

            // ── Step 4b: Extract certificates into context fields ──────────────
            try
            {
                var files = CertificateBundleReader.ExtractAll(context.CertificatePackage, _logger);

                // IsValid false means at least one of the platform, ICA or root CA files is
                // missing; fields are left unset in that case.
                if (!files.IsValid)
                {
                    throw DecryptionException.PackageExtractionFailed(
                        "Certificate bundle extraction failed: One or more certificate files are missing from the bundle",
                        InternalErrorOpCodes.PackageExtractionFailed);
                }

                context.PlatformCertificate = files.PlatformCertificate;
                context.IcaCertificateBytes = files.IcaCertificateBytes;
                context.RootCaCertificateBytes = files.RootCaCertificateBytes;
            }
            catch (Exception ex) when (ex is not DecryptionException)
            {
                throw DecryptionException.PackageExtractionFailed(ex, InternalErrorOpCodes.PackageExtractionFailed);
            }

            return Task.FromResult(true);
        }
    }
}
