namespace IXVEVO.PlatformCertificate.Shared.Installer.Utilities
{
    /// <summary>
    /// The file system calls of the installer, so that they can be replaced in tests.
    /// </summary>
    public interface IFileWrapperService
    {
        /// <summary>Whether the file exists.</summary>
        bool FileExists(string path);

        /// <summary>Reads the whole file.</summary>
        byte[] ReadAllBytes(string path);

        /// <summary>Creates or overwrites the file with the bytes.</summary>
        void WriteAllBytes(string path, byte[] bytes);

        /// <summary>Deletes the file.</summary>
        void DeleteFile(string path);

        /// <summary>Whether the directory exists.</summary>
        bool DirectoryExists(string path);

        /// <summary>Creates the directory and its parents.</summary>
        void CreateDirectory(string path);

        /// <summary>The paths of the files in the directory.</summary>
        string[] GetFiles(string path);
    }
}
