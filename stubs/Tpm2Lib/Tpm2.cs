// Stand-in for Microsoft's TSS library (Tpm2Lib): Tpm2 runs the commands the project sends against the
// software TPM of TbsDevice, with only the members the project calls. Primary keys are deterministic for
// the same template and hierarchy: an ECC private key is derived from the endorsement seed and a hash of
// the template's TPM representation, and the TCG EK template gives the certified endorsement key. Handles
// map to the keys and sessions loaded in this Tpm2 instance. Sign is ECDSA over the given digest, and
// ActivateCredential follows TPM 2.0 Part 1 §24 with an empty object name. Policy commands are accepted.
// A command with wrong input throws, as the TPM fails it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;

namespace Tpm2Lib
{
    /// <summary>A session, usable where a handle is expected.</summary>
    public abstract class SessionBase
    {
        internal SessionBase(TpmHandle handle)
        {
            Handle = handle;
        }

        internal TpmHandle Handle { get; }

        /// <summary>The session's handle.</summary>
        public static implicit operator TpmHandle(SessionBase session) => session.Handle;
    }

    /// <summary>An HMAC or policy session.</summary>
    public class AuthSession : SessionBase
    {
        internal AuthSession(TpmHandle handle) : base(handle)
        {
        }

        /// <summary>Runs the policy tree's commands in this session.</summary>
        public TpmRc RunPolicy(Tpm2 tpm, PolicyTree policyTree, string? branchToEvaluate = null, bool allowErrors = false)
        {
            policyTree.Root?.Execute(tpm, this);
            return TpmRc.Success;
        }
    }

    /// <summary>A policy assertion.</summary>
    public abstract class PolicyAce
    {
        internal abstract void Execute(Tpm2 tpm, AuthSession session);
    }

    /// <summary>TPM2_PolicySecret as a policy assertion.</summary>
    public class TpmPolicySecret : PolicyAce
    {
        private readonly TpmHandle _authHandle;
        private readonly int _expiration;
        private readonly byte[] _cpHash;
        private readonly byte[] _policyRef;

        /// <summary>Creates the assertion.</summary>
        public TpmPolicySecret(TpmHandle authHandle, bool useNonceTpm, int expirationTime, byte[] cpHash, byte[] policyRef,
            string nodeId, string? branchId)
        {
            _authHandle = authHandle;
            _expiration = expirationTime;
            _cpHash = cpHash;
            _policyRef = policyRef;
        }

        internal override void Execute(Tpm2 tpm, AuthSession session) =>
            tpm.PolicySecret(_authHandle, session, Array.Empty<byte>(), _cpHash, _policyRef, _expiration, out _);
    }

    /// <summary>A policy made of assertions (here one root assertion).</summary>
    public class PolicyTree
    {
        /// <summary>A policy for the hash algorithm.</summary>
        public PolicyTree(TpmAlgId hashAlg)
        {
        }

        internal PolicyAce? Root { get; private set; }

        /// <summary>Sets the assertion the policy consists of.</summary>
        public void SetPolicyRoot(PolicyAce root)
        {
            Root = root;
        }
    }

    /// <summary>
    /// The TPM commands, run on the software TPM of a <see cref="TbsDevice"/>.
    /// </summary>
    public class Tpm2 : IDisposable
    {
        private const uint TransientFirst = 0x80000000;
        private const uint HmacSessionFirst = 0x02000000;
        private const uint PolicySessionFirst = 0x03000000;
        private const int MaxNvBuffer = 1024;

        private static readonly TpmAlgId[] Algorithms =
        {
            TpmAlgId.Rsa, TpmAlgId.Sha1, TpmAlgId.Aes, TpmAlgId.Sha256, TpmAlgId.Null, TpmAlgId.Ecdsa, TpmAlgId.Ecc,
            TpmAlgId.Cfb
        };

        // The TCG EK Credential Profile template L-1 (RSA 2048), the key certified at NV index 0x01C00002.
        private static readonly byte[] EkTemplate = new TpmPublic(TpmAlgId.Sha256,
            ObjectAttr.FixedTPM | ObjectAttr.FixedParent | ObjectAttr.SensitiveDataOrigin | ObjectAttr.AdminWithPolicy |
            ObjectAttr.Restricted | ObjectAttr.Decrypt,
            Hex.Decode("837197674484b3f81a90cc8d46a5d724fd52d76e06520b64f2a1da1b331469aa"),
            new RsaParms(new SymDefObject(TpmAlgId.Aes, 128, TpmAlgId.Cfb), new NullAsymScheme(), 2048, 0),
            new Tpm2bPublicKeyRsa(new byte[256])).GetTpmRepresentation();

