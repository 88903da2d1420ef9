using IXVEVO.PlatformCertificate.Tpm;
using IXVEVO.PlatformCertificate.Validator.Services;
using Org.BouncyCastle.X509;

namespace IXVEVO.PlatformCertificate.Installer.EndorsementKey
{
    /// <summary>
    /// Reads this device's endorsement key certificate from the TPM and checks certificate holders against it.
    /// </summary>
    public class EndorsementValidation : IEndorsementValidation
    {
        /// <summary>The TPM NV index of the RSA 2048 endorsement key certificate.</summary>
        private const uint EkCertificateIndex = 0x01C00002;

        private readonly ITpmMethods _tpmMethods;
        private readonly IEkValidationService _ekValidationService = new EkValidationService();

        /// <summary>
        /// Initializes a new instance of the <see cref="EndorsementValidation"/> class.
        /// </summary>
        /// <param name="tpmMethods">A connected TPM; when null, each check connects to the device's TPM.</param>
        public EndorsementValidation(ITpmMethods tpmMethods)
        {
            _tpmMethods = tpmMethods;
        }

        /// <inheritdoc/>
        public bool IsCertificateHolderFromDevice(AttributeCertificateHolder holder)
        {
            if (_tpmMethods != null)
            {
                return IsHolderOfEkCertificate(_tpmMethods, holder);
            }

            using (var tpmMethods = new TpmMethods())
            {
                tpmMethods.CreateTpm();
                return IsHolderOfEkCertificate(tpmMethods, holder);
            }
        }

        private bool IsHolderOfEkCertificate(ITpmMethods tpmMethods, AttributeCertificateHolder holder)
            => _ekValidationService.IsCertificateHolderFromDevice(holder, tpmMethods.GetEndorsementCertificateFromEkIndex(EkCertificateIndex));
    }
}
