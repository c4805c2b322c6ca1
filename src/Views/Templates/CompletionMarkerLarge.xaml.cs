/*
 * Grid view whose child elements come from its compiled XAML, loaded at construction.
 */
namespace PTM2.Views.Templates;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class CompletionMarkerLarge : Grid
{
    public CompletionMarkerLarge()
    {
        InitializeComponent();
    }
}
