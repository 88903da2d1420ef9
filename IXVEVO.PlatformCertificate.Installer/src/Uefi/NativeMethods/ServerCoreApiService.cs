/*
 * Instance wrappers over the advapi32 calls that enable a privilege on the process token: open the
 * token, look up the privilege's LUID by name, then adjust the token with a TokenPrivileges that
 * carries that LUID. The methods pass their arguments on unchanged, so the caller must keep that
 * order. The caller must also close the token handle itself, for example with the kernel wrapper's
 * CloseHandle.
 */
using System;
using System.Runtime.InteropServices;

namespace IXVEVO.PlatformCertificate.Installer.Uefi.NativeMethods
{
    /// <summary>
    /// Hands the calls on to advapi32.
    /// </summary>
    public class ServerCoreApiService : IServerCoreApiService
    {
        /// <inheritdoc/>
        public bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle)
            => NativeOpenProcessToken(processHandle, desiredAccess, out tokenHandle);

        /// <inheritdoc/>
        public bool LookupPrivilegeValue(string systemName, string name, out long luid)
            => NativeLookupPrivilegeValue(systemName, name, out luid);

        /// <inheritdoc/>
        public bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TokenPrivileges newState, uint bufferLength, IntPtr previousState, IntPtr returnLength)
            => NativeAdjustTokenPrivileges(tokenHandle, disableAllPrivileges, ref newState, bufferLength, previousState, returnLength);

        /// <summary>
        /// SetLastError lets a false result be explained through the last Win32 error.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true)]
        private static extern bool NativeOpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        /// <summary>
        /// CharSet.Auto binds to the Unicode LookupPrivilegeValueW on Windows. The LUID comes back
        /// as a single 64-bit value rather than as a two-part struct.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValue", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool NativeLookupPrivilegeValue(string lpSystemName, string lpName, out long lpLuid);

        /// <summary>
        /// AdjustTokenPrivileges can return true without assigning every privilege, so the last
        /// error must be checked as well. PreviousState and returnLength may be zero pointers when
        /// the old state is not wanted.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "AdjustTokenPrivileges", SetLastError = true)]
        private static extern bool NativeAdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TokenPrivileges newState, uint bufferLength, IntPtr previousState, IntPtr returnLength);
    }
}
