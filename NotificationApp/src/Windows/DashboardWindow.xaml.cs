/*
 * Code-behind of the dashboard window, bound to the shared status instance so it shows whatever
 * that singleton holds. Actions that change the service's state are sent through the service pipe,
 * and only after the password dialog returns true. Viewing an item's details needs no password.
 */
using System.Windows;
using System.Windows.Input;
using NotificationApp.Models;
using NotificationApp.NamedPipe;
using NotificationApp.NamedPipe.Message.RemoveNetworkIsolation;
using NotificationApp.NamedPipe.Message.ResumeSuspendedItem;
using NotificationApp.Vellanex;

namespace NotificationApp.Windows
{
    /// <summary>
    /// Shows the service's status and uncompliant items; a double-clicked item opens its details.
    /// </summary>
    public partial class DashboardWindow : Window
    {
        /// <summary>
        /// Binds to VellanexStatusInformation.Instance.
        /// </summary>
        public DashboardWindow()
        {
            InitializeComponent();
            DataContext = VellanexStatusInformation.Instance;
        }

        private void ItemsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double click with nothing selected, or with a selection that is not a
            // QuarantinedDataItem, is ignored.
            if (ItemsList.SelectedItem is QuarantinedDataItem item)
            {
                // The detail window is modal and owned by this window, so it stays in front and
                // this handler returns only once it closes.
                new QuarantineFileDetailWindow { DataContext = item, Owner = this }.ShowDialog();
            }
        }

        private void ResumeButton_Click(object sender, RoutedEventArgs e)
        {
            // Both a quarantined selection and a confirmed password are needed. Because &&
            // short-circuits, the password dialog is never shown when nothing usable is selected.
            if (ItemsList.SelectedItem is QuarantinedDataItem item && WindowManager.Dialogs.ShowEnterPasswordDialog())
            {
                ServicePipe.Instance.SendResumeSuspendedItem(new ResumeSuspendedItem { Guid = item.Guid });
            }
        }

        private void RemoveIsolationButton_Click(object sender, RoutedEventArgs e)
        {
            if (WindowManager.Dialogs.ShowEnterPasswordDialog())
            {
                // No fields are set on the message, and it does not depend on any selected item.
                ServicePipe.Instance.SendRemoveNetworkIsolation(new ChangeNetworkIsolationState());
            }
        }
    }
}
