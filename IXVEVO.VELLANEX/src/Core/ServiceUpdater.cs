/*
 * Watches the running assembly's folder for a replacement executable, checks that it is authentic,
 * and reinstalls the secondary service from it. The constructor picks which file name to watch
 * from the current service's executable name. When watching, Start checks once for a file that is
 * already there and then subscribes to Created and Renamed events. The event handler pauses events
 * while it waits for the file to be released, validates it and calls PerformUpdate. PerformUpdate
 * first renames a downloaded file to the default executable name, then installs the service
 * through a retrier. Stop, Dispose and the finalizer tear the watcher down.
 */
using IXVEVO.VELLANEX.Helper;
using IXVEVO.VELLANEX.Logger;
using IXVEVO.VELLANEX.Watcher;
using System;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Threading;

namespace IXVEVO.VELLANEX.Core
{
    internal class ServiceUpdater : IDisposable
    {
        FileSystemWatcher _FolderWatcher;
        /// <summary>
        /// _FileToBeWatched stays null when the current executable name is neither the secondary
        /// nor the default name. All paths are built relative to _ExecutionFolder.
        /// </summary>
        String _ExecutionFolder,_FileToBeWatched;
        /// <summary>
        /// Used with the 300 ms sleep in the event handler, so a locked file is waited on for at
        /// most 5 × 300 = 1500 ms, which matches the timeout log message.
        /// </summary>
        private const int checkFileOpenMaxRetries = 5;
        public ServiceUpdater(bool isWatcher = true)
        {
            HpLogger.Log.TraceIn();
            _ExecutionFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
          
            //according to the current instance, find the FilenameToBeWatched
           

            if (State.Instance.CurrentServiceData.ExecutableName == ExecutableName.SECONDARY_EXECUTABLE_NAME)
                _FileToBeWatched = ExecutableName.DOWNLOADED_EXECUTABLE_NAME;
            else if( State.Instance.CurrentServiceData.ExecutableName == ExecutableName.DEFAULT_EXECUTABLE_NAME)
                _FileToBeWatched = ExecutableName.SECONDARY_EXECUTABLE_NAME;

            // With isWatcher false, no watcher is created, so Stop does nothing and only the
            // public CheckForFileNow and PerformUpdate methods are useful.
            if (isWatcher)
            {
                HpLogger.Log.Verbose("Service updater: Watching the folder " + _ExecutionFolder + " for changes in files like " + _FileToBeWatched + " ");
                // Filter is the exact file name, so events fire only for that name. Raising stays
                // off until Start has done its first manual check.
                _FolderWatcher = new FileSystemWatcher() { Path = _ExecutionFolder, Filter = _FileToBeWatched, EnableRaisingEvents = false };
                Start();
            }
            HpLogger.Log.TraceOut();
        }

        private void Start()
        {
            // Catches a file that was already in the folder before the watcher started, since no
            // Created event would ever fire for it.
            CheckForFileNow();
            _FolderWatcher.EnableRaisingEvents = true;
            _FolderWatcher.Created += FolderWatcher_Created;
            // Renamed shares the Created handler; for a rename, e.Name and e.FullPath carry the
            // new name, which is the one matching the filter.
            _FolderWatcher.Renamed += FolderWatcher_Created;
        }

        /// <summary>
        /// Returns true only when the file exists, passes the authenticity check and the install
        /// reports success; isQuickUpdate is passed on to both the check and PerformUpdate.
        /// </summary>
        public bool CheckForFileNow(bool isQuickUpdate = false)
        {
            HpLogger.Log.TraceIn();

            //find the file in WatchFilename in location executionLocation. Do a quick update
            string filePathToBeWatched = Path.Combine(_ExecutionFolder, _FileToBeWatched);
            bool didUpdate = false;
            if (File.Exists(filePathToBeWatched))
            {
                if (FileHelper.CheckFileAuthenticity(filePathToBeWatched, isQuickUpdate))
                {
                    // Passes the bare file name, because PerformUpdate joins it to
                    // _ExecutionFolder itself.
                    didUpdate = PerformUpdate(_FileToBeWatched, isQuickUpdate);
                }
                else
                {
                    HpLogger.Log.Verbose("The updated file in the folder doesnt match the file authenticity");
                }
            }
            else
            {
                HpLogger.Log.Verbose("No updated file in the folder");
            }
            HpLogger.Log.TraceOut();
            return didUpdate;
        }

