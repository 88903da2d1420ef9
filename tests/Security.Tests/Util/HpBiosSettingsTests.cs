/*
 * Feeds HpBiosSettings a WMI repository written as wmi.json into the StandIn folder, keyed by
 * namespace, then class, then instances with Name and Value, and checks both the lookups and how
 * they fail.
 */
using System;
using System.Management;
using IXVEVO.PlatformCertificate.Util.Services;
using Xunit;

namespace Security.Tests.Util
{
    public class HpBiosSettingsTests
    {
        private const string Repository = @"{ ""root\\hp\\instrumentedBIOS"": { ""HP_BIOSSetting"": [
            { ""Name"": ""Serial Number"", ""Value"": ""5CD1234XYZ"" },
            { ""Name"": ""Feature Byte"", ""Value"": ""3X47676J6S6b7K7R7T7W7m7saBapaqau.Hr"" } ] } }";

        [Fact]
        public void ReadsSerialNumberAndFeatureByte_FromWmi()
        {
            using var standIn = new StandIn();
            standIn.Write("wmi.json", Repository);
            var settings = new HpBiosSettings();

            Assert.Equal("5CD1234XYZ", settings.GetSerialNumber());
            Assert.Equal("3X47676J6S6b7K7R7T7W7m7saBapaqau.Hr", settings.GetFeatureByte());
        }

        [Fact]
        public void MissingSetting_AndMissingNamespace_Fail()
        {
            using var standIn = new StandIn();
            // A namespace and class with no instances fail with InvalidOperationException, while
            // the missing namespace below fails earlier with ManagementException.
            standIn.Write("wmi.json", @"{ ""root\\hp\\instrumentedBIOS"": { ""HP_BIOSSetting"": [] } }");

            Assert.Throws<InvalidOperationException>(() => new HpBiosSettings().GetSerialNumber());

            standIn.Write("wmi.json", "{}");
            Assert.Throws<ManagementException>(() => new HpBiosSettings().GetSerialNumber());
        }
    }
}
