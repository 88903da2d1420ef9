/*
 * Wraps a QuarantinedItem received over the named pipe in a model the UI can bind to. The
 * constructor copies the item's fields through the property setters. Each setter stores the value
 * and then raises PropertyChanged with the property's literal name, so bound views refresh.
 * IsSelected is not taken from the source item and starts false.
 */
using NotificationApp.NamedPipe.Message.UpdateUncompliantItem;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NotificationApp.Models
{
    public class QuarantinedDataItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields are only written through their properties, so every change raises a
        /// notification.
        /// </summary>
        Guid m_guid;
        bool m_isSelected;
        string m_attackedName;
        string m_attackerName;
        string m_watchedItemName;
        string m_attackerPath;
        long m_attackerSize;
        DateTime m_timeStamp;

        /// <summary>
        /// A null item throws on the first read. No handler can be attached yet, so the setter
        /// notifications raised here go nowhere.
        /// </summary>
        public QuarantinedDataItem(QuarantinedItem item)
        {
            this.Guid = item.Guid;

            this.AttackedName = item.AttackedName;
            this.AttackerName = item.AttackerName;
            this.AttackerPath = item.AttackerPath;
            this.AttackerSize = item.AttackerSize;
            this.WatchedItemName = item.WatchedItemName;
            this.TimeStamp = item.TimeStamp;
        }

        #region Properties
        public Guid Guid
        {
            get { return m_guid; }
            set
            {
                m_guid = value;
                OnPropertyChanged("Guid");
            }
        }

        /// <summary>
        /// Selection state that exists only on the UI side; QuarantinedItem has no matching field.
        /// </summary>
        public bool IsSelected
        {
            get { return m_isSelected; }
            set
            {
                // The event is raised on every assignment, even when the new value equals the old
                // one.
                m_isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public string AttackerName
        {
            get { return m_attackerName; }
            set
            {
                m_attackerName = value;
                OnPropertyChanged("AttackerName");
            }
        }

        /// <summary>
        /// The raised name must stay "WatchedItemName" for bindings to update.
        /// </summary>
        public string WatchedItemName
        {
            get => m_watchedItemName;
            set
            {
                m_watchedItemName = value;
                OnPropertyChanged("WatchedItemName");
            }
        }

        public string AttackedName
        {
            get => m_attackedName;
            set
            {
                m_attackedName = value;
                OnPropertyChanged("AttackedName");
            }
        }

        public string AttackerPath
        {
            get => m_attackerPath;
            set
            {
                m_attackerPath = value;
                OnPropertyChanged("AttackerPath");
            }
        }

        public long AttackerSize
        {
            get => m_attackerSize;
            set
            {
                m_attackerSize = value;
                OnPropertyChanged("AttackerSize");
            }
        }

        public DateTime TimeStamp
        {
            get => m_timeStamp;
            set
            {
                m_timeStamp = value;
                OnPropertyChanged("TimeStamp");
            }
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The callers pass explicit names, so CallerMemberName only matters for a call with no
        /// argument. Such a call would report the calling member's name.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            // The null-conditional call skips raising when no handler is subscribed.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
