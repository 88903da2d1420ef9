/*
 * Runs FirmwarePlatformCertificateInstaller end to end against folders under _standIn.Root. The
 * constructor points the registry ESP path at an esp subfolder that does not yet exist and reads
 * this device's EK certificate from the TPM. Platform issues attribute certificates bound to that
 * EK and signed by a shared intermediate CA. Each test installs a zip, a .cer file or raw bytes,
 * then checks the files under esp/EFI/tcg/cert and the variable files in efivars.
 */
using System;
using System.IO;
using System.IO.Compression;
using IXVEVO.PlatformCertificate.Installer;
using IXVEVO.PlatformCertificate.Installer.Utilities;
using IXVEVO.PlatformCertificate.Shared.Installer.Config;
using IXVEVO.PlatformCertificate.Shared.Installer.Constants;
using IXVEVO.PlatformCertificate.Tpm;
using Microsoft.Win32;
using Org.BouncyCastle.X509;
using Security.Tests.Validator;
using Xunit;

namespace Security.Tests.Installer
{
    /// <summary>
    /// The installer on a temporary ESP folder (registry value EspPath), the firmware and TPM stand-ins in STANDIN_DIR.
    /// </summary>
    public sealed class FirmwarePlatformCertificateInstallerTests : IDisposable
    {
        /// <summary>
        /// Created once for the class, so every platform certificate and every CA file in any
        /// bundle chains to the same root.
        /// </summary>
        private static readonly (TestIssuer Root, TestIssuer Ica) Ca = TestCertificates.CreateRootAndIca();
        /// <summary>
        /// Each pair holds the file name used inside bundles and on the ESP, together with the DER
        /// bytes the tests compare against.
        /// </summary>
        private static readonly (string, byte[]) Ica = ("ica.cer", Ca.Ica.Certificate.GetEncoded()), Root = ("root.cer", Ca.Root.Certificate.GetEncoded());
        private readonly StandIn _standIn = new StandIn();
        private readonly FirmwarePlatformCertificateInstaller _installer = new FirmwarePlatformCertificateInstaller();
        private readonly X509Certificate _ek;

