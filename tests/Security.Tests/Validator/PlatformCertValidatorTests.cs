/*
 * Checks the platform certificate validator and the revocation service with certificates built by
 * TestCertificates. Static fields build, once for the class, a root, an ICA, a second ICA sharing
 * the ICA's name but not its key, and an EK certificate from an unrelated CA. Each test then makes
 * a platform certificate that breaks one rule and checks the message. Revocation tests fetch CRLs
 * through FakeHttp, which answers from a dictionary of address to bytes instead of the network.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using IXVEVO.PlatformCertificate.Http.Wrapper;
using IXVEVO.PlatformCertificate.Util.Exceptions;
using IXVEVO.PlatformCertificate.Validator.Models;
using IXVEVO.PlatformCertificate.Validator.Services;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Xunit;

namespace Security.Tests.Validator
{
    public class PlatformCertValidatorTests
    {
        private const string Serial = "5CD1234XYZ";
        private static readonly (TestIssuer Root, TestIssuer Ica) Chain = TestCertificates.CreateRootAndIca();
        /// <summary>
        /// Same subject DN as Chain.Ica but a fresh key, so it passes name checks and fails key and
        /// signature checks.
        /// </summary>
        private static readonly TestIssuer OtherIca = TestCertificates.CreateCa("CN=Test ICA,O=Test", Chain.Root);
        /// <summary>
        /// The EK's issuer is outside the chain; serial 1001 is reused by the "other EK" case.
        /// </summary>
        private static readonly X509Certificate Ek = TestCertificates.CreateEkCertificate(TestCertificates.CreateCa("CN=Test TPM CA"), 1001);
        private static readonly byte[] EkBytes = Ek.GetEncoded();
        private static readonly byte[] IcaBytes = Chain.Ica.Certificate.GetEncoded();
        private static readonly byte[] RootBytes = Chain.Root.Certificate.GetEncoded();

        [Fact]
        public void ValidCertificate_PassesWithTheFullChain_AndWithTheIcaAlone()
        {
            var certificate = TestCertificates.CreatePlatformCertificate(Ek, Chain.Ica, Serial);
            using var validator = new PlatformCertValidatorService();

            Assert.True(validator.ValidatePlatformCertificate(certificate, EkBytes, IcaBytes, RootBytes).IsValid);
            // No root argument: validation against the ICA alone must still pass, here reported
            // through the result instead of thrown.
            Assert.True(validator.ValidatePlatformCertificate(certificate, EkBytes, IcaBytes, setValidityState: true).IsValid);
        }

        [Theory]
        [InlineData("expired", "has expired")]
        [InlineData("not yet valid", "is not yet valid")]
        [InlineData("other ICA key", "does not match ICA SKI")]
        [InlineData("other issuer DN", "does not match ICA Subject DN")]
        [InlineData("wrong signature", "signature verification failed")]
        [InlineData("other EK", "holder (EK) does not match")]
        public void EachRule_FailsOnItsOwnFault_ThrownOrReportedBySetValidityState(string fault, string expected)
        {
            var now = DateTime.UtcNow;
            // Each case changes one input: validity ending yesterday or starting tomorrow, the AKI
            // from OtherIca's key, the issuer name, the signing key with AKI and name kept from
            // Chain.Ica, or an EK with the same serial but another issuer.
            var certificate = fault switch
            {
                "expired" => TestCertificates.CreatePlatformCertificate(Ek, Chain.Ica, Serial, now.AddDays(-10), now.AddDays(-1)),
                "not yet valid" => TestCertificates.CreatePlatformCertificate(Ek, Chain.Ica, Serial, now.AddDays(1)),
                "other ICA key" => TestCertificates.CreatePlatformCertificate(Ek, OtherIca, Serial),
                "other issuer DN" => TestCertificates.CreatePlatformCertificate(Ek, Chain.Ica, Serial, issuerName: new X509Name("CN=Other ICA,O=Test")),
                "wrong signature" => TestCertificates.CreatePlatformCertificate(Ek, Chain.Ica with { PrivateKey = OtherIca.PrivateKey }, Serial),
                // Same serial number as the device EK, other issuer.
                _ => TestCertificates.CreatePlatformCertificate(TestCertificates.CreateEkCertificate(Chain.Ica, 1001), Chain.Ica, Serial)
            };
            using var validator = new PlatformCertValidatorService();

            var thrown = Assert.Throws<CertificateValidationException>(
                () => validator.ValidatePlatformCertificate(certificate, EkBytes, IcaBytes, setValidityState: false));
            // The same certificate is validated both ways; the reported error must equal the
            // thrown one word for word.
            var reported = validator.ValidatePlatformCertificate(certificate, EkBytes, IcaBytes, setValidityState: true);

            Assert.Contains(expected, thrown.GetErrorMessage());
            Assert.False(reported.IsValid);
            Assert.Equal(thrown.GetErrorMessage(), reported.ErrorMessage);
        }

        [Fact]
        public void FullChain_RejectsAnIcaTheRootDidNotIssue()
        {
            var certificate = TestCertificates.CreatePlatformCertificate(Ek, Chain.Ica, Serial);
            // Same DN as the real root but a new key, so only the ICA's AKI fails to match the
            // root.
            var otherRoot = TestCertificates.CreateCa("CN=Test Root CA,O=Test").Certificate.GetEncoded();
            using var validator = new PlatformCertValidatorService();

            var thrown = Assert.Throws<CertificateValidationException>(
                () => validator.ValidatePlatformCertificate(certificate, EkBytes, IcaBytes, otherRoot));
            Assert.Contains("ICA AKI", thrown.GetErrorMessage());
        }

        [Fact]
        public void Revocation_RejectsACertificateListedInTheCrlItNames()
        {
            const string url = "http://crl.test/ica.crl";
            var listed = TestCertificates.CreatePlatformCertificate(Ek, Chain.Ica, Serial, crlUrl: url);
            // Both name the same CRL URL; their random 64-bit serials differ, so only listed
            // appears in the CRL.
            var unlisted = TestCertificates.CreatePlatformCertificate(Ek, Chain.Ica, Serial, crlUrl: url);
            var http = new FakeHttp { [url] = TestCertificates.CreateCrl(Chain.Ica, null, listed.SerialNumber) };
            using var revocation = new CertificateRevocationService(http);
            // The chain service is given this revocation service, so validateRevocation goes
            // through the same FakeHttp.
            using var validator = new PlatformCertValidatorService(null, new CertificateChainValidationService(revocation));

            Assert.Equal(RevocationStatus.REVOKED, revocation.CheckCertificateRevocation(listed, Chain.Ica.Certificate).Status);
            Assert.Equal(RevocationStatus.PASSED, revocation.CheckCertificateRevocation(unlisted, Chain.Ica.Certificate).Status);
            Assert.True(validator.ValidatePlatformCertificate(unlisted, EkBytes, IcaBytes, RootBytes, validateRevocation: true).IsValid);
            var thrown = Assert.Throws<CertificateValidationException>(
                () => validator.ValidatePlatformCertificate(listed, EkBytes, IcaBytes, RootBytes, validateRevocation: true));
            Assert.Contains("is revoked", thrown.GetErrorMessage());
        }

        [Fact]
        public void Revocation_PassesWithoutDistributionPoint_AndIsUnavailableWhenTheCrlCannotBeFetched()
        {
            using var revocation = new CertificateRevocationService(new FakeHttp());

            // With no distribution point extension there is nothing to check, which counts as
            // passed.
            Assert.Equal(RevocationStatus.PASSED,
                revocation.CheckCertificateRevocation(TestCertificates.CreatePlatformCertificate(Ek, Chain.Ica, Serial), Chain.Ica.Certificate).Status);
            // The URL has no entry in FakeHttp, so the fetch faults with WebException and the
            // status is unavailable rather than revoked.
            Assert.Equal(RevocationStatus.UNAVAILABLE,
                revocation.CheckCertificateRevocation(TestCertificates.CreatePlatformCertificate(Ek, Chain.Ica, Serial, crlUrl: "http://crl.test/none.crl"), Chain.Ica.Certificate).Status);
        }

        [Theory]
        [InlineData("signed by another key")]
        [InlineData("out of date")]
        [InlineData("distribution points not a sequence")]
        [InlineData("distribution point not parsable")]
        public void Revocation_IsUnavailable_ForAnUntrustedCrlOrAMalformedExtension(string fault)
        {
            const string url = "http://crl.test/ica.crl";
            // The two malformed cases put a UTF8String, or a sequence holding only an integer,
            // into the extension; the others carry a proper URL.
            var certificate = fault switch
            {
                "distribution points not a sequence" => TestCertificates.CreatePlatformCertificate(Ek, Chain.Ica, Serial, crlExtension: new DerUtf8String(url)),
                "distribution point not parsable" => TestCertificates.CreatePlatformCertificate(Ek, Chain.Ica, Serial, crlExtension: new DerSequence(new DerInteger(1))),
                _ => TestCertificates.CreatePlatformCertificate(Ek, Chain.Ica, Serial, crlUrl: url)
            };
            // The other ICA has the same name as the certificate's issuer; neither CRL lists the certificate.
            var crl = fault == "out of date"
                ? TestCertificates.CreateCrl(Chain.Ica, DateTime.UtcNow.AddHours(-1))
                : TestCertificates.CreateCrl(OtherIca);
            using var revocation = new CertificateRevocationService(new FakeHttp { [url] = crl });

            // No CRL lists the certificate, yet each case must end as unavailable, not passed:
            // OtherIca's CRL fails its signature under Chain.Ica's key, and the other expired an
            // hour ago.
            Assert.Equal(RevocationStatus.UNAVAILABLE, revocation.CheckCertificateRevocation(certificate, Chain.Ica.Certificate).Status);
        }

        /// <summary>Serves the CRLs it holds by address; any other address fails as an unreachable server would.</summary>
        private sealed class FakeHttp : Dictionary<string, byte[]>, IHttpClientWrapper
        {
            /// <summary>
            /// A missing address yields a faulted task, so callers see the WebException when
            /// awaiting, as with a failed request.
            /// </summary>
            public Task<byte[]> GetByteArrayAsync(string requestUri) => TryGetValue(requestUri, out var body)
                ? Task.FromResult(body)
                : Task.FromException<byte[]>(new WebException("Unable to connect to " + requestUri));

            /// <summary>
            /// Holds nothing to release; present to satisfy IHttpClientWrapper.
            /// </summary>
            public void Dispose()
            {
            }
        }
    }
}
