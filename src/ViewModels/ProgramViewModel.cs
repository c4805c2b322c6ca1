/*
 * Builds the program list for the shared user, grouping programs by organization name and keeping
 * ended programs in a separate set that the user can show or hide. The groups are built once, on
 * the first OnAppearing. The toggle command appends the expired groups to the end of Programs or
 * removes them again. Selecting a program or an exercise sets the active program, and the active
 * exercise, on the shared user and pushes the matching detail page.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using PTM2.Localizations;
using PTM2.Models;
using PTM2.Services;
using PTM2.Services.Collections;
using PTM2.Views;

namespace PTM2.ViewModels
{
    public class ProgramViewModel : BaseViewModel
    {
        private readonly UIServices _services;
        private readonly PTUser _user;

        public ObservableCollection<OrganizationGroup> Programs { get; set; } = [];
        /// <summary>
        /// Keeps OnAppearing from adding the groups a second time when the page appears again.
        /// </summary>
        private bool ProgramsAdded; // False for new page, hasn't been initialized.

        /// <summary>
        /// The setter raises no notification; OnOldProgramTapped raises it after toggling.
        /// </summary>
        public bool ShowExpired { get; set; }

        /// <summary>
        /// Expired groups are kept out of Programs until the user chooses to show them.
        /// </summary>
        private List<OrganizationGroup> ExpiredPrograms = [];

        public ICommand OldProgramTapped { get; private set; }

        /// <summary>
        /// An "OrganizationGroup" includes the programs from the same organization.
        /// </summary>
        public class OrganizationGroup : List<PTProgram>
        {
            public string OrganizationName { get; set; }
        }

        public ProgramViewModel(
            UIServices services,
            PTManager ptManager)
        {
            _services = services;
            _user = ptManager.User;

            OldProgramTapped = new Command(OnOldProgramTapped);
        }

        public PTProgram? SelectedProgramItem
        {
            // Always returns null, and the setter's notification makes the bound selection read
            // back as null, so the same program can be picked again; only a non-null value
            // navigates.
            get { return null; }
            set
            {
                if (value != null)
                {
                    _user.ActiveProgram = value;

                    _ = _services.Navigation.PushPage<ProgramDetailsView>();
                }
                OnPropertyChanged(nameof(SelectedProgramItem));
            }
        }


        public PTExercise? SelectedExerciseItem
        {
            get { return null; }
            set
            {
                if (value != null)
                {
                    PTProgram? parent = null;

                    // The parent is found by searching Programs for an exercise with the same
                    // Guid; the first match wins, and if nothing matches, no navigation happens.
                    foreach (PTProgram each in _user.Programs)
                    {
                        if (each.Exercises.Find(x => x.Guid == value.Guid) != null)
                        {
                            parent = each;

                            break;
                        }
                    }

                    if (parent != null)
                    {
                        _user.ActiveProgram = parent;
                        _user.ActiveExercise = value;

                        _ = _services.Navigation.PushPage<ExerciseDetailsView>(true, page =>
                        {
                            // Pass along the collection of all exercises so that it is possible to move between them.
                            if (page.BindingContext is ExerciseDetailsViewModel bc) bc.ExerciseList = parent.Exercises;
                        });
                    }
                }
                OnPropertyChanged(nameof(SelectedExerciseItem));
            }
        }

        public string PageTitle
        {
            get
            {
                // Depends on the number of shown groups; it is refreshed after the first
                // population in OnAppearing.
                return (Programs.Count > 0) ? AppResources.Page_Title_Programs : AppResources.Page_Title_Programs_Empty;
            }
        }

        /// <summary>
        /// A null list gives a null comparison, which counts as false.
        /// </summary>
        public bool HasExpiredPrograms => ExpiredPrograms?.Count > 0;

        public string OldProgramsText => ShowExpired ? AppResources.ProgramView_Button_HideOldPrograms : AppResources.ProgramView_Button_ShowOldPrograms;

        public void OnAppearing()
        {
            if (!ProgramsAdded)
            {
                AddPrograms();
                ProgramsAdded = true;
                OnPropertyChanged(nameof(PageTitle));
            }
        }

        public void OnOldProgramTapped()
        {
            ShowExpired = !ShowExpired;

            // For example, with two expired groups and ShowExpired turning true, both groups are
            // appended after the valid groups; turning it false removes those same group objects.
            if (ExpiredPrograms.Count > 0)
            {
                // Either hide or show the old programs at the end of the program list.
                if (ShowExpired)
                {
                    foreach (var each in ExpiredPrograms)
                        Programs.Add(each);
                }
                else
                {
                    foreach (var each in ExpiredPrograms)
                        Programs.Remove(each);
                }
            }

            OnPropertyChanged(nameof(ShowExpired));
            OnPropertyChanged(nameof(OldProgramsText));
        }

        private Task AddPrograms()
        {
            // Add current and future programs to the UI, and group them by organization.
            List<OrganizationGroup> validPrograms = [];
            List<OrganizationGroup> expiredPrograms = [];
            List<PTProgram>? source = _user.ActivePrograms;

            // A null or empty source leaves both lists empty, so no groups appear and the
            // empty-page title is used.
            if (source?.Count > 0)
            {
                foreach (PTProgram program in source)
                {
                    if (program.HasEnded)
                    {
                        // Programs are grouped by OrganizationName in order of first appearance;
                        // for example, active A of X, ended B of Y and active C of X give valid
                        // groups [X: A, C] and expired groups [Y: B].
                        var group = expiredPrograms.Find(x => x.OrganizationName == program.OrganizationName);

                        if (group != null)
                            group.Add(program);
                        else
                        {
                            expiredPrograms.Add(new OrganizationGroup { OrganizationName = program.OrganizationName });
                            expiredPrograms.Last().Add(program);
                        }
                    }
                    else
                    {
                        var group = validPrograms.Find(x => x.OrganizationName == program.OrganizationName);

                        if (group != null)
                            group.Add(program);
                        else
                        {
                            validPrograms.Add(new OrganizationGroup { OrganizationName = program.OrganizationName });
                            validPrograms.Last().Add(program);
                        }
                    }
                }
            }

            // Populate the 'Programs' collection to populate the program list view.
            foreach (var each in validPrograms)
            {
                Programs.Add(each);
            }

            // Stored for the toggle but not added to Programs here.
            ExpiredPrograms = expiredPrograms;
            OnPropertyChanged(nameof(HasExpiredPrograms));

            // All the work is synchronous, so the returned task is already complete.
            return Task.CompletedTask;
        }
    }
}
