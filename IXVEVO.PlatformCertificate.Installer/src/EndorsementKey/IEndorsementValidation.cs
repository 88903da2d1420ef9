using Org.BouncyCastle.X509;

namespace IXVEVO.PlatformCertificate.Installer.EndorsementKey
{
    /// <summary>
    /// Checks that a platform certificate belongs to this device.
    /// </summary>
    public interface IEndorsementValidation
    {
        /// <summary>Whether the holder names this device's endorsement key certificate (issuer and serial number).</summary>
        bool IsCertificateHolderFromDevice(AttributeCertificateHolder holder);
    }
}
