/*
 * Draws a column chart of values against targets inside ChartGrid. Assigning a non-null Data fires
 * OnChartDataChanged, which calls UpdateChart to rebuild every bar. Each entry becomes a
 * three-row, star-sized Grid in its own column, and the row heights, derived from the value and
 * target percentages, place a colored value bar and a thin pink target marker. The bar color comes
 * from GetColorForValue, which blends three blues by how the value compares with its target.
 */
using Microsoft.Maui.Controls;
using PTM2.Utils;

namespace PTM2.Views.Templates;

public partial class BarChart : ContentView
{
    public BarChart()
    {
        InitializeComponent();
    }
    
    /// <summary>
    /// Text put before each bar's value in its semantic hint; it has no change callback, so
    /// changing it does not redraw bars already built.
    /// </summary>
    public static readonly BindableProperty PropertyNameProperty =
        BindableProperty.Create(
            nameof(PropertyName),
            typeof(string),
            typeof(BarChart),
            "");

    public string PropertyName
    {
        get => (string)GetValue(PropertyNameProperty);
        set => SetValue(PropertyNameProperty, value);
    }
    
    /// <summary>
    /// Only assigning a new value to this property triggers a redraw; adding to Values of the same
    /// ChartData instance does not rebuild the chart.
    /// </summary>
    public static readonly BindableProperty ChartDataProperty =
        BindableProperty.Create(
            nameof(ChartData),
            typeof(ChartData),
            typeof(BarChart),
            null,
            propertyChanged: OnChartDataChanged);
    
    /// <summary>
    /// Shared by every value bar: vertical Fill makes the bar stretch over whatever rows it is
    /// placed in, while the horizontal center keeps its requested width.
    /// </summary>
    private static readonly Style ChartBarStyle = new Style(typeof(BoxView))
    {
        Setters = {
            new Setter 
            { 
                Property = BoxView.CornerRadiusProperty, 
                Value = 0 
            },
            new Setter 
            { 
                Property = View.VerticalOptionsProperty, 
                Value = LayoutOptions.Fill 
            },
            new Setter 
            { 
                Property = View.HorizontalOptionsProperty, 
                Value = LayoutOptions.Center 
            }
        }
    };
    

