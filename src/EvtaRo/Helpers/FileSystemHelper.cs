using System.Diagnostics;

namespace EvtaRo.Helpers
{
    /// <summary>
    /// Thin pass-throughs over System.IO; each throws whatever the underlying framework call
    /// throws.
    /// </summary>
    public class FileSystemHelper : IFileSystemHelper
    {
        public bool FileExists(string path) => File.Exists(path);

        public void Copy(string source, string destination, bool overwrite) => File.Copy(source, destination, overwrite);

        /// <summary>
        /// Fails if the destination already exists; there is no overwrite option here.
        /// </summary>
        public void Move(string source, string destination) => File.Move(source, destination);

        public void FileDelete(string path) => File.Delete(path);

        /// <summary>
        /// With isRecursive false, a directory that is not empty causes an exception.
        /// </summary>
        public void DirectoryDelete(string path, bool isRecursive) => Directory.Delete(path, isRecursive);

        public void WriteAllBytes(string path, byte[] bytes) => File.WriteAllBytes(path, bytes);

        public void WriteAllText(string path, string text) => File.WriteAllText(path, text);

        public string[] GetDirectoryFiles(string path) => Directory.GetFiles(path);

        public string[] GetDirectoryFiles(string path, string searchPattern, SearchOption searchOption) => Directory.GetFiles(path, searchPattern, searchOption);

        public string[] GetDirectories(string path) => Directory.GetDirectories(path);

        /// <summary>
        /// A root path has no parent and gives an empty string instead of null.
        /// </summary>
        public string GetParentDirectory(string path) => Directory.GetParent(path)?.FullName ?? string.Empty;

        public void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public bool DirectoryExists(string path) => Directory.Exists(path);

        /// <summary>
        /// The executable's base directory, not the current working directory.
        /// </summary>
        public string GetLocalFolder() => AppDomain.CurrentDomain.BaseDirectory;

        public string GetDirectoryName(string path) => Path.GetDirectoryName(path);

        public string GetFileName(string path) => Path.GetFileName(path);

        public string GetTempFolder() => Path.GetTempPath();

        public string PathCombine(string path1, string path2) => Path.Combine(path1, path2);

        public string PathCombine(string path1, string path2, string path3) => Path.Combine(path1, path2, path3);

        public string PathCombine(string path1, string path2, string path3, string path4) => Path.Combine(path1, path2, path3, path4);

        /// <summary>
        /// May be null when the file carries no version resource.
        /// </summary>
        public string GetFileVersion(string path) => FileVersionInfo.GetVersionInfo(path).FileVersion;

        public FileInfo GetFileInfo(string path) => new FileInfo(path);

        /// <summary>
        /// Exists is cached from the first check on this FileInfo; Refresh is needed for a fresh
        /// answer.
        /// </summary>
        public bool DoesFileExist(FileInfo fileInfo) => fileInfo.Exists;

        public Stream FileOpenRead(string file) => File.OpenRead(file);
    }
}
