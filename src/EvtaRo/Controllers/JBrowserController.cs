/*
 * Exposes local file, download, mail, print, URL-opening and session-token operations as POST
 * endpoints under jb/jbrowser. Each action logs its call, hands the bound request body to exactly
 * one injected service, and returns status 200 with an anonymous object whose Result property
 * holds that service's return value. Exceptions thrown by a service are left to
 * FennotraBrowserExceptionsFilter, except in print, which catches them itself and reports the
 * message in an Error field. The controller keeps no state between requests beyond its injected
 * services.
 */
using EvtaRo.Helpers;
using EvtaRo.Models.RequestDtos;
using EvtaRo.Services;
using Microsoft.AspNetCore.Mvc;

namespace EvtaRo.Controllers
{
    /// <summary>
    /// TypeFilter builds the filter through dependency injection, so the filter's own constructor
    /// dependencies come from the container, and it wraps every action in this class.
    /// </summary>
    [TypeFilter(typeof(FennotraBrowserExceptionsFilter))]
    [ApiController]
    [Route("jb/jbrowser")]
    public class JBrowserController : ControllerBase
    {
        /// <summary>
        /// The controller adds only logging and response wrapping around these services; any rule
        /// about paths, files or tokens lives behind them.
        /// </summary>
        private readonly IFileSystemService _fileSystemService;
        private readonly IPrintService _printService;
        private readonly IMailService _mailService;
        private readonly IRemoteResourcesService _remoteResourcesService;
        private readonly ISessionService _sessionService;
        private readonly ILogger<JBrowserController> _logger;
        public JBrowserController(IFileSystemService fileSystemService, IPrintService printService, IMailService mailService, IRemoteResourcesService remoteResourcesService, ISessionService sessionService, ILogger<JBrowserController> logger)
        {
            _fileSystemService = fileSystemService;
            _printService = printService;
            _mailService = mailService;
            _remoteResourcesService = remoteResourcesService;
            _sessionService = sessionService;
            _logger = logger;
        }

        /// <summary>
        /// Takes no body and returns the download folder path from the remote-resources service,
        /// not from the file-system service.
        /// </summary>
        [HttpPost("download_folder")]
        public IActionResult PostDownloadFolder()
        {
            _logger.LogInformation("download_folder endpoint is called");
            // The anonymous object is serialized to JSON, so the client reads the value from a
            // single Result property rather than from a bare body.
            var response = new { Result = _remoteResourcesService.GetDownloadFolder() };
            return Ok(response);
        }

        [HttpPost("create_folder")]
        public IActionResult PostCreateFolder([FromBody] FolderRequestDto data)
        {
            _logger.LogInformation("create_folder endpoint is called");
            var response = new { Result = _fileSystemService.CreateFolder(data) };
            return Ok(response);
        }

        [HttpPost("read_folder")]
        public IActionResult PostReadFolder([FromBody] FolderRequestDto data)
        {
            _logger.LogInformation("read_folder endpoint is called");
            // ToArray materializes the list returned by ReadFolder, so the serialized Result is a
            // plain JSON array.
            var response = new { Result = _fileSystemService.ReadFolder(data).ToArray() };
            return Ok(response);
        }

        [HttpPost("file_exists")]
        public IActionResult PostFileExists([FromBody] FileRequestDto data)
        {
            _logger.LogInformation("file_exists endpoint is called");
            var response = new { Result = _fileSystemService.FileExists(data) };
            return Ok(response);
        }

        [HttpPost("download_file")]
        [DisableRequestSizeLimit]
        public IActionResult PostDownloadFile([FromBody] DownloadFileRequestDto data)
        {
            _logger.LogInformation("download_file endpoint is called");
            var response = new { Result = _remoteResourcesService.DownloadFile(data) };
            return Ok(response);
        }

        [HttpPost("download_files")]
        [DisableRequestSizeLimit]
        public IActionResult PostDownloadFiles([FromBody] DownloadMultipleFilesRequestDto data)
        {
            _logger.LogInformation("download_files endpoint is called");
            // ToArray turns the list of strings from DownloadFiles into a plain array in the
            // response.
            var response = new { Result = _remoteResourcesService.DownloadFiles(data).ToArray() };
            return Ok(response);
        }

