using System;

namespace IXVEVO.PlatformCertificate.Installer.Uefi.NativeMethods
{
    /// <summary>
    /// The advapi32 token calls the UEFI installer makes to enable the system environment privilege.
    /// </summary>
    public interface IServerCoreApiService
    {
        /// <summary>Opens the access token of the process.</summary>
        bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        /// <summary>Looks up the locally unique identifier of the named privilege.</summary>
        bool LookupPrivilegeValue(string systemName, string name, out long luid);

        /// <summary>Enables or disables privileges of the token.</summary>
        bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TokenPrivileges newState, uint bufferLength, IntPtr previousState, IntPtr returnLength);
    }
}
