/*
 * Wraps a Tpm2Lib connection for endorsement-key work: reading EK certificates from NV indexes,
 * finding or creating the endorsement primary key, creating signing primary keys, ECDSA signing
 * and credential activation. CreateTpm must run first. It connects through TBS, takes the hash
 * algorithm from the algorithms the TPM reports, picks the matching ECC curve, and opens an HMAC
 * session and a policy session that later calls share. GetEndorsementKey reads the key from the EK
 * certificate to find a matching persistent handle before it falls back to CreatePrimary. Most
 * public methods rethrow TpmException unchanged and wrap other failures in a TpmException with an
 * operation code; FlushSessions and Dispose act only after CreateTpm has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Logging.Adapters;
using IXVEVO.PlatformCertificate.Registry.Constants;
using IXVEVO.PlatformCertificate.Util;
using IXVEVO.PlatformCertificate.Util.Exceptions;
using IXVEVO.PlatformCertificate.Util.Extensions;
using Tpm2Lib;
using TpmException = IXVEVO.PlatformCertificate.Util.Exceptions.TpmException;

namespace IXVEVO.PlatformCertificate.Tpm
{
    /// <summary>
    /// TPM operations.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public sealed class TpmMethods : ITpmMethods, IDisposable
    {
        /// <summary>
        /// Bounds of the persistent-handle range that GetListOfHandles scans: the scan starts at
        /// the first value and stops at the first handle at or above the last value.
        /// </summary>
        private const uint TPM_PERSISTENT_FIRST = 0x81000000;
        private const uint TPM_PERSISTENT_LAST = 0x81FFFFFF;
        private const TpmRh Hierarchy = TpmRh.Endorsement;
        /// <summary>
        /// Largest chunk, in bytes, that NvBufferedRead asks for in one NvRead call, so larger NV
        /// contents take several calls.
        /// </summary>
        private const ushort MAX_READ_SIZE = 256;
        /// <summary>
        /// Number of algorithm entries requested in the single GetCapability call used to choose
        /// the hash algorithm.
        /// </summary>
        private const uint ALG_COUNT = 1000;

        // Endorsement Key certificate NV indexes
        private const uint EK_INDEX_RSA_2048 = 0x1C00002;
        private const uint EK_INDEX_RSA_3072 = 0x1C00012;
        private const uint EK_INDEX_RSA_4096_1 = 0x1C0001C;
        private const uint EK_INDEX_RSA_4096_2 = 0x1C0001E;

        /// <summary>
        /// CreateTpm opens both sessions with TpmAlgId. The HMAC session authorizes CreatePrimary,
        /// and ActivateIdentity builds the policy session for each activation; FlushSessions
        /// releases both.
        /// </summary>
        private AuthSession _hmacSession;
        private AuthSession _policySession;

        private Tpm2 _tpm;

        /// <summary>
        /// Index into _eccCurves that UpdateAlgorithmAndKeySize sets: 0 (NistP256) for Sha256 and 1
        /// (NistP384) otherwise.
        /// </summary>
        private int _currentKeyIndex;
        private readonly EccCurve[] _eccCurves;

        /// <summary>
        /// Set only at the end of a successful CreateTpm; ActivateIdentity, FlushSessions and
        /// Dispose check it.
        /// </summary>
        private bool _isInitialized;

        private readonly ILoggerAdapter _logger;

        /// <summary>
        /// Creates the TPM methods; <see cref="CreateTpm"/> connects to the TPM.
        /// </summary>
        /// <param name="logger">Logger; none when null.</param>
        public TpmMethods(ILoggerAdapter? logger = null)
        {
            _logger = logger ?? NullLoggerAdapter.Instance;
            // The order matters, because _currentKeyIndex indexes this array.
            _eccCurves = new[] { EccCurve.NistP256, EccCurve.NistP384 };
        }

        /// <inheritdoc />
        public TpmAlgId TpmAlgId { get; set; }

        /// <inheritdoc />
        public void CreateTpm()
        {
            try
            {
                TbsDevice device = new TbsDevice();
                device.Connect();
                _tpm = new Tpm2(device, Behavior.Default);
                // Must run before the sessions start, because both sessions take their hash
                // algorithm from TpmAlgId, and this call sets it from the TPM's capabilities.
                UpdateAlgorithmAndKeySize();

                _hmacSession = _tpm.StartAuthSessionEx(TpmSe.Hmac, TpmAlgId);
                _policySession = _tpm.StartAuthSessionEx(TpmSe.Policy, TpmAlgId);
                _isInitialized = true;
            }
            catch (Exception ex)
            {
                // Dispose skips a TPM that never finished initializing, so the connection and the
                // sessions it holds are released here.
                _tpm?.Dispose();
                // Clearing the field makes later _tpm?. calls skip the TPM instead of using a
                // disposed object.
                _tpm = null;
                _logger.Error("Failed to connect to TPM: {Message}", ex.GetInnermostMessage());
                // Every failure, TPM errors included, is rethrown as a connection failure that
                // carries the original exception.
                throw TpmException.ConnectionFailed(
                    ex,
                    InternalErrorOpCodes.HPPC_INTERNAL_STATUS_TPM_CONNECTION_FAILED);
            }
        }

        /// <inheritdoc />
        public byte[] GetEndorsementCertificateFromEkIndex(uint ekIndex)
        {
            try
            {
                var tpmHandle = new TpmHandle(ekIndex);
                // NvReadPublic supplies the data size of the index, which sets the length of the
                // read that follows. Without a TPM connection nvPublic is null and an empty array
                // is returned.
                var nvPublic = _tpm?.NvReadPublic(tpmHandle, out _);
                byte[] cert = Array.Empty<byte>();
                if (nvPublic != null)
                {
                    // The whole NV content is read in chunks and passed to ExtractEkCertificate;
                    // an empty result is logged as no certificate found.
                    cert = TpmUtil.ExtractEkCertificate(NvBufferedRead(TpmHandle.RhOwner, tpmHandle,
                        nvPublic.dataSize), ekIndex);
                    if (cert.Length > 0)
                    {
                        _logger.Verbose("Certificate data from TPM non-volatile index {EkIndex}: {Certificate}",
                            ekIndex, BitConverter.ToString(cert));
                    }
                    else
                    {
                        _logger.Verbose("No certificate found within data at TPM non-volatile index {EkIndex}",
                            ekIndex);
                    }
                }
                else
                {
                    _logger.Verbose("Nothing found at TPM non-volatile index {EkIndex}", ekIndex);
                }
                return cert;
            }
            catch (TpmException)
            {
                // A TpmException already carries its code, so it passes through as is; any other
                // failure becomes EkCertificateRetrievalFailed.
                throw;
            }
            catch (Exception ex)
            {
                throw TpmException.EkCertificateRetrievalFailed(
                    ex,
                    InternalErrorOpCodes.HPPC_INTERNAL_STATUS_TPM_EK_CERTIFICATE_RETRIEVAL_FAILED);
            }
        }

        /// <inheritdoc />
        public Models.TpmKey GetEndorsementKey(uint ekIndex)
        {
            var ekHandle = new TpmHandle(ekIndex);
            // There is no catch block here, so failures from NvReadPublic, certificate parsing,
            // the handle scan or CreatePrimary reach the caller unwrapped.
            var nvPublic = _tpm?.NvReadPublic(ekHandle, out _);
            // The EK template for this index is both the match criterion for existing persistent
            // keys and the template for a new primary key.
            TpmPublic ekTemplate = TpmUtil.FillEKTemplate(ekIndex);

            if (nvPublic != null)
            {
                // Existing keys are searched only when the NV index is present, because matching
                // needs the unique value from the stored certificate.
                var key = TryFindExistingEkHandle(ekIndex, ekHandle, nvPublic, ekTemplate);
                if (key != null)
                {
                    return key;
                }
            }

            // Didn't find existing key, so create a primary key based on hierarchy
            var pub = new TpmPublic();
            var sensitiveCreate = new SensitiveCreate(Array.Empty<byte>(), Array.Empty<byte>());
            // Creates the key in the endorsement hierarchy under the HMAC session, with empty auth
            // and data. Without a TPM connection an empty handle and a blank public area are
            // returned.
            var handle = _tpm?[_hmacSession].CreatePrimary(Hierarchy, sensitiveCreate, ekTemplate, null, null, out pub,
                out _, out _, out _) ?? new TpmHandle();
            return new Models.TpmKey
            {
                PublicKey = pub,
                PrivateKey = handle
            };
        }

        /// <inheritdoc />
        public Models.TpmKey CreateTpmPrimaryKeyWithUnique(byte[] unique, KeyType keyType)
        {
            // The curve follows the hash chosen in CreateTpm; for example, Sha384 gives index 1
            // and so NistP384.
            var ecc = (ushort)_eccCurves[_currentKeyIndex];
            TpmPublic tpmPublicTemplate = TpmUtil.CreateTpmKeyTemplate(keyType, unique, TpmAlgId, Hierarchy, ecc);
            // Empty user auth and no sensitive data; the caller's unique bytes go into the public
            // template.
            var sensitive = new SensitiveCreate(Array.Empty<byte>(), null);
            try
            {
                var pub = new TpmPublic();
                var handle = _tpm?[_hmacSession].CreatePrimary(Hierarchy, sensitive, tpmPublicTemplate, null, null,
                    out pub,
                    out _, out _, out _) ?? new TpmHandle();

                return new Models.TpmKey {PublicKey = pub, PrivateKey = handle};
            }
            catch (TpmException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw TpmException.CreateKeyFailed(
                    ex,
                    InternalErrorOpCodes.HPPC_INTERNAL_STATUS_TPM_CREATE_KEY_FAILED);
            }
        }

        /// <inheritdoc />
        public Models.SignaturePackage Sign(TpmHandle handle, byte[] dataToSign)
        {
            // A null handle gives an empty package rather than an error.
            if (handle == null)
            {
                return new Models.SignaturePackage();
            }

            // The data is hashed on the host with TpmAlgId, and only the digest goes to the TPM.
            var hash = TpmHash.FromData(TpmAlgId, dataToSign);

            try
            {
                ISigSchemeUnion scheme = new SchemeEcdsa(TpmAlgId);
                // Uses the ECDSA scheme with the same hash algorithm, and passes no validation
                // ticket.
                var signature = _tpm?.Sign(handle, hash.HashData, scheme, TpmHashCheck.Null());
                // A null result, which also occurs without a TPM connection, is reported as a sign
                // failure.
                if (signature == null)
                {
                    throw TpmException.SignFailed(
                        new InvalidOperationException("Signature is null for Sign command"),
                        InternalErrorOpCodes.HPPC_INTERNAL_STATUS_TPM_SIGN_FAILED);
                }
                // A signature that is not ECDSA makes this cast throw, and the general catch turns
                // that into SignFailed.
                var ecdsaSignature = (SignatureEcdsa)signature;

                // FirstSignaturePart receives the S value and SecondSignaturePart the R value.
                return new Models.SignaturePackage
                {
                    FirstSignaturePart = ecdsaSignature.signatureS,
                    SecondSignaturePart = ecdsaSignature.signatureR
                };

            }
            catch (TpmException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw TpmException.SignFailed(
                    ex,
                    InternalErrorOpCodes.HPPC_INTERNAL_STATUS_TPM_SIGN_FAILED);
            }
        }

        /// <inheritdoc />
        public byte[] ActivateIdentity(TpmHandle aesHandle, TpmHandle ekHandle, TpmPublic ekPub, 
            byte[] credentialBlobBytes, byte[] encSecret)
        {
            // This operation requires a completed CreateTpm, because it uses the shared policy
            // session and opens another session on _tpm.
            if (!_isInitialized || _tpm == null)
            {
                throw TpmException.NotInitialized(
                    InternalErrorOpCodes.HPPC_INTERNAL_STATUS_TPM_CONNECTION_FAILED);
            }

            // Null key handles give an empty result instead of an error.
            if (aesHandle == null || ekHandle == null)
            {
                return Array.Empty<byte>();
            }

            try
            {
                // The blob holds two byte arrays, each preceded by a 4-byte int length read in TPM
                // representation: first the integrity HMAC, then the encrypted identity. For
                // example, a first prefix of 32 makes the next 32 bytes the HMAC.
                var marshaller = new Marshaller(credentialBlobBytes, DataRepresentation.Tpm);
                var credentialBlob = new IdObject();

                // The blob consists of: Hmac, EncryptedIdObject
                var len = marshaller.Get<int>();
                credentialBlob.integrityHMAC = marshaller.GetArray<byte>(len);
                len = marshaller.Get<int>();
                credentialBlob.encIdentity = marshaller.GetArray<byte>(len);

                // Binds the shared policy session to ActivateCredential before use. The order
                // PolicySecret, PolicyCommandCode, PolicyOR determines the resulting policy
                // digest.
                UpdatePolicySession(TpmCc.ActivateCredential, _policySession, TpmAlgId);

                // A second policy session, built with the EK's name algorithm, satisfies the EK's
                // own authorization. It is flushed whether or not the activation succeeds.
                var tree = new PolicyTree(ekPub.nameAlg);
                // The policy is a PolicySecret on the endorsement hierarchy with empty nonce,
                // cpHash and policy reference, and no expiration.
                tree.SetPolicyRoot(
                    new TpmPolicySecret(
                        Hierarchy,
                        false,
                        0,
                        Array.Empty<byte>(),
                        Array.Empty<byte>(),
                        "",
                        null)
                );

                var sessEk = _tpm.StartAuthSessionEx(TpmSe.Policy, ekPub.nameAlg);
                try
                {
                    sessEk.RunPolicy(_tpm, tree, null);

                    // The two sessions are applied in order. _policySession authorizes aesHandle and sessEk
                    // authorizes ekHandle.
                    var tpmCred = _tpm[_policySession, sessEk]
                        .ActivateCredential(aesHandle, ekHandle, credentialBlob, encSecret);
                    return tpmCred ?? Array.Empty<byte>();
                }
                finally
                {
                    // The EK session is flushed on success and on failure alike, so this per-call
                    // session never stays loaded.
                    _tpm.FlushContext(sessEk);
                }
            }
            catch (TpmException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw TpmException.ActivateIdentityFailed(
                    ex,
                    InternalErrorOpCodes.HPPC_INTERNAL_STATUS_TPM_ACTIVATE_IDENTITY_FAILED);
            }
        }

        /// <inheritdoc />
        public void FlushSessions()
        {
            // Before a successful CreateTpm the session fields are unset, so nothing is flushed.
            if (!_isInitialized)
            {
                return;
            }
            _tpm?.FlushContext(_policySession);
            _tpm?.FlushContext(_hmacSession);
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Sessions are not flushed here; FlushSessions releases them and needs the open
            // connection.
            if (_isInitialized)
            {
                _tpm?.Dispose();
                _tpm = null;
            }
        }

        /// <summary>
        /// Drives a policy session through three TPM commands: PolicySecret on the endorsement
        /// hierarchy with empty arguments, PolicyCommandCode for the given command, then PolicyOR
        /// over four fixed digests chosen by hash algorithm. For any algorithm other than Sha256
        /// and Sha384 no PolicyOR is sent.
        /// </summary>
        private void UpdatePolicySession(TpmCc command, AuthSession session, TpmAlgId policyAlgId)
        {
            _tpm?.PolicySecret(TpmRh.Endorsement, session, Array.Empty<byte>(), Array.Empty<byte>(), Array.Empty<byte>(), 0,
                out _);
            _tpm?.PolicyCommandCode(session, command);
            // Populate the correct policy digests for our hash algorithm
            switch (policyAlgId)
            {
                case TpmAlgId.Sha256:
                    _tpm?.PolicyOR(
                        session,
                        new Tpm2bDigest(
                            Utilities.HexStringToByteArray(
                                "837197674484b3f81a90cc8d46a5d724fd52d76e06520b64f2a1da1b331469aa")),
                        new Tpm2bDigest(
                            Utilities.HexStringToByteArray(
                                "b2a69e6391e2684a0fe752d39e14acd2e5cb922e4bd035830eea31f2aabe9870")),
                        new Tpm2bDigest(
                            Utilities.HexStringToByteArray(
                                "cd9917cf18c3848c3a2e606986a066c68142f9bc2710a278287a650ca3bbf245")),
                        new Tpm2bDigest(
                            Utilities.HexStringToByteArray(
                                "101e689dadf145222412c05b76e14532af1e5c74208e0ae7cdb0cff1906c8a09"))
                    );
                    break;

                case TpmAlgId.Sha384:
                    _tpm?.PolicyOR(
                        session,
                        new Tpm2bDigest(
                            Utilities.HexStringToByteArray(
                                "8bbf2266537c171cb56e403c4dc1d4b64f432611dc386e6f532050c3278c930e143e8bb1133824ccb431053871c6db53")),
                        new Tpm2bDigest(
                            Utilities.HexStringToByteArray(
                                "ad6007596907528f059a6121a5293c8ea3539f025640bc0920e1c9f779085934ef907a94469e25df22dbec6663b4f128")),
                        new Tpm2bDigest(
                            Utilities.HexStringToByteArray(
                                "0a55d64c633cff7b4c782ee5464d0868a8c4d18d636f2d91f0cfc7b1beaadc1edeb6b4f545aace6d5c5cfc80c0a82492")),
                        new Tpm2bDigest(
                            Utilities.HexStringToByteArray(
                                "471a7ab7d988de1e558e4db956a27f57a7e569038376984363a347001e615381d25f3c9cda70971de027571f3ddb09ca"))
                    );
                    break;
            }
        }

        private void UpdateAlgorithmAndKeySize()
        {
            ICapabilitiesUnion caps = null;
            // Requests up to ALG_COUNT algorithm entries starting at algorithm 0. Without a TPM
            // connection caps stays null and TpmAlgId keeps its value.
            _tpm?.GetCapability(Cap.Algs, 0, ALG_COUNT, out caps);
            TryUpdateAlgorithmFromCaps(caps);
            _logger.Verbose("TPM hash algorithm set to {TpmAlgId}", TpmAlgId);

            // Any value other than Sha256 selects NistP384.
            _currentKeyIndex = TpmAlgId == TpmAlgId.Sha256
                ? Array.IndexOf(_eccCurves, EccCurve.NistP256)
                : Array.IndexOf(_eccCurves, EccCurve.NistP384);
            _logger.Verbose("ECC key curve set to {EccCurve}", _eccCurves[_currentKeyIndex]);
        }

        private void TryUpdateAlgorithmFromCaps(ICapabilitiesUnion caps)
        {
            if (caps == null)
            {
                return;
            }

            // Keeps the entries whose string form contains "Sha", in the order the TPM reports
            // them.
            var algs = Array.FindAll(((AlgPropertyArray)caps).algProperties,
                alg => alg.ToString().Contains("Sha"));

            if (algs.Length != 0)
            {
                // The last match wins. If the matches were Sha1, Sha256 and Sha384 in that order,
                // TpmAlgId becomes Sha384; with no match the previous value stays.
                TpmAlgId = algs[algs.Length - 1].alg;
            }
        }

        private byte[] NvBufferedRead(in TpmHandle authHandle, in TpmHandle nvIndex, in ushort size)
        {
            // A size of zero returns an empty array without any TPM call.
            var data = new byte[size];
            ushort bytesRead = 0;

            while (bytesRead < size)
            {
                var toRead = size - bytesRead;
                // Full MAX_READ_SIZE chunks are read until fewer bytes remain. For example, size
                // 600 reads 256 bytes at offset 0, 256 at offset 256, then 88 at offset 512.
                var readSize = Math.DivRem(toRead, MAX_READ_SIZE, out var remainder) > 0
                    ? MAX_READ_SIZE
                    : (ushort)remainder;

                // The copy takes readSize bytes, so a shorter returned chunk makes Array.Copy
                // throw.
                Array.Copy(_tpm?.NvRead(authHandle, nvIndex, readSize, bytesRead) ?? Array.Empty<byte>(), 
                    0, data, bytesRead, readSize);
                bytesRead += readSize;
            }

            return data;
        }
        
        private byte[] GetUniqueValueFromCertificate(uint ekIndex, TpmHandle nvHandle, NvPublic nvPublic)
        {
            // The raw NV bytes are parsed directly as a certificate, without the
            // ExtractEkCertificate step used by GetEndorsementCertificateFromEkIndex.
            using var cert = new X509Certificate2(
                NvBufferedRead(TpmHandle.RhOwner, nvHandle, nvPublic.dataSize)
            );

            // The four RSA EK indexes give the RSA modulus as the unique value; every other index
            // is treated as holding an ECC certificate.
            switch (ekIndex)
            {
                case EK_INDEX_RSA_2048:
                case EK_INDEX_RSA_3072:
                case EK_INDEX_RSA_4096_1:
                case EK_INDEX_RSA_4096_2:
                {
                    using var rsa = cert.GetRSAPublicKey();
                    if (rsa != null)
                    {
                        var rsaParams = rsa.ExportParameters(false);
                        return rsaParams.Modulus ?? Array.Empty<byte>();
                    }

                    // A certificate at an RSA index that has no RSA key ends in an empty result.
                    break;
                }
                default:
                    return TpmUtil.GetUniqueValueFromEccCertificate(cert) ?? Array.Empty<byte>();
            }

            return Array.Empty<byte>();
        }

        private List<TpmHandle> GetListOfHandles()
        {
            // Scanning starts at the first persistent handle, and TryGetNextHandlePage moves idx
            // forward after each page.
            var idx = TPM_PERSISTENT_FIRST;
            var handleList = new List<TpmHandle>();
            // All work happens in the loop condition: each call fetches one page and appends its
            // handles.
            do
            {
            } while (TryGetNextHandlePage(ref idx, handleList));

            return handleList;
        }

        private bool TryGetNextHandlePage(ref uint idx, List<TpmHandle> handleList)
        {
            ICapabilitiesUnion allHandlesUnion = null;
            // Asks for up to 64 handles at or above idx.
            _tpm?.GetCapability(Cap.Handles, idx, 64, out allHandlesUnion);

            if (allHandlesUnion == null)
            {
                return false; // TPM can return null when trying to get capabilities
            }

            var handles = (HandleArray)allHandlesUnion;
            if (handles.handle.Length == 0)
            {
                return false;
            }

            foreach (var tpmHandle in handles.handle)
            {
                // Moves the start past the highest handle seen. For example, a last handle of
                // 0x81000005 makes the next request start at 0x81000006.
                if (tpmHandle.handle >= idx)
                {
                    idx = tpmHandle.handle + 1;
                }

                // A handle at or above the end of the persistent range ends the scan and is not
                // added; the handles before it in the page are kept.
                if (tpmHandle.handle >= TPM_PERSISTENT_LAST)
                {
                    return false;
                }

                handleList.Add(tpmHandle);
            }

            // A page handled fully returns true, so another request follows. The scan ends only on
            // a null result, an empty page or a handle past the range.
            return true;
        }

        private Models.TpmKey TryFindExistingEkHandle(
            uint ekIndex,
            TpmHandle nvHandle,
            NvPublic nvPublic,
            TpmPublic ekTemplate)
        {
            // All persistent handles are listed first, and the certificate is read once for every
            // comparison.
            var handles = GetListOfHandles();
            var uniqueValueFromCertificate = GetUniqueValueFromCertificate(ekIndex, nvHandle, nvPublic);

            foreach (var handle in handles)
            {
                // The public area of each persistent key is compared with the EK template and the
                // unique value from the certificate. The first match in handle order is returned;
                // null tells the caller to create a new primary key.
                var pub = _tpm?.ReadPublic(handle, out _, out _) ?? new TpmPublic();
                if (TpmUtil.CompareTpmPublic(pub, ekTemplate, uniqueValueFromCertificate))
                {
                    return new Models.TpmKey { PublicKey = pub, PrivateKey = new TpmHandle(handle) };
                }
            }

            return null;
        }
    }
}
