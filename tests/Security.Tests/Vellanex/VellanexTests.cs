/*
 * Xunit facts that check four library types in isolation: a symmetric string cipher, the
 * quarantine record's text form, a level-name string and an ordered BIOS list setting. Each test
 * builds its input inline and shares no state, so they can run in any order.
 */
using System;
using System.Collections.Generic;
using IXVEVO.VELLANEX.Analytics.DataClasses.Resources;
using IXVEVO.VELLANEX.Bios.PublicWmi;
using IXVEVO.VELLANEX.Bios.PublicWmi.Models;
using IXVEVO.VELLANEX.Watcher;
using Xunit;

namespace Security.Tests.Vellanex
{
    public class VellanexTests
    {
        [Fact]
        public void SimpleSymmetricCrypt_RoundTrips_AndKeyMatters()
        {
            var encrypted = SimpleSymmetricCrypt.Encrypt("BIOS password", "key-one");

            Assert.NotEqual("BIOS password", encrypted);
            Assert.Equal("BIOS password", SimpleSymmetricCrypt.Decrypt(encrypted, "key-one"));
            // A wrong key must fail by throwing rather than return other text; ThrowsAny accepts
            // any exception type.
            Assert.ThrowsAny<Exception>(() => SimpleSymmetricCrypt.Decrypt(encrypted, "key-two"));
        }

        [Fact]
        public void QuarantinedItem_DataStringRoundTrips_AndRejectsShortLines()
        {
            var item = new QuarantinedItem
            {
                Guid = Guid.NewGuid(),
                WatchedItemName = "Antivirus",
                AttackedName = "svc.exe",
                AttackerName = "evil.exe",
                AttackerPath = @"C:\temp\evil.exe",
                AttackerSize = 4096,
                TimeStamp = new DateTime(2026, 12, 14, 15, 30, 45),
            };

            // Rebuilding from DataString and serializing again must give the same text, so every
            // field set above survives the round trip.
            var parsed = new QuarantinedItem(item.DataString);

            Assert.Equal(item.DataString, parsed.DataString);
            Assert.True(item.Equals(parsed));
            // Throws requires exactly System.Exception, not a subtype; a three-field line is too
            // short for the constructor.
            Assert.Throws<Exception>(() => new QuarantinedItem("only|three|fields"));
        }

        [Fact]
        public void DataClassLevelName_LoadsItsEmbeddedStrings()
        {
            Assert.Equal("Warning", DataClassLevelName.Warning);
        }

        [Fact]
        public void BiosOrderedListSetting_KeepsTheGivenAndTheAssignedOrder()
        {
            var setting = new BiosOrderedListSetting(true, "Boot Order", BiosSettingAccessModeType.WriteOnly, default(BiosSettingVisibilityType),
                "Boot", 0, false, null, null, null, new List<string> { "HDD", "USB", "NIC" });

            Assert.Equal(new[] { "HDD", "USB", "NIC" }, setting.Value);
            setting.Value = new List<string> { "NIC", "HDD", "USB" };
            // The formatted text follows the newly assigned order, not the constructor's, joined
            // by commas without spaces.
            Assert.Equal("NIC,HDD,USB", setting.CurrentValueFormatted);
        }
    }
}
