using Org.BouncyCastle.X509;

namespace IXVEVO.PlatformCertificate.Installer.ChainValidation
{
    /// <summary>
    /// Checks that a platform certificate chains to its ICA and root CA.
    /// </summary>
    public interface ICertificateChainValidator
    {
        /// <summary>
        /// Whether the certificate chains to the ICA and root CA; when both are null (a bare certificate), to the CA
        /// certificates stored on the EFI system partition.
        /// </summary>
        bool Validate(X509V2AttributeCertificate certificate, byte[] icaBytes, byte[] rootCaBytes);
    }
}
