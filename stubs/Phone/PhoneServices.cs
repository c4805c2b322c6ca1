// Stands in for the phone's operating system: the services a phone gives the app (dialogs,
// app info, mail, browser, display, notifications) and the BankID app installed on the phone.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Maui.Controls.Internals;
using PTM2.Models;
using PTM2.Services;

namespace Phone
{
    /// <summary>
    /// A dialog the app is showing; it stays until the user answers it with the alert command.
    /// </summary>
    sealed class Alert
    {
        public required string Text { get; init; }
        /// <summary>The dialog's result for what the user typed; Ok is false when it fits no answer.</summary>
        public required Func<string, (bool Ok, string? Value)> Answer { get; init; }
        public TaskCompletionSource<string?> Result { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// The dialogs shown, oldest first, and the registration of everything the phone supplies.
    /// </summary>
    sealed class PhoneServices(MainLoop loop)
    {
        public List<Alert> Alerts { get; } = new();

        public Notifications Notifications { get; } = new(loop);

        public void Register(MauiAppBuilder builder)
        {
            var services = builder.Services;
            // The app's settings may be pointed elsewhere for a run, e.g. PTM2_PtmApi__Servers__0__Url.
            builder.Configuration.AddEnvironmentVariables("PTM2_");
            services.AddSingleton<IDispatcherProvider>(loop);
#pragma warning disable CS0612
            DependencyService.RegisterSingleton<IFontNamedSizeService>(new FontSizes());
#pragma warning restore CS0612
            services.AddSingleton<IAppInfo>(new PhoneAppInfo());
            services.AddSingleton<IEmail>(new MailApp());
            services.AddSingleton<ILauncher>(new BrowserApp());
            services.AddSingleton<IBrowser>(new BrowserApp());
            services.AddSingleton<IDeviceDisplay>(new Display());
            services.AddSingleton<IReminderService>(Notifications);
            services.AddSingleton<IAuthAppService>(new BankIdApp());
            services.AddSingleton(new HttpClient(new Network()));

            services.AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>("Microsoft.Maui.Controls.DisplayAlert", (_, _) =>
                async (_, a) => await Show($"{a.Title}\n{a.Message}", [a.Accept, a.Cancel],
                    given => given == "yes" ? (true, a.Accept ?? a.Cancel) : given == "no" ? (true, a.Cancel) : null) is { } r && r == a.Accept);

            services.AddKeyedSingleton<Func<Page, ActionSheetArguments, Task<string?>>>("Microsoft.Maui.Controls.DisplayActionSheet", (_, _) =>
                (_, a) =>
                {
                    var buttons = a.Buttons.ToList();
                    return Show(a.Title + "\n" + string.Join("\n", buttons.Select((b, i) => $"{i + 1}: {b}")), [a.Destruction, a.Cancel],
                        given => given == "no" ? (true, a.Cancel)
                            : int.TryParse(given, out int i) && i >= 1 && i <= buttons.Count ? (true, buttons[i - 1]) : null);
                });

            services.AddKeyedSingleton<Func<Page, PromptArguments, Task<string?>>>("Microsoft.Maui.Controls.DisplayPrompt", (_, _) =>
                (_, a) => Show($"{a.Title}\n{a.Message}\n(alert <text> answers, alert no cancels)", [a.Accept, a.Cancel],
                    given => given == "no" ? (true, null) : (true, given)));
        }

        /// <param name="answer">Maps what the user typed to the dialog's result; null when it
        /// names none, and then a button's own text is taken.</param>
        private Task<string?> Show(string text, string?[] buttons, Func<string, (bool, string?)?> answer)
        {
            var alert = new Alert
            {
                Text = text.Trim() + "\n" + string.Join("  ", buttons.Where(b => !string.IsNullOrEmpty(b)).Select(b => $"[{b}]")),
                Answer = given => answer(given)
                    ?? (buttons.FirstOrDefault(b => string.Equals(b, given, StringComparison.OrdinalIgnoreCase)) is { } b ? (true, b) : (false, null)),
            };
            lock (Alerts)
                Alerts.Add(alert);
            return alert.Result.Task;
        }
    }

    /// <summary>
    /// The phone's network: counts the app's requests under way, so the phone waits for their
    /// answers before it takes the next command.
    /// </summary>
    sealed class Network() : DelegatingHandler(new HttpClientHandler())
    {
        private static int _inFlight;

        public static bool Busy => Volatile.Read(ref _inFlight) > 0;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref _inFlight);
            try
            {
                return await base.SendAsync(request, cancellationToken);
            }
            finally
            {
                Interlocked.Decrement(ref _inFlight);
            }
        }
    }

#pragma warning disable CS0612 // The named sizes the app's XAML uses are obsolete, still served by this service.
    /// <summary>The phone's text sizes for named sizes (Small, Medium, ...).</summary>
    sealed class FontSizes : IFontNamedSizeService
    {
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small or NamedSize.Header => 14,
            NamedSize.Caption => 12,
            NamedSize.Medium or NamedSize.Body or NamedSize.Subtitle => 16,
            NamedSize.Large => 22,
            NamedSize.Title => 24,
            _ => 14,
        };
    }
