/*
 * Builds the exceptions raised when a signing certificate, a certificate chain or a CA certificate
 * fails validation. Each exception carries a numeric error code, a message, an OpCode and a
 * ManagementId. Only the static factories fill in OpCode and ManagementId; the two public
 * constructors just forward the code, the message and an optional inner exception to
 * PlatCertException. Every factory sets ManagementId to CertificateAuthenticate, so the error code
 * and OpCode are what tell the failures apart.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using IXVEVO.PlatformCertificate.Registry.Constants;
using IXVEVO.PlatformCertificate.Util.Extensions;

namespace IXVEVO.PlatformCertificate.Util.Exceptions
{
    /// <summary>
    /// Certificate validation failure
    /// </summary>
    [ExcludeFromCodeCoverage]
    public sealed class CertificateValidationException : PlatCertException
    {
        /// <summary>
        /// Constructor with error code and message
        /// </summary>
        public CertificateValidationException(int errorCode, string message) : base(errorCode, message)
        {
        }

        /// <summary>
        /// Constructor with error code, message, and inner exception
        /// </summary>
        public CertificateValidationException(int errorCode, string message, Exception innerException)
            : base(errorCode, message, innerException)
        {
        }

        /// <summary>
        /// Certificate validation failed
        /// </summary>
        public static CertificateValidationException ValidationFailed(
            string detail,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.verifySignatureFailure)
        {
            // The same ErrorCodes member is cast to int for the code and also passed with detail
            // to CreateErrorInstanceMessage, so the code and the message cannot drift apart.
            // OpCode and ManagementId are assigned by the object initializer after the base
            // constructor returns. A caller can override the default verifySignatureFailure
            // OpCode.
            return new CertificateValidationException((int)ErrorCodes.SigningCertificateValidationFailed, CreateErrorInstanceMessage(ErrorCodes.SigningCertificateValidationFailed, detail))
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.CertificateAuthenticate
            };
        }

        /// <summary>
        /// Certificate chain validation failed
        /// </summary>
        public static CertificateValidationException ChainValidationFailed(
            string detail,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.certificateVerification)
        {
            // Uses the same code as the Exception overload below. A call with a literal null does
            // not compile, because both the string and the Exception overload of
            // ChainValidationFailed would apply.
            return new CertificateValidationException((int)ErrorCodes.CertificateChainValidationFailed, CreateErrorInstanceMessage(ErrorCodes.CertificateChainValidationFailed, detail))
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.CertificateAuthenticate
            };
        }

        /// <summary>
        /// Certificate chain validation failed with exception
        /// </summary>
        public static CertificateValidationException ChainValidationFailed(
            Exception innerException,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.certificateVerification)
        {
            // The detail is built from the inner exception: if GetInnermostMessage returns
            // "partial chain", the detail becomes "Certificate chain validation failed: partial
            // chain". The inner exception stays attached as InnerException.
            return new CertificateValidationException(
                (int)ErrorCodes.CertificateChainValidationFailed,
                CreateErrorInstanceMessage(ErrorCodes.CertificateChainValidationFailed, $"Certificate chain validation failed: {innerException.GetInnermostMessage()}"),
                innerException)
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.CertificateAuthenticate
            };
        }

        /// <summary>
        /// Certificate authority invalid
        /// </summary>
        public static CertificateValidationException CertificateAuthorityInvalid(
            string detail,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.registerCaCertificate)
        {
            // Reports a CA certificate problem with CaCertificateSignatureValidationFailed and a
            // default OpCode of registerCaCertificate. It still uses the same
            // CertificateAuthenticate ManagementId as the other factories.
            return new CertificateValidationException((int)ErrorCodes.CaCertificateSignatureValidationFailed, CreateErrorInstanceMessage(ErrorCodes.CaCertificateSignatureValidationFailed, detail))
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.CertificateAuthenticate
            };
        }
    }
}
