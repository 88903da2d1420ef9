using System;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace Security.Tests.Validator
{
    /// <summary>A certificate and the private key that signs what it issues.</summary>
    public sealed record TestIssuer(X509Certificate Certificate, AsymmetricKeyParameter PrivateKey);

    /// <summary>
    /// Builds test certificates with BouncyCastle: CAs, an EK certificate, a platform attribute certificate and a CRL.
    /// All RSA-2048, signed SHA256withRSA.
    /// </summary>
    public static class TestCertificates
    {
        private static readonly SecureRandom Random = new SecureRandom();

        /// <summary>A root CA and an ICA it issued.</summary>
        public static (TestIssuer Root, TestIssuer Ica) CreateRootAndIca()
        {
            var root = CreateCa("CN=Test Root CA,O=Test");
            return (root, CreateCa("CN=Test ICA,O=Test", root));
        }

        /// <summary>A CA certificate (BasicConstraints CA, SKI, AKI) for a new key; self-signed when no signer is given.</summary>
        public static TestIssuer CreateCa(string subject, TestIssuer? signer = null)
        {
            var keys = NewKeyPair();
            var generator = NewGenerator(new X509Name(subject), keys.Public, signer);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            var certificate = generator.Generate(Signer(signer?.PrivateKey ?? keys.Private));
            return new TestIssuer(certificate, keys.Private);
        }

        /// <summary>An end-entity certificate issued by <paramref name="issuer"/> with the given serial number.</summary>
        public static X509Certificate CreateEkCertificate(TestIssuer issuer, long serial)
        {
            var generator = NewGenerator(new X509Name("CN=Test EK"), NewKeyPair().Public, issuer);
            generator.SetSerialNumber(BigInteger.ValueOf(serial));
            return generator.Generate(Signer(issuer.PrivateKey));
        }

        /// <summary>
        /// A platform attribute certificate: holder = the EK certificate's issuer and serial, issuer = the ICA subject
        /// (or <paramref name="issuerName"/>), AKI = the ICA SKI, signed with the ICA key; attribute 2.23.133.5.1.7.2
        /// carries <paramref name="deviceSerial"/>; validity defaults to now-1 day .. now+10 years; the CRL distribution
        /// points extension names <paramref name="crlUrl"/>, or holds <paramref name="crlExtension"/> as it is.
        /// </summary>
        public static X509V2AttributeCertificate CreatePlatformCertificate(X509Certificate ekCertificate, TestIssuer ica,
            string deviceSerial, DateTime? notBefore = null, DateTime? notAfter = null, X509Name? issuerName = null, string? crlUrl = null,
            Asn1Encodable? crlExtension = null)
        {
            var generator = new X509V2AttributeCertificateGenerator();
            generator.SetHolder(new AttributeCertificateHolder(ekCertificate));
            generator.SetIssuer(new AttributeCertificateIssuer(issuerName ?? ica.Certificate.SubjectDN));
            generator.SetSerialNumber(new BigInteger(64, Random));
            generator.SetNotBefore(notBefore ?? DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(notAfter ?? DateTime.UtcNow.AddYears(10));
            generator.AddAttribute(new X509Attribute("2.23.133.5.1.7.2", PlatformConfiguration(deviceSerial)));
            generator.AddExtension(X509Extensions.AuthorityKeyIdentifier.Id, false,
                new AuthorityKeyIdentifier(X509ExtensionUtilities.CreateSubjectKeyIdentifier(ica.Certificate.GetPublicKey()).GetKeyIdentifier()));
            if (crlUrl != null || crlExtension != null)
            {
                generator.AddExtension(X509Extensions.CrlDistributionPoints.Id, false, crlExtension ?? new CrlDistPoint(new[]
                {
                    new DistributionPoint(new DistributionPointName(new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, crlUrl))), null, null)
                }));
            }

            return generator.Generate(Signer(ica.PrivateKey));
        }

        /// <summary>A CRL from <paramref name="issuer"/> listing the given serial numbers, next updated in 7 days or at <paramref name="nextUpdate"/>.</summary>
        public static byte[] CreateCrl(TestIssuer issuer, DateTime? nextUpdate = null, params BigInteger[] revokedSerials)
        {
            var generator = new X509V2CrlGenerator();
            generator.SetIssuerDN(issuer.Certificate.SubjectDN);
            generator.SetThisUpdate(DateTime.UtcNow.AddDays(-1));
            generator.SetNextUpdate(nextUpdate ?? DateTime.UtcNow.AddDays(7));
            foreach (var serial in revokedSerials)
            {
                generator.AddCrlEntry(serial, DateTime.UtcNow.AddHours(-1), CrlReason.KeyCompromise);
            }

            return generator.Generate(Signer(issuer.PrivateKey)).GetEncoded();
        }

        // TCG PlatformConfiguration with one ComponentIdentifier (class 00020001, baseboard) whose
        // componentSerial [0] holds the device serial; componentRevision [1] follows it.
        private static Asn1Encodable PlatformConfiguration(string deviceSerial)
        {
            var componentClass = new DerSequence(new DerObjectIdentifier("2.23.133.18.3.1"), new DerOctetString(new byte[] { 0, 2, 0, 1 }));
            var component = new DerSequence(componentClass, new DerUtf8String("Test"), new DerUtf8String("Board"),
                new DerTaggedObject(false, 0, new DerUtf8String(deviceSerial)), new DerTaggedObject(false, 1, new DerUtf8String("1.0")));
            return new DerSequence(new DerTaggedObject(false, 0, new DerSequence(component)));
        }

        private static X509V3CertificateGenerator NewGenerator(X509Name subject, AsymmetricKeyParameter publicKey, TestIssuer? signer)
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(64, Random));
            generator.SetSubjectDN(subject);
            generator.SetIssuerDN(signer?.Certificate.SubjectDN ?? subject);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(20));
            generator.SetPublicKey(publicKey);
            generator.AddExtension(X509Extensions.SubjectKeyIdentifier, false, X509ExtensionUtilities.CreateSubjectKeyIdentifier(publicKey));
            generator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false,
                new AuthorityKeyIdentifier(X509ExtensionUtilities.CreateSubjectKeyIdentifier(signer?.Certificate.GetPublicKey() ?? publicKey).GetKeyIdentifier()));
            return generator;
        }

        private static ISignatureFactory Signer(AsymmetricKeyParameter privateKey) => new Asn1SignatureFactory("SHA256WITHRSA", privateKey, Random);

        private static AsymmetricCipherKeyPair NewKeyPair()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(Random, 2048));
            return generator.GenerateKeyPair();
        }
    }
}
