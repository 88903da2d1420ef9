/*
 * Sends compliance events for ten check categories (application, antivirus, firewall, DEP,
 * directory, registry, registry group, user accounts, BIOS settings and services) through one
 * shared AnalyticsHelper. Each public method builds a fresh SureRunComplianceDataClass stamped
 * with the current local time and its fixed category. The record's name and level both come from
 * the state type. The method then hands the record and its optional strings to SendEvent or
 * SendEventAsync. Those two private methods copy the strings into the record's Parameter
 * properties and forward the record to the shared helper, which creates and registers its
 * analytics session on first use.
 */
using IXVEVO.VELLANEX.Analytics.DataClasses;
using IXVEVO.VELLANEX.Analytics.DataClasses.Enums;
using IXVEVO.VELLANEX.Analytics.DataClasses.Resources;
using IXVEVO.VELLANEX.Util;

namespace IXVEVO.VELLANEX.Analytics
{
    /// <summary>
    /// Static, so every caller goes through the single helper below and therefore a single
    /// analytics session.
    /// </summary>
    public static class AnalyticsComplianceHelper
    {
        /// <summary>
        /// Created once by the static constructor; every sync and async method funnels through it,
        /// so the session it owns is built on the first send and reused afterwards.
        /// </summary>
        private static AnalyticsHelper<SureRunComplianceDataClass> analyticsHelper;

        /// <summary>
        /// Runs before any member is used, so analyticsHelper is already set when a send method
        /// reads it.
        /// </summary>
        static AnalyticsComplianceHelper()
        {
            analyticsHelper = new AnalyticsHelper<SureRunComplianceDataClass>();
        }

        /// <summary>
        /// Returns the AnalyticsHelper.SendEvent result: true only when consent was found and the
        /// event was collected and sent. It returns false on missing consent, failed registration
        /// or any exception. Optional strings land in Parameter1 to Parameter4 in order.
        /// </summary>
        public static bool SendApplicationEvent(SureRunComplianceStateTypes eventType, params string[] optionalParameters)
        {
            return SendEvent(new SureRunComplianceDataClass
            {
                DateTime = System.DateTime.Now,
                Type = SureRunComplianceDataClassTypes.Application,
                Name = eventType.ToAnalyticsDisplayName(),
                Level = eventType.GetAnalyticsLogLevel()
            }, optionalParameters);
        }

        /// <summary>
        /// Same record shape as SendApplicationEvent, tagged with the Antivirus category; the name
        /// and level come from eventType through its extension methods.
        /// </summary>
        public static bool SendAntiVirusEvent(SureRunComplianceStateTypes eventType, params string[] optionalParameters)
        {
            return SendEvent(new SureRunComplianceDataClass
            {
                DateTime = System.DateTime.Now,
                Type = SureRunComplianceDataClassTypes.Antivirus,
                Name = eventType.ToAnalyticsDisplayName(),
                Level = eventType.GetAnalyticsLogLevel()
            }, optionalParameters);
        }

        /// <summary>
        /// Firewall counterpart; the caller waits while consent is checked and the event is
        /// collected and sent.
        /// </summary>
        public static bool SendFirewallEvent(SureRunComplianceStateTypes eventType, params string[] optionalParameters)
        {
            return SendEvent(new SureRunComplianceDataClass
            {
                DateTime = System.DateTime.Now,
                Type = SureRunComplianceDataClassTypes.Firewall,
                Name = eventType.ToAnalyticsDisplayName(),
                Level = eventType.GetAnalyticsLogLevel()
            }, optionalParameters);
        }

        /// <summary>
        /// DEP counterpart of the synchronous senders.
        /// </summary>
        public static bool SendDEPEvent(SureRunComplianceStateTypes eventType, params string[] optionalParameters)
        {
            return SendEvent(new SureRunComplianceDataClass
            {
                DateTime = System.DateTime.Now,
                Type = SureRunComplianceDataClassTypes.DEP,
                Name = eventType.ToAnalyticsDisplayName(),
                Level = eventType.GetAnalyticsLogLevel()
            }, optionalParameters);
        }

        /// <summary>
        /// Directory counterpart; an optional parameter longer than 64 characters, such as a long
        /// path, is shortened to its first 10 characters, "..." and its last 51.
        /// </summary>
        public static bool SendDirectoryEvent(SureRunComplianceStateTypes eventType, params string[] optionalParameters)
        {
            return SendEvent(new SureRunComplianceDataClass
            {
                DateTime = System.DateTime.Now,
                Type = SureRunComplianceDataClassTypes.Directory,
                Name = eventType.ToAnalyticsDisplayName(),
                Level = eventType.GetAnalyticsLogLevel()
            }, optionalParameters);
        }

