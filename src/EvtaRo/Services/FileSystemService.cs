/*
 * Carries out file and folder requests that arrive as request objects. Each public method takes
 * its path fields from the object, throws InvalidOperationException when a required one is null,
 * and hands the disk work to the file-system helper. Copy and move first create the destination's
 * directory, then report success by checking that the destination file exists afterwards. Opening
 * a file goes through the Windows helper while the form manager shows the main form, and file or
 * folder picking is passed to the form manager. Copy, move, delete, open and the temp-copy read of
 * ReadFile64 log failures and rethrow them, so callers still get the exception.
 */
using EvtaRo.Helpers;
using EvtaRo.Models.RequestDtos;
using Microsoft.Extensions.Logging;

namespace EvtaRo.Services
{
    public class FileSystemService : IFileSystemService
    {
        private readonly IFileSystemHelper _fileSystemHelper;
        private readonly IFormManagerService _formManagerService;
        private readonly IWinHelper _winHelper;
        private readonly ILogger<FileSystemService> _logger;

        public FileSystemService(IFileSystemHelper fileSystemHelper, IFormManagerService formManagerService, IWinHelper winHelper, ILogger<FileSystemService> logger)
        {
            _fileSystemHelper = fileSystemHelper;
            _formManagerService = formManagerService;
            _winHelper = winHelper;
            _logger = logger;
        }

        /// <summary>
        /// Returns the helper's listing of the folder as a new list; a null Folder throws before
        /// any disk access.
        /// </summary>
        public List<string> ReadFolder( FolderRequestDto data)
        {
            var folder = data.Folder ?? throw new InvalidOperationException("Folder parameter is missing");
            return _fileSystemHelper.GetDirectoryFiles(folder).ToList();
        }

        public bool FileExists(FileRequestDto data)
        {
            // A null File throws InvalidOperationException with no message, unlike the other
            // methods here.
            var file = data.File ?? throw new InvalidOperationException();
            return _fileSystemHelper.FileExists(file);
        }

        public bool CopyFile(CopyMoveFileRequestDto data)
        {
            var src = data.Src ?? throw new InvalidOperationException("Source parameter is missing");
            var dest = data.Dest ?? throw new InvalidOperationException("Destination parameter is missing");
            // result stays false unless the destination file is found after the copy, so a copy
            // that returns without leaving a file there reports false instead of throwing.
            var result = false;

            try
            {
                // The destination's parent directory is created when absent so the copy has a
                // folder to write into; if GetDirectoryName returns null, the throw happens inside
                // the try and is therefore logged and rethrown.
                var destDir = _fileSystemHelper.GetDirectoryName(dest);
                if (!_fileSystemHelper.DirectoryExists(destDir ?? throw new InvalidOperationException("Destination dir parameter is missing")))
                {
                    _fileSystemHelper.CreateDirectory(destDir);
                }
                // overwrite: true replaces an existing destination file instead of failing on it.
                _fileSystemHelper.Copy(src, dest, overwrite: true);
                var fileInfo = _fileSystemHelper.GetFileInfo(dest);
                if (_fileSystemHelper.DoesFileExist(fileInfo))
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; the bare throw rethrows the original exception with
                // its stack trace intact.
                _logger.LogError(ex.Message);
                throw;
            }

            return result;
        }

        /// <summary>
        /// Follows the same steps as CopyFile, but with Move, so on success the source path is
        /// gone; Move is called with no overwrite argument.
        /// </summary>
        public bool MoveFile( CopyMoveFileRequestDto data)
        {
            var src = data.Src ?? throw new InvalidOperationException("Source parameter is missing");
            var dest = data.Dest ?? throw new InvalidOperationException("Destination parameter is missing");
            var result = false;
            try
            {
                var destDir = _fileSystemHelper.GetDirectoryName(dest);
                if (!_fileSystemHelper.DirectoryExists(destDir ?? throw new InvalidOperationException("Destination dir parameter is missing")))
                {
                    _fileSystemHelper.CreateDirectory(destDir);
                }
                _fileSystemHelper.Move(src, dest);
                var fileInfo = _fileSystemHelper.GetFileInfo(dest);
                if (_fileSystemHelper.DoesFileExist(fileInfo))
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                throw;
            }

            return result;
        }

