/*
 * Keeps a SQLite register of backed-up Exchange 365 mail items, keyed by mailbox, Exchange item
 * ID, export paths and run index `i`, and answers lookups against it. Writes (insert and delete)
 * are queued through `ProcessQueries_async`, while reads either run SQL directly or filter a list
 * loaded once by `GetAll`. Callers are expected to load that list and then pass it back into the
 * in-memory `GetBy…`/`GetFrom…` helpers. Dates are stored as `dd/MM/yyyy HH:mm:ss` text, so date
 * queries rearrange the substrings to compare them in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SQLite;
using System.Collections;
using System.Globalization;

namespace Dorletia.OnedriveModule.Registers
{
    public class Exchange365DBManager : DBManager
    {

        /// <summary>
        /// Table schema as column name to SQLite type; `_MapExchange365DBItems` reads result
        /// columns by position in this same order.
        /// </summary>
        private static readonly Dictionary<string, string> COLUMNS = new Dictionary<string, string>
        {
            { "email" , "TEXT"},
            { "exc_id" , "TEXT"},
            { "pst_path" , "TEXT"},
            { "pst_id" , "TEXT"},
            { "eml_path" , "TEXT"},
            { "eml_id" , "TEXT"},
            { "hash" , "TEXT"},
            { "type" , "INTEGER"},
            { "i" , "INTEGER"},
            { "dateTime" , "DATETIME"}
        };

        const string TABLE = "Exchange365";
        const string EXCLUDED_TABLE = "EXCHANGE365_EXCLUDED_ITEMS";
        /// <summary>
        /// Composite key, so one mail item can have a row per PST path, EML path and run index.
        /// </summary>
        const string PRIMARY_KEY = "email, exc_id, pst_path, eml_path, i";

        /// <summary>
        /// Private so instances come only from `GetInstance`; the table is created on every
        /// construction.
        /// </summary>
        private Exchange365DBManager(string connectionString) : base(connectionString, "Exchange365DBManager")
        {
            CreateTables();
        }

        /// <summary>
        /// Returns null when no connection string can be obtained, so callers must check for null
        /// before use.
        /// </summary>
        public static Exchange365DBManager GetInstance(string dbPath)
        {
            var connectionString = TryConnection(dbPath);
            if (connectionString.IsNullOrEmpty())
            {
                return null;
            }

            // Construction runs inside the waiting timer with a status message, because creating
            // or opening the database can take time.
            return Utils.CreateWaitingTimer(
                () => new Exchange365DBManager(connectionString),
                Utils.GetOrigin(),
                "Creating/Retrieving database",
                "Exchange365DBManager",
                true);
        }

        public override void CreateTables()
        {
            _CreateTable(TABLE, COLUMNS, PRIMARY_KEY);
        }

        /// <summary>
        /// Returns the earliest stored `dateTime` for run index `i`, with `DateTime.MinValue`
        /// passed as the default for an empty result.
        /// </summary>
        public DateTime GetMinDateOf(int i)
        {

            // Substrings turn `dd/MM/yyyy HH:mm:ss` into `yyyyMMddHH:mm:ss` (year at 7, month at
            // 4, day at 1, time at 12), so an ascending text sort is chronological.
            string query = $@"SELECT dateTime FROM {TABLE} WHERE i={i} ORDER BY substr(dateTime,7,4)||substr(dateTime,4,2)||substr(dateTime,1,2)||substr(dateTime,12,8) ASC;";

            return ExecuteQuery(query, DateTime.MinValue, _MapScalarDateTime);
        }

        /// <summary>
        /// Adds or replaces a row, applying backpressure first so the pending write queue cannot
        /// grow without limit.
        /// </summary>
        public void Insert(Exchange365DBItem item)
        {
            // With integer division, a Buffer of 1000 blocks while 500 or more queries are
            // pending. Each pass flushes the queue, refreshes the LastWrite heartbeat and sleeps
            // 15 seconds before checking again.
            while (queries_defaultValues.Count >= CommandLine.Parameters.Buffer / 2)
            {
                ProcessQueries();
                StatusIniFile.WriteStatus("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                SingleTaskManager.WriteLog(clientName, LogType.INFO, $"There are too much items in queries_defaultValues ({queries_defaultValues.Count} >= {CommandLine.Parameters.Buffer / 2}). I wait 15 seconds...");
                Utils.Wait(15000);
                SingleTaskManager.WriteLog(clientName, LogType.INFO, null);
            }

            // The stored date is the insertion time, not a date taken from the mail item.
            item.date = DateTime.Now;
            var map = item.ToMap();
            // Paths are passed as null so they are left out of the WHERE clause. Every row with
            // the same email, Exchange ID and index is removed, whatever its PST or EML path.
            var query = "DELETE FROM Exchange365 WHERE " + _ToWhereConditions(_ToPrimaryKeyMap(item.email, item.ews_itemURI, null, null, item.i)) + ";";
            ProcessQueries_async(query);
            // Queued after the delete, so the delete runs first and the new row replaces the old
            // ones.
            query = "INSERT INTO Exchange365(" + string.Join(", ", map.Keys.ToList()) + ") VALUES(" + string.Join(", ", map.Values.ToList()) + ");";
            ProcessQueries_async(query);

        }

        /// <summary>
        /// Loads every row for one mailbox. The resulting list is what the in-memory lookup methods
        /// below take as `exchange365Table`.
        /// </summary>
        public List<Exchange365DBItem> GetAll(string email)
        {
            var q = $"SELECT * FROM Exchange365 WHERE email='{ _Escape(email) }';";

            List<Exchange365DBItem> result = ExecuteQuery(q, new List<Exchange365DBItem>(), _MapExchange365DBItems);
            SingleTaskManager.WriteLog(clientName, LogType.IMPORTANT, $"{result.Count} records found for {email}");
            return result;
        }

        /// <summary>
        /// Maps rows by column position. Columns 2 to 6 turn NULL into an empty string, while
        /// email, exc_id, type, i and dateTime are read without a null check.
        /// </summary>
        static List<Exchange365DBItem> _MapExchange365DBItems(SQLiteDataReader reader)
        {
            var results = new List<Exchange365DBItem>();
            var counter = 0;

            while (reader.Read())
            {
                // Refreshes the LastWrite heartbeat on rows 0, 500, 1000 and so on, so a long read
                // still shows activity.
                if (counter++ % 500 == 0)
                {
                    StatusIniFile.WriteStatus("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                }

                var email = reader.GetString(0);
                var exc_id = reader.GetString(1);
                // Stored paths are passed through `Normalize` with `false`, the reverse flag of
                // the `true` used when writing them in `_ToMap`.
                var pst_path = !reader.IsDBNull(2) ? Normalize(reader.GetString(2), false) : "";
                var pst_id = !reader.IsDBNull(3) ? reader.GetString(3) : "";
                var eml_path = !reader.IsDBNull(4) ? Normalize(reader.GetString(4), false) : "";
                var eml_id = !reader.IsDBNull(5) ? reader.GetString(5) : "";
                var hash = !reader.IsDBNull(6) ? reader.GetString(6) : "";
                var type = (FileFolderEntityType)reader.GetInt32(7);
                var i = reader.GetInt32(8);
                // The date text goes through `_tryParseDateTime` rather than a direct reader date
                // conversion.
                var dateTime = _tryParseDateTime(reader.GetString(9));

                results.Add(new Exchange365DBItem(email, exc_id, pst_path, pst_id, eml_path, eml_id, hash, type, i, dateTime));
            }

            return results;
        }

        /// <summary>
        /// Items of the mailbox dated at or before `backupLastStart`, newest first. An empty table
        /// gives a new empty list.
        /// </summary>
        internal List<Exchange365DBItem> GetFromDate(List<Exchange365DBItem> exchange365Table, string emailToRestore, DateTime backupLastStart)
        {
            if (!exchange365Table.Any())
            {
                return new List<Exchange365DBItem>();
            }

            return exchange365Table
                .Where(item => item.email == emailToRestore && item.date <= backupLastStart)
                .OrderByDescending(item => item.date)
                .ToList();
        }

        /// <summary>
        /// Items of the mailbox from run index 0 up to and including `fromIndex`, newest first.
        /// </summary>
        internal List<Exchange365DBItem> GetFromIndex(List<Exchange365DBItem> exchange365Table, string emailToRestore, int fromIndex)
        {
            if (!exchange365Table.Any())
            {
                return new List<Exchange365DBItem>();
            }

            return exchange365Table
                .Where(item => (item.email == emailToRestore && item.i <= fromIndex))
                .OrderByDescending(item => item.date)
                .ToList();
        }

        /// <summary>
        /// Exact run-index match, newest first. This method and the three that follow share the
        /// same retry loop.
        /// </summary>
        internal List<Exchange365DBItem> GetByIndex(List<Exchange365DBItem> exchange365Table, string emailToRestore, int fromIndex)
        {
            // Each failure is logged and retried, up to `varglobal.maxAttempts` attempts. If that
            // is 0 or less, the loop never runs.
            for (int attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
            {
                try
                {
                    if (!exchange365Table.Any())
                    {
                        return new List<Exchange365DBItem>();
                    }

                    return exchange365Table
                        .Where(item => (item.email == emailToRestore && item.i == fromIndex))
                        .OrderByDescending(item => item.date)
                        .ToList();
                }
                catch (Exception e)
                {
                    SingleTaskManager.WriteLog("Exchange365DBManager", e);
                    continue;
                }
            }
            // Reached only when every attempt threw, so the caller cannot tell a failure from "no
            // matches".
            return new List<Exchange365DBItem>();
        }

        /// <summary>
        /// Matches by mailbox and Exchange ID across all run indexes, newest first.
        /// </summary>
        public IEnumerable<Exchange365DBItem> GetByExchangeID(List<Exchange365DBItem> exchange365Table, string email, string exchangeID)
        {

            for (int attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
            {
                try
                {
                    if (!exchange365Table.Any())
                    {
                        return new List<Exchange365DBItem>();
                    }

                    return exchange365Table
                        .Where(item => (item.email == email && item.ews_itemURI == exchangeID))
                        .OrderByDescending(item => item.date)
                        .ToList();
                }
                catch (Exception e)
                {
                    SingleTaskManager.WriteLog("Exchange365DBManager", e);
                    continue;
                }
            }
            return new List<Exchange365DBItem>();
        }

        /// <summary>
        /// Same as `GetByExchangeID` but also limited to one run index.
        /// </summary>
        public IEnumerable<Exchange365DBItem> GetByExchangeIDAndIndex(List<Exchange365DBItem> exchange365Table, string email, string exchangeID, int i)
        {
            for (int attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
            {
                try
                {
                    if (!exchange365Table.Any())
                    {
                        return new List<Exchange365DBItem>();
                    }

                    return exchange365Table
                        .Where(item => (item.email == email && item.ews_itemURI == exchangeID && item.i == i))
                        .OrderByDescending(item => item.date)
                        .ToList();
                }
                catch (Exception e)
                {
                    SingleTaskManager.WriteLog("Exchange365DBManager", e);
                    continue;
                }
            }
            return new List<Exchange365DBItem>();
        }

        /// <summary>
        /// Within one mailbox and run index, an item matches by Exchange ID or by content hash.
        /// This lets an item whose ID changed still be found by its hash.
        /// </summary>
        public IEnumerable<Exchange365DBItem> GetByExchangeIDOrHash(List<Exchange365DBItem> exchange365Table, string email, string exchangeID, string hash, int i)
        {
            for (int attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
            {
                try
                {
                    if (!exchange365Table.Any())
                    {
                        return new List<Exchange365DBItem>();
                    }

                    // A null `hash` matches items whose hash is null.
                    return exchange365Table
                        .Where(item => (item.email == email && item.i == i && (item.ews_itemURI == exchangeID || item.hash == hash)))
                        .OrderByDescending(item => item.date)
                        .ToList();
                }
                catch (Exception e)
                {
                    SingleTaskManager.WriteLog("Exchange365DBManager", e);
                    continue;
                }
            }
            return new List<Exchange365DBItem>();
        }

        /// <summary>
        /// Removes one item both from the database (queued) and from the caller's cached list, so
        /// later in-memory lookups stay in step with the table.
        /// </summary>
        internal void Delete(List<Exchange365DBItem> exchange365Table, string email, string excID, string hash, int i)
        {
            for (int attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
            {
                try
                {

                    // The `_ToMap` sentinels leave out paths, PST and EML IDs, type and date. The
                    // SQL condition uses only email, Exchange ID, hash and `i`, and `i` is also
                    // dropped when it is -1.
                    var query = "DELETE FROM Exchange365 WHERE " + _ToWhereConditions(_ToMap(email, excID, null, null, null, null, hash, FileFolderEntityType.Not_Specified, i, DateTime.MinValue)) + ";";
                    ProcessQueries_async(query);
                    // The cached list is pruned by email, Exchange ID and index.
                    exchange365Table.RemoveAll(item =>
                     item.email == email &&
                     item.ews_itemURI == excID &&
                     item.i == i);

                    // Stops after the first attempt that does not throw. A failure is logged and
                    // the next attempt runs.
                    break;
                }
                catch (Exception e)
                {
                    SingleTaskManager.WriteLog("Exchange365DBManager", e);
                }
            }
        }

        /// <summary>
        /// Deletes the one row that matches every stored field of `item`.
        /// </summary>
        internal void Delete(List<Exchange365DBItem> exchange365Table, Exchange365DBItem item)
        {
            // Empty strings are not null, so `''` conditions are included for empty PST or EML
            // fields. The date is matched at second precision in the stored text format.
            var query = "DELETE FROM Exchange365 WHERE " + _ToWhereConditions(_ToMap(item.email, item.ews_itemURI, item.pst_id, item.pst_path, item.eml_id, item.eml_path, item.hash, item.type, item.i, item.date)) + ";";
            ProcessQueries_async(query);
        }

        /// <summary>
        /// Runs synchronously, unlike the queued deletes, and clears only the rows of run index
        /// `i`.
        /// </summary>
        public override void EmptyTable(int i)
        {
            var q = $"DELETE FROM {TABLE} WHERE i = {i};";
            ProcessQuery_NoResult(q);
        }

        /// <summary>
        /// Counts rows of run index `i` stamped at or after `dateTime`.
        /// </summary>
        public long GetNItems(int i, DateTime dateTime)
        {
            // The parameter is formatted as `yyyyMMddHH:mm:ss`, the same layout as the rearranged
            // column, so `>=` compares them in time order.
            var query = $@"SELECT COUNT(*) FROM {TABLE} WHERE i={i} AND substr(dateTime,7,4)||substr(dateTime,4,2)||substr(dateTime,1,2)||substr(dateTime,12,8) >= '{dateTime.ToString("yyyyMMddHH:mm:ss", CultureInfo.InvariantCulture)}';";

            return ExecuteQuery(query, 0L, _MapScalarLong);
        }

        /// <summary>
        /// True when run index 0 already holds at least one row for this mailbox.
        /// </summary>
        internal bool FullContainsEmail(string emailToBackup)
        {
            var query = $@"SELECT COUNT(*) FROM {TABLE} WHERE i=0 AND email = '{_Escape(emailToBackup)}';";

            return ExecuteQuery(query, 0L, _MapScalarLong) > 0;
        }

        /// <summary>
        /// Doubles single quotes so the value fits inside a SQL string literal. Null stays null.
        /// </summary>
        private static string _Escape(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Builds column-to-SQL-literal pairs for WHERE clauses. Null strings, `Not_Specified`, `i
        /// == -1` and `DateTime.MinValue` mean "leave this column out".
        /// </summary>
        private Dictionary<string, string> _ToMap(string email, string exc_id, string pst_id, string pst_path, string eml_id, string eml_path, string hash, FileFolderEntityType type, int i, DateTime dateTime)
        {
            var result = new Dictionary<string, string>();
            if (email != null)
            {
                result["email"] = "'" + _Escape(email) + "'";
            }
            if (exc_id != null)
            {
                result["exc_id"] = "'" + _Escape(exc_id) + "'";
            }
            if (pst_id != null)
            {
                result["pst_id"] = "'" + _Escape(pst_id) + "'";
            }
            if (pst_path != null)
            {
                result["pst_path"] = "'" + Normalize(pst_path, true) + "'";
            }
            if (eml_id != null)
            {
                result["eml_id"] = "'" + _Escape(eml_id) + "'";
            }
            if (eml_path != null)
            {
                result["eml_path"] = "'" + Normalize(eml_path, true) + "'";
            }
            if (hash != null)
            {
                result["hash"] = "'" + _Escape(hash) + "'";
            }
            // Type is stored as its integer value, unquoted.
            if (type != FileFolderEntityType.Not_Specified)
            {
                result["type"] = ((int)type).ToString();
            }
            if (i != -1)
            {
                result["i"] = i.ToString();
            }
            if (dateTime != DateTime.MinValue)
            {
                // Written in the `dd/MM/yyyy HH:mm:ss` layout that the substring queries above
                // expect.
                result["dateTime"] = "'" + dateTime.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture) + "'";
            }
            return result;
        }

        /// <summary>
        /// Like `_ToMap` but limited to key columns, with null or -1 again leaving a column out.
        /// </summary>
        private Dictionary<string, string> _ToPrimaryKeyMap(string email, string exc_id, string pst_path, string eml_path, int i)
        {
            var result = new Dictionary<string, string>();
            if (email != null)
            {
                result["email"] = "'" + _Escape(email) + "'";
            }
            if (exc_id != null)
            {
                result["exc_id"] = "'" + _Escape(exc_id) + "'";
            }
            if (pst_path != null)
            {
                result["pst_path"] = "'" + Normalize(pst_path, true) + "'";
            }
            if (eml_path != null)
            {
                result["eml_path"] = "'" + Normalize(eml_path, true) + "'";
            }
            if (i != -1)
            {
                result["i"] = i.ToString();
            }
            return result;
        }

        /// <summary>
        /// Unlike the other lookups, this returns results oldest first.
        /// </summary>
        internal IEnumerable<Exchange365DBItem> GetByHashAndIndex(List<Exchange365DBItem> exchange365Table, string emailToBackup, string hash, int currentIndex)
        {
            if (!exchange365Table.Any())
            {
                return new List<Exchange365DBItem>();
            }

            // Without `ToList` the query is lazy. It runs only when enumerated, so changes made to
            // the list before then show up in the results.
            return exchange365Table
                .Where(item => item.email == emailToBackup && item.hash == hash && item.i == currentIndex)
                .OrderBy(item => item.date);
        }
    }
}
