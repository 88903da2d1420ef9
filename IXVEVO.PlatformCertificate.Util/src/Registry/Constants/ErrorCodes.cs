/*
 * Numeric failure codes stored with the status, grouped by thousands: 1000s for the service and
 * pipeline, 2000s for payload parsing, 3000s for certificate and TPM work, 4000s for server
 * requests, 5000s for decryption and decompression, 6000s for validation, 7000s for provisioning,
 * and 9999 for an unknown error. The uint base keeps every value unsigned.
 */
namespace IXVEVO.PlatformCertificate.Registry.Constants
{
    /// <summary>
    /// Error codes reported in the status; the values are the numeric codes the exception factories carry.
    /// </summary>
    public enum ErrorCodes : uint
    {
        ServiceFailure = 1000,
        PipelineStepFailed = 1001,
        RegistryReadFailed = 1002,
        SUSPayloadParsingFailed = 2010,
        PlatformCertificateUnavailable = 3001,
        EkCertificateRetrievalFailed = 3002,
        CertificateBundleUnavailable = 3003,
        FailureInAddingSignatureToPayload = 3004,
        P7bWriteFailed = 3005,
        CertAuthResponseFailed = 3006,
        TpmActivationFailed = 3007,
        NonceRequestFailed = 4001,
        CertAuthRequestFailed = 4002,
        DecryptionOperationFailed = 5001,
        DecompressionOperationFailed = 5002,
        SigningCertificateValidationFailed = 6001,
        CertificateChainValidationFailed = 6002,
        CaCertificateSignatureValidationFailed = 6003,
        CertificateProvisioningFailed = 7003,
        UnknownError = 9999,
    }
}
