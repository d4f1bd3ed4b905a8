/*
 * Declares the file and folder operations behind the jb/jbrowser endpoints; each takes a request
 * DTO and returns a bool, a string or a list of strings.
 */
using EvtaRo.Models.RequestDtos;

namespace EvtaRo.Services
{
    public interface IFileSystemService
    {
        List<string> ReadFolder(FolderRequestDto data);
        bool FileExists(FileRequestDto data);
        bool CopyFile(CopyMoveFileRequestDto data);
        bool MoveFile(CopyMoveFileRequestDto data);
        bool DeleteFile(FileRequestDto data);
        bool OpenFile(FileRequestDto data);
        string ReadFile64(FileRequestDto data);
        List<string> SelectFilesOrFolder(SelectFileFolderRequestDto data);

        // Folders

        bool CreateFolder(FolderRequestDto data);
    }
}
