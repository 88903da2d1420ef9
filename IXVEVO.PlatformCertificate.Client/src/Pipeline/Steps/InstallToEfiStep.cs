using System.Threading.Tasks;
using IXVEVO.PlatformCertificate.Client.Pipeline.Models;
using IXVEVO.PlatformCertificate.Installer;
using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Logging.Adapters;
using IXVEVO.PlatformCertificate.Util.Exceptions;
using IXVEVO.PlatformCertificate.Registry.Constants;
using IXVEVO.PlatformCertificate.Shared.Installer.Constants;
using IXVEVO.PlatformCertificate.Shared.Installer.CustomException;

namespace IXVEVO.PlatformCertificate.Client.Pipeline.Steps
{
    /// <summary>
    /// Pipeline step 6 — Writes the decrypted platform certificate bundle into the
    /// device EFI and FAT partition, using the serial number retrieved from BIOS.
    /// </summary>
    public class InstallToEfiStep : IPipelineStep
    {
        private readonly IFirmwarePlatformCertificateInstaller _firmwareInstaller;
        private readonly ILoggerAdapter _logger;
        public InstallToEfiStep(ILoggerAdapter logger, IFirmwarePlatformCertificateInstaller? firmwareInstaller = null)
        {
            _firmwareInstaller = firmwareInstaller ?? new FirmwarePlatformCertificateInstaller();
            _logger = logger ?? NullLoggerAdapter.Instance;
        }

        /// <inheritdoc/>
        public int Number => 6;

        /// <inheritdoc/>
        public string Name => "Install to EFI";

        /// <summary>
        /// Step 6 — Installs Platform Certificate Bundle into Firmware
        /// </summary>
        /// <returns>
        /// <c>true</c> if the step completed its work normally; <c>false</c> if the pipeline should stop.
        /// </returns>
        /// <exception cref="InstallationException">
        /// Thrown when package bytes are unavailable or the native bundle installer returns a
        /// non-zero return code indicating a failure to store items into the correct UEFI variables
        /// and EFI partition.
        /// </exception>
        public Task<bool> ExecuteAsync(PipelineContext context)
        {
            _logger.Information("Installing Platform Certificate Bundle into Firmware");

            ReturnCode returnCode;
            // The raw package from step 4 is installed here; the separately extracted certificate
            // fields are not used.
            if (context.CertificatePackage == null || context.CertificatePackage.Length == 0)
            {
                throw InstallationException.CertificateInstallFailed(
                    "Platform Certificate Bundle is null or empty",
                    InternalErrorOpCodes.NoPlatformCertBundle);
            }

            try
            {
                // SerialNumber can be null when the BIOS read in step 1 failed; it is passed
                // through as it is.
                returnCode = _firmwareInstaller.InstallCertificateBundleFromBytes(context.CertificatePackage, context.SerialNumber, false);
            }
            catch (CertificateExtractionException ex)
            {
                throw InstallationException.CertificateInstallFailed(ex, InternalErrorOpCodes.InstallationFailed);
            }

            // Any return code other than Success fails the step, and the code is included in the
            // message.
            if (returnCode != ReturnCode.Success)
            {
                throw InstallationException.CertificateInstallFailed(
                    $"Certificate Installation failed: Installer returned: {returnCode}",
                    InternalErrorOpCodes.InstallationFailed);
            }

            _logger.Information("Successfully installed Platform Certificate Bundle into Firmware");
            return Task.FromResult(true);
        }
    }
}
