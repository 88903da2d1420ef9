using System;
using IXVEVO.PlatformCertificate.Registry.Constants;

namespace IXVEVO.PlatformCertificate.Util.Exceptions
{
    /// <summary>
    /// Represents platform certificate-related exceptions with structured error code support.
    /// Provides a centralized exception handling mechanism
    /// for the IXVEVO Platform Certificate system with JSON error details for native code integration.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Thrown by the Platform Certificate SDK for all error conditions during certificate
    /// generation and management operations. Includes structured error code information
    /// and detailed error instance data for comprehensive error reporting.
    /// </para>
    /// <para>
    /// JSON serialization enables cross-language error information exchange.
    /// </para>
    /// </remarks>
    [Serializable]
    public class PlatCertException : Exception
    {
        /// <summary>
        /// Gets the platform certificate specific error code associated with this exception.
        /// </summary>
        /// <value>
        /// An integer value representing the specific error condition. These values correspond
        /// to the <see cref="IXVEVO.PlatformCertificate.Registry.Constants.ErrorCodes"/> enumeration
        /// and are used for error categorization and handling.
        /// </value>
        /// <remarks>
        /// Error codes enable applications to implement specific error handling strategies
        /// and provide appropriate feedback to users or administrators.
        /// </remarks>
        public int ErrorCode { get; }

        /// <summary>
        /// 9999 is passed through unchanged as the error code, and with a message given, the
        /// catalog is not consulted.
        /// </summary>
        public PlatCertException(string message) : this((int)ErrorCodes.UnknownError, message) { }

        /// <summary>
        /// Internal failure operation code aligned with InternalErrorOpCodes enumeration.
        /// </summary>
        /// <value>
        /// Numeric code indicating the internal operation that failed (e.g., PipelineStepFailureOperation for pipeline step failure).
        /// </value>
        public InternalErrorOpCodes OpCode { get; set; } = InternalErrorOpCodes.NoOp;

        /// <summary>
        /// Management identifier for enterprise telemetry and monitoring.
        /// </summary>
        /// <value>
        /// The <see cref="PlatCertManagementId"/> enum value.
        /// Defaults to <see cref="PlatCertManagementId.PlatCertInternalFailure"/>.
        /// </value>
        public PlatCertManagementId ManagementId { get; set; } = PlatCertManagementId.PlatCertInternalFailure;

        /// <summary>
        /// Initializes a new instance of the <see cref="PlatCertException"/> class
        /// with the specified error code and optional message.
        /// </summary>
        /// <param name="errorCode">Entry from ErrorCodes enum from IXVEVO.PlatformCertificate.Registry.Constants</param>
        /// <param name="message">Optional human readable exception (showstopper) in context of scenario, typically internal catch clause provides this while also constructing a more narrative cluster of instances serialized to json and enabling retrieval from SDK or native DLL caller.</param>
        public PlatCertException(int errorCode, string? message = null) : base(message ?? ErrorCatalog.GetMessage((ErrorCodes)errorCode)) { ErrorCode = errorCode; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlatCertException"/> class
        /// with the specified error code, message, and inner exception.
        /// </summary>
        /// <param name="errorCode">
        /// A platform certificate specific error code that identifies the
        /// error condition. Should correspond to values in the
        /// <see cref="IXVEVO.PlatformCertificate.Registry.Constants.ErrorCodes"/> enumeration.
        /// </param>
        /// <param name="message">
        /// A descriptive message that explains the error condition. This message is
        /// passed to the base <see cref="Exception"/> class and can be retrieved via the <see cref="Exception.Message"/> property.
        /// </param>
        /// <param name="innerException">
        /// The exception that caused the current exception.
        /// </param>
        public PlatCertException(int errorCode, string message, Exception? innerException)
            : base(message, innerException)
        {
            // This constructor leaves the message as given, so it is not JSON unless the caller
            // built it with CreateErrorInstanceMessage.
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Indicates whether this exception represents an error that can be resolved by retrying the installation.
        /// </summary>
        public bool IsRetryable => ManagementId == PlatCertManagementId.PlatCertRetry;

        /// <summary>
        /// Creates a JSON-formatted error message for exception messages that native code can parse.
        /// Combines error code and detail into structured JSON format.
        /// </summary>
        /// <param name="errorCode">Error code from enum</param>
        /// <param name="detail">Detailed error message explaining this specific instance context</param>
        /// <returns>JSON-formatted error instance containing ErrorCode and ErrorMessage</returns>
        protected static string CreateErrorInstanceMessage(ErrorCodes errorCode, string detail)
        {
            // Strings from enum ErrorCodes
            return new ErrorInstance(ErrorCatalog.GetCode(errorCode), detail).ToString();
        }

        /// <summary>
        /// Registry read operation failure.
        /// </summary>
        public static PlatCertException RegistryReadFailed(string detail, Exception inner)
            => new PlatCertException((int)ErrorCodes.RegistryReadFailed, CreateErrorInstanceMessage(ErrorCodes.RegistryReadFailed, detail), inner)
            {
                OpCode = InternalErrorOpCodes.RegistryReadFailureOperation, // registry read operation
                ManagementId = PlatCertManagementId.PlatCertInternalFailure
            };

        /// <summary>
        /// Extracts the error message from the JSON-formatted exception message.
        /// Returns the original exception message if parsing fails.
        /// </summary>
        /// <returns>The extracted ErrorMessage from the JSON format, or original exception message if parsing fails</returns>
        public string GetErrorMessage()
        {
            // The message is plain text unless it was built as JSON, so a parse failure is
            // expected and the raw message is returned.
            try
            {
                var errorInstance = ErrorInstance.FromJson(Message);
                // Valid JSON with an empty ErrorMessage still falls back to the whole raw message.
                return !string.IsNullOrWhiteSpace(errorInstance.ErrorMessage)
                    ? errorInstance.ErrorMessage
                    : Message;
            }
            catch
            {
                // If parsing fails, return the original message
                return Message;
            }
        }

        /// <summary>
        /// Extracts the ErrorInstance from the JSON-formatted exception message.
        /// </summary>
        /// <returns>ErrorInstance parsed from JSON details, or an empty ErrorInstance if parsing fails</returns>
        public ErrorInstance GetErrorInstance()
        {
            try
            {
                // A plain-text message will not parse and falls to the catch below; a JSON message
                // without an ErrorCode fails the same way.
                return ErrorInstance.FromJson(Message);
            }
            catch
            {
                // Fall back to a simple ErrorInstance based on the exception
                return new ErrorInstance(ErrorCatalog.GetCode((ErrorCodes)ErrorCode), Message);
            }
        }
    }
}
