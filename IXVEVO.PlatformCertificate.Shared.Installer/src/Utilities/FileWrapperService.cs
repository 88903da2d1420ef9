using System.IO;

namespace IXVEVO.PlatformCertificate.Shared.Installer.Utilities
{
    /// <summary>
    /// Hands each call on to <see cref="File"/> and <see cref="Directory"/>.
    /// </summary>
    public class FileWrapperService : IFileWrapperService
    {
        /// <inheritdoc/>
        public bool FileExists(string path) => File.Exists(path);

        /// <inheritdoc/>
        public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);

        /// <inheritdoc/>
        public void WriteAllBytes(string path, byte[] bytes) => File.WriteAllBytes(path, bytes);

        /// <inheritdoc/>
        public void DeleteFile(string path) => File.Delete(path);

        /// <inheritdoc/>
        public bool DirectoryExists(string path) => Directory.Exists(path);

        /// <inheritdoc/>
        public void CreateDirectory(string path) => Directory.CreateDirectory(path);

        /// <inheritdoc/>
        public string[] GetFiles(string path) => Directory.GetFiles(path);
    }
}
