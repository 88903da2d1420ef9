using System;
using System.Threading.Tasks;
using IXVEVO.PlatformCertificate.Client.Pipeline.Models;
using IXVEVO.PlatformCertificate.Client.Services;
using IXVEVO.PlatformCertificate.Installer;
using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Logging.Adapters;
using IXVEVO.PlatformCertificate.Registry.Constants;
using IXVEVO.PlatformCertificate.Util.Exceptions;
using IXVEVO.PlatformCertificate.Util.Extensions;
using IXVEVO.PlatformCertificate.Util.Services;
using IXVEVO.PlatformCertificate.Validator.Services;
using Org.BouncyCastle.X509;

namespace IXVEVO.PlatformCertificate.Client.Pipeline.Steps
{
    /// <summary>
    /// Pipeline step 1 — Performs a consistency check of any existing platform cert stored
    /// in EFI UEFI variable or FAT partition. If valid storage is found, field is
    /// populated in <paramref name="context"/>.
    /// </summary>
    public class ConsistencyCheckStep : IPipelineStep
    {
        private readonly IEspInterfaceService _espInterfaceService;
        private readonly IFirmwarePlatformCertificateInstaller _firmwareInstaller;
        private readonly IPlatformCertValidatorService _validatorService;
        private readonly IHpBiosSettings _hpBiosSettings;
        private readonly ILoggerAdapter _logger;

        /// <summary>
        /// Buffer size in bytes passed to the UEFI variable read.
        /// </summary>
        private const uint UefiReadBufferSize = 3500;

        public int Number => 1;
        public string Name => "Consistency Check";

        public ConsistencyCheckStep(
            ILoggerAdapter logger,
            IHpBiosSettings? hpBiosSettings = null,
            IEspInterfaceService? espInterfaceService = null,
            IFirmwarePlatformCertificateInstaller? firmwareInstaller = null,
            IPlatformCertValidatorService? validatorService = null)
        {
            _logger = logger ?? NullLoggerAdapter.Instance;
            _hpBiosSettings = hpBiosSettings ?? new HpBiosSettings();
            _espInterfaceService = espInterfaceService ?? new EspInterfaceService(null, null, _logger);
            _firmwareInstaller = firmwareInstaller ?? new FirmwarePlatformCertificateInstaller();
            _validatorService = validatorService ?? new PlatformCertValidatorService(logger: _logger);
        }

