/*
 * Code-behind for a XAML template; its constructor only loads the markup.
 */
using Microsoft.Maui;

namespace PTM2.Views.Templates;

public partial class ExerciseCellExecutedHeader 
{
    public ExerciseCellExecutedHeader()
    {
        InitializeComponent();
    }
}
