/*
 * Describes a reminder notification whose id and badge may be absent, and wraps one as the payload
 * of a reminder event; that payload is required at creation.
 */
namespace PTM2.Models
{
    public class ReminderNotification
    {
        public int? Id { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public int? Badge { get; set; }
    }

    public class ReminderEventArgs
    {
        public required ReminderNotification Notification { get; set; }
    }
}
