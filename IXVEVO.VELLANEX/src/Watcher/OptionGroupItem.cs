/*
 * Watches a group of options through its selected option, the one with Selected equal to 1 and the
 * lowest Level. WatchSelectedOption hooks and starts only that option's grouped keys. A key change
 * is rechecked through OptionsHaveChanged and raises OptionGroupChanged.
 * RegisterForChangeNotifications routes that event into marking the status invalid and queueing
 * this member with WatchedItemHandler. DoWatchAndFix then either reports the difference or resets
 * the selected option's keys and rechecks. A ReaderWriterLockSlim lets checks and fixes share the
 * Options list while Update swaps it under the write lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using IXVEVO.VELLANEX.Logger;
using IXVEVO.VELLANEX.Util;
using IXVEVO.VELLANEX.Watcher.Data;
using IXVEVO.VELLANEX.WinRegistry;
using HP.HP.BIOSConfigUtility.Model.Data;
using HP.HP.BIOSConfigUtility.Model.Data.Constant;

using static IXVEVO.VELLANEX.Logger.LogMessage;
using static IXVEVO.VELLANEX.Watcher.WatchedItemHandler;
using static IXVEVO.VELLANEX.Watcher.WatchedMemberDetails;
using static IXVEVO.VELLANEX.Watcher.WatchedMemberStatus;

namespace IXVEVO.VELLANEX.Watcher
{
    public class OptionGroupItem : IWatchedItemMember
    {
        public List<OptionItem> Options { get; set; }
        public string Expression { get; set; }

        public virtual event EventHandler<RegistryListenerEventArgs> OptionGroupChanged;

        /// <summary>
        /// Starts as None and is set to CannotRepairDetails by a failed fix or a failed watch;
        /// nothing in this class sets it back.
        /// </summary>
        public WatchedMemberDetails Details { get; set; } = None;

        /// <summary>
        /// Checks, fixes and (un)registration take the read lock, and only Update takes the write
        /// lock, so none of them sees Options while it is being replaced.
        /// </summary>
        ReaderWriterLockSlim _DataLock = new ReaderWriterLockSlim();

        public void WatchSelectedOption()
        {
            // If no option has Selected equal to 1, or the chosen one has a null key list, nothing
            // is hooked or started.
            Options.Where(x => x.Selected == 1).OrderBy(x => x.Level).FirstOrDefault()?.GroupedRegistryKeys?.ForEach(
                   x =>
                   {
                       x.GroupedRegistryKeyChanged += OnGroupedRegistryKeyChanged;
                       x.Start();
                   });
        }

        void OnGroupedRegistryKeyChanged(object sender, RegistryListenerEventArgs e)
        {
            //Wait for other threads to finish(if they are signaled on same key)
            Thread.Sleep(200);

            // The whole group is rechecked rather than trusting the single key event, so an event
            // whose values already match raises nothing.
            if (OptionsHaveChanged())
            {
                OptionGroupChanged?.Invoke(this, RegistryListenerEventArgs.Empty);
            }
        }

        public virtual bool OptionsHaveChanged()
        {
            var changed = false;

            // The comparison is case-sensitive: only the exact string GTE selects the level-range
            // check, and any other value, including null, checks just the selected option.
            if (Expression == "GTE")
            {
                changed = CheckGteOptions();
            }
            else
            {
                changed = CheckSelectedOption();
            }

            return changed;
        }

        /// <summary>
        /// Resets the value of the current selected option
        /// </summary>
        public virtual void SetValuesToSelectedItem()
        {
            Options.Where(x => x.Selected == 1).OrderBy(x => x.Level).FirstOrDefault()?.GroupedRegistryKeys?.ForEach(
                  x =>
                  {
                      x.ResetAllKeys();
                  });
        }

        public virtual bool CheckSelectedOption()
        {
            // ForEach cannot stop early, so every key's CheckWatchedValuesChanged runs even after
            // one reports a change; no selected option or a null key list yields false.
            var selectedOption = Options.Where(x => x.Selected == 1).OrderBy(x => x.Level).FirstOrDefault();

            var valuesChanged = false;

            if (selectedOption != null)
            {
                selectedOption.GroupedRegistryKeys?.ForEach(
                    x =>
                    {
                        if (x.CheckWatchedValuesChanged())
                        {
                            valuesChanged = true;
                        }
                    });
            }

            return valuesChanged;
        }

        public virtual bool CheckGteOptions()
        {
            var selectedOption = Options.Where(x => x.Selected == 1).OrderBy(x => x.Level).FirstOrDefault();
            // Starts true, so with no selected option the method returns true.
            var optionChanged = true;
            if (selectedOption != null)
            {
                // Keeps the selected option and every option at an equal or higher Level; for
                // example, with Level 2 selected among Levels 1, 2 and 3, the options at 2 and 3
                // are kept.
                var optionsFromSelectedLevel = Options.Where(x => x.Level >= selectedOption.Level).ToList();

                // True survives only if the selected option reports a change and then every key of
                // every kept option also reports one; a single unchanged key gives false. The
                // selected option's keys are therefore checked twice.
                if (CheckSelectedOption())
                {
                    foreach (var o in optionsFromSelectedLevel)
                    {
                        o.GroupedRegistryKeys?.ForEach(
                            x =>
                            {
                                if (!x.CheckWatchedValuesChanged())
                                {
                                    optionChanged = false;
                                }
                            });
                    }
                }
                else
                {
                    optionChanged = false;
                }
            }

            return optionChanged;
        }

        public void Dispose()
        {
            // Disposes only the selected option's keys, the same ones WatchSelectedOption started.
            Options.Where(x => x.Selected == 1).OrderBy(x => x.Level).FirstOrDefault()?.GroupedRegistryKeys?.ForEach(
                   x =>
                   {
                       x.Dispose();
                   });
        }

        public WatchedItem Parent { get; set; }

        public WatchedMemberStatus Status { get; private set; }

        public object[] DetailsParams { get; set; }

        public string Name { get; set; }


        public void RegisterForChangeNotifications()
        {
            // The internal handler is attached before the keys are started, so a change raised
            // once they run already reaches the status and queue update.
            OptionGroupChanged += OptionGroupItem_OptionGroupChanged;
            _DataLock.EnterReadLock();
            try
            {
                WatchSelectedOption();
            }
            finally
            {
                if (_DataLock.IsReadLockHeld)
                {
                    _DataLock.ExitReadLock();
                }
            }
        }



        void OptionGroupItem_OptionGroupChanged(object sender, RegistryListenerEventArgs e)
        {
            HpLogger.Log.TraceIn();

            lock (_statusLock)
            {
                Status = WatchedRegistry_InvalidData;
            }

            WatchedItemHandler.Instance.AddEventInQueue(this);

            HpLogger.Log.TraceOut();
        }

        public void UnRegisterForChangeNotifications()
        {
            // Disposal runs under the read lock, so it cannot interleave with an Update that is
            // disposing and replacing Options.
            OptionGroupChanged -= OptionGroupItem_OptionGroupChanged;
            _DataLock.EnterReadLock();
            try
            {
                Dispose();
            }
            finally
            {
                if (_DataLock.IsReadLockHeld)
                {
                    _DataLock.ExitReadLock();
                }
            }
        }

        public WatchAndFixResult DoWatchAndFix(WatchReason watchReason = WatchReason.Normal)
        {
            if (!Parent.MembersAllowedToFix)
            {
                return DoWatchOnly(watchReason);
            }
            else
            {
                return DoFix(watchReason);
            }

        }

        public virtual WatchAndFixResult DoFix(WatchReason watchReason = WatchReason.Normal)
        {
            HpLogger.Log.TraceIn();
            // Stays ErrorRegistryCouldNotBeSet unless a recheck after the reset finds no
            // difference; an exception also returns this value.
            var result = WatchAndFixResult.ErrorRegistryCouldNotBeSet;

            // A read lock is enough here because it only keeps Update from replacing Options; two
            // checks or resets can run at the same time.
            _DataLock.EnterReadLock();
            try
            {
                if (OptionsHaveChanged())
                {
                    // Recorded before the repair attempt, whether or not the reset succeeds.
                    Parent.LastNoncomplianceTime = DateTime.Now;
                    SetValuesToSelectedItem();

                    // The second check confirms that the reset took effect; if values still
                    // differ, no status, toast or fix count changes.
                    if (!OptionsHaveChanged())
                    {
                        result = WatchAndFixResult.Fixed;
                        Parent.SendNotificationAppToast("RegistrySet", Parent.Description);
                        LogMessage.GroupRegistryKeyFixSuccess(Parent.Description);
                        SetStatus(WatchedMemberStatus.AllGood);
                        Parent.IncrementFixCount(false);

                    }

                }
            }
            catch (Exception ex)
            {
                HpLogger.Log.Exception(ex, "Unable to fix registry for OptionGroupItem");

                Parent.SendNotificationAppToast("RegistryCouldNotBeSet", Parent.Description);
                LogMessage.GroupRegistryKeyFixFail(Parent.Description);

                SetStatus(CannotRepair);

                Details = WatchedMemberDetails.CannotRepairDetails;
            }
            finally
            {
                if (_DataLock.IsReadLockHeld)
                {
                    _DataLock.ExitReadLock();
                }
            }

            HpLogger.Log.TraceOut();
            return result;
        }

        public virtual WatchAndFixResult DoWatchOnly(WatchReason watchReason = WatchReason.Normal)
        {
            HpLogger.Log.TraceIn();
            // Fixed means no difference was found; a detected difference or a failed check returns
            // FixSkipped.
            var result = WatchAndFixResult.Fixed;

            _DataLock.EnterReadLock();
            try
            {
                // Watch-only mode never writes, so any difference is reported as could-not-set and
                // the status becomes CannotRepair.
                if (OptionsHaveChanged())
                {
                    Parent.LastNoncomplianceTime = DateTime.Now;
                    result = WatchAndFixResult.FixSkipped;

                    Parent.SendNotificationAppToast("RegistryCouldNotBeSet", Parent.Description);
                    LogMessage.GroupRegistryKeyFixFail(Parent.Description);
                    SetStatus(CannotRepair);

                    Details = WatchedMemberDetails.CannotRepairDetails;
                }
            }
            catch (Exception ex)
            {
                HpLogger.Log.Exception(ex, "Unable to check registry for OptionGroupItem");
                result = WatchAndFixResult.FixSkipped;

                Parent.SendNotificationAppToast("RegistryCouldNotBeSet", Parent.Description);
                LogMessage.GroupRegistryKeyFixFail(Parent.Description);
                SetStatus(CannotRepair);

                Details = WatchedMemberDetails.CannotRepairDetails;
            }
            finally
            {
                if (_DataLock.IsReadLockHeld)
                {
                    _DataLock.ExitReadLock();
                }
            }

            HpLogger.Log.TraceOut();
            return result;
        }

        public async Task<WatchAndFixResult> RunWatchAndFixAsync(bool waitBeforeStart, WatchReason watchReason = WatchReason.Normal)
        {
            return await ThreadHelper.StartNewTask(() => { return DoWatchAndFix(watchReason); });
        }

        public string GetErrorInformation()
        {
            return Status.ToString();
        }

        public void SetStatus(WatchedMemberStatus itemStatus)
        {
            lock (_statusLock)
            {
                Status = itemStatus;
            }
        }

        public void Update(IWatchedItemMember newMember)
        {

            // Members of any other type are ignored; the new Options list is taken by reference,
            // not copied.
            if (newMember is OptionGroupItem optionItem)
            {
                // The swap excludes a check running on another task, which holds the read lock.
                _DataLock.EnterWriteLock();
                try
                {
                    // Old keys must be disposed before Options changes, because Dispose finds them
                    // through the current selected option; after the swap only the new selection's
                    // keys are watched.
                    Dispose();

                    Options = optionItem.Options;

                    WatchSelectedOption();
                }
                finally
                {
                    _DataLock.ExitWriteLock();
                }
            }
        }
        public virtual bool CanMemberBeWatched()
        {
            return true;
        }
        /// <summary>
        /// Static, so every OptionGroupItem serializes its status writes on this one lock.
        /// </summary>
        static object _statusLock = new object();
    }
}
