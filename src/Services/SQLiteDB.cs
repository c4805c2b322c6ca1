/*
 * Wraps one sqlite-net connection to a database file in the user profile folder, with tables for
 * executions, session token, account, settings and program metadata. Table access takes one static
 * lock, which is re-entrant, so SaveUserAccount can call RemoveUserAccount while holding it.
 * Account, settings and token are kept as single rows: each save deletes all rows before
 * inserting. A session token can also live only in a static field, which GetSessionToken prefers.
 * ResetDatabase deletes the file and recreates empty tables on a new connection.
 */
using PTM2.Models;
using PTM2.Utils;
using SQLite;
using SQLitePCL;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PTM2.Services
{
    public class SQLiteDB
    {
        private SQLiteConnection _db;
        private const string _dbName = "db.sqlite";
        private static string DbPath
        {
            get
            {
                var userProfile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
                return Path.Combine(userProfile, _dbName);
            }
        }

        public SQLiteDB()
        {
            // Sets up the bundled SQLite provider before the first connection opens.
            Batteries_V2.Init();
            _db = new SQLiteConnection(DbPath);
            // CreateTable creates each table only if it is missing, so reopening an existing file
            // keeps its rows.
            _db.CreateTable<ExecutionItem>();
            _db.CreateTable<TokenResponse>();
            _db.CreateTable<Account>();
            _db.CreateTable<Settings>();
            _db.CreateTable<ProgramMetaData>();
        }

        public List<ExecutionItem> GetStoredExecutions()
        {
            lock (_lock)
            {
                return _db.Table<ExecutionItem>().ToList();
            }
        }

        public int SaveOrUpdateExecution(ExecutionItem execution)
        {
            lock (_lock)
            {
                // LocalId 0 marks an execution never stored; otherwise the row with that key is
                // updated. The row count from sqlite-net is returned.
                if (execution.LocalId != 0)
                    return _db.Update(execution);
                else
                    return _db.Insert(execution);
            }
        }

        public int UpdateExecutionId(ExecutionItem execution)
        {
            lock (_lock)
            {
                // Finds the stored row by LocalId and copies the server Id only when that row has
                // none, so an existing Id is not overwritten; returns 0 when nothing changed.
                var exec = _db.Find<ExecutionItem>(execution.LocalId);

                if (exec != null && exec.Id == null)
                {
                    exec.Id = execution.Id;
                    return _db.Update(exec);
                }

                return 0;
            }
        }

        public void SynchronizeExecutionListWithDb(ExecutionList list)
        {
            lock (_lock)
            {
                var localExecutions = GetStoredExecutions();
                // Existing rows are found with ExecutionComparer and only new server executions are
                // inserted. The set is read under the lock, so no other writer inserts in between.
                var missingExecutions = list.Items.Except(localExecutions, new ExecutionItem.ExecutionComparer()).ToList();

                if (missingExecutions.Count > 0)
                {
                    _db.InsertAll(missingExecutions);
                }
            }
        }

        public List<ExecutionItem> GetNonSynchedLocalExecutions()
        {
            lock (_lock)
            {
                // A null Id marks an execution the server has not confirmed; SynchronizeExecutions
                // posts these.
                return _db.Table<ExecutionItem>().Where(o => o.Id == null).ToList();
            }
        }

        public List<ExecutionItem> GetExecutionsForExercise(string exerciseId)
        {
            lock (_lock)
            {
                return _db.Table<ExecutionItem>().Where(o => o.ExerciseId == exerciseId).ToList();
            }
        }

        public Account GetUserAccount()
        {
            lock (_lock)
            {
                // Null when no account is stored.
                return _db.Table<Account>().FirstOrDefault();
            }
        }

        public void SaveUserAccount(Account account)
        {
            lock (_lock)
            {
                // Deleting first leaves at most one Account row, whatever key the new one carries.
                RemoveUserAccount();
                _db.InsertOrReplace(account);
            }
        }

        public int RemoveUserAccount()
        {
            lock (_lock)
            {
                return _db.Execute("DELETE FROM Account");
            }
        }

        // See SaveSessionToken for more details about the single session token use case
        private static TokenResponse? _singleSessionToken = null;

        public TokenResponse GetSessionToken()
        {
            // Use the session token cached in memory if available
            if (_singleSessionToken != null) return _singleSessionToken;

            lock (_lock)
            {
                // Otherwise the stored token, or null when there is none.
                return _db.Table<TokenResponse>().FirstOrDefault();
            }
        }

        public void SaveSessionToken(TokenResponse token, bool rememberToken = true)
        {
            if (!rememberToken)
            {
                _singleSessionToken = token;
                // Use the single local session for online user interactions
                // Discard token on offline start
                return;
            }

            lock (_lock)
            {
                // RemoveSessionToken also drops any in-memory token, so afterwards GetSessionToken
                // reads the stored one.
                RemoveSessionToken();
                _db.InsertOrReplace(token);
            }
        }

        /// <summary>
        /// False while the session token is kept in memory only; a token that replaces it is kept
        /// the same way.
        /// </summary>
        public bool SessionTokenRemembered => _singleSessionToken == null;

        public int RemoveSessionToken()
        {
            // The static field is cleared outside the lock.
            _singleSessionToken = null;
            lock (_lock)
            {
                return _db.Execute("DELETE FROM TokenResponse");
            }
        }
        public Settings GetSettings()
        {
            lock (_lock)
            {
                return _db.Table<Settings>().FirstOrDefault();
            }
        }

        public void SaveSettings(Settings settings)
        {
            lock (_lock)
            {
                // The same delete-then-insert step keeps a single Settings row.
                this.RemoveSettings();
                _db.InsertOrReplace(settings);
            }
        }

        public int RemoveSettings()
        {
            lock (_lock)
            {
                return _db.Execute("DELETE FROM Settings");
            }
        }

        public ProgramMetaData[] GetOfflinePrograms()
        {
            lock (_lock)
            {
                return _db.Table<ProgramMetaData>().ToArray();
            }
        }

        public void SaveOfflinePrograms(List<PTProgram> programs)
        {
            lock (_lock)
            {
                // The list is copied before the table is cleared; then one metadata row per
                // program is built with ProgramMetaData.Create.
                var programsToSave = programs.ToArray();

                RemoveOfflinePrograms();
                foreach (var prog in programsToSave)
                {
                    _db.InsertOrReplace(ProgramMetaData.Create(prog));
                }
            }
        }

        public int RemoveOfflinePrograms()
        {
            lock (_lock)
            {
                return _db.Execute("DELETE FROM ProgramMetaData");
            }
        }

        public void ResetDatabase()
        {
            // Under the lock, so no query runs on the connection while it is closed and replaced.
            lock (_lock)
            {
                _db.Close();

                // Deleting the file removes every table's rows; the in-memory session token is not
                // touched here.
                if (File.Exists(DbPath))
                    File.Delete(DbPath);

                _db = new SQLiteConnection(DbPath);
                _db.CreateTable<ExecutionItem>();
                _db.CreateTable<TokenResponse>();
                _db.CreateTable<Account>();
                _db.CreateTable<Settings>();
                _db.CreateTable<ProgramMetaData>();
            }
        }

        /// <summary>
        /// Static, so every SQLiteDB instance shares it; it guards replacement of the connection
        /// field as well as queries.
        /// </summary>
        private static object _lock = new object();

        /// <summary>
        /// Adds two sample executions for the same exercise and program that differ only in
        /// ExecutedAt.
        /// </summary>
        public void AddTestExecutions()
        {
            // Stored as given in Properties of both samples.
            const string props = @"
                {
                    'repeatCount':10,
                    'duration':10,
                    'priority':10,
                    'distance':10,		
                    'resistance':'10kg'
                }";
            var execution = new ExecutionItem
            {
                ExerciseId = "13067014.5682",
                ExecutedAt = 1524572801,
                ProgramId = "4104d998b7d346e_E748CE",
                Properties = props,
            };
            this.SaveOrUpdateExecution(execution);

            execution = new ExecutionItem
            {
                ExerciseId = "13067014.5682",
                ExecutedAt = 1524578801,
                ProgramId = "4104d998b7d346e_E748CE",
                Properties = props,
            };
            this.SaveOrUpdateExecution(execution);
        }
    }
}
