/*
 * Page that takes its view model from the app's service container and asks it to refresh the shown
 * exercises each time the page appears.
 */
using PTM2.ViewModels;

namespace PTM2.Views;

public partial class ExerciseView : ContentPage
{
    public ExerciseView()
    {
        InitializeComponent();
        BindingContext = App.GetService<ExerciseViewModel>();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // If the context is null or not an ExerciseViewModel, the refresh is skipped.
        if (BindingContext is ExerciseViewModel viewModel)
        {
            viewModel.UpdateShownExercises();
        }
    }
}
