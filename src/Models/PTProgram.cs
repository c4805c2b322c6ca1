/*
 * Models one prescribed program with its exercises, notes, dates and display data. EndDate uses
 * the planned end unless it is unset or the program was terminated manually, in which case the
 * metadata end is used. HasStarted and HasEnded compare these dates with today. The completion
 * rate drives the marker label, colour and visibility as on an exercise, but here the marker also
 * stays hidden until the program has started.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using PTM2.ViewModels;
using PTM2.Utils;

using PTM2.Localizations;


namespace PTM2.Models
{
    public class PTProgram : BaseViewModel
    {
        public string Guid = "";

        public string RecipientName = "";
        public string Host = "";
        public string Session = "";
        public string Session2 = "";

        public string OrganizationName { get; set; } = "";
        public string OrganizationLogoLink { get; set; } = "";
        public string LangId = "";
        public string Provider { get; set; } = "";

        public DateTime StartDate { get; set; }
        public int DurationInDays { get; set; }
        public ImageSource Icon { get; set; }
        public string Title { get; set; }
        public string ExerciseAmount { get; set; }

        public List<PTExercise> Exercises { get; set; } = new List<PTExercise>();
        public List<string> Notes { get; set; } = new List<string>();

        public DateTime MetaDataEndDate { get; set; }
        public DateTime PlannedEndDate { get; set; }

        public long UpdatedAt;
        public bool RTL_Lang;
        public bool ManualTermination;

        public DateTime EndDate
        {
            // A PlannedEndDate equal to default(DateTime) counts as unset, so MetaDataEndDate is
            // returned instead.
            get => PlannedEndDate == default || ManualTermination ? MetaDataEndDate : PlannedEndDate;
        }

        private double completionRate = double.NaN;
        public double CompletionRate
        {
            get => completionRate;
            set
            {
                // Notifies the three marker properties because each of them is computed from this
                // field.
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
                    DebugUtilities.DebugLog($"Warning: completion rate is {completionRate} in {Guid}");
                }

                return (completionRate * 100).ToString("0") + "%";
            }
        }
        
        public bool CompletionMarkerVisible
        {
            // Also requires HasStarted, so a program starting in the future shows no marker even
            // with a valid rate.
            get => !(double.IsInfinity(completionRate) || double.IsNaN(completionRate)) && completionRate >= 0 && HasStarted;
        }

        public Color CompletionMarkerColor
        { 
            get
            {
                // Same thresholds as on an exercise: 0.59 gets the third colour and 0.6 the
                // second; NaN also gets the third.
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

        /// <summary>
        /// Dates are compared without time of day: a start today counts as started, and an end
        /// today has not yet ended. Manual termination ends a program at once, whatever its dates.
        /// </summary>
        public bool HasStarted => StartDate.Date <= DateTime.Today;
        public bool HasEnded => ManualTermination || EndDate.Date < DateTime.Today;

        public string ContentCode;
    }

}
