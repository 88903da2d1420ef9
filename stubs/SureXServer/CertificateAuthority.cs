// Stand-in for the Sure X cloud service's certificate authority: a root CA and an intermediate CA (RSA-2048,
// SHA256withRSA) kept in the state folder (root.cer/root.key, ica.cer/ica.key, created on first start), and the
// X.509 v2 platform attribute certificates (TCG Platform Certificate Profile) the ICA issues for an EK certificate.
using System;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace SureXServer
{
    /// <summary>
    /// The root and intermediate CA of the service.
    /// </summary>
    internal sealed class CertificateAuthority
    {
        /// <summary>TCG platform configuration (v2) attribute.</summary>
        private const string PlatformConfigurationOid = "2.23.133.5.1.7.2";

        /// <summary>TCG component class registry.</summary>
        private const string ComponentClassRegistryOid = "2.23.133.18.3.1";

        private readonly SecureRandom _random;
        private readonly AsymmetricKeyParameter _icaKey;

        private CertificateAuthority(SecureRandom random, X509Certificate root, X509Certificate ica, AsymmetricKeyParameter icaKey)
        {
            _random = random;
            Root = root;
            Ica = ica;
            _icaKey = icaKey;
        }

        /// <summary>The root CA certificate.</summary>
        public X509Certificate Root { get; }

        /// <summary>The intermediate CA certificate, issuer of platform certificates.</summary>
        public X509Certificate Ica { get; }

        /// <summary>
        /// Loads the CA from <paramref name="stateDir"/>, creating the root and ICA there on first use.
        /// </summary>
        public static CertificateAuthority Open(string stateDir, SecureRandom random)
        {
            Directory.CreateDirectory(stateDir);
            var rootPath = Path.Combine(stateDir, "root.cer");
            var icaPath = Path.Combine(stateDir, "ica.cer");
            if (!File.Exists(rootPath) || !File.Exists(icaPath))
            {
                var rootPair = NewKeyPair(random);
                var rootName = new X509Name("CN=Sure X Stand-in Root CA,O=Stand-in");
                var root = IssueCa(rootName, rootPair.Public, rootName, rootPair.Public, rootPair.Private, -1, random);
                var icaPair = NewKeyPair(random);
                var ica = IssueCa(new X509Name("CN=Sure X Stand-in Platform ICA,O=Stand-in"), icaPair.Public, rootName, rootPair.Public,
                    rootPair.Private, 0, random);
                File.WriteAllBytes(Path.Combine(stateDir, "root.key"), PrivateKeyInfoFactory.CreatePrivateKeyInfo(rootPair.Private).GetDerEncoded());
                File.WriteAllBytes(Path.Combine(stateDir, "ica.key"), PrivateKeyInfoFactory.CreatePrivateKeyInfo(icaPair.Private).GetDerEncoded());
                File.WriteAllBytes(rootPath, root.GetEncoded());
                File.WriteAllBytes(icaPath, ica.GetEncoded());
            }

            var parser = new X509CertificateParser();
            return new CertificateAuthority(random,
                parser.ReadCertificate(File.ReadAllBytes(rootPath)),
                parser.ReadCertificate(File.ReadAllBytes(icaPath)),
                PrivateKeyFactory.CreateKey(File.ReadAllBytes(Path.Combine(stateDir, "ica.key"))));
        }

        /// <summary>
        /// Issues the platform attribute certificate for the device whose EK certificate is <paramref name="ekCertificate"/>:
        /// holder = (EK issuer, EK serial), issuer = ICA subject, one platform configuration attribute whose first
        /// component (class 00020001) carries <paramref name="serialNumber"/> as its componentSerial.
        /// </summary>
        public byte[] IssuePlatformCertificate(X509Certificate ekCertificate, string serialNumber)
        {
            var component = new DerSequence(
                new DerSequence(new DerObjectIdentifier(ComponentClassRegistryOid), new DerOctetString(new byte[] { 0, 2, 0, 1 })),
                new DerUtf8String("Stand-in"),
                new DerUtf8String("Stand-in Platform"),
                new DerTaggedObject(false, 0, new DerUtf8String(serialNumber)),
                new DerTaggedObject(false, 1, new DerUtf8String("1.0")));
            var platformConfiguration = new DerSequence(new DerTaggedObject(false, 0, new DerSequence(component)));

            var generator = new X509V2AttributeCertificateGenerator();
            generator.SetHolder(new AttributeCertificateHolder(ekCertificate.IssuerDN, ekCertificate.SerialNumber));
            generator.SetIssuer(new AttributeCertificateIssuer(Ica.SubjectDN));
            generator.SetSerialNumber(NewSerial(_random));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(10));
            generator.AddAttribute(new X509Attribute(PlatformConfigurationOid, platformConfiguration));
            generator.AddExtension(X509Extensions.AuthorityKeyIdentifier.Id, false,
                new AuthorityKeyIdentifier(SubjectKeyIdentifier.GetInstance(Ica.GetExtensionParsedValue(X509Extensions.SubjectKeyIdentifier)).GetKeyIdentifier()));
            return generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", _icaKey, _random)).GetEncoded();
        }

        private static AsymmetricCipherKeyPair NewKeyPair(SecureRandom random)
        {
            var generator = GeneratorUtilities.GetKeyPairGenerator("RSA");
            generator.Init(new KeyGenerationParameters(random, 2048));
            return generator.GenerateKeyPair();
        }

        private static X509Certificate IssueCa(X509Name subject, AsymmetricKeyParameter subjectKey, X509Name issuer,
            AsymmetricKeyParameter issuerPublicKey, AsymmetricKeyParameter issuerKey, int pathLength, SecureRandom random)
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(NewSerial(random));
            generator.SetSubjectDN(subject);
            generator.SetIssuerDN(issuer);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(20));
            generator.SetPublicKey(subjectKey);
            generator.AddExtension(X509Extensions.BasicConstraints, true, pathLength < 0 ? new BasicConstraints(true) : new BasicConstraints(pathLength));
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign));
            generator.AddExtension(X509Extensions.SubjectKeyIdentifier, false, X509ExtensionUtilities.CreateSubjectKeyIdentifier(subjectKey));
            generator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false,
                new AuthorityKeyIdentifier(X509ExtensionUtilities.CreateSubjectKeyIdentifier(issuerPublicKey).GetKeyIdentifier()));
            return generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", issuerKey, random));
        }

        private static BigInteger NewSerial(SecureRandom random) => new BigInteger(64, random).Add(BigInteger.One);
    }
}
