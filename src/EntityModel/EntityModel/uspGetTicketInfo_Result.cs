namespace Jalredex.TicketingSystem.EntityModel
{
    // The row that the stored procedure uspGetTicketInfo returns; the back end reads it and hands it to the notifications.
    public class uspGetTicketInfo_Result
    {
        public string TicketNumber { get; set; }
        public string TicketType { get; set; }
        public string TicketTopic { get; set; }
        public string Status { get; set; }
        public string Priority { get; set; }
        /// <summary>
        /// Dates are strings and are pasted into mails exactly as given, e.g. "2026-12-01" becomes
        /// "ticket TK-1 of 2026-12-01".
        /// </summary>
        public string Date { get; set; }
        public string DueDate { get; set; }
        public string ContactFirstName { get; set; }
        public string ContactLastName { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Per the tests, when this is false SendNotification sends nothing.
        /// </summary>
        public bool IsSendEmail { get; set; }
        public string SurveyLink { get; set; }
    }
}