        /// <summary>
        /// Registry counterpart; only the first four optional strings are kept, because the record
        /// has no Parameter5 property.
        /// </summary>
        public static bool SendRegistryEvent(SureRunComplianceStateTypes eventType, params string[] optionalParameters)
        {
            return SendEvent(new SureRunComplianceDataClass
            {
                DateTime = System.DateTime.Now,
                Type = SureRunComplianceDataClassTypes.Registry,
                Name = eventType.ToAnalyticsDisplayName(),
                Level = eventType.GetAnalyticsLogLevel()
            }, optionalParameters);
        }

        /// <summary>
        /// Registry group counterpart of the synchronous senders.
        /// </summary>
        public static bool SendRegistryGroupEvent(SureRunComplianceStateTypes eventType, params string[] optionalParameters)
        {
            return SendEvent(new SureRunComplianceDataClass
            {
                DateTime = System.DateTime.Now,
                Type = SureRunComplianceDataClassTypes.RegistryGroup,
                Name = eventType.ToAnalyticsDisplayName(),
                Level = eventType.GetAnalyticsLogLevel()
            }, optionalParameters);
        }

        /// <summary>
        /// User account counterpart of the synchronous senders.
        /// </summary>
        public static bool SendUserAccountEvent(SureRunComplianceStateTypes eventType, params string[] optionalParameters)
        {
            return SendEvent(new SureRunComplianceDataClass
            {
                DateTime = System.DateTime.Now,
                Type = SureRunComplianceDataClassTypes.UserAccounts,
                Name = eventType.ToAnalyticsDisplayName(),
                Level = eventType.GetAnalyticsLogLevel()
            }, optionalParameters);
        }

        /// <summary>
        /// BIOS settings counterpart of the synchronous senders.
        /// </summary>
        public static bool SendBiosSettingsEvent(SureRunComplianceStateTypes eventType, params string[] optionalParameters)
        {
            return SendEvent(new SureRunComplianceDataClass
            {
                DateTime = System.DateTime.Now,
                Type = SureRunComplianceDataClassTypes.BiosSettings,
                Name = eventType.ToAnalyticsDisplayName(),
                Level = eventType.GetAnalyticsLogLevel()
            }, optionalParameters);
        }

        /// <summary>
        /// Service counterpart; despite the plural name it sends a single record per call.
        /// </summary>
        public static bool SendServiceEvents(SureRunComplianceStateTypes eventType, params string[] optionalParameters)
        {
            return SendEvent(new SureRunComplianceDataClass
            {
                DateTime = System.DateTime.Now,
                Type = SureRunComplianceDataClassTypes.Service,
                Name = eventType.ToAnalyticsDisplayName(),
                Level = eventType.GetAnalyticsLogLevel()
            }, optionalParameters);
        }

        /// <summary>
        /// Fire-and-forget form of SendApplicationEvent: it returns at once and the send runs on a
        /// task started by ThreadHelper. The caller sees neither the outcome nor any exception.
        /// </summary>
        public static void SendApplicationEventAsync(SureRunComplianceStateTypes eventType, params string[] optionalParameters)
        {
            SendEventAsync(new SureRunComplianceDataClass
            {
                DateTime = System.DateTime.Now,
                Type = SureRunComplianceDataClassTypes.Application,
                Name = eventType.ToAnalyticsDisplayName(),
                Level = eventType.GetAnalyticsLogLevel()
            }, optionalParameters);
        }

        /// <summary>
        /// The timestamp is taken on the caller's thread before the task starts, so the record
        /// reflects the call time even if the send waits behind other background sends.
        /// </summary>
        public static void SendAntiVirusEventAsync(SureRunComplianceStateTypes eventType, params string[] optionalParameters)
        {
            SendEventAsync(new SureRunComplianceDataClass
            {
                DateTime = System.DateTime.Now,
                Type = SureRunComplianceDataClassTypes.Antivirus,
                Name = eventType.ToAnalyticsDisplayName(),
                Level = eventType.GetAnalyticsLogLevel()
            }, optionalParameters);
        }

        /// <summary>
        /// Firewall counterpart of the asynchronous senders.
        /// </summary>
        public static void SendFirewallEventAsync(SureRunComplianceStateTypes eventType, params string[] optionalParameters)
        {
            SendEventAsync(new SureRunComplianceDataClass
            {
                DateTime = System.DateTime.Now,
                Type = SureRunComplianceDataClassTypes.Firewall,
                Name = eventType.ToAnalyticsDisplayName(),
                Level = eventType.GetAnalyticsLogLevel()
            }, optionalParameters);
        }

