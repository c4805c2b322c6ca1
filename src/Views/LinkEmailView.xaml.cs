namespace PTM2.Views;

using PTM2.ViewModels;

/// <summary>
/// The view presenting UI allowing the user to link an email address to their account.
/// </summary>
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class LinkEmailView : ContentPage
{
  /// <summary>
  /// Initializes a new instance of the <see cref="LinkEmailView"/> class.
  /// </summary>
  /// <param name="viewModel">The view model.</param>
  public LinkEmailView(LinkEmailViewModel viewModel)
  {
    // Must run before BindingContext is set, so the named XAML elements exist when bindings attach
    // to the view model.
    InitializeComponent();
    BindingContext = viewModel;
    // Gives the view model a reference back to this page.
    viewModel.View = this;
  }

  /// <inheritdoc/>
  protected override bool OnBackButtonPressed() => true;
}
