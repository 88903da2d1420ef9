/*
 * Code-behind for the quarantine detail dialog, which only closes when OK is clicked.
 */
using System.Windows;

namespace NotificationApp.Windows
{
    public partial class QuarantineFileDetailWindow : Window
    {
        public QuarantineFileDetailWindow()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window that was opened with ShowDialog.
            this.DialogResult = true;
        }
    }
}
