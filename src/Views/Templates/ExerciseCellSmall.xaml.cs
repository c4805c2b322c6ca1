/*
 * Code-behind for a compiled XAML data template; its paired markup defines the cell.
 */
namespace PTM2.Views.Templates;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ExerciseCellSmall : DataTemplate
{
	public ExerciseCellSmall()
	{
		// Builds the template's contents from its paired XAML markup.
		InitializeComponent();
	}
}
