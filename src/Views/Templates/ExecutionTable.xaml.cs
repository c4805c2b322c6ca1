/*
 * Builds a read-only table of past executions from the bound Executions list, with a date column,
 * a row of column headers and one value column per recognised property. Assigning Executions calls
 * OnExecutionsChanged, which hands the list to UpdateTable. UpdateTable clears the table, creates
 * the columns through GenerateColumn, then adds one row per execution to every column through
 * AddValueLabel. The paramStacks map is shared by these methods, so a column must exist before
 * values can be added to it. Three scroll handlers keep the date column, the header row and the
 * data area lined up.
 */
using System.Globalization;
using PTM2.Utils;
using PTM2.Models;
using PTM2.Services;
using PTM2.Extensions;

namespace PTM2.Views.Templates;

public partial class ExecutionTable : ContentView
{
    /// <summary>
    /// The table is rebuilt only through propertyChanged, so adding items to the list already
    /// assigned does not refresh it; a different list must be assigned.
    /// </summary>
    public static BindableProperty ExecutionsProperty =
        BindableProperty.Create(nameof(Executions), typeof(List<ExecutionItem>), typeof(ExecutionTable), new List<ExecutionItem> {},
            defaultBindingMode: BindingMode.TwoWay, propertyChanged: OnExecutionsChanged);

    public List<ExecutionItem> Executions
    {
        get => (List<ExecutionItem>)GetValue(ExecutionsProperty);
        set => SetValue(ExecutionsProperty, value);
    }
    
    /// <summary>
    /// The cast is direct, so a value that is not a List&lt;ExecutionItem&gt; throws here; a null
    /// passes through, and UpdateTable then only clears the table.
    /// </summary>
    static void OnExecutionsChanged(BindableObject bindable, object oldValue, object newValue) {
        var executions = (List<ExecutionItem>) newValue;
        var table = bindable as ExecutionTable;
        table?.UpdateTable(executions);
    }
    public static BindableProperty ScopeBeginProperty =
        BindableProperty.Create(nameof(ScopeBegin), typeof(int), typeof(ExecutionTable), -1,
            defaultBindingMode: BindingMode.TwoWay);
    
    public int ScopeBegin
    {
        get => (int)GetValue(ScopeBeginProperty);
        set => SetValue(ScopeBeginProperty, value);
    }

    public static BindableProperty ScopeEndProperty =
        BindableProperty.Create(nameof(ScopeEnd), typeof(int), typeof(ExecutionTable), -1,
            defaultBindingMode: BindingMode.TwoWay);

    public int ScopeEnd
    {
        get => (int)GetValue(ScopeEndProperty);
        set => SetValue(ScopeEndProperty, value);
    }
    
    /// <summary>
    /// Keyed by property name, each entry is the vertical stack holding that column's value labels;
    /// AddValueLabel looks columns up here, and a name with no entry gets no label.
    /// </summary>
    private readonly Dictionary<string, StackLayout> paramStacks = new();
    /// <summary>
    /// Pairs each column's header label with its value stack; like paramStacks, it is emptied by
    /// ClearTable before the table is rebuilt.
    /// </summary>
    private readonly List<Equalizer> equalizers = [];
    
