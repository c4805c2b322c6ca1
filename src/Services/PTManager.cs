/*
 * Keeps the user's in-memory programs and execution history in step with the server and the local
 * SQLite store. ParseProgramsFromMetaDataAsync is the shared path for offline start and fresh
 * metadata. It downloads and parses each program through BellatoApi, merges it into User.Programs
 * and applies the metadata dates. It then drops programs no longer listed and broadcasts a
 * ProgramsDownloadedMessage. SynchronizeExecutions merges server executions into the database
 * before rebuilding User.ExecutionList. The statistics methods read User.Programs through
 * StatisticsService.
 */
using PTM2.Backends.Bellato;
using PTM2.Backends.PtmApi;
using PTM2.Messages;
using PTM2.Models;
using PTM2.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CommunityToolkit.Mvvm.Messaging;
using System.Threading.Tasks;

namespace PTM2.Services
{
    public class PTManager
    {
        private readonly SQLiteDB _db;
        private readonly BellatoApi _bellatoApi;
        private readonly PtmApi _ptmApi;
        private readonly StatisticsService _stats;
        private readonly DownloadService _downloads;
        private readonly AccountManager _account;

        public PTManager(SQLiteDB db,
                         BellatoApi bellatoApi,
                         PtmApi ptmApi,
                         StatisticsService stats,
                         DownloadService downloads,
                         AccountManager account)
        {
            _db = db;
            _bellatoApi = bellatoApi;
            _ptmApi = ptmApi;
            _stats = stats;
            _downloads = downloads;
            _account = account;

            User = new PTUser();
        }

        public ApiRegion Region => _account.Current.AccountRegion;
        /// <summary>
        /// Read on each use, so after an account change the next download uses the new account
        /// without rebuilding this object.
        /// </summary>
        private string EncryptionKey => _account.Current.Identifier;

        /// <summary>
        /// Created empty in the constructor and filled by the sync and parse methods; the re-sort
        /// in AddOrUpdateProgram replaces its Programs list with a new one.
        /// </summary>
        public PTUser User { get; private set; }

        /// <summary>
        /// Loads local XML Programs files and makes the app operational
        /// (Parts of this are performed in Offline Mode as well)
        /// </summary>
        public async Task LoadOfflinePrograms()
        {
            // The token source is local and nothing else holds it, so nothing cancels this run.
            var cancellationTokenSource = new CancellationTokenSource();
            // The stored metadata rows take the place of a server list here, so
            // CheckForInvalidatedPrograms keeps exactly the programs stored last time.
            var offlinePrograms = _db.GetOfflinePrograms();
            await ParseProgramsFromMetaDataAsync(offlinePrograms, cancellationTokenSource.Token);
        }

        public async Task SynchronizeExecutions()
        {
            // 1. Download latest executions from server
            var serverExecutions = await _ptmApi.GetExecution();

            // A null answer means no server data and only local rows are used. Otherwise missing
            // server rows are inserted first and User.ExecutionList is rebuilt from the database,
            // so it holds both sets. Rows with a null Id are posted last.
            if (serverExecutions != null)
            {
                // 2. Merge Server + Local Executions
                _db.SynchronizeExecutionListWithDb(serverExecutions);

                // 6. Store Merged Executions
                User.ExecutionList = new ExecutionList
                {
                    Items = _db.GetStoredExecutions() ?? new List<ExecutionItem>(),
                    LastModified = TimeUtils.DateTimeToUnixTimestamp(DateTime.UtcNow),
                };

                // 3. Determine delta Local <-> Server
                var list = _db.GetNonSynchedLocalExecutions();

                // 4. POST delta local -> server
                if (list.Count > 0)
                {
                    await _ptmApi.PostExecution(new ExecutionList { Items = list });
                }
            }
            else
            {
                // 5. Use local executions as user.ExecutionList
                var localExecutions = _db.GetStoredExecutions();
                // LastModified records when this in-memory list was built, not a server time.
                User.ExecutionList = new ExecutionList
                {
                    Items = localExecutions ?? new List<ExecutionItem>(),
                    LastModified = TimeUtils.DateTimeToUnixTimestamp(DateTime.UtcNow),
                };
            }
        }

        /// <summary>
        /// True only when every program that has not ended reaches a rate of 1.0 for today, and
        /// also true for an empty list. A program whose exercises have no day planned today gets
        /// rate 0 from GetStatistics, so it makes the result false.
        /// </summary>
        public bool AreDailyExercisesDone()
        {
            var date = DateTime.Today;
            if (User != null)
            {

                foreach (PTProgram p in User.Programs)
                {
                    if (!p.HasEnded)
                    {
                        var stats = _stats.GetStatistics(p, date, date.EndOfDay());
                        if (stats.ProgramCompletionRate < 1.0)
                            return false;
                    }
                }
                return true;
            }

            return false;
        }