        private readonly TbsDevice _device;
        private readonly Dictionary<uint, LoadedKey> _objects = new Dictionary<uint, LoadedKey>();
        private readonly HashSet<uint> _sessions = new HashSet<uint>();
        private uint _next;

        /// <summary>Runs commands on the device, which must be connected.</summary>
        public Tpm2(TbsDevice device, Behavior behavior = Behavior.Default)
        {
            _device = device;
        }

        /// <summary>This TPM, with the sessions for the next command (authorization is not checked).</summary>
        public Tpm2 this[params SessionBase[] sessions] => this;

        /// <summary>TPM2_StartAuthSession: starts an HMAC or policy session.</summary>
        public AuthSession StartAuthSessionEx(TpmSe sessionType, TpmAlgId authHash, int nonceCallerSize = 0)
        {
            var handle = (sessionType == TpmSe.Hmac ? HmacSessionFirst : PolicySessionFirst) + ++_next;
            _sessions.Add(handle);
            return new AuthSession(new TpmHandle(handle));
        }

        /// <summary>TPM2_FlushContext: unloads a key or ends a session.</summary>
        public void FlushContext(TpmHandle flushHandle)
        {
            if (!_objects.Remove(flushHandle.handle) && !_sessions.Remove(flushHandle.handle))
            {
                throw HandleError(flushHandle);
            }
        }

        /// <summary>TPM2_PolicySecret (accepted).</summary>
        public byte[] PolicySecret(TpmHandle authHandle, TpmHandle policySession, byte[] nonceTPM, byte[] cpHashA,
            byte[] policyRef, int expiration, out TkAuth policyTicket)
        {
            RequireSession(policySession);
            policyTicket = new TkAuth();
            return Array.Empty<byte>();
        }

        /// <summary>TPM2_PolicyCommandCode (accepted).</summary>
        public void PolicyCommandCode(TpmHandle policySession, TpmCc code)
        {
            RequireSession(policySession);
        }

        /// <summary>TPM2_PolicyOR (accepted).</summary>
        public void PolicyOR(TpmHandle policySession, params Tpm2bDigest[] hashList)
        {
            RequireSession(policySession);
        }

        /// <summary>TPM2_GetCapability for the implemented algorithms and the handles in use.</summary>
        public byte GetCapability(Cap capability, uint property, uint propertyCount, out ICapabilitiesUnion capabilityData)
        {
            switch (capability)
            {
                case Cap.Algs:
                    var algs = Algorithms.Where(a => (uint)a >= property).ToList();
                    capabilityData = new AlgPropertyArray
                    {
                        algProperties = algs.Take((int)propertyCount).Select(a => new AlgProperty { alg = a }).ToArray()
                    };
                    return (byte)(algs.Count > propertyCount ? 1 : 0);
                case Cap.Handles:
                    // Handles of the type (top byte) of the property, from the property on.
                    var handles = _objects.Keys.Concat(_sessions).Where(h => h >> 24 == property >> 24 && h >= property)
                        .OrderBy(h => h).ToList();
                    capabilityData = new HandleArray
                    {
                        handle = handles.Take((int)propertyCount).Select(h => new TpmHandle(h)).ToArray()
                    };
                    return (byte)(handles.Count > propertyCount ? 1 : 0);
                default:
                    throw new InvalidOperationException("TPM_RC_VALUE: capability " + capability);
            }
        }

        /// <summary>TPM2_NV_ReadPublic; throws for an index that is not defined. The name is not computed.</summary>
        public NvPublic NvReadPublic(TpmHandle nvIndex, out byte[] nvName)
        {
            var data = _device.ReadNv(nvIndex.handle);
            nvName = Array.Empty<byte>();
            return new NvPublic((ushort)data.Length);
        }

        /// <summary>TPM2_NV_Read: size bytes (at most 1024) from offset.</summary>
        public byte[] NvRead(TpmHandle authHandle, TpmHandle nvIndex, ushort size, ushort offset)
        {
            var data = _device.ReadNv(nvIndex.handle);
            if (size > MaxNvBuffer || offset + size > data.Length)
            {
                throw new InvalidOperationException($"TPM_RC_NV_RANGE: {size} bytes at {offset} of {data.Length}");
            }
            return Arrays.CopyOfRange(data, offset, offset + size);
        }