        private void FolderWatcher_Created(object sender, FileSystemEventArgs e)
        {
            HpLogger.Log.TraceIn();
            switch (e.ChangeType)
            {
                case WatcherChangeTypes.Created:
                case WatcherChangeTypes.Renamed: //the file could come with another name and then rename to the default name
                    // The handler runs synchronously and can sleep up to 1500 ms and then run an
                    // install, so events are turned off for that whole time.
                    _FolderWatcher.EnableRaisingEvents = false; //disable events so we dont Re-enter
                    HpLogger.Log.Verbose("File " + e.Name + " was found in the folder");
                    bool fileOpenable = false;
                    // we are going to check the file is openable every 300ms, up to 5 checks
                    for (int i = 0; i < checkFileOpenMaxRetries; i++)
                    {
                        // The check asks for exclusive access, so it fails while the writer still
                        // has the file open. Example: if the file is locked for the first two
                        // tries, the loop succeeds on the third, after 600 ms of sleeping.
                        fileOpenable = IsFileOpenable(e.FullPath);
                        if (fileOpenable)
                        {
                            break;
                        }
                        Thread.Sleep(300);
                    }

                    if (!fileOpenable)
                    {
                        HpLogger.Log.Verbose("File " + e.Name + " was not created within 1500 ms.");
                    }
                    else
                    {
                        try
                        {
                            // A failed authenticity check is not logged here. Exceptions from the
                            // check or the update are logged and swallowed so that events are
                            // still turned back on below.
                            if (FileHelper.CheckFileAuthenticity(e.FullPath))
                            {                            
                                HpLogger.Log.Verbose("File " + e.Name + " was validated. Performing update");
                                // A full, non-quick update is run here, and its result is ignored.
                                PerformUpdate(e.Name);
                            }
                        }
                        catch (Exception ex)
                        {
                            HpLogger.Log.Exception(ex, "Error on updating from file " + e.FullPath);
                        }
                    }
                    // Turned back on whatever the outcome, including a timeout or an exception.
                    _FolderWatcher.EnableRaisingEvents = true;
                    break;
                default:
                    break;

            }
            HpLogger.Log.TraceOut();
        }

