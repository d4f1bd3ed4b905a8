/*
 * Opens URLs, downloads one or several files and reports the download folder; the multi-file
 * download returns a list of strings.
 */
using EvtaRo.Models.RequestDtos;

namespace EvtaRo.Services
{
    public interface IRemoteResourcesService
    {
        bool OpenUrl(OpenUrlRequestDto data);
        bool DownloadFile(DownloadFileRequestDto data);
        List<string> DownloadFiles(DownloadMultipleFilesRequestDto data);
        string GetDownloadFolder();
    }
}
