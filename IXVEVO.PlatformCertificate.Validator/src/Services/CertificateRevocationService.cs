/*
 * Decides whether a certificate is revoked by reading its CRL Distribution Points extension,
 * downloading the first CRL it can reach over HTTP, and checking that CRL. Both public overloads
 * follow the same path. They collect URI distribution points and try them in order. They then
 * parse the CRL, require it to be named and signed by the given issuer, look up the serial number
 * and require the CRL to be current. Results are PASSED, REVOKED or UNAVAILABLE, and every
 * exception along the way is caught and reported as UNAVAILABLE instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using IXVEVO.PlatformCertificate.Http.Wrapper;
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
    ///     Service for checking certificate revocation status using Certificate Revocation Lists (CRL).
    /// </summary>
    public class CertificateRevocationService : ICertificateRevocationService, IDisposable
    {
        /// <summary>
        /// Used only by DownloadCrlData; it is either injected or built in the constructor.
        /// </summary>
        private readonly IHttpClientWrapper _httpClient;
        /// <summary>
        /// True only when the constructor built the HTTP client itself; Dispose(bool) disposes only
        /// that client.
        /// </summary>
        private readonly bool _ownsHttpClient;
        private readonly ILoggerAdapter _logger;

        /// <summary>
        ///     Initializes a new instance of the <see cref="CertificateRevocationService" /> class.
        /// </summary>
        /// <param name="httpClient">Optional HTTP client for downloading CRLs. If not provided, will use the default HTTP implementation.</param>
        /// <param name="logger">Optional logger adapter for logging.</param>
        public CertificateRevocationService(IHttpClientWrapper httpClient = null, ILoggerAdapter logger = null)
        {
            _logger = logger ?? NullLoggerAdapter.Instance;

            // x-release-please-start-version
            _ownsHttpClient = httpClient == null;
            // The default client sends a fixed User-Agent header on every CRL download.
            httpClient      = httpClient ?? new HttpClientWrapper(new HttpClient
                                                                  {
                                                                      DefaultRequestHeaders =
                                                                      {
                                                                          { "User-Agent", "IXVEVO.PlatformCertificate.Client/1.0" }
                                                                      }
                                                                  });
            // x-release-please-end

            _httpClient = httpClient;
    }

        /// <summary>
        ///     Checks if an X.509 platform certificate has been revoked by examining its CRL distribution points.
        ///     This method takes an X.509 v2 attribute certificate parameter.
        /// </summary>
        /// <param name="certificate">The X.509 v2 attribute certificate to check for revocation.</param>
        /// <param name="issuerCertificate">The certificate of the issuer, whose key must have signed the CRL.</param>
        /// <returns>A RevocationResult that includes the revocation status, any context, and any error messages</returns>
        public RevocationResult CheckCertificateRevocation(X509V2AttributeCertificate certificate, X509Certificate issuerCertificate)
        {
            try
            {
                // GetCrlDistributionPoints rethrows read and parse errors, and they end up in the
                // catch below as UNAVAILABLE.
                var distributionPoints = GetCrlDistributionPoints(certificate);
                // A certificate without a CRL Distribution Points extension cannot be checked and
                // is reported as PASSED, not UNAVAILABLE.
                if (distributionPoints.Count == 0)
                {
                    _logger.Verbose("No CRL Distribution Points found — certificate is not enrolled in CRL checking, treating as passed");
                    return new RevocationResult(RevocationStatus.PASSED);
                }

                // The URL that served the CRL is discarded; only the bytes are used.
                var (crlData, _) = DownloadCrlData(distributionPoints);
                // Null means every URL either failed or returned no bytes.
                if (crlData == null)
                {
                    var unavailableMessage = "CRL data is unavailable for platform certificate — treating revocation status as unavailable";
                    _logger.Warning(unavailableMessage);
                    return new RevocationResult(RevocationStatus.UNAVAILABLE, unavailableMessage);
                }

                // The issuer certificate supplies both the name the CRL must carry and the key
                // that must have signed it.
                return IsCertificateRevoked(certificate.SerialNumber, crlData, issuerCertificate);
            }
            catch (Exception e)
            {
                var message = e.GetInnermostMessage();
                _logger.Warning("Unexpected error during CRL revocation check: {Message}", message);
                return new RevocationResult(RevocationStatus.UNAVAILABLE, message);
            }
        }

        /// <summary>
        ///     Checks if an X.509 platform certificate has been revoked by examining its CRL distribution points.
        ///     This method takes an X.509 certificate parameter.
        /// </summary>
        /// <param name="certificate">The X.509 certificate to check for revocation.</param>
        /// <param name="issuerCertificate">The certificate of the issuer, whose key must have signed the CRL.</param>
        /// <returns>A RevocationResult that includes the revocation status, any context, and any error messages</returns>
        public RevocationResult CheckCertificateRevocation(X509Certificate certificate, X509Certificate issuerCertificate)
        {
            // Same steps as the attribute-certificate overload; GetCrlDistributionPoints accepts
            // both certificate types through their common X509ExtensionBase base.
            try
            {
                var distributionPoints = GetCrlDistributionPoints(certificate);
                if (distributionPoints.Count == 0)
                {
                    _logger.Verbose("No CRL Distribution Points found — certificate is not enrolled in CRL checking, treating as passed");
                    return new RevocationResult(RevocationStatus.PASSED);
                }

                var (crlData, _) = DownloadCrlData(distributionPoints);
                if (crlData == null)
                {
                    var unavailableMessage = "CRL data is unavailable for platform certificate — treating revocation status as unavailable";
                    _logger.Warning(unavailableMessage);
                    return new RevocationResult(RevocationStatus.UNAVAILABLE, unavailableMessage);
                }

                return IsCertificateRevoked(certificate.SerialNumber, crlData, issuerCertificate);
            }
            catch (Exception e)
            {
                var message = e.GetInnermostMessage();
                _logger.Warning("Unexpected error during CRL revocation check: {Message}", message);
                return new RevocationResult(RevocationStatus.UNAVAILABLE, message);
            }
        }

        /// <summary>
        ///     Checks if a certificate is revoked by examining the CRL data.
        /// </summary>
        /// <param name="serialNumber">The serial number of the certificate to check.</param>
        /// <param name="crlData">The CRL data to check against.</param>
        /// <param name="issuerCertificate">The certificate of the issuer, whose name and key the CRL must carry.</param>
        /// <returns>A RevocationResult that includes the revocation status, any context, and any error messages</returns>
        private RevocationResult IsCertificateRevoked(Org.BouncyCastle.Math.BigInteger serialNumber, byte[] crlData, X509Certificate issuerCertificate)
        {
            try
            {
                // A malformed CRL throws here and is reported as UNAVAILABLE by the catch below.
                var crl     = new X509Crl(crlData);
                // A CRL from a different issuer cannot vouch for this certificate; the mismatch is
                // thrown and becomes UNAVAILABLE, not REVOKED.
                if (!crl.IssuerDN.Equivalent(issuerCertificate.SubjectDN))
                    throw new InvalidOperationException($"CRL issuer {crl.IssuerDN} is not the certificate issuer {issuerCertificate.SubjectDN}");
                // Verify throws when the CRL was not signed with the issuer's key, and that also
                // ends as UNAVAILABLE.
                crl.Verify(issuerCertificate.GetPublicKey());
                // The lookup is by serial number alone; the issuer name and signature checks above
                // are what tie the CRL to this issuer.
                var revoked = crl.GetRevokedCertificate(serialNumber);

                // A listed serial is reported as REVOKED before the freshness check, so a CRL past
                // its next-update time can still report a revocation.
                if (revoked != null)
                {
                    var message = $"Platform certificate with serial {serialNumber} is revoked";
                    _logger.Warning(message);
                    return new RevocationResult(RevocationStatus.REVOKED, message);
                }

                // For a serial that is not listed, the CRL must have a next-update time that has
                // not yet passed; otherwise the result is UNAVAILABLE. Example: a next update one
                // hour ago gives UNAVAILABLE, while a next update tomorrow gives PASSED.
                if (crl.NextUpdate == null || crl.NextUpdate.Value < DateTime.UtcNow)
                    throw new InvalidOperationException($"CRL of {crl.IssuerDN} is out of date (next update {crl.NextUpdate})");

                return new RevocationResult(RevocationStatus.PASSED);
            }
            catch (Exception e)
            {
                var message = e.GetInnermostMessage();
                _logger.Warning("Error parsing CRL data: {Message}", message);
                return new RevocationResult(RevocationStatus.UNAVAILABLE, message);
            }
        }

        /// <summary>
        ///     Extracts CRL distribution points from an X.509 extension.
        /// </summary>
        /// <param name="x509ExtensionBase">The X.509 extension containing CRL distribution points.</param>
        /// <returns>List of CRL distribution point URLs.</returns>
        private List<string> GetCrlDistributionPoints(X509ExtensionBase x509ExtensionBase)
        {
            try
            {
                // The extension value is an OCTET STRING whose contents are the DER
                // CRLDistributionPoints sequence.
                var extension = x509ExtensionBase.GetExtensionValue(new DerObjectIdentifier(X509Extensions.CrlDistributionPoints.Id));
                if (extension == null)
                {
                    // A missing extension gives an empty list, which the public methods treat as
                    // PASSED.
                    _logger.Warning("No CRL Distribution Points extension found");
                    return new List<string>();
                }

                if (new Asn1InputStream(extension.GetOctets()).ReadObject() is DerSequence sequence)
                {
                    return ProcessDistributionPoints(sequence);
                }
            }
            catch (Exception e)
            {
                _logger.Warning("Error extracting CRL distribution points: {Message}", e.GetInnermostMessage());
                // Errors are logged here and rethrown; the public methods turn them into
                // UNAVAILABLE.
                throw;
            }

            // Reached only when the parsed object is not a DerSequence.
            throw new InvalidOperationException("CRL Distribution Points extension is not a sequence");
        }

        /// <summary>
        ///     Downloads CRL data from one of the specified distribution points.
        /// </summary>
        /// <param name="distributionPoints">The list of CRL distribution point URLs.</param>
        /// <returns>A tuple containing the CRL data and the successful URL.</returns>
        private (byte[] CrlData, string SuccessfulUrl) DownloadCrlData(List<string> distributionPoints)
        {
            // URLs are tried in the order they appear in the extension; the first non-empty
            // download wins and the remaining URLs are never contacted.
            foreach (var crlUrl in distributionPoints)
            {
                try
                {
                    _logger.Verbose("Attempting to download CRL from {Url}", crlUrl);
                    // Blocks the calling thread until the asynchronous download completes, which
                    // keeps the public methods synchronous.
                    var crlData = _httpClient.GetByteArrayAsync(crlUrl).GetAwaiter().GetResult();
                    // A null or zero-length body is treated like a failure, and the next URL is
                    // tried.
                    if (crlData != null && crlData.Length > 0)
                    {
                        _logger.Verbose("Successfully downloaded CRL from {Url}", crlUrl);
                        return (crlData, crlUrl);
                    }
                }
                catch (Exception e)
                {
                    // A failed URL is logged and skipped, never thrown.
                    _logger.Warning("Failed to download CRL from {Url}: {Message}", crlUrl, e.GetInnermostMessage());
                }
            }

            _logger.Warning("Failed to download CRL from all distribution points");
            // (null, null) tells the callers that no distribution point produced data.
            return (null, null);
        }

        /// <summary>
        ///     Processes a DER sequence containing CRL distribution points.
        /// </summary>
        /// <param name="sequence">The DER sequence containing distribution points.</param>
        /// <returns>List of CRL distribution point URLs.</returns>
        private static List<string> ProcessDistributionPoints(DerSequence sequence)
        {
            var distributionPoints = new List<string>();

            for (var i = 0; i < sequence.Count; i++)
            {
                var distPoint = DistributionPoint.GetInstance(sequence[i]);
                var distPointName = distPoint.DistributionPointName;

                // Type 0 is the fullName choice of DistributionPointName; relative names, and
                // points that name only a CRL issuer, are skipped.
                if (distPointName == null || distPointName.Type != 0 || distPointName.Name == null)
                    continue;

                distributionPoints.AddRange(ExtractUrlsFromGeneralNames(distPointName));
            }

            return distributionPoints;
        }

        /// <summary>
        ///     Extracts URLs from general names in a distribution point name.
        /// </summary>
        /// <param name="distPointName">The distribution point name to extract URLs from.</param>
        /// <returns>List of URLs.</returns>
        private static List<string> ExtractUrlsFromGeneralNames(DistributionPointName distPointName)
        {
            var urls = new List<string>();
            var generalNames = GeneralNames.GetInstance(distPointName.Name).GetNames();

            foreach (var generalName in generalNames)
            {
                // Only uniformResourceIdentifier names are kept; directory names and other name
                // kinds are skipped.
                if (generalName.TagNo != GeneralName.UniformResourceIdentifier) continue;

                // URI names are IA5String values; empty strings are dropped.
                var url = DerIA5String.GetInstance(generalName.Name).GetString();
                if (!string.IsNullOrEmpty(url))
                {
                    urls.Add(url);
                }
            }

            return urls;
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
            // Only the client created in the constructor is disposed; an injected client stays
            // with its caller.
            if (disposing && _ownsHttpClient)
            {
                _httpClient.Dispose();
            }
        }
    }
}
