using System.IO;
using Microsoft.Win32;

namespace IXVEVO.PlatformCertificate.Shared.Installer.Config
{
    /// <summary>
    /// The installer's settings: the folder where the EFI system partition (ESP) is mounted, read from
    /// the registry, and the certificate layout on it.
    /// </summary>
    public class InstallerConfig
    {
        /// <summary>The registry key (under HKLM) holding the platform certificate settings.</summary>
        public const string RegistryKeyPath = @"SOFTWARE\IXVEVO\Security Update Service\Components\PlatCert";

        /// <summary>The registry value holding the ESP mount folder.</summary>
        public const string EspPathValueName = "EspPath";

        /// <summary>The file name of the intermediate CA certificate, beside the platform certificates.</summary>
        public const string IcaFileName = "ica.cer";

        /// <summary>The file name of the root CA certificate, beside the platform certificates.</summary>
        public const string RootCaFileName = "root.cer";

        /// <summary>
        /// The ESP mount folder: the registry value <c>EspPath</c>, read on each use; null when it is not set.
        /// </summary>
        public string EspPath
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath))
                {
                    return key?.GetValue(EspPathValueName) as string;
                }
            }
        }

        /// <summary>The folder of the platform and CA certificates: <c>EFI/tcg/cert/platform</c> on the ESP.</summary>
        public string PlatformCertificateFolder => Path.Combine(EspPath, "EFI", "tcg", "cert", "platform");

        /// <summary>The folder of the RIM files: <c>EFI/tcg/cert/rim</c> on the ESP.</summary>
        public string RimFolder => Path.Combine(EspPath, "EFI", "tcg", "cert", "rim");
    }
}
