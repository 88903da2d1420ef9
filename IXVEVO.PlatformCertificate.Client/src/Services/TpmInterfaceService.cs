/*
 * Builds a TPM-signed certificate authentication request and later decrypts the server's encrypted
 * certificate bundle with keys kept from that request. CreateAuthRequestPayload creates the IAK,
 * IDevID and EK keys, serializes the EK certificate, nonce and two public keys to JSON and signs
 * its UTF-8 bytes with the IDevID key. It keeps the IAK and EK keys in fields, and
 * RetrieveCertificatePackage reuses them in ActivateIdentity to recover an AES key, then AES-GCM
 * decrypts the bundle. So the two calls must run in that order on the same instance; before it,
 * the fields hold empty TpmKey objects.
 */
using System;
using System.Text;

using Newtonsoft.Json;

using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

using Tpm2Lib;

using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Logging.Adapters;
using IXVEVO.PlatformCertificate.Registry.Constants;
using IXVEVO.PlatformCertificate.Tpm;
using IXVEVO.PlatformCertificate.Tpm.Models;
using IXVEVO.PlatformCertificate.Util.Exceptions;
using IXVEVO.PlatformCertificate.Util.Extensions;

namespace IXVEVO.PlatformCertificate.Client.Services;

/// <summary>
/// Production implementation of <see cref="ITpmInterfaceService"/> that wraps the IXVEVO.PlatformCertificate.Tpm library.
/// </summary>
public class TpmInterfaceService : ITpmInterfaceService
{
    private readonly ITpmMethods _tpmMethod;
    private readonly ILoggerAdapter _logger;
    /// <summary>
    /// Set by CreateAuthRequestPayload and read by RetrieveCertificatePackage; each new request
    /// replaces both keys.
    /// </summary>
    private TpmKey _iakKey;
    private TpmKey _ekKey;

    public TpmInterfaceService(ITpmMethods? tpmMethod = null, ILoggerAdapter? logger = null)
    {
        _tpmMethod = tpmMethod ?? new TpmMethods(logger);
        _logger = logger ?? NullLoggerAdapter.Instance;
        _iakKey = new TpmKey();
        _ekKey = new TpmKey();
    }

    public CertificateAuthRequest CreateAuthRequestPayload(byte[] nonce, uint ekIndex, byte[]? ekCertificate = null)
    {
        _logger.Information("Starting the process to create CertificateAuthRequest payload");

        _iakKey = CreateIakKey();
        var iDevIdKey = CreateIDevIdKey();
        _ekKey = CreateEkKey(ekIndex);

        // A caller-supplied EK certificate skips the TPM read; otherwise an empty certificate from
        // the TPM throws.
        var ekCert = ekCertificate ?? CreateEkCertificate(ekIndex);

        var authPackage = new AuthRequestPackage
        {
            EkCertificate = ekCert,
            Nonce = nonce,
            IDevIdPub = iDevIdKey.PublicKey.GetTpmRepresentation(),
            EkPub = _ekKey.PublicKey.GetTpmRepresentation()
        };

        var authPackageJson = JsonConvert.SerializeObject(authPackage);
        var dataToBeSigned = Encoding.UTF8.GetBytes(authPackageJson);

        // The signature covers the exact JSON string produced above, so any change to
        // AuthRequestPackage fields or serializer settings changes the signed bytes.
        var signaturePackage = Sign(iDevIdKey, dataToBeSigned);

        if (signaturePackage.SecondSignaturePart.Length == 0 || signaturePackage.FirstSignaturePart.Length == 0)
        {
            throw TpmException.SignFailed(
                new InvalidOperationException("Failed to create signature for the certificate authentication request"),
                InternalErrorOpCodes.CreateAuthRequestSignature);
        }

        return new CertificateAuthRequest
        {
            AuthRequestPackage = authPackage,
            SignaturePackage = signaturePackage
        };
    }

