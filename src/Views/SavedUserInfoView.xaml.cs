/*
 * Code-behind for a XAML content page; it only builds the markup-defined controls.
 */
using PTM2.ViewModels;
namespace PTM2.Views;
public partial class SavedUserInfoView : ContentPage
{
	public SavedUserInfoView() {
		// Creates the controls declared in the XAML markup.
		InitializeComponent();
	}
}
