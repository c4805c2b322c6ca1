/*
 * Models one prescribed exercise for display: six standard parameters, media and links, and a
 * group of linked exercises. Each Set* method records a parameter's id and value and registers the
 * parameter object in AllExerciseParameters. GetHtmlDescriptionForDay then uses that dictionary to
 * fill placeholders in the HTML description template. The *Today properties read the parameters
 * through their weekday indexers for the current local weekday. IsPlannedForWeekDay combines the
 * weekly frequency with per-day values to decide whether a day is scheduled. Setting
 * CompletionRate raises change notifications for the marker properties derived from it.
 */
using PTM2.Backends.Bellato;
using PTM2.Localizations;
using PTM2.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace PTM2.Models
{
    public class PTExercise : BaseViewModel
    {
        public string Id { get; set; } = "";
        public string FdNumber { get; set; } = "";
        public string Guid { get; set; } = "";

        public string TimesPerWeekId { get; set; }
        public string TimesPerDayId { get; set; } 
        public string RepetitionId { get; set; } 
        public string TimeLimitId { get; set; }
        public string WeightId { get; set; }
        public string SeriesPerDayId { get; set; }

        public ExerciseParameter TimesPerWeek { get; set; } 
        public ExerciseParameter TimesPerDay{ get; set; }
        public ExerciseParameter RepeatsPerDay { get; set; }
        public ExerciseParameter TimeLimitsPerDay { get; set; }
        public ExerciseParameter WeightsPerDay { get; set; }
        public ExerciseParameter SeriesPerDay { get; set; }
        /// <summary>
        /// Only read by IsPlannedForWeekDay; while false, any day that gets past the
        /// weekly-frequency checks counts as planned.
        /// </summary>
        public bool HasWeekDayValues = false;

        private string htmlDescription_;
        /// <summary>
        /// Evaluated on every access, so all *Today properties follow the device's current local
        /// weekday.
        /// </summary>
        private DayOfWeek Today_ => DateTime.Now.DayOfWeek;
        public float TimesToday => TimesPerDay[Today_];
        public float RepetitionCountToday => RepeatsPerDay[Today_];
        public float TimeLimitToday => TimeLimitsPerDay[Today_];
        public float WeightToday => WeightsPerDay[Today_];
        public float SeriesToday => SeriesPerDay[Today_];
        /// <summary>
        /// True when any weekday value exceeds the -1 unset marker, or the default does if no
        /// weekday value was set; a value of 0 counts as present.
        /// </summary>
        public bool HasWeight => WeightsPerDay.Max() > -1;
        public bool HasRepeats => RepeatsPerDay.Max() > -1;
        public bool HasTimeLimit => TimeLimitsPerDay.Max() > -1;
        public bool HasSeries => SeriesPerDay.Max() > -1;

        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public ImageSource Icon { get; set; } = ImageSource.FromFile("Icon.png");
        public WeightUnit WeightUnit { get; set; }

        public List<ExerciseResource> Images { get; set; } = new List<ExerciseResource>();
        public List<ExerciseResource> Videos { get; set; } = new List<ExerciseResource>();
        public List<ExerciseResource> Links { get; set; } = new List<ExerciseResource>();

        public string LinkGroupId { get; set; } = "";
        public int LinkGroupIdx { get; set; } = -1;
        public List<PTExercise> LinkedExercises { get; set; } = new List<PTExercise>();

        public Dictionary<string, ExerciseParameter> AllExerciseParameters { get; set; } = new Dictionary<string, ExerciseParameter>();

        /// <summary>
        /// NaN until a rate is assigned, which keeps the completion marker hidden.
        /// </summary>
        private double completionRate = double.NaN;

        /// <summary>
        /// TimesPerWeek starts at 7 and TimesPerDay at 1, so a new exercise counts as daily; the
        /// other four start at -1 (unset). None of them enter AllExerciseParameters until their Set
        /// method runs.
        /// </summary>
        public PTExercise() : base()
        {
            TimesPerWeek = new ExerciseParameter() { DefaultNumberValue = 7 };
            TimesPerDay = new ExerciseParameter() { DefaultNumberValue = 1 };
            RepeatsPerDay = new ExerciseParameter();
            TimeLimitsPerDay = new ExerciseParameter();
            WeightsPerDay = new ExerciseParameter();
            SeriesPerDay = new ExerciseParameter();
        }

        public bool IsPlannedForToday()
        {
            return IsPlannedForWeekDay(Today_);
        }

        /// <summary>
        /// With fewer than 7 times a week, a day is excluded when TimesPerDay for it is 0 or less,
        /// and included when any other parameter for it is positive. Otherwise a fixed weekday
        /// pattern is picked by the count. The indexers fall back to defaults, so a positive
        /// default repetition count alone makes every such day planned. With all four parameters
        /// unset, 3 per week gives Monday, Wednesday and Friday.
        /// </summary>
        public bool IsPlannedForWeekDay(DayOfWeek dayOfWeek)
        {
            if (TimesPerWeek.DefaultNumberValue < 7)
            {
                var hasParameterForDay = RepeatsPerDay[dayOfWeek] > 0 ||
                    WeightsPerDay[dayOfWeek] > 0 ||
                    TimeLimitsPerDay[dayOfWeek] > 0 ||
                    SeriesPerDay[dayOfWeek] > 0;

                if (TimesPerDay[dayOfWeek] <= 0)
                {
                    return false;
                }

                if (hasParameterForDay)
                {
                    return true;
                }

                // Counts outside 1 to 6, such as 0 or 2.5, match no case and fall through to the
                // checks below.
                switch (TimesPerWeek.DefaultNumberValue)
                {
                    case 6:
                        return !(dayOfWeek == DayOfWeek.Tuesday);
                    case 5:
                        return !(dayOfWeek == DayOfWeek.Tuesday || dayOfWeek == DayOfWeek.Thursday);
                    case 4:
                        return !(dayOfWeek == DayOfWeek.Tuesday || dayOfWeek == DayOfWeek.Thursday || dayOfWeek == DayOfWeek.Saturday);
                    case 3:
                        return (dayOfWeek == DayOfWeek.Monday || dayOfWeek == DayOfWeek.Wednesday || dayOfWeek == DayOfWeek.Friday);
                    case 2:
                        return (dayOfWeek == DayOfWeek.Monday || dayOfWeek == DayOfWeek.Thursday);
                    case 1:
                        return dayOfWeek == DayOfWeek.Monday;
                }
            }

            // Without weekday-specific data, a count of 7 or more, or an unmatched count, means
            // planned on every day.
            if (!HasWeekDayValues)
            {
                return true;
            }

            if (TimesPerDay[dayOfWeek] > 0)
            {
                // All four at -1 means the day has only a times-per-day value, which is enough. A
                // day where some parameter is 0 and none is positive is not planned.
                if (RepeatsPerDay[dayOfWeek] == -1 && WeightsPerDay[dayOfWeek] == -1 && TimeLimitsPerDay[dayOfWeek] == -1 && SeriesPerDay[dayOfWeek] == -1)
                {
                    return true;
                }

                if (RepeatsPerDay[dayOfWeek] > 0 || WeightsPerDay[dayOfWeek] > 0 || TimeLimitsPerDay[dayOfWeek] > 0 || SeriesPerDay[dayOfWeek] > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Raises a change notification for Images so bound views read the list again.
        /// </summary>
        public void ImageDownloadComplete() 
        {
            OnPropertyChanged("Images");
        }

        /// <summary>
        /// Each standard setter records the id, sets the default, and registers its own parameter
        /// object only if the id is new. If another object already holds that id, placeholder
        /// filling keeps using that other object.
        /// </summary>
        public void SetTimesPerWeek(int value, string unitId, string id)
        {
            TimesPerWeekId = id;
            TimesPerWeek.DefaultNumberValue = value;
            TimesPerWeek.UnitId = unitId;

            if (!AllExerciseParameters.ContainsKey(id)) 
            {
                AllExerciseParameters.Add(id, TimesPerWeek);
            }
        }

        public void SetTimesPerDay(int value, string unitId, string id)
        {
            TimesPerDayId = id;
            TimesPerDay.DefaultNumberValue = value;
            TimesPerDay.UnitId = unitId;

            if (!AllExerciseParameters.ContainsKey(id))
            {
                AllExerciseParameters.Add(id, TimesPerDay);
            }
        }

        public void SetRepeats(int value, string unitId, string id)
        {
            RepetitionId = id;
            RepeatsPerDay.DefaultNumberValue = value;
            RepeatsPerDay.UnitId = unitId;

            if (!AllExerciseParameters.ContainsKey(id))
            {
                AllExerciseParameters.Add(id, RepeatsPerDay);
            }
        }

        public void SetTimeLimits(float value, string unitId, string id)
        {
            TimeLimitId = id;
            TimeLimitsPerDay.DefaultNumberValue = value;
            TimeLimitsPerDay.UnitId = unitId;

            if (!AllExerciseParameters.ContainsKey(id))
            {
                AllExerciseParameters.Add(id, TimeLimitsPerDay);
            }
        }

        public void SetWeights(float value, string unitId, string id)
        {
            WeightId = id;
            WeightsPerDay.DefaultNumberValue = value;
            WeightsPerDay.UnitId = unitId;

            // Only these two unit ids map to a WeightUnit; any other id leaves WeightUnit
            // unchanged.
            if (unitId == "0.2")
            {
                WeightUnit = WeightUnit.Kilograms;
            }
            else if (unitId == "0.11")
            {
                WeightUnit = WeightUnit.Pounds;
            }

            if (!AllExerciseParameters.ContainsKey(id))
            {
                AllExerciseParameters.Add(id, WeightsPerDay);
            }
        }

        public void SetSeries(int value, string unitId, string id)
        {
            SeriesPerDayId = id;
            SeriesPerDay.DefaultNumberValue = value;

            if (!AllExerciseParameters.ContainsKey(id))
            {
                AllExerciseParameters.Add(id, SeriesPerDay);
            }
        }

        /// <summary>
        /// For a registered id, the existing object is changed in place, so a standard parameter
        /// registered under that id (such as RepeatsPerDay) changes too. An unknown id gets a new
        /// parameter that serves placeholder filling only.
        /// </summary>
        public void SetExerciseParameter(int value, string unitId, string id)
        {
            if (AllExerciseParameters.ContainsKey(id))
            {
                AllExerciseParameters[id].DefaultNumberValue = value;
                AllExerciseParameters[id].UnitId = unitId;
            }
            else
            {
                var newParam = new ExerciseParameter()
                {
                    DefaultNumberValue = value,
                    UnitId = unitId,
                };

                AllExerciseParameters.Add(id, newParam);
            }
        }

        /// <summary>
        /// Writes one weekday override through the indexer, which creates the seven-day table with
        /// -1 for the other six days; the unit id is overwritten as well.
        /// </summary>
        public void SetExerciseWeekDayParameter(int value, string unitId, string id, DayOfWeek weekDay)
        {
            if(AllExerciseParameters.ContainsKey(id))
            {
                AllExerciseParameters[id][weekDay] = value;
                AllExerciseParameters[id].UnitId = unitId;
            }
            else
            {
                var newParam = new ExerciseParameter()
                {
                    UnitId = unitId,
                };
                newParam[weekDay] = value;

                AllExerciseParameters.Add(id, newParam);
            }
        }

        public void SetStringExerciseParameter(string value, string unitId, string id)
        {
            if (AllExerciseParameters.ContainsKey(id))
            {
                AllExerciseParameters[id].DefaultStringValue = value;
                AllExerciseParameters[id].UnitId = unitId;
            }
            else
            {
                var newParam = new ExerciseParameter()
                {
                    DefaultStringValue = value,
                    UnitId = unitId,
                };

                AllExerciseParameters.Add(id, newParam);
            }
        }

        /// <summary>
        /// Stores a string for one day. Number lookups for a new id stay at -1, so the description
        /// shows this string for that day.
        /// </summary>
        public void SetStringExerciseWeekDayParameter(string value, string unitId, string id, DayOfWeek weekDay)
        {
            if (AllExerciseParameters.ContainsKey(id))
            {
                AllExerciseParameters[id].SetStringValueForWeekDay(value, weekDay);
            }
            else
            {
                var newParam = new ExerciseParameter(); 
                newParam.SetStringValueForWeekDay(value, weekDay);

                AllExerciseParameters.Add(id, newParam);
            }
        }

        public string GetLinkedExerciseDescription()
        {
            return GetLinkedExerciseDescriptionForDay(Today_);
        }

        /// <summary>
        /// Appends each linked exercise's filled description after this one, separated by blank
        /// lines; all of them are rendered for the same weekday.
        /// </summary>
        public string GetLinkedExerciseDescriptionForDay(DayOfWeek dayOfWeek)
        {
            var sb = new StringBuilder();
            sb.Append(GetHtmlDescriptionForDay(dayOfWeek));

            if (LinkedExercises != null && LinkedExercises.Count > 0)
            {
                foreach(var exercise in LinkedExercises)
                {
                    sb.Append("\n\n");
                    sb.Append(exercise.GetHtmlDescriptionForDay(dayOfWeek));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Tries this exercise's first video, then the first linked exercise that has any video,
        /// and returns an empty string if none is found.
        /// </summary>
        public string GetLinkedExerciseVideo()
        {
            if (Videos.Count > 0)
            {
                return Videos.First().IconLink;
            }

            if (LinkedExercises != null && LinkedExercises.Count > 0)
            {
                foreach (var exercise in LinkedExercises)
                {
                    if (exercise.Videos.Count > 0)
                    {
                        return exercise.Videos.First().IconLink;
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Collects the ResourceLink of each of this exercise's own Images, in list order.
        /// </summary>
        public List<string> GetLinkedExerciseImages()
        {
            var images = new List<string>();

            foreach(var image in Images)
            {
                images.Add(image.ResourceLink);
            }

            return images;
        }

        /// <summary>
        /// The setter notifies the three marker properties because they are computed from this
        /// field and have no setters of their own.
        /// </summary>
        public double CompletionRate
        {
            get => completionRate;
            set
            {
                completionRate = value;
                OnPropertyChanged("CompletionMarkerVisible");
                OnPropertyChanged("CompletionMarkerColor");
                OnPropertyChanged("CompletionMarkerLabel");
            }
        }

        public string CompletionMarkerLabel
        {
            get
            {
                if (double.IsInfinity(completionRate))
                {
                    Utils.DebugUtilities.DebugLog($"Warning: completion rate is {completionRate} in {Id}");
                }

                // Rounds to a whole percent: 0.456 becomes "46%", while NaN formats as the
                // culture's NaN symbol followed by "%".
                return (completionRate * 100).ToString("0") + "%";
            }
        }

        public bool CompletionMarkerVisible
        {
            // Hidden for NaN (never assigned), for either infinity and for negative rates.
            get => !(double.IsInfinity(completionRate) || double.IsNaN(completionRate)) && completionRate >= 0;
        }

        public Color CompletionMarkerColor
        { 
            get
            {
                // Below 0.2 gives the first colour, above 0.59 the second, anything else the
                // third: 0.59 gets the third and 0.6 the second. NaN fails both comparisons and
                // also gets the third.
                if (CompletionRate < 0.2)
                {
                    return Color.FromArgb("#FA7373");
                }
                else if (CompletionRate > 0.59)
                {
                    return Color.FromArgb("#52E288");
                }

                return Color.FromArgb("#FFDA6B");
            }
        }

        public bool IsLinkedExercise => LinkGroupId != "";

        /// <summary>
        /// The getter fills placeholders for today's weekday, while the setter stores the raw
        /// template; a null template makes the getter return Description.
        /// </summary>
        public string HtmlDescription 
        { 
            get => GetHtmlDescriptionForDay(Today_);
            set => htmlDescription_ = value;
        }

        /// <summary>
        /// Each registered parameter replaces every "&lt;!--id--&gt;" marker with its number for
        /// the day. If that number is -1, its string for the day is used, and if there is no string
        /// either, a single space. Example: id "r1" with Monday value 12 turns "Do &lt;!--r1--&gt;
        /// reps" into "Do 12 reps". Markers whose id isn't registered stay in the text.
        /// </summary>
        public string GetHtmlDescriptionForDay(DayOfWeek dayOfWeek)
        {
            if (htmlDescription_ == null)
            {
                return Description;
            }

            var translatedDescription = htmlDescription_;
            foreach (var param in AllExerciseParameters)
            {
                var replaceValue = " ";

                float numberValue = param.Value[dayOfWeek];
                
                if(numberValue != -1)
                {
                    // float.ToString uses the current culture, so 2.5 may appear as "2,5".
                    replaceValue = numberValue.ToString();
                }
                else if(param.Value.GetStringValueForWeekDay(dayOfWeek) != null)
                {
                    replaceValue = param.Value.GetStringValueForWeekDay(dayOfWeek);
                }
                
                translatedDescription = translatedDescription.Replace("<!--" + param.Key + "-->", replaceValue);
            }

            return translatedDescription;
        }

        /// <summary>
        /// Returns the first of repetitions, time limit and weight that has a registered id and a
        /// positive value. Today's value is used when positive, otherwise the default: repeats
        /// default 10 with Monday set to -1 still shows 10 on Monday.
        /// </summary>
        public string TopProperty 
        { 
            get
            {
                float todayRepetitionCount = RepetitionCountToday > 0 ? RepetitionCountToday : RepeatsPerDay.DefaultNumberValue;
                float todayTimeLimit = TimeLimitToday > 0 ? TimeLimitToday : TimeLimitsPerDay.DefaultNumberValue;
                float todayWeight = WeightToday > 0 ? WeightToday : WeightsPerDay.DefaultNumberValue;

                if (RepetitionId != null && todayRepetitionCount > 0)
                {
                    return string.Format(AppResources.Exercise_Repeats, todayRepetitionCount);
                }
                else if (TimeLimitId != null && todayTimeLimit > 0)
                {
                    return string.Format(AppResources.Exercise_Duration, todayTimeLimit);
                }
                else if (WeightId != null && todayWeight > 0)
                {
                    // The unit suffix follows WeightUnit; an unrecognised unit leaves it empty.
                    return string.Format(AppResources.Exercise_Weight, todayWeight, WeightUnit == WeightUnit.Kilograms ? "kg" : WeightUnit == WeightUnit.Pounds ? "lb" : "");
                }
                return AppResources.Exercise_NoParams;
            }
        }

        public bool HasEvidenceLink => Links.Where(x => x.Type == ResourceType.EvidenceBasedLink).Count() > 0;
        /// <summary>
        /// First() throws InvalidOperationException when no evidence link exists, so check
        /// HasEvidenceLink before reading this.
        /// </summary>
        public string EvidenceLink => Links.Where(x => x.Type == ResourceType.EvidenceBasedLink).First().ResourceLink;
    }
}
