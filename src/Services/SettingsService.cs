/*
 * Holds the settings in memory, loaded from the database or defaulted when none are stored; Save
 * writes Current back and RevertUnsavedChanges replaces it with the stored copy, dropping unsaved
 * edits.
 */
using PTM2.Models;

namespace PTM2.Services
{
    public class SettingsService
    {
        private readonly SQLiteDB _db;

        public Settings Current { get; private set; }

        public SettingsService(SQLiteDB db)
        {
            _db = db;
            Current = _db.GetSettings() ?? new Settings();
        }

        public void Save()
        {
            _db.SaveSettings(Current);
        }

        public void RevertUnsavedChanges()
        {
            Current = _db.GetSettings() ?? new Settings();
        }
    }
}
