/*
 * Tests the exercise and program pages end to end on the sample data, and tests the rules under
 * them on the API class directly. ProgramTests share one server fixture and log Anna in with
 * Login. OwnServerProgramTests start servers of their own, either to take the server away mid-test
 * or to run it on an edited copy of the data. ProgramRulesTests need no server at all: a fake HTTP
 * handler answers every request with a fixed status, and the program XML is read from the
 * PtmServer program's data folder. KneeProgramGuid and ServerExecutions are reused across the
 * classes.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Options;
using PTM2.Backends.Bellato;
using PTM2.Models;
using PTM2.Services;
using PTM2.Utils;
using Xunit;

namespace PTM2.Tests
{
    /// <summary>
    /// The main page, today's exercises, exercise details and programs on the sample data: anna@example.com with a current and an ended program.
    /// </summary>
    public class ProgramTests(PtmServer server) : IClassFixture<PtmServer>
    {
        /// <summary>
        /// The knee program's id; both the cached program folder and the sample program XML file
        /// are named after it.
        /// </summary>
        public const string KneeProgramGuid = "5d0c3b8e-2f6a-4b71-9c3d-7e1a2b4c6d80";

        /// <summary>
        /// Anna's login followed by a wait; the other classes reuse it to reach her exercise list.
        /// </summary>
        public static readonly string[] Login = [.. PhoneRun.Login("anna@example.com", "Passw0rd!"), "wait 5"];

        /// <summary>What the server holds of Anna's executions, as JSON.</summary>
        public static string ServerExecutions(PtmServer server)
        {
            // Gets a fresh token from the server for Anna, so this call does not depend on any
            // phone's stored session.
            using var client = new HttpClient();
            client.DefaultRequestHeaders.Authorization = new("Bearer", server.Token("anna@example.com", "Passw0rd!"));
            return client.GetStringAsync(server.Url + "/row/api/v1/execution").Result;
        }


        [Fact]
        public void MenuOpensEachPageComposesTheSupportMailAndShowsTheVersion()
        {
            // Opens the menu entries in turn. Entry 5 needs its alert confirmed, and entry 1
            // returns to today's exercises, which is checked as the last page.
            var output = new PhoneRun().Run([.. Login, "menu", "tap 2", "menu", "tap 3", "menu", "tap 4",
                "menu", "tap 5", "alert yes", "menu", "tap 1"]);

            Assert.Contains("==== Menu (FlyoutMenuView) ====", output);
            Assert.Contains("1.0.0", output);
            Assert.Contains("(ProgramView) ====", output);
            Assert.Contains("(SettingsView) ====", output);
            Assert.Contains("(AccountView) ====", output);
            Assert.Contains("*** Mail app, new message\nTo: support@example.com", output);
            Assert.Contains("(ExerciseView) ====", PhoneRun.LastPage(output));
        }

        [Fact]
        public void TodaysExercisesComeFromTheDownloadedEncryptedProgramAndOpenTheirDetails()
        {
            var phone = new PhoneRun();
            var output = phone.Run([.. Login, "tap 1", "wait 2", "tap 2"]);

            // Only the output between the last two taps is the list page, so these assertions
            // never see text from the details page.
            var list = output[output.LastIndexOf("> tap 1")..output.LastIndexOf("> tap 2")];
            Assert.Contains("==== Anna Andersson (ExerciseView) ====", list);
            Assert.Contains("# Next", list);
            Assert.Contains("| Squats | Knee and arm strength | 10 repeats", list);
            Assert.Contains("| Biceps curl | Knee and arm strength |", list);
            // Arm circles belongs to the shoulder program, which does not run today in the
            // unchanged data, so it must not be listed.
            Assert.DoesNotContain("Arm circles", list);
            Assert.Contains("(ExerciseDetailsView) ====", PhoneRun.LastPage(output));

            // The downloaded program is cached in the program's folder, in a file named by the MD5
            // hash of its id. The raw bytes must not contain the marker text in plain form, yet
            // decrypting them with ChaCha20 and the given key yields the program.
            var dir = Path.Combine(phone.Home, "programs", KneeProgramGuid);
            var cache = File.ReadAllBytes(Path.Combine(dir, Crypto.HashMd5(KneeProgramGuid) + ".dat"));
            Assert.DoesNotContain("PRINTOUT", Encoding.UTF8.GetString(cache));
            Assert.Contains("Knee and arm strength", Crypto.ChaCha20Decrypt(cache, "7b3e1f0a-4c2d-4e8b-9a61-2f5d8c0b3a11"));
            // At least five images were downloaded into the image folder next to the cached file.
            Assert.True(Directory.GetFiles(Path.Combine(dir, "image")).Length >= 5);
        }

        [Fact]
        public void ExerciseDetailsShowTheExerciseAndMarkingDoneSavesAndPostsIt()
        {
            var phone = new PhoneRun();
            // Programs > first program > Squats; close the notes, open the info link, next, previous,
            // mark done with 9 repeats.
            var output = phone.Run([.. Login, "menu", "tap 2", "tap 1", "tap 1", "tap 8", "tap 3", "tap 5", "tap 3",
                "tap 4", "type 8 9", "tap 10"]);

            // The output must show the notes, the day's instruction with its numbers in bold, the
            // opened info link, and the second exercise's page with its linked plank text.
            Assert.Contains("Warm up for five minutes before the exercises.", output);
            Assert.Contains("Do <b>10</b> repetitions in <b>3</b> sets, 2 times a day.", output);
            Assert.Contains("*** Opened: https://127.0.0.1:", output);
            Assert.Contains("==== Biceps curl (ExerciseDetailsView) ====\nExercise 2/2", output);
            Assert.Contains("hold the plank for 30 seconds, 3 times.", output);
            Assert.Contains("[1] <Open link>", output);
            // The mark-done popup fills fields 8 and 9 with the day's targets, 10 repeats and 3
            // sets; "type 8 9" then changes the repeats to 9.
            var popup = output[output.LastIndexOf("> tap 4")..output.LastIndexOf("> type 8")];
            Assert.Contains("Repeats\n[8] : [10]\nSets\n[9] : [3]", popup);
            // After saving, a reminder is scheduled and the Biceps curl page is shown again.
            var saved = output[output.LastIndexOf("> tap 10")..];
            Assert.Contains("(phone: reminder scheduled", saved);
            Assert.Contains("==== Biceps curl (ExerciseDetailsView) ====", saved);

            // The saved execution is found by its 9 repeats. It must carry an id, and the server's
            // list of Anna's executions must hold that same id.
            var stored = phone.InHome(db => db.GetStoredExecutions()).Single(e => e.Properties.Contains("\"repeats\": 9"));
            Assert.NotNull(stored.Id);
            Assert.Contains($"\"id\":\"{stored.Id}\"", ServerExecutions(server));
        }

        [Fact]
        public void ProgramsAreGroupedByOrganizationWithOldOnesOnRequestAndOpenTheirExercises()
        {
            // Tap 4 on the programs page adds the old programs; then the first program and its
            // first exercise are opened.
            var output = new PhoneRun().Run([.. Login, "menu", "tap 2", "tap 4", "tap 1", "tap 1"]);

            // Slicing at the taps separates the list shown before old programs are included from
            // the one shown after. Shoulder mobility must appear only in the second.
            var current = output[output.LastIndexOf("> tap 2")..output.LastIndexOf("> tap 4")];
            Assert.Contains("# From Riverside Physio Clinic", current);
            Assert.DoesNotContain("Shoulder mobility", current);
            var all = output[output.LastIndexOf("> tap 4")..];
            Assert.Contains("# From City Hospital Rehabilitation", all);
            Assert.Contains("Shoulder mobility", all);
            // Program details begin with an image line, and list the organization and the creator
            // before the start date.
            Assert.Contains("==== Knee and arm strength (ProgramDetailsView) ====\n(image ", all);
            Assert.Contains("Organization\nRiverside Physio Clinic\nCreated by\nJane Smith, physiotherapist\nStart date", all);
            Assert.Contains("==== Squats (ExerciseDetailsView) ====", PhoneRun.LastPage(output));
        }
    }

    /// <summary>
    /// Runs that start their own server stand-in: offline use, and changed data.
    /// </summary>
    public class OwnServerProgramTests
    {
        static int FreePort()
        {
            // Binding to port 0 lets the system choose a free loopback port. Stopping the listener
            // at once leaves nothing listening there, so later connections to that port are
            // refused.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void OfflineTheStoredSessionOpensCachedProgramsAndADoneExerciseIsPostedWhenTheServerIsBack()
        {
            var phone = new PhoneRun();
            // This server lives only through the login; after it is disposed, the phone keeps the
            // stored session and the cached programs.
            using (new PtmServer())
                phone.Run(ProgramTests.Login);

            // The server is gone: the phone's addresses lead to a closed port.
            string dead = "127.0.0.1:" + FreePort();
            // Both API servers and both gateways are pointed at the dead port through environment
            // variables. These variables apply to the whole process, so the finally block clears
            // them even if the run throws.
            string[] keys = ["PTM2_PtmApi__Servers__0__Url", "PTM2_PtmApi__Servers__1__Url", "PTM2_Bellato__Gateways__Row", "PTM2_Bellato__Gateways__Usa"];
            string[] values = [$"http://{dead}/row", $"http://{dead}/usa", dead, dead];
            for (int i = 0; i < keys.Length; i++) Environment.SetEnvironmentVariable(keys[i], values[i]);
            string offline;
            // Follows the same route as the online details test but saves 11 repeats, so this
            // execution can be told apart on the server later.
            try { offline = phone.Run("menu", "tap 2", "tap 1", "tap 1", "tap 8", "tap 4", "type 8 11", "tap 10"); }
            finally { foreach (var key in keys) Environment.SetEnvironmentVariable(key, null); }

            // The output before the first menu tap is the start page; finding the exercise list
            // there shows that the stored session opened the cached programs without any server.
            Assert.Contains("(ExerciseView) ====", offline[..offline.IndexOf("> menu")]);
            Assert.Contains("==== Squats (ExerciseDetailsView) ====", offline);
            Assert.Contains("==== Biceps curl (ExerciseDetailsView) ====", offline[offline.LastIndexOf("> tap 10")..]);
            // The done exercise is kept on the phone as its single unsynced execution.
            Assert.Single(phone.InHome(db => db.GetNonSynchedLocalExecutions()));

            // A restarted stand-in has forgotten the session, so the app asks for a login; the next
            // sync posts the kept exercise.
            using var server = new PtmServer();
            // After this login, the unsynced list must be empty and the server must list the
            // execution with 11 repeats.
            var back = phone.Run("wait 3", "toggle 4", "tap 5", "type 1 anna@example.com", "type 2 Passw0rd!", "tap 3", "wait 3");

            Assert.Contains("(ExerciseView) ====", PhoneRun.LastPage(back));
            Assert.Empty(phone.InHome(db => db.GetNonSynchedLocalExecutions()));
            var items = System.Text.Json.JsonDocument.Parse(ProgramTests.ServerExecutions(server)).RootElement.GetProperty("items");
            Assert.Contains(items.EnumerateArray(), e => e.GetProperty("properties").GetString()!.Contains("\"repeats\": 11"));
        }

        /// <summary>A copy of the sample data, to change for a server stand-in of a test's own.</summary>
        static string CopyOfData()
        {
            // Copies every file of the PtmServer program's data folder, subfolders included, into
            // a new temporary folder under the same relative paths. A test can then edit the copy
            // and start a server on it with PtmServer.With("Data", ...).
            var data = Directory.CreateTempSubdirectory("ptm2-data-").FullName;
            var source = Path.Combine(Path.GetDirectoryName(PhoneRun.StubDll("PtmServer"))!, "data");
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(data, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target);
            }
            return data;
        }

        [Fact]
        public void MarkingDoneAfterMovingToAnotherProgramsExerciseRecordsThatProgram()
        {
            // Changed data: Anna's shoulder program runs too, so today's list holds both programs.
            var data = CopyOfData();
            var users = Path.Combine(data, "users.json");
            // The replacement moves the shoulder program's range in users.json from one that lies
            // wholly below zero to one that contains zero, so the program counts as running. If
            // the text is not found exactly as written, nothing changes.
            File.WriteAllText(users, File.ReadAllText(users).Replace("\"from\": -50, \"to\": -23", "\"from\": -7, \"to\": 35"));
            using var server = PtmServer.With("Data", data);
            var phone = new PhoneRun();

            // Biceps curl (knee program): close the notes, mark done and save; the page moves on to
            // Arm circles (shoulder program): mark done and save.
            var output = phone.Run([.. ProgramTests.Login, "tap 3", "tap 8", "tap 4", "tap 12", "tap 4", "tap 8", "wait 1"]);

            Assert.Contains("==== Arm circles (ExerciseDetailsView) ====", output);
            const string shoulder = "a91f6e27-3c84-4d2b-8e5f-1b7c9d0e2f43";
            var stored = phone.InHome(db => db.GetStoredExecutions());
            // Executions whose id starts with "ex-" are left out; null ids stay, since their
            // comparison with true fails. The rest must be the two saved in this run: first the
            // knee program's, then the shoulder program's.
            Assert.Equal([ProgramTests.KneeProgramGuid, shoulder], stored.Where(e => e.Id?.StartsWith("ex-") != true).Select(e => e.ProgramId));
            var items = System.Text.Json.JsonDocument.Parse(ProgramTests.ServerExecutions(server)).RootElement.GetProperty("items").EnumerateArray();
            // On the server, each execution of B201 must carry the shoulder program's id, not the
            // id of the program whose exercise the user came from.
            Assert.All(items.Where(e => e.GetProperty("exerciseId").GetString() == "B201"), e => Assert.Equal(shoulder, e.GetProperty("programId").GetString()));
        }

        [Fact]
        public void WithNothingDueTodayTheListTellsTheNextExerciseDate()
        {
            // Changed data: Squats and Biceps curl are planned on tomorrow's weekday only (once any
            // weekday has a value, days without one count as not planned).
            var data = CopyOfData();
            var tomorrow = DateTime.Now.AddDays(1);
            // Maps a weekday to the XML's column index, 1 to 7 with Monday as 1. DayOfWeek puts
            // Sunday at 0, so Sunday becomes 7. For example, a Sunday tomorrow gives column 7, and
            // a Wednesday gives column 3.
            int Column(DayOfWeek day) => day == DayOfWeek.Sunday ? 7 : (int)day;
            // Builds seven DATAFIELD elements for one exercise, with NumericValue 1 in tomorrow's
            // column and 0 in all the others.
            string Zeros(string id) => string.Concat(Enumerable.Range(1, 7).Select(c =>
                $"<DATAFIELD ID=\"{id}.1\" ColumnIndex=\"{c}\" Type=\"0.5\" UnitId=\"0.6\" NumericValue=\"{(c == Column(tomorrow.DayOfWeek) ? 1 : 0)}\" />"));
            var xmlFile = Path.Combine(data, "programs", ProgramTests.KneeProgramGuid + ".xml");
            var xml = File.ReadAllText(xmlFile);
            // The A101 fields go before the first closing DATAFIELDS tag. The second search starts
            // at A102's id in the already changed text, so the first insertion cannot shift its
            // position.
            int first = xml.IndexOf("</DATAFIELDS>");
            xml = xml[..first] + Zeros("A101") + xml[first..];
            int second = xml.IndexOf("</DATAFIELDS>", xml.IndexOf("ID=\"A102\""));
            File.WriteAllText(xmlFile, xml[..second] + Zeros("A102") + xml[second..]);

            string output;
            using (PtmServer.With("Data", data))
                output = new PhoneRun().Run(ProgramTests.Login);

            var page = PhoneRun.LastPage(output);
            Assert.StartsWith("==== No exercises (ExerciseView) ====", page);
            // With nothing due today, the page names tomorrow's date, month/day/year without
            // leading zeros.
            Assert.Contains($"All done for today. Your next exercises are on {tomorrow:M/d/yyyy}.", page);
        }
    }

    /// <summary>
    /// Rules the program pages rest on: reading a PTSet, and a program the gateway no longer has.
    /// </summary>
    public class ProgramRulesTests
    {
        class StatusHandler(HttpStatusCode status) : HttpMessageHandler
        {
            /// <summary>
            /// Answers every request with the given status and no content, so the API class runs
            /// without any network.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
                Task.FromResult(new HttpResponseMessage(status));
        }

        static BellatoApi Api(HttpStatusCode status)
        {
            var client = new HttpClient(new StatusHandler(status));
            // Only the Row region gets a gateway address; no request ever leaves the process,
            // because the handler answers them all.
            var options = Options.Create(new BellatoApiConfig { Gateways = { [ApiRegion.Row] = "127.0.0.1:9" } });
            return new BellatoApi(client, new SettingsService(new SQLiteDB()), new DownloadService(client), options);
        }

        static PTProgramData Sample(bool startDayColumns = false)
        {
            var file = Path.Combine(Path.GetDirectoryName(PhoneRun.StubDll("PtmServer"))!, "data", "programs", ProgramTests.KneeProgramGuid + ".xml");
            // Fills the gateway placeholder with the same host that the returned PTProgramData
            // carries.
            var xml = File.ReadAllText(file).Replace("{{GATEWAY}}", "https://127.0.0.1:9/PT_IntegrationService/api/PTSet");
            // The start-day setting stands on an indented line of its own.
            if (startDayColumns)
                xml = xml.Replace("<appSettings><add key=\"TON.Diary.DiaryLblType\" value=\"0\" />",
                    "<appSettings>\n    <add key=\"TON.Diary.DiaryLblType\" value=\"1\" />\n  ");
            return new PTProgramData { Guid = ProgramTests.KneeProgramGuid, Host = "https://127.0.0.1:9/PT_IntegrationService/api/PTSet", Xml = xml };
        }

        [Fact]
        public async Task ProcessXmlProgramReadsHeaderValuesPerWeekdayPlaceholdersLinksNotesAndTheLinkedGroup()
        {
            var api = Api(HttpStatusCode.NotFound);
            // A fixed Wednesday, so the start-day mode below has a known weekday to count columns
            // from.
            var wednesday = new DateTime(2026, 12, 2);
            var program = (await api.ProcessXmlProgram(Sample(), wednesday, ApiRegion.Row, CancellationToken.None))!;

            Assert.Equal(("Knee and arm strength", "Anna Andersson", "Riverside Physio Clinic", 42),
                (program.Title, program.RecipientName, program.OrganizationName, program.DurationInDays));
            Assert.Equal(["Warm up for five minutes before the exercises. Stop if your knee hurts."], program.Notes);
            Assert.Equal(["A101", "A102"], program.Exercises.Select(e => e.Id));

            var squats = program.Exercises[0];
            // Squats are done twice on Friday, and the HTML description puts the day's repeats,
            // sets and times in bold.
            Assert.Equal(2, squats.TimesPerDay[DayOfWeek.Friday]);
            Assert.Contains("Do <b>10</b> repetitions in <b>3</b> sets, 2 times a day.", squats.GetHtmlDescriptionForDay(DayOfWeek.Friday));
            Assert.Equal([ResourceType.InfoLink], squats.Links.Select(l => l.Type));
            Assert.Equal(2, squats.Images.Count);

            var curl = program.Exercises[1];
            // Repeats and weights differ between weekdays and the weekend: 12 against 15 repeats,
            // and 5 against 6.5 kg.
            Assert.Equal((12f, 15f, 5f, 6.5f), (curl.RepeatsPerDay[DayOfWeek.Monday], curl.RepeatsPerDay[DayOfWeek.Sunday],
                curl.WeightsPerDay[DayOfWeek.Friday], curl.WeightsPerDay[DayOfWeek.Saturday]));
            Assert.True(curl.HasEvidenceLink);
            // A103 is linked to the curl, and its plank text joins the curl's Sunday description.
            Assert.Equal(["A103"], curl.LinkedExercises.Select(e => e.Id));
            Assert.Equal(2, curl.Images.Count);
            var description = curl.GetLinkedExerciseDescriptionForDay(DayOfWeek.Sunday);
            Assert.Contains("Hold a 6.5 kg dumbbell and bend the elbow 15 times.", description);
            Assert.Contains("hold the plank for 30 seconds, 3 times.", description);

            // Columns counted from the start day: column 6 (the higher values) falls on the Monday.
            var fromStart = (await api.ProcessXmlProgram(Sample(true), wednesday, ApiRegion.Row, CancellationToken.None))!;
            // With Wednesday as column 1, column 6 falls on Monday and column 4 on Saturday. So
            // the 15 repeats move to Monday, and Saturday gets the 12 from a lower column.
            Assert.Equal((15f, 12f), (fromStart.Exercises[1].RepeatsPerDay[DayOfWeek.Monday], fromStart.Exercises[1].RepeatsPerDay[DayOfWeek.Saturday]));
        }

        [Fact]
        public async Task AProgramTheGatewayNoLongerHasIsSkippedAndNotCached()
        {
            var guid = Guid.NewGuid().ToString();
            // A Gone answer makes DownloadProgram return null, and because the guid is fresh, the
            // missing folder shows that nothing was cached for it.
            Assert.Null(await Api(HttpStatusCode.Gone).DownloadProgram(ApiRegion.Row, guid, "key", CancellationToken.None));
            Assert.False(Directory.Exists(Path.Combine(DownloadService.ContentPath, guid)));
        }
    }
}
