/*
 * Contract for ticket email notifications: requester updates, escalations, and comment added,
 * edited or deleted, each driven by the ticket details returned from the stored procedure.
 */
using Jalredex.TicketingSystem.EntityModel;

namespace Jalredex.TicketingSystem.Notification
{
    public interface INotification
    {
        void SendNotification(uspGetTicketInfo_Result ticketInfo);
        void SendNotificationForEscalte(uspGetTicketInfo_Result ticketInfo, string escalateTo, string emailTo, string notes, string userName, string hostUrl);
        /// <summary>
        /// An empty `oldComment` marks a new comment, and any other value marks an edit.
        /// </summary>
        void SendEmailonComment(uspGetTicketInfo_Result ticketInfo, string emailTo, string owner, string escalateTo, string notes, string comment, string oldComment = "");
        void SendEmailonCommentDelete(uspGetTicketInfo_Result ticketInfo, string emailTo, string owner, string escalateTo, string notes, string comment);
    }
}
