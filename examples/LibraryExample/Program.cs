using System;
using IXVEVO.PlatformCertificate.Installer;
using IXVEVO.PlatformCertificate.Shared.Installer.Constants;
using IXVEVO.VELLANEX.Bios.PublicWmi;

namespace LibraryExample
{
    /// <summary>
    /// How a caller uses the installer (002) and VELLANEX (006) libraries:
    /// <c>LibraryExample.exe install &lt;bundle.zip | platform .cer&gt; | delete | crypt &lt;text&gt;</c>.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0] : "")
            {
                case "install" when args.Length == 2:
                    var result = new FirmwarePlatformCertificateInstaller().InstallCertificateBundleFromFile(args[1]);
                    Console.WriteLine(result);
                    return result == ReturnCode.Success ? 0 : 1;

                case "delete":
                    Console.WriteLine(new FirmwarePlatformCertificateInstaller().DeleteAndCleanupPlatformCertificates());
                    return 0;

                case "crypt" when args.Length == 2:
                    var encrypted = SimpleSymmetricCrypt.Encrypt(args[1]);
                    Console.WriteLine(encrypted);
                    Console.WriteLine(SimpleSymmetricCrypt.Decrypt(encrypted));
                    return 0;

                default:
                    Console.Error.WriteLine("usage: LibraryExample.exe install <bundle.zip | platform .cer> | delete | crypt <text>");
                    return 1;
            }
        }
    }
}
