namespace IXVEVO.PlatformCertificate.Installer;

/// <summary>
/// Record equality compares the byte arrays by reference, not by content.
/// </summary>
public record CertificateBundle(
    byte[] PlatCertBytes,
    string PlatCertName,
    string SwidFileName,
    byte[] SwidBytes,
    string RimelFileName,
    byte[] RimelBytes,
    byte[] IcaBytes,
    byte[] RootCaBytes);
