/*
 * P/Invoke declarations and interop structs used by the app for thread ids, identifying a named
 * pipe's server process, Authenticode checks through WinVerifyTrust, and device notifications for
 * network adapters. The structs copy native layouts field by field, and callers fill them before
 * passing them by reference. The constants are the native values that these calls and messages
 * expect.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace NotificationApp.Helper
{
    /// <summary>
    /// Windows API calls of the app. Under Mono only GetCurrentThreadId is served (stubs/win32).
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// WM_DEVICECHANGE is the window message that carries device arrival and removal.
        /// DBT_DEVTYP_DEVICEINTERFACE selects the interface form of the broadcast header.
        /// DEVICE_NOTIFY_WINDOW_HANDLE says the recipient given to RegisterDeviceNotification is a
        /// window.
        /// </summary>
        internal const int WM_DEVICECHANGE = 0x0219;
        internal const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        internal const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        /// <summary>
        /// WTD_UI_NONE suppresses any trust dialog. WTD_CHOICE_FILE says the union in WinTrustData
        /// points at a WinTrustFileInfo.
        /// </summary>
        internal const int WTD_UI_NONE = 2;
        internal const int WTD_CHOICE_FILE = 1;

        /// <summary>
        /// WINTRUST_ACTION_GENERIC_VERIFY_V2: Authenticode policy.
        /// </summary>
        internal static readonly Guid WintrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// GUID_DEVINTERFACE_NET: the device-interface class of network adapters.
        /// </summary>
        internal static readonly Guid GuidDevinterfaceNet = new Guid("CAC88484-7515-4C03-82E6-71A87ABAC361");

        /// <summary>
        /// cbStruct must hold the marshalled size of this struct. The path is marshalled as a wide
        /// string, and hFile can stay zero so that the file is opened by path.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct WinTrustFileInfo
        {
            public int cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Field order and sizes must match the native WINTRUST_DATA, because WinVerifyTrust reads
        /// it by position. pFile points at an unmanaged copy of a WinTrustFileInfo, and cbStruct
        /// holds this struct's size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct WinTrustData
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            /// <summary>
            /// A dwStateAction of zero means verify only, with no state handle left to close
            /// afterwards.
            /// </summary>
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
        }

        /// <summary>
        /// Header used as the filter for RegisterDeviceNotification. dbcc_size is the struct size
        /// and dbcc_classguid is the interface class, such as GuidDevinterfaceNet. dbcc_name holds
        /// only the first character of the variable-length device name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DevBroadcastDeviceInterface
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            public short dbcc_name;
        }

        /// <summary>
        /// The calling thread's id (a DWORD, declared as int for the logger).
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern int GetCurrentThreadId();

        /// <summary>
        /// Gives the process id of the pipe's server end, so the caller can tell which process it
        /// is connected to. It returns false on failure, with the cause in the last error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);

        /// <summary>
        /// Returns 0 when the file's signature is valid and trusted.
        /// </summary>
        [DllImport("wintrust.dll")]
        internal static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, ref WinTrustData data);

        /// <summary>
        /// Returns a notification handle, or zero on failure; a returned handle is later passed to
        /// UnregisterDeviceNotification.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr RegisterDeviceNotification(IntPtr recipient, ref DevBroadcastDeviceInterface filter, int flags);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool UnregisterDeviceNotification(IntPtr handle);
    }
}
