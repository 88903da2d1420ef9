// Stand-in for the Sure X cloud service's TPM side: reads the TPMT_PUBLIC areas a device sends (TPM 2.0 Part 2)
// and protects a credential to an endorsement key the way TPM2_MakeCredential does (TPM 2.0 Part 1 §24),
// with an empty object name, since the device sends no public area of the key being activated.
using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace SureXServer
{
    /// <summary>
    /// The parts of a TPMT_PUBLIC (RSA or ECC) the service uses.
    /// </summary>
    internal sealed class TpmPublicArea
    {
        public const ushort AlgRsa = 0x0001, AlgEcc = 0x0023, AlgNull = 0x0010, AlgEcdsa = 0x0018;
        public const ushort AlgSha1 = 0x0004, AlgSha256 = 0x000B, AlgSha384 = 0x000C;

        /// <summary>TPM_ALG_RSA or TPM_ALG_ECC.</summary>
        public ushort Type { get; private set; }

        /// <summary>The signing scheme (TPM_ALG_NULL when none).</summary>
        public ushort Scheme { get; private set; }

        /// <summary>The scheme's hash algorithm (TPM_ALG_NULL when the scheme is NULL).</summary>
        public ushort SchemeHash { get; private set; } = AlgNull;

        /// <summary>The ECC curve id.</summary>
        public ushort CurveId { get; private set; }

        /// <summary>The RSA modulus.</summary>
        public byte[] Modulus { get; private set; } = Array.Empty<byte>();

        /// <summary>The ECC point's x coordinate.</summary>
        public byte[] X { get; private set; } = Array.Empty<byte>();

        /// <summary>The ECC point's y coordinate.</summary>
        public byte[] Y { get; private set; } = Array.Empty<byte>();

        /// <summary>
        /// Parses a TPMT_PUBLIC; throws <see cref="FormatException"/> when it is truncated or of another type.
        /// </summary>
        public static TpmPublicArea Parse(byte[] data)
        {
            var r = new BigEndianReader(data);
            var area = new TpmPublicArea { Type = r.U16() };
            r.U16();                                    // nameAlg
            r.U32();                                    // objectAttributes
            r.Sized();                                  // authPolicy
            if (r.U16() != AlgNull)                     // symmetric: keyBits, mode
            {
                r.U16();
                r.U16();
            }
            area.Scheme = r.U16();
            if (area.Scheme != AlgNull)
            {
                area.SchemeHash = r.U16();
            }
            if (area.Type == AlgRsa)
            {
                r.U16();                                // keyBits
                r.U32();                                // exponent
                area.Modulus = r.Sized();
            }
            else if (area.Type == AlgEcc)
            {
                area.CurveId = r.U16();
                if (r.U16() != AlgNull)                 // kdf scheme, hashAlg
                {
                    r.U16();
                }
                area.X = r.Sized();
                area.Y = r.Sized();
            }
            else
            {
                throw new FormatException($"TPMT_PUBLIC type 0x{area.Type:X4} is neither RSA nor ECC");
            }
            return area;
        }

        private sealed class BigEndianReader
        {
            private readonly byte[] _data;
            private int _pos;

            public BigEndianReader(byte[] data) => _data = data;

            public ushort U16()
            {
                var b = Take(2);
                return (ushort)((b[0] << 8) | b[1]);
            }

            public uint U32() => ((uint)U16() << 16) | U16();

            public byte[] Sized() => Take(U16());

            private byte[] Take(int count)
            {
                if (_pos + count > _data.Length)
                {
                    throw new FormatException("TPMT_PUBLIC is truncated");
                }
                var bytes = new byte[count];
                Array.Copy(_data, _pos, bytes, 0, count);
                _pos += count;
                return bytes;
            }
        }
    }

    /// <summary>
    /// TPM2_MakeCredential with an empty object name, and the KDFa it rests on.
    /// </summary>
    public static class Credential
    {
        /// <summary>
        /// Protects <paramref name="credential"/> to the RSA endorsement key: returns the credential blob
        /// (i32 size || integrityHMAC || i32 size || encIdentity) and the encrypted seed.
        /// </summary>
        public static (byte[] CredentialBlob, byte[] EncryptedSecret) Make(RsaKeyParameters ek, byte[] credential, SecureRandom random)
        {
            var seed = new byte[32];
            random.NextBytes(seed);

            var oaep = new OaepEncoding(new RsaEngine(), new Sha256Digest(), new Sha256Digest(), Encoding.ASCII.GetBytes("IDENTITY\0"));
            oaep.Init(true, new ParametersWithRandom(ek, random));
            var encryptedSecret = oaep.ProcessBlock(seed, 0, seed.Length);

            var symKey = KdfA(seed, "STORAGE", 128);
            var plain = new byte[2 + credential.Length];
            plain[0] = (byte)(credential.Length >> 8);
            plain[1] = (byte)credential.Length;
            credential.CopyTo(plain, 2);
            var cfb = CipherUtilities.GetCipher("AES/CFB/NoPadding");
            cfb.Init(true, new ParametersWithIV(new KeyParameter(symKey), new byte[16]));
            var encIdentity = cfb.DoFinal(plain);

            var hmacKey = KdfA(seed, "INTEGRITY", 256);
            var integrity = Hmac(hmacKey, encIdentity);

            var blob = new MemoryStream();
            WriteSized(blob, integrity);
            WriteSized(blob, encIdentity);
            return (blob.ToArray(), encryptedSecret);
        }

        /// <summary>
        /// KDFa(SHA-256, key, label, empty contextU, empty contextV, bits).
        /// </summary>
        private static byte[] KdfA(byte[] key, string label, int bits)
        {
            var output = new MemoryStream();
            for (uint i = 1; output.Length < bits / 8; i++)
            {
                var input = new MemoryStream();
                WriteU32(input, i);
                var labelBytes = Encoding.ASCII.GetBytes(label);
                input.Write(labelBytes, 0, labelBytes.Length);
                input.WriteByte(0);
                WriteU32(input, (uint)bits);
                var block = Hmac(key, input.ToArray());
                output.Write(block, 0, block.Length);
            }
            var result = new byte[bits / 8];
            Array.Copy(output.ToArray(), result, result.Length);
            return result;
        }

        private static byte[] Hmac(byte[] key, byte[] data)
        {
            var mac = new HMac(new Sha256Digest());
            mac.Init(new KeyParameter(key));
            mac.BlockUpdate(data, 0, data.Length);
            var result = new byte[mac.GetMacSize()];
            mac.DoFinal(result, 0);
            return result;
        }

        private static void WriteSized(Stream stream, byte[] bytes)
        {
            WriteU32(stream, (uint)bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void WriteU32(Stream stream, uint value)
        {
            stream.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }, 0, 4);
        }
    }
}
