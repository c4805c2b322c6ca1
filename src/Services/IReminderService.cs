/*
 * Declares the reminder service contract: scheduling and clearing reminders, receiving
 * notifications, checking permissions asynchronously, and exposing a ReminderReceived event.
 */
using PTM2.Models;
using System;
using System.Threading.Tasks;

namespace PTM2.Services
{
    // Interface
    public interface IReminderService
    {
        event EventHandler<ReminderEventArgs> ReminderReceived;
        bool ScheduleReminder(Reminder reminder);
        void ClearReminders();
        void ReceiveNotification(ReminderNotification notification);
        Task<bool> CheckPermissions();
    }
}
