/*
 * Page that fetches its own view model through App.GetService instead of taking a constructor
 * parameter.
 */
using PTM2.ViewModels;

namespace PTM2.Views;

public partial class FlyoutMenuView : ContentPage
{
    public FlyoutMenuView()
    {
        InitializeComponent();
        BindingContext = App.GetService<FlyoutMenuViewModel>();
    }
}
