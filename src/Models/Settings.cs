/*
 * Stores user preferences for language, country, notification timing and feature switches. By
 * default a single notification comes at 18:00 and the notification window runs from 08:00 to
 * 20:00. Local reminders, server notifications, exercise videos and remembered login all start
 * enabled.
 */
using System;

namespace PTM2.Models
{
    public class Settings
    {
        public string Language { get; set; }
        public string Country { get; set; }
        public TimeSpan NotifyOnceTime { get; set; } = TimeSpan.FromHours(18);
        public TimeSpan NotifyBetweenStartTime { get; set; } = TimeSpan.FromHours(8);
        public TimeSpan NotifyBetweenEndTime { get; set; } = TimeSpan.FromHours(20);
        public bool UseLocalReminders { get; set; } = true;
        public bool UseServerNotifications { get; set; } = true;
        public bool UseExerciseVideos { get; set; } = true;
        public bool RememberBankIdLogin { get; set; } = true;
    }
}
