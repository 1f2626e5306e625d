using System.Linq;
using System.Net.Mail;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Tools
{
    /// Mail about documents, through the mail settings of the service's configuration file (system.net/mailSettings).
    public static class ModelTools
    {
        /// Tells the configured mailbox (its "from" address) that the document was created, with its header values; nothing without mail settings.
        public static void SendEmailNotification(BusinessItem value)
        {
            using (var smtp = new SmtpClient())
            {
                var from = new MailMessage().From;
                if (string.IsNullOrEmpty(smtp.Host) || from == null)
                    return;
                var body = string.Join("\n", value.Header.Select(p => p.Name + ": " + (object)p.Value));
                smtp.Send(new MailMessage(from, from) { Subject = "Document created: " + value.WorkflowID, Body = body });
            }
        }
    }
}
