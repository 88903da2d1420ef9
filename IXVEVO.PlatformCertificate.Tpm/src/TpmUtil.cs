using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using IXVEVO.PlatformCertificate.Util;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using Tpm2Lib;

namespace IXVEVO.PlatformCertificate.Tpm
{
    /// <summary>
    /// Templates and certificate helpers for <see cref="TpmMethods"/>.
    /// </summary>
    public static class TpmUtil
    {
        private const uint EK_INDEX_RSA_2048 = 0x1C00002;

        // The TCG EK policy (PolicySecret on the endorsement hierarchy), SHA-256: the first digest of the
        // SHA-256 PolicyOR list in TpmMethods.
        private const string EK_POLICY_SHA256 = "837197674484b3f81a90cc8d46a5d724fd52d76e06520b64f2a1da1b331469aa";

        /// <summary>
        /// The DER certificate at the start of the NV data, trimmed to its encoded length; empty when the
        /// data does not start with a complete DER SEQUENCE.
        /// </summary>
        /// <param name="nvData">The data read from the NV index.</param>
        /// <param name="ekIndex">The index it was read from (every TCG EK index holds the bare certificate).</param>
        public static byte[] ExtractEkCertificate(byte[] nvData, uint ekIndex)
        {
            if (nvData.Length < 2 || nvData[0] != 0x30)
            {
                return Array.Empty<byte>();
            }

            // Short form: the length byte itself; long form 0x81..0x83: that many length bytes follow.
            var header = 2;
            var length = (int)nvData[1];
            if (length >= 0x80)
            {
                var count = length & 0x7F;
                if (count == 0 || count > 3 || nvData.Length < 2 + count)
                {
                    return Array.Empty<byte>();
                }
                length = 0;
                for (var i = 0; i < count; i++)
                {
                    length = (length << 8) | nvData[2 + i];
                }
                header += count;
            }

            return header + length <= nvData.Length ? nvData.Take(header + length).ToArray() : Array.Empty<byte>();
        }

        /// <summary>
        /// The TCG EK template for the NV index whose certificate certifies the key: RSA 2048 (template L-1)
        /// for 0x01C00002.
        /// </summary>
        public static TpmPublic FillEKTemplate(uint ekIndex)
        {
            if (ekIndex != EK_INDEX_RSA_2048)
            {
                throw new NotSupportedException($"No EK template for NV index 0x{ekIndex:X8}");
            }

            return new TpmPublic(TpmAlgId.Sha256,
                ObjectAttr.FixedTPM | ObjectAttr.FixedParent | ObjectAttr.SensitiveDataOrigin |
                ObjectAttr.AdminWithPolicy | ObjectAttr.Restricted | ObjectAttr.Decrypt,
                Utilities.HexStringToByteArray(EK_POLICY_SHA256),
                new RsaParms(new SymDefObject(TpmAlgId.Aes, 128, TpmAlgId.Cfb), new NullAsymScheme(), 2048, 0),
                new Tpm2bPublicKeyRsa(new byte[256]));
        }

        /// <summary>
        /// The template of an ECC signing key with an ECDSA scheme (hash <paramref name="nameAlg"/>); the IAK is
        /// restricted. <paramref name="unique"/> makes the primary key unique.
        /// </summary>
        /// <param name="keyType">The kind of key.</param>
        /// <param name="unique">The unique field's value.</param>
        /// <param name="nameAlg">Name algorithm and scheme hash.</param>
        /// <param name="hierarchy">The hierarchy the key is created in (the template does not depend on it).</param>
        /// <param name="eccCurve">The <see cref="EccCurve"/> value.</param>
        public static TpmPublic CreateTpmKeyTemplate(KeyType keyType, byte[] unique, TpmAlgId nameAlg, TpmRh hierarchy,
            ushort eccCurve)
        {
            var attributes = ObjectAttr.Sign | ObjectAttr.FixedTPM | ObjectAttr.FixedParent |
                             ObjectAttr.SensitiveDataOrigin | ObjectAttr.UserWithAuth;
            if (keyType == KeyType.IAK)
            {
                attributes |= ObjectAttr.Restricted;
            }

            return new TpmPublic(nameAlg, attributes, Array.Empty<byte>(),
                new EccParms(new SymDefObject(TpmAlgId.Null, 0, TpmAlgId.Null), new SchemeEcdsa(nameAlg),
                    (EccCurve)eccCurve, new NullKdfScheme()),
                new EccPoint(unique, Array.Empty<byte>()));
        }

        /// <summary>
        /// The ECC public point of the certificate as X followed by Y (each at the curve size); null when the
        /// key is not ECC.
        /// </summary>
        public static byte[]? GetUniqueValueFromEccCertificate(X509Certificate2 cert)
        {
            if (!(new X509CertificateParser().ReadCertificate(cert.RawData).GetPublicKey() is ECPublicKeyParameters key))
            {
                return null;
            }

            var size = (key.Parameters.Curve.FieldSize + 7) / 8;
            var q = key.Q.Normalize();
            return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(size, q.AffineXCoord.ToBigInteger()),
                BigIntegers.AsUnsignedByteArray(size, q.AffineYCoord.ToBigInteger()));
        }

        /// <summary>
        /// True when the public area is the template with <paramref name="unique"/> as its key: the RSA modulus,
        /// or ECC X followed by Y.
        /// </summary>
        public static bool CompareTpmPublic(TpmPublic pub, TpmPublic template, byte[] unique)
        {
            IPublicIdUnion key = template.parameters is EccParms
                ? new EccPoint(unique.Take(unique.Length / 2).ToArray(), unique.Skip(unique.Length / 2).ToArray())
                : new Tpm2bPublicKeyRsa(unique);
            var expected = new TpmPublic(template.nameAlg, template.objectAttributes, template.authPolicy,
                template.parameters!, key);
            return expected.GetTpmRepresentation().SequenceEqual(pub.GetTpmRepresentation());
        }
    }
}
