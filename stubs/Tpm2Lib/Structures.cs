// Stand-in for Microsoft's TSS library (Tpm2Lib): the TPM 2.0 constants, structures and unions the
// project uses, with only the members it calls. TpmPublic writes the TPM 2.0 wire format (TPMT_PUBLIC,
// TPM 2.0 Part 2) and Marshaller reads big-endian TPM data.
using System;
using System.IO;
using Org.BouncyCastle.Security;

namespace Tpm2Lib
{
    /// <summary>TPM_ALG_ID values.</summary>
    public enum TpmAlgId : ushort
    {
        /// <summary>RSA.</summary>
        Rsa = 0x0001,
        /// <summary>SHA-1.</summary>
        Sha1 = 0x0004,
        /// <summary>AES.</summary>
        Aes = 0x0006,
        /// <summary>SHA-256.</summary>
        Sha256 = 0x000B,
        /// <summary>SHA-384.</summary>
        Sha384 = 0x000C,
        /// <summary>No algorithm.</summary>
        Null = 0x0010,
        /// <summary>ECDSA.</summary>
        Ecdsa = 0x0018,
        /// <summary>Elliptic curve keys.</summary>
        Ecc = 0x0023,
        /// <summary>Cipher feedback mode.</summary>
        Cfb = 0x0043
    }

    /// <summary>TPM_ECC_CURVE values.</summary>
    public enum EccCurve : ushort
    {
        /// <summary>NIST P-256.</summary>
        NistP256 = 0x0003,
        /// <summary>NIST P-384.</summary>
        NistP384 = 0x0004
    }

    /// <summary>Permanent (hierarchy) handles, TPM_RH.</summary>
    public enum TpmRh : uint
    {
        /// <summary>The owner (storage) hierarchy.</summary>
        Owner = 0x40000001,
        /// <summary>The endorsement hierarchy.</summary>
        Endorsement = 0x4000000B
    }

    /// <summary>Session types, TPM_SE.</summary>
    public enum TpmSe : byte
    {
        /// <summary>HMAC session.</summary>
        Hmac = 0x00,
        /// <summary>Policy session.</summary>
        Policy = 0x01
    }

    /// <summary>Command codes, TPM_CC.</summary>
    public enum TpmCc : uint
    {
        /// <summary>TPM2_ActivateCredential.</summary>
        ActivateCredential = 0x00000147
    }

    /// <summary>Capability groups, TPM_CAP.</summary>
    public enum Cap : uint
    {
        /// <summary>Implemented algorithms.</summary>
        Algs = 0x00000000,
        /// <summary>Handles in use.</summary>
        Handles = 0x00000001
    }

    /// <summary>Response codes, TPM_RC.</summary>
    public enum TpmRc : uint
    {
        /// <summary>Success.</summary>
        Success = 0
    }

    /// <summary>Object attributes, TPMA_OBJECT.</summary>
    [Flags]
    public enum ObjectAttr : uint
    {
        /// <summary>The object cannot leave this TPM.</summary>
        FixedTPM = 0x00000002,
        /// <summary>The object cannot be moved to another parent.</summary>
        FixedParent = 0x00000010,
        /// <summary>The TPM generated the sensitive data.</summary>
        SensitiveDataOrigin = 0x00000020,
        /// <summary>User role authorized by the auth value.</summary>
        UserWithAuth = 0x00000040,
        /// <summary>Admin role authorized by policy only.</summary>
        AdminWithPolicy = 0x00000080,
        /// <summary>Only TPM-formatted structures may be signed or decrypted.</summary>
        Restricted = 0x00010000,
        /// <summary>Decryption key.</summary>
        Decrypt = 0x00020000,
        /// <summary>Signing key.</summary>
        Sign = 0x00040000
    }

    /// <summary>How the TPM device behaves (only the default exists here).</summary>
    public enum Behavior
    {
        /// <summary>Default behaviour.</summary>
        Default
    }

    /// <summary>Byte order of marshalled data.</summary>
    public enum DataRepresentation
    {
        /// <summary>TPM (big-endian) representation.</summary>
        Tpm
    }

