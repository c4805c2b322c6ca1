/*
 * Shows the active program of the shared user as read-only details plus a list of its exercises.
 * When an exercise is selected, it opens that exercise's detail page.
 */
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;
using PTM2.Models;
using PTM2.Views;
using PTM2.Services.Collections;
using PTM2.Services;

namespace PTM2.ViewModels
{
    public class ProgramDetailsViewModel : BaseViewModel
    {
        private readonly UIServices _services;
        private readonly PTUser _user;


        /// <summary>
        /// Each of these properties reads ActiveProgram when accessed and falls back to an empty
        /// string when no program is active.
        /// </summary>
        public string PageTitle => _user.ActiveProgram?.Title ?? "";
        public string OrganizationName => _user.ActiveProgram?.OrganizationName ?? "";
        public string ProgramProvider => _user.ActiveProgram?.Provider ?? "";
        // Returns as ImageSource to avoid Drawable type from platform-specific code.
        public ImageSource OrganizationLogo => _user.ActiveProgram?.OrganizationLogoLink;
        public string ProgramStartDate => _user.ActiveProgram?.StartDate.ToShortDateString() ?? "";
        public string ProgramEndDate => _user.ActiveProgram?.EndDate.ToShortDateString() ?? "";

        public ObservableCollection<ExerciseListItem> Exercises { get; } = [];


        public ProgramDetailsViewModel(
            UIServices services,
            PTManager ptManager)
        {
            _services = services;

            _user = ptManager.User;

            // The list is filled once, here, from the program that is active at construction;
            // changing ActiveProgram later does not rebuild it.
            foreach (PTExercise each in _user.ActiveProgram?.Exercises ?? [])
            {
                ExerciseListItem item = new ExerciseListItem
                {
                    Exercise = each
                };

                Exercises.Add(item);
            }
        }

        public async void OnSelectExercise(PTExercise exercise)
        {
            // ActiveExercise is set before navigation; the callback then gives the page's view
            // model the program's full exercise list, or an empty one when no program is active.
            _user.ActiveExercise = exercise;
            await _services.Navigation.PushPage<ExerciseDetailsView>(true, page =>
            {
                // Pass along the collection of all exercises so that it is possible to move between them.
                if (page.BindingContext is ExerciseDetailsViewModel bc) bc.ExerciseList = _user.ActiveProgram?.Exercises ?? [];
            });
        }
    }
}
