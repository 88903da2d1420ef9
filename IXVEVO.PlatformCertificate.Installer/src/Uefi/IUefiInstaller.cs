using Org.BouncyCastle.X509;

namespace IXVEVO.PlatformCertificate.Installer.Uefi
{
    /// <summary>
    /// Reads, writes and deletes the platform certificate's UEFI firmware variables.
    /// </summary>
    public interface IUefiInstaller
    {
        /// <summary>Writes the platform certificate into the variable <c>HpPlatformCertificateBase</c>.</summary>
        bool SetVariable(byte[] certificateBytes);

        /// <summary>Reads the platform certificate from <c>HpPlatformCertificateBase</c>; null when absent.</summary>
        X509V2AttributeCertificate LoadPlatformCertificate(uint bufSize);

        /// <summary>Deletes <c>HpPlatformCertificateBase</c>; true when it is gone.</summary>
        bool DeleteVariable();

        /// <summary>Deletes the named variable; true when it is gone.</summary>
        bool DeleteRawVariable(string variableName);

        /// <summary>Reads the named variable; null when absent or unreadable.</summary>
        byte[] GetRawVariable(string variableName);

        /// <summary>Writes the named variable.</summary>
        bool SetRawVariable(byte[] bytes, string variableName);
    }
}
