// Stands in for the phone's operating system: its screen, shown as text, and touch input given as
// typed commands.
using System.Collections;
using System.Globalization;

namespace Phone
{
    /// <summary>
    /// Prints the page on top with its interactive elements numbered, and acts on them.
    /// </summary>
    sealed class Screen(Window window, List<Alert> alerts, Notifications notifications)
    {
        public const string Help = "Commands: tap N | type N text | toggle N | pick N index | back | menu | alert yes|no|<choice> | remind | wait S | show | quit";

        /// <summary>A list item that a tap selects.</summary>
        private sealed record ListItem(SelectableItemsView List, object Item);

        private readonly List<object> _targets = new();
        private Page? _shownPage;
        private Alert? _shownAlert;

        /// <summary>The top modal page, else the navigation stack's top; a flyout shows its menu
        /// when opened, else its detail.</summary>
        public Page CurrentPage
        {
            get
            {
                var modals = window.Page!.Navigation.ModalStack;
                return Top(modals.Count > 0 ? modals[^1] : window.Page!);
            }
        }

        private Alert? PendingAlert
        {
            get { lock (alerts) return alerts.FirstOrDefault(); }
        }

        /// <summary>True when another page or dialog is up than the one last shown.</summary>
        public bool Changed => CurrentPage != _shownPage || PendingAlert != _shownAlert;

        private static Page Top(Page page) => page switch
        {
            FlyoutPage f => Top(f.IsPresented ? f.Flyout : f.Detail),
            NavigationPage n when n.CurrentPage != null => Top(n.CurrentPage),
            _ => page,
        };

        public void Show()
        {
            _targets.Clear();
            _shownPage = CurrentPage;
            _shownAlert = PendingAlert;
            var lines = new List<string>();
            Walk(_shownPage, lines);
            Console.WriteLine($"==== {_shownPage.Title} ({_shownPage.GetType().Name}) ====");
            lines.ForEach(Console.WriteLine);
            if (_shownAlert != null)
                Console.WriteLine("---- Alert (answer: alert yes|no|<choice>) ----\n" + _shownAlert.Text);
            Console.WriteLine("====");
        }

        private string Number(object target)
        {
            _targets.Add(target);
            return $"[{_targets.Count}] ";
        }

        private void Walk(Element? element, List<string> lines)
        {
            if (element == null || element is VisualElement { IsVisible: false })
                return;

            if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault(t => t.Command != null) is { } tap)
            {
                Group(tap, lines, inner => WalkInside(element, inner));
                return;
            }
            WalkInside(element, lines);
        }

        private void WalkInside(Element element, List<string> lines)
        {
            string disabled = element is VisualElement { IsEnabled: false } ? " (disabled)" : "";
            switch (element)
            {
                case ContentPage page:
                    Walk(page.Content, lines);
                    break;
                case Label label:
                    var text = label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;
                    if (!string.IsNullOrWhiteSpace(text))
                        lines.Add(text);
                    break;
                case Button button:
                    lines.Add($"{Number(button)}<{button.Text}>{disabled}");
                    break;
                case ImageButton button:
                    lines.Add($"{Number(button)}<image button {Source(button.Source)}>{disabled}");
                    break;
                case Entry entry:
                    lines.Add($"{Number(entry)}{entry.Placeholder}: [{(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}]{disabled}");
                    break;
                case Editor editor:
                    lines.Add($"{Number(editor)}{editor.Placeholder}: [{editor.Text}]{disabled}");
                    break;
                case Switch toggle:
                    lines.Add($"{Number(toggle)}switch {(toggle.IsToggled ? "ON" : "off")}{disabled}");
                    break;
                case CheckBox check:
                    lines.Add($"{Number(check)}[{(check.IsChecked ? "x" : " ")}]{disabled}");
                    break;
                case Picker picker:
                    lines.Add($"{Number(picker)}{picker.Title}: {picker.SelectedItem ?? "-"}{disabled}  (pick from: "
                        + string.Join(", ", picker.Items.Select((item, i) => $"{i} {item}")) + ")");
                    break;
                case DatePicker date:
                    lines.Add($"{Number(date)}date {date.Date:d}{disabled} (type a date)");
                    break;
                case TimePicker time:
                    lines.Add($"{Number(time)}time {time.Time:hh\\:mm}{disabled} (type hh:mm)");
                    break;
                case ActivityIndicator busy:
                    if (busy.IsRunning)
                        lines.Add("(busy...)");
                    break;
                case Image image:
                    if (Source(image.Source) is { Length: > 0 } source)
                        lines.Add($"(image {source})");
                    break;
                case WebView web:
                    lines.Add($"(web view {(web.Source as UrlWebViewSource)?.Url ?? web.Source?.GetType().Name})");
                    break;
                case PTM2.Views.Templates.BarChart chart:
                    foreach (var bar in chart.Data?.Values ?? [])
                        lines.Add($"(bar {chart.PropertyName} {bar.value} / target {bar.target}, {bar.executedAt.ToLocalTime():d})");
                    break;
                case ZXing.Net.Maui.Controls.BarcodeGeneratorView code:
                    lines.Add($"(QR code: {code.Value})");
                    break;
                case RefreshView refresh:
                    if (refresh.Command != null)
                        lines.Add($"{Number(refresh)}<pull to refresh>{(refresh.IsRefreshing ? " (refreshing)" : "")}");
                    Walk(refresh.Content, lines);
                    break;
                case ItemsView items:
                    WalkItems(items, lines);
                    break;
                case Layout layout:
                    // What a screen reader says for a group that shows no text (e.g. an image tile).
                    if (SemanticProperties.GetDescription(layout) is { Length: > 0 } description
                        && !layout.GetVisualTreeDescendants().OfType<Label>().Any())
                        lines.Add(description);
                    foreach (var child in layout.Children)
                        Walk(child as Element, lines);
                    break;
                case ScrollView scroll:
                    Walk(scroll.Content, lines);
                    break;
                case Border border:
                    Walk(border.Content, lines);
                    break;
                case ContentView content:
                    Walk(content.Content, lines);
                    break;
            }
        }

