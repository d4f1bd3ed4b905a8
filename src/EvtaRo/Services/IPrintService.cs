/*
 * Returns print settings as a string and prints a request; JBrowserController reports exceptions
 * from Print as an Error field.
 */
using EvtaRo.Models.RequestDtos;

namespace EvtaRo.Services
{
    public interface IPrintService
    {
        string GetPrintSettings();
        bool Print(PrintRequestDto data);
    }
}
