/*
 * Renders a bindable list of exercise resources as underlined, tappable link rows. Assigning
 * LinkList fires a static change callback that rebuilds the rows inside LinkStack. Tapping a row
 * sends its link text through a command that opens it in the default browser.
 */
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using System.Collections.Generic;
using System.Windows.Input;
using PTM2.Backends.Bellato;

namespace PTM2.Views.Templates;

public partial class ExerciseLinkList : ContentView
{
    public static readonly BindableProperty LinkListProperty =
        BindableProperty.Create(nameof(LinkList), typeof(List<ExerciseResource>), typeof(ExerciseLinkList), default(List<ExerciseResource>), propertyChanged: OnLinkListChanged);

    public List<ExerciseResource> LinkList
    {
        get => (List<ExerciseResource>)GetValue(LinkListProperty);
        set => SetValue(LinkListProperty, value);
    }

    private static void OnLinkListChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is ExerciseLinkList control)
            control.UpdateLinkList();
    }

    private void UpdateLinkList()
    {
        // Clearing first makes each new list replace the old rows rather than add to them. A null
        // or empty list leaves the stack empty.
        LinkStack.Children.Clear();
        if (LinkList is not null && LinkList.Count > 0)
        {
            foreach (var link in LinkList)
            {
                var sl = new StackLayout { Orientation = StackOrientation.Horizontal };
                sl.Children.Add(new Label
                {
                    Text = link.ResourceLink ?? "",
                    TextColor = Color.FromArgb("#004EFF"),
                    TextDecorations = TextDecorations.Underline,
                    LineBreakMode = LineBreakMode.TailTruncation
                });
                // The gesture sits on the whole row, so a tap anywhere in it passes ResourceLink,
                // which may be null, to OnLinkTapped.
                sl.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = LinkTapped,
                    CommandParameter = link.ResourceLink
                });
                LinkStack.Children.Add(sl);
            }
        }
    }

    public ExerciseLinkList()
    {
        InitializeComponent();
        // Each row stores this command instance when it is built, so it must exist before any rows
        // are built.
        LinkTapped = new Command<string>(OnLinkTapped);
    }

    private void OnLinkTapped(string? url)
    {
        // Null or blank links are ignored. The open task is discarded, so its result and errors
        // are never observed here.
        if (!string.IsNullOrWhiteSpace(url))
            _ = Browser.Default.OpenAsync(url);
    }

    ICommand LinkTapped { get; set; }
}
