using Org.BouncyCastle.X509;

namespace IXVEVO.PlatformCertificate.Installer.Esp
{
    /// <summary>
    /// Loads and stores platform certificates, CA certificates and RIM files on the EFI system partition.
    /// </summary>
    public interface IEspInstaller
    {
        /// <summary>Loads the named platform certificate; null when it is missing or unreadable.</summary>
        X509V2AttributeCertificate LoadPlatformCertificate(string fileName);

        /// <summary>Stores a platform certificate under the name; false when the write fails.</summary>
        bool StoreCertificate(byte[] bytes, string fileName);

        /// <summary>Loads the CA certificates: the ICA first, the root CA second; each null when missing or unreadable.</summary>
        (X509Certificate Ica, X509Certificate RootCa) LoadCaCertificatesFromEsp();

        /// <summary>Stores the CA certificates that are given; false when a write fails.</summary>
        bool StoreCaCertificatesInEsp(byte[] icaBytes, byte[] rootCaBytes);

        /// <summary>Loads the named swidtag; null when it is missing or unreadable.</summary>
        byte[] LoadSwidFromEsp(string swidFileName);

        /// <summary>Stores the swidtag and RIMEL files; false when a write fails.</summary>
        bool StoreRimFilesInEsp(byte[] swidBytes, string swidFileName, byte[] rimelBytes, string rimelFileName);

        /// <summary>Deletes the platform and CA certificates; false when a deletion fails.</summary>
        bool CleanCertificatesFromPartitions();

        /// <summary>Deletes the RIM files; false when a deletion fails.</summary>
        bool CleanRimFilesFromPartitions();
    }
}
