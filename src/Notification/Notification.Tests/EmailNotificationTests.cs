/*
 * Checks EmailNotification end to end against a real database and an in-process netDumbster SMTP
 * server. xUnit builds a new instance per test, so the field initializer starts a fresh server and
 * the constructor wipes and reseeds the database, pointing the configuration row at that server.
 * Each test calls one notification method, parses the single received mail with MimeKit and, where
 * relevant, reads the single EmailHistory row. All tests share one database, so they rely on xUnit
 * running a class's tests one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Jalredex.TicketingSystem.EntityModel;
using MimeKit;
using netDumbster.smtp;
using Xunit;

namespace Jalredex.TicketingSystem.Notification.Tests
{
    public class EmailNotificationTests : IDisposable
    {
        /// <summary>
        /// The constructor copies whatever port this server reports into the configuration row, so
        /// no port is hard-coded.
        /// </summary>
        private readonly SimpleSmtpServer _smtp = SimpleSmtpServer.Start();

        public EmailNotificationTests()
        {
            using (var db = new Ralteto_DatabaseEntities())
            {
                // Wiping before seeding means History() only sees rows written by the current
                // test.
                db.Database.EnsureDeleted();
                db.Database.EnsureCreated();
                // The password uses the same Base64-of-UTF-16 form as the example program, and the
                // port comes from this test's server.
                db.EmailConfigurations.Add(new EmailConfiguration
                {
                    EmailUserName = "helpdesk@example.com",
                    EmailPassword = Convert.ToBase64String(Encoding.Unicode.GetBytes("secret")),
                    SmtpServer = "localhost",
                    SmtpPort = _smtp.Configuration.Port
                });
                // Hardware is the topic Ticket() sets, so an open ticket is expected to use this
                // template.
                AddTemplate(db, "Hardware", "Ticket $ticket opened", "Dear $user, ticket $ticketnumber of $createddate");
                AddTemplate(db, "Survey", "Ticket $ticket closed", "Dear $user, rate us at $SurveyLink");
                AddTemplate(db, "EscalateTo", "Escalated $ticketnumber", "$escalatename: $ticketnumber $priority due $duedate, $notes");
                AddTemplate(db, "CommentEdit", "Comment edited on $ticketnumber", "$oldcomment is now $updatedcomment");
                AddTemplate(db, "CommentDelete", "Comment deleted on $ticketnumber", "$comment was deleted");
                AddTemplate(db, "Comment", "Comment on $ticketnumber", "$escalatename: $comment");
                db.SaveChanges();
            }
        }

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

        /// <summary>
        /// The defaults describe an open ticket that should be mailed and has no survey link;
        /// TicketType stays null.
        /// </summary>
        private static uspGetTicketInfo_Result Ticket(string status = "Open", bool isSendEmail = true, string surveyLink = null)
        {
            return new uspGetTicketInfo_Result
            {
                TicketNumber = "TK-1",
                TicketTopic = "Hardware",
                Status = status,
                Priority = "High",
                Date = "2026-12-01",
                DueDate = "2026-12-24",
                ContactFirstName = "Ann",
                ContactLastName = "Lee",
                Email = "ann@example.com",
                IsSendEmail = isSendEmail,
                SurveyLink = surveyLink
            };
        }

        private MimeMessage Received()
        {
            // Single() throws unless exactly one mail arrived, so every caller also asserts that
            // exactly one message was sent; the raw SMTP data is parsed as UTF-8.
            return MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(_smtp.ReceivedEmail.Single().Data)));
        }

        private static EmailHistory History()
        {
            // A fresh context reads the committed rows, and Single() requires exactly one history
            // row.
            using (var db = new Ralteto_DatabaseEntities())
            {
                return db.EmailHistories.Single();
            }
        }

        public void Dispose()
        {
            // Stops the server after each test so its port is freed.
            _smtp.Dispose();
        }

        [Fact]
        public void SendNotification_MailsTopicTemplateToContact()
        {
            INotification notification = new EmailNotification();
            notification.SendNotification(Ticket());

            // "Ticket $ticket opened" becomes "Ticket TK-1 opened"; $user becomes first and last
            // name joined by a space, and $createddate becomes Date. TrimEnd tolerates trailing
            // whitespace in the decoded body.
            var mail = Received();
            Assert.Equal("ann@example.com", mail.To.Mailboxes.Single().Address);
            Assert.Equal("Ticket TK-1 opened", mail.Subject);
            Assert.Equal("Dear Ann Lee, ticket TK-1 of 2026-12-01", mail.HtmlBody.TrimEnd());
        }

        [Fact]
        public void SendNotification_ClosedTicketWithSurveyLink_MailsSurvey()
        {
            // A closed status plus a survey link switches to the Survey template and fills
            // $SurveyLink.
            new EmailNotification().SendNotification(Ticket("Closed", surveyLink: "http://survey/1"));

            var mail = Received();
            Assert.Equal("Ticket TK-1 closed", mail.Subject);
            Assert.Equal("Dear Ann Lee, rate us at http://survey/1", mail.HtmlBody.TrimEnd());
        }

        [Fact]
        public void SendNotification_ClosedWithoutSurveyLinkOrNotToBeSent_SendsNothing()
        {
            var notification = new EmailNotification();
            // A closed ticket without a survey link, and an open ticket with IsSendEmail false,
            // must each send nothing.
            notification.SendNotification(Ticket("Closed"));
            notification.SendNotification(Ticket(isSendEmail: false));

            Assert.Equal(0, _smtp.ReceivedEmailCount);
        }

        [Fact]
        public void SendNotificationForEscalte_MailsAndWritesHistory()
        {
            // The fourth argument fills $notes, the fifth is recorded as UserName, and the sixth
            // is the link target.
            new EmailNotification().SendNotificationForEscalte(Ticket(), "Bob", "bob@example.com", "urgent", "alice", "http://host/ticket/1");

            var mail = Received();
            Assert.Equal("bob@example.com", mail.To.Mailboxes.Single().Address);
            Assert.Equal("Escalated TK-1", mail.Subject);
            // In the body, $ticketnumber becomes an anchor opening in a new tab, while the subject
            // keeps the plain number.
            Assert.Equal("Bob: <a href='http://host/ticket/1' target='_blank'>TK-1</a> High due 2026-12-24, urgent", mail.HtmlBody.TrimEnd());
            var history = History();
            // The history row must carry type Escalate, the ticket number, the recipient, the
            // acting user and the configured EmailUserName as sender.
            Assert.Equal(new[] { "Escalate", "TK-1", "bob@example.com", "alice", "helpdesk@example.com" },
                new[] { history.EmailType, history.TicketID, history.ToAddress, history.UserName, history.FromAddress });
        }

        [Fact]
        public void SendEmailonComment_MailsAddedCommentAndWritesHistory()
        {
            // The second argument is the recipient, the third fills $escalatename and the fourth
            // is logged as UserName; with no old comment, the Comment template applies.
            new EmailNotification().SendEmailonComment(Ticket(), "bob@example.com", "Owner", "alice", "", "first");

            var mail = Received();
            Assert.Equal("Comment on TK-1", mail.Subject);
            Assert.Equal("Owner: first", mail.HtmlBody.TrimEnd());
            var history = History();
            Assert.Equal(new[] { "Comment", "bob@example.com", "alice" }, new[] { history.EmailType, history.ToAddress, history.UserName });
        }

        [Fact]
        public void SendEmailonComment_WithOldComment_MailsEditAndWritesHistory()
        {
            // A seventh argument, the old text, selects CommentEdit and is logged as Comment
            // Edited.
            new EmailNotification().SendEmailonComment(Ticket(), "bob@example.com", "Owner", "alice", "", "second", "first");

            var mail = Received();
            Assert.Equal("Comment edited on TK-1", mail.Subject);
            Assert.Equal("first is now second", mail.HtmlBody.TrimEnd());
            Assert.Equal("Comment Edited", History().EmailType);
        }

        [Fact]
        public void SendEmailonCommentDelete_MailsAndWritesHistory()
        {
            // A deletion fills $comment with the removed text and is logged as Comment Deleted.
            new EmailNotification().SendEmailonCommentDelete(Ticket(), "bob@example.com", "Owner", "alice", "", "first");

            var mail = Received();
            Assert.Equal("Comment deleted on TK-1", mail.Subject);
            Assert.Equal("first was deleted", mail.HtmlBody.TrimEnd());
            var history = History();
            Assert.Equal(new[] { "Comment Deleted", "bob@example.com", "alice" }, new[] { history.EmailType, history.ToAddress, history.UserName });
        }

        [Fact]
        public void BlankEmailTo_SendsNothingButWritesHistory()
        {
            // With an empty recipient no mail leaves, yet the escalation is still recorded in
            // history.
            new EmailNotification().SendNotificationForEscalte(Ticket(), "Bob", "", "urgent", "alice", "http://host/ticket/1");

            Assert.Equal(0, _smtp.ReceivedEmailCount);
            Assert.Equal("Escalate", History().EmailType);
        }

        [Fact]
        public void SendEmail_MailsWithCcAndTicketNumber()
        {
            // SendEmail reports success as a bool. With TicketNum set, "Received" becomes
            // "[Ticketing System] TK-1 - Received" and ${GeneratedTicketNo} becomes TK-1.
            var sent = new EmailNotification().SendEmail(new EmailModel
            {
                FromAddress = "helpdesk@example.com",
                ToAddress = "ann@example.com",
                Cc = "lead@example.com",
                Subject = "Received",
                Body = "${GeneratedTicketNo} is logged",
                TicketNum = "TK-1"
            });

            Assert.True(sent);
            var mail = Received();
            Assert.Equal("ann@example.com", mail.To.Mailboxes.Single().Address);
            Assert.Equal("lead@example.com", mail.Cc.Mailboxes.Single().Address);
            Assert.Equal("[Ticketing System] TK-1 - Received", mail.Subject);
            Assert.Equal("TK-1 is logged", mail.HtmlBody.TrimEnd());
        }

        [Fact]
        public void SendEmail_WithoutTicketNumber_KeepsSubject()
        {
            // Without TicketNum, the subject passes through unchanged.
            new EmailNotification().SendEmail(new EmailModel { FromAddress = "helpdesk@example.com", ToAddress = "ann@example.com", Subject = "Hello", Body = "Hi" });

            Assert.Equal("Hello", Received().Subject);
        }

        [Fact]
        public void SendEmail_SmtpServerDown_ReturnsFalse()
        {
            var notification = new EmailNotification();
            // Stopping the server before sending makes delivery fail; the test expects false
            // rather than an exception, and Dispose still runs afterwards.
            _smtp.Stop();

            Assert.False(notification.SendEmail(new EmailModel { FromAddress = "helpdesk@example.com", ToAddress = "ann@example.com", Subject = "Hello", Body = "Hi" }));
        }
    }
}
