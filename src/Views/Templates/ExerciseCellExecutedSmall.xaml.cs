/*
 * Code-behind whose constructor builds this template's visual tree from XAML.
 */
namespace PTM2.Views.Templates;

public partial class ExerciseCellExecutedSmall 
{
    public ExerciseCellExecutedSmall()
    {
        InitializeComponent();
    }
}
