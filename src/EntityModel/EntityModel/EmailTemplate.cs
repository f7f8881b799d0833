/*
 * Entity row for a mail template: its name, a subject and a body with $-placeholders, a nullable
 * active flag, and a required link to its type.
 */
namespace Jalredex.TicketingSystem.EntityModel
{
    public class EmailTemplate
    {
        public int EmailTemplateId { get; set; }
        public string EmailTemplateName { get; set; }
        public string Subject { get; set; }
        public string EmailTemplateBody { get; set; }
        public bool? IsActive { get; set; }
        public int EmailTemplateTypeId { get; set; }
        public EmailTemplateType EmailTemplateType { get; set; }
    }
}