        private void WalkItems(ItemsView view, List<string> lines)
        {
            var structured = view as StructuredItemsView;
            WalkHeaderFooter(view, structured?.Header, lines);
            var items = view.ItemsSource?.Cast<object>().ToList() ?? [];
            if (items.Count == 0)
                WalkHeaderFooter(view, view.EmptyView, lines);

            var groups = view as GroupableItemsView;
            foreach (var item in items)
            {
                if (groups?.IsGrouped == true)
                {
                    Group(null, lines, inner => Walk(Create(groups.GroupHeaderTemplate, item, view), inner), "# ");
                    foreach (var child in (IEnumerable)item)
                        WalkItem(view, child, lines);
                }
                else
                {
                    WalkItem(view, item, lines);
                }
            }
            WalkHeaderFooter(view, structured?.Footer, lines);
        }

        private void WalkItem(ItemsView view, object item, List<string> lines)
        {
            object? target = view is SelectableItemsView { SelectionMode: not SelectionMode.None } list ? new ListItem(list, item) : null;
            // Each item's template content is built anew for every item on every Show. A phone's
            // list builds views only for the items on screen and reuses them.
            var content = Create(view.ItemTemplate, item, view);
            Group(target, lines, inner =>
            {
                if (content != null)
                    Walk(content, inner);
                else
                    inner.Add(item.ToString() ?? "");
            }, "- ");
        }

        /// <summary>A header, footer or empty view placed under its list, which gives it the
        /// list's binding context as a phone's list does.</summary>
        private void WalkHeaderFooter(ItemsView view, object? headerOrFooter, List<string> lines)
        {
            if (headerOrFooter is Element element)
            {
                element.Parent ??= view;
                Walk(element, lines);
            }
            else if (headerOrFooter != null)
                lines.Add(headerOrFooter.ToString() ?? "");
        }

        /// <summary>
        /// An item's or a tap area's texts go on one line after its number; when it holds
        /// numbered elements of its own they follow, indented.
        /// </summary>
        private void Group(object? target, List<string> lines, Action<List<string>> walk, string bullet = "")
        {
            string head = target != null ? Number(target) + "> " : bullet;
            int before = _targets.Count;
            var inner = new List<string>();
            walk(inner);
            if (_targets.Count == before)
                lines.Add(head + string.Join(" | ", inner));
            else
            {
                lines.Add(head);
                lines.AddRange(inner.Select(line => "    " + line));
            }
        }

        /// <summary>A list's template content for one item, bound to it and placed under the list
        /// so bindings to the list's ancestors resolve.</summary>
        private static View? Create(DataTemplate? template, object item, ItemsView view)
        {
            if (template is DataTemplateSelector selector)
                template = selector.SelectTemplate(item, view);
            if (template?.CreateContent() is not View content)
                return null;
            content.BindingContext = item;
            content.Parent = view;
            return content;
        }

