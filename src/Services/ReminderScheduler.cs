/*
 * Plans the next local exercise reminder from the user's programs and the notification settings. A
 * programs-downloaded message and a fired reminder both call UpdateReminders. UpdateReminders
 * clears the reminder service and, when local reminders are on, calls ScheduleNextReminder. That
 * method builds per-weekday reminder counts for the coming seven days, picks the first day whose
 * reminder time is still ahead, and schedules one reminder carrying that day's pending exercise
 * count. An account reset only clears reminders. The public properties hold the results of the
 * last scheduling run.
 */
using PTM2.Messages;
using PTM2.Models;
using PTM2.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Messaging;


namespace PTM2.Services
{
    public class ReminderScheduler : IRecipient<ProgramsDownloadedMessage>,
                                     IRecipient<AccountResetMessage>
    {
        private readonly PTManager _ptManager;
        private readonly IReminderService _reminderService;
        private readonly SettingsService _settingsService;
        private readonly StatisticsService _statisticsService;

        public Dictionary<DayOfWeek, int> WeekdayReminderCount { get; private set; }
        /// <summary>
        /// Computed on each read: the latest EndDate among programs that have not ended, or null
        /// when there are none.
        /// </summary>
        public DateTime? LastReminder { get => GetLastReminderDate(); }
        public DateTime? NextReminder { get; private set; }
        public int PendingExercises { get; private set; }
        public bool HasReminders { get; private set; }

        public ReminderScheduler(PTManager ptManager, IReminderService reminderService, SettingsService settingsService, StatisticsService statisticsService)
        {
            _ptManager = ptManager;
            _reminderService = reminderService;
            _settingsService = settingsService;
            _statisticsService = statisticsService;

            // Each fired reminder schedules the next one, so reminders follow one after another.
            _reminderService.ReminderReceived += OnReceiveReminder;

            // The weak-reference messenger does not keep this object alive on its own.
            WeakReferenceMessenger.Default.Register<ProgramsDownloadedMessage>(this);
            WeakReferenceMessenger.Default.Register<AccountResetMessage>(this);
        }

        /// <summary>
        /// Replaces the pending reminder with the next one, or only clears it when reminders are
        /// turned off in the settings.
        /// </summary>
        public void UpdateReminders()
        {
            ClearReminders();
            if (_settingsService.Current.UseLocalReminders)
                ScheduleNextReminder();
        }

        public void ClearReminders()
        {
            _reminderService.ClearReminders();
        }

        public void Receive(ProgramsDownloadedMessage message)
        {
            UpdateReminders();
        }

        public void OnReceiveReminder(object sender, ReminderEventArgs args)
        {
            UpdateReminders();
        }

        private DateTime? GetLastReminderDate()
        {
            DateTime? answer = null;

            foreach (var program in _ptManager.User.Programs)
            {
                var endTime = program.EndDate;

                if (!program.HasEnded)
                {
                    if (answer == null || answer.Value < endTime)
                        answer = endTime;
                }
            }

            return answer;
        }

        /// <summary>
        /// With no arguments the range runs from today's midnight to now. Each running program
        /// whose own rate is below 1.0 adds its exercises that are below 1; NaN rates (no planned
        /// day) are not counted because NaN &lt; 1 is false.
        /// </summary>
        private int GetPendingExerciseCount(DateTime? from = null, DateTime? to = null)
        {
            var startTime = from ?? DateTime.Today;
            var endTime = to ?? DateTime.Now;

            var answer = 0;

            foreach (var program in _ptManager.User.Programs)
            {
                // The end here is start plus the full duration, which is one day later than the
                // inclusive PlannedEndDate set in PTManager, so a day starting at it is past the end.
                var programEndTime = (program.StartDate + TimeSpan.FromDays(program.DurationInDays));

                // Programs ended by hand, or ending at or before the start of the range, add
                // nothing.
                if (program.ManualTermination || programEndTime <= startTime)
                    continue;

                var stats = _statisticsService.GetStatistics(program, startTime, endTime);

                if (stats.ProgramCompletionRate < 1.0)
                {
                    var exercises = stats.ExerciseCompletionRates.Where(x => x.Value < 1).Select(x => x.Key).ToList();
                    answer += exercises.Count();
                }
            }

            return answer;
        }

        /// <summary>
        /// For each weekday, takes the highest TimesPerDay of any exercise in a running program
        /// over the seven days from today, and returns true if any weekday ends above 0. Example:
        /// exercises planned 2 and 3 times on Monday give Monday a count of 3, not 5.
        /// </summary>
        private bool TryGetReminders(out Dictionary<DayOfWeek, int> weekdayReminders)
        {
            var ret = false;
            weekdayReminders = new Dictionary<DayOfWeek, int>();
            // All seven weekdays start at 0, so later lookups by DayOfWeek always find a key.
            for (int i = 0; i < 7; i++)
                weekdayReminders.Add((DayOfWeek)i, 0);

            foreach (var program in _ptManager.User.Programs)
            {
                var programEndTime = program.StartDate + TimeSpan.FromDays(program.DurationInDays);

                // A program is skipped here only once its end is before now, unlike the
                // at-or-before test in GetPendingExerciseCount.
                if (program.ManualTermination || programEndTime < DateTime.Now)
                    continue;

                // Seven consecutive dates from today reach each weekday exactly once.
                for (int dayOffset = 0; dayOffset < 7; dayOffset++)
                {
                    var date = DateTime.Today.AddDays(dayOffset);
                    var weekday = date.DayOfWeek;

                    // Days are visited in date order, so once one is past the program's end (the
                    // midnight after its last day), the rest are too.
                    if (programEndTime <= date)
                        break;

                    foreach (var exercise in program.Exercises)
                    {
                        var newCount = (int)exercise.TimesPerDay[weekday];

                        if (newCount > weekdayReminders[weekday])
                        {
                            if (!ret)
                                ret = true;
                            weekdayReminders[weekday] = newCount;
                        }
                    }
                }
            }

            return ret;
        }

        private bool ScheduleNextReminder()
        {
            // All results are reset first. A run that finds nothing leaves HasReminders false,
            // PendingExercises 0 and NextReminder at the current time.
            HasReminders = TryGetReminders(out var reminderCount);
            WeekdayReminderCount = reminderCount;
            NextReminder = DateTime.Now;
            PendingExercises = 0;

            var notifyOnceTime = _settingsService.Current.NotifyOnceTime;
            var notifyBetweenStartTime = _settingsService.Current.NotifyBetweenStartTime;
            var notifyBetweenEndTime = _settingsService.Current.NotifyBetweenEndTime;
            // The settings are times of day added to a midnight date; the range is the window over
            // which several reminders are spread.
            var notifyBetweenRange = notifyBetweenEndTime - notifyBetweenStartTime;

            var nextRemindDay = DateTime.Today;
            var expectedReminders = 0;

            // Looks for the first day from today whose last reminder time is still ahead. That
            // time is the window end when more than one reminder is due, otherwise the single
            // notify time. Today is passed over once that time has gone.
            for (var i = 0; i < 7; i++)
            {
                var remindersForDay = WeekdayReminderCount[nextRemindDay.DayOfWeek];
                var remindDayTime = remindersForDay > 1
                    ? (nextRemindDay + notifyBetweenEndTime)
                    : (nextRemindDay + notifyOnceTime);

                if (remindersForDay > 0 && remindDayTime > DateTime.Now)
                {
                    expectedReminders = remindersForDay;
                    break;
                }

                nextRemindDay += TimeSpan.FromDays(1);
            }

            if (expectedReminders == 0)
                return false;

            // Check Pending Exercise at nextRemindDay 23:59:59 if user exits app before the last reminder is called
            var exerciseCountForRemindDay = GetPendingExerciseCount(nextRemindDay.Date, nextRemindDay.EndOfDay());

            // Only a day that is today publishes its count, so choosing a later day leaves
            // PendingExercises at 0.
            if (nextRemindDay == DateTime.Today)
                PendingExercises = exerciseCountForRemindDay;

            if (expectedReminders == 1)
            {
                var nextReminderTime = nextRemindDay + notifyOnceTime;
                var reminder = ReminderFactory.Create(ReminderType.Exercise, nextReminderTime, exerciseCountForRemindDay);

                // On failure, false is returned and NextReminder keeps the current time set above.
                if (!_reminderService.ScheduleReminder(reminder))
                    return false;

                NextReminder = nextReminderTime;
            }
            else
            {
                // The first reminder falls at the window start and the last at its end. Example:
                // 09:00 to 21:00 with 4 reminders gives steps of 4 hours (09:00, 13:00, 17:00,
                // 21:00); at 14:30 the loop below picks 17:00.
                var reminderInterval = notifyBetweenRange / (expectedReminders - 1);
                // A zero or negative interval means the window end is not after its start; with a
                // zero step the while loop below would never end.
                if (reminderInterval.Ticks <= 0)
                    throw (new Exception("Invalid reminder interval: " + reminderInterval.Ticks));

                var nextReminderTime = nextRemindDay + notifyBetweenStartTime;
                while (nextReminderTime < DateTime.Now)
                    nextReminderTime = nextReminderTime + reminderInterval;
                var reminder = ReminderFactory.Create(ReminderType.Exercise, nextReminderTime, exerciseCountForRemindDay);

                if (!_reminderService.ScheduleReminder(reminder))
                    return false;

                NextReminder = nextReminderTime;
            }

            return true;
        }

        /// <summary>
        /// Clears without scheduling anything new.
        /// </summary>
        public void Receive(AccountResetMessage message)
        {
            ClearReminders();
        }
    }
}
