/*
 * Tests which weekdays a PTExercise is planned for and the completion rate that StatisticsService
 * works out from saved executions. Exercise builds an exercise with only its default times per
 * week and per day set. The second test saves executions through a SQLiteDB and reads one week's
 * statistics back.
 */
using PTM2.Models;
using PTM2.Services;
using PTM2.Utils;
using Xunit;

namespace PTM2.Tests
{
    public class RulesTests
    {
        static PTExercise Exercise(string id, float timesPerWeek, float timesPerDay = 1)
        {
            var exercise = new PTExercise { Id = id };
            exercise.TimesPerWeek.DefaultNumberValue = timesPerWeek;
            exercise.TimesPerDay.DefaultNumberValue = timesPerDay;
            return exercise;
        }

        [Fact]
        public void TimesPerWeekSpreadsOverFixedDaysUnlessTheDayHasValues()
        {
            var exercise = Exercise("e", 3);
            // At three times a week, with no per-day values, the spread plans Monday, Wednesday
            // and Friday.
            var planned = Enum.GetValues<DayOfWeek>().Where(exercise.IsPlannedForWeekDay);
            Assert.Equal([DayOfWeek.Monday, DayOfWeek.Wednesday, DayOfWeek.Friday], planned);

            // A repeat count on Tuesday plans that day even though the spread skips it.
            exercise.RepeatsPerDay[DayOfWeek.Tuesday] = 10;
            Assert.True(exercise.IsPlannedForWeekDay(DayOfWeek.Tuesday));

            // Zero times per day on Tuesday unplans it again.
            exercise.TimesPerDay[DayOfWeek.Tuesday] = 0;
            Assert.False(exercise.IsPlannedForWeekDay(DayOfWeek.Tuesday));
            Assert.True(Exercise("daily", 7).IsPlannedForWeekDay(DayOfWeek.Sunday));
        }

        [Fact]
        public void CompletionRateCountsEachPlannedDayUpToItsTimesPerDay()
        {
            var db = new SQLiteDB();
            var stats = new StatisticsService(db);
            // Monday 2026-11-02 to Sunday 2026-11-08: daily, twice a day.
            var monday = new DateTime(2026, 11, 2);
            // A fresh id keeps other executions in the same database out of the count.
            var exercise = Exercise(Guid.NewGuid().ToString(), 7, 2);
            var program = new PTProgram { StartDate = monday, Exercises = [exercise] };
            void Done(DateTime at) => db.SaveOrUpdateExecution(new ExecutionItem
            {
                ExerciseId = exercise.Id,
                ExecutedAt = TimeUtils.DateTimeToUnixTimestamp(at)
            });

            Done(monday.AddHours(9));
            Done(monday.AddHours(18));
            Done(monday.AddDays(1).AddHours(9));
            // These five Wednesday executions count only up to that day's times per day of 2, so
            // Wednesday adds 1.
            for (int i = 0; i < 5; i++)
                Done(monday.AddDays(2).AddHours(9 + i));

            var result = stats.GetStatistics(program, monday, monday.AddDays(6).EndOfDay());

            // 1 + 0.5 + 1 (capped) out of 7 planned days.
            Assert.Equal(2.5 / 7, result.ProgramCompletionRate, 3);
        }
    }
}