    public byte[] RetrieveCertificatePackage(EncryptedBundleData encryptedBundleData)
    {
        _logger.Information("Validating EncryptedBundleData received from server to return the certificate package");

        _logger.Verbose("Calling ActivateIdentity to decrypt secret");
        try
        {
            var decryptedAesKey = _tpmMethod.ActivateIdentity(
                _iakKey.PrivateKey,
                _ekKey.PrivateKey,
                _ekKey.PublicKey,
                encryptedBundleData.CredentialBlob,
                encryptedBundleData.EncryptedSecret);

            // An empty key throws a DecryptionException directly, before any GCM setup.
            if (decryptedAesKey.Length == 0)
            {
                throw DecryptionException.BundleDecryptionFailed(
                    "ActivateIdentity failed to return a valid AES key",
                    InternalErrorOpCodes.RetrieveCertificatePackage);
            }

            var bundlePackage = encryptedBundleData.BundlePackage;
            // The bundle is ciphertext followed by a 16-byte GCM tag: a 1040-byte bundle gives
            // 1024 ciphertext bytes and bytes 1024 to 1039 as the tag. A bundle under 16 bytes
            // makes the length negative, the array allocation throws, and the catch below wraps
            // it.
            var ciphertextLength = bundlePackage.Length - 16;
            var ciphertext = new byte[ciphertextLength];
            var authTag = new byte[16];
            Buffer.BlockCopy(bundlePackage, 0, ciphertext, 0, ciphertextLength);
            Buffer.BlockCopy(bundlePackage, ciphertextLength, authTag, 0, 16);
            
            var certificatePackage = new byte[ciphertextLength];

            var gcm = new GcmBlockCipher(new AesEngine());
            var parameters = new AeadParameters(
                new KeyParameter(decryptedAesKey), 
                128,
                encryptedBundleData.EncryptedNonce);
            gcm.Init(false, parameters);

            // BouncyCastle's GCM decryptor holds back the last 16 input bytes as the tag, so the
            // tag must be fed after the ciphertext; DoFinal writes the remaining plaintext and
            // throws if the tag doesn't match, and certificatePackage ends up exactly
            // ciphertextLength bytes.
            var offset = gcm.ProcessBytes(ciphertext, 0, ciphertext.Length, certificatePackage, 0);
            offset += gcm.ProcessBytes(authTag, 0, authTag.Length, certificatePackage, offset);
            gcm.DoFinal(certificatePackage, offset);
            
            return certificatePackage;
        }
        catch (Exception ex) when (ex is not PlatCertException)
        {
            // PlatCertException instances pass through unchanged; any other failure, including a
            // tag mismatch, is rewrapped with the RetrieveCertificatePackage op code.
            throw DecryptionException.BundleDecryptionFailed(ex, InternalErrorOpCodes.RetrieveCertificatePackage);
        }
    }

    private TpmKey CreateIDevIdKey()
    {
        _logger.Verbose("Creating IDevID key");
        var nameBytes = Encoding.UTF8.GetBytes("IDevID");
        // The UTF-8 bytes of "IDevID" are passed as the unique value, and CreateIakKey passes
        // "IAK", so the two primary keys are requested with different unique inputs.
        var key = _tpmMethod.CreateTpmPrimaryKeyWithUnique(nameBytes, KeyType.IDevID);
        _logger.Verbose("IDevID key successfully created");
        return key;
    }

    private TpmKey CreateIakKey()
    {
        _logger.Verbose("Creating IAK key");
        var nameBytes = Encoding.UTF8.GetBytes("IAK");
        var key = _tpmMethod.CreateTpmPrimaryKeyWithUnique(nameBytes, KeyType.IAK);
        _logger.Verbose("IAK key successfully created");
        return key;
    }

    private TpmKey CreateEkKey(uint ekIndex)
    {
        _logger.Verbose("Getting EK key and certificate from TPM");
        var ek = _tpmMethod.GetEndorsementKey(ekIndex);
        _logger.Verbose("Endorsement Key (EK) successfully created");
        return ek;
    }

    private byte[] CreateEkCertificate(uint ekIndex)
    {
        var ekCert = _tpmMethod.GetEndorsementCertificateFromEkIndex(ekIndex);

        if (ekCert.Length == 0)
        {
            throw TpmException.EkCertificateRetrievalFailed(InternalErrorOpCodes.GetEkCertificate);
        }

        _logger.Verbose("EK certificate successfully retrieved");
        return ekCert;
    }

    private SignaturePackage Sign(TpmKey signKey, byte[] dataToBeSigned)
    {
        _logger.Verbose("Certifying signature");
        var signaturePackage = _tpmMethod.Sign(signKey.PrivateKey, dataToBeSigned);
        _logger.Verbose("Signature successfully created");
        return signaturePackage;
    }
}
