using System.Diagnostics;
using System.Text;
using PTM2.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PTM2.Tests
{
    /// <summary>
    /// Runs the app on the phone stand-in with typed commands, as a person would, and returns what
    /// the phone showed.
    /// </summary>
    public class PhoneRun
    {
        static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

        public static string StubDll(string project) => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "../../../../../stubs", project, "bin", Configuration, "net10.0", project + ".dll"));

        /// <summary>
        /// From the landing page: read and accept the terms, continue to LoginView.
        /// </summary>
        public static readonly string[] ToLogin = ["tap 3", "toggle 1", "tap 2", "tap 5"];

        /// <summary>
        /// From the landing page: log in with e-mail and password.
        /// </summary>
        public static string[] Login(string email, string password) =>
            [.. ToLogin, "type 1 " + email, "type 2 " + password, "tap 3"];

        /// <summary>
        /// The phone's data folder, where the app keeps its database and programs.
        /// </summary>
        public string Home { get; } = Directory.CreateTempSubdirectory("ptm2-phone-").FullName;

        /// <summary>
        /// The phone's language and region (LANG).
        /// </summary>
        public string Lang { get; init; } = "en_US.UTF-8";

        /// <summary>
        /// Reads (or writes) the app's database in the phone's data folder.
        /// </summary>
        public T InHome<T>(Func<SQLiteDB, T> read)
        {
            var home = Environment.GetEnvironmentVariable("HOME");
            Environment.SetEnvironmentVariable("HOME", Home);
            try { return read(new SQLiteDB()); }
            finally { Environment.SetEnvironmentVariable("HOME", home); }
        }

        /// <summary>
        /// The phone's process, pointed at the server stand-in (at url instead, when given).
        /// </summary>
        public ProcessStartInfo StartInfo(string? url = null)
        {
            var start = new ProcessStartInfo("dotnet", [StubDll("Phone")])
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.Environment["PTM2_HOME"] = Home;
            start.Environment["LANG"] = Lang;
            if (PtmServer.Current is { } server)
            {
                url ??= server.Url;
                start.Environment["SSL_CERT_FILE"] = server.CertFile;
                start.Environment["PHONE_SERVER"] = url;
                start.Environment["PTM2_PtmApi__Servers__0__Url"] = url + "/row";
                start.Environment["PTM2_PtmApi__Servers__1__Url"] = url + "/usa";
                start.Environment["PTM2_Bellato__Gateways__Row"] = server.Gateway;
                start.Environment["PTM2_Bellato__Gateways__Usa"] = server.Gateway;
            }
            return start;
        }

        public string Run(params string[] commands)
        {
            var start = StartInfo();
            using var phone = Process.Start(start)!;
            var error = phone.StandardError.ReadToEndAsync();
            phone.StandardInput.Write(string.Join("\n", commands) + "\n");
            phone.StandardInput.Close();
            var output = phone.StandardOutput.ReadToEndAsync();
            if (!phone.WaitForExit(180_000))
                phone.Kill(true);
            return output.Result + error.Result;
        }

        /// <summary>
        /// Runs the phone as Run does, against the server at url (the fixture's unless given), in
        /// stages: a stage's commands are sent, the page is shown again until it holds the stage's
        /// text, then the stage's action runs (the phone waits for its next command meanwhile).
        /// The last stage's commands end the input.
        /// </summary>
        public string Drive(string? url, params (string[] Commands, string Shows, Action? Then)[] stages)
        {
            var start = StartInfo(url);
            start.RedirectStandardError = false;
            using var process = Process.Start(start)!;
            var output = new StringBuilder();
            int echoed = 0, sent = 0;
            for (int stage = 0; stage < stages.Length; stage++)
            {
                var (commands, shows, then) = stages[stage];
                process.StandardInput.Write(string.Join("\n", commands) + "\n");
                process.StandardInput.Flush();
                sent += commands.Length;
                if (stage == stages.Length - 1)
                    break;
                // Each command is echoed as it is taken; the page shown after it ends with "====".
                int shown = 0;
                string page = "";
                while (true)
                {
                    string? line = process.StandardOutput.ReadLine();
                    Assert.NotNull(line);
                    output.AppendLine(line);
                    if (line.StartsWith("> "))
                        echoed++;
                    page = line.StartsWith("> ") ? "" : page + line + "\n";
                    if (echoed < sent || line != "====")
                        continue;
                    if (page.Contains(shows))
                        break;
                    Assert.True(++shown < 100, "not shown: " + shows);
                    process.StandardInput.Write("show\n");
                    process.StandardInput.Flush();
                    sent++;
                }
                then?.Invoke();
            }
            process.StandardInput.Close();
            output.Append(process.StandardOutput.ReadToEnd());
            if (!process.WaitForExit(180_000))
                process.Kill(true);
            return output.ToString();
        }

        /// <summary>
        /// The last page shown, from its header line on.
        /// </summary>
        public static string LastPage(string output) => output[(output.LastIndexOf("\n==== ") + 1)..];
    }

    /// <summary>
    /// The server stand-in on free ports of 127.0.0.1, with its sample data, for one test class.
    /// </summary>
    public sealed class PtmServer : IDisposable
    {
        public static PtmServer? Current { get; private set; }
        public string CertFile { get; } = Path.Combine(Directory.CreateTempSubdirectory("ptm2-server-").FullName, "ptmserver.crt");
        public string Url { get; }
        public string Gateway { get; }
        private readonly Process _server;
        private readonly PtmServer? _previous = Current;

        static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static bool Listening(int port)
        {
            try
            {
                using var client = new System.Net.Sockets.TcpClient("127.0.0.1", port);
                return true;
            }
            catch (System.Net.Sockets.SocketException)
            {
                return false;
            }
        }

        public PtmServer()
        {
            int http = FreePort(), https = FreePort();
            Url = $"http://127.0.0.1:{http}";
            Gateway = $"127.0.0.1:{https}";
            var start = new ProcessStartInfo("dotnet", [PhoneRun.StubDll("PtmServer"), "--CertFile", CertFile,
                "--HttpPort", http.ToString(), "--HttpsPort", https.ToString()])
            {
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(PhoneRun.StubDll("PtmServer"))
            };
            _server = Process.Start(start)!;
            _server.OutputDataReceived += (_, e) => { lock (Output) Output.Add(e.Data ?? ""); };
            _server.BeginOutputReadLine();
            var until = DateTime.Now.AddSeconds(60);
            // The certificate is written before the server listens.
            while (!File.Exists(CertFile) || new FileInfo(CertFile).Length == 0 || !Listening(http))
            {
                Assert.False(_server.HasExited || DateTime.Now > until, "the server stand-in did not start");
                Thread.Sleep(200);
            }
            Current = this;
        }

        /// <summary>
        /// A server stand-in of a test's own, with one of its settings (PTMSERVER_name) changed.
        /// </summary>
        public static PtmServer With(string name, string value)
        {
            Environment.SetEnvironmentVariable("PTMSERVER_" + name, value);
            try { return new PtmServer(); }
            finally { Environment.SetEnvironmentVariable("PTMSERVER_" + name, null); }
        }

        /// <summary>
        /// A password grant at the rest-of-world server: the access token, or null when refused.
        /// </summary>
        public string? Token(string email, string password)
        {
            using var client = new HttpClient();
            var body = new StringContent($"grant_type=password&username={Uri.EscapeDataString(email)}&password={password}&client_id=x");
            var response = client.PostAsync(Url + "/row/api/v2/token", body).Result;
            return response.IsSuccessStatusCode
                ? System.Text.Json.JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement.GetProperty("access_token").GetString()
                : null;
        }

        /// <summary>
        /// What the server printed (mails among it).
        /// </summary>
        public List<string> Output { get; } = [];

        public void Dispose()
        {
            _server.Kill(true);
            _server.WaitForExit();
            Current = _previous;
        }
    }
}
