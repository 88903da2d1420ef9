/*
 * Builds the exceptions for TPM failures: connecting, reading the EK certificate, MakeCredential,
 * signature verification, key creation, signing, identity activation and use before
 * initialization. Each factory picks its own ErrorCodes member and default OpCode. ManagementId is
 * GW everywhere except ActivateIdentityFailed, which uses TPMIdentityRequest. Several error codes
 * do not mention the TPM call, for example SignFailed reports P7bWriteFailed and CreateKeyFailed
 * reports FailureInAddingSignatureToPayload, so OpCode is what names the TPM operation.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using IXVEVO.PlatformCertificate.Registry.Constants;
using IXVEVO.PlatformCertificate.Util.Extensions;

namespace IXVEVO.PlatformCertificate.Util.Exceptions
{
    /// <summary>
    /// TPM (Trusted Platform Module) communication failure
    /// </summary>
    [ExcludeFromCodeCoverage]
    public sealed class TpmException : PlatCertException
    {
        /// <summary>
        /// Constructor with error code and message
        /// </summary>
        public TpmException(int errorCode, string message) : base(errorCode, message)
        {
        }

        /// <summary>
        /// Constructor with error code, message, and inner exception
        /// </summary>
        public TpmException(int errorCode, string message, Exception innerException)
            : base(errorCode, message, innerException)
        {
        }

        /// <summary>
        /// TPM connection/operation failed
        /// </summary>
        public static TpmException ConnectionFailed(InternalErrorOpCodes opCode = InternalErrorOpCodes.securityCreateTpmFailure)
        {
            // Uses fixed detail text and takes no detail parameter. ConnectionFailed and
            // NotInitialized share both this error code and the default OpCode, so only the
            // message text separates them.
            return new TpmException((int)ErrorCodes.PlatformCertificateUnavailable, CreateErrorInstanceMessage(ErrorCodes.PlatformCertificateUnavailable, "Failed to connect to TPM"))
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.GW
            };
        }

        /// <summary>
        /// TPM connection/operation failed with inner exception
        /// </summary>
        public static TpmException ConnectionFailed(
            Exception inner,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.securityCreateTpmFailure)
        {
            // Appends the inner exception's innermost message after "Failed to connect to TPM: "
            // and keeps inner attached.
            return new TpmException((int)ErrorCodes.PlatformCertificateUnavailable, CreateErrorInstanceMessage(ErrorCodes.PlatformCertificateUnavailable, $"Failed to connect to TPM: {inner.GetInnermostMessage()}"), inner)
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.GW
            };
        }

        /// <summary>
        /// TPM EK certificate retrieval failed
        /// </summary>
        public static TpmException EkCertificateRetrievalFailed(
            InternalErrorOpCodes opCode = InternalErrorOpCodes.securityEkCertMissing)
        {
            // Takes only an OpCode, with securityEkCertMissing as the default, and uses a fixed
            // message with no inner exception.
            return new TpmException((int)ErrorCodes.EkCertificateRetrievalFailed, CreateErrorInstanceMessage(ErrorCodes.EkCertificateRetrievalFailed, "Failed to retrieve EK certificate from TPM"))
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.GW
            };
        }

        /// <summary>
        /// TPM EK certificate retrieval failed with inner exception
        /// </summary>
        public static TpmException EkCertificateRetrievalFailed(
            Exception inner,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.securityEkCertMissing)
        {
            // Uses the same code and ManagementId as the overload above, adding the innermost
            // message of inner after the fixed text.
            return new TpmException((int)ErrorCodes.EkCertificateRetrievalFailed, CreateErrorInstanceMessage(ErrorCodes.EkCertificateRetrievalFailed, $"Failed to retrieve EK certificate from TPM: {inner.GetInnermostMessage()}"), inner)
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.GW
            };
        }

        /// <summary>
        /// TPM MakeCredential operation failed
        /// </summary>
        public static TpmException MakeCredentialFailed(
            Exception inner,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.securityMakeCredentialFailure)
        {
            // Unlike the connection and EK factories, passes the innermost message of inner as the
            // whole detail with no prefix. The CertificateBundleUnavailable code and the
            // securityMakeCredentialFailure OpCode are what identify this step.
            return new TpmException((int)ErrorCodes.CertificateBundleUnavailable, CreateErrorInstanceMessage(ErrorCodes.CertificateBundleUnavailable, inner.GetInnermostMessage()), inner)
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.GW
            };
        }

        /// <summary>
        /// TPM signature verification failed
        /// </summary>
        public static TpmException SignatureVerificationFailed(
            Exception inner,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.securityAttestSignVerificationFailure)
        {
            // Reported under CertAuthResponseFailed with a "Failed to verify signature with TPM: "
            // prefix. The default OpCode is securityAttestSignVerificationFailure.
            return new TpmException((int)ErrorCodes.CertAuthResponseFailed, CreateErrorInstanceMessage(ErrorCodes.CertAuthResponseFailed, $"Failed to verify signature with TPM: {inner.GetInnermostMessage()}"), inner)
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.GW
            };
        }

        /// <summary>
        /// TPM key creation failed
        /// </summary>
        public static TpmException CreateKeyFailed(
            Exception inner,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.securityCreateKeyFailure)
        {
            // The detail is unprefixed here too. Key-creation failures carry the
            // FailureInAddingSignatureToPayload code, so the securityCreateKeyFailure OpCode is
            // what marks them as key creation.
            return new TpmException((int)ErrorCodes.FailureInAddingSignatureToPayload, CreateErrorInstanceMessage(ErrorCodes.FailureInAddingSignatureToPayload, inner.GetInnermostMessage()), inner)
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.GW
            };
        }

        /// <summary>
        /// TPM signing operation failed
        /// </summary>
        public static TpmException SignFailed(
            Exception inner,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.securitySigningFailure)
        {
            // Signing failures carry the P7bWriteFailed code, with the raw innermost message of
            // inner as detail. securitySigningFailure is the default OpCode.
            return new TpmException((int)ErrorCodes.P7bWriteFailed, CreateErrorInstanceMessage(ErrorCodes.P7bWriteFailed, inner.GetInnermostMessage()), inner)
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.GW
            };
        }

        /// <summary>
        /// TPM activation identity failed
        /// </summary>
        public static TpmException ActivateIdentityFailed(
            Exception inner,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.securityActivateIdentityFailure)
        {
            // The only factory in this class whose ManagementId is TPMIdentityRequest instead of
            // GW. The detail is the inner exception's innermost message without a prefix.
            return new TpmException((int)ErrorCodes.TpmActivationFailed, CreateErrorInstanceMessage(ErrorCodes.TpmActivationFailed, inner.GetInnermostMessage()), inner)
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.TPMIdentityRequest
            };
        }

        /// <summary>
        /// TPM not initialized error
        /// </summary>
        public static TpmException NotInitialized(
            InternalErrorOpCodes opCode = InternalErrorOpCodes.securityCreateTpmFailure)
        {
            // The message says that CreateTpm() must be called first. The code and default OpCode
            // match ConnectionFailed, so a handler that checks only those treats an uninitialized
            // TPM like a failed connection.
            return new TpmException((int)ErrorCodes.PlatformCertificateUnavailable, CreateErrorInstanceMessage(
                ErrorCodes.PlatformCertificateUnavailable,
                "TPM is not initialized. Call CreateTpm() before use"))
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.GW
            };
        }
    }
}
