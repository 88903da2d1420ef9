using Org.BouncyCastle.X509;

namespace IXVEVO.PlatformCertificate.Validator.Services
{
    /// <summary>
    ///     Checks a platform certificate holder against the device EK certificate
    /// </summary>
    public interface IEkValidationService
    {
        /// <summary>
        ///     Checks whether the holder names the given EK certificate (issuer and serial number)
        /// </summary>
        /// <param name="holder">The platform certificate holder</param>
        /// <param name="ekCertificateBytes">The device EK certificate (DER)</param>
        /// <returns>True when the holder names this EK certificate</returns>
        bool IsCertificateHolderFromDevice(AttributeCertificateHolder holder, byte[] ekCertificateBytes);
    }
}
