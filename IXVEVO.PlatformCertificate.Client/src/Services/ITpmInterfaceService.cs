using IXVEVO.PlatformCertificate.Tpm.Models;

namespace IXVEVO.PlatformCertificate.Client.Services;

/// <summary>
/// The TPM work of the provisioning: the signed certificate request and the decryption of the server's bundle.
/// </summary>
public interface ITpmInterfaceService
{
    /// <summary>
    /// Builds the certificate request for the nonce, signed with the IDevID key.
    /// </summary>
    CertificateAuthRequest CreateAuthRequestPayload(byte[] nonce, uint ekIndex, byte[]? ekCertificate = null);

    /// <summary>
    /// Recovers the AES key with the TPM and decrypts the certificate package; call after <see cref="CreateAuthRequestPayload"/>.
    /// </summary>
    byte[] RetrieveCertificatePackage(EncryptedBundleData encryptedBundleData);
}
