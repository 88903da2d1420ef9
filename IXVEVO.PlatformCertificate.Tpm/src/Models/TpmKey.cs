using Tpm2Lib;

namespace IXVEVO.PlatformCertificate.Tpm.Models
{
    /// <summary>
    /// A key loaded in the TPM.
    /// </summary>
    public class TpmKey
    {
        /// <summary>The key's public area.</summary>
        public TpmPublic PublicKey { get; set; }

        /// <summary>The handle of the loaded key.</summary>
        public TpmHandle PrivateKey { get; set; }
    }
}