        /// <summary>
        /// TPM2_CreatePrimary: the primary key of the template in the hierarchy, the same for the same
        /// template. ECC signing keys for any template; RSA only for the TCG EK template in the endorsement
        /// hierarchy (the certified endorsement key).
        /// </summary>
        public TpmHandle CreatePrimary(TpmHandle primaryHandle, SensitiveCreate inSensitive, TpmPublic inPublic,
            byte[]? outsideInfo, PcrSelection[]? creationPCR, out TpmPublic outPublic, out CreationData creationData,
            out byte[] creationHash, out TkCreation creationTicket)
        {
            var template = inPublic.GetTpmRepresentation();
            AsymmetricKeyParameter privateKey;
            switch (inPublic.parameters)
            {
                case RsaParms when primaryHandle.handle == (uint)TpmRh.Endorsement && template.SequenceEqual(EkTemplate):
                    var ek = (RsaKeyParameters)_device.Ek!.Public;
                    outPublic = WithUnique(inPublic, new Tpm2bPublicKeyRsa(BigIntegers.AsUnsignedByteArray(256, ek.Modulus)));
                    privateKey = _device.Ek.Private;
                    break;
                case EccParms ecc:
                    var domain = Domain(ecc.curveID);
                    var size = (domain.Curve.FieldSize + 7) / 8;
                    var context = TpmHash.FromData(TpmAlgId.Sha256, Arrays.Concatenate(U32(primaryHandle.handle), template));
                    var d = new BigInteger(1, KDFa(_device.Seed, "ECC", context.HashData, Array.Empty<byte>(), (size + 8) * 8))
                        .Mod(domain.N.Subtract(BigInteger.One)).Add(BigInteger.One);
                    var q = domain.G.Multiply(d).Normalize();
                    outPublic = WithUnique(inPublic, new EccPoint(
                        BigIntegers.AsUnsignedByteArray(size, q.AffineXCoord.ToBigInteger()),
                        BigIntegers.AsUnsignedByteArray(size, q.AffineYCoord.ToBigInteger())));
                    privateKey = new ECPrivateKeyParameters(d, domain);
                    break;
                default:
                    throw new InvalidOperationException(
                        "TPM_RC_KEY: the software TPM creates ECC primary keys and the RSA endorsement key only");
            }

            var handle = TransientFirst + ++_next;
            _objects[handle] = new LoadedKey(outPublic, privateKey, primaryHandle.handle);
            creationData = new CreationData();
            creationHash = Array.Empty<byte>();
            creationTicket = new TkCreation();
            return new TpmHandle(handle);
        }

        /// <summary>TPM2_ReadPublic: the public area of a loaded key, its name and qualified name.</summary>
        public TpmPublic ReadPublic(TpmHandle objectHandle, out byte[] name, out byte[] qualifiedName)
        {
            var key = Loaded(objectHandle);
            var alg = new TpmWriter().U16((ushort)key.Public.nameAlg).ToArray();
            name = Arrays.Concatenate(alg, TpmHash.FromData(key.Public.nameAlg, key.Public.GetTpmRepresentation()).HashData);
            qualifiedName = Arrays.Concatenate(alg, TpmHash.FromData(key.Public.nameAlg,
                Arrays.Concatenate(U32(key.Hierarchy), name)).HashData);
            return key.Public;
        }

        /// <summary>TPM2_Sign: ECDSA over the digest with a loaded signing key; R and S at the curve size.</summary>
        public ISignatureUnion Sign(TpmHandle keyHandle, byte[] digest, ISigSchemeUnion inScheme, TkHashcheck validation)
        {
            var key = Loaded(keyHandle);
            if (key.Private is not ECPrivateKeyParameters ec || (key.Public.objectAttributes & ObjectAttr.Sign) == 0)
            {
                throw new InvalidOperationException($"TPM_RC_KEY: handle 0x{keyHandle.handle:X8} is not an ECC signing key");
            }
            var signer = new ECDsaSigner();
            signer.Init(true, new ParametersWithRandom(ec, new SecureRandom()));
            var rs = signer.GenerateSignature(digest);
            var size = (ec.Parameters.Curve.FieldSize + 7) / 8;
            return new SignatureEcdsa((inScheme as SchemeEcdsa)?.hashAlg ?? TpmAlgId.Null,
                BigIntegers.AsUnsignedByteArray(size, rs[0]), BigIntegers.AsUnsignedByteArray(size, rs[1]));
        }

