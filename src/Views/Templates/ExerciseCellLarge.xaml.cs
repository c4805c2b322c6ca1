/*
 * Code-behind that loads its XAML layout on construction.
 */
namespace PTM2.Views.Templates;


public partial class ExerciseCellLarge 
{
    public ExerciseCellLarge()
    {

        // Named XAML elements stay null until this call runs.
        InitializeComponent();

     

    }
}
