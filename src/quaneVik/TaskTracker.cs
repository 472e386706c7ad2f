/*
 * Persists one row per task in a SQLite file, keyed by the task's bare file name, recording the
 * files produced from it and how often it was attempted. Initialize must run first: it stores the
 * connection string and creates the table. Until that string is set, every other method returns at
 * once with nothing done, false or an empty list. Each call opens its own connection inside one
 * shared lock, so callers on different threads are serialized within this process. Database errors
 * are logged through LogCallback and swallowed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.IO;

using MimeKit;
using MailKit.Net.Smtp;
using MailKit.Net.Imap;
using MailKit;
using MailKit.Search;

using System.Net.Http;
using System.Net.Http.Headers;

using Microsoft.Data.Sqlite;

using Microsoft.Identity.Client;

namespace quaneVik {
    /// <summary>
    /// One row from the ProcessedTasks table: the source .ini file, the bodies/attachment/evatic
    /// files produced from it, and the number of attempts.
    /// </summary>
    public class ProcessedTaskRecord {

        /// <summary>
        /// Bare file name of the task .ini and the primary key; tasks with the same name in
        /// different folders share one row.
        /// </summary>
        public string TaskFileName { get; set; }
        /// <summary>
        /// These path properties are null only when the column holds NULL; MarkProcessed writes an
        /// empty string in place of null.
        /// </summary>
        public string IniFile { get; set; }
        public string BodyFile { get; set; }
        public string AttachmentFile { get; set; }
        public string EvaticFile { get; set; }
        /// <summary>
        /// Time of the first MarkProcessed for the task, parsed back from its round-trip string; a
        /// later re-record does not change it.
        /// </summary>
        public DateTime ProcessedAt { get; set; }
        /// <summary>
        /// Incremented only by TouchAttempt; starts at 0 and is kept across re-records.
        /// </summary>
        public int AttemptCount { get; set; }
    }

    /// <summary>
    /// Tracks already-processed tasks in a SQLite file.
    /// One row per task; idempotent on re-insert (latest bodies/attachment/evatic win).
    /// </summary>
    public static class TaskTracker {

        /// <summary>
        /// Callback used to write to the notes log.
        /// </summary>
        public delegate void LogDelegate(string sLevel, string sMessage, string sLogname = null);
        /// <summary>
        /// Program assigns its Log method here; while this is null, every message is discarded.
        /// </summary>
        public static LogDelegate LogCallback = null;

        /// <summary>
        /// Null until Initialize runs, and every other method checks it first. It stays set even
        /// when table creation fails, so later calls then reach the database and log their own
        /// errors.
        /// </summary>
        private static string s_sConnectionString = null;
        /// <summary>
        /// Guards the connection string and every database call, so only one SQLite connection from
        /// this class is open at a time.
        /// </summary>
        private static readonly object s_Lock = new object();

        private static void Log(string sLevel, string sMessage, string sLogname = null) {
            LogCallback?.Invoke(sLevel, sMessage, sLogname);
        }

        /// <summary>
        /// Open (creating if needed) the SQLite file and ensure the schema exists.
        /// Idempotent and safe to call more than once.
        /// </summary>
        public static void Initialize(string sDbFile) {
            lock (s_Lock) {
                try {
                    string sDir = Path.GetDirectoryName(sDbFile);
                    // SQLite creates a missing database file but not its folder, so the folder is
                    // created here; a bare file name with no directory skips this.
                    if (!string.IsNullOrEmpty(sDir) && !Directory.Exists(sDir)) {
                        Directory.CreateDirectory(sDir);
                    }

                    s_sConnectionString = "Data Source=" + sDbFile;
                    using (var cn = new SqliteConnection(s_sConnectionString)) {
                        cn.Open();
                        using (var cmd = cn.CreateCommand()) {
                            // IF NOT EXISTS makes repeated calls harmless and leaves existing rows
                            // untouched.
                            cmd.CommandText =
                                @"CREATE TABLE IF NOT EXISTS ProcessedTasks (
                    TaskFileName   TEXT PRIMARY KEY,
                    IniFile        TEXT,
                    BodyFile       TEXT,
                    AttachmentFile TEXT,
                    EvaticFile     TEXT,
                    ProcessedAt    TEXT NOT NULL,
                    LastAttemptAt  TEXT,
                    AttemptCount   INTEGER NOT NULL DEFAULT 0
                  );";
                            cmd.ExecuteNonQuery();
                        }
                    }
                } catch (Exception e) {
                    Log("Err", "TaskTracker.Initialize: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Record a task whose processing cycle fully completed. Keyed by the .ini filename;
        /// a re-record for the same task replaces the prior row (idempotent).
        /// </summary>
        public static void MarkProcessed(string sIniFile, string sBodyFile,
                string sAttachmentFile, string sEvaticFile) {

            if (string.IsNullOrEmpty(s_sConnectionString)) {
                return;
            }

            // Only the file name is used as the key, so the same task reached through a different
            // folder maps to the same row.
            string sTaskName = Path.GetFileName(sIniFile);

            lock (s_Lock) {
                try {
                    using (var cn = new SqliteConnection(s_sConnectionString)) {
                        cn.Open();
                        using (var cmd = cn.CreateCommand()) {
                            // A first record starts the row with AttemptCount 0. On a conflict
                            // only the four file columns are replaced, while ProcessedAt,
                            // LastAttemptAt and AttemptCount keep their values. For example,
                            // recording a.ini, touching it twice and recording it again leaves
                            // AttemptCount at 2 with the newer file names.
                            cmd.CommandText =
                                @"INSERT INTO ProcessedTasks (TaskFileName, IniFile, BodyFile, AttachmentFile, EvaticFile, ProcessedAt, AttemptCount)
                  VALUES ($name, $ini, $body, $attach, $evatic, $processedAt, 0)
                  ON CONFLICT (TaskFileName) DO UPDATE SET
                    IniFile        = excluded.IniFile,
                    BodyFile       = excluded.BodyFile,
                    AttachmentFile = excluded.AttachmentFile,
                    EvaticFile     = excluded.EvaticFile;";
                            cmd.Parameters.AddWithValue("$name", sTaskName);
                            // Null paths are stored as empty strings, so rows from this method
                            // never hold NULL in these columns.
                            cmd.Parameters.AddWithValue("$ini", sIniFile ?? string.Empty);
                            cmd.Parameters.AddWithValue("$body", sBodyFile ?? string.Empty);
                            cmd.Parameters.AddWithValue("$attach", sAttachmentFile ?? string.Empty);
                            cmd.Parameters.AddWithValue("$evatic", sEvaticFile ?? string.Empty);
                            // Stored as round-trip ("o") UTC text, which GetPending parses back.
                            cmd.Parameters.AddWithValue("$processedAt", DateTime.UtcNow.ToString("o"));
                            cmd.ExecuteNonQuery();
                        }
                    }
                } catch (Exception e) {
                    Log("Err", "TaskTracker.MarkProcessed (" + sTaskName + "): " + e.Message);
                }
            }
        }

        /// <summary>
        /// Returns true if a row exists for this .ini task.
        /// </summary>
        public static bool IsProcessed(string sTaskFile) {

            if (string.IsNullOrEmpty(s_sConnectionString)) {
                return false;
            }

            string sTaskName = Path.GetFileName(sTaskFile);

            lock (s_Lock) {
                try {
                    using (var cn = new SqliteConnection(s_sConnectionString)) {
                        cn.Open();
                        using (var cmd = cn.CreateCommand()) {
                            cmd.CommandText = "SELECT COUNT(1) FROM ProcessedTasks WHERE TaskFileName = $name;";
                            cmd.Parameters.AddWithValue("$name", sTaskName);
                            // COUNT(1) is 0 or 1 because the name is the primary key;
                            // ExecuteScalar returns it as a long, converted here.
                            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                        }
                    }
                } catch (Exception e) {
                    Log("Err", "TaskTracker.IsProcessed (" + sTaskName + "): " + e.Message);
                    // An error reads as not processed, so the caller sees the task as new.
                    return false;
                }
            }
        }

        /// <summary>
        /// Drop the tracking row for a task.
        /// </summary>
        public static void RemoveRecord(string sTaskFile) {

            if (string.IsNullOrEmpty(s_sConnectionString)) {
                return;
            }

            string sTaskName = Path.GetFileName(sTaskFile);

            lock (s_Lock) {
                try {
                    using (var cn = new SqliteConnection(s_sConnectionString)) {
                        cn.Open();
                        using (var cmd = cn.CreateCommand()) {
                            // Deleting a name that has no row affects nothing and raises no error.
                            cmd.CommandText = "DELETE FROM ProcessedTasks WHERE TaskFileName = $name;";
                            cmd.Parameters.AddWithValue("$name", sTaskName);
                            cmd.ExecuteNonQuery();
                        }
                    }
                } catch (Exception e) {
                    Log("Err", "TaskTracker.RemoveRecord (" + sTaskName + "): " + e.Message);
                }
            }
        }

        /// <summary>
        /// Stamps LastAttemptAt and increments AttemptCount on the row.
        /// </summary>
        public static void TouchAttempt(string sTaskFile) {

            if (string.IsNullOrEmpty(s_sConnectionString)) {
                return;
            }

            string sTaskName = Path.GetFileName(sTaskFile);

            lock (s_Lock) {
                try {
                    using (var cn = new SqliteConnection(s_sConnectionString)) {
                        cn.Open();
                        using (var cmd = cn.CreateCommand()) {
                            // This only updates, so a task with no row stays without one. After
                            // MarkProcessed the count is 0, and each call adds one.
                            cmd.CommandText =
                                @"UPDATE ProcessedTasks
                  SET LastAttemptAt = $lastAttempt, AttemptCount = AttemptCount + 1
                  WHERE TaskFileName = $name;";
                            cmd.Parameters.AddWithValue("$lastAttempt", DateTime.UtcNow.ToString("o"));
                            cmd.Parameters.AddWithValue("$name", sTaskName);
                            cmd.ExecuteNonQuery();
                        }
                    }
                } catch (Exception e) {
                    Log("Err", "TaskTracker.TouchAttempt (" + sTaskName + "): " + e.Message);
                }
            }
        }

        /// <summary>
        /// Enumerate all currently-tracked tasks.
        /// </summary>
        public static List<ProcessedTaskRecord> GetPending() {

            var lRecords = new List<ProcessedTaskRecord>();

            if (string.IsNullOrEmpty(s_sConnectionString)) {
                return lRecords;
            }

            lock (s_Lock) {
                try {
                    using (var cn = new SqliteConnection(s_sConnectionString)) {
                        cn.Open();
                        using (var cmd = cn.CreateCommand()) {
                            cmd.CommandText =
                                @"SELECT TaskFileName, IniFile, BodyFile, AttachmentFile, EvaticFile, ProcessedAt, AttemptCount FROM ProcessedTasks;";
                            using (var reader = cmd.ExecuteReader()) {
                                // Rows come back in whatever order SQLite yields them, as the
                                // query has no ORDER BY.
                                while (reader.Read()) {
                                    lRecords.Add(new ProcessedTaskRecord {
                                        TaskFileName = reader.GetString(0),
                                        IniFile = reader.IsDBNull(1) ? null : reader.GetString(1),
                                        BodyFile = reader.IsDBNull(2) ? null : reader.GetString(2),
                                        AttachmentFile = reader.IsDBNull(3) ? null : reader.GetString(3),
                                        EvaticFile = reader.IsDBNull(4) ? null : reader.GetString(4),
                                        ProcessedAt = DateTime.Parse(reader.GetString(5)),
                                        AttemptCount = reader.GetInt32(6)
                                    });
                                }
                            }
                        }
                    }
                } catch (Exception e) {
                    // An exception on any row, such as an unparseable ProcessedAt, ends the read;
                    // rows already added are still returned and the rest are skipped.
                    Log("Err", "TaskTracker.GetPending: " + e.Message);
                }
            }

            return lRecords;
        }
    }
}
