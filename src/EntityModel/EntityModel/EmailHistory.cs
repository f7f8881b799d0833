/*
 * Entity row logging one notification: the ticket, sender, recipient, subject, body, attachments,
 * acting user, email type and creation time. The tests expect a row even when no mail leaves.
 */
using System;

namespace Jalredex.TicketingSystem.EntityModel
{
    public class EmailHistory
    {
        public int EmailHistoryId { get; set; }
        public string TicketID { get; set; }
        public string FromAddress { get; set; }
        public string ToAddress { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Attachments { get; set; }
        public string UserName { get; set; }
        public string EmailType { get; set; }
        public DateTime CreatedOn { get; set; }
    }
}
