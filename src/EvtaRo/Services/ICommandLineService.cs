/*
 * Returns start-up values as strings, including width and height, so callers must parse any
 * numbers themselves.
 */
namespace EvtaRo.Services
{
    public interface ICommandLineService
    {
        string GetAppHeight();
        string GetAppName();
        string GetAppToClose();
        string GetAppUrl();
        string GetAppWait();
        string GetAppWidth();
    }
}
