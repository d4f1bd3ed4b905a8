using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace EvtaRo.Helpers
{
    /// <summary>
    /// Answers an endpoint's error with its message instead of failing the request.
    /// </summary>
    public class FennotraBrowserExceptionsFilter : IExceptionFilter
    {
        private readonly ILogger<FennotraBrowserExceptionsFilter> _logger;

        public FennotraBrowserExceptionsFilter(ILogger<FennotraBrowserExceptionsFilter> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Every exception from an action becomes a 500 whose body is { Result = false, Error =
        /// message }.
        /// </summary>
        public void OnException(ExceptionContext context)
        {
            _logger.LogError(context.Exception, context.Exception.Message);
            context.Result = new ObjectResult(new { Result = false, Error = context.Exception.Message })
            {
                StatusCode = 500
            };
            // Without this flag the exception keeps propagating even though a result was set.
            context.ExceptionHandled = true;
        }
    }
}
