using Org.BouncyCastle.X509;

namespace IXVEVO.PlatformCertificate.Validator.Services
{
    /// <summary>
    ///     Checks a platform certificate holder against the device EK certificate
    /// </summary>
    public class EkValidationService : IEkValidationService
    {
        /// <inheritdoc/>
        public bool IsCertificateHolderFromDevice(AttributeCertificateHolder holder, byte[] ekCertificateBytes)
        {
            // BouncyCastle matches a BaseCertificateID holder on the certificate's issuer and serial number.
            return holder.Match(new X509CertificateParser().ReadCertificate(ekCertificateBytes));
        }
    }
}
