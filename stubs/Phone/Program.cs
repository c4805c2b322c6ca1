// Stands in for the phone's operating system: gives PTM2 its private data folder, starts it as a
// phone does, and runs its main thread, showing each page as text and taking typed commands from
// the keyboard, a file or a pipe.
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;

namespace Phone
{
    public static class Program
    {
        public static int Main()
        {
            // The app's own folder, which is its home on a phone (the app keeps its database and
            // programs in the user profile folder).
            var home = Environment.GetEnvironmentVariable("PTM2_HOME")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "PTM2");
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);

            // The phone's language and region: the user's locale (LANG), else English (United States).
            if (CultureInfo.CurrentCulture.Name == "")
            {
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("en-US");
                CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.DefaultThreadCurrentCulture;
            }

            var loop = new MainLoop();
            SynchronizationContext.SetSynchronizationContext(loop);
            var phone = new PhoneServices(loop);

            var mauiApp = PTM2.MauiProgram.CreateMauiApp(phone.Register);
            var context = new MauiContext(mauiApp.Services);
            var app = mauiApp.Services.GetRequiredService<IApplication>();
            app.Handler = WithContext(new AppHandler(), context);
            var window = (Window)app.CreateWindow(new ActivationState(context));
            window.Handler = WithContext(new PhoneWindowHandler(), context);

            // Every page shown in the window gets a handler, so it navigates and shows alerts.
            window.DescendantAdded += (_, e) => GiveHandler(e.Element, context);
            GiveHandler(window.Page!, context);
            foreach (var element in window.Page!.GetVisualTreeDescendants().OfType<Element>())
                GiveHandler(element, context);

            ((IWindow)window).Created();
            ((IWindow)window).Activated();

            var screen = new Screen(window, phone.Alerts, phone.Notifications);
            Console.WriteLine(Screen.Help);
            return Run(loop, screen);
        }

        /// <summary>
        /// The main thread: runs the app's work; once it has been idle a moment after a command, with
        /// no request of the app under way, shows the page and takes the next command. A new page or
        /// alert is shown when it comes.
        /// </summary>
        private static int Run(MainLoop loop, Screen screen)
        {
            var next = new SemaphoreSlim(0);
            bool ended = false, showDue = true;
            var waitUntil = DateTime.MinValue;

            var input = new Thread(() =>
            {
                string? line;
                do
                {
                    next.Wait();
                    if (!Console.IsInputRedirected)
                        Console.Write("> ");
                    line = Console.ReadLine();
                    if (line != null && Console.IsInputRedirected)
                        Console.WriteLine("> " + line);
                    loop.Dispatch(() =>
                    {
                        var wait = TimeSpan.Zero;
                        showDue = true;
                        ended = line == null || !screen.Execute(line, ref wait);
                        waitUntil = DateTime.Now + wait;
                    });
                }
                while (line != null);
            }) { IsBackground = true };
            input.Start();

            while (true)
            {
                if (loop.RunOne(TimeSpan.FromMilliseconds(300)) || DateTime.Now < waitUntil || Network.Busy)
                    continue;
                if (ended)
                    return 0;
                if (showDue || screen.Changed)
                    screen.Show();
                if (showDue)
                {
                    showDue = false;
                    next.Release();
                }
            }
        }

        private static T WithContext<T>(T handler, IMauiContext context) where T : IElementHandler
        {
            handler.SetMauiContext(context);
            return handler;
        }

        private static void GiveHandler(Element element, IMauiContext context)
        {
            if (element is Page { Handler: null } page)
                page.Handler = WithContext(new PageHandler(), context);
        }
    }
}
