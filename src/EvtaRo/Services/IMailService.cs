/*
 * Sends mail described by a request DTO and returns a success flag.
 */
using EvtaRo.Models.RequestDtos;

namespace EvtaRo.Services
{
    public interface IMailService
    {
        bool SendMail(SendMailRequestDto data);
    }
}
