/*
 * Grid view whose children are built from its compiled XAML in the constructor.
 */
namespace PTM2.Views.Templates;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class CompletionMarker : Grid
{
    public CompletionMarker()
    {
        InitializeComponent();
    }
}
