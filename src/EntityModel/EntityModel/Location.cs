/*
 * Entity row mapping a location name to a stored path.
 */
namespace Jalredex.TicketingSystem.EntityModel
{
    public class Location
    {
        public int LocationId { get; set; }
        public string LocationName { get; set; }
        public string LocationPath { get; set; }
    }
}
