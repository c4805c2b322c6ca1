namespace PTM2.Views.Templates;

/// <summary>
/// Scroll view of the execution table's data grid, which scrolls both ways; its own type lets a
/// platform handler be mapped to it alone.
/// </summary>
public class CustomScrollView : ScrollView
{
}
