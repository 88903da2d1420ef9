/*
 * Base exception for the installer. Each constructor passes its message and inner exception
 * straight to System.Exception, adding no state of its own.
 */
using System;

namespace IXVEVO.PlatformCertificate.Shared.Installer.CustomException
{
    public class CertificateInstallerException : Exception
    {
        public CertificateInstallerException() { }

        public CertificateInstallerException(string message) : base(message)
        {
        }

        public CertificateInstallerException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
