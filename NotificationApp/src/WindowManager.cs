using NotificationApp.Logger;
using NotificationApp.Windows;
using System;
using System.Windows;

/// <summary>
/// This file is part of the Sure Run WPF code - a reference to a managed window class.  
/// A managed window allows us to ensure that there are no additional instances of a class when
/// we show the window.
/// </summary>
namespace NotificationApp
{
    /// <summary>
    /// We need to track how many instances of a form are in flight, especially because
    /// one form may invoke a second instance of itself to ensure that it is not defeating
    /// the point of the app by locking itself out.
    /// </summary>
    public class ManagedWindow<T> where T : Window, new()
    {
        /// <summary>
        /// The Window object for this instance
        /// </summary>
        public Window Window
        {
            get
            {
                return _Window;
            }
            set
            {
                _Window = value;
            }
        }
	
        /// <summary>
        /// Show the window associated with this instance,
        /// creating it if necessary.
        /// </summary>
        public void Show()
        {
            HpLogger.Log.TraceIn();
            // The lock is held through the whole call, so two threads cannot both see a null
            // Window and create two instances; because ShowDialog blocks inside the lock, a second
            // caller on another thread waits until the dialog closes.
            lock (_WindowLock)
            {
                try
                {
                    HpLogger.Log.Verbose("Show window");

                    if (Window == null)
                    {
                        Window = new T();

                        Window.Closed += Window_Closed;
                    }

                    // Restoring Normal brings back a minimized window before it is shown and
                    // activated.
                    Window.WindowState = WindowState.Normal;
                    Window.Show();
                    Window.Activate();
                    Window.Focus();
                }
                catch (Exception exp)
                {
                    // Failures are logged and swallowed, so callers get no exception and Window
                    // may stay null.
                    HpLogger.Log.Error("Exception: " + exp.Message);
                }
            }
            HpLogger.Log.TraceOut();
        }

        /// <summary>
        /// ShowDialog the window associated with this instance,
        /// creating it if necessary.
        /// </summary>
        /// <param name="owner">The window to use as an owner</param>
        public bool ShowDialog(Window owner = null)
        {
            HpLogger.Log.TraceIn();
            bool retVal = false;
            lock (_WindowLock)
            {
                try
                {
                    HpLogger.Log.Verbose("Show window");

                    if (Window == null)
                    {
                        Window = new T();

                        Window.Closed += Window_Closed;
                    }

                    Window.WindowState = WindowState.Normal;
                    // WPF rejects a window as its own owner, and a closed owner throws; such
                    // failures land in the catch below and the method returns false.
                    Window.Owner = owner ?? Application.Current.MainWindow;
                    // ShowDialog returns bool?; comparing with true maps both false and null
                    // (closed without a DialogResult) to false.
                    retVal = true == Window.ShowDialog();
                }
                catch (Exception exp)
                {
                    HpLogger.Log.Error("Exception: " + exp.Message);
                }
            }

            HpLogger.Log.TraceOut();
            return retVal;
        }

        /// <summary>
        /// An attempt to ensure that we only have this window once
        /// </summary>
        private object _WindowLock = new object();

        /// <summary>
        /// Recording the most recent window instance, for whatever that's worth
        /// </summary>
        private Window _Window = null;

        /// <summary>
        /// Detach and remove the window reference when it closes
        /// </summary>
        /// <param name="sender">The window being closed</param>
        private void Window_Closed(object sender, EventArgs e)
        {
            // Closed can arrive after the reference is already null, so the check makes a repeat
            // call do nothing.
            if (Window != null)
            {
                try
                {
                    try
                    {
                        // Detaching stops a closed instance from keeping this manager's handler
                        // alive through its Closed event.
                        Window.Closed -= Window_Closed;
                    }
                    catch (NullReferenceException exp)
                    {
                        HpLogger.Log.Exception(exp, "Eventhandler already detached");
                    }
                }
                finally
                {
                    // Clearing the reference in finally means the next Show or ShowDialog builds a
                    // fresh T, since a closed WPF window cannot be shown again.
                    Window = null;
                }
            }
        }
    }

    /// <summary>
    /// Simple class to support access to Sure Run windows
    /// </summary>
    public static class WindowManager
    {
        /// <summary>
        /// Track the dashboard and show it when needed
        /// </summary>
        public static class Windows
		{
	        /// <summary>
	        /// The top level managed window class for the main Sure Run window (DashboardWindow)
	        /// </summary>
	        private static ManagedWindow<DashboardWindow> managedDashboardWindow = new ManagedWindow<DashboardWindow>();
	
	        /// <summary>
	        /// Show the dashboard window, creating it if necessary
	        /// </summary>
	        public static void ShowDashboardWindow()
            {
                HpLogger.Log.TraceIn();

                managedDashboardWindow.Show();

                // When another window is the application's main window, it is placed under the
                // dashboard so the dashboard stays in front of it.
                if (Application.Current.MainWindow != null && Application.Current.MainWindow.GetType() != typeof(DashboardWindow))
                {
                    Application.Current.MainWindow.Owner = managedDashboardWindow.Window;
                }

                HpLogger.Log.TraceOut();
	        }
		}

        /// <summary>
        /// Track the enter password dialog and show it when needed
        /// </summary>
        public static class Dialogs
        {
            /// <summary>
            /// The top level managed window class for the EnterPassword dialog
            /// </summary>
            private static ManagedWindow<EnterPassword> managedEnterPasswordDialog = new ManagedWindow<EnterPassword>();

            /// <summary>
            /// Show the password dialog, creating it if necessary
            /// </summary>
            public static bool ShowEnterPasswordDialog()
            {
                HpLogger.Log.TraceIn();

                // The password prompt needs the dashboard open behind it; when the main window is
                // missing or is some other type, the dashboard is shown first so the dialog's
                // default owner exists.
                if (Application.Current.MainWindow == null || Application.Current.MainWindow.GetType() != typeof(DashboardWindow))
                {
                    Windows.ShowDashboardWindow();                    
                }

                // No owner is passed, so the dialog falls back to Application.Current.MainWindow.
                bool retval = managedEnterPasswordDialog.ShowDialog();

                HpLogger.Log.TraceOut();
                return retval;
            }
        }
    }
}
