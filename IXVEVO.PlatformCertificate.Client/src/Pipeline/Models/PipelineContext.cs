using IXVEVO.PlatformCertificate.Client.Services;
using IXVEVO.PlatformCertificate.Client.SUS.Models;
using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Tpm;
using IXVEVO.PlatformCertificate.Tpm.Models;

namespace IXVEVO.PlatformCertificate.Client.Pipeline.Models
{
    /// <summary>
    /// The state the pipeline steps share: the payload, the TPM, and what each step produces for the next.
    /// </summary>
    public class PipelineContext
    {
        /// <summary>
        /// Initializes a new context; the TPM interface service the steps use is created over <paramref name="tpmMethods"/>.
        /// </summary>
        /// <param name="payload">The validated SUS payload.</param>
        /// <param name="tpmMethods">The TPM, already created.</param>
        /// <param name="logger">The logger handed to the TPM interface service.</param>
        public PipelineContext(SusPayload payload, ITpmMethods tpmMethods, ILoggerAdapter logger)
        {
            Payload = payload;
            TpmMethods = tpmMethods;
            TpmInterfaceService = new TpmInterfaceService(tpmMethods, logger);
        }

        /// <summary>The SUS payload (its UUID names the device to the server).</summary>
        public SusPayload Payload { get; }

        /// <summary>The TPM.</summary>
        public ITpmMethods TpmMethods { get; }

        /// <summary>Builds the signed request and decrypts the server's bundle with the TPM.</summary>
        public ITpmInterfaceService TpmInterfaceService { get; }

        /// <summary>The BIOS feature byte.</summary>
        public string? FeatureByte { get; set; }

        /// <summary>The NV index of the EK certificate: the TCG index of the RSA-2048 EK certificate.</summary>
        public uint EkIndex { get; } = 0x01C00002;

        /// <summary>The EK certificate (DER), read in step 1.</summary>
        public byte[]? EkCertificate { get; set; }

        /// <summary>The server's nonce, set in step 2.</summary>
        public byte[]? Nonce { get; set; }

        /// <summary>The encrypted bundle the server answered with, set in step 3.</summary>
        public EncryptedBundleData? EncryptedBundleData { get; set; }

        /// <summary>The decrypted certificate package (zip), set in step 4.</summary>
        public byte[]? CertificatePackage { get; set; }

        /// <summary>The device serial number from the BIOS, set in step 1.</summary>
        public string? SerialNumber { get; set; }

        /// <summary>The platform attribute certificate (DER) from the package, set in step 4.</summary>
        public byte[]? PlatformCertificate { get; set; }

        /// <summary>The ICA certificate (DER) from the package, set in step 4.</summary>
        public byte[]? IcaCertificateBytes { get; set; }

        /// <summary>The root CA certificate (DER) from the package, set in step 4.</summary>
        public byte[]? RootCaCertificateBytes { get; set; }

        /// <summary>Set by a step when nothing more is to be done; the pipeline then stops.</summary>
        public bool IsCompletedSuccessfully { get; set; }
    }
}