        private static string? Source(ImageSource? source) => source switch
        {
            FileImageSource file => Path.GetFileName(file.File),
            UriImageSource uri => uri.Uri?.ToString(),
            _ => null,
        };

        /// <summary>Runs one command; false for quit. <paramref name="wait"/> is set by wait S.</summary>
        public bool Execute(string line, ref TimeSpan wait)
        {
            var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            var command = words.ElementAtOrDefault(0);
            var target = int.TryParse(words.ElementAtOrDefault(1), out int n) && n >= 1 && n <= _targets.Count ? _targets[n - 1] : null;
            var rest = words.Length > 2 ? words[2] : "";
            switch (command)
            {
                case null or "show":
                    break;
                case "quit":
                    return false;
                case "wait" when double.TryParse(words.ElementAtOrDefault(1), NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds):
                    wait = TimeSpan.FromSeconds(seconds);
                    break;
                case "back":
                    if (!((IWindow)window).BackButtonClicked())
                        Console.WriteLine("(back not handled: the phone would close the app)");
                    break;
                case "menu":
                    if (window.Page is FlyoutPage flyout)
                        flyout.IsPresented = true;
                    else
                        Console.WriteLine("(this page has no menu)");
                    break;
                case "alert":
                    Answer(words.Length > 1 ? string.Join(' ', words[1..]) : "yes");
                    break;
                case "remind":
                    if (!notifications.FireNext())
                        Console.WriteLine("(no reminder is scheduled)");
                    break;
                case "tap" or "type" or "toggle" or "pick" when target == null:
                    Console.WriteLine($"(no element {words.ElementAtOrDefault(1)} on this page)");
                    break;
                case "tap" or "type" or "toggle" or "pick" when target is VisualElement { IsEnabled: false }:
                    Console.WriteLine("(that element is disabled)");
                    break;
                case "tap":
                    Tap(target!);
                    break;
                case "toggle":
                    Tap(target!);
                    break;
                case "type":
                    Type(target!, rest);
                    break;
                case "pick" when target is Picker picker && int.TryParse(rest, out int index) && index >= 0 && index < picker.Items.Count:
                    picker.SelectedIndex = index;
                    break;
                default:
                    Console.WriteLine(Help);
                    break;
            }
            return true;
        }

        private void Answer(string given)
        {
            var alert = PendingAlert;
            if (alert == null)
            {
                Console.WriteLine("(no alert is open)");
                return;
            }
            var (ok, value) = alert.Answer(given);
            if (!ok)
            {
                Console.WriteLine("(answer with yes, no or one of the choices)");
                return;
            }
            lock (alerts)
                alerts.Remove(alert);
            alert.Result.SetResult(value);
        }

        private static void Tap(object target)
        {
            switch (target)
            {
                case Button button:
                    ((IButtonController)button).SendClicked();
                    break;
                case ImageButton button:
                    ((IButtonController)button).SendClicked();
                    break;
                case TapGestureRecognizer { Command: { } command } tap when command.CanExecute(tap.CommandParameter):
                    // Only the command runs; a touch on a phone goes through the recognizer, which
                    // also raises its Tapped event. When a view has several recognizers, this acts
                    // on just the first one that has a command.
                    command.Execute(tap.CommandParameter);
                    break;
                case ListItem { List.SelectionMode: SelectionMode.Multiple } item:
                    // On a phone, tapping an item that is already selected in a list that allows
                    // several selections deselects it. Here a tap only adds the item, so nothing
                    // is ever deselected this way.
                    item.List.SelectedItems.Add(item.Item);
                    break;
                case ListItem item:
                    item.List.SelectedItem = item.Item;
                    break;
                case RefreshView refresh:
                    refresh.IsRefreshing = true;
                    break;
                case Switch toggle:
                    toggle.IsToggled = !toggle.IsToggled;
                    break;
                case CheckBox check:
                    check.IsChecked = !check.IsChecked;
                    break;
                default:
                    Console.WriteLine("(use type or pick for that element)");
                    break;
            }
        }

        private static void Type(object target, string text)
        {
            switch (target)
            {
                case InputView input:
                    // The whole text is set in one step, so TextChanged fires once rather than
                    // once per keystroke. Completed, which a phone raises when typing is finished,
                    // is never raised.
                    input.Text = text;
                    break;
                case TimePicker time when TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var value):
                    time.Time = value;
                    break;
                case DatePicker date when DateTime.TryParse(text, CultureInfo.CurrentCulture, out var value):
                    date.Date = value;
                    break;
                default:
                    Console.WriteLine("(type into an entry, a time (hh:mm) or a date)");
                    break;
            }
        }
    }
}
