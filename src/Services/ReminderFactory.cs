/*
 * Builds a Reminder for a given time. Its title is localized. Its text is the program-finished
 * message for ProgramCompleted and the exercise reminder for any other type. Its badge is the
 * pending count.
 */
using PTM2.Localizations;
using PTM2.Models;

namespace PTM2.Services
{
    public static class ReminderFactory
    {
        /// <summary>
        /// A reminder at eventTime whose badge shows the pending exercise count.
        /// </summary>
        public static Reminder Create(ReminderType type, DateTime eventTime, int pendingCount)
        {
            return new Reminder
            {
                EventTime = eventTime,
                Title = AppResources.Reminder_Title,
                Text = type == ReminderType.ProgramCompleted
                    ? AppResources.Reminder_Text_ProgramFinished
                    : AppResources.Reminder_Text_ExerciseRemind,
                Badge = pendingCount
            };
        }
    }
}
