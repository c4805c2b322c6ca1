/*
 * Builds the state of the exercise list page. A refresh syncs executions and downloads programs on
 * a background task, or parses the offline copy from the local database when the download returns
 * null. The shown lists are rebuilt by UpdateShownExercises, which runs on
 * ProgramsDownloadedMessage or a language change. That method fills the plain lists
 * currentExercises and nextExercises together with their display groups, and PageTitle,
 * NoExercises and SelectedExercise all read those lists, so they reflect the last rebuild.
 * IsRefreshing is set when a sync starts and is cleared only in OnProgramsDownloaded. An account
 * reset swaps the cancellation source, so a sync under way stops at its next cancellation check.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using PTM2.Localizations;
using PTM2.Messages;
using PTM2.Models;
using PTM2.Services;
using PTM2.Services.Collections;
using PTM2.Utils;
using PTM2.Views;

namespace PTM2.ViewModels
{
    public class ExerciseViewModel : BaseViewModel,
        IRecipient<LanguageChangedMessage>, IRecipient<ProgramsDownloadedMessage>,
        IRecipient<RefreshContentMessage>, IRecipient<AccountResetMessage>
    {
        /// <summary>
        /// Starts the first sync at construction. The WeakReferenceMessenger registrations below
        /// hold this instance weakly, so they alone do not keep the view model alive.
        /// </summary>
        public ExerciseViewModel(UIServices services, BackendServices backends, PTManager ptManager, SQLiteDB db)
        {
            _services = services;
            _backends = backends;
            _ptManager = ptManager;
            _db = db;
            cancellationTokenSource = new CancellationTokenSource();

            OnRefresh();
            Refresh = new Command(OnRefresh);

            //Subscribe to language change event
            WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this);
            WeakReferenceMessenger.Default.Register<ProgramsDownloadedMessage>(this);
            WeakReferenceMessenger.Default.Register<RefreshContentMessage>(this);
            WeakReferenceMessenger.Default.Register<AccountResetMessage>(this);
        }

        ~ExerciseViewModel()
        {
            cancellationTokenSource.Dispose();
        }

        /// <summary>
        /// Raises the change for NoExercisesLabel only, because its text comes from AppResources in
        /// the current language.
        /// </summary>
        private void RefreshLabels()
        {
            OnPropertyChanged("NoExercisesLabel");
        }

        public bool IsRefreshing
        {
            get { return isRefreshing; }
            set
            {
                if (isRefreshing == value)
                    return;

                isRefreshing = value;
                OnPropertyChanged("IsRefreshing");
            }
        }

        private void OnRefresh()
        {
            // Setting IsRefreshing makes the RefreshView run this command again; a sync already
            // running is not started twice.
            if (refreshTask is { IsCompleted: false })
                return;

            // The property changes are queued on the main thread because the UI binds to them.
            // PageTitle and NoExercises are raised so the title switches to the refreshing text
            // and the empty state hides while IsRefreshing is true.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                IsRefreshing = true;
                OnPropertyChanged("PageTitle");
                OnPropertyChanged("NoExercises");
            });

            // This sync keeps the token of its start; an account reset replaces the source.
            var cancellationToken = cancellationTokenSource.Token;

            //This does a server call
            refreshTask = Task.Run(async () =>
            {
                // Executions are synced before programs are fetched. A null result from
                // GetPrograms is handled as offline, and the copy last stored by
                // SaveOfflinePrograms is parsed instead.
                await _ptManager.SynchronizeExecutions();

                // Download the programs from the server
                var programs = await _backends.PtmApi.GetPrograms();

                // If programs were downloaded, parse and save them to the local database
                if (programs != null)
                {
                    await _ptManager.ParseProgramsFromMetaDataAsync(programs, cancellationToken);

                    // This check after parsing keeps a sync cancelled by AccountResetMessage from
                    // saving programs to the database.
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    // Stores the parsed programs held on the user, not the raw download, as the
                    // offline copy that the else branch reads back.
                    _db.SaveOfflinePrograms(_ptManager.User.Programs);
                }
                else
                {
                    var offlineData = _db.GetOfflinePrograms();
                    
                    await _ptManager.ParseProgramsFromMetaDataAsync(offlineData, cancellationToken);

                    // In the offline branch the check only ends the task early, as nothing follows
                    // it.
                    if (cancellationToken.IsCancellationRequested)
                        return;
                }
            });
        }

        /// <summary>
        /// Clears the refreshing state and rebuilds the lists on the main thread, then raises the
        /// properties that read those lists.
        /// </summary>
        private void OnProgramsDownloaded()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                //Hide Loading
                IsRefreshing = false;

                UpdateShownExercises();
                OnPropertyChanged("PageTitle");
                OnPropertyChanged("NoExercisesLabel");
                OnPropertyChanged("NoExercises");
            });
        }

        public ICommand Refresh { get; set; }

        /// <summary>
        /// UpdateShownExercises clears and refills this collection in place. Only
        /// RefreshContentMessage replaces the whole collection through this setter, which raises
        /// the change.
        /// </summary>
        public ObservableCollection<ExerciseListGroup> ExerciseGroups
        {
            get { return exerciseGroups; }
            set
            {
                exerciseGroups = value;
                OnPropertyChanged("ExerciseGroups");
            }
        }

        /// <summary>
        /// Works as a write-only selection target: the getter always returns null, so the list
        /// never keeps a selection, and each tapped item is handled once in the setter.
        /// </summary>
        public ExerciseListItem SelectedExercise
        {
            get { return null; }
            set
            {
                // Raising the change makes the bound view read null back, which clears the
                // highlighted row.
                OnPropertyChanged("SelectedExercise");

                var exercise = value;

                // Ignore empty selections
                if (exercise == null)
                {
                    return;
                }

                // Before navigating, the program whose Guid matches the exercise's Guid and the
                // exercise itself are made active on the user. found is null when no program
                // matches.
                var found = _ptManager.User.Programs.Find(o => o.Guid == exercise.Exercise?.Guid);

                _ptManager.User.ActiveProgram = found;
                _ptManager.User.ActiveExercise = exercise.Exercise;
                
                // The details page gets the list the exercise came from. Any item that has no Id
                // match in currentExercises is given nextExercises; both branches allow sliding
                // training days.
                var inCurrentExercises = currentExercises.Find(e => e.Id == exercise.Exercise?.Id) != null;

                // Show the details with the list the exercise belongs to
                if (inCurrentExercises)
                {
                    _ = _services.Navigation.PushPage<ExerciseDetailsView>(true, (page) =>
                    {
                        if (page.BindingContext is ExerciseDetailsViewModel model)
                        {
                            model.ExerciseList = currentExercises;
                            model.AllowSlidingTrainingDays = true;
                        }
                    });
                }
                else
                {
                    _ = _services.Navigation.PushPage<ExerciseDetailsView>(true, (page) =>
                    {
                        if (page.BindingContext is ExerciseDetailsViewModel model)
                        {
                            model.ExerciseList = nextExercises;
                            model.AllowSlidingTrainingDays = true;
                        }
                    });
                }
            }
        }

        /// <summary>
        /// The title follows this order: the refreshing text while a sync runs; otherwise the
        /// recipient name of the program that owns the first listed exercise, checking the current
        /// list before the later-today list; otherwise the no-exercises text when both lists are
        /// empty.
        /// </summary>
        public string PageTitle
        {
            get
            {
                PTExercise firstExercise;

                if (isRefreshing)
                {
                    return AppResources.Page_Title_Exercise_Refreshing;
                }
                if (currentExercises.Count > 0)
                {
                    firstExercise = currentExercises[0];
                }
                else if (nextExercises.Count > 0)
                {
                    firstExercise = nextExercises[0];
                }
                else
                {
                    return AppResources.Page_Title_Exercise_NoExercises;
                }
               
                
                // Exercises are matched to programs by Guid. An unmatched program or a null
                // RecipientName gives an empty title.
                var program = _ptManager.User.Programs.Find(o => o.Guid == firstExercise.Guid);
                return program?.RecipientName ?? "";
            }
        }

        /// <summary>
        /// True only once refreshing has ended and the last rebuild left both lists empty.
        /// </summary>
        public bool NoExercises => IsRefreshing == false && currentExercises.Count == 0 &&
                                   nextExercises.Count == 0;

        /// <summary>
        /// Looks from tomorrow through six days ahead (i from 1 to 6) for the first day that is on
        /// or before some program's end date and has an exercise with a nonzero TimesPerDay for
        /// that weekday. Example: today is Monday and the only exercises run on Thursday, so i = 3
        /// returns Thursday. default(DateTime) is the no-match result that NoExercisesLabel checks
        /// for.
        /// </summary>
        private DateTime NextExerciseDate()
        {
            DateTime newDayToCheck;
            for (int i = 1; i < 7; i++)
            {
                newDayToCheck = DateTime.Now.AddDays(i);
                foreach (var program in _ptManager.User.Programs)
                {
                    if (newDayToCheck.Date.CompareTo(program.EndDate.Date) <= 0)
                    {
                        foreach (var exer in program.Exercises)
                        {
                            if (exer.TimesPerDay[newDayToCheck.DayOfWeek] > 0)
                                return newDayToCheck;
                        }
                    }
                }
            }
            return new DateTime();
        }

        /// <summary>
        /// When there are programs and a next day is found, the label names that date with the
        /// finished text. Otherwise it uses the none text.
        /// </summary>
        public string NoExercisesLabel
        {
            get
            {
                if (_ptManager.User.Programs.Count > 0)
                {
                    var nextDate = NextExerciseDate();

                    if (nextDate != new DateTime())
                        return string.Format(AppResources.ExerciseView_Text_NoExercises_Finished, nextDate.ToShortDateString());
                }
                return AppResources.ExerciseView_Text_NoExercises_None;
            }
        }

        /// <summary>
        /// Rebuilds both lists and their groups from the user's active programs and the stored
        /// executions. The Next group collects exercises still due. The LaterToday group collects
        /// due exercises whose newest execution is under an hour old. Exercises already done enough
        /// times are left out of both.
        /// </summary>
        public void UpdateShownExercises()
        {
            var timeInterval = TimeSpan.FromHours(1);
            var runningPrograms = _ptManager.User.ActivePrograms;
            var executions = _db.GetStoredExecutions();

            // The plain lists are cleared together with the groups, so they never hold exercises
            // from an earlier rebuild.
            var currentExerciseGroup = new ExerciseListGroup(AppResources.ExerciseView_Header_Next, isExecuted: false);
            var nextExerciseGroup = new ExerciseListGroup(AppResources.ExerciseView_Header_LaterToday, true);
            ExerciseGroups.Clear();
            currentExercises.Clear();
            nextExercises.Clear();


            _ptManager.RefreshAllStats();
            foreach (var program in runningPrograms)
            {
                foreach (var exer in program.Exercises)
                {
                    if (program.HasEnded) continue;

                    // Holds all executions of this exercise. execsSincePlannedDay starts as those
                    // executed on the current UTC date and is replaced once a planned day is
                    // found.
                    var exerciseExecutions = executions.Where(o => o.ExerciseId == exer.Id)?.ToList();

                    var execsSincePlannedDay =
                        exerciseExecutions.Where(o => TimeUtils.UnixTimeToDateTime(o.ExecutedAt).Date == DateTime.UtcNow.Date)
                            ?.ToList();

                    // Stays DateTime.MinValue when the exercise has never been executed, so the
                    // later-than-planned-day test below cannot fire.
                    var lastExecutedTime = DateTime.MinValue;
                    if (exerciseExecutions is { Count: > 0 })
                    {
                        lastExecutedTime = TimeUtils.UnixTimeToDateTime(exerciseExecutions.Max(o => o.ExecutedAt));
                    }

                    // isPlanned ends true only when a planned day is found within the loop.
                    var isPlanned = false;
                    int totalRequiredExecToday = 0;

                    // Go backwards a maximum of 7 days to get to the next recorded exercise
                    // Due to the exercise has been checked if it has ended, no need to do it here
                    DateTime dayToTest = DateTime.Now;
                    // Walks back from today over at most seven days, today plus six earlier. It
                    // stops at the program start date or at the first weekday the exercise is
                    // planned for. Example: planned on Mondays only and today is Wednesday, so
                    // Wednesday and Tuesday fail and Monday matches at i = 2.
                    for (int i = 0; i < 7; i++)
                    {
                        // *Find the first day that is not before the program started*
                        // if dayToTest is earlier than program activation, break
                        if (dayToTest.Date < program.StartDate.Date) 
                            break;

                        // If the exercise is planned for this day, count its executions since then
                        isPlanned = exer.IsPlannedForWeekDay(dayToTest.DayOfWeek);
                        if (isPlanned == true)
                        {
                            // The planned day's TimesPerDay sets how many executions are required.
                            // Only executions after the start of that day and before the end of
                            // today count toward it.
                            totalRequiredExecToday = (int)exer.TimesPerDay[dayToTest.DayOfWeek];
                            execsSincePlannedDay = exerciseExecutions?.Where(o =>
                                    o.ExecutedAt > TimeUtils.DateTimeToUnixTimestamp(dayToTest.Date) &&
                                    o.ExecutedAt < TimeUtils.DateTimeToUnixTimestamp(DateTime.Now.EndOfDay()))
                                ?.ToList();
                            // Example: planned Monday, executed Tuesday, today Wednesday.
                            // lastExecutedTime (Tuesday) is later than Monday and is not today, so
                            // isPlanned is reset and nothing is shown.
                            if (lastExecutedTime.Date > dayToTest.Date)
                            {
                                if (lastExecutedTime.Date != DateTime.Now.Date)
                                {
                                    // Case where the executions are too late (for example 3 weeks after exercise day)
                                    isPlanned = false;
                                    break;
                                }
                            }

                            break;
                        }

                        // Else move one day back and repeat
                        dayToTest = dayToTest.Subtract(TimeSpan.FromDays(1));
                    }

                    if (isPlanned == true)
                    {
                        // If we have done enough exercises today the number shouldn't go over requiredExecutions
                        if (execsSincePlannedDay?.Count >= totalRequiredExecToday)
                        {
                            // Make sure nothing inside this "if" has an else that adds an exercise to the list
                        }
                        else
                        {

                            // A due exercise goes to LaterToday when its newest execution is less
                            // than timeInterval (one hour) old, and to Next otherwise. Example:
                            // three executions required, two done, the newest 40 minutes ago, so
                            // it goes to LaterToday.
                            if (exerciseExecutions?.Count > 0)
                            {
                                // Sorted newest first so that First() is the latest execution.
                                exerciseExecutions = exerciseExecutions.OrderByDescending(o => o.ExecutedAt).ToList();
                                if (DateTime.UtcNow -
                                    TimeUtils.UnixTimeToDateTime((exerciseExecutions.First()).ExecutedAt) < timeInterval)
                                {
                                    nextExercises.Add(exer);
                                    nextExerciseGroup.Add(new ExerciseListItem
                                    {
                                        IsLargeElement = false,
                                        Exercise = exer,
                                        IsExecutedExercise = true
                                        , ProgramName = program.Title
                                    });
                                }
                                else
                                {
                                    // IsLargeElement is true only for the first item added while
                                    // both groups are still empty.
                                    currentExercises.Add(exer);
                                    currentExerciseGroup.Add(new ExerciseListItem
                                    {
                                        IsLargeElement = currentExerciseGroup.Count == 0 && nextExerciseGroup.Count == 0,
                                        Exercise = exer
                                        , ProgramName = program.Title
                                    });
                                }
                            }
                            else
                            {
                                // With no executions at all, the exercise is due now and goes to
                                // the Next group.
                                currentExercises.Add(exer);
                                currentExerciseGroup.Add(new ExerciseListItem
                                {
                                    IsLargeElement = currentExerciseGroup.Count == 0 && nextExerciseGroup.Count == 0,
                                    Exercise = exer
                                        , ProgramName = program.Title
                                });
                            }
                        }
                    }
                }
            }

            // Empty groups are left out, so ExerciseGroups ends with zero, one or two groups, with
            // Next placed before LaterToday.
            if (currentExerciseGroup.Count > 0)
                ExerciseGroups.Add(currentExerciseGroup);

            if (nextExerciseGroup.Count > 0)
                ExerciseGroups.Add(nextExerciseGroup);
            
            OnPropertyChanged("PageTitle");
            OnPropertyChanged("NoExercisesLabel");
            OnPropertyChanged("NoExercises");
        }

        /// <summary>
        /// Swapping in a new empty collection clears the shown list at once, before the sync
        /// starts.
        /// </summary>
        public void Receive(RefreshContentMessage message)
        {
            ExerciseGroups = new ObservableCollection<ExerciseListGroup>();
            OnRefresh();
        }

        public void Receive(ProgramsDownloadedMessage message)
        {
            OnProgramsDownloaded();
        }

        /// <summary>
        /// Group headers are read from AppResources when the groups are built, so the lists are
        /// rebuilt to pick up the new language.
        /// </summary>
        public void Receive(LanguageChangedMessage message)
        {
            RefreshLabels();
            UpdateShownExercises();
        }

        public void Receive(AccountResetMessage message)
        {
            // Cancellation only stops the parse/save path of the sync under way; later refreshes
            // take the new source.
            cancellationTokenSource.Cancel();
            cancellationTokenSource = new CancellationTokenSource();
        }

        private readonly UIServices _services;
        private readonly BackendServices _backends;
        private readonly PTManager _ptManager;
        private readonly SQLiteDB _db;
        private CancellationTokenSource cancellationTokenSource;
        private bool isRefreshing;
        /// <summary>
        /// Holds the last sync task. OnRefresh will not start another while it is unfinished.
        /// </summary>
        private Task? refreshTask;
        /// <summary>
        /// Holds the exercises shown in the Next group, in the order they were added. nextExercises
        /// holds those shown in the LaterToday group.
        /// </summary>
        private readonly List<PTExercise> currentExercises = new();
        private readonly List<PTExercise> nextExercises = new();
        private ObservableCollection<ExerciseListGroup> exerciseGroups = [];
    }
}
