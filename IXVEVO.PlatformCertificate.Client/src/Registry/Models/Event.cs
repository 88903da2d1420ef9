using IXVEVO.PlatformCertificate.Registry.Constants;

namespace IXVEVO.PlatformCertificate.Registry.Models;

/// <summary>
/// An error event written to the registry: the failed operation, the error code and the message.
/// </summary>
/// <param name="OpCode">The internal operation that failed.</param>
/// <param name="ErrorCode">The error code (an <see cref="ErrorCodes"/> value).</param>
/// <param name="Message">The error message.</param>
public sealed record Event(InternalErrorOpCodes OpCode, int ErrorCode, string Message)
{
    /// <summary>
    /// Creates the event of a platform certificate error.
    /// </summary>
    public static Event CreatePlatCertErrorInfo(InternalErrorOpCodes opCode, int errorCode, string message)
        => new Event(opCode, errorCode, message);
}