    private static void OnChartDataChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // A null Data skips UpdateChart, so bars drawn for the previous data stay on screen.
        if (bindable is BarChart barChart && newValue != null)
            barChart.UpdateChart();
    }
    
    public ChartData Data
    {
        get => (ChartData)GetValue(ChartDataProperty);
        set => SetValue(ChartDataProperty, value);
    }
    
    /// <summary>
    /// MaxValue sets one vertical scale for all entries, since UpdateChart maps twice this value to
    /// full height; executedAt appears only in the hint, as a local short date.
    /// </summary>
    public class ChartData
    {
        public List<Value> Values = new List<Value>();
        public float MaxValue;

        public class Value
        {
            public float value;
            public float target;
            public DateTime executedAt; 
        }
    }

    
    /// <summary>
    /// Maps a ratio to a color along two linear segments: 0 gives the light start blue, 0.5 the mid
    /// blue, and 1 the dark end blue; ratios outside 0 to 1 are clamped first.
    /// </summary>
    private Color GetColorForValue(float value)
    {
        // Farba menej ako 50% sveta
        Color startColor = Color.FromArgb("#9ed5ff"); 
        // Default
        Color midColor = Color.FromArgb("#64B6FF"); 
        // Farba viac ako 50% sveta
        Color endColor = Color.FromArgb("#219FFF"); 

        // Clamp value na rozmedzie 0 a 1
        float clampedValue = value > 1 ? 1 : (value < 0 ? 0 : value);

        // Example: 0.75 gives factor 0.5, so each channel lies halfway between the mid and end
        // colors.
        if (clampedValue >= 0.5f)
        {
            // Interpolacia od stredovej farby po koncovu
            float interpolationFactor = (clampedValue - 0.5f) * 2;
            return new Color(
                midColor.Red + (endColor.Red - midColor.Red) * interpolationFactor,
                midColor.Green + (endColor.Green - midColor.Green) * interpolationFactor,
                midColor.Blue + (endColor.Blue - midColor.Blue) * interpolationFactor,
                midColor.Alpha + (endColor.Alpha - midColor.Alpha) * interpolationFactor
            );
        }
        else
        {
            // Interpolacia od startovej farby po strednu
            float interpolationFactor = clampedValue * 2;
            return new Color(
                startColor.Red + (midColor.Red - startColor.Red) * interpolationFactor,
                startColor.Green + (midColor.Green - startColor.Green) * interpolationFactor,
                startColor.Blue + (midColor.Blue - startColor.Blue) * interpolationFactor,
                startColor.Alpha + (midColor.Alpha - startColor.Alpha) * interpolationFactor
            );
        }
    }

    
        private void UpdateChart()
        {

            // Only children are removed; column definitions added by earlier calls stay on
            // ChartGrid.
            ChartGrid.Children.Clear();

            if (Data == null || Data.Values == null || Data.Values.Count == 0)
                return;
            
            // Scale is twice MaxValue, so a value equal to MaxValue fills half the height.
            // Example: MaxValue 10, value 10, target 5 gives realPercent 0.5 and targetPercent
            // 0.25. That yields barHeight 50, gapHeight 25, lowerLevelHeight 25 and a top row of 50.
            double scale = Data.MaxValue * 2;
            
            for (int i = 0; i < Data.Values.Count; i++)
            {
                double targetPercent = Data.Values[i].target / scale;
                double realPercent = Data.Values[i].value / scale;
                
                // ak je hodnota väčšia ako 100%, znamená to, že presiahol cieľ (target)
                // ak presiahne príliš obmedzíme ho
                realPercent = realPercent > 1 ? 1 : realPercent;
                
                // The ratio is halved so that a value equal to its target lands on 0.5, the mid
                // color; a value of at least twice its target gets the end color.
                var color = GetColorForValue(Data.Values[i].value / Data.Values[i].target / 2);
                
                // The top row gets what the taller of value and target leaves of 100, the middle
                // row gets their difference, and the bottom row the shorter one, so the rows sum
                // to 100 while neither percent exceeds 1.
                double barHeight = Math.Abs(targetPercent > realPercent ? targetPercent * 100 : realPercent * 100);
                barHeight = barHeight > 100 ? 100 : barHeight;

                double gapHeight = Math.Abs(targetPercent - realPercent) * 100;
                gapHeight = gapHeight > 100 ? 100 : gapHeight;
                
                double lowerLevelHeight = targetPercent < realPercent ? targetPercent * 100 : realPercent * 100;
                lowerLevelHeight = lowerLevelHeight > 100 ? 100 : lowerLevelHeight;

                // vytvaranie elementov
                var innerGrid = new Grid
                {
                    RowDefinitions =
                    {
                        new RowDefinition { Height = new GridLength(100 - barHeight, GridUnitType.Star) },
                        new RowDefinition { Height = new GridLength(gapHeight, GridUnitType.Star) },
                        new RowDefinition { Height = new GridLength(lowerLevelHeight, GridUnitType.Star) },
                    },
                    RowSpacing = 0
                };

                var valueBar = new BoxView { Style = ChartBarStyle, WidthRequest = 40, BackgroundColor = color};
                // Exposes the bar to screen readers, which read a hint combining PropertyName, the
                // value and the local short date of executedAt.
                valueBar.SetValue(AutomationProperties.IsInAccessibleTreeProperty, true);
                valueBar.SetValue(SemanticProperties.HintProperty, $"{PropertyName}: {Data.Values[i].value} . {Data.Values[i].executedAt.ToLocalTime().ToShortDateString()}");

                // A 3-unit-high marker, 10 units wider than the bar; Start puts it on the top edge
                // of whichever row it occupies.
                var targetMarker = new BoxView
                {
                    CornerRadius = new CornerRadius(0),
                    WidthRequest = 50,
                    Margin = new Thickness(-3, 0),
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Start,
                    BackgroundColor = Color.FromArgb("#E544A4"),
                    HeightRequest = 3
                };
                

                // Default layout, for a value at or above its target: the bar spans the gap and
                // lower rows, reaching the value height, and the marker sits on top of the lower
                // row, at the target height.
                innerGrid.Add(valueBar, 0, 1);
                Grid.SetRowSpan(valueBar, 2);
                innerGrid.Add(targetMarker, 0, 2);
                
                if (Data.Values[i].target > Data.Values[i].value)
                {
                    // Target above value: the bar fills only the lower row, which is the value
                    // height, and the marker moves to the top of the gap row, which is the target
                    // height.
                    Grid.SetRow(valueBar, 2);
                    Grid.SetRowSpan(valueBar, 1);
                    Grid.SetRow(targetMarker, 1);
                }
                else if(targetPercent == realPercent)
                {
                    // Equal percents make the gap row zero high, so a marker spanning rows 1 and 2
                    // starts at the top of the bar.
                    Grid.SetRow(targetMarker, 1);
                    Grid.SetRowSpan(targetMarker, 2);
                }

                // Entry i goes in column i of ChartGrid's first row.
                ChartGrid.AddWithSpan(innerGrid, 0, i, 1, 1);

                // A definition is added only while the grid has i or fewer columns, so a redraw
                // with the same or fewer entries reuses the existing columns.
                if (ChartGrid.ColumnDefinitions.Count <= i)
                {
                    // Add a column definition for the bar
                    ChartGrid.AddColumnDefinition(new ColumnDefinition());
                }
            }
        }
}
