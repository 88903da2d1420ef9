/*
 * Groups a certificate's bytes and name with optional companion files and CA certificate bytes.
 */
namespace IXVEVO.PlatformCertificate.Installer;

/// <summary>
/// Omitted optional members stay null; record equality compares the byte arrays by reference.
/// </summary>
public record CertificateBundle(
    byte[] PlatCertBytes,
    string PlatCertName,
    string SwidFileName = null,
    byte[] SwidBytes = null,
    string RimelFileName = null,
    byte[] RimelBytes = null,
    byte[] IcaBytes = null,
    byte[] RootCaBytes = null);
