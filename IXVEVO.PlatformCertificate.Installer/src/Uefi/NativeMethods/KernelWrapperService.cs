/*
 * Thin instance wrappers over the kernel32 calls for firmware variables, memory filling and handle
 * closing, so callers reach the OS through IKernelWrapperService instead of static P/Invoke. Each
 * public method passes its arguments on unchanged and returns the native result without checking
 * or translating it. Where SetLastError is set, a failed call's cause can be read with
 * Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;

namespace IXVEVO.PlatformCertificate.Installer.Uefi.NativeMethods
{
    /// <summary>
    /// Hands the calls on to kernel32.
    /// </summary>
    public class KernelWrapperService : IKernelWrapperService
    {
        /// <inheritdoc/>
        public uint GetFirmwareEnvironmentVariableA(string name, string guid, IntPtr buffer, uint size)
            => NativeGetFirmwareEnvironmentVariableA(name, guid, buffer, size);

        /// <inheritdoc/>
        public bool SetFirmwareEnvironmentVariableA(string name, string guid, IntPtr buffer, uint size)
            => NativeSetFirmwareEnvironmentVariableA(name, guid, buffer, size);

        /// <inheritdoc/>
        public IntPtr FillMemory(IntPtr destination, uint length, byte fill)
        {
            // The uint length is widened to the pointer-sized count that RtlFillMemory takes.
            // Destination is returned so the caller gets the filled buffer back, as with memset.
            RtlFillMemory(destination, (UIntPtr)length, fill);
            return destination;
        }

        /// <inheritdoc/>
        public bool CloseHandle(IntPtr handle) => NativeCloseHandle(handle);

        /// <summary>
        /// With ExactSpelling the runtime binds straight to the ANSI entry point, and the name and
        /// GUID strings are marshalled as ANSI. The return value is the number of bytes read, and 0
        /// on failure.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetFirmwareEnvironmentVariableA", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern uint NativeGetFirmwareEnvironmentVariableA(string lpName, string lpGuid, IntPtr pBuffer, uint nSize);

        [DllImport("kernel32.dll", EntryPoint = "SetFirmwareEnvironmentVariableA", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern bool NativeSetFirmwareEnvironmentVariableA(string lpName, string lpGuid, IntPtr pValue, uint nSize);

        /// <summary>
        /// No SetLastError here, because the fill returns nothing and sets no error.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlFillMemory")]
        private static extern void RtlFillMemory(IntPtr destination, UIntPtr length, byte fill);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern bool NativeCloseHandle(IntPtr hObject);
    }
}
