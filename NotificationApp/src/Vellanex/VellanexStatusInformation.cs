using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using NotificationApp.Models;
using NotificationApp.NamedPipe.Message.UpdateUncompliantItem;

namespace NotificationApp.Vellanex
{
    /// <summary>
    /// What the service last reported, bound by the dashboard. Updates arrive on pipe threads and are
    /// applied on the UI thread.
    /// </summary>
    public class VellanexStatusInformation : INotifyPropertyChanged
    {
        /// <summary>
        /// The single instance.
        /// </summary>
        public static readonly VellanexStatusInformation Instance = new VellanexStatusInformation();

        private readonly List<QuarantinedItem> _items = new List<QuarantinedItem>();
        private string _status;
        private string _faultOperationMode;
        private bool _overwritePermission;

        /// <summary>
        /// Raised on the UI thread.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The uncompliant items, in the order the service sent them.
        /// </summary>
        public ObservableCollection<QuarantinedDataItem> UncompliantItems { get; } = new ObservableCollection<QuarantinedDataItem>();

        /// <summary>
        /// The service's status.
        /// </summary>
        public string Status
        {
            get => _status;
            set
            {
                _status = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// From the manifest.
        /// </summary>
        public string FaultOperationMode
        {
            get => _faultOperationMode;
            set
            {
                _faultOperationMode = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// From the manifest.
        /// </summary>
        public bool OverwritePermission
        {
            get => _overwritePermission;
            set
            {
                _overwritePermission = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Replaces the list.
        /// </summary>
        public void UpdateUncompliantWatchedItemList(List<QuarantinedItem> items)
        {
            OnUiThread(() =>
            {
                _items.Clear();
                UncompliantItems.Clear();
                foreach (QuarantinedItem item in items)
                {
                    _items.Add(item);
                    UncompliantItems.Add(new QuarantinedDataItem(item));
                }
            });
        }

        /// <summary>
        /// Replaces the entry of the same incident (QuarantinedItem.Equals: Guid and size aside), or
        /// adds the item.
        /// </summary>
        public void UpdateUncompliantWatchedItem(QuarantinedItem item)
        {
            OnUiThread(() =>
            {
                int index = _items.FindIndex(item.Equals);
                if (index < 0)
                {
                    _items.Add(item);
                    UncompliantItems.Add(new QuarantinedDataItem(item));
                }
                else
                {
                    _items[index] = item;
                    UncompliantItems[index] = new QuarantinedDataItem(item);
                }
            });
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            OnUiThread(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));
        }

        private static void OnUiThread(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                action();
            }
            else
            {
                dispatcher.Invoke(action);
            }
        }
    }
}
