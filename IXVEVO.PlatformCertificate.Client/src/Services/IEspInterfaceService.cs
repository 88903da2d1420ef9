namespace IXVEVO.PlatformCertificate.Client.Services;

/// <summary>
/// Reads and stores the platform certificate in the ESP and in the UEFI variable.
/// </summary>
public interface IEspInterfaceService
{
    /// <summary>Reads the platform certificate from the UEFI variable; null when there is none.</summary>
    byte[]? ReadCertificateFromUefi(uint bufferSize);

    /// <summary>Reads <c>HPInc.&lt;serial&gt;.BASE.cer</c> from the ESP; empty when it is missing or unreadable.</summary>
    byte[] ReadCertificateFromEsp(string serialNumber = "");

    /// <summary>Stores the platform certificate on the ESP as <c>HPInc.&lt;serial&gt;.BASE.cer</c>.</summary>
    bool StoreCertificateIntoEsp(byte[] certBytes, string serialNumber = "");

    /// <summary>Stores the platform certificate in the UEFI variable.</summary>
    bool StoreCertificateIntoUefi(byte[] certBytes);

    /// <summary>Reads the ICA certificate from the ESP; null when it is missing or unreadable.</summary>
    byte[]? ReadCaCertificatesFromEsp();
}
