/*
 * Builds the exceptions for two recovery steps: decrypting a certificate bundle and extracting the
 * certificate package. Each step has a string overload, which passes the caller's detail through
 * unchanged. Each also has an Exception overload, which derives the detail from the inner
 * exception and keeps it as InnerException. All four factories tag ManagementId as
 * RecoverPlatCertIdentity. The constructors forward to PlatCertException and do not set OpCode or
 * ManagementId.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using IXVEVO.PlatformCertificate.Registry.Constants;
using IXVEVO.PlatformCertificate.Util.Extensions;

namespace IXVEVO.PlatformCertificate.Util.Exceptions
{
    /// <summary>
    /// Decryption/extraction operation failure
    /// </summary>
    [ExcludeFromCodeCoverage]
    public sealed class DecryptionException : PlatCertException
    {
        /// <summary>
        /// Constructor with error code and message
        /// </summary>
        public DecryptionException(int errorCode, string message) : base(errorCode, message)
        {
        }

        /// <summary>
        /// Constructor with error code, message, and inner exception
        /// </summary>
        public DecryptionException(int errorCode, string message, Exception innerException)
            : base(errorCode, message, innerException)
        {
        }

        /// <summary>
        /// Certificate bundle decryption operation failed
        /// </summary>
        public static DecryptionException BundleDecryptionFailed(
            string detail,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.decryptCertificateBundle)
        {
            // DecryptionOperationFailed supplies both the numeric code and the message text.
            // decryptCertificateBundle is only the default OpCode, and a caller can pass a more
            // specific one.
            return new DecryptionException((int)ErrorCodes.DecryptionOperationFailed, CreateErrorInstanceMessage(ErrorCodes.DecryptionOperationFailed, detail))
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.RecoverPlatCertIdentity
            };
        }

        /// <summary>
        /// Certificate bundle decryption operation failed with inner exception
        /// </summary>
        public static DecryptionException BundleDecryptionFailed(
            Exception inner,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.decryptCertificateBundle)
        {
            // The innermost message gets a prefix: an inner failure whose GetInnermostMessage is
            // "bad padding" yields the detail "Certificate bundle decryption operation: bad
            // padding". The inner exception is kept for its stack trace.
            return new DecryptionException((int)ErrorCodes.DecryptionOperationFailed, CreateErrorInstanceMessage(ErrorCodes.DecryptionOperationFailed, $"Certificate bundle decryption operation: {inner.GetInnermostMessage()}"), inner)
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.RecoverPlatCertIdentity
            };
        }

        /// <summary>
        /// Certificate package extraction operation failed
        /// </summary>
        public static DecryptionException PackageExtractionFailed(
            string detail,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.parseDecompPayloadFailure)
        {
            // Extraction failures are reported with DecompressionOperationFailed rather than the
            // decryption code. The default OpCode is parseDecompPayloadFailure.
            return new DecryptionException((int)ErrorCodes.DecompressionOperationFailed, CreateErrorInstanceMessage(ErrorCodes.DecompressionOperationFailed, detail))
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.RecoverPlatCertIdentity
            };
        }

        /// <summary>
        /// Certificate package extraction operation failed with inner exception
        /// </summary>
        public static DecryptionException PackageExtractionFailed(
            Exception inner,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.parseDecompPayloadFailure)
        {
            // Follows the same prefixing pattern as the bundle overload, putting "Certificate
            // package extraction operation: " before the inner exception's innermost message.
            return new DecryptionException((int)ErrorCodes.DecompressionOperationFailed, CreateErrorInstanceMessage(ErrorCodes.DecompressionOperationFailed, $"Certificate package extraction operation: {inner.GetInnermostMessage()}"), inner)
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.RecoverPlatCertIdentity
            };
        }
    }
}