    /// <summary>A handle: a loaded object, a session, an NV index or a hierarchy.</summary>
    public class TpmHandle
    {
        /// <summary>The handle value.</summary>
        public uint handle;

        /// <summary>An empty handle (TPM_RH_NULL is not implied; value 0).</summary>
        public TpmHandle()
        {
        }

        /// <summary>A handle with the given value.</summary>
        public TpmHandle(uint handle)
        {
            this.handle = handle;
        }

        /// <summary>A copy of another handle.</summary>
        public TpmHandle(TpmHandle other)
        {
            handle = other.handle;
        }

        /// <summary>The owner hierarchy handle.</summary>
        public static TpmHandle RhOwner => new TpmHandle((uint)TpmRh.Owner);

        /// <summary>A hierarchy as a handle.</summary>
        public static implicit operator TpmHandle(TpmRh rh) => new TpmHandle((uint)rh);
    }

    /// <summary>Base of the structures that have a TPM wire representation.</summary>
    public abstract class TpmStructureBase
    {
        /// <summary>The TPM 2.0 wire format (big-endian) of the structure.</summary>
        public abstract byte[] GetTpmRepresentation();
    }

    /// <summary>TPMU_PUBLIC_PARMS.</summary>
    public interface IPublicParmsUnion
    {
    }

    /// <summary>TPMU_PUBLIC_ID.</summary>
    public interface IPublicIdUnion
    {
    }

    /// <summary>TPMU_ASYM_SCHEME.</summary>
    public interface IAsymSchemeUnion
    {
    }

    /// <summary>TPMU_SIG_SCHEME.</summary>
    public interface ISigSchemeUnion
    {
    }

    /// <summary>TPMU_KDF_SCHEME.</summary>
    public interface IKdfSchemeUnion
    {
    }

    /// <summary>TPMU_SIGNATURE.</summary>
    public interface ISignatureUnion
    {
    }

    /// <summary>TPMU_CAPABILITIES.</summary>
    public interface ICapabilitiesUnion
    {
    }

    /// <summary>TPMT_SYM_DEF_OBJECT.</summary>
    public class SymDefObject
    {
        /// <summary>Symmetric algorithm, or Null.</summary>
        public TpmAlgId Algorithm;
        /// <summary>Key size in bits.</summary>
        public ushort KeyBits;
        /// <summary>Block mode.</summary>
        public TpmAlgId Mode;

        /// <summary>Creates the definition.</summary>
        public SymDefObject(TpmAlgId algorithm, ushort keyBits, TpmAlgId mode)
        {
            Algorithm = algorithm;
            KeyBits = keyBits;
            Mode = mode;
        }
    }

    /// <summary>The NULL asymmetric scheme.</summary>
    public class NullAsymScheme : IAsymSchemeUnion
    {
    }

    /// <summary>The NULL key derivation scheme.</summary>
    public class NullKdfScheme : IKdfSchemeUnion
    {
    }

    /// <summary>The ECDSA scheme with its hash.</summary>
    public class SchemeEcdsa : IAsymSchemeUnion, ISigSchemeUnion
    {
        /// <summary>Hash algorithm of the scheme.</summary>
        public TpmAlgId hashAlg;

        /// <summary>Creates the scheme.</summary>
        public SchemeEcdsa(TpmAlgId hashAlg)
        {
            this.hashAlg = hashAlg;
        }
    }

    /// <summary>TPMS_RSA_PARMS.</summary>
    public class RsaParms : IPublicParmsUnion
    {
        /// <summary>Symmetric algorithm for a restricted decryption key.</summary>
        public SymDefObject symmetric;
        /// <summary>Scheme.</summary>
        public IAsymSchemeUnion scheme;
        /// <summary>Modulus size in bits.</summary>
        public ushort keyBits;
        /// <summary>Public exponent (0 = 65537).</summary>
        public uint exponent;

