/*
 * Exposes window and extension controls as POST endpoints under jb/main, forwarding each call to
 * the component service or to the form manager service. Actions whose service returns a bool wrap
 * it as { Result = ... }; the void ones return status 200 with the literal string "None", so a
 * client always receives a body but learns nothing from it. Exceptions are left to the same
 * FennotraBrowserExceptionsFilter used by JBrowserController.
 */
using EvtaRo.Helpers;
using EvtaRo.Models.RequestDtos;
using EvtaRo.Services;
using Microsoft.AspNetCore.Mvc;

namespace EvtaRo.Controllers
{
    [TypeFilter(typeof(FennotraBrowserExceptionsFilter))]
    [ApiController]
    [Route("jb/main")]
    public class MainController : ControllerBase
    {
        private readonly IComponentService _componentService;
        private readonly IFormManagerService _formManagerService;
        private readonly ILogger<MainController> _logger;
        public MainController(IComponentService componentService, IFormManagerService formManagerService, ILogger<MainController> logger)
        {
            _componentService = componentService;
            _formManagerService = formManagerService;
            _logger = logger;
        }

        /// <summary>
        /// The service call returns nothing, so success is signaled only by status 200 and the
        /// fixed "None" body.
        /// </summary>
        [HttpPost("close_disable_extension")]
        public IActionResult PostCloseDisableExtension()
        {
            _logger.LogInformation("close_disable_extension endpoint is called");
            _componentService.CloseDisableExtension();
            return Ok("None");
        }

        [HttpPost("show_progressbar")]
        public IActionResult PostShowProgressBar()
        {
            _logger.LogInformation("show_progressbar endpoint is called");
            // Show and hide share one form manager method, differing only in the flag: true here,
            // false in hide_progressbar.
            _formManagerService.ShowProgress(true);
            return Ok("None");
        }

        [HttpPost("hide_progressbar")]
        public IActionResult PostHideProgressBar()
        {
            _logger.LogInformation("hide_progressbar endpoint is called");
            _formManagerService.ShowProgress(false);
            return Ok("None");
        }

        [HttpPost("show_downloads")]
        public IActionResult PostShowDownloads()
        {
            _logger.LogInformation("show_downloads endpoint is called");
            _componentService.ActionShowDownloads();
            return Ok("None");
        }

        [HttpPost("show_pdf_creator")]
        public IActionResult PostShowFennotraPdfCreator()
        {
            _logger.LogInformation("show_pdf_creator endpoint is called");
            _componentService.ShowFennotraPdfCreator();
            return Ok("None");
        }

        /// <summary>
        /// Result carries the bool from FindMe, so a client can tell whether a match was found.
        /// </summary>
        [HttpPost("find_me")]
        public IActionResult PostFindMe([FromBody] FindMeRequestDto data)
        {
            _logger.LogInformation("find_me endpoint is called");
            var response = new { Result = _componentService.FindMe(data) };
            return Ok(response);
        }

        [HttpPost("set_none_url")]
        public IActionResult PostSetNoneUrl([FromBody] SetNoneUrlRequestDto data)
        {
            _logger.LogInformation("set_none_url endpoint is called");
            var response = new { Result = _componentService.SetNoneUrl(data) };
            return Ok(response);
        }

        /// <summary>
        /// Result carries the bool returned by SetWndSize for the requested size.
        /// </summary>
        [HttpPost("set_wnd_size")]
        public IActionResult PostSetWndSize([FromBody] SetWindowSizeRequestDto data)
        {
            _logger.LogInformation("set_wnd_size endpoint is called");
            var response = new { Result = _componentService.SetWndSize(data) };
            return Ok(response);
        }

        /// <summary>
        /// Takes the same FindMeRequestDto as find_me, but returns "None" instead of a result.
        /// </summary>
        [HttpPost("close_me")]
        public IActionResult PostCloseMe([FromBody] FindMeRequestDto data)
        {
            _logger.LogInformation("close_me endpoint is called");
            _componentService.CloseMe(data);
            return Ok("None");
        }
    }
}
