using System;
using System.Windows;
using System.Windows.Controls;

namespace NotificationApp
{
    /// <summary>
    /// Shows service messages as a small window at the bottom right of the screen.
    /// </summary>
    public static class VellanexToastNotification
    {
        /// <summary>
        /// Shows the message on the UI thread; a click closes it and opens the dashboard.
        /// </summary>
        public static void Show(string message)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var toast = new Window
                {
                    Title = Global.ProductName,
                    Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10) },
                    Width = 320,
                    Height = 120,
                    WindowStyle = WindowStyle.ToolWindow,
                    ResizeMode = ResizeMode.NoResize,
                    Topmost = true,
                    ShowActivated = false,
                    Left = SystemParameters.WorkArea.Right - 320,
                    Top = SystemParameters.WorkArea.Bottom - 120,
                };
                toast.MouseLeftButtonUp += (sender, e) =>
                {
                    toast.Close();
                    WindowManager.Windows.ShowDashboardWindow();
                };
                toast.Show();
            }));
        }
    }
}
