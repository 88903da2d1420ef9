using System;
using System.IO;
using IXVEVO.PlatformCertificate.Logging.Abstractions;
using IXVEVO.PlatformCertificate.Logging.Adapters;
using IXVEVO.PlatformCertificate.Shared.Installer.Config;
using IXVEVO.PlatformCertificate.Shared.Installer.Utilities;
using Org.BouncyCastle.X509;

namespace IXVEVO.PlatformCertificate.Installer.Esp
{
    /// <summary>
    /// Keeps the certificates and RIM files on the EFI system partition mounted at <see cref="InstallerConfig.EspPath"/>:
    /// certificates in <c>EFI/tcg/cert/platform</c> (CA certificates as <c>ica.cer</c> and <c>root.cer</c>), RIM files in
    /// <c>EFI/tcg/cert/rim</c>. The folders are read inside each operation, so an unset <c>EspPath</c> makes a load
    /// return null and a store or clean return false.
    /// </summary>
    public class EspInstaller : IEspInstaller
    {
        private readonly IFileWrapperService _fileWrapperService;
        private readonly InstallerConfig _config;
        private readonly ILoggerAdapter _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="EspInstaller"/> class.
        /// </summary>
        /// <param name="fileWrapperService">The file system calls; <see cref="FileWrapperService"/> when null.</param>
        /// <param name="config">The installer settings; read from the registry when null.</param>
        /// <param name="logger">Optional logger adapter.</param>
        public EspInstaller(IFileWrapperService fileWrapperService = null, InstallerConfig config = null, ILoggerAdapter logger = null)
        {
            _fileWrapperService = fileWrapperService ?? new FileWrapperService();
            _config = config ?? new InstallerConfig();
            _logger = logger ?? NullLoggerAdapter.Instance;
        }

        /// <inheritdoc/>
        public X509V2AttributeCertificate LoadPlatformCertificate(string fileName)
        {
            var bytes = Load(() => _config.PlatformCertificateFolder, fileName);
            return bytes == null ? null : Parse(fileName, () => new X509V2AttributeCertificate(bytes));
        }

        /// <inheritdoc/>
        public bool StoreCertificate(byte[] bytes, string fileName)
            => Store(() => _config.PlatformCertificateFolder, (fileName, bytes));

        /// <inheritdoc/>
        public (X509Certificate Ica, X509Certificate RootCa) LoadCaCertificatesFromEsp()
        {
            var parser = new X509CertificateParser();
            var ica = Load(() => _config.PlatformCertificateFolder, InstallerConfig.IcaFileName);
            var rootCa = Load(() => _config.PlatformCertificateFolder, InstallerConfig.RootCaFileName);
            return (ica == null ? null : Parse(InstallerConfig.IcaFileName, () => parser.ReadCertificate(ica)),
                rootCa == null ? null : Parse(InstallerConfig.RootCaFileName, () => parser.ReadCertificate(rootCa)));
        }

        /// <inheritdoc/>
        public bool StoreCaCertificatesInEsp(byte[] icaBytes, byte[] rootCaBytes)
            => Store(() => _config.PlatformCertificateFolder, (InstallerConfig.IcaFileName, icaBytes), (InstallerConfig.RootCaFileName, rootCaBytes));

        /// <inheritdoc/>
        public byte[] LoadSwidFromEsp(string swidFileName)
            => Load(() => _config.RimFolder, swidFileName);

        /// <inheritdoc/>
        public bool StoreRimFilesInEsp(byte[] swidBytes, string swidFileName, byte[] rimelBytes, string rimelFileName)
            => Store(() => _config.RimFolder, (swidFileName, swidBytes), (rimelFileName, rimelBytes));

        /// <inheritdoc/>
        public bool CleanCertificatesFromPartitions() => Clean(() => _config.PlatformCertificateFolder);

        /// <inheritdoc/>
        public bool CleanRimFilesFromPartitions() => Clean(() => _config.RimFolder);

        /// <summary>Reads the file from the folder; null when it is missing or cannot be read.</summary>
        private byte[] Load(Func<string> folder, string fileName)
        {
            try
            {
                var file = Path.Combine(folder(), fileName);
                return _fileWrapperService.FileExists(file) ? _fileWrapperService.ReadAllBytes(file) : null;
            }
            catch (Exception ex)
            {
                _logger.Warning("Failed to read file from EFI partition. Reason: {Message}", ex.Message);
                return null;
            }
        }

        /// <summary>Parses a loaded certificate; null when it is not a certificate.</summary>
        private T Parse<T>(string fileName, Func<T> parse) where T : class
        {
            try
            {
                return parse();
            }
            catch (Exception ex)
            {
                _logger.Warning("Failed to parse {FileName} from EFI partition. Reason: {Message}", fileName, ex.Message);
                return null;
            }
        }

        /// <summary>Writes the files whose bytes are given into the folder, creating it first.</summary>
        private bool Store(Func<string> folder, params (string Name, byte[] Bytes)[] files)
        {
            try
            {
                var directory = folder();
                _fileWrapperService.CreateDirectory(directory);
                foreach (var (name, bytes) in files)
                {
                    if (bytes != null)
                    {
                        _fileWrapperService.WriteAllBytes(Path.Combine(directory, name), bytes);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to write file to EFI partition. Reason: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>Deletes every file in the folder; true when the folder is empty or absent afterwards.</summary>
        private bool Clean(Func<string> folder)
        {
            try
            {
                var directory = folder();
                if (_fileWrapperService.DirectoryExists(directory))
                {
                    foreach (var file in _fileWrapperService.GetFiles(directory))
                    {
                        _fileWrapperService.DeleteFile(file);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to delete files from EFI partition. Reason: {Message}", ex.Message);
                return false;
            }
        }
    }
}
