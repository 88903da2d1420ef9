using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Security.Tests.Client
{
    /// <summary>
    /// Jobs 1-3: the built client run as a user runs it, with the Sure X server stand-in, a temporary STANDIN_DIR,
    /// Mono registry and ESP folder; settings and status go through the reg stand-in.
    /// </summary>
    public class ClientJobTests
    {
        [Fact]
        public void FreshDevice_IsProvisioned()
        {
            using var device = new ClientDevice();
            device.StartServer();

            // Version 4.0 is the payload the client accepts here; 3.0 is rejected in the last
            // test.
            var run = device.RunClient(ClientDevice.Payload("4.0"));

            // If the run fails, the assertion message shows the client's stdout and stderr.
            Assert.True(run.ExitCode == 0, run.Output + run.Error);
            // The ESP certificate file and the efivars file must hold identical bytes, so the same
            // certificate was stored in both places.
            Assert.Equal(File.ReadAllBytes(device.EspCertificate), File.ReadAllBytes(device.UefiVariable));
            Assert.True(File.Exists(Path.Combine(device.PlatformFolder, "ica.cer")));
            Assert.True(File.Exists(Path.Combine(device.PlatformFolder, "root.cer")));
            // The Success value under the status key must be the DWORD 1.
            Assert.Matches(@"Success\s+REG_DWORD\s+0x1", device.Reg("query", ClientDevice.StatusKey).Output);
        }

        [Fact]
        public void ProvisionedDevice_StopsAfterTheConsistencyCheck_AndRestoresTheEspCopy()
        {
            using var device = new ClientDevice();
            device.StartServer();
            // The first run provisions the device, just as in the test above.
            Assert.Equal(0, device.RunClient(ClientDevice.Payload("4.0")).ExitCode);
            // With the server gone, any request to it would fail the run.
            device.StopServer();

            // The second run must finish using local state only and report that the certificate is
            // already stored.
            var again = device.RunClient(ClientDevice.Payload("4.0"));
            Assert.True(again.ExitCode == 0, again.Output + again.Error);
            Assert.Contains("already stored", again.Output);

            // With the ESP copy deleted and still no server, a third run must rewrite the ESP file
            // byte for byte from the UEFI variable.
            var uefiCopy = File.ReadAllBytes(device.UefiVariable);
            File.Delete(device.EspCertificate);
            var restore = device.RunClient(ClientDevice.Payload("4.0"));
            Assert.True(restore.ExitCode == 0, restore.Output + restore.Error);
            Assert.Equal(uefiCopy, File.ReadAllBytes(device.EspCertificate));
        }

        [Fact]
        public void BadPayload_AndUnreachableServer_ExitZero_WithTheErrorInStatusAndEvents()
        {
            using var device = new ClientDevice();

            // The 3.0 payload fails the version check, yet the run exits 0. The error text appears
            // in stderr, in the status key next to Success 0, and under the events key; /s makes
            // reg search its subkeys.
            var badPayload = device.RunClient(ClientDevice.Payload("3.0"));
            Assert.Equal(0, badPayload.ExitCode);
            Assert.Contains("Unsupported payload version", badPayload.Error);
            var status = device.Reg("query", ClientDevice.StatusKey).Output;
            Assert.Matches(@"Success\s+REG_DWORD\s+0x0", status);
            Assert.Contains("Unsupported payload version", status);
            Assert.Contains("Unsupported payload version", device.Reg("query", ClientDevice.EventsKey, "/s").Output);

            // No server listens at ApiBaseUrl.
            var noServer = device.RunClient(ClientDevice.Payload("4.0"));
            // The refused connection is reported as the nonce request error in the status, again
            // with exit code 0.
            Assert.Equal(0, noServer.ExitCode);
            Assert.Contains("Nonce request failed", device.Reg("query", ClientDevice.StatusKey).Output);
        }
    }

    /// <summary>
    /// A device for one test: STANDIN_DIR (BIOS settings, TPM, efivars), its own Mono registry and ESP folder,
    /// ApiBaseUrl and EspPath set with the reg stand-in, and the server stand-in on a free loopback port.
    /// </summary>
    internal sealed class ClientDevice : IDisposable
    {
        /// <summary>
        /// The serial is written into the BIOS settings, given to the server stub and used in the
        /// ESP file name, so all three agree.
        /// </summary>
        public const string Serial = "5CD1234XYZ";
        /// <summary>
        /// Key paths in the form the reg stub takes; Status and Events are subkeys of the component
        /// key.
        /// </summary>
        public const string PlatCertKey = @"HKLM\SOFTWARE\IXVEVO\Security Update Service\Components\PlatCert";
        public const string StatusKey = PlatCertKey + @"\Status";
        public const string EventsKey = PlatCertKey + @"\Events";

        /// <summary>
        /// Found once per test run by climbing to the folder that holds Security.sln.
        /// </summary>
        private static readonly string RepoRoot = FindRepoRoot();
        private readonly StandIn _standIn = new StandIn();
        private readonly string _registryDir;
        /// <summary>
        /// Chosen at construction and written into ApiBaseUrl even for tests that never start the
        /// server, so their requests find nothing listening.
        /// </summary>
        private readonly int _port = FreePort();
        /// <summary>
        /// Null until StartServer runs; StopServer checks it before acting.
        /// </summary>
        private Process? _server;

        public ClientDevice()
        {
            _registryDir = Path.Combine(_standIn.Root, "registry");
            EspDir = Path.Combine(_standIn.Root, "esp");
            Directory.CreateDirectory(_registryDir);
            Directory.CreateDirectory(EspDir);
            // wmi.json holds BIOS settings keyed by WMI namespace and class, with this device's
            // serial number and a feature byte string.
            _standIn.Write("wmi.json", @"{ ""root\\hp\\instrumentedBIOS"": { ""HP_BIOSSetting"": [
                { ""Name"": ""Serial Number"", ""Value"": """ + Serial + @""" },
                { ""Name"": ""Feature Byte"", ""Value"": ""3X47676J6S6b7K7R7T7W7m7saBapaqau.Hr"" } ] } }");
            // reg add with /v and /d sets a string value under the component key. Reg asserts exit
            // code 0, so a failing stub fails the constructor.
            Reg("add", PlatCertKey, "/v", "EspPath", "/d", EspDir);
            Reg("add", PlatCertKey, "/v", "ApiBaseUrl", "/d", $"http://127.0.0.1:{_port}/api");
        }

        public string EspDir { get; }

        /// <summary>
        /// The EFI/tcg/cert/platform folder inside the ESP, where the tests expect ica.cer,
        /// root.cer and the platform certificate.
        /// </summary>
        public string PlatformFolder => Path.Combine(EspDir, "EFI", "tcg", "cert", "platform");

        public string EspCertificate => Path.Combine(PlatformFolder, $"HPInc.{Serial}.BASE.cer");

        public string UefiVariable => Path.Combine(_standIn.Root, "efivars", "HpPlatformCertificateBase-b44ed025-a047-4312-9e62-a1c3acc8684d");

        /// <summary>
        /// Each call gets a new UUID, so every run gets a distinct payload. Doubled braces are
        /// literal braces in the interpolated string, so Payload("4.0") gives
        /// {"Version":"4.0","UUID":"&lt;new
        /// guid&gt;","Commands":[{"PlatCert":["DownloadAndInstall"]}]}.
        /// </summary>
        public static string Payload(string version) =>
            $@"{{""Version"":""{version}"",""UUID"":""{Guid.NewGuid()}"",""Commands"":[{{""PlatCert"":[""DownloadAndInstall""]}}]}}";

        public (int ExitCode, string Output, string Error) RunClient(string payload)
        {
            var payloadFile = _standIn.Write("payload.json", payload);
            return Run(Exe("IXVEVO.PlatformCertificate.Client", "IXVEVO.PlatformCertificate.Client.exe"), payloadFile);
        }

        public (int ExitCode, string Output, string Error) Reg(params string[] args)
        {
            // Runs the repository's reg stub rather than the system reg, with the same
            // environment, so it reads and writes this device's Mono registry.
            var run = Run(Exe(Path.Combine("stubs", "reg"), "reg.exe"), args);
            Assert.True(run.ExitCode == 0, run.Output + run.Error);
            return run;
        }

        public void StartServer()
        {
            _server = Process.Start(StartInfo(Exe(Path.Combine("stubs", "SureXServer"), "SureXServer.exe"),
                "--port", _port.ToString(), "--serial", Serial, "--state", Path.Combine(_standIn.Root, "surex")));
            // The server prints its first line once it listens.
            Assert.Contains("listening", _server!.StandardOutput.ReadLine() ?? _server.StandardError.ReadToEnd());
        }

        public void StopServer()
        {
            // Does nothing when no server was started or it has already exited, so Dispose can
            // still call it after a test has stopped the server.
            if (_server != null && !_server.HasExited)
            {
                _server.Kill();
                // Waits for the kill to finish, so the server is gone before the test runs the
                // client again.
                _server.WaitForExit();
            }
        }

        public void Dispose()
        {
            StopServer();
            _standIn.Dispose();
        }

        private (int ExitCode, string Output, string Error) Run(string exe, params string[] args)
        {
            using var process = Process.Start(StartInfo(exe, args))!;
            // Stderr is read asynchronously while stdout is read to the end, so neither pipe can
            // fill up and block the child. error.Result is taken only after the process has
            // exited.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, error.Result);
        }

        private ProcessStartInfo StartInfo(string exe, params string[] args)
        {
            // Runs the program under mono with each argument wrapped in double quotes. For
            // example, exe P with args a and b gives the argument string "P" "a" "b".
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // STANDIN_DIR points the client and the stubs at this device's BIOS, TPM and efivars
            // files. MONO_REGISTRY_PATH gives Mono's registry a folder for this device only.
            info.EnvironmentVariables["STANDIN_DIR"] = _standIn.Root;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = _registryDir;
            return info;
        }

        /// <summary>The newest build of a program of the repository (any configuration).</summary>
        private static string Exe(string projectDir, string fileName)
        {
            // Searches every configuration folder under bin and takes the most recently written
            // match. A missing bin folder counts as no match, so both cases throw
            // FileNotFoundException.
            var bin = Path.Combine(RepoRoot, projectDir, "bin");
            return (Directory.Exists(bin) ? Directory.GetFiles(bin, fileName, SearchOption.AllDirectories) : new string[0])
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault() ?? throw new FileNotFoundException($"{fileName} is not built under {bin}");
        }

        private static string FindRepoRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the test assembly's folder toward the root. GetDirectoryName returns
            // null above the root, which ends the loop and leads to the exception below.
            while (dir != null && !File.Exists(Path.Combine(dir, "Security.sln")))
            {
                dir = Path.GetDirectoryName(dir);
            }

            return dir ?? throw new DirectoryNotFoundException("Security.sln not found above the test assembly");
        }

        private static int FreePort()
        {
            // Port 0 lets the OS choose a free loopback port. The port is read from the bound
            // endpoint, and the listener is stopped so the server stub can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
