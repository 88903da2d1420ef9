// Stand-in for the Windows TPM Base Services device (Tpm2Lib's TbsDevice): opens the software TPM whose
// state lives in $STANDIN_DIR/tpm (STANDIN_DIR defaults to $HOME/.standin). On first use it creates there
// a stand-in manufacturer CA (manufacturer-ca.key/.cer, kept when the rest is deleted), the endorsement
// seed (endorsement.seed), the RSA-2048 endorsement key (ek.key) and the EK certificate issued by that CA,
// stored as NV index 0x01C00002 (nv/01C00002). NV indices are the files of nv/, named by their index.
using System;
using System.IO;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Tpm2Lib
{
    /// <summary>
    /// The TPM device: here the software TPM kept in $STANDIN_DIR/tpm.
    /// </summary>
    public class TbsDevice
    {
        private const uint EkCertificateIndex = 0x01C00002;
        private string _dir = "";

        /// <summary>A device (the resource-manager flag has no effect on the software TPM).</summary>
        public TbsDevice(bool hasRM = true)
        {
        }

        /// <summary>The endorsement primary seed.</summary>
        internal byte[] Seed { get; private set; } = Array.Empty<byte>();

        /// <summary>The endorsement key (the primary key of the TCG EK template).</summary>
        internal AsymmetricCipherKeyPair? Ek { get; private set; }

        /// <summary>Opens the software TPM, creating its state on first use.</summary>
        public void Connect()
        {
            var root = Environment.GetEnvironmentVariable("STANDIN_DIR");
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? ".", ".standin");
            }
            _dir = Path.Combine(root, "tpm");
            Directory.CreateDirectory(Path.Combine(_dir, "nv"));
            var random = new SecureRandom();

            if (!File.Exists(StatePath("manufacturer-ca.cer")))
            {
                var ca = GenerateRsa(random);
                var name = new X509Name("CN=Software TPM Manufacturer CA,O=Stand-in");
                File.WriteAllBytes(StatePath("manufacturer-ca.key"),
                    PrivateKeyInfoFactory.CreatePrivateKeyInfo(ca.Private).GetDerEncoded());
                File.WriteAllBytes(StatePath("manufacturer-ca.cer"),
                    Issue(name, ca.Public, name, ca.Private, true, random).GetEncoded());
            }

            // The seed is written last, so a TPM whose creation was cut short is created again.
            if (!File.Exists(StatePath("endorsement.seed")))
            {
                var caKey = PrivateKeyFactory.CreateKey(File.ReadAllBytes(StatePath("manufacturer-ca.key")));
                var caCert = new X509Certificate(File.ReadAllBytes(StatePath("manufacturer-ca.cer")));
                var ek = GenerateRsa(random);
                File.WriteAllBytes(StatePath("ek.key"), PrivateKeyInfoFactory.CreatePrivateKeyInfo(ek.Private).GetDerEncoded());
                File.WriteAllBytes(NvPath(EkCertificateIndex),
                    Issue(caCert.SubjectDN, ek.Public, new X509Name("CN=Software TPM Endorsement Key"), caKey, false, random)
                        .GetEncoded());
                File.WriteAllBytes(StatePath("endorsement.seed"), SecureRandom.GetNextBytes(random, 32));
            }

            Seed = File.ReadAllBytes(StatePath("endorsement.seed"));
            var ekPrivate = (RsaPrivateCrtKeyParameters)PrivateKeyFactory.CreateKey(File.ReadAllBytes(StatePath("ek.key")));
            Ek = new AsymmetricCipherKeyPair(new RsaKeyParameters(false, ekPrivate.Modulus, ekPrivate.PublicExponent), ekPrivate);
        }

        /// <summary>The data of an NV index; throws when the index is not defined.</summary>
        internal byte[] ReadNv(uint index)
        {
            var path = NvPath(index);
            if (!File.Exists(path))
            {
                throw new InvalidOperationException($"TPM_RC_HANDLE: NV index 0x{index:X8} is not defined");
            }
            return File.ReadAllBytes(path);
        }

        private string StatePath(string name) => Path.Combine(_dir, name);

        private string NvPath(uint index) => Path.Combine(_dir, "nv", index.ToString("X8"));

        private static AsymmetricCipherKeyPair GenerateRsa(SecureRandom random)
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537), random, 2048, 100));
            return generator.GenerateKeyPair();
        }

        private static X509Certificate Issue(X509Name issuer, AsymmetricKeyParameter publicKey, X509Name subject,
            AsymmetricKeyParameter issuerKey, bool isCa, SecureRandom random)
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(1, SecureRandom.GetNextBytes(random, 16)));
            generator.SetIssuerDN(issuer);
            generator.SetSubjectDN(subject);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(20));
            generator.SetPublicKey(publicKey);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(isCa));
            generator.AddExtension(X509Extensions.KeyUsage, true,
                new KeyUsage(isCa ? KeyUsage.KeyCertSign | KeyUsage.CrlSign : KeyUsage.KeyEncipherment));
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", issuerKey, random));
        }
    }
}
