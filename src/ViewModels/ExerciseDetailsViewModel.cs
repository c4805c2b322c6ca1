/*
 * Drives the detail screen for one exercise in a list: it shows the exercise's video, evidence
 * link or images, lets the user step through the list, records a completed execution and shows
 * program notes. The exercise on screen is the user's shared active exercise, and moving through
 * the list swaps that value and then calls ExerciseUpdated to redo the content, notes and every
 * dependent binding. Video downloads and the timed image rotation each run under their own
 * cancellation source, which is cancelled on page change or when the page disappears. On
 * completion the entered values are turned into a JSON property string, saved locally, posted to
 * the API, and the screen advances to the next exercise or closes after the last one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Newtonsoft.Json.Linq;
using PTM2.Backends.Bellato;
using PTM2.Localizations;
using PTM2.Models;
using PTM2.Services;
using PTM2.Services.Collections;
using PTM2.Utils;
using PTM2.Views;

namespace PTM2.ViewModels
{
    public class ExerciseDetailsViewModel : BaseViewModel
    {
        /// <summary>
        /// Which content the shared web view area is showing; it is read by
        /// ExerciseDownloadButtonVisible and ShowLinkButtonVisible to hide the button for the
        /// content already on screen.
        /// </summary>
        private enum ExerciseContentType
        {
            Image,
            Video,
            Link
        }

        private readonly UIServices _services;
        private readonly PTManager _ptManager;
        private readonly BackendServices _backends;
        private readonly SQLiteDB _db;
        private readonly ReminderScheduler _reminders;
        private readonly DownloadService _downloads;
        
        /// <summary>
        /// Ordered exercises the user can step through; the previous and next commands and the
        /// "n/total" indicator are all positions in this list.
        /// </summary>
        private List<PTExercise> _exerciseList = new List<PTExercise>();

        public List<PTExercise> ExerciseList
        {
            get => _exerciseList;
            set
            {
                // The indicator and both navigation buttons are computed from this list, so
                // replacing it has to refresh all three bindings.
                _exerciseList = value;
                OnPropertyChanged("CurrentExerciseIndicator");
                OnPropertyChanged("NextExerciseButtonVisible");
                OnPropertyChanged("PreviousExerciseButtonVisible");
            }
        }

        /// <summary>
        /// Source for the running video download; cancelled when the user pages to another exercise
        /// and cleared by DownloadVideo only while it still holds that download's own source.
        /// </summary>
        private CancellationTokenSource videoDownloadTokenSource;
        /// <summary>
        /// Source for the timed image rotation of linked exercises; replaced each time a rotation
        /// starts and cancelled on page change, on disappearing or when the user taps an image.
        /// </summary>
        private CancellationTokenSource imageSwapTokenSource;
        private ExerciseContentType currentContentType;

        private bool _allowSlidingTrainingDays = false;
        public bool AllowSlidingTrainingDays
        {
            get => _allowSlidingTrainingDays;
            set
            {
                // ExerciseInstructions depends on this flag, so changing it must re-raise that
                // binding even though the flag itself has no binding.
                _allowSlidingTrainingDays = value;
                OnPropertyChanged("ExerciseInstructions");
            }
        }
        
        /// <summary>
        /// Read and written through the user object, so navigating here changes the active exercise
        /// seen by the rest of the app as well.
        /// </summary>
        private PTExercise ActiveExercise
        {
            get => _ptManager.User.ActiveExercise;
            set => _ptManager.User.ActiveExercise = value;
        }

        private bool completeExercisePopupVisible;
        private bool notesPopupVisible;
        private bool notesButtonVisible;
        private int repeats;
        private int series;
        private float weight;
        private float duration;
        private bool UseExerciseVideos => _services.Settings.Current.UseExerciseVideos;
        private List<string> exerciseImageBindingContext = new List<string>();
        
        /// <summary>
        /// Toggled between 16 and 20 by tapping the instructions.
        /// </summary>
        private int exerciseInstructionsFontSize = 16;

        private bool hasRepeats = false;
        private bool hasWeight = false;
        private bool hasDuration = false;
        private bool hasSeries = false;
        private bool exerciseVideoLoading = false;
        private bool exerciseVideoVisible = true;
        private object videoPage;

        /// <summary>
        /// Wires every command, then chooses the first content to show: the video when one is
        /// stored and videos are enabled in settings, otherwise images. Notes are loaded with the
        /// popup opened, so a program with notes shows them on entry.
        /// </summary>
        public ExerciseDetailsViewModel(UIServices services, PTManager ptManager, BackendServices backends, SQLiteDB db,
            ReminderScheduler reminders, DownloadService downloads)
        {
            _services = services;
            _ptManager = ptManager;
            _backends = backends;
            _db = db;
            _reminders = reminders;
            _downloads = downloads;

            PreviousExerciseButtonPressed = new Command(PreviousExercise);
            NextExerciseButtonPressed = new Command(() => { NextExercise(); });
            ExerciseDoneButtonPressed = new Command(OnExerciseDoneButtonPressed);
            CompleteExerciseButtonPressed = new Command(OnCompleteExerciseButtonPressed);
            ResultsButtonPressed = new Command(async () => { await OnResultsButtonPressed(); });
            ClosePopups = new Command(OnClosePopups);
            ExerciseInstructionsTapped = new Command(OnExerciseInstructionsTapped);
            DownloadExerciseVideoButtonPressed = new Command(OnDownloadExerciseVideoButtonPressed);
            ShowLinkButtonPressed = new Command(OnShowLinkButtonPressed);
            ExerciseImagePressed = new Command(OnExerciseImagePressed);
            NotesButtonPressed = new Command(OnNotesButtonPressed);

            // have to check if the video exists because it might not have been downloaded yet
            if (ActiveExercise.Videos?.Count > 0 && _services.Settings.Current.UseExerciseVideos)
            {
                SetWebViewVideoContent();
            }
            else
            {
                currentContentType = ExerciseContentType.Image;
                ExerciseVideoVisible = false;
            }

            // Passing true opens the notes popup at once when the program has any notes; later
            // exercise changes pass false so paging does not reopen it.
            UpdateNotes(true);

            // Content type is now set, so both content buttons can be recomputed.
            OnPropertyChanged("ExerciseDownloadButtonVisible");
            OnPropertyChanged("ShowLinkButtonVisible");
        }

        #region bindables

        public List<string> ExerciseImageBindingContext
        {
            get => exerciseImageBindingContext;
            set
            {
                exerciseImageBindingContext = value;
                OnPropertyChanged("ExerciseImageBindingContext");
            }
        }

        /// <summary>
        /// Position is one-based: the third of five exercises shows the localized word followed by
        /// "3/5". An exercise not found in the list gives index -1 and shows 0.
        /// </summary>
        public string CurrentExerciseIndicator =>
            AppResources.ExerciseDetailsView_Text_Exercise + " " + (_exerciseList.IndexOf(ActiveExercise) + 1) + "/" +
            _exerciseList.Count;

        public bool CompleteExercisePopupVisible
        {
            get => completeExercisePopupVisible;
            set
            {
                completeExercisePopupVisible = value;
                OnPropertyChanged("CompleteExercisePopupVisible");
            }
        }

        public bool NotesPopupVisible
        {
            get => notesPopupVisible;
            set
            {
                notesPopupVisible = value;
                OnPropertyChanged("NotesPopupVisible");
            }
        }

        public bool NotesButtonVisible
        {
            get => notesButtonVisible;
            set
            {
                notesButtonVisible = value;
                OnPropertyChanged("NotesButtonVisible");
            }
        }

        public int Repeats
        {
            get => repeats;
            set
            {
                repeats = value;
                OnPropertyChanged("Repeats");
            }
        }

        public int Series
        {
            get => series;
            set
            {
                series = value;
                OnPropertyChanged("Series");
            }
        }

        public float Weight
        {
            get => weight;
            set
            {
                weight = value;
                OnPropertyChanged("Weight");
                // The weight label includes the unit, so a weight change also refreshes
                // WeightUnit.
                OnPropertyChanged("WeightUnit");
            }
        }

        public string DurationText => AppResources.ExerciseDetailsView_Popup_Duration + " (s)";
        public string WeightText => AppResources.ExerciseDetailsView_Popup_Weight + " (" + WeightUnit + ")";

        /// <summary>
        /// Unit suffix added to the weight label and to the saved weight value; an empty string
        /// when no unit is known.
        /// </summary>
        public string WeightUnit
        {
            get
            {
                PTM2.Models.WeightUnit unit = ActiveExercise.WeightUnit;

                // A linked exercise without its own unit takes the first linked exercise whose
                // unit is known; for example if the own unit is Unknown and the linked ones are
                // Unknown, then Pounds, the result is "lb".
                if (ActiveExercise.IsLinkedExercise && unit == PTM2.Models.WeightUnit.Unknown)
                {
                    foreach (var linkedExercise in ActiveExercise.LinkedExercises)
                    {
                        if (linkedExercise.WeightUnit != PTM2.Models.WeightUnit.Unknown)
                        {
                            unit = linkedExercise.WeightUnit;
                            break;
                        }
                    }
                }

                if (unit == PTM2.Models.WeightUnit.Kilograms)
                {
                    return "kg";
                }
                else if (unit == PTM2.Models.WeightUnit.Pounds)
                {
                    return "lb";
                }
                else
                {
                    return "";
                }
            }
        }

        public float Duration
        {
            get => duration;
            set
            {
                duration = value;
                OnPropertyChanged("Duration");
            }
        }

        public int ExerciseInstructionsFontSize
        {
            get => exerciseInstructionsFontSize;
            set
            {
                exerciseInstructionsFontSize = value;
                OnPropertyChanged("ExerciseInstructionsFontSize");
            }
        }

        public bool HasRepeats
        {
            get => hasRepeats;
            set
            {
                hasRepeats = value;
                OnPropertyChanged("HasRepeats");
            }
        }

        public bool HasWeight
        {
            get => hasWeight;
            set
            {
                hasWeight = value;
                OnPropertyChanged("HasWeight");
            }
        }

        public bool HasDuration
        {
            get => hasDuration;
            set
            {
                hasDuration = value;
                OnPropertyChanged("HasDuration");
            }
        }

        public bool HasSeries
        {
            get => hasSeries;
            set
            {
                hasSeries = value;
                OnPropertyChanged("HasSeries");
            }
        }

        public bool ExerciseVideoVisible
        {
            get => exerciseVideoVisible;
            set
            {
                exerciseVideoVisible = value;
                // The image area binds to the inverse of this flag, so both names are raised
                // together.
                OnPropertyChanged("ExerciseVideoVisible");
                OnPropertyChanged("ExerciseImageVisible");
            }
        }

        public bool ExerciseVideoLoading
        {
            get => exerciseVideoLoading;
            set
            {
                exerciseVideoLoading = value;
                OnPropertyChanged("ExerciseVideoLoading");
            }
        }

        /// <summary>
        /// Checks run in order: hidden while a video is already shown, when the exercise has an
        /// empty video list, while a download runs, or when videos are enabled and the link button
        /// is offered instead; otherwise shown.
        /// </summary>
        public bool ExerciseDownloadButtonVisible
        {
            get
            {
                if (currentContentType == ExerciseContentType.Video)
                    return false;

                if (_ptManager.User?.ActiveExercise?.Videos?.Count == 0)
                    return false;

                if (ExerciseVideoLoading)
                    return false;

                if (_services.Settings.Current.UseExerciseVideos && ShowLinkButtonVisible)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Shown only when no download is running, the exercise has an evidence link, and the link
        /// is not already on screen.
        /// </summary>
        public bool ShowLinkButtonVisible
        {
            get
            {
                if (ExerciseVideoLoading || !ActiveExercise.HasEvidenceLink ||
                    currentContentType == ExerciseContentType.Link)
                    return false;
                else
                    return true;
            }
        }

        public bool ExerciseImageVisible => !ExerciseVideoVisible;

        /// <summary>
        /// True for every position except the last; with an empty list IndexOf gives -1 and -1 &lt;
        /// -1 is false.
        /// </summary>
        public bool NextExerciseButtonVisible => _exerciseList.IndexOf(ActiveExercise) < _exerciseList.Count - 1;
        public bool PreviousExerciseButtonVisible => _exerciseList.IndexOf(ActiveExercise) != 0;

        public object VideoPage
        {
            get => videoPage;
            set
            {
                videoPage = value;
                OnPropertyChanged("VideoPage");
            }
        }

        /// <summary>
        /// Only resources of type InfoLink are listed; other resource types on the exercise are
        /// left out.
        /// </summary>
        public List<ExerciseResource> LinkList => ActiveExercise.Links
            .Where(x => x.Type == ResourceType.InfoLink).ToList();

        public bool LinkListVisible => LinkList?.Count > 0;
        public ObservableCollection<ProgramNoteItem> Notes { get; set; } = new ObservableCollection<ProgramNoteItem>();

        /// <summary>
        /// Read when an execution is saved, so the recorded time is the moment of completion, not
        /// when the page opened.
        /// </summary>
        public DateTime ExerciseExecutionDateTime => DateTime.Now;

        public string ExerciseImage
        {
            get => exerciseImage;
            set
            {
                exerciseImage = value;
                OnPropertyChanged("ExerciseImage");
            }
        }

        private string exerciseImage = "";
        /// <summary>
        /// Turns a multi-line exercise title into a single-line page title by replacing each
        /// newline with a space.
        /// </summary>
        public string PageTitle => Regex.Replace(ActiveExercise.Title, @"(\n)", " ",
            RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.Singleline);

        public string ExerciseInstructions
        {
            get
            {
                // Sliding days only apply when today is not a planned day; a planned day always
                // uses the normal linked description.
                if (_allowSlidingTrainingDays && ActiveExercise.IsPlannedForToday() == false)
                {
                    // check if any of the last 7 days one or more exercises were planned, + shift instructions accordingly
                    DateTime day = DateTime.Now.Date;
                    // Tries yesterday first, then each earlier day down to six days back, and
                    // returns the first planned weekday's text. Example: today is Wednesday and
                    // unplanned, the exercise is planned on Monday and Friday; i=-1 gives Tuesday
                    // (no), i=-2 gives Monday (yes), so Monday's description is shown.
                    for (int i = -1; i > -7; --i)
                    {
                        DayOfWeek shiftedDay = day.AddDays(i).DayOfWeek;
                        if (ActiveExercise.IsPlannedForWeekDay(shiftedDay))
                        {
                            return ActiveExercise.GetLinkedExerciseDescriptionForDay(shiftedDay);
                        }
                    }
                }

                return ActiveExercise.GetLinkedExerciseDescription();
            }
        }

        /// <summary>
        /// Width in device-independent units minus a fixed 60 margin: a 1080-pixel display at
        /// density 3 gives 1080 / 3 - 60 = 300, and VideoHeight is then 300 * 0.8 = 240.
        /// </summary>
        public double VideoWidth
        {
            get
            {
                int pixelOffset = 60;
                return ((DeviceDisplay.Current.MainDisplayInfo.Width / DeviceDisplay.Current.MainDisplayInfo.Density) -
                        pixelOffset);
            }
        }

        public double VideoHeight => VideoWidth * 0.8;

        #endregion

        /// <summary>
        /// Restarts what OnDisappearing stopped: the image rotation for linked exercises, the
        /// single first image otherwise, or the video page when video mode is active.
        /// </summary>
        public void OnAppearing()
        {
            PTExercise exercise = ActiveExercise;

            if (ExerciseImageVisible)
            {
                if (exercise?.IsLinkedExercise ?? false)
                {
                    // A fresh source per rotation, since the previous one may have been cancelled
                    // when the page disappeared.
                    imageSwapTokenSource = new CancellationTokenSource();
                    Task.Run(async () =>
                    {
                        await ImageSwap(exercise.GetLinkedExerciseImages(), imageSwapTokenSource.Token);
                    });
                }
                else
                {
                    ExerciseImage = exercise?.Images?[0].ResourceLink;
                }
            }
            else if (ExerciseVideoVisible)
            {
                SetWebViewVideoContent();
            }
        }

        /// <summary>
        /// Stops the image rotation and loads a blank page, so the web view stops its video or link
        /// while the page is not visible.
        /// </summary>
        public void OnDisappearing()
        {
            if (imageSwapTokenSource != null) imageSwapTokenSource.Cancel();
            VideoPage = "about:blank";
        }

        /// <summary>
        /// Rebuilds the notes from the first program whose exercise list contains the active
        /// exercise, tagging each note with that program's title; with no matching program the list
        /// stays empty and the notes button is hidden.
        /// </summary>
        private void UpdateNotes(bool openPopup = false)
        {
            Notes.Clear();
            PTProgram program =
                _ptManager.User.Programs.Find(p => p.Exercises.Contains(ActiveExercise));
            if (program?.Notes?.Count > 0)
            {
                foreach (var note in program.Notes)
                {
                    Notes.Add(new ProgramNoteItem() { Note = note, ProgramTitle = program.Title });
                }
            }

            if (openPopup && Notes.Count > 0)
            {
                NotesPopupVisible = true;
            }

            NotesButtonVisible = Notes.Count > 0;
            // Notes is an observable collection, yet the property is raised as well so the popup
            // binding refreshes after the clear-and-refill.
            OnPropertyChanged("Notes");
        }

        /// <summary>
        /// Shows each image for five seconds and wraps around: with three images the order is 0, 1,
        /// 2, 0, and so on. A null or empty list returns at once without changing the shown image.
        /// </summary>
        private async Task ImageSwap(List<string> images, CancellationToken cancelToken)
        {
            if (images == null || images.Count == 0) return;

            int nextImageIndex = 0;
            while (true)
            {
                // Checked before each image so a cancel that arrives between delays stops the loop
                // without one more swap.
                if (cancelToken.IsCancellationRequested) break;

                ExerciseImage = images[nextImageIndex];
                nextImageIndex++;
                if (nextImageIndex > images.Count - 1) nextImageIndex = 0;

                try
                {
                    // Cancelling during the wait makes the delay throw, and the catch turns that
                    // into the end of the loop.
                    await Task.Delay(5000, cancelToken);
                }
                catch
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Builds the JSON property text stored with an execution. A value is written only if the
        /// exercise uses it and it is above zero; weight is written as invariant-culture text plus
        /// the unit, so 12.5 kg becomes "12.5kg". With no values written, the result is an empty
        /// string rather than "{}".
        /// </summary>
        private String GeneratePropertyString()
        {
            var jo = new JObject();

            if (HasDuration && Duration > 0)
            {
                jo.Add("duration", duration);
            }

            if (HasRepeats && Repeats > 0)
            {
                jo.Add("repeats", repeats);
            }

            if (HasSeries && Series > 0)
            {
                jo.Add("series", series);
            }

            if (HasWeight && Weight > 0)
            {
                jo.Add("weight", Weight.ToString(CultureInfo.InvariantCulture) + WeightUnit);
            }

            return jo.Count > 0 ? jo.ToString() : "";
        }

        /// <summary>
        /// Fills the completion popup for a plain exercise: today's values first, then values from
        /// an earlier planned day when sliding days apply, then the per-property default for any
        /// used value still zero or below.
        /// </summary>
        private void UpdateExerciseProperties()
        {
            OnPropertyChanged("ExerciseExecutionDateTime");

            // set defaults
            Repeats = (int)ActiveExercise.RepetitionCountToday;
            Weight = ActiveExercise.WeightToday;
            Duration = ActiveExercise.TimeLimitToday;
            Series = (int)ActiveExercise.SeriesToday;

            // check if the day is 'planned' but hasn't been completed so we need to display yesterdays (or the day
            // before yesterday for that matter) instructions and properties
            if (ActiveExercise.IsPlannedForToday() == false && _allowSlidingTrainingDays)
            {
                // check if any of the last 7 days one or more exercises were planned, + shift instructions accordingly
                DateTime day = DateTime.Now.Date;
                for (int i = -1; i > -7; --i)
                {
                    DayOfWeek shiftedDay = day.AddDays(i).DayOfWeek;
                    if (ActiveExercise.IsPlannedForWeekDay(shiftedDay))
                    {
                        Repeats = (int)ActiveExercise.RepeatsPerDay[shiftedDay];
                        Weight = ActiveExercise.WeightsPerDay[shiftedDay];
                        Duration = ActiveExercise.TimeLimitsPerDay[shiftedDay];
                        Series = (int)ActiveExercise.SeriesPerDay[shiftedDay];
                        break;
                    }
                }
            }

            HasRepeats = ActiveExercise.HasRepeats;
            // Example: repeats are used but the chosen day holds 0 and the default is 12, so the
            // popup starts at 12; with a default of 0 the value stays 0.
            if (HasRepeats && Repeats <= 0)
            {
                if ((int)ActiveExercise.RepeatsPerDay.DefaultNumberValue > 0)
                    Repeats = (int)ActiveExercise.RepeatsPerDay.DefaultNumberValue;
                else
                    Repeats = 0;
            }

            HasWeight = ActiveExercise.HasWeight;
            if (HasWeight && Weight <= 0)
            {
                if (ActiveExercise.WeightsPerDay.DefaultNumberValue > 0)
                    Weight = ActiveExercise.WeightsPerDay.DefaultNumberValue;
                else
                    Weight = 0;
            }

            HasDuration = ActiveExercise.HasTimeLimit;
            if (HasDuration && Duration <= 0)
            {
                if (ActiveExercise.TimeLimitsPerDay.DefaultNumberValue > 0)
                    Duration = ActiveExercise.TimeLimitsPerDay.DefaultNumberValue;
                else
                    Duration = 0;
            }

            HasSeries = ActiveExercise.HasSeries;
            if (HasSeries && Series <= 0)
            {
                if ((int)ActiveExercise.SeriesPerDay.DefaultNumberValue > 0)
                    Series = (int)ActiveExercise.SeriesPerDay.DefaultNumberValue;
                else
                    Series = 0;
            }
        }

        /// <summary>
        /// Fills the completion popup for a linked exercise from a single weekday: today, or the
        /// most recent planned day within six days back when sliding days apply. Unlike the plain
        /// path there is no fallback to default values; only negatives are raised to zero.
        /// </summary>
        private void UpdateLinkedExerciseProperties()
        {
            OnPropertyChanged("ExerciseExecutionDateTime");

            // determine weekday
            DayOfWeek targetDay = DateTime.Now.DayOfWeek;
            if (ActiveExercise.IsPlannedForToday() == false && _allowSlidingTrainingDays)
            {
                // count back at most 7 days: the oldest possible exercise
                DateTime day = DateTime.Now.Date;
                for (int i = -1; i > -7; --i)
                {
                    DayOfWeek shiftedDay = day.AddDays(i).DayOfWeek;
                    if (ActiveExercise.IsPlannedForWeekDay(shiftedDay))
                    {
                        targetDay = shiftedDay;
                        break;
                    }
                }
            }

            // update properties
            Repeats = (int)ActiveExercise.RepeatsPerDay[targetDay];
            HasRepeats = ActiveExercise.HasRepeats;

            Weight = ActiveExercise.WeightsPerDay[targetDay];
            HasWeight = ActiveExercise.HasWeight;

            Duration = ActiveExercise.TimeLimitsPerDay[targetDay];
            HasDuration = ActiveExercise.HasTimeLimit;

            Series = (int)ActiveExercise.SeriesPerDay[targetDay];
            HasSeries = ActiveExercise.HasSeries;

            // A property the exercise itself lacks is taken from the first linked exercise that
            // has it, read for the same target day; once filled it is not overwritten by later
            // linked exercises.
            foreach (var linkedExercise in ActiveExercise.LinkedExercises)
            {
                if (!HasRepeats && linkedExercise.HasRepeats)
                {
                    Repeats = (int)linkedExercise.RepeatsPerDay[targetDay];
                    HasRepeats = true;
                }

                if (!HasWeight && linkedExercise.HasWeight)
                {
                    Weight = linkedExercise.WeightsPerDay[targetDay];
                    HasWeight = true;
                }

                if (!HasDuration && linkedExercise.HasTimeLimit)
                {
                    Duration = linkedExercise.TimeLimitsPerDay[targetDay];
                    HasDuration = true;
                }

                if (!HasSeries && linkedExercise.HasSeries)
                {
                    Series = (int)linkedExercise.SeriesPerDay[targetDay];
                    HasSeries = true;
                }
            }

            if (HasRepeats && Repeats < 0) Repeats = 0;
            if (HasWeight && Weight < 0) Weight = 0;
            if (HasDuration && Duration < 0) Duration = 0;
            if (HasSeries && Series < 0) Series = 0;
        }

        /// <summary>
        /// Downloads the active exercise's video while the download and link buttons are hidden,
        /// then shows the video if one is now stored, or falls back to image mode if not.
        /// </summary>
        private async void DownloadVideo()
        {
            // A new token per download; paging away cancels it so the finished download does not
            // change the content of another exercise. This download keeps its own source, as a
            // later download replaces the field.
            var tokenSource = videoDownloadTokenSource = new CancellationTokenSource();

            ExerciseVideoLoading = true;
            OnPropertyChanged("ExerciseDownloadButtonVisible");
            OnPropertyChanged("ShowLinkButtonVisible");

            await _downloads.DownloadVideoForExercise(ActiveExercise, tokenSource.Token);

            // Cleared even when cancelled, because paging away has already reset the content for
            // the new exercise.
            ExerciseVideoLoading = false;

            // After a cancel, ActiveExercise is already a different exercise, so none of the
            // content for it may be touched here.
            if (tokenSource.IsCancellationRequested == false)
            {
                // have to check if the video have been downloaded
                if (ActiveExercise.Videos?.Count > 0)
                {
                    SetWebViewVideoContent();
                }
                else
                {
                    currentContentType = ExerciseContentType.Image;
                    VideoPage = "about:blank";
                    ExerciseVideoVisible = false;
                }

                OnPropertyChanged("ExerciseDownloadButtonVisible");
                OnPropertyChanged("ShowLinkButtonVisible");
            }

            if (videoDownloadTokenSource == tokenSource)
                videoDownloadTokenSource = null;
        }

        /// <summary>
        /// Resets the whole screen after ActiveExercise has changed: stops the old rotation, picks
        /// video or image mode for the new exercise, restarts images, reloads notes without opening
        /// the popup, and raises every binding that depends on the active exercise.
        /// </summary>
        private void ExerciseUpdated()
        {
            if (imageSwapTokenSource != null) imageSwapTokenSource.Cancel();

            // have to check if the video exists because it might not have been downloaded yet
            if (ActiveExercise.Videos?.Count > 0 && UseExerciseVideos)
            {
                SetWebViewVideoContent();
            }
            else
            {
                currentContentType = ExerciseContentType.Image;
                // Blanking the page stops any video or link left from the previous exercise.
                VideoPage = "about:blank";
                ExerciseVideoVisible = false;
            }

            OnPropertyChanged("ExerciseDownloadButtonVisible");
            OnPropertyChanged("ShowLinkButtonVisible");

            if (ExerciseImageVisible)
            {
                if (ActiveExercise.IsLinkedExercise)
                {
                    imageSwapTokenSource = new CancellationTokenSource();
                    Task.Run(async () =>
                    {
                        await ImageSwap(ActiveExercise.GetLinkedExerciseImages(), imageSwapTokenSource.Token);
                    });
                }
                else
                {
                    ExerciseImage = ActiveExercise.Images[0].ResourceLink;
                }
            }

            // A download for the previous exercise may have left this set, and its cancelled
            // completion will not update the new exercise's buttons.
            ExerciseVideoLoading = false;
            UpdateNotes(false);

            OnPropertyChanged("PageTitle");
            OnPropertyChanged("ExerciseInstructions");
            OnPropertyChanged("CurrentExerciseIndicator");
            OnPropertyChanged("ExerciseDownloadButtonVisible");
            OnPropertyChanged("ShowLinkButtonVisible");
            OnPropertyChanged("PreviousExerciseButtonVisible");
            OnPropertyChanged("NextExerciseButtonVisible");
            OnPropertyChanged("LinkList");
            OnPropertyChanged("LinkListVisible");
            OnPropertyChanged("WeightText");
            OnPropertyChanged("DurationText");
        }

        /// <summary>
        /// Shows the first stored video: an internet URL is loaded directly, any other type is
        /// wrapped in generated HTML styled for the current dark or light theme. With no videos it
        /// changes nothing, so callers set image mode themselves.
        /// </summary>
        private void SetWebViewVideoContent()
        {
            if (ActiveExercise.Videos?.Count > 0)
            {
                if (ActiveExercise.Videos[0].Type == ResourceType.InternetUrl)
                {
                    VideoPage = ActiveExercise.Videos[0].IconLink;
                }
                else
                {
                    VideoPage = HtmlVideoSource.GetHtmlSource(ActiveExercise.Videos[0].IconLink,
                        _services.Theme.Style == ThemeStyle.Dark);
                }

                currentContentType = ExerciseContentType.Video;
                ExerciseVideoVisible = true;
            }
        }

        #region buttons

        public ICommand PreviousExerciseButtonPressed { get; private set; }

        /// <summary>
        /// Does nothing on the first exercise. The pending download is cancelled before
        /// ActiveExercise changes, so its completion sees a cancelled token and leaves the new
        /// exercise alone.
        /// </summary>
        private void PreviousExercise()
        {
            int currentIndex = _exerciseList.IndexOf(ActiveExercise);
            if (currentIndex > 0)
            {
                if (videoDownloadTokenSource != null) videoDownloadTokenSource.Cancel();
                ActiveExercise = _exerciseList[currentIndex - 1];
                ExerciseUpdated();
            }
        }

        public ICommand NextExerciseButtonPressed { get; private set; }

        /// <summary>
        /// Returns whether it moved, which lets the completion flow close the page after the last
        /// exercise instead of advancing.
        /// </summary>
        private bool NextExercise()
        {
            int currentIndex = _exerciseList.IndexOf(ActiveExercise);
            if (currentIndex < _exerciseList.Count - 1)
            {
                if (videoDownloadTokenSource != null) videoDownloadTokenSource.Cancel();
                ActiveExercise = _exerciseList[currentIndex + 1];
                ExerciseUpdated();
                return true;
            }

            return false;
        }

        public ICommand ExerciseDoneButtonPressed { get; private set; }

        /// <summary>
        /// Linked and plain exercises take their popup values from different sources, so the
        /// matching fill method runs before the popup opens.
        /// </summary>
        private void OnExerciseDoneButtonPressed()
        {
            if (ActiveExercise.IsLinkedExercise)
            {
                UpdateLinkedExerciseProperties();
            }
            else
            {
                UpdateExerciseProperties();
            }

            CompleteExercisePopupVisible = true;
        }

        public ICommand CompleteExerciseButtonPressed { get; private set; }

        /// <summary>
        /// Records one execution for the active exercise. It is saved locally first and then
        /// posted, and reminders are updated afterwards; the screen then moves to the next
        /// exercise, or leaves the page when this was the last one.
        /// </summary>
        private async void OnCompleteExerciseButtonPressed()
        {
            CompleteExercisePopupVisible = false;

            // The local offset is stored in seconds next to the UTC timestamp, so a device at
            // UTC+2 stores 7200.
            DateTimeOffset dto = ExerciseExecutionDateTime;

            ExecutionList executions = new ExecutionList
            {
                LastModified = TimeUtils.UnixTimeNow(),
                Items =
                {
                    new ExecutionItem
                    {
                        ExecutedAt = TimeUtils.DateTimeToUnixTimestamp(ExerciseExecutionDateTime.ToUniversalTime()),
                        DateTimeOffset = (long)dto.Offset.TotalSeconds,
                        ExerciseId = ActiveExercise.Id,
                        ProgramId = ActiveExercise.Guid,
                        Properties = GeneratePropertyString(),
                        FdNumber = ActiveExercise.FdNumber
                    }
                }
            };

            // save executions locally
            _db.SaveOrUpdateExecution(executions.Items[0]);

            await _backends.PtmApi.PostExecution(executions);
            _reminders.UpdateReminders();

            if (NextExercise() == false)
            {
                await _services.Navigation.PopPage(true);
            }
        }

        public ICommand ResultsButtonPressed { get; private set; }

        private async Task OnResultsButtonPressed()
        {
            await _services.Navigation.PushPage<ResultsView>(true);
        }

        public ICommand ClosePopups { get; private set; }

        private void OnClosePopups()
        {
            CompleteExercisePopupVisible = false;
            NotesPopupVisible = false;
        }

        public ICommand ExerciseInstructionsTapped { get; private set; }

        /// <summary>
        /// Any size other than 16 goes back to 16, so taps alternate between 16 and 20.
        /// </summary>
        private void OnExerciseInstructionsTapped()
        {
            ExerciseInstructionsFontSize = ExerciseInstructionsFontSize == 16
                ? 20
                : 16;
        }

        public ICommand DownloadExerciseVideoButtonPressed { get; private set; }

        private void OnDownloadExerciseVideoButtonPressed()
        {
            DownloadVideo();
        }

        public ICommand ShowLinkButtonPressed { get; private set; }

        /// <summary>
        /// The evidence link reuses the video web view; setting the Link type hides the link button
        /// and setting ExerciseVideoVisible hides the image.
        /// </summary>
        private void OnShowLinkButtonPressed()
        {
            VideoPage = ActiveExercise.EvidenceLink;
            currentContentType = ExerciseContentType.Link;
            ExerciseVideoVisible = true;

            OnPropertyChanged("ExerciseDownloadButtonVisible");
            OnPropertyChanged("ShowLinkButtonVisible");
        }

        public ICommand ExerciseImagePressed { get; private set; }

        /// <summary>
        /// Manual stepping applies only to linked exercises while an image is shown, and only when
        /// the current image is found among the exercise's own images; otherwise the tap does
        /// nothing.
        /// </summary>
        private void OnExerciseImagePressed()
        {
            if (!ActiveExercise.IsLinkedExercise || !ExerciseImageVisible)
                return;

            List<string> images = ActiveExercise.Images.Select(x => x.ResourceLink).ToList();
            int currentIndex = images.IndexOf(ExerciseImage);
            if (currentIndex < 0)
                return;

            // A manual tap stops the automatic rotation, so the timer does not replace the image
            // the user just chose.
            if (imageSwapTokenSource != null)
                imageSwapTokenSource.Cancel();

            // Wraps at the end: with three images, a tap on the third shows the first.
            currentIndex++;
            if (currentIndex > images.Count - 1)
                currentIndex = 0;

            ExerciseImage = images[currentIndex];
        }

        public ICommand NotesButtonPressed { get; }

        private void OnNotesButtonPressed()
        {
            NotesPopupVisible = true;
        }

        #endregion
    }
}