        [HttpPost("open_file")]
        public IActionResult PostOpenFile([FromBody] FileRequestDto data)
        {
            _logger.LogInformation("open_file endpoint is called");
            var response = new { Result = _fileSystemService.OpenFile(data) };
            return Ok(response);
        }

        [HttpPost("delete_file")]
        public IActionResult PostDeleteFile([FromBody] FileRequestDto data)
        {
            _logger.LogInformation("delete_file endpoint is called");
            var response = new { Result = _fileSystemService.DeleteFile(data) };
            return Ok(response);
        }

        [HttpPost("copy_file")]
        public IActionResult PostCopyFile([FromBody] CopyMoveFileRequestDto data)
        {
            _logger.LogInformation("copy_file endpoint is called");
            var response = new { Result = _fileSystemService.CopyFile(data) };
            return Ok(response);
        }

        [HttpPost("move_file")]
        public IActionResult PostMoveFile([FromBody] CopyMoveFileRequestDto data)
        {
            _logger.LogInformation("move_file endpoint is called");
            var response = new { Result = _fileSystemService.MoveFile(data) };
            return Ok(response);
        }

        [HttpPost("read_file64")]
        public IActionResult PostReadFile64([FromBody] FileRequestDto data)
        {
            _logger.LogInformation("read_file64 endpoint is called");
            var response = new { Result = _fileSystemService.ReadFile64(data) };
            return Ok(response);
        }

        /// <summary>
        /// The route name select_fs maps to SelectFilesOrFolder, which may return several paths or
        /// one folder depending on the request.
        /// </summary>
        [HttpPost("select_fs")]
        public IActionResult PostSelectFilesOrFolder([FromBody] SelectFileFolderRequestDto data)
        {
            _logger.LogInformation("select_fs endpoint is called");
            var response = new { Result = _fileSystemService.SelectFilesOrFolder(data) };
            return Ok(response);
        }

        [HttpPost("send_mail")]
        public IActionResult PostSendMail([FromBody] SendMailRequestDto data)
        {
            _logger.LogInformation("send_mail endpoint is called");
            var response = new { Result = _mailService.SendMail(data) };
            return Ok(response);
        }

        [HttpPost("print_settings")]
        public IActionResult PostPrintSettings()
        {
            _logger.LogInformation("print_settings endpoint is called");
            var response = new { Result = _printService.GetPrintSettings() };
            return Ok(response);
        }

        [HttpPost("print")]
        public IActionResult PostPrint([FromBody] PrintRequestDto data)
        {
            _logger.LogInformation("print endpoint is called");
            // Unlike the other actions, print catches failures here: bResult stays false and error
            // stays null unless the service throws.
            bool bResult = false;
            string error = null;
            try
            {
                bResult = _printService.Print(data);
            }
            catch (Exception e)
            {
                // Only the exception message is kept; for example, if Print throws with message
                // "X", the client still gets status 200 with Result false and Error "X".
                error = e.Message;
            }
            var response = new { Result = bResult, Error = error };
            return Ok(response);
        }

        [HttpPost("open_url")]
        public IActionResult PostOpenUrl([FromBody] OpenUrlRequestDto data)
        {
            _logger.LogInformation("open_url endpoint is called");
            var response = new { Result = _remoteResourcesService.OpenUrl(data) };
            return Ok(response);
        }

        /// <summary>
        /// The only asynchronous action; the request thread is released while the session service
        /// handles the tokens.
        /// </summary>
        [HttpPost("set_id_token")]
        public async Task<IActionResult> PostSetIdToken([FromBody] SetIdTokenRequestDto data)
        {
            _logger.LogInformation("set_id_token endpoint is called");
            // Both tokens from the body are passed together, and Result carries the awaited bool
            // from SetIdToken.
            var response = new { Result = await _sessionService.SetIdToken(data.IdToken, data.RefreshToken) };
            return Ok(response);
        }
    }
}