        public void RefreshAllStats()
        {
            foreach (var program in User.ActivePrograms)
            {
                // Example: a program that ended yesterday is measured to the end of yesterday,
                // while a running one is measured to the end of today.
                var endDate = DateTime.Now.Date < program.EndDate.Date ? DateTime.Now.EndOfDay() : program.EndDate.EndOfDay();
                var stats = _stats.GetStatistics(program, program.StartDate, endDate);
                program.CompletionRate = stats.ProgramCompletionRate;

                foreach (var exercise in program.Exercises)
                {
                    // This lookup cannot miss because GetStatistics adds an entry for each
                    // exercise of the program; the value is NaN when the exercise has no planned
                    // day in the range.
                    exercise.CompletionRate = stats.ExerciseCompletionRates[exercise];
                }
            }
        }

        public async Task ParseProgramsFromMetaDataAsync(ProgramMetaData[] programs, CancellationToken cancellationToken)
        {
            foreach (var prog in programs)
            {
                var xmlProgram = await _bellatoApi.DownloadProgram(Region, prog.Guid, EncryptionKey, cancellationToken);

                // A failed download is skipped and leaves any existing copy of that program
                // unchanged.
                if (xmlProgram == null)
                {
                    DebugUtilities.DebugLog("Received invalid program XML. Ignoring.");
                    continue;
                }

                // Checked only after a download returns; returning here also skips the metadata
                // dates, the purge and the message.
                if (cancellationToken.IsCancellationRequested)
                    return;

                var program = await _bellatoApi.ProcessXmlProgram(xmlProgram, prog.StartDate, Region, cancellationToken);
                AddOrUpdateProgram(program);
            }

            // Waits for DownloadService before the metadata dates are written and the content of
            // dropped programs is deleted.
            await _downloads.WaitDownloadsToFinish();
            WriteMetaDataToProgram(programs);

            // Removes any local program whose Guid is not in this list, so an empty list removes
            // all of them.
            CheckForInvalidatedPrograms(programs.Select(x => x.Guid).ToArray());
            // ReminderScheduler receives this message and rebuilds its reminders.
            WeakReferenceMessenger.Default.Send(new ProgramsDownloadedMessage());
        }

        private void WriteMetaDataToProgram(ProgramMetaData[] programs)
        {
            foreach (var prog in programs)
            {
                var localProg = User.Programs.FirstOrDefault(program => program.Guid == prog.Guid);

                if (localProg != null)
                {
                    // Kept before the overwrite below because the termination check needs the end
                    // implied by the XML's own start date.
                    var xmlStartDate = localProg.StartDate;

                    // Update start time to valid XML value
                    localProg.StartDate = prog.StartDate.Date;
                    localProg.MetaDataEndDate = prog.EndDate.Date;

                    if (localProg.DurationInDays > 0)
                    {
                        // The last day is inclusive: a 10-day program starting on day D gets
                        // PlannedEndDate D+9.
                        localProg.PlannedEndDate = prog.StartDate.Date.AddDays(localProg.DurationInDays - 1);

                        // Example: XML start S with 10 days gives an XML end of S+9. A metadata
                        // end of S+4 that already lies before now marks the program as ended by
                        // hand.
                        if (prog.EndDate.CompareTo(DateTime.UtcNow) == -1 &&
                            xmlStartDate.AddDays(localProg.DurationInDays - 1).Date.CompareTo(prog.EndDate.Date) == 1)
                        {
                            // End Date is set in past but xml file indicates the prog
                            // should have run longer. Indicates user manual termination
                            localProg.ManualTermination = true;
                        }
                    }
                    else
                    {
                        // When the duration is not positive, the metadata end date is used as
                        // given, time of day included.
                        localProg.PlannedEndDate = prog.EndDate;
                    }
                }
            }
        }

        private void AddOrUpdateProgram(PTProgram program)
        {
            // A null program or one without exercises is dropped, and any existing copy is kept.
            if (!(program?.Exercises.Count > 0)) return;

            var updated = false;
            for (var i = 0; i < User.Programs.Count; i++)
            {
                var guid = User.Programs[i].Guid;
                if (program.Guid == guid)
                {
                    // Replacing keeps the program's position in the list, so nothing is re-sorted
                    // on this path.
                    User.Programs[i] = program;
                    updated = true;
                    break;
                }
            }

            if (!updated)
            {
                User.Programs.Add(program);
                // A new program triggers a re-sort by start date, newest first.
                User.Programs = User.Programs.OrderByDescending(o => o.StartDate).ToList();
            }
        }

        private void CheckForInvalidatedPrograms(string[] guids)
        {
            var local = User.Programs;
            if (local == null) return;

            var todelete = local.Where(x => !guids.Contains(x.Guid)).ToList();
            // RemoveAll changes the same list object that User.Programs points to; the local
            // content of each removed program is then deleted by Guid.
            local.RemoveAll(todelete.Contains);
            todelete.ForEach(prog =>
            {
                DownloadService.DeleteProgramLocalContent(prog.Guid);
            });

            User.Programs = local;
            // The stored metadata is rewritten from the remaining programs, so the next offline
            // start loads only these.
            _db.SaveOfflinePrograms(local);
        }
    }
}
