/*
 * Builds the exceptions raised when installing a platform certificate fails. All of them use error
 * code CertificateProvisioningFailed, default OpCode certWriteFailed and ManagementId
 * InstallPlatformCertificate. The string overload passes the caller's detail through, and the
 * Exception overload builds the detail from the inner exception and keeps it. The constructors
 * forward to PlatCertException without setting OpCode or ManagementId.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using IXVEVO.PlatformCertificate.Registry.Constants;
using IXVEVO.PlatformCertificate.Util.Extensions;

namespace IXVEVO.PlatformCertificate.Util.Exceptions
{
    /// <summary>
    /// Certificate installation failure
    /// </summary>
    [ExcludeFromCodeCoverage]
    public sealed class InstallationException : PlatCertException
    {
        /// <summary>
        /// Constructor with error code and message
        /// </summary>
        public InstallationException(int errorCode, string message) : base(errorCode, message)
        {
        }

        /// <summary>
        /// Constructor with error code, message, and inner exception
        /// </summary>
        public InstallationException(int errorCode, string message, Exception innerException)
            : base(errorCode, message, innerException)
        {
        }

        /// <summary>
        /// Certificate installation failed
        /// </summary>
        public static InstallationException CertificateInstallFailed(
            string detail,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.certWriteFailed)
        {
            // The caller's detail goes to CreateErrorInstanceMessage unchanged. The same
            // ErrorCodes member supplies the numeric code, so the two always agree.
            return new InstallationException((int)ErrorCodes.CertificateProvisioningFailed, CreateErrorInstanceMessage(ErrorCodes.CertificateProvisioningFailed, detail))
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.InstallPlatformCertificate
            };
        }

        /// <summary>
        /// Certificate installation failed with inner exception
        /// </summary>
        public static InstallationException CertificateInstallFailed(
            Exception inner,
            InternalErrorOpCodes opCode = InternalErrorOpCodes.certWriteFailed)
        {
            // An inner exception whose innermost message is "access denied" yields the detail
            // "Certificate installation failed: access denied". inner stays attached so the whole
            // exception chain remains available.
            return new InstallationException((int)ErrorCodes.CertificateProvisioningFailed, CreateErrorInstanceMessage(ErrorCodes.CertificateProvisioningFailed, $"Certificate installation failed: {inner.GetInnermostMessage()}"), inner)
            {
                OpCode = opCode,
                ManagementId = PlatCertManagementId.InstallPlatformCertificate
            };
        }
    }
}
