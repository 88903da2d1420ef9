using System.IO;
using System.Linq;
using IXVEVO.PlatformCertificate.Installer.Uefi;
using Xunit;

namespace Security.Tests.Installer
{
    public class UefiInstallerTests
    {
        [Fact]
        public void AbsentVariableIsNullAndLargeOneGrowsTheBuffer()
        {
            using var standIn = new StandIn();
            var uefi = new UefiInstaller();
            Assert.Null(uefi.LoadPlatformCertificate(3500));
            Assert.Null(uefi.GetRawVariable("HpRimBase"));

            var large = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
            Assert.True(uefi.SetRawVariable(large, "HpRimBase"));
            Assert.Equal(large, File.ReadAllBytes(Path.Combine(standIn.Root, "efivars", "HpRimBase-b44ed025-a047-4312-9e62-a1c3acc8684d")));
            Assert.Equal(large, uefi.GetRawVariable("HpRimBase"));
        }
    }
}
