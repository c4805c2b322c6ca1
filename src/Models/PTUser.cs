/*
 * Holds a user's programs together with the currently selected program, exercise and execution
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace PTM2.Models
{
    public class PTUser
    {
        public List<PTProgram> Programs { get; set; } = new List<PTProgram>();
        /// <summary>
        /// Keeps programs starting any time today or earlier, ended ones included, because the
        /// bound is midnight at the start of tomorrow.
        /// </summary>
        public List<PTProgram> ActivePrograms => Programs.Where(prog => prog.StartDate < DateTime.Today.AddDays(1)).ToList();
        public PTProgram ActiveProgram { get; set; }
        public PTExercise ActiveExercise { get; set; }
        public ExecutionList ExecutionList { get; set; }
    }
}