        /// <summary>Creates the parameters.</summary>
        public RsaParms(SymDefObject symmetric, IAsymSchemeUnion scheme, ushort keyBits, uint exponent)
        {
            this.symmetric = symmetric;
            this.scheme = scheme;
            this.keyBits = keyBits;
            this.exponent = exponent;
        }
    }

    /// <summary>TPMS_ECC_PARMS.</summary>
    public class EccParms : IPublicParmsUnion
    {
        /// <summary>Symmetric algorithm for a restricted decryption key.</summary>
        public SymDefObject symmetric;
        /// <summary>Scheme.</summary>
        public IAsymSchemeUnion scheme;
        /// <summary>Curve.</summary>
        public EccCurve curveID;
        /// <summary>Key derivation scheme.</summary>
        public IKdfSchemeUnion kdf;

        /// <summary>Creates the parameters.</summary>
        public EccParms(SymDefObject symmetric, IAsymSchemeUnion scheme, EccCurve curveID, IKdfSchemeUnion kdf)
        {
            this.symmetric = symmetric;
            this.scheme = scheme;
            this.curveID = curveID;
            this.kdf = kdf;
        }
    }

    /// <summary>TPM2B_PUBLIC_KEY_RSA: the modulus.</summary>
    public class Tpm2bPublicKeyRsa : IPublicIdUnion
    {
        /// <summary>The modulus, unsigned big-endian.</summary>
        public byte[] buffer;

        /// <summary>Creates the value.</summary>
        public Tpm2bPublicKeyRsa(byte[] buffer)
        {
            this.buffer = buffer;
        }
    }

    /// <summary>TPMS_ECC_POINT.</summary>
    public class EccPoint : IPublicIdUnion
    {
        /// <summary>X coordinate, unsigned big-endian.</summary>
        public byte[] x;
        /// <summary>Y coordinate, unsigned big-endian.</summary>
        public byte[] y;

        /// <summary>Creates the point.</summary>
        public EccPoint(byte[] x, byte[] y)
        {
            this.x = x;
            this.y = y;
        }
    }

    /// <summary>TPMT_PUBLIC: the public area of an object.</summary>
    public class TpmPublic : TpmStructureBase
    {
        /// <summary>Name algorithm.</summary>
        public TpmAlgId nameAlg = TpmAlgId.Null;
        /// <summary>Attributes.</summary>
        public ObjectAttr objectAttributes;
        /// <summary>Policy digest.</summary>
        public byte[] authPolicy = Array.Empty<byte>();
        /// <summary>Algorithm parameters.</summary>
        public IPublicParmsUnion? parameters;
        /// <summary>Unique field (the public key, or the template's entropy).</summary>
        public IPublicIdUnion? unique;

        /// <summary>An empty public area.</summary>
        public TpmPublic()
        {
        }

        /// <summary>Creates a public area.</summary>
        public TpmPublic(TpmAlgId nameAlg, ObjectAttr objectAttributes, byte[] authPolicy,
            IPublicParmsUnion parameters, IPublicIdUnion unique)
        {
            this.nameAlg = nameAlg;
            this.objectAttributes = objectAttributes;
            this.authPolicy = authPolicy;
            this.parameters = parameters;
            this.unique = unique;
        }

        /// <summary>The object type, from the parameters.</summary>
        public TpmAlgId type => parameters switch
        {
            RsaParms => TpmAlgId.Rsa,
            EccParms => TpmAlgId.Ecc,
            _ => TpmAlgId.Null
        };

        /// <inheritdoc />
        public override byte[] GetTpmRepresentation()
        {
            var w = new TpmWriter();
            w.U16((ushort)type).U16((ushort)nameAlg).U32((uint)objectAttributes).Sized(authPolicy);
            switch (parameters)
            {
                case RsaParms rsa:
                    w.Sym(rsa.symmetric).Scheme(rsa.scheme).U16(rsa.keyBits).U32(rsa.exponent);
                    break;
                case EccParms ecc:
                    w.Sym(ecc.symmetric).Scheme(ecc.scheme).U16((ushort)ecc.curveID).U16((ushort)TpmAlgId.Null);
                    break;
            }
            switch (unique)
            {
                case Tpm2bPublicKeyRsa rsa:
                    w.Sized(rsa.buffer);
                    break;
                case EccPoint point:
                    w.Sized(point.x).Sized(point.y);
                    break;
            }
            return w.ToArray();
        }
    }

