/*
 * Tests the results charts, the settings page and reminder scheduling, partly through scripted
 * phone runs against the shared server and partly on a ReminderScheduler built in memory. The
 * phone tests find an element's number by its label, through Number and Reach, instead of using
 * fixed taps, and they write expected dates and times in en-US. The in-memory tests use a
 * Notifications fake that records scheduled reminders. They also use a PTManager created without
 * its constructor, which holds only a user whose one program started yesterday.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using PTM2.Models;
using PTM2.Services;
using PTM2.Utils;
using Xunit;

namespace PTM2.Tests
{
    public class ResultsSettingsTests(PtmServer server) : IClassFixture<PtmServer>
    {
        /// <summary>
        /// Expected dates and times are written in en-US, the account language the tests leave in
        /// place.
        /// </summary>
        static readonly CultureInfo English = new("en-US");
        /// <summary>
        /// Logs in a sample user by name, with the password all sample users share here.
        /// </summary>
        static string[] Login(string user) => [.. PhoneRun.Login($"{user}@example.com", "Passw0rd!"), "wait 3"];

        [Fact]
        public void ResultsChartEachExecutionAgainstTheTargetOfItsWeekday()
        {
            // Squats (10 repeats a day) then Biceps curl (12 repeats, 15 on weekends).
            var phone = new PhoneRun();
            phone.Run(Login("anna"));
            // Reach looks up the numbers of Squats and then Results, and the run taps them from
            // the list page.
            var output = phone.Run([.. Reach(phone, ["wait 3"], "Squats", "<Results>"), "wait 1"]);
            output += phone.Run([.. Reach(phone, ["wait 3"], "Biceps curl", "<Results>"), "wait 1", "pick 1 2"]);

            // Formats the date a given number of days back as an en-US short date, the form the
            // chart bars print.
            string Day(int daysAgo) => DateTime.Today.AddDays(-daysAgo).ToString("d", English);
            Assert.Contains($"(bar Repeats 10 / target 10, {Day(3)})", output);
            Assert.Contains($"(bar Repeats 8 / target 10, {Day(2)})", output);
            // Yesterday's target weight depends on its weekday: 6.5 on a Saturday or Sunday, and 5
            // otherwise.
            var weekend = DateTime.Today.AddDays(-1).DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
            Assert.Contains($"(bar Weight 5 / target {(weekend ? 6.5 : 5)}, {Day(1)})", PhoneRun.LastPage(output));
            Assert.Contains("5kg", PhoneRun.LastPage(output));
            // After "pick 1 2", the last page must show the time, repeats, sets and weight
            // headings, then a 12-hour time and 12 repeats.
            Assert.Matches(@"\nTime\nRepeats\nSets\nWeight\n\d{1,2}:\d{2}\s[AP]M\n12\n", PhoneRun.LastPage(output));

            // Carl has the same program and no executions.
            var carl = new PhoneRun();
            carl.Run(Login("carl"));
            var noData = carl.Run([.. Reach(carl, ["wait 3"], "Squats", "<Results>"), "wait 1"]);
            // Carl has no executions, so no bar is drawn and the empty-results text appears
            // instead.
            Assert.DoesNotContain("(bar ", noData);
            Assert.Contains("No results yet.", PhoneRun.LastPage(noData));

            // On a Finnish phone a weight with decimals, stored with the invariant culture, is shown.
            var finnish = new PhoneRun { Lang = "fi_FI.UTF-8" };
            finnish.Run(Login("anna"));
            // The weight is stored with a dot as the decimal separator, and the Finnish phone must
            // still show 2.5kg for a day ago.
            finnish.InHome(db => db.SaveOrUpdateExecution(new ExecutionItem
            {
                Id = "kept", ExerciseId = "A102", ExecutedAt = TimeUtils.UnixTimeNow() - 86400, Properties = "{\"weight\":\"2.5kg\"}"
            }));
            Assert.Contains("2.5kg", PhoneRun.LastPage(finnish.Run([.. Reach(finnish, ["wait 3"], "Biceps curl", "<Results>"), "wait 1"])));
        }

        [Fact]
        public void SettingsApplyAtOnceAndAreKeptAfterARestart()
        {
            // Carl's account language is set back at the end, as other tests read dates in English.
            var phone = new PhoneRun();
            // The finally block picks language 0 again even when an assertion fails, so Carl's
            // account does not stay Swedish.
            try
            {
                var output = phone.Run([.. Login("carl"), "menu", "tap 3", "pick 1 5", "toggle 2", "type 4 19:30", "toggle 3"]);
                Assert.Matches(@"Reminders until \d{4}-\d{2}-\d{2}:", PhoneRun.LastPage(output));
                Assert.Contains("No reminders scheduled.", PhoneRun.LastPage(output));

                // After a restart, the settings page must show the same choices, and no reminder
                // is scheduled on the way.
                var restart = phone.Run("wait 3", "menu", "tap 3");
                Assert.DoesNotContain("reminder scheduled", restart);
                var settings = PhoneRun.LastPage(restart);
                Assert.Contains("svenska (Sverige)  (pick", settings);
                Assert.Contains("[2] switch off", settings);
                Assert.Contains("[3] switch off", settings);
                Assert.Contains("[4] time 19:30", settings);
            }
            finally { phone.Run("wait 3", "menu", "tap 3", "pick 1 0"); }
        }

        [Fact]
        public void ASeveralTimesWindowEndingBeforeItsStartIsNotKept()
        {
            var phone = new PhoneRun();
            // The end time, 07:00, comes before the 09:00 start.
            var output = phone.Run([.. Login("carl"), "menu", "tap 3", "type 5 09:00", "type 6 07:00"]);

            Assert.DoesNotContain("Unhandled exception", output);
            // The end field keeps 20:00, the stored setting agrees, and no exception reaches the
            // output.
            Assert.Contains("[5] time 09:00 (type hh:mm)\n-\n[6] time 20:00", PhoneRun.LastPage(output));
            Assert.Equal(TimeSpan.FromHours(20), phone.InHome(db => db.GetSettings()).NotifyBetweenEndTime);
        }

        /// <summary>The number of the element on the last page whose line holds the text.</summary>
        static string Number(string output, string text) => System.Text.RegularExpressions.Regex.Match(
            PhoneRun.LastPage(output), @"\[(\d+)\][^\n]*" + System.Text.RegularExpressions.Regex.Escape(text)).Groups[1].Value;

        /// <summary>Adds a tap on each element named, found by running the commands so far.</summary>
        static List<string> Reach(PhoneRun phone, List<string> commands, params string[] names)
        {
            // Each name is looked up on the last page of a run of all the commands gathered so
            // far, so later names are found on the page that earlier taps lead to. Number matches
            // "[n]" followed by the label on the same line, and gives an empty string when nothing
            // matches. The list passed in is changed and also returned.
            foreach (var name in names)
                commands.Add("tap " + Number(phone.Run([.. commands]), name));
            return commands;
        }

        [Fact]
        public void RemindersFollowDoneExercisesFireAndAreClearedAtLogout()
        {
            // A window over the whole day, so the next reminder is today at 23:59 whenever this runs.
            // Carl, as Anna's exercises stay undone for the results test.
            var phone = new PhoneRun();
            var home = phone.Run([.. Login("carl"), "menu", "tap 3", "type 5 00:00", "type 6 23:59", "menu", "tap 1"]);
            // "g" gives the en-US short date and time that the schedule line prints, and "t" gives
            // the time alone, as used in the notification; with two exercises undone, 2 are
            // pending.
            var lateTime = DateTime.Today.Add(new TimeSpan(23, 59, 0));
            var late = lateTime.ToString("g", English);
            Assert.Contains($"reminder scheduled for {late}, 2 pending", home);

            var markBiceps = Reach(phone, ["wait 3"], "Biceps curl", "<Mark as done>", "<Save>");
            // "remind" fires the scheduled reminder. Then the account page logs out after its
            // alert, and the last "remind" finds nothing scheduled.
            var output = phone.Run([.. markBiceps, "wait 2", "remind", "menu", "tap 4", "tap 2", "alert yes", "remind"]);

            // The output after the Save tap is split at its first "remind". Before it, one
            // exercise marked done leaves 1 pending; after it, the reminder has fired and been
            // scheduled again, still with 1 pending.
            var done = output[output.IndexOf("> " + markBiceps[^1])..];
            Assert.Contains($"reminder scheduled for {late}, 1 pending", done[..done.IndexOf("> remind")]);
            var fired = done[done.IndexOf("> remind")..];
            Assert.Contains($"*** Notification {lateTime.ToString("t", English)}: Exercise reminder", fired);
            Assert.Contains($"reminder scheduled for {late}, 1 pending", fired);
            Assert.Contains("(phone: reminders cleared)", fired[fired.IndexOf("> alert yes")..]);
            Assert.Contains("(no reminder is scheduled)", output[output.LastIndexOf("> remind")..]);
        }

        /// <summary>
        /// Keeps scheduled reminders in a list, always grants permission, and raises
        /// ReminderReceived only when ReceiveNotification is called.
        /// </summary>
        class Notifications : IReminderService
        {
            public List<Reminder> Scheduled { get; } = [];
            public event EventHandler<ReminderEventArgs>? ReminderReceived;
            public bool ScheduleReminder(Reminder reminder) { Scheduled.Add(reminder); return true; }
            public void ClearReminders() => Scheduled.Clear();
            public void ReceiveNotification(ReminderNotification notification) => ReminderReceived?.Invoke(this, new ReminderEventArgs { Notification = notification });
            public Task<bool> CheckPermissions() => Task.FromResult(true);
        }

        /// <summary>A scheduler over one running program whose exercises are planned every day, the
        /// given times a day; the PTManager holds only the user.</summary>
        static (ReminderScheduler, Notifications, Settings, SQLiteDB, PTExercise[], PTProgram) Scheduler(params float[] timesPerDay)
        {
            // TimesPerWeek 7 plans each exercise on every day, and TimesPerDay sets how many times
            // a day.
            var exercises = timesPerDay.Select(times =>
            {
                var exercise = new PTExercise { Id = Guid.NewGuid().ToString() };
                exercise.TimesPerWeek.DefaultNumberValue = 7;
                exercise.TimesPerDay.DefaultNumberValue = times;
                return exercise;
            }).ToArray();
            // GetUninitializedObject skips PTManager's constructor, and the User property is set
            // by reflection, so the scheduler sees only this user's one program.
            var manager = (PTManager)RuntimeHelpers.GetUninitializedObject(typeof(PTManager));
            // Starting yesterday with 30 days, the program covers both today and tomorrow.
            var program = new PTProgram { StartDate = DateTime.Today.AddDays(-1), DurationInDays = 30, Exercises = [.. exercises] };
            typeof(PTManager).GetProperty(nameof(PTManager.User))!.SetValue(manager, new PTUser { Programs = [program] });
            var db = new SQLiteDB();
            var settings = new SettingsService(db);
            var notifications = new Notifications();
            return (new ReminderScheduler(manager, notifications, settings, new StatisticsService(db)), notifications, settings.Current, db, exercises, program);
        }

        [Fact]
        public void OnceADayRemindsAtItsTimeWithTheExercisesNotYetDone()
        {
            var (scheduler, notifications, settings, db, exercises, program) = Scheduler(1, 1);
            settings.NotifyOnceTime = new TimeSpan(23, 59, 59);
            db.SaveOrUpdateExecution(new ExecutionItem { ExerciseId = exercises[0].Id, ExecutedAt = TimeUtils.DateTimeToUnixTimestamp(DateTime.UtcNow) });
            // One of the two once-a-day exercises is done, so one is pending and the badge shows
            // 1; at 23:59:59, today's reminder time still lies ahead.
            scheduler.UpdateReminders();
            Assert.Equal(DateTime.Today.AddHours(23).AddMinutes(59).AddSeconds(59), Assert.Single(notifications.Scheduled).EventTime);
            Assert.Equal(1, notifications.Scheduled[0].Badge);
            Assert.Equal(1, scheduler.PendingExercises);

            // Today's time has passed: tomorrow, when nothing is done yet.
            settings.NotifyOnceTime = TimeSpan.Zero;
            scheduler.UpdateReminders();
            // Midnight today has passed, so the reminder moves to tomorrow at midnight. Its badge
            // counts both exercises, because tomorrow has no executions yet.
            Assert.Equal(DateTime.Today.AddDays(1), Assert.Single(notifications.Scheduled).EventTime);
            Assert.Equal(2, notifications.Scheduled[0].Badge);

            // The program's last day is today: nothing is reminded of tomorrow.
            program.DurationInDays = 2;
            // Starting yesterday, 2 days cover only yesterday and today, so tomorrow lies outside
            // the program and nothing is scheduled.
            scheduler.UpdateReminders();
            Assert.Empty(notifications.Scheduled);
        }

        [Fact]
        public void SeveralTimesADayRefusesAWindowThatEndsAtItsStart()
        {
            var (scheduler, _, settings, _, _, _) = Scheduler(1, 3);
            // A start equal to the end leaves an empty window. Assert.Throws requires exactly
            // Exception, not a subclass of it.
            settings.NotifyBetweenStartTime = settings.NotifyBetweenEndTime;
            Assert.Throws<Exception>(scheduler.UpdateReminders);
        }
    }
}
