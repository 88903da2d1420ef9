/*
 * Reads certificate packages that arrive as zip bytes, either one piece at a time (main .cer, the
 * .swidtag and .rimel RIM files, ica.cer and root.cer) or all together as a CertificateBundle. It
 * also stores a certificate under a local folder and parses attribute certificates with
 * BouncyCastle. It extracts a device serial number by regex-matching the text form of an ASN.1
 * attribute and decoding the hex it captures. It reads the notBefore time of the signing
 * certificate embedded in a SWID tag's XML signature. All file-system access goes through
 * IFileWrapperService. The piecemeal zip readers log errors and return defaults, while the bundle
 * reader lets exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Mime;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Logging.Adapters;
using IXVEVO.PlatformCertificate.Shared.Installer.CustomException;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.X509;
using IXVEVO.PlatformCertificate.Installer.Uefi;
using System.Security.Cryptography.X509Certificates;
using IXVEVO.PlatformCertificate.Shared.Installer.Utilities;

namespace IXVEVO.PlatformCertificate.Installer.Utilities
{
    public class CertificateUtilities : ICertificateUtilities
    {
        #region Properties

        /// <summary>
        /// Used only by StoreCertificateLocally and ReadCertificateFromFile; a test can inject its
        /// own wrapper through the constructor.
        /// </summary>
        private readonly IFileWrapperService _iFileWrapperService;
        private readonly ILoggerAdapter _logger;
        /// <summary>
        /// Bound to the "ds" prefix in GetSwidtagNotBefore, so an X509Certificate element is found
        /// only if it sits in this exact namespace URI.
        /// </summary>
        private const string XmlDsigNamespace = "http://www.w3.org/2000/09/xmldsig#";
        #endregion

        #region Constructor

        /// <summary>
        /// Each null argument is replaced by a default: a real FileWrapperService, and a logger
        /// that discards every message.
        /// </summary>
        public CertificateUtilities(
            IFileWrapperService iFileWrapperService = null,
            ILoggerAdapter logger = null)
        {
            _iFileWrapperService = iFileWrapperService ?? new FileWrapperService();
            _logger = logger ?? NullLoggerAdapter.Instance;
        }

        #endregion
        
        #region Public Functions
        
        /// <summary>
        /// Read .cer file from .zip.
        /// </summary>
        /// <param name="certificatePackageZip">Certificate package zip.</param>
        /// <param name="filename">The cetificate filename.</param>
        /// <param name="certificateBytes">Certificate bytes.</param>
        public bool ReadCertificateFileFromZip(byte[] certificatePackageZip,out string filename, out byte[] certificateBytes)
        {
            // Both outs are set before the try, so every false return leaves the caller with null
            // bytes and an empty name.
            certificateBytes = null;
            filename = string.Empty;

            // Any exception is logged and turned into a false return. This includes input that is
            // not a valid zip, or null input, which the MemoryStream constructor rejects.
            try
            {
                using (var zipStream = new MemoryStream(certificatePackageZip))
                using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
                {
                    // The first entry ending in ".cer" wins, matched case-sensitively on the full
                    // path; ica.cer and root.cer are skipped, as in ReadCertificateBundleFromZip.
                    var entry = archive.Entries.FirstOrDefault(e => e.FullName.EndsWith(".cer") &&
                        !e.Name.Equals("ica.cer", StringComparison.OrdinalIgnoreCase) &&
                        !e.Name.Equals("root.cer", StringComparison.OrdinalIgnoreCase));
                    
                    // With no matching entry, control falls through to the final false.
                    if (entry != null)
                    {
                        using (Stream stream = entry.Open())
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            stream.CopyTo(memoryStream);
                            certificateBytes = memoryStream.ToArray();
                            // FullName keeps any folder path inside the archive, so an entry in a
                            // subfolder yields "sub/name.cer" rather than just "name.cer".
                            filename = entry.FullName;
                            // Returning inside the using blocks still disposes the entry stream,
                            // the memory stream and the archive.
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error reading .cer file from .zip. Reason: {Message}", ex.Message);
            }
            
            return false;
        }

		/// <summary>
		/// Stores certificate locally.
		/// </summary>
		/// <param name="certificateBytes">Certificate bytes.</param>
		/// <param name="serialNumber">Serial number.</param>
		public void StoreCertificateLocally(byte[] certificateBytes, string serialNumber)
        {
            // Create certificate directory if it doesn't exist 
            if (!_iFileWrapperService.DirectoryExists("certificate/"))
            {
                // The folder name is relative, so where it lands depends on how the wrapper
                // resolves relative paths.
                _iFileWrapperService.CreateDirectory("certificate/");
            }

			// A serial of "ABC123" puts "ABC123" between the fixed prefix and ".BASE.cer". An
			// empty serial leaves two adjacent dots. The name is joined to the same relative
			// folder checked above.
			string filename = $"HPInc.{serialNumber}.BASE.cer";

            // Store certificate bytes locally
            _iFileWrapperService.WriteAllBytes("certificate/" + filename, certificateBytes);
        }
		
		/// <summary>
		/// Expects the encoded bytes of a BouncyCastle attribute certificate; bytes it cannot parse
		/// make the constructor throw, and nothing here catches that.
		/// </summary>
		public X509V2AttributeCertificate ReadCertificateFromBytes(byte[] certificateBytes)
        {
			return new X509V2AttributeCertificate (certificateBytes);
        }

        /// <summary>
        /// Read certificate from file path.
        /// </summary>
        /// <param name="filePath">Path to the certificate file.</param>
        /// <returns>Certificate bytes.</returns>
        public byte[] ReadCertificateFromFile(string filePath)
        {
            // Whitespace-only paths are rejected too, before any file access.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("File path cannot be null or empty.", nameof(filePath));
            }

            // Checking existence first gives the caller a FileNotFoundException naming the path
            // instead of whatever error the wrapper's read would raise.
            if (!_iFileWrapperService.FileExists(filePath))
            {
                throw new FileNotFoundException($"Certificate file not found: {filePath}");
            }

            return _iFileWrapperService.ReadAllBytes(filePath);
        }

        /// <summary>
        /// Process certificate attributes.
        /// </summary>
        /// <param name="attributes">Certificate attributes.</param>
        /// <returns>The device serial number; empty when there is none.</returns>
        public string ProcessCertificateAttributesAndReturnSN(X509Attribute[] attributes)
        { 
            // Returns the serial from the first attribute whose OID matches, or empty when none
            // matches or the array is empty. Each attribute visited has its first value cast to an
            // Asn1Sequence before the OID test. So every attribute up to the match must hold a
            // sequence first, or the cast throws.
            foreach(var attr in attributes)
            {
                // Platform Configuration attribute
                var data = (Asn1Sequence)attr.GetValues()[0].ToAsn1Object();
                
                // Only this OID is used. The text form of the first element of its sequence goes
                // to GetSerialNumberFromCertificate.
                if (attr.Oid == "2.23.133.5.1.7.2")
                {
                    // Component identifier 
                    var components = data.ToArray();

                    // Extracting serial number
                    return GetSerialNumberFromCertificate(components[0].ToString());
                }
            }
            
            return string.Empty;
        }
        
        /// <summary>
        /// Read certificate file from .zip.
        /// </summary>
        /// <param name="certificatePackageZip">Certificate package zip.</param>
        /// <param name="swidFileName">Swid cetificate filename.</param>
        /// <param name="swidBytes">Swid certificate bytes.</param>
        /// <param name="rimelFileName">Rimel certificate filename.</param>
        /// <param name="rimelBytes">Rimel certificate bytes.</param>
        public void ReadRimFilesFromZip(byte[] certificatePackageZip, out string swidFileName, out byte[] swidBytes, out string rimelFileName, out byte[] rimelBytes)
        {
            // Defaults are set first, so a missing entry or an exception leaves the matching outs
            // null or empty.
            swidFileName = string.Empty;
            swidBytes = null;
            rimelFileName = string.Empty;
            rimelBytes = null;

            // Errors are logged, not thrown. If reading the .swidtag succeeds and the .rimel read
            // then throws, the swid outputs keep their values.
            try
            {
                using (var zipStream = new MemoryStream(certificatePackageZip))
                using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
                {
                    // Matching uses Name, the file name without its folder, and ignores case. Only
                    // the first .swidtag entry in archive order is read.
                    var entry = archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".swidtag", StringComparison.OrdinalIgnoreCase));                   
                    if (entry != null)
                    {
                        using (Stream stream = entry.Open())
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            stream.CopyTo(memoryStream);
                            swidBytes = memoryStream.ToArray();
                            // Unlike ReadCertificateFileFromZip, the returned name has no folder
                            // part.
                            swidFileName = entry.Name;                            
                        }
                    }
                    else
                    {
                        _logger.Warning("Certificate package does not contain a .swidtag file. RIM Bundle installation will be skipped.");
                    }

                    // The same variable is reused for the second search; the first entry's streams
                    // are already disposed by then.
                    entry = archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".rimel", StringComparison.OrdinalIgnoreCase));
                    if (entry != null)
                    {
                        using (Stream stream = entry.Open())
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            stream.CopyTo(memoryStream);
                            rimelBytes = memoryStream.ToArray();
                            rimelFileName = entry.Name;                            
                        }
                    }
                    else
                    {
                        _logger.Warning("Certificate package does not contain a .rimel file. RIM Bundle installation will be skipped.");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error reading RIM files from .zip. Reason: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Read CA certificates (ICA and RootCA) from .zip.
        /// </summary>
        /// <param name="certificatePackageZip">Certificate package zip.</param>
        /// <param name="icaBytes">ICA certificate bytes.</param>
        /// <param name="rootCaBytes">Root CA certificate bytes.</param>
        public void ReadCaCertificatesFromZip(byte[] certificatePackageZip, out byte[] icaBytes, out byte[] rootCaBytes)
        {
            // Each out stays null when its entry is absent or reading fails.
            icaBytes = null;
            rootCaBytes = null;

            try
            {
                using (var zipStream = new MemoryStream(certificatePackageZip))
                using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
                {
                    // Look for ICA certificate (ica.cer)
                    var icaEntry = archive.Entries.FirstOrDefault(e => e.Name.Equals("ica.cer", StringComparison.OrdinalIgnoreCase));
                    // The name is compared exactly, ignoring case, so "ica.cer" in any folder
                    // matches but "old-ica.cer" does not.
                    if (icaEntry != null)
                    {
                        using (Stream stream = icaEntry.Open())
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            stream.CopyTo(memoryStream);
                            icaBytes = memoryStream.ToArray();
                        }
                    }
                    else
                    {
                        _logger.Warning("Certificate package does not contain an ica.cer file.");
                    }

                    // Look for Root CA certificate (root.cer)
                    var rootCaEntry = archive.Entries.FirstOrDefault(e => e.Name.Equals("root.cer", StringComparison.OrdinalIgnoreCase));
                    if (rootCaEntry != null)
                    {
                        using (Stream stream = rootCaEntry.Open())
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            stream.CopyTo(memoryStream);
                            rootCaBytes = memoryStream.ToArray();
                        }
                    }
                    else
                    {
                        _logger.Warning("Certificate package does not contain a root.cer file.");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception after ica.cer was read leaves icaBytes filled and rootCaBytes null.
                _logger.Error("Error reading CA certificates from .zip. Reason: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Read all certificate files from .zip package.
        /// </summary>
        /// <param name="certificatePackageZip">Certificate package zip bytes.</param>
        /// <param name="skipRim">When true, skip reading RIM files (for firmware without UEFI event log support)</param>
        /// <returns>Complete certificate bundle.</returns>
        public CertificateBundle ReadCertificateBundleFromZip(byte[] certificatePackageZip, bool skipRim = false)
        {
            // Nothing here is caught. A bad zip throws from ZipArchive, and a package with no main
            // .cer throws CertificateExtractionException, so callers must handle both.
            using (var zipStream = new MemoryStream(certificatePackageZip))
            using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
            {
                // Find main certificate
                var mainEntry = archive.Entries.FirstOrDefault(e =>
                    e.FullName.EndsWith(".cer", StringComparison.OrdinalIgnoreCase) &&
                    !e.Name.Equals("ica.cer", StringComparison.OrdinalIgnoreCase) &&
                    !e.Name.Equals("root.cer", StringComparison.OrdinalIgnoreCase)) ?? throw new CertificateExtractionException("Failed to extract certificate from ZIP file.");
                    
                byte[] certificateBytes;
                using (var stream = mainEntry.Open())
                using (var memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    certificateBytes = memoryStream.ToArray();
                }

                // The full path inside the archive is kept, as in ReadCertificateFileFromZip.
                string filename = mainEntry.FullName;

                // Find RIM files (.swidtag and .rimel)
                string swidtagName = null;
                byte[] swidtagBytes = null;
                string rimelName = null;
                byte[] rimelBytes = null;

                // When skipRim is true, both RIM names and byte arrays stay null and no warning is
                // logged.
                if (!skipRim)
                {
                    var swidtagEntry = archive.Entries.FirstOrDefault(e =>
                        e.Name.EndsWith(".swidtag", StringComparison.OrdinalIgnoreCase));
                    if (swidtagEntry != null)
                    {
                        using (var stream = swidtagEntry.Open())
                        using (var memoryStream = new MemoryStream())
                        {
                            stream.CopyTo(memoryStream);
                            swidtagBytes = memoryStream.ToArray();
                            swidtagName = swidtagEntry.Name;
                        }
                    }
                    else
                    {
                        _logger.Warning("Certificate package does not contain a .swidtag file. RIM Bundle installation will be skipped.");
                    }

                    var rimelEntry = archive.Entries.FirstOrDefault(e =>
                        e.Name.EndsWith(".rimel", StringComparison.OrdinalIgnoreCase));
                    if (rimelEntry != null)
                    {
                        using (var stream = rimelEntry.Open())
                        using (var memoryStream = new MemoryStream())
                        {
                            stream.CopyTo(memoryStream);
                            rimelBytes = memoryStream.ToArray();
                            rimelName = rimelEntry.Name;
                        }
                    }
                    else
                    {
                        _logger.Warning("Certificate package does not contain a .rimel file. RIM Bundle installation will be skipped.");
                    }
                }

                // Find CA certificates
                byte[] icaBytes = null;
                byte[] rootCaBytes = null;

                // A missing ica.cer or root.cer here leaves its bytes null without the warning
                // that ReadCaCertificatesFromZip logs.
                var icaEntry = archive.Entries.FirstOrDefault(e =>
                    e.Name.Equals("ica.cer", StringComparison.OrdinalIgnoreCase));
                if (icaEntry != null)
                {
                    using (var stream = icaEntry.Open())
                    using (var memoryStream = new MemoryStream())
                    {
                        stream.CopyTo(memoryStream);
                        icaBytes = memoryStream.ToArray();
                    }
                }

                var rootCaEntry = archive.Entries.FirstOrDefault(e =>
                    e.Name.Equals("root.cer", StringComparison.OrdinalIgnoreCase));
                if (rootCaEntry != null)
                {
                    using (var stream = rootCaEntry.Open())
                    using (var memoryStream = new MemoryStream())
                    {
                        stream.CopyTo(memoryStream);
                        rootCaBytes = memoryStream.ToArray();
                    }
                }

                // Arguments are positional, so their order must match the CertificateBundle
                // constructor: main certificate, then the swidtag pair, the rimel pair, ICA and
                // root.
                return new CertificateBundle(
                    certificateBytes,
                    filename,
                    swidtagName,
                    swidtagBytes,
                    rimelName,
                    rimelBytes,
                    icaBytes,
                    rootCaBytes
                );
            }
        }

        /// <summary>
        /// Extract notBefore timestamp from .swidtag file.
        /// </summary>
        /// <param name="swidBytes">SWID certificate bytes.</param>
        /// <returns>notBefore timestamp or null if not found.</returns>
        public DateTime? GetSwidtagNotBefore(byte[] swidBytes)
        {
            // Every failure is logged and returned as null: null input, malformed XML, bad base64
            // or certificate bytes that cannot be parsed. Callers cannot tell a failure from a tag
            // without a certificate.
            try
            {
                // Parse the XML SWID tag
                XmlDocument doc = new XmlDocument();
                // With no resolver, Load does not fetch external DTDs or entities that the tag
                // refers to.
                doc.XmlResolver = null;
                using (var memStream = new MemoryStream(swidBytes))
                {
                    doc.Load(memStream);
                    
                    // Find the X509Certificate element in the XML namespace
                    var namespaceManager = new XmlNamespaceManager(doc.NameTable);
                    namespaceManager.AddNamespace("ds", XmlDsigNamespace);
                    
                    // Look for X509Certificate in ds:Signature/ds:KeyInfo/ds:X509Data/ds:X509Certificate
                    XmlNode certNode = doc.SelectSingleNode("//ds:X509Certificate", namespaceManager);
                    
                    // The XPath "//" picks the first ds:X509Certificate anywhere in the document,
                    // whatever its parent elements are.
                    if (certNode != null)
                    {
                        // Extract and parse the certificate
                        string certBase64 = certNode.InnerText.Replace("\r\n", "").Replace("\n", "").Trim();
                        // Line breaks are removed and the ends trimmed first; text that is still
                        // not valid base64 throws FormatException, which the catch below handles.
                        byte[] certBytes = Convert.FromBase64String(certBase64);
                        
                        using (X509Certificate2 cert = new X509Certificate2(certBytes))
                        {
                            // X509Certificate2.NotBefore is expressed in local time, not UTC.
                            return cert.NotBefore;
                        }
                    }
                }
                
                // Reached when the document has no certificate element in the dsig namespace.
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error("Error reading .swidtag timestamp. Reason: {Message}", ex.Message);
                return null;
            }
        }
           
        #endregion
        
        #region Private Functions
        
        /// <summary>
        /// Get serial number from certificate.
        /// </summary>
        /// <param name="compString">Platform level component identifiers.</param>
        /// <returns>Serical Number.</returns>
        private string GetSerialNumberFromCertificate(string compString)
        {
            // Null or empty input gives an empty serial.
            if (string.IsNullOrEmpty(compString))
                return string.Empty;
            
            // Every "CONTEXT " substring is removed, then the first five characters are dropped.
            // For example, "CONTEXT 12345rest" becomes "12345rest" and then "rest".
            string trimmedComponents = compString.Replace("CONTEXT ", string.Empty);
            
            // Strings shorter than five characters are kept whole, which keeps Substring from
            // throwing.
            trimmedComponents = trimmedComponents.Length < 5 ? trimmedComponents :  trimmedComponents.Substring(5);
            
            return ConvertSerialNumberFromCertificate(trimmedComponents);
        }

        /// <summary>
        /// Convert serial number.
        /// </summary>
        /// <param name="stringComponents">Platform level component identifiers.</param>
        /// <returns>Serial Number.</returns>
        private string ConvertSerialNumberFromCertificate(string stringComponents)
        {
            // Finds the first "#00020001", lazily skips to the nearest "[0]#" after it, and
            // captures the shortest run up to the next comma. For example,
            // "x#00020001,[0]#414243,y" captures "414243". Without a comma after the capture there
            // is no match.
            Regex patternSerialNumber = new Regex(@"#00020001.*?\[0\]#(.*?),");
			Match matchSerialNumber = patternSerialNumber.Match(stringComponents);

            // No match, or a capture that decodes to nothing, gives an empty serial.
            if (matchSerialNumber.Success)
            {
                string serialNumberAscii = matchSerialNumber.Groups[1].Value;
                return GetStringFromAsciiHex(serialNumberAscii);
            }
            return string.Empty;
        }

        /// <summary>
        /// Convert string from ascii hex.
        /// </summary>
        /// <param name="input">String value.</param>
        /// <returns>String value.</returns>
        private string GetStringFromAsciiHex(string input)
        {
            try
            {
                // Odd-length input cannot form whole byte pairs. The exception is thrown and
                // caught at once, only to log and return empty.
                if (input.Length % 2 != 0)
                {
                    throw new ArgumentException("The input value is not valid", nameof(input));
                }
            }
            catch (ArgumentException e)
            {
                _logger.Error("Failed to convert ASCII hexadecimal string to normal string. Reason: {Message}", e.Message);
                return string.Empty;
            }
            
            // An empty capture makes a zero-length array and so an empty result.
            byte[] bytes = new byte[input.Length / 2];
            // Each pair of characters is read as one base-16 byte, so "3544" gives 0x35 and 0x44,
            // which decode to "5D". A pair with a non-hex character makes Convert.ToByte throw
            // FormatException, which escapes to the caller because it is outside the try.
            for (int i = 0; i < input.Length; i += 2)
            {
                string hexPair = input.Substring(i, 2);
                bytes[i / 2] = Convert.ToByte(hexPair, 16);
            }

            // Encoding.ASCII turns any byte above 0x7F into '?'.
            return Encoding.ASCII.GetString(bytes);
        }
        
        #endregion
    }
}