        public bool PerformUpdate(string fileName, bool isQuickUpdate = false)
        {
            HpLogger.Log.TraceIn();
            string fileLocation = Path.Combine(_ExecutionFolder, fileName);

            //rename the downloaded file to the default executable name
            bool renamedAlready = false;
            // Only the downloaded name is renamed; a file that already has the secondary name is
            // installed from where it is.
            if (fileName == ExecutableName.DOWNLOADED_EXECUTABLE_NAME)
            {
                string fullDestinationFileFullPath = Path.Combine(_ExecutionFolder, ExecutableName.DEFAULT_EXECUTABLE_NAME);

                // The existing default executable is deleted first because File.Move throws when
                // the destination already exists.
                if (File.Exists(fullDestinationFileFullPath))
                {
                    try
                    {
                        HpLogger.Log.Verbose("Deleting existing file " + fullDestinationFileFullPath + ".");
                        File.Delete(fullDestinationFileFullPath);
                    }
                    catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
                    {
                        // If the delete fails, the method logs it and carries on; the Move below
                        // then throws IOException, which is caught and logged.
                        HpLogger.Log.Exception(e, "Error on deleting file " + fullDestinationFileFullPath);
                    }
                }

                try
                {
                    HpLogger.Log.Verbose("Renaming existing file from " + fileLocation + " to " + fullDestinationFileFullPath + ".");
                    File.Move(fileLocation, fullDestinationFileFullPath);
                    renamedAlready = true;
                }
                catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
                {
                    HpLogger.Log.Exception(e, "Error on renaming file " + fullDestinationFileFullPath);
                }
                // If the rename failed, the install goes ahead from the downloaded file's original
                // path.
                if (renamedAlready)
                {
                    HpLogger.Log.Verbose("The file renaming was a success. Installing the service using the default executable name.");
                    fileLocation = fullDestinationFileFullPath;
                }
            }


            string serviceName = State.Instance.SecondaryServiceData.ServiceName;
            string serviceDisplayName = State.Instance.SecondaryServiceData.ServiceDisplayName;
            HpLogger.Log.Verbose("Performing installation of the service " + serviceName + " in current machine, with file " + fileLocation + " and service name = " + serviceDisplayName);

            // A quick update leaves the agent registry item registered.
            if (!isQuickUpdate)
            {
                //unregister agent install since we are performing a full update
                WatchedItemHandler.Instance.UnregisterAgentRegistryItem();
            }

            Func<bool> serviceInstallFunc = new Func<bool>(() =>
                {
                    return ServiceInstallerHelper.InstallService(serviceName, serviceDisplayName, fileLocation, true, true, isQuickUpdate);
                });

            CommandRetrier<bool> retriedInstall = new CommandRetrier<bool>();
            // The predicate returns true for a false install result, marking it as a failed
            // attempt; 3 and 1000 are passed to TryWithDelay with it.
            bool installServiceResult = retriedInstall.TryWithDelay(serviceInstallFunc, (x) => { return !x; }, 3, 1000);

            HpLogger.Log.TraceOut();
            return installServiceResult;
        }

        public void Stop()
        {
            // Because the field is set to null afterwards, later calls to Stop, Dispose or the
            // finalizer do nothing.
            if (_FolderWatcher != null)
            {
                try
                {
                    _FolderWatcher.EnableRaisingEvents = false;
                    _FolderWatcher.Created -= FolderWatcher_Created;
                    _FolderWatcher.Renamed -= FolderWatcher_Created;
                }
                catch
                {
                }
                finally
                {
                    // Runs even if unsubscribing threw, since that catch is empty.
                    _FolderWatcher.Dispose();
                    _FolderWatcher = null;
                }

            }
        }

        /// <summary>
        /// Routes to Dispose, so a watcher that was never disposed explicitly is still stopped when
        /// the object is finalized.
        /// </summary>
        ~ServiceUpdater()
        {
            Dispose();
        }

        /// <summary>
        /// Returns the first free path by adding a counter before the extension. Example: if
        /// app.exe exists, it tries app(1).exe and then app(2).exe. If fullPath does not exist, it
        /// is returned unchanged.
        /// </summary>
        private string RenameFile(string fullPath)
        {
            int i = 1;
            string fileWithoutExtension = Path.GetFileNameWithoutExtension(fullPath);
            string ext = Path.GetExtension(fullPath);
            string directory = Path.GetDirectoryName(fullPath);
            string newFilenameFullPath = fullPath;
            while (File.Exists(newFilenameFullPath))
            {
                string destinationFilename = String.Format(@"{0}({1})", fileWithoutExtension, i++);
                newFilenameFullPath = Path.Combine(directory, destinationFilename + ext);
            }
            return newFilenameFullPath;
        }

        private bool IsFileOpenable(string fileFullPath)
        {
            try
            {
                //Wait until the file is closed before testing if it was valid
                using (FileStream inputStream = File.Open(fileFullPath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    return true;
                }
            }
            catch (IOException)
            {
                // This also covers a missing file, since FileNotFoundException derives from
                // IOException, and returns false without logging.
                return false;
            }
            catch (Exception e)
            {
                // Other failures, such as access denied, are logged but otherwise treated the same
                // as a locked file.
                HpLogger.Log.Verbose("Unexpected error while trying to open " + fileFullPath + ": " + e.Message);
                return false;
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
