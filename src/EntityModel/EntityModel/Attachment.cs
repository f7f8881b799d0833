/*
 * Entity row holding an attachment's display name and stored file path.
 */
namespace Jalredex.TicketingSystem.EntityModel
{
    public class Attachment
    {
        public int AttachmentId { get; set; }
        public string AttachmentName { get; set; }
        public string AttchmentPath { get; set; }
    }
}
