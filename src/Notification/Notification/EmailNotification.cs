/*
 * Builds ticket notification emails from database templates, sends them over SMTP and, for
 * escalations and comment changes, stores a copy in the email history table. The constructor loads
 * one SMTP configuration row, and every send and history record reads it later. Each public
 * notifier looks up a template by keyword, fills in `$name` placeholders with ticket data, and
 * passes the result to the private `SendEmail`. That method may add a stored attachment and an
 * inline image. `SendEmail(EmailModel)` is a separate path that takes fully prepared mail,
 * attaches uploaded files and reports success as a bool.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Collections.Generic;
using System.Linq;
using Jalredex.TicketingSystem.EntityModel;
using System.Text;
using System.IO;
using System.Web.Hosting;
using System.Security.Cryptography;
using System.Net.Mime;
using Attachment = System.Net.Mail.Attachment;

namespace Jalredex.TicketingSystem.Notification
{
    /// <summary>
    /// Caller-built message for `SendEmail(EmailModel)`, which sends it without using any stored
    /// template.
    /// </summary>
    public class EmailModel
    {
        public string ToAddress { get; set; }
        public string FromAddress { get; set; }
        public string Cc { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// File references. They are names under `~/Uploads/Docs/` unless `EmailType` is
        /// `"KBArticleMail"`, in which case they are absolute URIs whose local path is mapped on
        /// the server.
        /// </summary>
        public List<string> Attachments { get; set; }
        /// <summary>
        /// When it is not empty, it is prefixed into the subject and replaces
        /// `${GeneratedTicketNo}` in the body.
        /// </summary>
        public string TicketNum { get; set; }
        public int TicketTopicId { get; set; }
        public string EmailType { get; set; }
    }

    public class EmailNotification : INotification
    {
        /// <summary>
        /// The first `EmailConfiguration` row, read once per instance. It supplies the sender
        /// address, the SMTP settings and the stored password.
        /// </summary>
        private EmailConfiguration _emailConfig = null;
        public EmailNotification()
        {
            using (var db = new Ralteto_DatabaseEntities())
            {
                _emailConfig = db.EmailConfigurations.FirstOrDefault();
            }
        }
        /// <summary>
        /// Finds the active template whose name and type both contain the keyword. Ordering by name
        /// length prefers the closest match: for `"Comment"`, a template named `"Comment"` (length
        /// 7) wins over `"CommentEdit"` (11). It returns null when nothing matches.
        /// </summary>
        private EmailTemplate GetEmailTemplate(string emailTemplate)
        {
            using (var db = new Ralteto_DatabaseEntities())
            {
                return db.EmailTemplates.OrderBy(x => x.EmailTemplateName.Length).FirstOrDefault(x => x.IsActive == true && x.EmailTemplateName.Contains(emailTemplate) && x.EmailTemplateType.TemplateType.Contains(emailTemplate));
            }
        }

        /// <summary>
        /// Picks the attachment whose name contains the template name, preferring the shortest
        /// name. It returns null when there is none.
        /// </summary>
        private EntityModel.Attachment GetAttachment(string emailTemplate)
        {
            using (var db = new Ralteto_DatabaseEntities())
            {
                return db.Attachments.OrderBy(x => x.AttachmentName.Length).FirstOrDefault(x => x.AttachmentName.Contains(emailTemplate));
            }
        }
        /// <summary>
        /// Fills the `"EscalateTo"` template, with the ticket number shown as a link to `hostUrl`.
        /// It mails the result when a recipient is given and always records an `"Escalate"` history
        /// row.
        /// </summary>
        public void SendNotificationForEscalte(uspGetTicketInfo_Result ticketInfo, string escalateTo, string emailTo, string notes, string userName, string hostUrl)
        {
            var emailTemplate = GetEmailTemplate("EscalateTo");
            var builtHtmlBody = new StringBuilder(emailTemplate.EmailTemplateBody);
            var weburl = "<a href='" + hostUrl + "' target='_blank'>" + ticketInfo.TicketNumber + "</a>";
            builtHtmlBody.Replace("$escalatename", escalateTo);
            builtHtmlBody.Replace("$ticketnumber", weburl);
            builtHtmlBody.Replace("$tickettype", ticketInfo.TicketType);
            builtHtmlBody.Replace("$tickettopic", ticketInfo.TicketTopic);
            builtHtmlBody.Replace("$status", ticketInfo.Status);
            builtHtmlBody.Replace("$priority", ticketInfo.Priority);
            builtHtmlBody.Replace("$duedate", ticketInfo.DueDate);
            builtHtmlBody.Replace("$notes", notes);

            var builtSubject = new StringBuilder(emailTemplate.Subject);
            builtSubject.Replace("$ticketnumber", ticketInfo.TicketNumber);

            var mailSubject = builtSubject.ToString();
            var mailBody = builtHtmlBody.ToString();

            // The history row below is written even when no address is given or sending fails,
            // because `SendEmail` swallows its own exceptions.
            if (!string.IsNullOrWhiteSpace(emailTo))
                SendEmail(emailTo, mailSubject, mailBody, emailTemplate.EmailTemplateName);


            using (var db = new Ralteto_DatabaseEntities())
            {
                var newHistory = new EmailHistory();
                newHistory.Attachments = string.Empty;
                newHistory.Body = mailBody;
                // Only the date part is stored, so every entry from one day has the same
                // `CreatedOn`.
                newHistory.CreatedOn = DateTime.Now.Date;
                newHistory.FromAddress = _emailConfig.EmailUserName;
                newHistory.Subject = mailSubject;
                newHistory.TicketID = ticketInfo.TicketNumber;
                newHistory.ToAddress = emailTo;
                newHistory.UserName = userName;
                newHistory.EmailType = "Escalate";

                db.EmailHistories.Add(newHistory);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// An empty `oldComment` means a new comment and selects the `"Comment"` template. Any
        /// other value selects `"CommentEdit"`, whose body shows both the old and the updated text.
        /// </summary>
        public void SendEmailonComment(uspGetTicketInfo_Result ticketInfo, string emailTo, string owner, string escalateTo, string notes, string comment, string oldComment = "")
        {
            EmailTemplate emailTemplate = null;
            if (oldComment == "")
            {
                emailTemplate = GetEmailTemplate("Comment");
            }
            else
            {
                emailTemplate = GetEmailTemplate("CommentEdit");
            }
            var builtHtmlBody = new StringBuilder(emailTemplate.EmailTemplateBody);
            builtHtmlBody.Replace("$escalatename", owner);
            builtHtmlBody.Replace("$ticketnumber", ticketInfo.TicketNumber);
            builtHtmlBody.Replace("$tickettype", ticketInfo.TicketType);
            builtHtmlBody.Replace("$tickettopic", ticketInfo.TicketTopic);
            builtHtmlBody.Replace("$status", ticketInfo.Status);
            builtHtmlBody.Replace("$priority", ticketInfo.Priority);
            builtHtmlBody.Replace("$duedate", ticketInfo.DueDate);
            // The search text includes a trailing space, so the space after `$user` in the
            // template is replaced as well.
            builtHtmlBody.Replace("$user ", escalateTo);
            builtHtmlBody.Replace("$notes", notes);
            // Edits fill `$oldcomment` and `$updatedcomment` instead of `$comment`, so each
            // template must use the matching placeholders.
            if (oldComment == "")
            {
                builtHtmlBody.Replace("$comment", comment);
            }
            else
            {
                builtHtmlBody.Replace("$oldcomment", oldComment);
                builtHtmlBody.Replace("$updatedcomment", comment);

            }
            var builtSubject = new StringBuilder(emailTemplate.Subject);
            builtSubject.Replace("$ticketnumber", ticketInfo.TicketNumber);
            var mailSubject = builtSubject.ToString();
            var mailBody = builtHtmlBody.ToString();

            if (!string.IsNullOrWhiteSpace(emailTo))
                SendEmail(emailTo, mailSubject, mailBody, emailTemplate.EmailTemplateName);

            using (var db = new Ralteto_DatabaseEntities())
            {
                var newHistory = new EmailHistory();
                newHistory.Attachments = string.Empty;
                newHistory.Body = mailBody;
                newHistory.CreatedOn = DateTime.Now.Date;
                newHistory.FromAddress = _emailConfig.EmailUserName;
                newHistory.Subject = mailSubject;
                newHistory.TicketID = ticketInfo.TicketNumber;
                newHistory.ToAddress = emailTo;
                // The history user is `escalateTo`, the same value placed into `$user` above.
                newHistory.UserName = escalateTo;
                if (oldComment == "")
                {
                    newHistory.EmailType = "Comment";
                }
                else
                {
                    newHistory.EmailType = "Comment Edited";
                }
                db.EmailHistories.Add(newHistory);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Same flow as a new comment, but it uses the `"CommentDelete"` template and records the
        /// email type as `"Comment Deleted"`.
        /// </summary>
        public void SendEmailonCommentDelete(uspGetTicketInfo_Result ticketInfo, string emailTo, string owner, string escalateTo, string notes, string comment)
        {
            var emailTemplate = GetEmailTemplate("CommentDelete");

            var builtHtmlBody = new StringBuilder(emailTemplate.EmailTemplateBody);
            builtHtmlBody.Replace("$escalatename", owner);
            builtHtmlBody.Replace("$ticketnumber", ticketInfo.TicketNumber);
            builtHtmlBody.Replace("$tickettype", ticketInfo.TicketType);
            builtHtmlBody.Replace("$tickettopic", ticketInfo.TicketTopic);
            builtHtmlBody.Replace("$status", ticketInfo.Status);
            builtHtmlBody.Replace("$priority", ticketInfo.Priority);
            builtHtmlBody.Replace("$duedate", ticketInfo.DueDate);
            builtHtmlBody.Replace("$user ", escalateTo);
            builtHtmlBody.Replace("$notes", notes);
            builtHtmlBody.Replace("$comment", comment);

            var builtSubject = new StringBuilder(emailTemplate.Subject);
            builtSubject.Replace("$ticketnumber", ticketInfo.TicketNumber);
            var mailSubject = builtSubject.ToString();
            var mailBody = builtHtmlBody.ToString();

            if (!string.IsNullOrWhiteSpace(emailTo))
                SendEmail(emailTo, mailSubject, mailBody, emailTemplate.EmailTemplateName);

            using (var db = new Ralteto_DatabaseEntities())
            {
                var newHistory = new EmailHistory();
                newHistory.Attachments = string.Empty;
                newHistory.Body = mailBody;
                newHistory.CreatedOn = DateTime.Now.Date;
                newHistory.FromAddress = _emailConfig.EmailUserName;
                newHistory.Subject = mailSubject;
                newHistory.TicketID = ticketInfo.TicketNumber;
                newHistory.ToAddress = emailTo;
                newHistory.UserName = escalateTo;
                newHistory.EmailType = "Comment Deleted";

                db.EmailHistories.Add(newHistory);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Sends the requester either a survey email, when the ticket is closed and has a survey
        /// link, or a topic-specific email, when the ticket is open and `IsSendEmail` is set.
        /// Nothing is written to history here.
        /// </summary>
        public void SendNotification(uspGetTicketInfo_Result ticketInfo)
        {
            EmailTemplate emailTemplate = null;
            // A closed ticket without a survey link leaves the template null, so no mail is sent
            // even if `IsSendEmail` is true.
            if (ticketInfo.Status.ToLower() == "closed")
            {
                if (!string.IsNullOrWhiteSpace(ticketInfo.SurveyLink))
                    emailTemplate = GetEmailTemplate("Survey");
            }
            else if (ticketInfo.IsSendEmail)
                emailTemplate = GetEmailTemplate(ticketInfo.TicketTopic);

            if (emailTemplate == null)
                return;

            var builtHtmlBody = new StringBuilder(emailTemplate.EmailTemplateBody);
            builtHtmlBody.Replace("$ticketnumber", ticketInfo.TicketNumber);
            builtHtmlBody.Replace("$createddate", ticketInfo.Date);
            // The contact's first and last names are joined with a single space.
            builtHtmlBody.Replace("$user", ticketInfo.ContactFirstName + ' ' + ticketInfo.ContactLastName);
            builtHtmlBody.Replace("$SurveyLink", ticketInfo.SurveyLink);

            var builtSubject = new StringBuilder(emailTemplate.Subject);
            // `$ticket` is a shorter key than the body's `$ticketnumber`, so it also matches the
            // start of any longer placeholder in the subject.
            builtSubject.Replace("$ticket", ticketInfo.TicketNumber);
            var mailSubject = builtSubject.ToString();
            var mailBody = builtHtmlBody.ToString();

            if (!string.IsNullOrWhiteSpace(ticketInfo.Email))
                SendEmail(ticketInfo.Email, mailSubject, mailBody, emailTemplate.EmailTemplateName);
        }

        /// <summary>
        /// Sends one HTML message from the configured account. Any failure is caught and discarded,
        /// so callers cannot tell whether the mail went out.
        /// </summary>
        private void SendEmail(string to, string subject, string body, string emailTemplateName)
        {
            try
            {
                using (MailMessage mailMessage = new MailMessage(_emailConfig.EmailUserName, to))
                {
                    // The attachment is keyed by the template's name, so each template can carry
                    // its own stored file.
                    string attachmentPath = GetAttachment(emailTemplateName) != null ? GetAttachment(emailTemplateName).AttchmentPath : string.Empty;
                    if (!string.IsNullOrEmpty(attachmentPath))
                    {
                        // Failures while attaching are ignored and the message is still sent. An
                        // attachment added before the failure stays on the message.
                        try
                        {
                            var attachment = new Attachment(attachmentPath);
                            mailMessage.Attachments.Add(attachment);

                            string path = string.Empty;

                            using (var Db = new Ralteto_DatabaseEntities())
                            {
                                // `SingleOrDefault` throws if several `"ImageFolder"` rows exist.
                                // A missing row yields null, and reading `LocationPath` then
                                // throws. Both cases land in the catch blocks below.
                                path = Db.Locations.SingleOrDefault(i => i.LocationName == "ImageFolder").LocationPath;
                            }

                            if (!string.IsNullOrWhiteSpace(path))
                            {
                                mailMessage.IsBodyHtml = true;
                                Attachment img = new Attachment(path);
                                mailMessage.Attachments.Add(img);
                                // The body can reference this image by its content id, `"Image"`.
                                img.ContentId = "Image";
                                img.ContentDisposition.Inline = true;
                                img.ContentDisposition.DispositionType = DispositionTypeNames.Inline;
                            }
                        }
                        catch (DirectoryNotFoundException)
                        {
                            //ignore
                        }
                        catch (IOException)
                        {
                            // ignore
                        }
                        catch (Exception)
                        {
                        }
                    }

                    mailMessage.Subject = subject;
                    mailMessage.Body = body;
                    mailMessage.IsBodyHtml = true;

                    var networkCredential = new NetworkCredential(_emailConfig.EmailUserName, DecrytedString(_emailConfig.EmailPassword));

                    SmtpClient smtp = new SmtpClient
                    {
                        Host = _emailConfig.SmtpServer,
                        EnableSsl = _emailConfig.EnableSSL,
                        Credentials = networkCredential,
                        Port = _emailConfig.SmtpPort,
                        Timeout = 300000
                    };

                    smtp.Send(mailMessage);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns `true` only after `smtpClient.Send` completes. Any exception, whether from bad
        /// addresses, a missing file or SMTP, yields `false`.
        /// </summary>
        public bool SendEmail(EmailModel email)
        {
            try
            {
                using (MailMessage message = new MailMessage(email.FromAddress, email.ToAddress))
                {
                    //send attachments
                    if (email.Attachments != null)
                        email.Attachments.ForEach(x =>
                        {
                            if (!string.IsNullOrEmpty(x))
                            {
                                if (email.EmailType != "KBArticleMail")
                                {


                                    // Plain names are resolved under the uploads folder. For
                                    // example, `"a.pdf"` maps to the physical path of
                                    // `~/Uploads/Docs/a.pdf`.
                                    x = "~/Uploads/Docs/" + x;
                                    string path = HostingEnvironment.MapPath(x);
                                    Attachment attachment = new Attachment(path);
                                    message.Attachments.Add(attachment);
                                }
                                else
                                {
                                    // Knowledge-base attachments arrive as absolute URIs. Only
                                    // their path part is mapped to a local file.
                                    Uri uriAddress = new Uri(x);
                                    Attachment attachment = new Attachment(HostingEnvironment.MapPath(uriAddress.LocalPath));
                                    message.Attachments.Add(attachment);
                                }
                            }
                        });

                    message.Subject = !string.IsNullOrEmpty(email.TicketNum) ? "[Ticketing System] " + email.TicketNum + " - " + email.Subject : email.Subject;
                    if (email.Body.IndexOf(@"${GeneratedTicketNo}") >= 0)
                    {
                        // This writes back into the caller's `EmailModel`, so the body is changed
                        // after the call.
                        email.Body = email.Body.Replace(@"${GeneratedTicketNo}", email.TicketNum);
                    }
                    message.Body = email.Body;

                    message.IsBodyHtml = true;
                    if (!string.IsNullOrEmpty(email.Cc))
                    {
                        // `Cc` must be a single valid address, or `MailAddress` throws and the
                        // method returns `false`.
                        MailAddress copy = new MailAddress(email.Cc);
                        message.CC.Add(copy);
                    }

                    NetworkCredential loginInfo = new NetworkCredential(_emailConfig.EmailUserName, DecrytedString(_emailConfig.EmailPassword));
                    SmtpClient smtpClient = new SmtpClient
                    {
                        Host = _emailConfig.SmtpServer,
                        EnableSsl = _emailConfig.EnableSSL,
                        Credentials = loginInfo,
                        Port = _emailConfig.SmtpPort,
                        Timeout = 300000
                    };
                    smtpClient.Send(message);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Base64-decodes the stored password and reads the bytes as UTF-16 little-endian text.
        /// Invalid Base64 throws a `FormatException`.
        /// </summary>
        public string DecrytedString(string str)
        {
            var b = Convert.FromBase64String(str);
            return System.Text.Encoding.Unicode.GetString(b, 0, b.Length);
        }

        /// <summary>
        /// Encodes with the system default code page and decodes the bytes as UTF-8. The text comes
        /// back unchanged only when both encodings agree on its characters.
        /// </summary>
        public string EncryptDecrypt(string str)
        {
            var nByte = System.Text.Encoding.Default.GetBytes(str);
            return System.Text.Encoding.UTF8.GetString(nByte);
        }
    }
}
