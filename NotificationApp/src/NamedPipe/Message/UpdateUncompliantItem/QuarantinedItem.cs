/*
 * Carries one quarantine record in the UpdateUncompliantItem pipe message. QuarantinedDataItem
 * copies these fields into its bindable model.
 */
using System;

namespace NotificationApp.NamedPipe.Message.UpdateUncompliantItem
{
    public class QuarantinedItem : IDisposable, IEquatable<QuarantinedItem>
    {
        public Guid Guid { get; set; }
        public string AttackerName { get; set; }        // 공격 프로세스명
        public string WatchedItemName { get; set; }     // 공격 깊티, 링크
        public string AttackedName { get; set; }        // 피해를 받은 일반파일
        public string AttackerPath { get; set; }        // 공격자 실행 경로

        public long AttackerSize { get; set; }
        public DateTime TimeStamp { get; set; }

        public QuarantinedItem() { }

        /// <summary>
        /// Copies every field, including Guid and AttackerSize, which Equals ignores.
        /// </summary>
        public QuarantinedItem(QuarantinedItem item)
        {
            Guid = item.Guid;

            WatchedItemName = item.WatchedItemName;
            AttackerName = item.AttackerName;
            AttackerPath = item.AttackerPath;
            AttackedName = item.AttackedName;

            AttackerSize = item.AttackerSize;
            TimeStamp = item.TimeStamp;
        }

        public void Dispose()
        {

        }

        /// <summary>
        /// Two items match when the three names, AttackerPath and TimeStamp match. Strings are
        /// compared by value, and two nulls count as equal. Guid and AttackerSize are not compared,
        /// so items with different Guids can still be equal.
        /// </summary>
        public bool Equals(QuarantinedItem other)
        {
            if (other == null)
            {
                return false;
            }

            if ((this.AttackerName == other.AttackerName) &&
                (this.WatchedItemName == other.WatchedItemName) &&
                (this.AttackedName == other.AttackedName) &&
                (this.AttackerPath == other.AttackerPath) &&
                (this.TimeStamp == other.TimeStamp))
            {
                return true;
            }

            return false;
        }
    }
}
