using System;

namespace IXVEVO.PlatformCertificate.Installer.Uefi.NativeMethods
{
    /// <summary>
    /// The kernel32 calls of the UEFI installer.
    /// </summary>
    public interface IKernelWrapperService
    {
        /// <summary>Reads a firmware variable into the buffer; returns the byte count, or 0 (see the last Win32 error).</summary>
        uint GetFirmwareEnvironmentVariableA(string name, string guid, IntPtr buffer, uint size);

        /// <summary>Writes a firmware variable; a size of 0 deletes it.</summary>
        bool SetFirmwareEnvironmentVariableA(string name, string guid, IntPtr buffer, uint size);

        /// <summary>Fills the memory block with the byte and returns its address.</summary>
        IntPtr FillMemory(IntPtr destination, uint length, byte fill);

        /// <summary>Closes the handle.</summary>
        bool CloseHandle(IntPtr handle);
    }
}
