namespace IXVEVO.PlatformCertificate.Tpm.Models
{
    /// <summary>
    /// The certificate bundle the server returns: the zip encrypted with AES-256-GCM, and its key protected
    /// to the endorsement key.
    /// </summary>
    public class EncryptedBundleData
    {
        /// <summary>The credential blob (integrity HMAC and encrypted identity) holding the AES key.</summary>
        public byte[] CredentialBlob { get; set; }

        /// <summary>The seed, encrypted to the endorsement key.</summary>
        public byte[] EncryptedSecret { get; set; }

        /// <summary>The GCM nonce.</summary>
        public byte[] EncryptedNonce { get; set; }

        /// <summary>The encrypted zip followed by the 16-byte GCM tag.</summary>
        public byte[] BundlePackage { get; set; }

        /// <summary>True when any part is missing or empty.</summary>
        public bool VerifyEmpty()
        {
            return IsEmpty(CredentialBlob) || IsEmpty(EncryptedSecret) || IsEmpty(EncryptedNonce) || IsEmpty(BundlePackage);
        }

        private static bool IsEmpty(byte[] value) => value == null || value.Length == 0;
    }

    /// <summary>
    /// The bundle as the server's JSON carries it, with the server's status.
    /// </summary>
    public class EncryptedBundleDataPayload : EncryptedBundleData
    {
        /// <summary>The server's status, e.g. "Success".</summary>
        public string Status { get; set; }
    }
}
