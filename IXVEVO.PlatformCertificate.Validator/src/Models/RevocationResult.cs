namespace IXVEVO.PlatformCertificate.Validator.Models
{
    /// <summary>
    ///     Result of a certificate revocation check
    /// </summary>
    /// <param name="Status">The revocation status</param>
    /// <param name="Message">Context for the status, if any</param>
    public sealed record RevocationResult(RevocationStatus Status, string? Message = null);
}
