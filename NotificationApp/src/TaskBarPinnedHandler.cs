using System.IO;

namespace NotificationApp
{
    /// <summary>
    /// Taskbar pins of the app.
    /// </summary>
    public static class TaskBarPinnedHandler
    {
        /// <summary>
        /// Removes the pinned shortcut; a missing one is no error.
        /// </summary>
        public static void RemovePinnedIcon(string lnkPath)
        {
            File.Delete(lnkPath);
        }
    }
}
