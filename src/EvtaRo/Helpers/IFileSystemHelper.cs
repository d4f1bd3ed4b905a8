/*
 * Declares file, directory and path operations whose names and parameters follow File, Directory
 * and Path, so callers work through this interface instead of static calls.
 */
namespace EvtaRo.Helpers
{
    public interface IFileSystemHelper
    {
        // File methods

        bool FileExists(string path);

        /// <summary>
        /// The overwrite flag decides whether an existing destination is replaced; Move takes no
        /// such flag.
        /// </summary>
        void Copy(string source, string destination, bool overwrite);

        void Move(string source, string destination);

        void FileDelete(string path);

        // Directory methods

        void DirectoryDelete(string path, bool isRecursive);

        // General methods

        void WriteAllBytes(string path, byte[] bytes);

        void WriteAllText(string path, string text);

        string[] GetDirectoryFiles(string path);

        /// <summary>
        /// SearchOption chooses between searching the top-level directory only or all
        /// subdirectories.
        /// </summary>
        string[] GetDirectoryFiles(string path, string searchPattern, System.IO.SearchOption searchOption);

        string[] GetDirectories(string path);

        string GetParentDirectory(string path);

        void CreateDirectory(string path);

        bool DirectoryExists(string path);

        string GetLocalFolder();

        string GetDirectoryName(string path);

        string GetFileName(string path);

        string GetTempFolder();

        /// <summary>
        /// Three overloads combine two, three or four path segments.
        /// </summary>
        string PathCombine(string path1, string path2);

        string PathCombine(string path1, string path2, string path3);

        string PathCombine(string path1, string path2, string path3, string path4);

        string GetFileVersion(string path);

        FileInfo GetFileInfo(string path);

        /// <summary>
        /// Takes a FileInfo rather than a path, pairing with GetFileInfo.
        /// </summary>
        bool DoesFileExist(FileInfo fileInfo);

        Stream FileOpenRead(string file);
    }
}
