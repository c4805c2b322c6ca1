/*
 * Computes completion rates for a program's exercises over a date range from executions stored in
 * the database. For each exercise, GetStatistics counts the planned days in the range, loads the
 * executions whose timestamps fall inside it and passes them to CalculateExerciseCompletionRate.
 * The program rate is the mean of the exercise rates that are not NaN, or 0 when none are.
 */
using PTM2.Models;
using PTM2.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PTM2.Services
{
    public class StatisticsService
    {
        private readonly SQLiteDB _db;

        public StatisticsService(SQLiteDB db)
        {
            _db = db;
        }

        public ProgramStatistics GetStatistics(PTProgram program, DateTime startDate, DateTime endDate)
        {
            var exerciseRates = new Dictionary<PTExercise, double>(program.Exercises.Count);

            // Start date should not exceed program start date
            if (startDate < program.StartDate) startDate = program.StartDate;

            foreach (var exercise in program.Exercises)
            {
                // Determine days when this exercise needs to get completed
                int daysWithExecution = 0;
                // Both ends are inclusive by calendar day, so a range within one day counts that
                // day once.
                for (DateTime day = startDate.Date; day.Date <= endDate.Date; day += TimeSpan.FromDays(1))
                {
                    if (exercise.IsPlannedForWeekDay(day.DayOfWeek))
                        daysWithExecution++;
                }

                if (daysWithExecution == 0)
                {
                    // NaN marks an exercise with nothing planned in the range and keeps it out of
                    // the program average.
                    exerciseRates.Add(exercise, double.NaN);
                    continue;
                }

                var startUnixTime = TimeUtils.DateTimeToUnixTimestamp(startDate);
                var endUnixTime = TimeUtils.DateTimeToUnixTimestamp(endDate);

                // Days are counted whole, but this filter uses the exact start and end timestamps,
                // so callers pass an end of day to include the last day fully.
                var executions = _db.GetExecutionsForExercise(exercise.Id)
                    .Where(o => o.ExecutedAt >= startUnixTime && o.ExecutedAt <= endUnixTime)
                    .ToList();

                var rate = 0.0;

                if (executions.Count > 0)
                    rate = CalculateExerciseCompletionRate(startDate, endDate, executions, exercise);

                // Infinite, NaN or negative results become NaN, and anything above 1.1 is capped
                // at 1.1.
                if (double.IsInfinity(rate) || double.IsNaN(rate) || rate < 0)
                    rate = double.NaN;
                else if (rate > 1.1)
                    rate = 1.1;

                exerciseRates.Add(exercise, rate);
            }

            var validRates = exerciseRates.Where(x => !double.IsNaN(x.Value));

            return new ProgramStatistics
            {
                ExerciseCompletionRates = exerciseRates,
                ProgramCompletionRate = validRates.Any() ? validRates.Average(x => x.Value) : 0
            };
        }

        /// <summary>
        /// Calculates exercise completion rate based on the provided completions and requirements.
        /// 
        /// Example: 
        /// 
        /// Execution scheduled daily, except on saturday, to be executed 3 times:
        ///   1 Performed three times: 1.0 Completion
        ///   2 Performed six times: 1.0 Completion
        ///   3 Performed one time: 0.3 Completion
        ///   4 Performed twice: 0.67 Completion
        /// 
        /// </summary>
        static double CalculateExerciseCompletionRate(DateTime start, DateTime end,
            List<ExecutionItem> completions, PTExercise exercise)
        {
            // Each planned day adds 1 to required and at most 1 to totalCounted, so the result is
            // at most 1; the caller has already made sure required is above 0.
            double required = 0;
            double totalCounted = 0;
            var neededForDay = 0;

            var iterator = start;

            long StartEpoch = 0, EndEpoch = 0;
            DateTime requirementStart = default(DateTime);
            while (iterator.Date <= end.Date)
            {
                if (exercise.IsPlannedForWeekDay(iterator.DayOfWeek))
                {
                    requirementStart = iterator.Date;
                    required++;
                }

                // A planned day without executions stays open. Executions on following unplanned
                // days count toward it, measured against that day's TimesPerDay, until the next
                // planned day replaces it. Example: Friday planned 3 times with none done and
                // Saturday unplanned with 2 done gives Friday 0.67.
                if (requirementStart != default(DateTime))
                {
                    StartEpoch = TimeUtils.DateTimeToUnixTimestamp(iterator.Date);
                    EndEpoch = TimeUtils.DateTimeToUnixTimestamp(iterator.EndOfDay());
                    var completed = completions.Where(x => x.ExecutedAt >= StartEpoch && x.ExecutedAt <= EndEpoch).Count();

                    if (completed > 0)
                    {
                        neededForDay = (int)exercise.TimesPerDay[requirementStart.DayOfWeek];
                        // Each day's share is capped at 1, so six executions against three
                        // required count as 1.0.
                        totalCounted += Math.Min((double)completed / neededForDay, 1.0);

                        // Clearing after a match stops later days from crediting the same
                        // requirement.
                        requirementStart = default(DateTime);
                    }
                }

                iterator = iterator.AddDays(1);
            }

            return totalCounted / required;
        }
    }
}
