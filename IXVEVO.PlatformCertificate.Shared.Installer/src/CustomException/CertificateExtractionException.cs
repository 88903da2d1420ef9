/*
 * Exception for certificate extraction failures. It derives from CertificateInstallerException, so
 * catch blocks for that base type also catch it.
 */
using System;

namespace IXVEVO.PlatformCertificate.Shared.Installer.CustomException
{
    public class CertificateExtractionException : CertificateInstallerException
    {
        public CertificateExtractionException() { }
        public CertificateExtractionException(string message) : base(message) { }
        /// <summary>
        /// Keeps the underlying exception as InnerException so the first cause stays available.
        /// </summary>
        public CertificateExtractionException(string message, Exception innerException) : base(message, innerException) { }
    }
}
