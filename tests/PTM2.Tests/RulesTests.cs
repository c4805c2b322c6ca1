using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;
using PTM2.Backends.Bellato;
using PTM2.Models;
using PTM2.Services;
using PTM2.Utils;
using Xunit;

namespace PTM2.Tests
{
    public class RulesTests
    {
        class XmlHandler(string xml) : HttpMessageHandler
        {
            public int Calls;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Calls++;
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(xml, Encoding.UTF8, "application/xml")
                });
            }
        }

        static PTExercise Exercise(string id, float timesPerWeek, float timesPerDay = 1)
        {
            var exercise = new PTExercise { Id = id };
            exercise.TimesPerWeek.DefaultNumberValue = timesPerWeek;
            exercise.TimesPerDay.DefaultNumberValue = timesPerDay;
            return exercise;
        }

        [Fact]
        public async Task ProgramCacheIsEncryptedWithTheAccountKey()
        {
            const string xml = "<PTSet><HEADER/></PTSet>";
            var handler = new XmlHandler(xml);
            var client = new HttpClient(handler);
            var options = Options.Create(new BellatoApiConfig { Gateways = { [ApiRegion.Row] = "127.0.0.1:9" } });
            var api = new BellatoApi(client, new SettingsService(new SQLiteDB()), new DownloadService(client), options);
            var guid = Guid.NewGuid().ToString();

            var first = await api.DownloadProgram(ApiRegion.Row, guid, "account-1", CancellationToken.None);
            var cacheFile = Path.Combine(DownloadService.ContentPath, guid, Crypto.HashMd5(guid) + ".dat");
            Assert.Equal(xml, first!.Xml);
            Assert.DoesNotContain("PTSet", Encoding.UTF8.GetString(File.ReadAllBytes(cacheFile)));

            var cached = await api.DownloadProgram(ApiRegion.Row, guid, "account-1", CancellationToken.None);
            Assert.Equal(xml, cached!.Xml);
            Assert.Equal(1, handler.Calls);
            await Assert.ThrowsAnyAsync<CryptographicException>(() => api.DownloadProgram(ApiRegion.Row, guid, "account-2", CancellationToken.None));
        }

        [Fact]
        public void TimesPerWeekSpreadsOverFixedDaysUnlessTheDayHasValues()
        {
            var exercise = Exercise("e", 3);
            var planned = Enum.GetValues<DayOfWeek>().Where(exercise.IsPlannedForWeekDay);
            Assert.Equal([DayOfWeek.Monday, DayOfWeek.Wednesday, DayOfWeek.Friday], planned);

            exercise.RepeatsPerDay[DayOfWeek.Tuesday] = 10;
            Assert.True(exercise.IsPlannedForWeekDay(DayOfWeek.Tuesday));

            exercise.TimesPerDay[DayOfWeek.Tuesday] = 0;
            Assert.False(exercise.IsPlannedForWeekDay(DayOfWeek.Tuesday));
            Assert.True(Exercise("daily", 7).IsPlannedForWeekDay(DayOfWeek.Sunday));
        }

        [Fact]
        public void CompletionRateCountsEachPlannedDayUpToItsTimesPerDay()
        {
            var db = new SQLiteDB();
            var stats = new StatisticsService(db);
            // Monday 2026-11-02 to Sunday 2026-11-08: daily, twice a day.
            var monday = new DateTime(2026, 11, 2);
            var exercise = Exercise(Guid.NewGuid().ToString(), 7, 2);
            var program = new PTProgram { StartDate = monday, Exercises = [exercise] };
            void Done(DateTime at) => db.SaveOrUpdateExecution(new ExecutionItem
            {
                ExerciseId = exercise.Id,
                ExecutedAt = TimeUtils.DateTimeToUnixTimestamp(at)
            });

            Done(monday.AddHours(9));
            Done(monday.AddHours(18));
            Done(monday.AddDays(1).AddHours(9));
            for (int i = 0; i < 5; i++)
                Done(monday.AddDays(2).AddHours(9 + i));

            var result = stats.GetStatistics(program, monday, monday.AddDays(6).EndOfDay());

            // 1 + 0.5 + 1 (capped) out of 7 planned days.
            Assert.Equal(2.5 / 7, result.ProgramCompletionRate, 3);
        }
    }
}
