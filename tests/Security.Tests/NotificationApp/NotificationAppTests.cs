/*
 * Tests the notification app's file log, its XML named-pipe messages and QuarantinedItem equality.
 * Each instance gets its own registry key and points XDG_CONFIG_HOME at _standIn.Root, so log
 * files land under that root. Dispose restores the earlier XDG_CONFIG_HOME value and deletes the
 * key. RoundTrip nests a serialized message inside a NamedPipeMessage, serializes that, and parses
 * both layers back.
 */
using System;
using System.IO;
using Microsoft.Win32;
using NotificationApp.Helper;
using NotificationApp.Logger;
using NotificationApp.NamedPipe.Message;
using NotificationApp.NamedPipe.Message.DeviceNotification;
using NotificationApp.NamedPipe.Message.ManifestUpdate;
using NotificationApp.NamedPipe.Message.RemoveNetworkIsolation;
using NotificationApp.NamedPipe.Message.ResumeSuspendedItem;
using NotificationApp.NamedPipe.Message.SystemStatusUpdate;
using NotificationApp.NamedPipe.Message.UpdateUncompliantItem;
using Xunit;

namespace Security.Tests.NotificationApp
{
    /// <summary>
    /// The app's parts that run under Mono (no WPF): its log, its pipe messages, QuarantinedItem.
    /// %appdata% (XDG_CONFIG_HOME under Mono) is a temporary folder, the registry key is the test's own
    /// (in a temporary registry when this is the first registry user of the process).
    /// </summary>
    public sealed class NotificationAppTests : IDisposable
    {
        private readonly StandIn _standIn = new StandIn();
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the value before
        /// the constructor replaces it.
        /// </summary>
        private readonly string? _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        /// <summary>
        /// A new GUID per instance keeps each test's log settings apart. Dispose deletes the whole
        /// tree and ignores it when absent, since only one test creates it.
        /// </summary>
        private readonly string _productKey = @"SOFTWARE\IXVEVO\Security.Tests-" + Guid.NewGuid().ToString("N");

