namespace IXVEVO.PlatformCertificate.Tpm
{
    /// <summary>
    /// The kind of device identity key created in the TPM.
    /// </summary>
    public enum KeyType
    {
        /// <summary>Initial device identity key: signs the certificate request.</summary>
        IDevID,

        /// <summary>Initial attestation key: the object the server's credential is bound to.</summary>
        IAK
    }
}
