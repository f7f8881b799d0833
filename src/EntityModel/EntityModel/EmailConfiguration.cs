/*
 * Entity row holding the SMTP server, port, SSL flag and sender credentials used to send mail.
 */
namespace Jalredex.TicketingSystem.EntityModel
{
    public class EmailConfiguration
    {
        public int EmailConfigurationId { get; set; }
        public string EmailUserName { get; set; }
        public string EmailPassword { get; set; }
        public string SmtpServer { get; set; }
        public int SmtpPort { get; set; }
        public bool EnableSSL { get; set; }
    }
}
