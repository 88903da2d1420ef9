/*
 * Builds the exceptions for the nonce request and the cert-auth request, splitting failures of the
 * request itself from failures to parse its response. Request failures use ManagementId
 * CertificateDownload and parse failures use RecoverPlatCertIdentity. Both kinds share one error
 * code per exchange (NonceRequestFailed or CertAuthRequestFailed), so a handler must check OpCode
 * or ManagementId to tell them apart. Exception overloads prefix the inner exception's innermost
 * message, and string overloads pass detail through unchanged. The parse factories also have a
 * string-plus-Exception overload.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using IXVEVO.PlatformCertificate.Registry.Constants;
using IXVEVO.PlatformCertificate.Util.Extensions;

namespace IXVEVO.PlatformCertificate.Util.Exceptions
{
    /// <summary>
    /// HTTP communication failure
    /// </summary>
    [ExcludeFromCodeCoverage]
    public sealed class HttpException : PlatCertException
    {
        /// <summary>
        /// Constructor with error code and message
        /// </summary>
        public HttpException(int errorCode, string message) : base(errorCode, message)
        {
        }

        /// <summary>
        /// Constructor with error code, message, and inner exception
        /// </summary>
        public HttpException(int errorCode, string message, Exception innerException)
            : base(errorCode, message, innerException)
        {
        }

        /// <summary>
        /// Nonce request failed with exception
        /// </summary>
        public static HttpException NonceRequestFailed(
            Exception inner,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.securityHttpFailureDemo)
        {
            // The default OpCode is securityHttpFailureDemo. The detail becomes "Nonce request
            // failed: " followed by the innermost message of inner.
            return new HttpException((int)ErrorCodes.NonceRequestFailed, CreateErrorInstanceMessage(ErrorCodes.NonceRequestFailed, $"Nonce request failed: {inner.GetInnermostMessage()}"), inner)
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.CertificateDownload
            };
        }

        /// <summary>
        /// Nonce request failed without exception
        /// </summary>
        public static HttpException NonceRequestFailed(
            string detail,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.securityHttpFailureDemo)
        {
            // Uses the same code, default OpCode and ManagementId as the Exception overload. It
            // attaches no inner exception and passes detail through as is.
            return new HttpException((int)ErrorCodes.NonceRequestFailed, CreateErrorInstanceMessage(ErrorCodes.NonceRequestFailed, detail))
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.CertificateDownload
            };
        }

        /// <summary>
        /// Cert-auth request failed with exception
        /// </summary>
        public static HttpException CertAuthRequestFailed(
            Exception inner,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.securityHttpDemoGeneralLog)
        {
            // The cert-auth counterpart of NonceRequestFailed, with CertAuthRequestFailed as the
            // code and securityHttpDemoGeneralLog as the default OpCode. The detail is prefixed
            // with "Cert auth request failed: ".
            return new HttpException((int)ErrorCodes.CertAuthRequestFailed, CreateErrorInstanceMessage(ErrorCodes.CertAuthRequestFailed, $"Cert auth request failed: {inner.GetInnermostMessage()}"), inner)
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.CertificateDownload
            };
        }

        /// <summary>
        /// Cert-auth request failed without exception
        /// </summary>
        public static HttpException CertAuthRequestFailed(
            string detail,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.securityHttpDemoGeneralLog)
        {
            // Calls the two-argument constructor, so no inner exception is passed to the base
            // class.
            return new HttpException((int)ErrorCodes.CertAuthRequestFailed, CreateErrorInstanceMessage(ErrorCodes.CertAuthRequestFailed, detail))
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.CertificateDownload
            };
        }

        /// <summary>
        /// Nonce response parse failed
        /// </summary>
        public static HttpException NonceResponseParseFailed(
            Exception inner,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.securityHttpInGetNonceInvalidReturnedJson)
        {
            // Reuses NonceRequestFailed as the error code. The default OpCode
            // securityHttpInGetNonceInvalidReturnedJson and the RecoverPlatCertIdentity
            // ManagementId are what mark this as a parse failure rather than a request failure.
            return new HttpException((int)ErrorCodes.NonceRequestFailed, CreateErrorInstanceMessage(ErrorCodes.NonceRequestFailed, $"Failed to parse nonce response: {inner.GetInnermostMessage()}"), inner)
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.RecoverPlatCertIdentity
            };
        }

        /// <summary>
        /// Nonce response parse failed
        /// </summary>
        public static HttpException NonceResponseParseFailed(
            string detail,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.securityHttpInGetNonceInvalidReturnedJson)
        {
            // A call with a single string argument binds here, while a string followed by an
            // Exception binds to the three-parameter overload below.
            return new HttpException((int)ErrorCodes.NonceRequestFailed, CreateErrorInstanceMessage(ErrorCodes.NonceRequestFailed, detail))
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.RecoverPlatCertIdentity
            };
        }

        /// <summary>
        /// Nonce response parse failed with inner exception
        /// </summary>
        public static HttpException NonceResponseParseFailed(
            string detail,
            Exception inner,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.securityHttpInGetNonceInvalidReturnedJson)
        {
            // Keeps the caller's detail as written instead of deriving it from inner. The message
            // shows the caller's wording, while inner still carries the underlying parse error.
            return new HttpException((int)ErrorCodes.NonceRequestFailed, CreateErrorInstanceMessage(ErrorCodes.NonceRequestFailed, detail), inner)
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.RecoverPlatCertIdentity
            };
        }

        /// <summary>
        /// Cert-auth response parse failed
        /// </summary>
        public static HttpException CertAuthResponseParseFailed(
            Exception inner,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.securityHttpDemoLogParseResponseError)
        {
            // The cert-auth parse counterpart: code CertAuthRequestFailed, default OpCode
            // securityHttpDemoLogParseResponseError, and detail "Failed to parse cert-auth
            // response: " followed by the innermost message of inner.
            return new HttpException((int)ErrorCodes.CertAuthRequestFailed, CreateErrorInstanceMessage(ErrorCodes.CertAuthRequestFailed, $"Failed to parse cert-auth response: {inner.GetInnermostMessage()}"), inner)
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.RecoverPlatCertIdentity
            };
        }

        /// <summary>
        /// Cert-auth response parse failed
        /// </summary>
        public static HttpException CertAuthResponseParseFailed(
            string detail,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.securityHttpDemoLogParseResponseError)
        {
            // A call with only a literal null is ambiguous between this overload and the Exception
            // one, so it does not compile without a cast.
            return new HttpException((int)ErrorCodes.CertAuthRequestFailed, CreateErrorInstanceMessage(ErrorCodes.CertAuthRequestFailed, detail))
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.RecoverPlatCertIdentity
            };
        }

        /// <summary>
        /// Cert-auth response parse failed with inner exception
        /// </summary>
        public static HttpException CertAuthResponseParseFailed(
            string detail,
            Exception inner,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.securityHttpDemoLogParseResponseError)
        {
            // Like the nonce version, attaches inner without folding its message into the detail
            // text.
            return new HttpException((int)ErrorCodes.CertAuthRequestFailed, CreateErrorInstanceMessage(ErrorCodes.CertAuthRequestFailed, detail), inner)
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.RecoverPlatCertIdentity
            };
        }
    }
}
