namespace IXVEVO.PlatformCertificate.Validator.Models
{
    /// <summary>
    ///     Outcome of a platform certificate validation
    /// </summary>
    /// <param name="IsValid">Whether the platform certificate passed every check</param>
    /// <param name="IsChainValid">Whether the certificate chain checks ran and passed</param>
    /// <param name="IsHolderValid">Whether the certificate holder was checked and matched the device EK certificate</param>
    /// <param name="ErrorMessage">Why validation failed, or null when it passed</param>
    public sealed record CertificateValidationResult(bool IsValid, bool IsChainValid, bool IsHolderValid, string? ErrorMessage);
}
