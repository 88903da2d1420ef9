/*
 * Checks that a platform attribute certificate chains up through an ICA certificate to a Root CA.
 * It throws CertificateValidationException at the first failed check instead of returning a
 * failure result. ValidateChain parses the ICA and Root CA bytes, then checks the root, the ICA
 * and the platform certificate in that order. Each level checks its validity period, matches its
 * AKI against the issuer's SKI, compares the issuer DN with the issuer's subject DN, verifies the
 * signature with the issuer's public key and can optionally run a CRL check through the revocation
 * service. ValidateAgainstIca runs only the platform-level checks, with revocation off. Key
 * identifiers are compared as hyphenated hex strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.PlatformCertificate.Registry.Constants;
using IXVEVO.PlatformCertificate.Util.Exceptions;
using IXVEVO.PlatformCertificate.Util.Extensions;
using IXVEVO.PlatformCertificate.Validator.Models;
using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Logging.Adapters;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

namespace IXVEVO.PlatformCertificate.Validator.Services
{
    /// <summary>
    ///     Service for validating certificate chains
    /// </summary>
    public class CertificateChainValidationService : ICertificateChainValidationService, IDisposable
    {
        /// <summary>
        /// Revocation checker, consulted only when a caller asks for revocation; it is either
        /// injected or created in the constructor.
        /// </summary>
        private readonly ICertificateRevocationService _crlRevocationService;
        /// <summary>
        /// True only when the constructor created _crlRevocationService itself; Dispose(bool)
        /// releases it only then, so an injected service stays owned by its caller.
        /// </summary>
        private readonly bool _ownsCrlService;
        private readonly ILoggerAdapter _logger;

        /// <summary>
        ///     Initializes a new instance of the <see cref="CertificateChainValidationService" /> class
        /// </summary>
        /// <param name="crlRevocationService">The CRL revocation service</param>
        /// <param name="logger">The logger adapter</param>
        public CertificateChainValidationService(ICertificateRevocationService crlRevocationService = null, ILoggerAdapter logger = null)
        {
            // With no service injected, a new CertificateRevocationService is built with its
            // default HTTP client and the same logger, which may be null because that service
            // substitutes its own null logger.
            _crlRevocationService = crlRevocationService ?? new CertificateRevocationService(null, logger);
            _ownsCrlService = crlRevocationService == null;
            // A null logger becomes NullLoggerAdapter.Instance, so the logging calls below never
            // need a null check.
            _logger = logger ?? NullLoggerAdapter.Instance;
        }

        /// <summary>
        ///     Validates the platform certificate chain ensuring that all certificates are properly linked and valid with ICA and Root CA certificates as input
        /// </summary>
        /// <param name="platformCertificate">The platform certificate</param>
        /// <param name="icaCertificateBytes">The ICA certificate</param>
        /// <param name="rootCaCertificateBytes">The Root CA certificate</param>
        /// <param name="validateRevocation">Whether to check each certificate against its CRL list</param>
        /// <returns>The validation result</returns>
        public CertificateValidationResult ValidateChain(X509V2AttributeCertificate platformCertificate, byte[] icaCertificateBytes, byte[] rootCaCertificateBytes, bool validateRevocation = false)
        {
            _logger.Information("Starting certificate chain validation");

            // Only the two issuer certificates are parsed here from raw bytes; the platform
            // certificate arrives already parsed.
            var parser = new X509CertificateParser();
            var ica = parser.ReadCertificate(icaCertificateBytes);
            var rootCa = parser.ReadCertificate(rootCaCertificateBytes);

            // Root is checked before the ICA, and the ICA before the platform certificate. The
            // first failing check throws, so later levels are not examined and the error always
            // names the highest failing level.
            ValidateRootCa(rootCa, validateRevocation);
            ValidateIca(ica, rootCa, validateRevocation);
            ValidatePlatformCertificateInChain(platformCertificate, ica, validateRevocation);

            _logger.Information("Certificate chain validation completed successfully");
            // Reached only when no check threw, so this method only ever returns the all-true
            // result; failures reach callers as CertificateValidationException.
            return new CertificateValidationResult(true, true, true, null);
        }

        /// <summary>
        ///     Validates the platform certificate against its issuing ICA only: validity period, AKI/SKI, issuer DN and signature
        /// </summary>
        /// <param name="platformCertificate">The platform certificate</param>
        /// <param name="icaCertificateBytes">The ICA certificate</param>
        /// <returns>The validation result</returns>
        public CertificateValidationResult ValidateAgainstIca(X509V2AttributeCertificate platformCertificate, byte[] icaCertificateBytes)
        {
            // Runs the platform-level checks alone with revocation left at its default of false,
            // so the ICA itself is not checked for validity period, linkage to a root, or
            // revocation.
            ValidatePlatformCertificateInChain(platformCertificate, new X509CertificateParser().ReadCertificate(icaCertificateBytes));
            return new CertificateValidationResult(true, true, true, null);
        }

        /// <summary>
        ///     Validates the root CA
        /// </summary>
        /// <param name="rootCa">The root CA certificate</param>
        /// <param name="validateRevocation">Whether to check the certificate against its CRL list</param>
        private void ValidateRootCa(X509Certificate rootCa, bool validateRevocation = false)
        {
            // A root CA is treated as self-issued, so its own AKI, when present, must equal its
            // own SKI.
            EnsureCertificateActive(rootCa.NotBefore, rootCa.NotAfter, "Root CA");

            var rootSubjectKeyId = GetSubjectKeyIdentifier(rootCa);
            var rootAuthorityKeyId = GetAuthorityKeyIdentifier(rootCa);

            // Passes when the SKI and AKI strings are equal, or when the SKI is present and the
            // AKI is absent or carries no key identifier. Example: SKI "0A-1B" with no AKI passes,
            // and SKI "0A-1B" with AKI "0C-2D" throws. No SKI and no AKI also throws, because the
            // SKI reader returns an empty string, the AKI reader returns null, and those are not
            // equal.
            if (!string.Equals(rootSubjectKeyId, rootAuthorityKeyId, StringComparison.Ordinal) &&
                !(!string.IsNullOrEmpty(rootSubjectKeyId) && string.IsNullOrEmpty(rootAuthorityKeyId)))
            {
                throw CertificateValidationException.CertificateAuthorityInvalid(
                    $"Root CA SKI ({rootSubjectKeyId}) does not match AKI ({rootAuthorityKeyId})", InternalErrorOpCodes.RootCaNotValid);
            }

            if (validateRevocation)
            {
                // The root is passed as its own issuer, so its CRL must be named and signed by the
                // root itself. Only REVOKED throws; PASSED and UNAVAILABLE both let validation
                // continue.
                var revocationResult = _crlRevocationService.CheckCertificateRevocation(rootCa, rootCa);
                if (revocationResult.Status == RevocationStatus.REVOKED)
                {
                    throw CertificateValidationException.CertificateAuthorityInvalid($"Root CA certificate is revoked: {revocationResult.Message}", InternalErrorOpCodes.RootCaNotValid);
                }
            }
        }

        /// <summary>
        ///     Validates the ICA
        /// </summary>
        /// <param name="ica">The ICA certificate</param>
        /// <param name="rootCa">The root CA certificate</param>
        /// <param name="validateRevocation">Whether to check the certificate against its CRL list</param>
        private void ValidateIca(X509Certificate ica, X509Certificate rootCa, bool validateRevocation = false)
        {
            // Checks run in order: validity period, key linkage, name linkage, signature, then
            // revocation. The first mismatch throws.
            EnsureCertificateActive(ica.NotBefore, ica.NotAfter, "ICA");

            var icaAuthorityKeyId = GetAuthorityKeyIdentifier(ica);
            var rootSubjectKeyId  = GetSubjectKeyIdentifier(rootCa);

            // This is an ordinal comparison of hyphenated hex strings. A missing ICA AKI (null)
            // never matches, even against a root without an SKI (empty string).
            if (!string.Equals(icaAuthorityKeyId, rootSubjectKeyId, StringComparison.Ordinal))
            {
                throw CertificateValidationException.ChainValidationFailed(
                    $"ICA AKI ({icaAuthorityKeyId}) does not match Root CA SKI ({rootSubjectKeyId})", InternalErrorOpCodes.InvalidCertificateChain);
            }

            // Root subject and ICA issuer must hold the same comma-separated parts, in any order;
            // see IsValidDn.
            if (!IsValidDn(rootCa.SubjectDN.ToString(), ica.IssuerDN.ToString()))
            {
                throw CertificateValidationException.ChainValidationFailed(
                    $"ICA Issuer DN ({ica.IssuerDN}) does not match Root CA Subject DN ({rootCa.SubjectDN})", InternalErrorOpCodes.InvalidCertificateChain);
            }

            // Key identifiers and DNs are values written inside the certificate; only this
            // signature check ties the ICA to the root's actual public key.
            VerifyCertificateSignature(ica, rootCa);

            if (validateRevocation)
            {
                // The root is the expected CRL issuer for the ICA. As for the root, UNAVAILABLE
                // does not fail the chain.
                var revocationResult = _crlRevocationService.CheckCertificateRevocation(ica, rootCa);
                if (revocationResult.Status == RevocationStatus.REVOKED)
                {
                    throw CertificateValidationException.ChainValidationFailed($"ICA certificate is revoked: {revocationResult.Message}", InternalErrorOpCodes.InvalidCertificateChain);
                }
            }
        }

        /// <summary>
        ///     Validates the platform certificate in the chain
        /// </summary>
        /// <param name="platformCertificate">The platform certificate</param>
        /// <param name="ica">The ICA certificate</param>
        /// <param name="validateRevocation">Whether to check the certificate against its CRL list</param>
        private void ValidatePlatformCertificateInChain(X509V2AttributeCertificate platformCertificate, X509Certificate ica, bool validateRevocation = false)
        {
            // The attribute certificate carries its own NotBefore and NotAfter, which are checked
            // the same way as at the X.509 levels.
            EnsureCertificateActive(platformCertificate.NotBefore, platformCertificate.NotAfter, "Platform certificate");
            
            var icaSubjectKeyId          = GetSubjectKeyIdentifier(ica);
            // Uses the attribute-certificate overload of GetAuthorityKeyIdentifier. It returns
            // null when the extension or its key identifier is missing, and null never equals the
            // ICA SKI.
            var platformAuthorityKeyId   = GetAuthorityKeyIdentifier(platformCertificate);
            
            if (!string.Equals(icaSubjectKeyId, platformAuthorityKeyId, StringComparison.Ordinal))
            {
                throw CertificateValidationException.ChainValidationFailed(
                    $"Platform cert AKI ({platformAuthorityKeyId}) does not match ICA SKI ({icaSubjectKeyId})", InternalErrorOpCodes.InvalidCertificateChain);
            }

            // An attribute certificate's issuer can list several names; only the first principal
            // is compared with the ICA subject DN.
            var platformIssuerDn = platformCertificate.Issuer.GetPrincipals()[0].ToString();
            if (!IsValidDn(ica.SubjectDN.ToString(), platformIssuerDn))
            {
                throw CertificateValidationException.ChainValidationFailed(
                    $"Platform cert Issuer DN ({platformIssuerDn}) does not match ICA Subject DN ({ica.SubjectDN})", InternalErrorOpCodes.InvalidCertificateChain);
            }

            // Resolves to the X509V2AttributeCertificate overload of VerifyCertificateSignature
            // because of the argument's static type.
            VerifyCertificateSignature(platformCertificate, ica);

            if (validateRevocation)
            {
                // The ICA is the expected CRL issuer for the platform certificate; only REVOKED
                // throws.
                var revocationResult = _crlRevocationService.CheckCertificateRevocation(platformCertificate, ica);
                if (revocationResult.Status == RevocationStatus.REVOKED)
                {
                    throw CertificateValidationException.ChainValidationFailed($"Platform certificate is revoked: {revocationResult.Message}", InternalErrorOpCodes.InvalidCertificateChain);
                }
            }
        }

        /// <summary>
        ///     Verifies if the certificate was signed with the issuer certificate
        /// </summary>
        /// <param name="certificate">The certificate</param>
        /// <param name="issuerCertificate">The issuer certificate</param>
        private static void VerifyCertificateSignature(X509Certificate certificate, X509Certificate issuerCertificate)
        {
            // Verify signals a bad signature or an unusable key by throwing. Any exception is
            // turned into a ChainValidationFailed error that names the certificate's subject.
            try
            {
                certificate.Verify(issuerCertificate.GetPublicKey());
            }
            catch (Exception e)
            {
                throw CertificateValidationException.ChainValidationFailed(
                    $"Certificate signature verification failed for subject {certificate.SubjectDN}: {e.GetInnermostMessage()}", InternalErrorOpCodes.InvalidCertificateChain);
            }
        }

        /// <summary>
        ///     Verifies if the attribute certificate was signed with the issuer certificate
        /// </summary>
        /// <param name="certificate">The attribute certificate</param>
        /// <param name="issuerCertificate">The issuer certificate</param>
        private static void VerifyCertificateSignature(X509V2AttributeCertificate certificate, X509Certificate issuerCertificate)
        {
            // Same wrapping as the X.509 overload, but the message identifies the attribute
            // certificate by its serial number.
            try
            {
                certificate.Verify(issuerCertificate.GetPublicKey());
            }
            catch (Exception e)
            {
                throw CertificateValidationException.ChainValidationFailed(
                    $"Platform certificate signature verification failed for serial {certificate.SerialNumber}: {e.GetInnermostMessage()}", InternalErrorOpCodes.InvalidCertificateChain);
            }
        }

        /// <summary>
        ///     Gets the Subject Key Identifier from the certificate
        /// </summary>
        /// <param name="certificate">The certificate</param>
        /// <returns>The subject key identifier</returns>
        private string GetSubjectKeyIdentifier(X509Certificate certificate)
        {
            try
            {
                // GetExtensionValue yields the extension's OCTET STRING wrapper; its octets hold
                // the DER SubjectKeyIdentifier that is parsed next.
                var extension = certificate.GetExtensionValue(new DerObjectIdentifier(X509Extensions.SubjectKeyIdentifier.Id));
                if (extension == null)
                    return string.Empty;

                var expandedExtension = SubjectKeyIdentifier.GetInstance(new Asn1InputStream(extension.GetOctets()).ReadObject());

                var keyId = expandedExtension.GetKeyIdentifier();
                // Formats the bytes as uppercase hyphen-separated hex; for example, bytes 0x0A,
                // 0x1B give "0A-1B". AKIs use the same format, so the strings compare directly.
                return BitConverter.ToString(keyId);
            }
            catch (Exception e)
            {
                // A parse failure is logged at verbose level and reported exactly like a missing
                // extension: as an empty string.
                _logger.Verbose("Failed to extract Subject Key Identifier: {Message}", e.GetInnermostMessage());
                return string.Empty;
            }
        }

        /// <summary>
        ///     Gets the Authority Key Identifier from the certificate
        /// </summary>
        /// <param name="certificate">The certificate</param>
        /// <returns>The authority key identifier</returns>
        private string GetAuthorityKeyIdentifier(X509Certificate certificate)
        {
            try
            {
                var extension = certificate.GetExtensionValue(new DerObjectIdentifier(X509Extensions.AuthorityKeyIdentifier.Id));
                // Returns null rather than the empty string used for a missing SKI, so an absent
                // AKI and an absent SKI never compare equal.
                if (extension == null)
                    return null;

                var expandedExtension = AuthorityKeyIdentifier.GetInstance(new Asn1InputStream(extension.GetOctets()).ReadObject());
                // An AKI may identify the issuer only by name and serial number; in that case
                // there is no key identifier and the result is null.
                var keyIdentifier = expandedExtension.GetKeyIdentifier();
                return keyIdentifier == null ? null : BitConverter.ToString(keyIdentifier);
            }
            catch (Exception e)
            {
                _logger.Verbose("No authority key identifier found: {Message}", e.GetInnermostMessage());
                return null;
            }
        }

        /// <summary>
        ///     Gets the Authority Key Identifier from the attribute certificate
        /// </summary>
        /// <param name="certificate">The certificate</param>
        /// <returns>The authority key identifier</returns>
        private string GetAuthorityKeyIdentifier(X509V2AttributeCertificate certificate)
        {
            try
            {
                // Same parsing as the X.509 overload, but reading the extension from the attribute
                // certificate.
                var extension = certificate.GetExtensionValue(new DerObjectIdentifier(X509Extensions.AuthorityKeyIdentifier.Id));
                if (extension == null)
                    return null;

                var expandedExtension = AuthorityKeyIdentifier.GetInstance(new Asn1InputStream(extension.GetOctets()).ReadObject());
                var keyIdentifier = expandedExtension.GetKeyIdentifier();
                return keyIdentifier == null ? null : BitConverter.ToString(keyIdentifier);
            }
            catch (Exception e)
            {
                _logger.Verbose("No authority key identifier found on attribute certificate: {Message}", e.GetInnermostMessage());
                return null;
            }
        }

        /// <summary>
        ///     Ensures the certificate is currently valid.
        /// </summary>
        /// <param name="notBefore">The certificate's valid-from timestamp (UTC)</param>
        /// <param name="notAfter">The certificate's valid-until timestamp (UTC)</param>
        /// <param name="certificateName">Friendly name used in error messages</param>
        private static void EnsureCertificateActive(DateTime notBefore, DateTime notAfter, string certificateName)
        {
            // Both bounds are inclusive: a current time exactly equal to NotBefore or NotAfter
            // passes.
            var currentTimeUtc = DateTime.UtcNow;

            if (currentTimeUtc < notBefore)
            {
                throw CertificateValidationException.ValidationFailed(
                    $"{certificateName} is not yet valid. Valid from {notBefore}", InternalErrorOpCodes.CertificateValidityPeriodInvalid);
            }

            if (currentTimeUtc > notAfter)
            {
                throw CertificateValidationException.ValidationFailed(
                    $"{certificateName} has expired on {notAfter}", InternalErrorOpCodes.CertificateValidityPeriodInvalid);
            }
        }

        /// <summary>
        ///     Checks if the DNs are the same, regardless of casing or order
        /// </summary>
        /// <param name="expectedDn">The expected certificate DN</param>
        /// <param name="actualDn">The actual certificate DN</param>
        /// <returns>Whether they are the same</returns>
        private static bool IsValidDn(string expectedDn, string actualDn)
        {
            // Compares the parts as sets plus a length check. Order is ignored, but matching is
            // case-sensitive and each trimmed part must match exactly. Example: "CN=A, O=B" and
            // "O=B,CN=A" match, while "CN=A, O=B" and "cn=a, O=B" do not.
            var expectedParts = SplitDn(expectedDn);
            var actualParts = SplitDn(actualDn);

            // The equal-count check plus both Except checks means duplicates are only counted, not
            // matched: [A, A, B] and [A, B, B] still compare equal.
            return expectedParts.Count == actualParts.Count && !expectedParts.Except(actualParts).Any() && !actualParts.Except(expectedParts).Any();
        }

        /// <summary>
        ///     Handles splitting the certificate DN on commas, for comparison
        /// </summary>
        /// <param name="dn">The original certificate DN</param>
        /// <returns>Split certificate DN</returns>
        private static List<string> SplitDn(string dn)
        {
            // A null or empty DN gives no parts, so two empty DNs compare equal.
            if (string.IsNullOrEmpty(dn))
                return new List<string>();

            var parts = new List<string>(dn.Split(','));
            for (var i = 0; i < parts.Count; i++)
            {
                // Trimming removes the space that DN formatting places after each comma, so "CN=A,
                // O=B" and "CN=A,O=B" yield the same parts.
                parts[i] = parts[i].Trim();
            }

            return parts;
        }

        /// <summary>
        ///     Releases resources used by this instance
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///     Releases resources used by this instance
        /// </summary>
        /// <param name="disposing">Whether to dispose managed resources</param>
        protected virtual void Dispose(bool disposing)
        {
            // Only a revocation service created in the constructor is released; an injected one is
            // left to its caller.
            if (disposing && _ownsCrlService)
            {
                _crlRevocationService.Dispose();
            }
        }
    }
}
