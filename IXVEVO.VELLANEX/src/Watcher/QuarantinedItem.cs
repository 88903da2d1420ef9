/*
 * Stores a quarantine record that round-trips through one pipe-delimited line: the string
 * constructor reads seven fields in a fixed order and DataString writes them back in that same
 * order and timestamp format, so the two must change together. Equality compares only the four
 * names and path fields and the timestamp.
 */
using System;
using System.Globalization;

namespace IXVEVO.VELLANEX.Watcher
{
    public class QuarantinedItem : IDisposable, IEquatable<QuarantinedItem>
    {
        #region Constructors       
        public QuarantinedItem()
        {
                
        }

        public QuarantinedItem(string dataString)
        {
            // A null dataString fails here, outside the try, so it is not wrapped. Fewer than
            // seven fields fails on indexing inside the try, extra fields are ignored, and a value
            // containing '|' shifts every later field.
            string[] fields = dataString.Split(QuarantinedItem._Delimiter);
                
            try
            {
                this.Guid = new Guid(fields[0]);
                this.WatchedItemName = fields[1];
                this.AttackedName = fields[2];
                this.AttackerName = fields[3];
                this.AttackerPath = fields[4];
                this.AttackerSize = Convert.ToInt64(fields[5]);
                this.TimeStamp = DateTime.ParseExact(fields[6], _TimeStampFormat, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                // Any parse failure in the try, whether Guid, number, date or missing field,
                // surfaces as this one message.
                throw new Exception("Invalid QuarantinedItem construction");
            }
        }
        #endregion

        #region Public properties    
        
        /// <summary>
        /// Produces seven fields in constructor order with the timestamp last and no trailing
        /// delimiter, so a size of 1024 appears as "1024|" just before the timestamp.
        /// </summary>
        public string DataString
        {
            get {
                return string.Format("{0}{1}", this.Guid, QuarantinedItem._Delimiter)
                    + string.Format("{0}{1}", this.WatchedItemName, QuarantinedItem._Delimiter)
                    + string.Format("{0}{1}", this.AttackedName, QuarantinedItem._Delimiter)
                    + string.Format("{0}{1}", this.AttackerName, QuarantinedItem._Delimiter)
                    + string.Format("{0}{1}", this.AttackerPath, QuarantinedItem._Delimiter)
                    + string.Format("{0}{1}", this.AttackerSize.ToString(), QuarantinedItem._Delimiter)
                    + this.TimeStamp.ToString(QuarantinedItem._TimeStampFormat,CultureInfo.InvariantCulture);
            }
        }
        public System.Guid Guid { get; set; }
        public string WatchedItemName { get; set; }
        public string AttackedName { get; set; }
        public string AttackerName { get; set; }
        public string AttackerPath { get; set; }
        public long AttackerSize { get; set; }
        public DateTime TimeStamp { get; set; }

        #endregion

        public void Dispose()
        {
        }

        #region Public interface methods

        /// <summary>
        /// Guid and AttackerSize are left out, so records differing only in those count as equal.
        /// </summary>
        public bool Equals(QuarantinedItem other)
        {
            if (other == null)
                return false;

            if (this.WatchedItemName == other.WatchedItemName
                && this.AttackedName == other.AttackedName
                && this.AttackerName == other.AttackerName
                && this.AttackerPath == other.AttackerPath
                && this.TimeStamp == other.TimeStamp)
                return true;
            else
                return false;
        }

        #endregion

        #region Private variables and methods

        private const char _Delimiter = '|';
        /// <summary>
        /// Both parsing and formatting use this pattern with the invariant culture, so changing it
        /// makes earlier stored strings unreadable.
        /// </summary>
        private const string _TimeStampFormat = "yyyy.MM.dd.HH.mm.ss.fff.tt";

        #endregion
    }
}
