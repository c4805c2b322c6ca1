/*
 * Shows a program's details through the view model it is given, and hands each exercise picked in
 * a CollectionView to that view model.
 */
using PTM2.ViewModels;
using Microsoft.Maui.Controls;

namespace PTM2.Views
{
    public partial class ProgramDetailsView : ContentPage
    {
        public ProgramDetailsView(ProgramDetailsViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = viewModel;
        }

        private void OnSelectExercise(object sender, SelectionChangedEventArgs e)
        {
            var vm = BindingContext as ProgramDetailsViewModel;

            if (vm != null && sender is CollectionView cv)
            {
                // Clearing the selection below raises this event again with an empty selection,
                // which this check skips.
                if (e.CurrentSelection.Count > 0 && e.CurrentSelection[0] is Models.ExerciseListItem item)
                {
                    vm.OnSelectExercise(item.Exercise);
                }

                // Clearing the selection lets the same exercise be tapped again.
                cv.SelectedItem = null;
            }
        }
    }
}
