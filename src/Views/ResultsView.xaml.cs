using PTM2.ViewModels;

namespace PTM2.Views;

/// <summary>
/// Code-behind for ResultsView
/// Shows the chart and table of recorded results
/// </summary>
public partial class ResultsView
{
    /// <summary>
    /// Initializes a new instance of ResultsView
    /// </summary>
    /// <param name="viewModel">ViewModel providing the results data</param>
    public ResultsView(ResultsViewModel viewModel)
    {
        InitializeComponent();
        // Set after InitializeComponent so the compiled bindings resolve against the injected view
        // model.
        BindingContext = viewModel;
    }

    protected override void OnDisappearing()
    {
        if (BindingContext is ResultsViewModel viewModel)
        {
            // Lets the view model react when the page leaves the screen; the type check skips this
            // if the binding context was replaced by another type.
            viewModel.OnDisappearing();
        }

        base.OnDisappearing();
    }
}
