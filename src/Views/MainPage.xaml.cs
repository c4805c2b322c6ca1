/*
 * Code-behind for a MAUI flyout page, whose layout InitializeComponent loads from XAML.
 */
using Microsoft.Maui.Controls;

namespace PTM2.Views;

public partial class MainPage : FlyoutPage
{
    public MainPage()
    {
        InitializeComponent();
    }
}
