using System;
using Org.BouncyCastle.X509;

namespace IXVEVO.PlatformCertificate.Installer.Utilities
{
    /// <summary>
    /// Reads platform certificates, bundles and swidtags.
    /// </summary>
    public interface ICertificateUtilities
    {
        /// <summary>Parses a platform attribute certificate.</summary>
        X509V2AttributeCertificate ReadCertificateFromBytes(byte[] certificateBytes);

        /// <summary>The device serial number carried in the platform configuration attribute; empty when there is none.</summary>
        string ProcessCertificateAttributesAndReturnSN(X509Attribute[] attributes);

        /// <summary>Reads the platform certificate, RIM files and CA certificates of a zip bundle.</summary>
        CertificateBundle ReadCertificateBundleFromZip(byte[] certificatePackageZip, bool skipRim = false);

        /// <summary>Reads a certificate file.</summary>
        byte[] ReadCertificateFromFile(string filePath);

        /// <summary>The NotBefore of the certificate signing a swidtag; null when there is none.</summary>
        DateTime? GetSwidtagNotBefore(byte[] swidBytes);
    }
}
