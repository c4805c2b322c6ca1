/*
 * Carries completion rates per exercise, keyed by the exercise object itself, plus a single rate
 * for the whole program.
 */
using System.Collections.Generic;

namespace PTM2.Models
{
    public class ProgramStatistics
    {
        public required Dictionary<PTExercise, double> ExerciseCompletionRates { get; set; }
        public required double ProgramCompletionRate { get; set; }
    }
}
