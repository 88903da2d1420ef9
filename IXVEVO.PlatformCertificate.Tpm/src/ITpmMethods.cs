using System;
using Tpm2Lib;

namespace IXVEVO.PlatformCertificate.Tpm
{
    /// <summary>
    /// TPM operations of the platform certificate client.
    /// </summary>
    public interface ITpmMethods : IDisposable
    {
        /// <summary>
        /// Hash algorithm used for sessions, key templates and signing; <see cref="CreateTpm"/> sets it to the
        /// last SHA algorithm the TPM reports.
        /// </summary>
        TpmAlgId TpmAlgId { get; set; }

        /// <summary>
        /// Connects to the TPM, picks the hash algorithm and ECC curve, and starts the sessions. Must run first.
        /// </summary>
        void CreateTpm();

        /// <summary>
        /// Reads the endorsement key certificate (DER) from the NV index; empty when the index holds no certificate.
        /// </summary>
        byte[] GetEndorsementCertificateFromEkIndex(uint ekIndex);

        /// <summary>
        /// The endorsement key certified at the NV index: a persistent key matching the EK template, or the
        /// primary key created from it.
        /// </summary>
        Models.TpmKey GetEndorsementKey(uint ekIndex);

        /// <summary>
        /// Creates the primary ECC key of the kind, made unique by <paramref name="unique"/>.
        /// </summary>
        Models.TpmKey CreateTpmPrimaryKeyWithUnique(byte[] unique, KeyType keyType);

        /// <summary>
        /// Signs the hash (<see cref="TpmAlgId"/>) of the data with the key; ECDSA S and R.
        /// </summary>
        Models.SignaturePackage Sign(TpmHandle handle, byte[] dataToSign);

        /// <summary>
        /// Recovers the credential (the bundle's AES key) that the server protected to the endorsement key.
        /// </summary>
        byte[] ActivateIdentity(TpmHandle aesHandle, TpmHandle ekHandle, TpmPublic ekPub,
            byte[] credentialBlobBytes, byte[] encSecret);

        /// <summary>
        /// Ends the sessions started by <see cref="CreateTpm"/>.
        /// </summary>
        void FlushSessions();
    }
}