    /// <summary>
    /// The colour and font come from the application resources; with no current Application, the
    /// setters get null values.
    /// </summary>
    readonly Style paramHeaderStyle = new(typeof(Label))
    {
        Setters =
        {
            new Setter { Property = Label.TextColorProperty, Value = Application.Current?.Resources["AccentTextColor"] },
            new Setter { Property = Label.LineBreakModeProperty, Value = LineBreakMode.NoWrap },
            new Setter { Property = Label.FontFamilyProperty, Value = Application.Current?.Resources["Roboto-Medium"] },
            new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Start },
            new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Start }
        }
    };
    
    readonly Style ParamLblStyle = new(typeof(Label))
    {
        Setters =
        {
            new Setter { Property = Label.TextColorProperty, Value = Application.Current?.Resources["PrimaryTextColor"] },
            new Setter { Property = Label.LineBreakModeProperty, Value = LineBreakMode.NoWrap },
            new Setter { Property = Label.FontFamilyProperty, Value = Application.Current?.Resources["Roboto-Regular"] },
            new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Start },
            new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Start }
        }
    };
    
    private readonly LocaleService locale;
    /// <summary>
    /// Only these names ever become columns; "Time" is listed so that GenerateColumn also accepts
    /// the fixed time column.
    /// </summary>
    static readonly List<string> allowedProperties = ["Time", "repeats", "duration", "series", "weight"];
    public ExecutionTable()
    {
        InitializeComponent();
        this.locale = App.GetService<LocaleService>();
    }
    
    /// <summary>
    /// Adds a header label and an empty value stack for one property and returns true only when
    /// both were added. An ArgumentException raised in the block is logged and reported as false.
    /// </summary>
    bool GenerateColumn(string propertyName)
    {
        try {
            if (!allowedProperties.Contains(propertyName)) return false;
            
            var localizedValue = locale.Get("Results_"+propertyName);
            // The first header gets no left margin and every later one gets 10, with 10 on the
            // right for all: with Time first, Time gets (0,0,10,0) and repeats gets (10,0,10,0).
            var margin = new Thickness(ParamTitles.Children.Count == 0 ? 0 : 10, 0, 10, 0);
            
            var headerLabel = new Label
            {
                Text = localizedValue,
                Style = paramHeaderStyle,
                Margin = margin
            };
            ParamTitles.Children.Add(headerLabel);
        
            var propertyStack = new StackLayout
            {
                Spacing = 5,
                Orientation = StackOrientation.Vertical,
                Margin = margin
            };
            paramStacks.Add(propertyName, propertyStack);
            ParamData.Children.Add(propertyStack);
            
            equalizers.Add(new Equalizer(headerLabel, propertyStack));
            return true;
        }
        catch (ArgumentException) {
            DebugUtilities.DebugLog("No localization found for property: " + propertyName);
        }

        return false;
    }
    
    /// <summary>
    /// Works in two passes. The first pass creates every column. The second adds one label per
    /// execution to the date column and to every column, so all columns keep the same number of
    /// rows.
    /// </summary>
    private void UpdateTable(List<ExecutionItem> executions) {
        ClearTable();
            
        if (executions == null || executions.Count <= 0) return;
            
        // Holds the date of the previous row. A date is shown only when it differs from that
        // previous row: three executions on one day show the date, then "", then "".
        string? lastShownDate = null;
        
        // Keeps property names in the order they first appear across all executions, so each
        // column is created once and the rows are filled in header order.
        List<string> processedProperties = new List<string>();
        // Created first so that the time column sits leftmost, just after the dates.
        GenerateColumn("Time");
        for (var i = 0; i < executions.Count; i++)
        {
            var allPropertyNames = executions[i].GetAllPropertyNames();
            if (allPropertyNames == null || allPropertyNames.Count <= 0) continue;
            foreach (var propName in allPropertyNames)
            {
                if (!processedProperties.Contains(propName) && GenerateColumn(propName))
                {
                    processedProperties.Add(propName);
                }
            }
        }
         
        foreach (var exec in executions) {
            // ExecutedAt is Unix time converted to the device's local time zone, so the shown date
            // and time depend on the device's zone and culture.
            var execTime = TimeUtils.UnixTimeToDateTime(exec.ExecutedAt).ToLocalTime();
            var dateText = execTime.ToShortDateString();
            
            if (dateText != lastShownDate) {
                lastShownDate = dateText;
            }
            else {
                dateText = "";
            }
            
            // A label is added even when its text is empty, so the date column keeps one row per
            // execution.
            DateStack.Children.Add(new Label()
            {
                Text = dateText,
                Style = ParamLblStyle
            });

            if (paramStacks.TryGetValue("Time", out var timeStack))
            {
                timeStack.Children.Add(new Label{
                    Text = execTime.ToShortTimeString(),
                    Style = ParamLblStyle
                });
            }
            
            foreach (var propertyName in processedProperties)
            {
                // The count before this execution's value is added; the check after the switch
                // uses it to tell whether a value was added.
                var rows = paramStacks[propertyName].Children.Count;
                switch (propertyName) {
                    // A count of 0 is left out and ends up as an empty cell; series and duration
                    // are handled the same way.
                    case "repeats":
                        var repeats = exec.GetProperty<int>(propertyName);
                        if (repeats == 0) break;
                        AddValueLabel(propertyName, repeats);
                        break;
                    case "series":
                        var series = exec.GetProperty<int>(propertyName);
                        if (series == 0) break;
                        AddValueLabel(propertyName, series);
                        break;
                    case "duration":
                        var duration = exec.GetProperty<float>(propertyName);
                        if (duration == 0) break;
                        AddValueLabel(propertyName, duration);
                        break;
                    case "weight":
                        var weight = exec.GetProperty<string>(propertyName);
                        if (weight == null) break;
                        // The weight is shown as the original text with its unit, e.g. "12.5kg".
                        // It is added only when the text without the unit parses as a float, read
                        // with the invariant culture it was written with; other text gets the empty
                        // label below.
                        if (weight.Contains("kg")) {
                            if (float.TryParse(weight.Replace("kg", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                                AddValueLabel(propertyName, weight);
                        }
                        else if (weight.Contains("lb")) {
                            if (float.TryParse(weight.Replace("lb", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                                AddValueLabel(propertyName, weight);
                        }
                        break;
                }

                // A value left out above gets an empty label, so the values below it stay beside
                // their own date.
                if (paramStacks[propertyName].Children.Count == rows)
                    AddValueLabel(propertyName, "");
            }
        }
    }

    /// <summary>
    /// Returns false and adds nothing when no column exists for the property; every caller here
    /// ignores the result. A null value gives a label with null text.
    /// </summary>
    private bool AddValueLabel<T>(string property, T value) {
        if (paramStacks.TryGetValue(property, out var stack)) {
            stack.Children.Add(new Label{
                Text = value?.ToString(),
                Style = ParamLblStyle,
            });
            return true;
        }
        return false;
    }
    
    /// <summary>
    /// Must run before a rebuild, because GenerateColumn adds to paramStacks and would otherwise
    /// meet keys that are already there.
    /// </summary>
    private void ClearTable()
    {
        paramStacks.Clear();
        equalizers.Clear();
        
        DateStack.Children.Clear();
        ParamTitles.Children.Clear();
        ParamData.Children.Clear();
    }

    /// <summary>
    /// Vertical scrolling of the date column is copied to the data area without animation. The
    /// check stops an echo, since the copied scroll raises the other view's event with positions
    /// that already match.
    /// </summary>
    void DateScrolled(object sender, ScrolledEventArgs e) {
        if (e.ScrollY != ParamDataScroll.ScrollY) {
            ParamDataScroll.ScrollToAsync(ParamDataScroll.ScrollX, e.ScrollY, false);
        }
    }

    /// <summary>
    /// Horizontal scrolling of the header row moves the data area, keeping the columns under their
    /// headers.
    /// </summary>
    void ParamTitleScrolled(object sender, ScrolledEventArgs e) {
        if (e.ScrollX != ParamDataScroll.ScrollX) {
            ParamDataScroll.ScrollToAsync(e.ScrollX, ParamDataScroll.ScrollY, false);
        }
    }
    
    /// <summary>
    /// The data area drives both of the other views: its vertical position goes to the date column
    /// and its horizontal position goes to the header row.
    /// </summary>
    void ParamDataScrolled(object sender, ScrolledEventArgs e) {
        if (e.ScrollY != DateScrollView.ScrollY) {
            DateScrollView.ScrollToAsync(DateScrollView.ScrollX, e.ScrollY, false);
        }
        
        if (e.ScrollX != ParamTitleScroll.ScrollX) {
            ParamTitleScroll.ScrollToAsync(e.ScrollX, ParamTitleScroll.ScrollY, false);
        }
    }
}
