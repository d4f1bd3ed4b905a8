/*
 * Declares the window and extension actions that MainController forwards to; only SetNoneUrl,
 * SetWndSize and FindMe return a bool.
 */
using EvtaRo.Models.RequestDtos;

namespace EvtaRo.Services
{
    public interface IComponentService
    {
        void CloseDisableExtension();
        void CloseMe(FindMeRequestDto data);
        bool SetNoneUrl(SetNoneUrlRequestDto data);
        bool SetWndSize(SetWindowSizeRequestDto data);
        bool FindMe(FindMeRequestDto data);
        void ActionShowDownloads();
        void ShowFennotraPdfCreator();
    }
}
