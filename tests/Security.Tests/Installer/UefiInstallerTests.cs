/*
 * Tests UefiInstaller's raw variable reads and writes and its handling of process tokens. The
 * first test uses the default constructor and checks variables as files under efivars. The second
 * injects CountingTokens as both the privilege service and the firmware service, so it can check
 * the order in which token handles are closed while one installer runs inside another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.PlatformCertificate.Installer.Uefi;
using IXVEVO.PlatformCertificate.Installer.Uefi.NativeMethods;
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
            // With no variable set, both the platform certificate load and the raw read return
            // null rather than throwing.
            Assert.Null(uefi.LoadPlatformCertificate(3500));
            Assert.Null(uefi.GetRawVariable("HpRimBase"));

            // These are 10000 bytes cycling through 0 to 255, and the read must return all of
            // them, not a truncated buffer.
            var large = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
            Assert.True(uefi.SetRawVariable(large, "HpRimBase"));
            Assert.Equal(large, File.ReadAllBytes(Path.Combine(standIn.Root, "efivars", "HpRimBase-b44ed025-a047-4312-9e62-a1c3acc8684d")));
            Assert.Equal(large, uefi.GetRawVariable("HpRimBase"));
        }

        [Fact]
        public void InstallersRunningAtOnceEachCloseTheTokenTheyOpened()
        {
            using var standIn = new StandIn();
            var tokens = new CountingTokens();
            var first = new UefiInstaller(tokens, tokens);
            var second = new UefiInstaller(tokens, tokens);
            // The second installer runs while the first holds its token.
            tokens.DuringFirstAdjust = () => second.GetRawVariable("HpRimBase");

            first.GetRawVariable("HpRimBase");

            // The first installer opens handle 1. Inside its privilege adjustment, the second
            // opens, uses and closes handle 2, and then the first closes 1. The close order 2, 1
            // shows that each installer closes the handle it opened.
            Assert.Equal(new[] { (IntPtr)2, (IntPtr)1 }, tokens.Closed);
        }

        /// <summary>Hands out token handles 1, 2, … and records the handles closed; firmware calls go to the stand-in.</summary>
        private sealed class CountingTokens : IServerCoreApiService, IKernelWrapperService
        {
            private readonly KernelWrapperService _kernel = new KernelWrapperService();
            private int _opened;
            public readonly List<IntPtr> Closed = new List<IntPtr>();
            public Action? DuringFirstAdjust;

            public bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle)
            {
                // Because of the pre-increment, the first handle is 1, never zero.
                tokenHandle = (IntPtr)(++_opened);
                return true;
            }

            public bool LookupPrivilegeValue(string systemName, string name, out long luid)
            {
                luid = 22;
                return true;
            }

            public bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TokenPrivileges newState, uint bufferLength, IntPtr previousState, IntPtr returnLength)
            {
                // The hook is cleared before it runs, so the nested installer's own adjustment
                // does not trigger it again.
                var during = DuringFirstAdjust;
                DuringFirstAdjust = null;
                during?.Invoke();
                return true;
            }

            /// <summary>
            /// Firmware variable calls pass through to a KernelWrapperService.
            /// </summary>
            public uint GetFirmwareEnvironmentVariableA(string name, string guid, IntPtr buffer, uint size) => _kernel.GetFirmwareEnvironmentVariableA(name, guid, buffer, size);

            public bool SetFirmwareEnvironmentVariableA(string name, string guid, IntPtr buffer, uint size) => _kernel.SetFirmwareEnvironmentVariableA(name, guid, buffer, size);

            public IntPtr FillMemory(IntPtr destination, uint length, byte fill) => _kernel.FillMemory(destination, length, fill);

            public bool CloseHandle(IntPtr handle)
            {
                Closed.Add(handle);
                return true;
            }
        }
    }
}
