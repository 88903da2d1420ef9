using IXVEVO.PlatformCertificate.Installer.ChainValidation;
using IXVEVO.PlatformCertificate.Installer.Esp;
using IXVEVO.PlatformCertificate.Installer.EndorsementKey;
using IXVEVO.PlatformCertificate.Installer.Uefi;
using IXVEVO.PlatformCertificate.Installer.Utilities;
using IXVEVO.PlatformCertificate.Shared.Installer;
using IXVEVO.PlatformCertificate.Shared.Installer.Constants;
using IXVEVO.PlatformCertificate.Shared.Installer.CustomException;
using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Logging.Adapters;
using IXVEVO.PlatformCertificate.Shared.Installer.Utilities;
using Org.BouncyCastle.X509;
using System;
using System.IO;

namespace IXVEVO.PlatformCertificate.Installer
{
    /// <summary>
    /// Provides functionality to install, verify, and manage firmware platform certificates in both UEFI and EFI partition.
    /// </summary>
    public class FirmwarePlatformCertificateInstaller : IFirmwarePlatformCertificateInstaller
    {
        private readonly IEspInstaller _iEspInstaller;
        private readonly IUefiInstaller _iUefiInstaller;
        private readonly IEndorsementValidation _iEndorsementValidation;
        private readonly ICertificateUtilities _iCertificateUtilities;
        private readonly IFileWrapperService _iFileWrapperService;
        private readonly ICertificateChainValidator _iCertificateChainValidator;
        private readonly ILoggerAdapter _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="FirmwarePlatformCertificateInstaller"/> class.
        /// </summary>
        /// <param name="logger">
        /// Optional logger adapter used for diagnostic and trace logging within the installer.
        /// </param>
        public FirmwarePlatformCertificateInstaller(ILoggerAdapter logger = null)
        {
            _logger = logger ?? NullLoggerAdapter.Instance;

            _iEspInstaller = new EspInstaller(logger: _logger);
            _iUefiInstaller = new UefiInstaller(logger: _logger);
            _iEndorsementValidation = new EndorsementValidation(null);
            _iFileWrapperService = new FileWrapperService();
            _iCertificateUtilities = new CertificateUtilities(_iFileWrapperService, _logger);
            _iCertificateChainValidator = new CertificateChainValidator(_logger);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FirmwarePlatformCertificateInstaller"/> class.
        /// </summary>
        /// <param name="iEspInstaller">The instance of the <see cref="IEspInstaller"/> to use for ESP installation.</param>
        /// <param name="iUefiInstaller">The instance of the <see cref="IUefiInstaller"/> to use for UEFI installation.</param>
        /// <param name="iEndorsementValidation">The instance of the <see cref="IEndorsementValidation"/> to use for validating endorsement key certificates.</param>
        /// <param name="iFileWrapperService">The instance of the <see cref="IFileWrapperService"/> to use for file operations.</param>
        /// <param name="iCertificateUtilities">The instance of the <see cref="ICertificateUtilities"/> to use for handling certificates.</param>
        /// <param name="chainValidator">The optional <see cref="ICertificateChainValidator"/> to use for certificate chain validation.</param>
        /// <param name="logger">Optional logger adapter.</param>
        public FirmwarePlatformCertificateInstaller(
            IEspInstaller iEspInstaller,
            IUefiInstaller iUefiInstaller,
            IEndorsementValidation iEndorsementValidation,
            IFileWrapperService iFileWrapperService,
            ICertificateUtilities iCertificateUtilities,
            ICertificateChainValidator chainValidator = null,
            ILoggerAdapter logger = null)
        {
            _logger = logger ?? NullLoggerAdapter.Instance;

            _iEspInstaller = iEspInstaller ?? new EspInstaller(logger: _logger);
            _iUefiInstaller = iUefiInstaller ?? new UefiInstaller(logger: _logger);
            _iEndorsementValidation = iEndorsementValidation ?? new EndorsementValidation(null);
            _iFileWrapperService = iFileWrapperService ?? new FileWrapperService();
            _iCertificateUtilities = iCertificateUtilities ?? new CertificateUtilities(_iFileWrapperService, _logger);
            _iCertificateChainValidator = chainValidator ?? new CertificateChainValidator(_logger);
        }

        /// <inheritdoc/>
        public ReturnCode InstallCertificateBundleFromBytes(byte[] certificateBytes, string serialNumber = null, bool installRimBundle = true)
        {
            if (certificateBytes == null || certificateBytes.Length == 0)
            {
                throw new ArgumentException("Certificate buffer cannot be null or empty.", nameof(certificateBytes));
            }

            X509V2AttributeCertificate certificate;
            string fileName;

            try
            {
                certificate = _iCertificateUtilities.ReadCertificateFromBytes(certificateBytes); //certificateBytes as .cer files
                // An explicit serialNumber overrides the one read from the certificate attributes;
                // either way the name ends in ".BASE.cer" and is the ESP file name compared
                // against on later installs.
                fileName = "HPInc." + (serialNumber ?? _iCertificateUtilities.ProcessCertificateAttributesAndReturnSN(certificate.GetAttributes())) + ".BASE.cer";
            }
            catch
            {
                // Any failure in the single-certificate path, including the serial-number lookup,
                // falls through to the zip attempt; the first error is discarded and only the zip
                // error can surface.
                try
                {
                    //certificateBytes as .zip bundle
                    return InstallCertificateBundle(_iCertificateUtilities.ReadCertificateBundleFromZip(certificateBytes, !installRimBundle));
                }
                catch (CertificateExtractionException)
                {
                    //Preserve original extraction error
                    throw;
                }
                catch (Exception ex)
                {
                    // Only the message is kept; the stack trace of the inner exception is not
                    // carried into the new exception.
                    throw new CertificateExtractionException("Failed to read certificate from bytes. Reason: " + ex.Message);
                }
            }

            // A bare certificate yields a bundle with no ICA, root CA, SWID or RIMEL data, so the
            // CA and RIM steps later return true without writing anything.
            CertificateBundle certificateBundle = new CertificateBundle(
                PlatCertBytes: certificateBytes,
                PlatCertName: fileName
            );

            //Install certificate bundle on Firmware
            return InstallCertificateBundle(certificateBundle);
        }

        /// <inheritdoc/>
        public ReturnCode InstallCertificateBundleFromFile(string filepath, bool installRimBundle = true)
        {
            if (string.IsNullOrWhiteSpace(filepath))
            {
                throw new ArgumentException("Filepath cannot be null or empty.", nameof(filepath));
            }

            if (!_iFileWrapperService.FileExists(filepath))
            {
                throw new FileNotFoundException("Certificate file not found: " + filepath);
            }

            CertificateBundle certificateBundle;
            // Matching is case-insensitive, so "BUNDLE.ZIP" and "x.Cer" are routed the same as
            // their lowercase forms.
            var extension = Path.GetExtension(filepath).ToLowerInvariant();

            switch (extension)
            {
                //Read certificate file and extract certificates
                case ".zip":
                    return InstallCertificateBundle(_iCertificateUtilities.ReadCertificateBundleFromZip(_iFileWrapperService.ReadAllBytes(filepath), !installRimBundle));

                //certificatefile as .cer files
                case ".cer":
                    var certificateBytes = _iCertificateUtilities.ReadCertificateFromFile(filepath);
                    //Prepare CertificateBundle
                    certificateBundle = new CertificateBundle(
                        PlatCertBytes: certificateBytes,
                        PlatCertName: Path.GetFileNameWithoutExtension(filepath) + ".cer"
                    );
                    break;


                default:
                    // Any other extension, including a file with none, is rejected before any
                    // bytes are read.
                    throw new ArgumentException("Unsupported file extension: " + extension + ". Only .zip and .cer files are supported.", nameof(filepath));
            }

            //Install certificate bundle on Firmware
            return InstallCertificateBundle(certificateBundle);
        }

        /// <inheritdoc/>
        public bool DeleteAndCleanupPlatformCertificates()
        {
            _logger.Information("Starting full certificate bundle cleanup (UEFI variables + EFI partition).");
            // All four flags start false so a step that throws counts as failed in the final
            // result.
            bool deletePlatformCertificateFromUefi = false;
            bool cleanCertificatesFromPartition = false;
            bool deleteRimFromUefi = false;
            bool cleanRimFilesFromPartition = false;

            // Each removal has its own try so one failure does not stop the others; cleanup is
            // best effort and reports only overall success.
            try
            {
                // Attempt to remove the platform certificate variable from UEFI firmware
                deletePlatformCertificateFromUefi = _iUefiInstaller.DeleteVariable();
            }
            catch (Exception ex)
            {
                // Log UEFI delete failure (e.g., permission denied, access failure, unsupported platform)
                _logger.Error("Exception occurred while deleting platform certificate from UEFI variable: {Message}", ex.Message);
            }

            try
            {
                // Attempt to remove HpRimBase variable from UEFI firmware
                deleteRimFromUefi = _iUefiInstaller.DeleteRawVariable("HpRimBase");
            }
            catch (Exception ex)
            {
                // Log UEFI delete failure (e.g., permission denied, access failure, unsupported platform)
                _logger.Error("Exception occurred while deleting RIM from UEFI variable: {Message}", ex.Message);
            }

            try
            {
                // Attempt to clean certificates from EFI partition
                cleanCertificatesFromPartition = _iEspInstaller.CleanCertificatesFromPartitions();
            }
            catch (Exception ex)
            {
                // Log partition cleanup failure (e.g., partition not found, firmware bitlocker protected, permission denied)
                _logger.Error("Exception occurred while cleaning certificates from EFI partition: {Message}", ex.Message);
            }

            try
            {
                // Attempt to clean RIM files from EFI partition
                cleanRimFilesFromPartition = _iEspInstaller.CleanRimFilesFromPartitions();
            }
            catch (Exception ex)
            {
                // Log partition cleanup failure (e.g., partition not found, firmware bitlocker protected, permission denied)
                _logger.Error("Exception occurred while cleaning RIM files from EFI partition: {Message}", ex.Message);
            }

            // Return true if all UEFI and partition cleanups succeeded
            return deletePlatformCertificateFromUefi && cleanCertificatesFromPartition && deleteRimFromUefi && cleanRimFilesFromPartition;
        }

        /// <summary>
        /// Installs Platform Certificate bundle (.cer along with .swidtag and .RIMEL) in both UEFI and EFI partition.
        /// </summary>
        /// <param name="bundle">The <see cref="CertificateBundle"/> containing the Platform Certificate bundle data and file name.</param>
        /// <returns>
        /// The <see cref="ReturnCode"/> indicating the result of the installation:
        /// <list type="bullet">
        /// <item><description><see cref="ReturnCode.Success"/>: Installation succeeded.</description></item>
        /// <item><description><see cref="ReturnCode.FailureInvalidPlatformCertAgainstDevice"/>: Certificate holder does not match the device.</description></item>
        /// <item><description><see cref="ReturnCode.FailureInvalidCertificateChain"/>: Certificate chain validation failed.</description></item>
        /// <item><description><see cref="ReturnCode.FailureInstallUefiData"/>: Failed to store certificate in UEFI variable.</description></item>
        /// <item><description><see cref="ReturnCode.FailureInstallPlatformCertSwidFromEfi"/>: Failed to install Platform Certificate files into EFI partition.</description></item>
        /// </list>
        /// </returns>
        private ReturnCode InstallCertificateBundle(CertificateBundle bundle)
        {
            try
            {
                // The bundle's bytes are parsed again even on the bytes path, because the zip path
                // reaches here without a parsed certificate.
                var certificate = _iCertificateUtilities.ReadCertificateFromBytes(bundle.PlatCertBytes);

                // The device-ownership check comes before chain validation and before any write,
                // so a certificate for another device never touches ESP or firmware.
                if (!_iEndorsementValidation.IsCertificateHolderFromDevice(certificate.Holder))
                {
                    return ReturnCode.FailureInvalidPlatformCertAgainstDevice;
                }

                // ICA and root CA bytes are null for a bare certificate; the validator receives
                // them as given.
                if (!_iCertificateChainValidator.Validate(certificate, bundle.IcaBytes, bundle.RootCaBytes))
                {
                    _logger.Error("Certificate chain validation failed.");
                    return ReturnCode.FailureInvalidCertificateChain;
                }

                // Install into EFI partition
                if (!InstallCertificateBundleIntoEsp(certificate, bundle))
                {
                    _logger.Error("Failed to install Platform Certificate into EFI partition.");
                    return ReturnCode.FailureInstallPlatformCertSwidFromEfi;
                }

                // Install into UEFI variable
                if (!InstallCertificateBundleIntoUefi(certificate, bundle))
                {
                    _logger.Error("Failed to install Platform Certificate into UEFI variable.");
                    return ReturnCode.FailureInstallUefiData;
                }
            }
            catch (Exception ex)
            {
                // Every exception, including those from the validators and writers, is wrapped;
                // the full exception text goes into the message, not as an inner exception.
                throw new CertificateInstallerException($"Failed to install certificate on Firmware. Reason: {ex}");
            }

            return ReturnCode.Success;
        }

        /// <summary>
        /// Install Platform Certificate bundle into the EFI partition.
        /// </summary>
        /// <param name="certificate">The Platform Certificate.</param>
        /// <param name="bundle">The bundle containing data to store (e.g., SWID, RIMEL, Cert files).</param>
        /// <returns>
        /// True if the Platform Certificate bundle is stored successfully or already exist in EFI partition, otherwise false.
        /// </returns>
        private bool InstallCertificateBundleIntoEsp(X509V2AttributeCertificate certificate, CertificateBundle bundle)
        {
            _logger.Information("Starting Platform Certificate Bundle installation on EFI partition");
            var certificateFromEsp = _iEspInstaller.LoadPlatformCertificate(bundle.PlatCertName);
            // Equal NotBefore also skips, so reinstalling the same certificate is a no-op that
            // reports success; an older certificate never overwrites a newer one.
            if (certificateFromEsp != null && certificateFromEsp.NotBefore >= certificate.NotBefore)
            {
                _logger.Warning("Skipping installation on EFI partition. Platform Certificate already exists with a newer or equal timestamp.");
                // When the platform certificate is skipped, the RIM and CA files in the bundle are
                // skipped too, even if their own copies on ESP are older.
                return true;
            }

            return
                _iEspInstaller.StoreCertificate(bundle.PlatCertBytes, bundle.PlatCertName) &&
                TryInstallRimFilesIntoEsp(bundle.SwidFileName, bundle.SwidBytes, bundle.RimelFileName, bundle.RimelBytes) &&
                TryInstallCaCertificatesIntoEsp(bundle.IcaBytes, bundle.RootCaBytes);
        }

        /// <summary>
        /// Attempts to install CA certificates (ICA and Root CA) into the EFI partition.
        /// </summary>
        /// <param name="icaBytes">The ICA certificate raw data.</param>
        /// <param name="rootCaBytes">The Root CA certificate raw data.</param>
        /// <returns>True if installation succeeded, otherwise false if installation failed.</returns>
        private bool TryInstallCaCertificatesIntoEsp(byte[] icaBytes, byte[] rootCaBytes)
        {
            // Only when both are absent is the CA step skipped; if just one is present, both
            // values are passed through to the installer.
            if (icaBytes == null && rootCaBytes == null)
            {
                return true;
            }

            if (!_iEspInstaller.StoreCaCertificatesInEsp(icaBytes, rootCaBytes))
            {
                _logger.Error("Failed to store CA certificates (ICA/Root CA) into EFI partition.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Attempts to install RIM files into EFI partition unless a .swidtag with a newer or equal timestamp is already there.
        /// </summary>
        private bool TryInstallRimFilesIntoEsp(string swidFileName, byte[] swidBytes, string rimelFileName, byte[] rimelBytes)
        {
            // SWID and RIMEL are installed as a pair; if either name or either buffer is missing,
            // neither is written and the step still reports success.
            if (string.IsNullOrEmpty(swidFileName) || swidBytes == null || string.IsNullOrEmpty(rimelFileName) || rimelBytes == null)
            {
                return true; // Skip if no RIM files to install
            }

            var swidToInstall = _iCertificateUtilities.GetSwidtagNotBefore(swidBytes);
            var swidFileFromEsp = _iEspInstaller.LoadSwidFromEsp(swidFileName);
            var swidOnEsp = swidFileFromEsp != null ? _iCertificateUtilities.GetSwidtagNotBefore(swidFileFromEsp) : null;
            // The skip needs both timestamps to be present; if either swidtag has no readable
            // NotBefore, the files are written over whatever is on ESP.
            if (swidOnEsp.HasValue && swidToInstall.HasValue && swidOnEsp >= swidToInstall)
            {
                _logger.Warning("Skipping RIM Bundle installation on EFI partition. .swidtag already exists with a newer or equal timestamp.");
                return true;
            }

            if (!_iEspInstaller.StoreRimFilesInEsp(swidBytes, swidFileName, rimelBytes, rimelFileName))
            {
                _logger.Error("Failed to store RIM files into EFI partition.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Install Platform Certificate bundle into the UEFI variable.
        /// </summary>
        /// <param name="certificate">The Platform Certificate.</param>
        /// <param name="bundle">The bundle containing data to store (e.g., SWID, RIMEL, Cert files).</param>
        /// <returns>
        /// True if the Platform Certificate bundle is stored successfully or already exist in UEFI variable, otherwise false.
        /// </returns>
        private bool InstallCertificateBundleIntoUefi(X509V2AttributeCertificate certificate, CertificateBundle bundle)
        {
            _logger.Information("Starting Platform Certificate Bundle installation into UEFI variable");
            // The length of the new certificate is passed as the read size for the existing
            // variable.
            var certificateFromUefi = _iUefiInstaller.LoadPlatformCertificate((uint)bundle.PlatCertBytes.Length);
            // Same rule as on ESP: an existing certificate with equal or later NotBefore is kept
            // and the step reports success.
            if (certificateFromUefi != null && certificateFromUefi.NotBefore >= certificate.NotBefore)
            {
                _logger.Warning("Skipping installation into UEFI variable. Platform Certificate already exists with a newer or equal timestamp.");
                // As on ESP, skipping the certificate also skips the HpRimBase update.
                return true;
            }

            var result = _iUefiInstaller.SetVariable(bundle.PlatCertBytes);

            // The RIM variable is written only after the certificate variable succeeds, so a
            // failed certificate write never leaves a fresh HpRimBase behind.
            if (result)
            {
                _logger.Information("Successfully stored Platform Certificate into UEFI variable {VariableName}", "HpPlatformCertificateBase");
                if (!TryInstallRimIntoUefi(bundle.SwidFileName, bundle.SwidBytes))
                {
                    return false;
                }
            }

            return result;
        }

        /// <summary>
        /// Attempts to install the Reference Integrity Manifest (RIM.SWIDTAG) into the UEFI variable unless one with a newer or equal timestamp is already there.
        /// </summary>
        private bool TryInstallRimIntoUefi(string swidFileName, byte[] swidBytes)
        {
            // Only the swidtag goes into the UEFI variable; RIMEL data is stored on ESP only, so
            // its absence does not stop this step.
            if (string.IsNullOrEmpty(swidFileName) || swidBytes == null)
            {
                return true; // Skip if no RIM files to install
            }

            var swidToInstall = _iCertificateUtilities.GetSwidtagNotBefore(swidBytes);
            var swidFileFromUefi = _iUefiInstaller.GetRawVariable("HpRimBase");
            var swidOnUefi = swidFileFromUefi != null ? _iCertificateUtilities.GetSwidtagNotBefore(swidFileFromUefi) : null;
            // An unreadable or missing timestamp on either side means no skip, so the variable is
            // overwritten.
            if (swidOnUefi.HasValue && swidToInstall.HasValue && swidOnUefi >= swidToInstall)
            {
                _logger.Warning("Skipping RIM Bundle installation into UEFI variable. .swidtag already exists with a newer or equal timestamp.");
                return true;
            }

            if (!_iUefiInstaller.SetRawVariable(swidBytes, "HpRimBase"))
            {
                _logger.Error("Failed to store .swidtag into UEFI variable {VariableName}", "HpRimBase");
                return false;
            }
            _logger.Information("Successfully stored .swidtag into UEFI variable {VariableName}", "HpRimBase");
            return true;
        }
    }
}