#pragma warning restore CS0612

    sealed class PhoneAppInfo : IAppInfo
    {
        private static readonly Version AppVersion = typeof(PTM2.App).Assembly.GetName().Version!;

        public string PackageName => "PTM2";
        public string Name => "PTM2";
        public string VersionString => AppVersion.ToString(3);
        public Version Version => AppVersion;
        public string BuildString => AppVersion.Revision.ToString();
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;

        public void ShowSettingsUI() => Console.WriteLine("*** The phone opens the app's system settings.");
    }

    /// <summary>The mail app: shows the composed message.</summary>
    sealed class MailApp : IEmail
    {
        public bool IsComposeSupported => true;

        public Task ComposeAsync(EmailMessage? message)
        {
            Console.WriteLine($"*** Mail app, new message\nTo: {string.Join(", ", message?.To ?? [])}\nSubject: {message?.Subject}\n{message?.Body}");
            return Task.CompletedTask;
        }
    }

    /// <summary>The browser and the launcher of other apps: shows what is opened.</summary>
    sealed class BrowserApp : IBrowser, ILauncher
    {
        public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => Open(uri.ToString());
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
        public Task<bool> OpenAsync(Uri uri) => Open(uri.ToString());
        public Task<bool> OpenAsync(OpenFileRequest request) => Open(request.File?.FullPath);
        public Task<bool> TryOpenAsync(Uri uri) => Open(uri.ToString());

        private static Task<bool> Open(string? what)
        {
            Console.WriteLine($"*** Opened: {what}");
            return Task.FromResult(true);
        }
    }

    /// <summary>A 1080 x 2400 screen at density 3 (360 x 800 units).</summary>
    sealed class Display : IDeviceDisplay
    {
        public bool KeepScreenOn { get; set; }
        public DisplayInfo MainDisplayInfo { get; } = new(1080, 2400, 3, DisplayOrientation.Portrait, DisplayRotation.Rotation0);
        public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
    }

    /// <summary>
    /// Local notifications: keeps the scheduled reminders, shows each when due and hands it to the
    /// app (ReminderReceived). FireNext shows the earliest one now, so a run need not wait for it.
    /// </summary>
    sealed class Notifications(MainLoop loop) : IReminderService
    {
        private readonly Dictionary<Timer, Reminder> _scheduled = new();

        public event EventHandler<ReminderEventArgs>? ReminderReceived;

        public bool ScheduleReminder(Reminder reminder)
        {
            var due = reminder.EventTime - DateTime.Now;
            Timer? timer = null;
            lock (_scheduled)
            {
                timer = new Timer(_ => loop.Dispatch(() => Fire(timer!)));
                _scheduled[timer] = reminder;
                timer.Change(due > TimeSpan.Zero ? due : TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            }
            Console.WriteLine($"(phone: reminder scheduled for {reminder.EventTime:g}, {reminder.Badge} pending)");
            return true;
        }

        public void ClearReminders()
        {
            lock (_scheduled)
            {
                foreach (var timer in _scheduled.Keys)
                    timer.Dispose();
                _scheduled.Clear();
            }
            Console.WriteLine("(phone: reminders cleared)");
        }

        /// <summary>Fires the earliest scheduled reminder now; false when none is scheduled.</summary>
        public bool FireNext()
        {
            Timer? timer;
            lock (_scheduled)
                timer = _scheduled.OrderBy(x => x.Value.EventTime).Select(x => x.Key).FirstOrDefault();
            if (timer != null)
                Fire(timer);
            return timer != null;
        }

        public void ReceiveNotification(ReminderNotification notification)
            => ReminderReceived?.Invoke(this, new ReminderEventArgs { Notification = notification });

        public Task<bool> CheckPermissions() => Task.FromResult(true);

        private void Fire(Timer timer)
        {
            Reminder? reminder;
            lock (_scheduled)
            {
                if (!_scheduled.Remove(timer, out reminder))
                    return;
            }
            timer.Dispose();
            Console.WriteLine($"*** Notification {reminder.EventTime:t}: {reminder.Title}\n{reminder.Text}" + (reminder.Badge > 0 ? $" ({reminder.Badge})" : ""));
            ReceiveNotification(new ReminderNotification { Title = reminder.Title, Text = reminder.Text, Badge = reminder.Badge });
        }
    }

    /// <summary>
    /// The BankID app on this phone: installed unless PHONE_BANKID_APP=0. Launched, it has the user
    /// sign the order at the server stand-in (PHONE_SERVER, default http://127.0.0.1:5080) as the
    /// person PHONE_PERSONAL_NUMBER (when unset the server picks one).
    /// </summary>
    sealed class BankIdApp : IAuthAppService
    {
        private static readonly string Server = Environment.GetEnvironmentVariable("PHONE_SERVER") ?? "http://127.0.0.1:5080";
        private static readonly string? PersonalNumber = Environment.GetEnvironmentVariable("PHONE_PERSONAL_NUMBER");
        private static readonly HttpClient Http = new();

        public bool AppExists() => Environment.GetEnvironmentVariable("PHONE_BANKID_APP") != "0";

        public bool LaunchApp(string autoStartToken)
        {
            if (!AppExists())
                return false;
            Console.WriteLine("*** BankID app opened: the user signs.");
            _ = Sign(autoStartToken);
            return true;
        }

        /// <summary>The user opens the order, then after a moment enters the PIN.</summary>
        private static async Task Sign(string autoStartToken)
        {
            var order = $"{Server}/bankid/approve?autoStartToken={Uri.EscapeDataString(autoStartToken)}";
            try
            {
                await Http.PostAsync(order + "&step=sign", null);
                await Task.Delay(TimeSpan.FromSeconds(2));
                var response = await Http.PostAsync(order + (PersonalNumber != null ? "&personalNumber=" + Uri.EscapeDataString(PersonalNumber) : ""), null);
                Console.WriteLine($"(BankID app: {(await response.Content.ReadAsStringAsync()).Trim()})");
            }
            catch (HttpRequestException e)
            {
                Console.WriteLine("(BankID app: " + e.Message + ")");
            }
        }
    }
}
