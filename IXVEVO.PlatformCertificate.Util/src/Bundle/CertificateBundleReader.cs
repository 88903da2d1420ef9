using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using IXVEVO.PlatformCertificate.Logging.Abstractions;

namespace IXVEVO.PlatformCertificate.Util.Bundle
{
    /// <summary>
    /// The certificates of a platform certificate package; a file missing from the package is null.
    /// </summary>
    /// <param name="PlatformCertificate">The platform certificate (<c>HPInc.*.BASE.cer</c>).</param>
    /// <param name="IcaCertificateBytes">The ICA certificate (<c>ica.cer</c>).</param>
    /// <param name="RootCaCertificateBytes">The root CA certificate (<c>root.cer</c>).</param>
    public sealed record CertificateBundleFiles(byte[]? PlatformCertificate, byte[]? IcaCertificateBytes, byte[]? RootCaCertificateBytes)
    {
        /// <summary>True when the package holds all three certificates.</summary>
        public bool IsValid => PlatformCertificate != null && IcaCertificateBytes != null && RootCaCertificateBytes != null;
    }

    /// <summary>
    /// Reads the certificates out of a platform certificate package (zip), with the same entry rules as the
    /// installer's <c>CertificateUtilities.ReadCertificateBundleFromZip</c>.
    /// </summary>
    public static class CertificateBundleReader
    {
        /// <summary>
        /// Extracts the platform certificate (any <c>.cer</c> other than <c>ica.cer</c>/<c>root.cer</c>),
        /// <c>ica.cer</c> and <c>root.cer</c>.
        /// </summary>
        /// <param name="package">The package zip.</param>
        /// <param name="logger">The logger.</param>
        /// <exception cref="InvalidDataException">Thrown when the package is not a zip.</exception>
        public static CertificateBundleFiles ExtractAll(byte[] package, ILoggerAdapter logger)
        {
            using (var archive = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read))
            {
                byte[]? Read(Func<ZipArchiveEntry, bool> match)
                {
                    var entry = archive.Entries.FirstOrDefault(match);
                    if (entry == null)
                    {
                        return null;
                    }

                    using (var stream = entry.Open())
                    using (var bytes = new MemoryStream())
                    {
                        stream.CopyTo(bytes);
                        return bytes.ToArray();
                    }
                }

                bool IsNamed(ZipArchiveEntry e, string name) => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase);

                logger.Information("Certificate package entries: {Entries}", string.Join(", ", archive.Entries.Select(e => e.FullName)));
                return new CertificateBundleFiles(
                    Read(e => e.FullName.EndsWith(".cer", StringComparison.OrdinalIgnoreCase) && !IsNamed(e, "ica.cer") && !IsNamed(e, "root.cer")),
                    Read(e => IsNamed(e, "ica.cer")),
                    Read(e => IsNamed(e, "root.cer")));
            }
        }
    }
}
