/*
 * Exercises the TPM wrapper against whatever TPM CreateTpm connects to inside a StandIn: reading
 * the EK certificate and key, signing with a created primary key, and credential activation. Each
 * test builds the wrapper, calls CreateTpm before any key or NV operation, and checks results with
 * BouncyCastle. Failures surface as TpmException carrying an internal op code, which the tests
 * compare. The last test drives the static certificate extraction directly on byte arrays.
 */
using System;
using System.Linq;
using System.Text;
using IXVEVO.PlatformCertificate.Registry.Constants;
using IXVEVO.PlatformCertificate.Tpm;
using IXVEVO.PlatformCertificate.Util.Exceptions;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;
using Tpm2Lib;
using Xunit;

namespace Security.Tests.Tpm
{
    public class TpmMethodsTests
    {
        /// <summary>
        /// NV index holding the EK certificate; also passed as the handle to GetEndorsementKey.
        /// </summary>
        private const uint EkIndex = 0x01C00002;

        // TPMT_PUBLIC of the TCG EK template (TPM 2.0 Part 2, TPMT_PUBLIC): RSA, SHA-256, attributes 0x000300B2, the EK policy,
        // AES-128-CFB, NULL scheme, 2048 bits, exponent 0, then the 256-byte modulus.
        private const string EkPublicHeader = "0001000b000300b20020" +
            "837197674484b3f81a90cc8d46a5d724fd52d76e06520b64f2a1da1b331469aa" + "000600800043" + "0010" + "0800" + "00000000" + "0100";

        [Fact]
        public void EkCertificate_CertifiesTheEndorsementKey()
        {
            using var standIn = new StandIn();
            using var tpm = new TpmMethods();
            tpm.CreateTpm();

            var cert = new X509CertificateParser().ReadCertificate(tpm.GetEndorsementCertificateFromEkIndex(EkIndex));
            var ekPub = tpm.GetEndorsementKey(EkIndex).PublicKey.GetTpmRepresentation();

            var modulus = ((RsaKeyParameters)cert.GetPublicKey()).Modulus;
            // Splits the public area: the final 256 bytes are the RSA-2048 modulus, and everything
            // before them must equal the template header.
            Assert.Equal(EkPublicHeader, Hex.ToHexString(ekPub.Take(ekPub.Length - 256).ToArray()));
            // AsUnsignedByteArray left-pads to 256 bytes, so a modulus whose top byte is zero
            // still compares against the fixed-size TPM field.
            Assert.Equal(BigIntegers.AsUnsignedByteArray(256, modulus), ekPub.Skip(ekPub.Length - 256).ToArray());

            // An index that holds nothing fails the read.
            var ex = Assert.Throws<TpmException>(() => tpm.GetEndorsementCertificateFromEkIndex(0x01C0000A));
            Assert.Equal(InternalErrorOpCodes.HPPC_INTERNAL_STATUS_TPM_EK_CERTIFICATE_RETRIEVAL_FAILED, ex.OpCode);
        }

        [Fact]
        public void Sign_VerifiesWithTheSigningKeysPublicArea()
        {
            using var standIn = new StandIn();
            using var tpm = new TpmMethods();
            tpm.CreateTpm();
            var key = tpm.CreateTpmPrimaryKeyWithUnique(Encoding.UTF8.GetBytes("IDevID"), KeyType.IDevID);
            var data = Encoding.UTF8.GetBytes("{\"Nonce\":\"AAEC\"}");

            var signature = tpm.Sign(key.PrivateKey, data);

            // An ECC P-256 TPMT_PUBLIC ends with the point: TPM2B x, TPM2B y.
            var pub = key.PublicKey.GetTpmRepresentation();
            var curve = ECNamedCurveTable.GetByName("P-256");
            // With 32-byte coordinates, y fills the last 32 bytes and x sits before y's 2-byte
            // size, hence offsets Length-32 and Length-66 (32+2+32).
            var point = curve.Curve.CreatePoint(new BigInteger(1, pub, pub.Length - 66, 32), new BigInteger(1, pub, pub.Length - 32, 32));
            var verifier = new ECDsaSigner();
            verifier.Init(false, new ECPublicKeyParameters(point, new ECDomainParameters(curve)));
            // VerifySignature takes the digest, then r, then s, so this asserts
            // SecondSignaturePart holds r and FirstSignaturePart holds s.
            Assert.True(verifier.VerifySignature(DigestUtilities.CalculateDigest("SHA-256", data),
                new BigInteger(1, signature.SecondSignaturePart), new BigInteger(1, signature.FirstSignaturePart)));

            // The endorsement key is no signing key: the TPM refuses and the failure is reported as SignFailed.
            var ex = Assert.Throws<TpmException>(() => tpm.Sign(tpm.GetEndorsementKey(EkIndex).PrivateKey, data));
            Assert.Equal(InternalErrorOpCodes.HPPC_INTERNAL_STATUS_TPM_SIGN_FAILED, ex.OpCode);
        }