        public NotificationAppTests()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")))
            {
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "security-tests-registry-" + Guid.NewGuid().ToString("N")));
            }

            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _standIn.Root);
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(_productKey, false);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
            _standIn.Dispose();
        }

        [Fact]
        public void Log_WritesLinesAtOrAboveTheFileLevel_AndDropsLowerOnes()
        {
            // The file listener is at Information, so Warning is written, Verbose is dropped, and
            // the exception entry is written as Critical with its message.
            var log = NewLog(out string path);

            log.Warning("kept {0}", 1);
            log.Verbose("dropped");
            log.Exception(new InvalidOperationException("boom"));

            string text = File.ReadAllText(path);
            // A kept line holds the level, a positive number in brackets, the calling test method
            // with its signature, and the message with {0} replaced by 1.
            Assert.Matches(@"Warning \[[1-9][0-9]*\] \S*NotificationAppTests::Log_Writes\S*\{void\(\)\} kept 1", text);
            Assert.Contains("Critical", text);
            Assert.Contains("boom", text);
            Assert.DoesNotContain("dropped", text);
        }

        [Fact]
        public void Log_RegistryValuesOverrideTheLevelAndCapTheSize()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(_productKey))
            {
                // MinLogLevel Verbose overrides the listener's Information level. A MaxLogSize of
                // 1 is small enough that the second write first moves the file to a .old copy.
                key.SetValue("MinLogLevel", "Verbose");
                key.SetValue("MaxLogSize", 1, RegistryValueKind.DWord);
            }

            var log = NewLog(out string path);
            log.Verbose("first");
            log.Verbose("second");

            Assert.Contains("first", File.ReadAllText(path + ".old"));
            Assert.DoesNotContain("first", File.ReadAllText(path));
            Assert.Contains("second", File.ReadAllText(path));
        }

        [Fact]
        public void PipeMessages_SurviveTheEnvelope_WithTheTypeNameOnTheWire()
        {
            var item = NewItem();

            // The collection initializer calls Add on the existing UncompliantItems list, so the
            // list must be non-null after construction.
            var status = RoundTrip(NotificationAppMessageType.SystemStatusUpdate, new SystemStatusNotification { Status = "Protected", UncompliantItems = { item } });
            Assert.Equal("Protected", status.Status);
            Assert.True(item.Equals(Assert.Single(status.UncompliantItems)));

            var manifest = RoundTrip(NotificationAppMessageType.ManifestUpdate, new ManifestUpdate { FaultOperationMode = "Restore", OverwritePermission = true });
            Assert.Equal("Restore", manifest.FaultOperationMode);
            Assert.True(manifest.OverwritePermission);

            var update = RoundTrip(NotificationAppMessageType.UpdateUncompliantItem, new UpdateUncompliantItem { ItemToUpdate = item }).ItemToUpdate;
            // Equals ignores Guid and size, so those two are checked separately to show they
            // survive the trip.
            Assert.True(item.Equals(update));
            Assert.Equal(item.Guid, update.Guid);
            Assert.Equal(item.AttackerSize, update.AttackerSize);

            var register = RoundTrip(NotificationAppMessageType.RegisterNetworkDeviceNodeChages, new RegisterNetworkDeviceChanges { EventToListen = DeviceEvent.Unregister });
            Assert.Equal(DeviceEvent.Unregister, register.EventToListen);

            var device = RoundTrip(NotificationAppMessageType.NotifyNetworkDeviceNodeChanged, new DeviceNotification { EventDispatched = DeviceEvent.DevNodeChanged });
            Assert.Equal(DeviceEvent.DevNodeChanged, device.EventDispatched);
            // A null name must come back as null.
            Assert.Null(device.Dbcc_name);

            Assert.Equal(item.Guid, RoundTrip(NotificationAppMessageType.ResumeSuspendedItem, new ResumeSuspendedItem { Guid = item.Guid }).Guid);
            // A message with no values still round-trips to a non-null object.
            Assert.NotNull(RoundTrip(NotificationAppMessageType.RemoveNetworkIsolation, new ChangeNetworkIsolationState()));
        }

        [Fact]
        public void QuarantinedItem_Equals_IgnoresGuidAndSize_ButNotTheIncident()
        {
            var item = NewItem();

            // The copy keeps every field except the new Guid and size and still counts as equal; a
            // timestamp one second later does not, and null is never equal.
            Assert.True(item.Equals(new QuarantinedItem(item) { Guid = Guid.NewGuid(), AttackerSize = 1 }));
            Assert.False(item.Equals(new QuarantinedItem(item) { TimeStamp = item.TimeStamp.AddSeconds(1) }));
            Assert.False(item.Equals(null));
        }

        private hpLog NewLog(out string path)
        {
            string name = "HPSureRun-Tests.log";
            path = Path.Combine(_standIn.Root, "hpqlog", name);
            var log = new hpLog();
            // The listener gets only the part of _productKey after its fixed prefix, which is how
            // it reads the MinLogLevel and MaxLogSize values the registry test writes under
            // _productKey.
            log.Listeners.Add(new LogListenerFile(Level.Information, _productKey.Substring(@"SOFTWARE\IXVEVO\".Length), "MinLogLevel", name, "MaxLogSize"));
            return log;
        }

        private static T RoundTrip<T>(NotificationAppMessageType type, T inner)
        {
            // The inner message travels as an XML string inside the envelope's XML.
            var envelope = new NamedPipeMessage { MessageType = type, Message = XmlSerializationExtension.SerializeObjectToXml(inner) };
            string wire = XmlSerializationExtension.SerializeObjectToXml(envelope);

            // The type must appear by its enum name, not as a number, between MessageType tags.
            Assert.Contains("<MessageType>" + type + "</MessageType>", wire);
            var received = XmlSerializationExtension.ParseXmlToObject<NamedPipeMessage>(wire);
            Assert.Equal(type, received.MessageType);
            return XmlSerializationExtension.ParseXmlToObject<T>(received.Message);
        }

        private static QuarantinedItem NewItem()
        {
            return new QuarantinedItem
            {
                Guid = Guid.NewGuid(),
                WatchedItemName = "Antivirus",
                AttackedName = "svc.exe",
                AttackerName = "evil.exe",
                AttackerPath = @"C:\temp\evil.exe",
                AttackerSize = 4096,
                TimeStamp = new DateTime(2026, 12, 14, 15, 30, 45),
            };
        }
    }
}
