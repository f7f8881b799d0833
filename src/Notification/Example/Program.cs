/*
 * Runs every notification path once against a throwaway database. Main boots an ASP.NET host
 * domain over the project folder and calls Run through a cross-domain proxy. Run resets and seeds
 * the database, sends through EmailNotification, then prints the history rows. Run must execute
 * inside the hosted domain because it sets HttpContext.Current and calls
 * HostingEnvironment.MapPath. Template names are tied to the calls: one matches the ticket's
 * topic, the others match the escalation, comment and survey mails.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Hosting;
using Jalredex.TicketingSystem.EntityModel;
using Jalredex.TicketingSystem.Notification;

namespace Jalredex.TicketingSystem.Example
{
    // Stands in for the ticketing system's ASP.NET back end: hosts ASP.NET on this folder, fills the rows
    // that a deployed back end has, calls each job once and prints the EmailHistories rows.
    public class Program : MarshalByRefObject
    {
        /// <summary>
        /// The trailing separator is trimmed so that GetDirectoryName returns the parent folder; a
        /// base directory ending in bin\ yields the folder above bin as the site root.
        /// </summary>
        public static void Main()
        {
            var site = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
            // This starts a new AppDomain configured for ASP.NET at that root and creates Program
            // there; since Program is a MarshalByRefObject the result is a proxy, so Run executes
            // in that domain.
            var host = (Program)ApplicationHost.CreateApplicationHost(typeof(Program), "/", site);
            host.Run();
        }

        public void Run()
        {
            // Gives any code that reads HttpContext.Current a non-null context, built on an empty
            // request whose output goes to a discarded writer.
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("", "", new StringWriter()));
            // Resolves against the site root passed to CreateApplicationHost; the attachment and
            // location rows below point at this file.
            var file = HostingEnvironment.MapPath("~/Uploads/Docs/terms.txt");
            using (var db = new Ralteto_DatabaseEntities())
            {
                // Drops and recreates the database named by the connection string, so each run
                // starts empty; pointed at a real database, this erases it.
                db.Database.EnsureDeleted();
                db.Database.EnsureCreated();
                // The password is stored as Base64 of its UTF-16 bytes, and mail only reaches
                // something if an SMTP listener runs on localhost port 2525.
                db.EmailConfigurations.Add(new EmailConfiguration
                {
                    EmailUserName = "helpdesk@example.com",
                    EmailPassword = Convert.ToBase64String(Encoding.Unicode.GetBytes("secret")),
                    SmtpServer = "localhost",
                    SmtpPort = 2525
                });
                // Hardware equals the ticket's TicketTopic, the template the tests expect for an
                // open ticket; Survey is the one used once the ticket is closed and has a survey
                // link.
                AddTemplate(db, "Hardware", "Ticket $ticket created", "Dear $user, your ticket $ticketnumber was created on $createddate.");
                AddTemplate(db, "Survey", "Ticket $ticket closed", "Dear $user, please rate us: $SurveyLink");
                AddTemplate(db, "EscalateTo", "Ticket $ticketnumber escalated", "Dear $escalatename, ticket $ticketnumber ($tickettype, $tickettopic, $status, $priority, due $duedate) is yours. $notes");
                // Three comment templates back the three comment calls below: a new comment, an
                // edit and a deletion.
                AddTemplate(db, "Comment", "New comment on $ticketnumber", "Dear $escalatename, $user commented on $ticketnumber: $comment");
                AddTemplate(db, "CommentEdit", "Comment edited on $ticketnumber", "Dear $escalatename, $user changed \"$oldcomment\" to \"$updatedcomment\".");
                AddTemplate(db, "CommentDelete", "Comment deleted on $ticketnumber", "Dear $escalatename, $user deleted \"$comment\".");
                // The attachment row is named after the escalation template and the location row
                // is named ImageFolder; both point at the mapped file.
                db.Attachments.Add(new EntityModel.Attachment { AttachmentName = "EscalateTo", AttchmentPath = file });
                db.Locations.Add(new Location { LocationName = "ImageFolder", LocationPath = file });
                // A single SaveChanges inserts everything, including each template's new type row,
                // whose key fills EmailTemplateTypeId.
                db.SaveChanges();
            }

            // IsSendEmail true and a set SurveyLink allow both the open mail and, later, the
            // closed one to go out.
            var ticket = new uspGetTicketInfo_Result
            {
                TicketNumber = "TK-1001",
                TicketType = "Request",
                TicketTopic = "Hardware",
                Status = "Open",
                Priority = "High",
                Date = "2026-12-11",
                DueDate = "2026-12-18",
                ContactFirstName = "Ann",
                ContactLastName = "Lee",
                Email = "ann@example.com",
                IsSendEmail = true,
                SurveyLink = "http://localhost/survey/TK-1001"
            };
            var notification = new EmailNotification();
            notification.SendNotification(ticket);
            notification.SendNotificationForEscalte(ticket, "Bob", "bob@example.com", "Printer is down.", "alice", "http://localhost/tickets/TK-1001");
            // The sixth argument is the comment text; with no seventh argument this counts as a
            // new comment.
            notification.SendEmailonComment(ticket, "bob@example.com", "Bob", "alice", "", "Toner ordered.");
            // A seventh argument, the previous text, selects the edit template: $oldcomment
            // receives it and $updatedcomment receives the sixth.
            notification.SendEmailonComment(ticket, "bob@example.com", "Bob", "alice", "", "Toner arrives Monday.", "Toner ordered.");
            notification.SendEmailonCommentDelete(ticket, "bob@example.com", "Bob", "alice", "", "Toner arrives Monday.");
            // The same object is closed and sent again, which takes the survey path because
            // SurveyLink is set.
            ticket.Status = "Closed";
            notification.SendNotification(ticket);
            // With TicketNum set, the subject gets a ticket prefix and ${GeneratedTicketNo} in the
            // body becomes the number.
            notification.SendEmail(new EmailModel
            {
                FromAddress = "helpdesk@example.com",
                ToAddress = "ann@example.com",
                Cc = "lead@example.com",
                Subject = "Your request",
                Body = "Your request is logged as ${GeneratedTicketNo}.",
                TicketNum = "TK-1001",
                Attachments = new[] { "terms.txt" }.ToList()
            });

            // A new context reads back the rows the notification calls wrote, ordered by their
            // generated key.
            using (var db = new Ralteto_DatabaseEntities())
            {
                foreach (var history in db.EmailHistories.OrderBy(x => x.EmailHistoryId))
                {
                    Console.WriteLine(history.EmailType + " | " + history.TicketID + " | " + history.ToAddress + " | " + history.Subject);
                }
            }
        }

        /// <summary>
        /// Name and type get the same string, and every call creates its own type row.
        /// </summary>
        private static void AddTemplate(Ralteto_DatabaseEntities db, string name, string subject, string body)
        {
            db.EmailTemplates.Add(new EmailTemplate
            {
                EmailTemplateName = name,
                Subject = subject,
                EmailTemplateBody = body,
                IsActive = true,
                EmailTemplateType = new EmailTemplateType { TemplateType = name }
            });
        }
    }
}
