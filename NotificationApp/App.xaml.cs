using System;
using System.Windows;
using NotificationApp.NamedPipe;

namespace NotificationApp
{
    /// <summary>
    /// The notification app: connects to the service's pipes and runs until the service sends
    /// FinishNotificationApp or the last connected pipe closes.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Subscribes the finish message before connecting, so a finish sent at once is not missed.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ServicePipe.Instance.OnFinishNotificationApp += ShutdownOnUiThread;
            ServicePipe.Instance.Connect(ShutdownOnUiThread);
        }

        /// <summary>
        /// Both callbacks arrive on a pipe thread; Shutdown must run on the UI thread.
        /// </summary>
        private void ShutdownOnUiThread()
        {
            Dispatcher.BeginInvoke(new Action(() => Shutdown()));
        }
    }
}