        [Fact]
        public void ActivateIdentity_RecoversTheServersKey_AndRejectsATamperedBlob()
        {
            using var standIn = new StandIn();
            using var tpm = new TpmMethods();
            // Before CreateTpm there is no connection, so even placeholder arguments are rejected
            // with the connection op code.
            var notInitialized = Assert.Throws<TpmException>(() =>
                tpm.ActivateIdentity(new TpmHandle(), new TpmHandle(), new TpmPublic(), new byte[8], new byte[8]));
            Assert.Equal(InternalErrorOpCodes.HPPC_INTERNAL_STATUS_TPM_CONNECTION_FAILED, notInitialized.OpCode);

            tpm.CreateTpm();
            var iak = tpm.CreateTpmPrimaryKeyWithUnique(Encoding.UTF8.GetBytes("IAK"), KeyType.IAK);
            var ek = tpm.GetEndorsementKey(EkIndex);
            var ekKey = (RsaKeyParameters)new X509CertificateParser()
                .ReadCertificate(tpm.GetEndorsementCertificateFromEkIndex(EkIndex)).GetPublicKey();
            var aesKey = SecureRandom.GetNextBytes(new SecureRandom(), 32);
            // Make builds the blob and secret from the EK certificate's public key and this
            // 32-byte key; activation must return the key unchanged.
            var (blob, secret) = SureXServer.Credential.Make(ekKey, aesKey, new SecureRandom());

            Assert.Equal(aesKey, tpm.ActivateIdentity(iak.PrivateKey, ek.PrivateKey, ek.PublicKey, blob, secret));

            blob[10] ^= 1; // a byte of the integrity HMAC
            var ex = Assert.Throws<TpmException>(() => tpm.ActivateIdentity(iak.PrivateKey, ek.PrivateKey, ek.PublicKey, blob, secret));
            Assert.Equal(InternalErrorOpCodes.HPPC_INTERNAL_STATUS_TPM_ACTIVATE_IDENTITY_FAILED, ex.OpCode);
        }

        [Fact]
        public void ExtractEkCertificate_TrimsPadding_AndRejectsDataWithoutCertificate()
        {
            var longForm = new byte[] { 0x30, 0x82, 0x01, 0x00 }.Concat(new byte[256]).ToArray();
            var shortForm = new byte[] { 0x30, 0x03, 0x02, 0x01, 0x05 };

            // 0x30 0x82 0x01 0x00 is a DER SEQUENCE with a two-byte length of 256, so the
            // certificate is 4+256=260 bytes and the 40 trailing 0xFF bytes are cut.
            Assert.Equal(longForm, TpmUtil.ExtractEkCertificate(longForm.Concat(Enumerable.Repeat((byte)0xFF, 40)).ToArray(), EkIndex));
            // Short form: length byte 0x03 gives 2+3=5 bytes, dropping the three zero bytes.
            Assert.Equal(shortForm, TpmUtil.ExtractEkCertificate(shortForm.Concat(new byte[3]).ToArray(), EkIndex));
            // Data that does not start with a SEQUENCE tag yields an empty result, not an
            // exception.
            Assert.Empty(TpmUtil.ExtractEkCertificate(Enumerable.Repeat((byte)0xFF, 64).ToArray(), EkIndex));
            // 100 bytes are fewer than the 260 the header declares, so a truncated certificate
            // also yields empty.
            Assert.Empty(TpmUtil.ExtractEkCertificate(longForm.Take(100).ToArray(), EkIndex));
        }
    }
}
