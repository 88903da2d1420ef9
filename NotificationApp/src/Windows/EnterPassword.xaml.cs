using System.Windows;

namespace NotificationApp.Windows
{
    /// <summary>
    /// Password prompt; OK confirms it.
    /// </summary>
    public partial class EnterPassword : Window
    {
        /// <summary>
        /// Builds the dialog.
        /// </summary>
        public EnterPassword()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
