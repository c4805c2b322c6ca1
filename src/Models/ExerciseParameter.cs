/*
 * Holds one exercise setting as a default number and a default string, plus optional overrides for
 * each weekday. Each weekday dictionary is created on the first set call and seeded for all seven
 * days with -1 (numbers) or null (strings). Until then, every getter falls back to the default.
 * After that, days never set read back as -1 or null, not as the default.
 */
using PTM2.Backends.Bellato;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PTM2.Models
{
    public class ExerciseParameter
    {
        /// <summary>
        /// -1 marks a number as unset; the Has* checks in PTExercise compare Max() against it.
        /// </summary>
        public float DefaultNumberValue = -1;
        public string DefaultStringValue;
        public string UnitId;

        private Dictionary<DayOfWeek, float> weekDayNumberValues;
        private Dictionary<DayOfWeek, string> weekDayStringValues;

        public float this[DayOfWeek weekDay]
        {
            get
            {
                return GetNumberValueForWeekDay(weekDay);
            }
            set
            {
                SetNumberValueForWeekDay(value, weekDay);
            }
        }

        public void SetNumberValueForWeekDay(float value, DayOfWeek weekDay)
        {
            if (weekDayNumberValues == null)
            {
                // Seeding all seven days keeps the getter's dictionary lookup from throwing
                // KeyNotFoundException for days that were never set.
                weekDayNumberValues = new Dictionary<DayOfWeek, float>()
                {
                { DayOfWeek.Monday, -1 },
                { DayOfWeek.Tuesday, -1 },
                { DayOfWeek.Wednesday, -1 },
                { DayOfWeek.Thursday, -1 },
                { DayOfWeek.Friday, -1 },
                { DayOfWeek.Saturday, -1 },
                { DayOfWeek.Sunday, -1 }
                };
            }

            weekDayNumberValues[weekDay] = value;
        }

        public float GetNumberValueForWeekDay(DayOfWeek weekDay)
        {
            // Falls back to the default only while no weekday value has been set at all.
            if (weekDayNumberValues == null)
            {
                return DefaultNumberValue;
            }

            return weekDayNumberValues[weekDay];
        }

        public void SetStringValueForWeekDay(string value, DayOfWeek weekDay)
        {
            if (weekDayStringValues == null)
            {
                // Seeded with null for every day for the same reason as the number table, so the
                // string getter never throws for a valid DayOfWeek.
                weekDayStringValues = new Dictionary<DayOfWeek, string>()
                {
                { DayOfWeek.Monday, null },
                { DayOfWeek.Tuesday, null },
                { DayOfWeek.Wednesday, null },
                { DayOfWeek.Thursday, null },
                { DayOfWeek.Friday, null },
                { DayOfWeek.Saturday, null },
                { DayOfWeek.Sunday, null }
                };
            }

            weekDayStringValues[weekDay] = value;
        }

        public string GetStringValueForWeekDay(DayOfWeek weekDay)
        {
            if(weekDayStringValues == null)
            {
                return DefaultStringValue;
            }

            return weekDayStringValues[weekDay];
        }

        /// <summary>
        /// Once any weekday value exists, only the weekday values are compared and the default is
        /// ignored: default 10 with Monday set to 5 gives 5, because the other six days hold -1.
        /// </summary>
        public float Max()
        {
            if (weekDayNumberValues != null)
            {
                return weekDayNumberValues.Values.Max();
            }

            return DefaultNumberValue;
        }
    }
}
