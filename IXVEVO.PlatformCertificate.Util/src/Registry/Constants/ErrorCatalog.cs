using System.Collections.Generic;

namespace IXVEVO.PlatformCertificate.Registry.Constants
{
    /// <summary>
    /// Maps error codes to the code string and the readable message written to the status.
    /// </summary>
    public static class ErrorCatalog
    {
        private static readonly Dictionary<ErrorCodes, string> Messages = new Dictionary<ErrorCodes, string>
        {
            { ErrorCodes.ServiceFailure, "The platform certificate service failed" },
            { ErrorCodes.PipelineStepFailed, "A provisioning step failed" },
            { ErrorCodes.RegistryReadFailed, "Reading the registry failed" },
            { ErrorCodes.SUSPayloadParsingFailed, "The SUS payload could not be parsed" },
            { ErrorCodes.PlatformCertificateUnavailable, "The platform certificate is unavailable" },
            { ErrorCodes.EkCertificateRetrievalFailed, "The EK certificate could not be retrieved" },
            { ErrorCodes.CertificateBundleUnavailable, "The certificate bundle is unavailable" },
            { ErrorCodes.FailureInAddingSignatureToPayload, "Signing the request payload failed" },
            { ErrorCodes.P7bWriteFailed, "Writing the certificate failed" },
            { ErrorCodes.CertAuthResponseFailed, "The cert-auth response could not be verified" },
            { ErrorCodes.TpmActivationFailed, "TPM credential activation failed" },
            { ErrorCodes.NonceRequestFailed, "The nonce request failed" },
            { ErrorCodes.CertAuthRequestFailed, "The cert-auth request failed" },
            { ErrorCodes.DecryptionOperationFailed, "Decrypting the certificate bundle failed" },
            { ErrorCodes.DecompressionOperationFailed, "Extracting the certificate package failed" },
            { ErrorCodes.SigningCertificateValidationFailed, "The signing certificate is not valid" },
            { ErrorCodes.CertificateChainValidationFailed, "The certificate chain is not valid" },
            { ErrorCodes.CaCertificateSignatureValidationFailed, "The CA certificate signature is not valid" },
            { ErrorCodes.CertificateProvisioningFailed, "Installing the platform certificate failed" },
            { ErrorCodes.UnknownError, "Unknown error" },
        };

        /// <summary>
        /// Gets the code string of an error, e.g. "PC3001"; a value outside the enum keeps its number.
        /// </summary>
        public static string GetCode(ErrorCodes errorCode)
        {
            return "PC" + ((uint)errorCode).ToString();
        }

        /// <summary>
        /// Gets the readable message of an error; a value outside the enum gives a generic message with its number.
        /// </summary>
        public static string GetMessage(ErrorCodes errorCode)
        {
            return Messages.TryGetValue(errorCode, out var message)
                ? message
                : $"Unknown error ({(uint)errorCode})";
        }
    }
}
