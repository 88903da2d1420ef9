using System.Runtime.InteropServices;

namespace IXVEVO.PlatformCertificate.Installer.Uefi.NativeMethods
{
    /// <summary>
    /// TOKEN_PRIVILEGES with one privilege.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct TokenPrivileges
    {
        /// <summary>The number of entries in <see cref="Privileges"/>.</summary>
        public uint PrivilegeCount;

        /// <summary>The privileges.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public LuidAndAttributes[] Privileges;
    }

    /// <summary>
    /// LUID_AND_ATTRIBUTES: a privilege's LUID and its attributes (2 = enabled).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct LuidAndAttributes
    {
        /// <summary>The locally unique identifier of the privilege.</summary>
        public long Luid;

        /// <summary>The attributes of the privilege.</summary>
        public uint Attributes;
    }
}
