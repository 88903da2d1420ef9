using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using NotificationApp.Helper;

namespace NotificationApp.DeviceNotification
{
    /// <summary>
    /// Reports changes of the network adapters (WM_DEVICECHANGE) through a window's message loop.
    /// Start and end run on the UI thread.
    /// </summary>
    public class DeviceNotificationListener
    {
        /// <summary>
        /// The single instance.
        /// </summary>
        public static readonly DeviceNotificationListener Instance = new DeviceNotificationListener();

        private HwndSource _source;
        private IntPtr _registration;

        /// <summary>
        /// Raised on the UI thread for each WM_DEVICECHANGE.
        /// </summary>
        public event Action OnNetworkAdapterTreeChanged;

        /// <summary>
        /// Registers the window for device-interface changes of network adapters and hooks its messages.
        /// </summary>
        public void StartListen(Window window)
        {
            IntPtr handle = new WindowInteropHelper(window).EnsureHandle();
            _source = HwndSource.FromHwnd(handle);
            _source.AddHook(WndProc);

            var filter = new NativeMethods.DevBroadcastDeviceInterface
            {
                dbcc_size = Marshal.SizeOf(typeof(NativeMethods.DevBroadcastDeviceInterface)),
                dbcc_devicetype = NativeMethods.DBT_DEVTYP_DEVICEINTERFACE,
                dbcc_classguid = NativeMethods.GuidDevinterfaceNet,
            };
            _registration = NativeMethods.RegisterDeviceNotification(handle, ref filter, NativeMethods.DEVICE_NOTIFY_WINDOW_HANDLE);
        }

        /// <summary>
        /// Undoes StartListen.
        /// </summary>
        public void EndListen()
        {
            NativeMethods.UnregisterDeviceNotification(_registration);
            _source.RemoveHook(WndProc);
            _registration = IntPtr.Zero;
            _source = null;
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == NativeMethods.WM_DEVICECHANGE)
            {
                OnNetworkAdapterTreeChanged?.Invoke();
            }

            return IntPtr.Zero;
        }
    }
}