        static FirmwarePlatformCertificateInstallerTests()
        {
            // Mono reads MONO_REGISTRY_PATH once per process, so it is set before the first registry access.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")))
            {
                // A folder name with a new GUID keeps this process's registry writes apart from
                // other runs.
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "security-tests-registry-" + Guid.NewGuid().ToString("N")));
            }
        }

        public FirmwarePlatformCertificateInstallerTests()
        {
            // The folder is not created here; the failure test relies on it appearing only after a
            // successful install.
            using (var key = Registry.LocalMachine.CreateSubKey(InstallerConfig.RegistryKeyPath))
            {
                key.SetValue(InstallerConfig.EspPathValueName, Path.Combine(_standIn.Root, "esp"));
            }

            using var tpm = new TpmMethods();
            tpm.CreateTpm();
            // Platform binds each certificate to this EK certificate, which is why the installer's
            // device check passes for them.
            _ek = new X509CertificateParser().ReadCertificate(tpm.GetEndorsementCertificateFromEkIndex(0x01C00002));
        }

        public void Dispose() => _standIn.Dispose();

        [Fact]
        public void ZipBundleLandsOnEspAndInUefiAndCleanupEmptiesBoth()
        {
            var cert = Platform("SN1").GetEncoded();
            // Beside the certificates, the test expects the .rimel bytes in the ESP rim folder and
            // the .swidtag bytes in a UEFI variable.
            var zip = Zip("bundle.zip", ("HPInc.SN1.BASE.cer", cert), Ica, Root, ("rim.swidtag", new byte[] { 1 }), ("rim.rimel", new byte[] { 2 }));

            Assert.Equal(ReturnCode.Success, _installer.InstallCertificateBundleFromFile(zip));
            Assert.Equal(cert, Esp("platform", "HPInc.SN1.BASE.cer"));
            Assert.Equal(Ica.Item2, Esp("platform", "ica.cer"));
            Assert.Equal(Root.Item2, Esp("platform", "root.cer"));
            Assert.Equal(new byte[] { 2 }, Esp("rim", "rim.rimel"));
            Assert.Equal(cert, Uefi("HpPlatformCertificateBase"));
            Assert.Equal(new byte[] { 1 }, Uefi("HpRimBase"));

            // Cleanup must leave no file anywhere under esp (folders may remain) and no variable
            // file in efivars.
            Assert.True(_installer.DeleteAndCleanupPlatformCertificates());
            Assert.Empty(Directory.GetFiles(Path.Combine(_standIn.Root, "esp"), "*", SearchOption.AllDirectories));
            Assert.Empty(Directory.GetFiles(Path.Combine(_standIn.Root, "efivars")));
        }

        [Fact]
        public void CerFileIsValidatedAgainstTheCasOnTheEsp()
        {
            var cert = Platform("SN2").GetEncoded();
            var path = Write("HPInc.SN2.BASE.cer", cert);
            // A lone .cer carries no CAs, so the chain check fails while none are on the ESP;
            // after StoreCasOnEsp, the same file installs.
            Assert.Equal(ReturnCode.FailureInvalidCertificateChain, _installer.InstallCertificateBundleFromFile(path));

            StoreCasOnEsp();
            Assert.Equal(ReturnCode.Success, _installer.InstallCertificateBundleFromFile(path));
            Assert.Equal(cert, Esp("platform", "HPInc.SN2.BASE.cer"));
            Assert.Equal(cert, Uefi("HpPlatformCertificateBase"));
        }

        [Fact]
        public void BytesAreAZipAsTheClientPassesThemOrABareCertificateNamedByItsSerial()
        {
            // Backdated by two days, so the SN4 certificate issued now is newer and may replace it
            // in the UEFI variable.
            var zipped = Platform("SN3", DateTime.UtcNow.AddDays(-2)).GetEncoded();
            var zip = Zip("sn3.zip", ("HPInc.SN3.BASE.cer", zipped), Ica, Root);
            Assert.Equal(ReturnCode.Success, _installer.InstallCertificateBundleFromBytes(File.ReadAllBytes(zip), "SN3", false));
            Assert.Equal(zipped, Esp("platform", "HPInc.SN3.BASE.cer"));

            var bare = Platform("SN4").GetEncoded();
            // This test stores no CAs itself; this call relies on the intermediate and root that
            // the zip install just placed on the ESP. The file name comes from the certificate's
            // serial.
            Assert.Equal(ReturnCode.Success, _installer.InstallCertificateBundleFromBytes(bare));
            Assert.Equal(bare, Esp("platform", "HPInc.SN4.BASE.cer"));
            Assert.Equal(bare, Uefi("HpPlatformCertificateBase"));
        }

        [Fact]
        public void CertificateForAnotherDeviceOrWithABadChainTouchesNothing()
        {
            // The EK is a new one with serial 42 from the same intermediate, so the chain is sound
            // but the device binding fails.
            var otherDevice = TestCertificates.CreatePlatformCertificate(TestCertificates.CreateEkCertificate(Ca.Ica, 42), Ca.Ica, "SN5");
            Assert.Equal(ReturnCode.FailureInvalidPlatformCertAgainstDevice,
                _installer.InstallCertificateBundleFromFile(Zip("device.zip", ("HPInc.SN5.BASE.cer", otherDevice.GetEncoded()), Ica, Root)));

            // Here only the root is swapped for an unrelated CA, while the platform certificate
            // and the intermediate are unchanged.
            Assert.Equal(ReturnCode.FailureInvalidCertificateChain,
                _installer.InstallCertificateBundleFromFile(Zip("chain.zip", ("HPInc.SN5.BASE.cer", Platform("SN5").GetEncoded()), Ica, ("root.cer", TestCertificates.CreateCa("CN=Other Root").Certificate.GetEncoded()))));

            // Neither failure may create the ESP folder or the UEFI variable.
            Assert.False(Directory.Exists(Path.Combine(_standIn.Root, "esp")));
            Assert.Null(Uefi("HpPlatformCertificateBase"));
        }

        [Fact]
        public void OlderCertificateDoesNotOverwriteNewerOne()
        {
            StoreCasOnEsp();
            var newer = Platform("SN6").GetEncoded();
            var path = Write("HPInc.SN6.BASE.cer", newer);
            Assert.Equal(ReturnCode.Success, _installer.InstallCertificateBundleFromFile(path));

            // This file has the same path and serial but was issued 30 days earlier. The call
            // still returns Success, but it must leave the newer bytes on the ESP and in UEFI.
            File.WriteAllBytes(path, Platform("SN6", DateTime.UtcNow.AddDays(-30)).GetEncoded());
            Assert.Equal(ReturnCode.Success, _installer.InstallCertificateBundleFromFile(path));
            Assert.Equal(newer, Esp("platform", "HPInc.SN6.BASE.cer"));
            Assert.Equal(newer, Uefi("HpPlatformCertificateBase"));
        }

        [Fact]
        public void CertificateFileFromZipIsThePlatformCertificateWhateverTheEntryOrder()
        {
            var platform = Platform("SN6").GetEncoded();
            using var zip = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed; disposing it
            // first writes the central directory that ToArray must include.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                // The platform certificate is written last, so ReadCertificateFileFromZip must
                // find it rather than take the first entry.
                foreach (var (name, bytes) in new[] { Ica, Root, ("HPInc.SN6.BASE.cer", platform) })
                {
                    using var entry = archive.CreateEntry(name).Open();
                    entry.Write(bytes, 0, bytes.Length);
                }
            }

            Assert.True(new CertificateUtilities().ReadCertificateFileFromZip(zip.ToArray(), out var filename, out var certificate));
            Assert.Equal("HPInc.SN6.BASE.cer", filename);
            Assert.Equal(platform, certificate);
        }

        [Fact]
        public void UnsupportedExtensionAndMissingFileThrow()
        {
            // Bad input throws instead of returning a ReturnCode: ArgumentException for an
            // unsupported extension, FileNotFoundException for a missing zip.
            Assert.Throws<ArgumentException>(() => _installer.InstallCertificateBundleFromFile(Write("bundle.txt", new byte[] { 1 })));
            Assert.Throws<FileNotFoundException>(() => _installer.InstallCertificateBundleFromFile(Path.Combine(_standIn.Root, "missing.zip")));
        }

        private X509V2AttributeCertificate Platform(string serial, DateTime? notBefore = null)
            => TestCertificates.CreatePlatformCertificate(_ek, Ca.Ica, serial, notBefore);

        private void StoreCasOnEsp()
        {
            // Puts the intermediate and root in the ESP platform folder, where a zip install
            // leaves them.
            var folder = Directory.CreateDirectory(Path.Combine(_standIn.Root, "esp", "EFI", "tcg", "cert", "platform")).FullName;
            File.WriteAllBytes(Path.Combine(folder, Ica.Item1), Ica.Item2);
            File.WriteAllBytes(Path.Combine(folder, Root.Item1), Root.Item2);
        }

        private string Write(string name, byte[] bytes)
        {
            var path = Path.Combine(_standIn.Root, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// File.ReadAllBytes throws when the file or folder is missing, so a missing ESP file fails
        /// the test rather than comparing as null.
        /// </summary>
        private byte[] Esp(string folder, string name) => File.ReadAllBytes(Path.Combine(_standIn.Root, "esp", "EFI", "tcg", "cert", folder, name));

        private byte[]? Uefi(string name)
        {
            // Each variable is a file named after the variable plus a dash and a fixed GUID; an
            // absent file gives null.
            var path = Path.Combine(_standIn.Root, "efivars", name + "-b44ed025-a047-4312-9e62-a1c3acc8684d");
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        private string Zip(string name, params (string Name, byte[] Bytes)[] entries)
        {
            // Entries are written as files in a folder named after the zip plus .d, so each zip
            // name can be used only once per test. CreateFromDirectory stores them at the archive
            // root in directory enumeration order.
            var folder = Directory.CreateDirectory(Path.Combine(_standIn.Root, name + ".d")).FullName;
            foreach (var (entry, bytes) in entries)
            {
                File.WriteAllBytes(Path.Combine(folder, entry), bytes);
            }

            var path = Path.Combine(_standIn.Root, name);
            ZipFile.CreateFromDirectory(folder, path);
            return path;
        }
    }
}