    /// <summary>TPMS_NV_PUBLIC (the member the project reads).</summary>
    public class NvPublic
    {
        /// <summary>Size of the data in the index.</summary>
        public ushort dataSize;

        /// <summary>Creates the public area.</summary>
        public NvPublic(ushort dataSize)
        {
            this.dataSize = dataSize;
        }
    }

    /// <summary>TPMS_SENSITIVE_CREATE (the software TPM's keys take no auth value or data).</summary>
    public class SensitiveCreate
    {
        /// <summary>Creates the value.</summary>
        public SensitiveCreate(byte[] userAuth, byte[]? data)
        {
        }
    }

    /// <summary>TPMS_PCR_SELECTION (none are used by the project).</summary>
    public class PcrSelection
    {
    }

    /// <summary>TPMS_CREATION_DATA (not produced by the stand-in).</summary>
    public class CreationData
    {
    }

    /// <summary>TPMT_TK_CREATION (not produced by the stand-in).</summary>
    public class TkCreation
    {
    }

    /// <summary>TPMT_TK_AUTH (not produced by the stand-in).</summary>
    public class TkAuth
    {
    }

    /// <summary>TPMT_TK_HASHCHECK.</summary>
    public class TkHashcheck
    {
    }

    /// <summary>Hash-check tickets.</summary>
    public static class TpmHashCheck
    {
        /// <summary>The NULL ticket (the digest was not produced by the TPM).</summary>
        public static TkHashcheck Null() => new TkHashcheck();
    }

    /// <summary>TPM2B_DIGEST.</summary>
    public class Tpm2bDigest
    {
        /// <summary>The digest.</summary>
        public byte[] buffer;

        /// <summary>Creates the value.</summary>
        public Tpm2bDigest(byte[] buffer)
        {
            this.buffer = buffer;
        }
    }

    /// <summary>TPMS_SIGNATURE_ECC.</summary>
    public class SignatureEcc : ISignatureUnion
    {
        /// <summary>Hash of the scheme.</summary>
        public TpmAlgId hash;
        /// <summary>R, unsigned big-endian, curve size.</summary>
        public byte[] signatureR;
        /// <summary>S, unsigned big-endian, curve size.</summary>
        public byte[] signatureS;

        /// <summary>Creates the signature.</summary>
        public SignatureEcc(TpmAlgId hash, byte[] signatureR, byte[] signatureS)
        {
            this.hash = hash;
            this.signatureR = signatureR;
            this.signatureS = signatureS;
        }
    }

    /// <summary>An ECDSA signature.</summary>
    public class SignatureEcdsa : SignatureEcc
    {
        /// <summary>Creates the signature.</summary>
        public SignatureEcdsa(TpmAlgId hash, byte[] signatureR, byte[] signatureS) : base(hash, signatureR, signatureS)
        {
        }
    }

    /// <summary>TPMS_ID_OBJECT: the credential blob of MakeCredential.</summary>
    public class IdObject
    {
        /// <summary>HMAC over encIdentity and the object name.</summary>
        public byte[] integrityHMAC = Array.Empty<byte>();
        /// <summary>The encrypted TPM2B_DIGEST credential.</summary>
        public byte[] encIdentity = Array.Empty<byte>();
    }

    /// <summary>TPMS_ALG_PROPERTY.</summary>
    public class AlgProperty
    {
        /// <summary>The algorithm.</summary>
        public TpmAlgId alg;

        /// <summary>The text form, naming the algorithm.</summary>
        public override string ToString() => "AlgProperty: alg = " + alg;
    }