        /// <summary>
        /// DEP counterpart of the asynchronous senders.
        /// </summary>
        public static void SendDEPEventAsync(SureRunComplianceStateTypes eventType, params string[] optionalParameters)
        {
            SendEventAsync(new SureRunComplianceDataClass
            {
                DateTime = System.DateTime.Now,
                Type = SureRunComplianceDataClassTypes.DEP,
                Name = eventType.ToAnalyticsDisplayName(),
                Level = eventType.GetAnalyticsLogLevel()
            }, optionalParameters);
        }

        /// <summary>
        /// Directory counterpart of the asynchronous senders; the same 64-character shortening
        /// applies.
        /// </summary>
        public static void SendDirectoryEventAsync(SureRunComplianceStateTypes eventType, params string[] optionalParameters)
        {
            SendEventAsync(new SureRunComplianceDataClass
            {
                DateTime = System.DateTime.Now,
                Type = SureRunComplianceDataClassTypes.Directory,
                Name = eventType.ToAnalyticsDisplayName(),
                Level = eventType.GetAnalyticsLogLevel()
            }, optionalParameters);
        }

        /// <summary>
        /// Registry counterpart of the asynchronous senders.
        /// </summary>
        public static void SendRegistryEventAsync(SureRunComplianceStateTypes eventType, params string[] optionalParameters)
        {
            SendEventAsync(new SureRunComplianceDataClass
            {
                DateTime = System.DateTime.Now,
                Type = SureRunComplianceDataClassTypes.Registry,
                Name = eventType.ToAnalyticsDisplayName(),
                Level = eventType.GetAnalyticsLogLevel()
            }, optionalParameters);
        }

        /// <summary>
        /// Registry group counterpart of the asynchronous senders.
        /// </summary>
        public static void SendRegistryGroupEventAsync(SureRunComplianceStateTypes eventType, params string[] optionalParameters)
        {
            SendEventAsync(new SureRunComplianceDataClass
            {
                DateTime = System.DateTime.Now,
                Type = SureRunComplianceDataClassTypes.RegistryGroup,
                Name = eventType.ToAnalyticsDisplayName(),
                Level = eventType.GetAnalyticsLogLevel()
            }, optionalParameters);
        }

        /// <summary>
        /// User account counterpart of the asynchronous senders.
        /// </summary>
        public static void SendUserAccountEventAsync(SureRunComplianceStateTypes eventType, params string[] optionalParameters)
        {
            SendEventAsync(new SureRunComplianceDataClass
            {
                DateTime = System.DateTime.Now,
                Type = SureRunComplianceDataClassTypes.UserAccounts,
                Name = eventType.ToAnalyticsDisplayName(),
                Level = eventType.GetAnalyticsLogLevel()
            }, optionalParameters);
        }

        /// <summary>
        /// BIOS settings counterpart of the asynchronous senders.
        /// </summary>
        public static void SendBiosSettingsEventAsync(SureRunComplianceStateTypes eventType, params string[] optionalParameters)
        {
            SendEventAsync(new SureRunComplianceDataClass
            {
                DateTime = System.DateTime.Now,
                Type = SureRunComplianceDataClassTypes.BiosSettings,
                Name = eventType.ToAnalyticsDisplayName(),
                Level = eventType.GetAnalyticsLogLevel()
            }, optionalParameters);
        }

        /// <summary>
        /// Service counterpart of the asynchronous senders.
        /// </summary>
        public static void SendServiceEventsAsync(SureRunComplianceStateTypes eventType, params string[] optionalParameters)
        {
            SendEventAsync(new SureRunComplianceDataClass
            {
                DateTime = System.DateTime.Now,
                Type = SureRunComplianceDataClassTypes.Service,
                Name = eventType.ToAnalyticsDisplayName(),
                Level = eventType.GetAnalyticsLogLevel()
            }, optionalParameters);
        }

        /// <summary>
        /// Shared path for the synchronous senders; the constraint lets any
        /// SureRunComplianceDataClass subtype pass through.
        /// </summary>
        private static bool SendEvent<T>(T dataClass, params string[] optionalParameters) where T : SureRunComplianceDataClass
        {
            // Parameters must be set before the record is handed over. SetParameters logs and
            // swallows its own errors, so a bad parameter leaves later slots unset rather than
            // stopping the send.
            dataClass.SetParameters(optionalParameters);
            // On the first call this also creates the session and registers the data class inside
            // the helper's Setup.
            return analyticsHelper.SendEvent(dataClass);
        }

        /// <summary>
        /// Asynchronous twin of SendEvent, with no result.
        /// </summary>
        private static void SendEventAsync<T>(T dataClass, params string[] optionalParameters) where T : SureRunComplianceDataClass
        {
            // Runs on the caller's thread, so the record is complete before any background work
            // touches it.
            dataClass.SetParameters(optionalParameters);
            // Returns immediately; a failure inside the task is caught and only resets the
            // helper's session.
            analyticsHelper.SendEventAsync(dataClass);
        }
    }
}
