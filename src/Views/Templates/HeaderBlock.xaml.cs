namespace PTM2.Views.Templates;

/// <summary>
/// Section header: the title above a block of content.
/// </summary>
public partial class HeaderBlock : ContentView
{
    public static readonly BindableProperty TitleProperty =
        BindableProperty.Create(nameof(Title), typeof(string), typeof(HeaderBlock), "");

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public HeaderBlock()
    {
        InitializeComponent();
    }
}