        /// <summary>
        /// TPM2_ActivateCredential: recovers the seed from the secret with the endorsement key (RSA-OAEP,
        /// SHA-256, label "IDENTITY"), checks the HMAC (KDFa "INTEGRITY") and decrypts the credential
        /// (KDFa "STORAGE", AES-128-CFB). The object name is empty.
        /// </summary>
        public byte[] ActivateCredential(TpmHandle activateHandle, TpmHandle keyHandle, IdObject credentialBlob, byte[] secret)
        {
            Loaded(activateHandle);
            if (Loaded(keyHandle).Private is not RsaKeyParameters ek)
            {
                throw new InvalidOperationException($"TPM_RC_KEY: handle 0x{keyHandle.handle:X8} is not an RSA decryption key");
            }
            var oaep = new OaepEncoding(new RsaEngine(), new Sha256Digest(), new Sha256Digest(),
                Encoding.ASCII.GetBytes("IDENTITY\0"));
            oaep.Init(false, ek);
            var seed = oaep.ProcessBlock(secret, 0, secret.Length);

            var hmacKey = KDFa(seed, "INTEGRITY", Array.Empty<byte>(), Array.Empty<byte>(), 256);
            var hmac = MacUtilities.CalculateMac("HMAC-SHA256", new KeyParameter(hmacKey), credentialBlob.encIdentity);
            if (!Arrays.FixedTimeEquals(hmac, credentialBlob.integrityHMAC))
            {
                throw new InvalidOperationException("TPM_RC_INTEGRITY: the credential blob's HMAC does not match");
            }

            var cfb = CipherUtilities.GetCipher("AES/CFB/NoPadding");
            cfb.Init(false, new ParametersWithIV(
                new KeyParameter(KDFa(seed, "STORAGE", Array.Empty<byte>(), Array.Empty<byte>(), 128)), new byte[16]));
            var digest = cfb.DoFinal(credentialBlob.encIdentity);
            var size = digest.Length < 2 ? -1 : (digest[0] << 8) | digest[1];
            if (size < 0 || size > digest.Length - 2)
            {
                throw new InvalidOperationException("TPM_RC_SIZE: the credential does not fit the blob");
            }
            return Arrays.CopyOfRange(digest, 2, 2 + size);
        }

        /// <summary>Unloads every key and session.</summary>
        public void Dispose()
        {
            _objects.Clear();
            _sessions.Clear();
        }

        /// <summary>KDFa (TPM 2.0 Part 1 §11.4.10.2) with HMAC-SHA256.</summary>
        private static byte[] KDFa(byte[] key, string label, byte[] contextU, byte[] contextV, int bits)
        {
            var output = new List<byte>();
            for (uint i = 1; output.Count < bits / 8; i++)
            {
                output.AddRange(MacUtilities.CalculateMac("HMAC-SHA256", new KeyParameter(key), Arrays.ConcatenateAll(
                    U32(i), Encoding.ASCII.GetBytes(label + "\0"), contextU, contextV, U32((uint)bits))));
            }
            return output.Take(bits / 8).ToArray();
        }

        private static byte[] U32(uint value) => new TpmWriter().U32(value).ToArray();

        private static ECDomainParameters Domain(EccCurve curve)
        {
            var name = curve switch
            {
                EccCurve.NistP256 => "P-256",
                EccCurve.NistP384 => "P-384",
                _ => throw new InvalidOperationException("TPM_RC_CURVE: curve " + curve)
            };
            return new ECDomainParameters(ECNamedCurveTable.GetByName(name));
        }

        private static TpmPublic WithUnique(TpmPublic template, IPublicIdUnion unique) =>
            new TpmPublic(template.nameAlg, template.objectAttributes, template.authPolicy, template.parameters!, unique);

        private LoadedKey Loaded(TpmHandle handle) =>
            _objects.TryGetValue(handle.handle, out var key) ? key : throw HandleError(handle);

        private void RequireSession(TpmHandle handle)
        {
            if (!_sessions.Contains(handle.handle))
            {
                throw HandleError(handle);
            }
        }

        private static InvalidOperationException HandleError(TpmHandle handle) =>
            new InvalidOperationException($"TPM_RC_HANDLE: handle 0x{handle.handle:X8} is not loaded");

        private sealed class LoadedKey
        {
            public LoadedKey(TpmPublic publicArea, AsymmetricKeyParameter privateKey, uint hierarchy)
            {
                Public = publicArea;
                Private = privateKey;
                Hierarchy = hierarchy;
            }

            public TpmPublic Public { get; }

            public AsymmetricKeyParameter Private { get; }

            public uint Hierarchy { get; }
        }
    }
}
