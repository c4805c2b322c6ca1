/*
 * Code-behind that only loads the layout declared in its XAML.
 */
namespace PTM2.Views.Templates;

public partial class ExerciseCellHeader 
{
    public ExerciseCellHeader()
    {
        InitializeComponent();
    }
}
