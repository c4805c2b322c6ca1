using PTM2.ViewModels;

namespace PTM2.Views;

public partial class ExerciseDetailsView : ContentPage
{
    /// <summary>
    /// The view model is set here, so callers can hand it the exercise list right after the page
    /// is resolved.
    /// </summary>
    public ExerciseDetailsView(ExerciseDetailsViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        (BindingContext as ExerciseDetailsViewModel)?.OnAppearing();
    }

    protected override void OnDisappearing()
    {
        (BindingContext as ExerciseDetailsViewModel)?.OnDisappearing();
        base.OnDisappearing();
    }
}