        public bool DeleteFile( FileRequestDto data)
        {
            var file = data.File ?? throw new InvalidOperationException("File parameter is missing");
            var result = false;
            try
            {
                // result is set only when FileDelete returns; any failure is logged and rethrown,
                // so a returned value is true.
                _fileSystemHelper.FileDelete(file);
                result = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                throw;
            }

            return result;
        }

        public bool OpenFile( FileRequestDto data)
        {
            var file = data.File ?? throw new InvalidOperationException("File parameter is missing");
            var result = false;
            // The main form is shown for the whole open and hidden again in finally, whether
            // ShellExecute succeeds or throws.
            _formManagerService.ShowProgress(true);
            try
            {
                _winHelper.WaitForStopMouseActivity();
                nint r = _winHelper.ShellExecute(file, string.Empty);
                // A return above 32 counts as success, following the Win32 ShellExecute convention
                // where 32 or less is an error code; e.g. 42 gives true, 2 gives false.
                result = r > 32;
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                throw;
            }
            finally
            {
                _formManagerService.ShowProgress(false);
            }
        }

        /// <summary>
        /// Returns the whole file as a Base64 string, or an empty string when the file does not
        /// exist. If reading throws an IOException, the file is copied into the temp folder under
        /// its own name, read from there, and the copy is removed afterwards.
        /// </summary>
        public string ReadFile64( FileRequestDto data)
        {
            var result = string.Empty;

            var file = data.File ?? throw new InvalidOperationException();
            var exists = _fileSystemHelper.FileExists(file);
            if (exists)
            {
                try
                {
                    using (var fs = _fileSystemHelper.FileOpenRead(file))
                    {
                        // The buffer is sized from the stream length so the file is read in one
                        // call; e.g. a 3-byte file yields a 4-character Base64 string.
                        var bytes = new byte[fs.Length];
                        fs.Read(bytes, 0, (int)fs.Length);
                        result = Convert.ToBase64String(bytes);
                    }
                }
                catch (IOException exc)
                {
                    _logger.LogWarning("File is locked, attempting to read from a temporary copy: " + exc.Message);
                    // create copy, if locked
                    var tempDir = _fileSystemHelper.GetTempFolder();
                    // The "tempfile" fallback keeps the temp path usable when GetFileName returns
                    // null; an existing temp file of that name is overwritten by the copy.
                    var tempFile = _fileSystemHelper.PathCombine(tempDir, _fileSystemHelper.GetFileName(file) ?? "tempfile");
                    _fileSystemHelper.Copy(file, tempFile, overwrite: true);

                    try
                    {
                        using (var fs = _fileSystemHelper.FileOpenRead(tempFile))
                        {
                            var bytes = new byte[fs.Length];
                            fs.Read(bytes, 0, (int)fs.Length);
                            result = Convert.ToBase64String(bytes);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Failed to read the file from the temporary copy: " + ex.Message);
                        throw;
                    }
                    finally
                    {
                        // The temp copy is removed whether the read succeeded or failed; an
                        // exception from the Copy call itself happens before this try and escapes
                        // ReadFile64 without the log message.
                        if (_fileSystemHelper.FileExists(tempFile))
                        {
                            _fileSystemHelper.FileDelete(tempFile);
                        }
                    }
                }
            }

            return result;
        }

        public List<string> SelectFilesOrFolder( SelectFileFolderRequestDto data)
        {
            _logger.LogInformation("Start select");

            // Null text fields become empty strings and a missing FilterIndex becomes 0 before the
            // call is passed to the form manager; FolderPath is passed on as given.
            var operation = data.Operation ?? string.Empty;
            var title = data.Title ?? string.Empty;
            var folderPath = data.FolderPath;
            var winFilter = data.Filter ?? string.Empty;
            var filterIndex = data.FilterIndex.GetValueOrDefault();

            var result = _formManagerService.SelectFilesOrFolder(operation, title, folderPath, winFilter, filterIndex);

            return result.ToList();
        }

        public bool CreateFolder( FolderRequestDto data)
        {
            var folder = data.Folder ?? throw new InvalidOperationException("Folder parameter is missing");

            // Success is judged by whether the folder exists after the call, not by the create
            // call itself.
            _fileSystemHelper.CreateDirectory(folder);
            return _fileSystemHelper.DirectoryExists(folder);
        }
    }
}