        /// <summary>
        /// Step 1 — Performs a consistency check of any existing platform cert stored in EFI UEFI variable or FAT partition. If valid storage is found, field is populated in <paramref name="context"/>.
        /// </summary>
        /// <returns>
        /// <c>true</c> if the step completed its work normally; <c>false</c> if the pipeline should stop.
        /// </returns>
        public Task<bool> ExecuteAsync(PipelineContext context)
        {
            _logger.Information("Performing Platform Certificate EFI consistency check");

            // ── Step 1a: Retrieve EK leaf certificate ──────────────────────────
            if (context.EkCertificate == null)
            {
                // The EK certificate is read only when the context does not already hold one, so a
                // value set beforehand is reused.
                var ekCertBytes = context.TpmMethods.GetEndorsementCertificateFromEkIndex(context.EkIndex);
                if (ekCertBytes.Length == 0)
                {
                    throw TpmException.EkCertificateRetrievalFailed(
                        InternalErrorOpCodes.EkCertRetrievalFailed);
                }
                context.EkCertificate = ekCertBytes;
            }

            _logger.Information("EK certificate retrieved successfully");

            // ── Step 1b: Read serial number and available platform cert sources ─────────────────
            string? serialNumber = null;
            // A missing serial number is not fatal. Reads and writes on the ESP then get an empty
            // string in its place.
            try
            {
                serialNumber = _hpBiosSettings.GetSerialNumber();
            }
            catch (Exception ex)
            {
                _logger.Warning(
                    "Could not read serial number from BIOS: {Message}. Proceeding without it.", ex.GetInnermostMessage());
            }

            context.SerialNumber = serialNumber;

            byte[]? uefiCertBytes = _espInterfaceService.ReadCertificateFromUefi(UefiReadBufferSize);
            byte[]? espCertBytes = _espInterfaceService.ReadCertificateFromEsp(serialNumber ?? "");

            // Null and zero-length reads both count as no certificate.
            bool uefiHasCert = uefiCertBytes != null && uefiCertBytes.Length > 0;
            bool espHasCert = espCertBytes != null && espCertBytes.Length > 0;

            // ── Step 1c: No stored cert ────────────────────────────────────────
            if (!uefiHasCert && !espHasCert)
            {
                _logger.Information(
                    "No platform certificate found in either EFI location. Proceeding to download.");
                return Task.FromResult(true);
            }

            // ── Step 1d: Reconcile existing cert(s) with a consistency matrix ──
            //   UEFI  | EFI   Action
            //   non-null  non-null  Compare NotBefore — sync newer to the other location on mismatch
            //   non-null  null      Sync UEFI → EFI
            //   null      non-null  Sync EFI  → UEFI
            //   null      null      Was unreachable at this point, but explicitly logged for clarity during debugging
            if (ReconcileEfiCertificates(uefiCertBytes, espCertBytes, context.EkCertificate, serialNumber))
            {
                _logger.Information(
                    "A valid Platform Certificate is already stored on Firmware, skipping client execution.");
                // Returning false alone does not stop the pipeline; this flag is what makes
                // PlatCertPipeline return after this step.
                context.IsCompletedSuccessfully = true;
                return Task.FromResult(false);
            }

            // ── Step 1e: Validation failed — both locations have been cleaned up ──
            //   Fall through so the full pipeline proceeds to download and install a fresh certificate.
            _logger.Information(
                "EFI consistency check failed: existing certificates were invalid and have been deleted. Proceeding to download.");
            // Steps 2 onward still run, so a fresh certificate is downloaded and installed.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Reconciles the contents of both EFI locations according to the consistency matrix:
        /// <list type="bullet">
        ///   <item>UEFI non-null / ESP non-null — both certs exist; compare NotBefore and sync the
        ///   newer one to the other location if they differ.</item>
        ///   <item>UEFI non-null / ESP null     — UEFI cert is the source of truth; write it to ESP.</item>
        ///   <item>UEFI null     / ESP non-null — ESP cert is the source of truth; write it to UEFI.</item>
        ///   <item>UEFI null     / ESP null     — Was unreachable at this point, but explicitly logged for clarity during debugging.</item>
        /// </list>
        /// </summary>
        /// <param name="uefiCertBytes">Cert bytes from the UEFI variable, or <c>null</c> if absent.</param>
        /// <param name="espCertBytes">Cert bytes from the EFI partition, or <c>null</c> if absent.</param>
        /// <param name="ekCert">EK leaf certificate used to verify certificate was properly tied to this device and its owner</param>
        /// <param name="serialNumber">
        /// Device serial number — required when writing a cert to the ESP.
        /// </param>
        /// <returns>
        /// <c>true</c> if all existing certificates are valid and consistent — pipeline can be
        /// considered already complete. <c>false</c> if validation failed and certificates were
        /// deleted — pipeline should proceed to download a fresh certificate.
        /// </returns>
        private bool ReconcileEfiCertificates(byte[]? uefiCertBytes, byte[]? espCertBytes, byte[] ekCert, string? serialNumber)
        {
            // Each copy is validated independently against the EK certificate; a copy that is
            // present but invalid is treated like a missing one.
            bool uefiIsValid = uefiCertBytes != null && uefiCertBytes.Length > 0 && IsValid(uefiCertBytes, ekCert);
            bool espIsValid = espCertBytes != null && espCertBytes.Length > 0 && IsValid(espCertBytes, ekCert);

            // ── Both certs are invalid ────────────────────────────────────────
            if (!uefiIsValid && !espIsValid)
            {
                _logger.Information("Both EFI locations contain invalid certificates. Deleting both.");
                // Both locations are cleared even when only one held data, so a later install
                // starts from empty storage.
                if (!_firmwareInstaller.DeleteAndCleanupPlatformCertificates())
                {
                    _logger.Warning("Failed to delete invalid certificates — proceeding to download anyway.");
                }

                // Always false here, whether or not deletion succeeded, so the pipeline still
                // downloads a new certificate.
                return false;
            }

            // ── UEFI valid, ESP invalid/missing ────────────────────────────
            if (uefiIsValid && !espIsValid)
            {
                _logger.Information("UEFI variable contains a valid certificate, but EFI partition does not. Syncing to EFI partition.");
                // The valid UEFI copy overwrites the ESP copy. A failed write returns false and
                // triggers a download even though UEFI holds a valid certificate.
                return _espInterfaceService.StoreCertificateIntoEsp(uefiCertBytes, serialNumber ?? "");
            }

            // ── ESP valid, UEFI invalid/missing  ───────────────────────────
            if (!uefiIsValid && espIsValid)
            {
                _logger.Information("EFI partition contains a valid certificate, but UEFI variable does not. Syncing to UEFI variable.");
                // Same rule in the other direction: the result of writing to UEFI decides whether
                // a download follows.
                return _espInterfaceService.StoreCertificateIntoUefi(espCertBytes);
            }

            // ── Both certs are valid ───────────────────────────────────────────
            return SyncNewerCertificate(uefiCertBytes, espCertBytes, serialNumber);
        }

        /// <summary>
        /// When both locations contain a valid cert, compares <c>NotBefore</c> to determine which is newer,
        /// and overwrites the older one.
        /// </summary>
        /// <param name="uefiCertBytes">Valid cert bytes from UEFI variable.</param>
        /// <param name="espCertBytes">Valid cert bytes from EFI partition.</param>
        /// <param name="serialNumber">Device serial number — required to write the cert to ESP.</param>
        /// <returns><c>true</c> if sync succeeded or certs were already equal. <c>false</c> if a failure occurred during sync.</returns>
        private bool SyncNewerCertificate(byte[] uefiCertBytes, byte[] espCertBytes, string? serialNumber)
        {
            var uefiCert = ParseCertificate(uefiCertBytes);
            var espCert = ParseCertificate(espCertBytes);

            if (uefiCert == null || espCert == null)
            {
                // Should not be reachable since IsValid already validated both parsed fully,
                // but handled explicitly for safety during debugging.
                _logger.Warning("Unexpected parse failure during comparison. Deleting both certificates.");
                if (!_firmwareInstaller.DeleteAndCleanupPlatformCertificates())
                {
                    _logger.Warning("Failed to delete certificates after parse failure — proceeding to download anyway.");
                }

                return false;
            }

            // Only NotBefore is compared. Two different certificates with equal NotBefore count as
            // matching and are left alone.
            if (uefiCert.NotBefore == espCert.NotBefore)
            {
                // Both valid and identical — nothing to sync.
                _logger.Information("Both EFI locations contain a matching valid certificate. No action needed.");
                return true;
            }

            // The later NotBefore wins. Example: UEFI 2024-03-01 against ESP 2023-11-15 overwrites
            // the ESP copy.
            if (uefiCert.NotBefore > espCert.NotBefore)
            {
                // UEFI cert is newer — overwrite ESP cert.
                _logger.Information("UEFI variable has a newer certificate. Syncing to EFI partition.");
                return _espInterfaceService.StoreCertificateIntoEsp(uefiCertBytes, serialNumber ?? "");
            }
            else
            {
                // ESP cert is newer — overwrite UEFI cert.
                _logger.Information("EFI partition has a newer certificate. Syncing to UEFI variable.");
                return _espInterfaceService.StoreCertificateIntoUefi(espCertBytes);
            }
        }

        /// <summary>
        /// Validates certificate content and integrity, along with certificate chain validation, 
        /// and an EK leaf holder validation using the provided certificate bytes.
        /// </summary>
        /// <param name="certBytes"> Certificate content for bytes parsing and validation </param>
        /// <param name="ekCertBytes"> EK leaf cerftificate used for mandatory platform certificate
        /// holder validation </param>
        /// <returns> <c>true</c> if certificate content and integrity validation succeeds. <c>false</c>
        /// if a failure occurs.</returns>
        private bool IsValid(byte[] certBytes, byte[] ekCertBytes)
        {
            // The CA certificates are read from the ESP on every call, so one reconciliation reads
            // them once per certificate checked.
            byte[]? espCaCertBytes = _espInterfaceService.ReadCaCertificatesFromEsp();

            if (espCaCertBytes == null)
            {
                // With no CA certificates on the ESP every stored copy fails, and both locations
                // get deleted by the caller.
                _logger.Warning("ICA certificate not found in EFI partition - skipping chain and EK holder validation.");
                return false;
            }

            // ── Step 1d-i: Parse certificate bytes ──────────────────────────
            X509V2AttributeCertificate? parsedCert = ParseCertificate(certBytes);
            if (parsedCert == null)
            {
                _logger.Warning("Failed to parse certificate bytes - invalid format.");
                return false;
            }

            // ── Step 1d-ii: Validate cert content, chain and EK holder ─────────────────────────
            try
            {
                // setValidityState is passed as true on every check made here.
                var result = _validatorService.ValidatePlatformCertificate(parsedCert, ekCertBytes, espCaCertBytes, setValidityState: true);

                if (!result.IsValid)
                {
                    _logger.Warning(
                        "Certificate validation failed: {ErrorMessage}", result.ErrorMessage ?? "Unknown error");
                }

                return result.IsValid;
            }
            catch (CertificateValidationException ex)
            {
                _logger.Warning(
                    $"Certificate validation threw an exception: {ex.GetInnermostMessage()}");
                return false;
            }
        }

        /// <summary>
        /// Parses raw certificate bytes into an <see cref="X509V2AttributeCertificate"/>.
        /// </summary>
        /// <param name="certBytes">Raw certificate bytes to parse.</param>
        /// <returns>
        /// The parsed <see cref="X509V2AttributeCertificate"/>, or <c>null</c> if parsing fails.
        /// </returns>
        private X509V2AttributeCertificate? ParseCertificate(byte[] certBytes)
        {
            // Any parse exception becomes null so callers can treat it as invalid data rather than
            // a failure.
            try
            {
                var parser = new X509AttrCertParser();
                return parser.ReadAttrCert(certBytes);
            }
            catch (Exception ex)
            {
                _logger.Warning("Failed to parse certificate bytes: {ErrorMessage}", ex.GetInnermostMessage());
                return null;
            }
        }
    }
}