    /// <summary>TPML_ALG_PROPERTY.</summary>
    public class AlgPropertyArray : ICapabilitiesUnion
    {
        /// <summary>The algorithms.</summary>
        public AlgProperty[] algProperties = Array.Empty<AlgProperty>();
    }

    /// <summary>TPML_HANDLE.</summary>
    public class HandleArray : ICapabilitiesUnion
    {
        /// <summary>The handles.</summary>
        public TpmHandle[] handle = Array.Empty<TpmHandle>();
    }

    /// <summary>A digest computed by the TSS.</summary>
    public class TpmHash
    {
        /// <summary>The digest.</summary>
        public byte[] HashData;

        private TpmHash(byte[] hashData)
        {
            HashData = hashData;
        }

        /// <summary>The digest of the data with the algorithm.</summary>
        public static TpmHash FromData(TpmAlgId alg, byte[] data)
        {
            return new TpmHash(DigestUtilities.CalculateDigest(alg switch
            {
                TpmAlgId.Sha1 => "SHA-1",
                TpmAlgId.Sha256 => "SHA-256",
                TpmAlgId.Sha384 => "SHA-384",
                _ => throw new NotSupportedException("Unsupported hash algorithm " + alg)
            }, data));
        }
    }

    /// <summary>Reads big-endian TPM data.</summary>
    public class Marshaller
    {
        private readonly byte[] _data;
        private int _pos;

        /// <summary>A reader over the data.</summary>
        public Marshaller(byte[] data, DataRepresentation representation)
        {
            _data = data;
        }

        /// <summary>Reads a big-endian 32-bit integer (only int is supported).</summary>
        public T Get<T>()
        {
            if (typeof(T) != typeof(int))
            {
                throw new NotSupportedException("Cannot read " + typeof(T));
            }
            var value = 0;
            foreach (var b in Take(4))
            {
                value = (value << 8) | b;
            }
            return (T)(object)value;
        }

        /// <summary>Reads count bytes (only byte arrays are supported).</summary>
        public T[] GetArray<T>(int count, string name = "")
        {
            if (typeof(T) != typeof(byte))
            {
                throw new NotSupportedException("Cannot read an array of " + typeof(T));
            }
            return (T[])(object)Take(count);
        }

        private byte[] Take(int count)
        {
            if (count < 0 || count > _data.Length - _pos)
            {
                throw new InvalidDataException($"Cannot read {count} bytes at offset {_pos} of {_data.Length}");
            }
            var bytes = new byte[count];
            Buffer.BlockCopy(_data, _pos, bytes, 0, count);
            _pos += count;
            return bytes;
        }
    }

    /// <summary>Writes big-endian TPM data.</summary>
    internal sealed class TpmWriter
    {
        private readonly MemoryStream _stream = new MemoryStream();

        public TpmWriter U16(ushort v) => Bytes(new[] { (byte)(v >> 8), (byte)v });

        public TpmWriter U32(uint v) => Bytes(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });

        public TpmWriter Bytes(byte[] bytes)
        {
            _stream.Write(bytes, 0, bytes.Length);
            return this;
        }

        /// <summary>A TPM2B: u16 size, then the bytes.</summary>
        public TpmWriter Sized(byte[]? bytes) => U16((ushort)(bytes?.Length ?? 0)).Bytes(bytes ?? Array.Empty<byte>());

        /// <summary>TPMT_SYM_DEF_OBJECT.</summary>
        public TpmWriter Sym(SymDefObject sym) =>
            sym.Algorithm == TpmAlgId.Null ? U16((ushort)TpmAlgId.Null) : U16((ushort)sym.Algorithm).U16(sym.KeyBits).U16((ushort)sym.Mode);

        /// <summary>TPMT_RSA_SCHEME / TPMT_ECC_SCHEME.</summary>
        public TpmWriter Scheme(IAsymSchemeUnion scheme) =>
            scheme is SchemeEcdsa ecdsa ? U16((ushort)TpmAlgId.Ecdsa).U16((ushort)ecdsa.hashAlg) : U16((ushort)TpmAlgId.Null);

        public byte[] ToArray() => _stream.ToArray();
    }
}
