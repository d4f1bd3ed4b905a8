/*
 * Sends mail by writing recipients, subject, body and attachment paths into one temp file, then
 * starting a SendMail executable from the utilities folder with that file's path as its argument.
 * Subject, body and a non-empty recipient list are required; attachments may be null. The main
 * form is shown while this runs and hidden in finally, and errors are logged and rethrown.
 */
using EvtaRo.Helpers;
using EvtaRo.Models.RequestDtos;
using Microsoft.Extensions.Logging;
using System.Text;

namespace EvtaRo.Services
{
    public class MailService : IMailService
    {
        private const string UTILITIES_FOLDER = "utilities";
        private readonly IFormManagerService _formManagerService;
        private readonly IFileSystemHelper _fileSystemHelper;
        private readonly IWinHelper _winHelper;
        private readonly ILogger<MailService> _logger;

        public MailService(IFormManagerService formManagerService, IFileSystemHelper fileSystemHelper, IWinHelper winHelper, ILogger<MailService> logger)
        {
            _formManagerService = formManagerService;
            _fileSystemHelper = fileSystemHelper;
            _winHelper = winHelper;
            _logger = logger;
        }

        public bool SendMail( SendMailRequestDto data)
        {
            var result = false;
            _formManagerService.ShowProgress(true);
            try
            {
                var recipients = data.Recipients;
                var subject = data.Subject ?? throw new InvalidOperationException("Subject parameter is missing");
                var body = data.Body ?? throw new InvalidOperationException("Body parameter is missing");
                // A null or empty recipient list is rejected inside the try, so it is logged and
                // the form is hidden again before the exception leaves.
                if (recipients == null || !recipients.Any())
                {
                    throw new InvalidOperationException("Recipients parameter is missing");
                }

                var attachments = data.Attachments;

                // File layout: recipients each followed by ';', a line break, then divider,
                // subject, divider, body, divider, the attachment paths each followed by '|', a
                // line break and a closing divider; e.g. recipients a and b give the first line
                // a;b;
                string divider = @"_______  (d  i  v  i  d  e  r)  ______";
                StringBuilder allRecipients = new StringBuilder();
                foreach (string recipient in recipients)
                {
                    allRecipients.Append(recipient + ";");
                }
                
                allRecipients.AppendLine();
                allRecipients.AppendLine(divider);
                allRecipients.AppendLine(subject);
                allRecipients.AppendLine(divider);
                allRecipients.AppendLine(body);
                allRecipients.AppendLine(divider);
                if (attachments != null)
                {
                    foreach (string attachment in attachments)
                    {
                        // Forward slashes become backslashes, e.g. C:/docs/a.pdf becomes
                        // C:\docs\a.pdf.
                        string file = attachment.Replace("/", "\\");
                        allRecipients.Append(file + "|");
                    }
                }
                allRecipients.AppendLine();
                allRecipients.AppendLine(divider);

                var tempDir = _fileSystemHelper.GetTempFolder();
                // The temp file has a fixed name, so every call writes to the same path.
                var sendMailFile = _fileSystemHelper.PathCombine(tempDir, "~jb~send~mail.~tmp");
                _fileSystemHelper.WriteAllText(sendMailFile, allRecipients.ToString());

                var localPath = _fileSystemHelper.GetLocalFolder();
                var file2 = _fileSystemHelper.PathCombine(localPath, UTILITIES_FOLDER, "SendMail.exe");
                // The file path is the process argument and the local folder its working
                // directory; result becomes true once RunProcess returns without throwing.
                _winHelper.RunProcess(file2, sendMailFile, localPath);

                result = true;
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
    }
}
