/*
 * Builds the exceptions raised when a SUS payload cannot be parsed, all with error code
 * SUSPayloadParsingFailed and ManagementId RecoverPlatCertIdentity. Every overload here, including
 * the string ones, prefixes its detail with "Parsing SUS payload: ". The default OpCode is
 * InternalErrorOpCodes.None, so callers pass an OpCode when a specific one is needed. The
 * constructors forward to PlatCertException and do not set OpCode or ManagementId.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using IXVEVO.PlatformCertificate.Registry.Constants;
using IXVEVO.PlatformCertificate.Util.Extensions;

namespace IXVEVO.PlatformCertificate.Util.Exceptions
{
    /// <summary>
    /// SUS payload parsing failure
    /// </summary>
    [ExcludeFromCodeCoverage]
    public sealed class PayloadException : PlatCertException
    {
        /// <summary>
        /// Constructor with error code and message
        /// </summary>
        public PayloadException(int errorCode, string message) : base(errorCode, message)
        {
        }

        /// <summary>
        /// Constructor with error code, message, and inner exception
        /// </summary>
        public PayloadException(int errorCode, string message, Exception innerException)
            : base(errorCode, message, innerException)
        {
        }

        /// <summary>
        /// SUS payload parsing failed
        /// </summary>
        public static PayloadException ParsingFailed(
            string detail,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.None)
        {
            // For the detail "missing header", the text given to CreateErrorInstanceMessage is
            // "Parsing SUS payload: missing header". A null detail interpolates as empty, giving
            // "Parsing SUS payload: ".
            return new PayloadException((int)ErrorCodes.SUSPayloadParsingFailed, CreateErrorInstanceMessage(ErrorCodes.SUSPayloadParsingFailed, $"Parsing SUS payload: {detail}"))
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.RecoverPlatCertIdentity
            };
        }

        /// <summary>
        /// SUS payload parsing failed with inner exception
        /// </summary>
        public static PayloadException ParsingFailed(
            string detail,
            Exception inner,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.None)
        {
            // Keeps the caller's detail in the message and attaches inner, whose own message is
            // not folded into the text.
            return new PayloadException((int)ErrorCodes.SUSPayloadParsingFailed, CreateErrorInstanceMessage(ErrorCodes.SUSPayloadParsingFailed, $"Parsing SUS payload: {detail}"), inner)
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.RecoverPlatCertIdentity
            };
        }

        /// <summary>
        /// SUS payload parsing failed with exception
        /// </summary>
        public static PayloadException ParsingFailed(
            Exception inner,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.None)
        {
            // Derives the detail from the inner exception's innermost message. A call with a
            // single Exception argument binds here, because the string-plus-Exception overload
            // needs two arguments.
            return new PayloadException((int)ErrorCodes.SUSPayloadParsingFailed, CreateErrorInstanceMessage(ErrorCodes.SUSPayloadParsingFailed, $"Parsing SUS payload: {inner.GetInnermostMessage()}"), inner)
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.RecoverPlatCertIdentity
            };
        }
    }
}
