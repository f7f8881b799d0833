/*
 * Lookup row naming a template type that templates reference by id.
 */
namespace Jalredex.TicketingSystem.EntityModel
{
    public class EmailTemplateType
    {
        public int EmailTemplateTypeId { get; set; }
        public string TemplateType { get; set; }
    }
}
