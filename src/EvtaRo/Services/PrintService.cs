/*
 * Runs an external printing utility from the utilities folder: one call asks it for print
 * settings, the other prints a file with given settings. Both start it through the Windows helper
 * with a timeout argument of 60 and look only at the first line of its output. The main form is
 * shown while the utility runs and hidden in finally, and exceptions are logged and rethrown.
 */
using EvtaRo.Helpers;
using EvtaRo.Models.RequestDtos;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;

namespace EvtaRo.Services
{
    public class PrintService : IPrintService
    {
        private const string UTILITIES_FOLDER = "utilities";
        private readonly IFormManagerService _formManagerService;
        private readonly IFileSystemHelper _fileSystemHelper;
        private readonly IWinHelper _winHelper;
        private readonly ILogger<PrintService> _logger;

        public PrintService(IFormManagerService formManagerService, IFileSystemHelper fileSystemHelper, IWinHelper winHelper, ILogger<PrintService> logger)
        {
            _formManagerService = formManagerService;
            _fileSystemHelper = fileSystemHelper;
            _winHelper = winHelper;
            _logger = logger;
        }

        public string GetPrintSettings()
        {
            var result = string.Empty;
            _formManagerService.ShowProgress(true);
            try
            {
                var localPath = _fileSystemHelper.GetLocalFolder();
                var file = _fileSystemHelper.PathCombine(localPath, UTILITIES_FOLDER, "Fennotra.Printing.Utility.exe");
                // The first output line, when not empty, is returned as the settings text; no
                // output or an empty first line gives an empty string.
                var output = _winHelper.RunProcessWithOutputAndTimeout(file, "printsettings", null, 60);
                if (output.Any() && !string.IsNullOrEmpty(output.First()))
                {
                    result = output.First();
                }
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

            return result;
        }

        public bool Print( PrintRequestDto data)
        {
            var result = false;
            _formManagerService.ShowProgress(true);
            try
            {
                var file = data.File ?? throw new InvalidOperationException("File path parameter is missing");
                var settings = data.Settings ?? throw new InvalidOperationException("Print settings parameter is missing");

                // Each argument is quoted separately and the results are joined with spaces, e.g.
                // print, C:\My File.pdf and s give "print" "C:\My File.pdf" "s", so spaces in the
                // path stay inside one argument.
                var parms = new List<string> { "print", file, settings };
                var localPath = _fileSystemHelper.GetLocalFolder();
                var exeLocation = _fileSystemHelper.PathCombine(localPath, UTILITIES_FOLDER, "Fennotra.Printing.Utility.exe");
                var output = _winHelper.RunProcessWithOutputAndTimeout(exeLocation, string.Join(" ", parms.Select(QuoteArgument)), null, 60);
                // A first line starting with Error becomes an exception carrying that line; any
                // other non-empty first line means success, and no output or an empty first line
                // leaves result false.
                if(output.Any() && !string.IsNullOrEmpty(output.First())) 
                {
                    if(!output.First().StartsWith("Error"))
                    {
                        result = true;
                    }
                    else
                    {
                        throw new Exception(output.First());
                    }
                }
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

            return result;
        }

        // one argument of a command line, as Windows programs read it back: quoted, with the backslashes before a quote or the end doubled
        private static string QuoteArgument(string argument)
        {
            // E.g. C:\dir\ becomes "C:\dir\\" and a"b becomes "a\"b", while a backslash followed
            // by any other character is left alone.
            return "\"" + Regex.Replace(argument, @"(\\*)(""|\z)", m => new string('\\', m.Groups[1].Length * 2) + (m.Groups[2].Length > 0 ? "\\\"" : "")) + "\"";
        }
    }
}
