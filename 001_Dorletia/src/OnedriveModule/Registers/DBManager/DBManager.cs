/*
 * Wraps an SQLite database with a write queue and retrying read and write helpers, for derived
 * managers that define their own tables. Writes go through ProcessQueries_async, which enqueues a
 * command and calls ProcessQueries; that method hands a drain job to the M365Timer in
 * dbWriterReader, and the job runs each command through ProcessQuery_NoResult on the shared
 * connection field. Reads go through ExecuteQuery, which opens a fresh connection on each attempt
 * and passes the reader to a mapper such as _MapScalarLong. TryConnection is static and tries
 * several forms of a file path, returning the first connection string that opens. Most retry loops
 * write a LastWrite timestamp to the STATUS section before or during each try.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Threading;

namespace Dorletia.OnedriveModule.Registers
{
    /// <summary>
    /// Classe di default per gestione	database 
    /// </summary>
    public abstract class DBManager : NamedClass
    {
        /// <summary>
        /// Used in two ways: ExecuteQuery builds a new connection from it on every attempt, and
        /// OpenConnection builds the shared connection from it.
        /// </summary>
        public string connectionString = "";
        /// <summary>
        /// Shared connection used only by ProcessQuery_NoResult. OpenConnection creates it lazily;
        /// _CatchError, Wait and Stop close it. ExecuteQuery never touches it.
        /// </summary>
        public SQLiteConnection connection;

        /// <summary>
        /// Pause between a failed read and the next try in ExecuteQuery, and after a failed open in
        /// ProcessQuery_NoResult.
        /// </summary>
        protected int time_in_milliseconds = 500;

        /// <summary>
        /// Pending write commands. ProcessQueries_async holds callers back while it has 100 or more
        /// items. Stop replaces it with an empty queue, which drops everything still pending.
        /// </summary>
        protected ConcurrentQueue<QueryEntity> queries_defaultValues = new ConcurrentQueue<QueryEntity>();

        // Lock per evitare thread concorrenti che entrano nel while
        protected readonly object dbLock = new object();

        /// <summary>
        /// Timer that runs the drain job. ProcessQueries returns at once while the timer exists and
        /// is not ready.
        /// </summary>
        public Model.M365Timer dbWriterReader;

        protected DBManager(string connectionString, string className) : base(className) => this.connectionString = connectionString;

        /// <summary>
        /// Returns the first connection string whose open and close both succeed. It returns null
        /// after varglobal.maxAttempts full passes over every path form have failed.
        /// </summary>
        public static string TryConnection(string dbPath)
        {
            string[] paths;

            if (PathManager.IsNetworkPath(dbPath))
            {
                // For a network path, two forms are tried: first with a leading \\ added, then as
                // given.
                paths = new string[] { @"\\" + dbPath, dbPath };
            }
            else
            {
                // Order matters because the first form that opens wins: the plain path, its
                // short-name form, the \\?\ long-path prefix, and last a leading \\.
                paths = new string[]
                {
                    dbPath,
                    PathManager.GetShortPath(dbPath),
                    @"\\?\" + dbPath,
                    @"\\" + dbPath,
                };
            }

            string connstrToReturn = null;
            SQLiteConnection connection = null;

            for (int attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
            {
                for (int i = 0; i < paths.Length; i++)
                {
                    try
                    {
                        // The returned string keeps these options, so every later connection built
                        // from it uses pooling and has journaling turned off.
                        string connstr = @"Data Source=" + paths[i] + @";Pooling=True;Max Pool Size=400;Mode=ReadWrite;journal mode=Off;Version=3;New=True;";
                        connection = new SQLiteConnection(connstr);
                        SingleTaskManager.WriteLog(nameof(DBManager), LogType.STEP, "Try to open database with path " + paths[i]);
                        // Opening and closing at once only proves that the path works. No
                        // connection is kept.
                        connection.Open();
                        connection.Close();
                        SingleTaskManager.WriteLog(nameof(DBManager), LogType.STEP, "OK Try to open database with path " + paths[i]);
                        connstrToReturn = connstr;
                        return connstrToReturn;
                    }
                    catch (Exception ex)
                    {
                        SingleTaskManager.WriteLog(nameof(DBManager), LogType.ERROR, Messages.DatabaseError(0, "Opening database", ex.logMessage()));

                        if (connection != null && connection.State == ConnectionState.Open)
                        {
                            connection.Close();
                        }
                        // On a malformed-image error, the file is deleted and the same path form
                        // is tried again. The i-- cancels the loop's i++, so with i = 0 it goes to
                        // -1 and then back to 0.
                        if (ex.singleLineMessage().Contains("database disk image is malformed"))
                        {
                            System.IO.File.Delete(PathManager.Check(dbPath));
                            Utils.Remove(dbPath, FileFolderEntityType.FN_File, true);
                            i--;
                        }
                        StatusIniFile.WriteStatus("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        // Half-second pause before moving on to the next path form.
                        Utils.Wait(500);
                        continue;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Blocks the caller while the queue holds 100 or more commands. Each check tries a drain
        /// and then waits 5000 ms. After that it enqueues the command and triggers a drain.
        /// </summary>
        public void ProcessQueries_async(string command)
        {
            while (queries_defaultValues.Count >= 100)
            {
                string message = $@"There are too much items in queries_defaultValues ({queries_defaultValues.Count} >= 100). I wait 15 seconds...";
                // A drain is tried before each wait, so the queue can shrink as long as the timer
                // is ready.
                ProcessQueries();
                SingleTaskManager.WriteLog(clientName, LogType.INFO, message);
                Utils.Wait(5000);
                SingleTaskManager.WriteLog(clientName, LogType.INFO);
                StatusIniFile.WriteStatus("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            }
            queries_defaultValues.Enqueue(new QueryEntity(command));
            ProcessQueries();
        }

        /// <summary>
        /// Returns without doing anything if the timer is busy. dbLock is held only while the drain
        /// job is handed to the timer.
        /// </summary>
        public void ProcessQueries()
        {
            if (dbWriterReader != null && !dbWriterReader.IsReady()) return;

            // Waits up to varglobal.timeForLock ms for the lock. On timeout it logs a warning and
            // returns, and the queued commands stay for a later call.
            if (!System.Threading.Monitor.TryEnter(dbLock, varglobal.timeForLock))
            {
                SingleTaskManager.WriteLog(clientName, LogType.WARNING, $"Il lock dopo {varglobal.timeForLock} ms non è disponibile");
                return;
            }

            // The job returns false when it finds the queue empty or sees ABORT, and true after a
            // full drain.
            Model.M365Timer.Create(ref dbWriterReader, () =>
            {
                if (queries_defaultValues.IsEmpty)
                {
                    SingleTaskManager.WriteLog(clientName, LogType.INFO);
                    return false;
                }

                // Keeps looping until the queue is empty, so commands that other threads add
                // during the drain run in the same pass.
                while (!queries_defaultValues.IsEmpty)
                {
                    StatusIniFile.WriteStatus("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    SingleTaskManager.WriteLog(clientName, LogType.INFO, $"Queries: {queries_defaultValues.Count}");
                    // varglobal.ABORT stops the drain part way through and leaves the remaining
                    // commands in the queue.
                    if (varglobal.ABORT)
                    {
                        return false;
                    }
                    // TryDequeue can fail if another consumer has emptied the queue in the
                    // meantime. The loop then ends.
                    if (queries_defaultValues.TryDequeue(out var q))
                    {
                        ProcessQuery_NoResult(q.command);
                    }
                    else break;
                }

                SingleTaskManager.WriteLog(clientName, LogType.INFO);
                return true;
            }, nameof(dbWriterReader));

            // The IsEntered check makes sure Exit is only called while this thread holds the lock.
            if (System.Threading.Monitor.IsEntered(dbLock))
                System.Threading.Monitor.Exit(dbLock);
        }

        /// <summary>
        /// Execute a generic SQL query and return the result using the provided mapper and default value in case of failure.
        /// </summary>
        /// <typeparam name="T">The expected result type.</typeparam>
        /// <param name="query">The SQL query to execute.</param>
        /// <param name="defaultResult">The value to return if the query fails or returns no data.</param>
        /// <param name="mapper">A function that maps the SQLiteDataReader result to the expected type.</param>
        /// <returns>The result of the query or the default value.</returns>
        protected T ExecuteQuery<T>(string query, T defaultResult, Func<SQLiteDataReader, T> mapper)
        {
            // A "no such table" error makes _CatchReadError return false, which ends the retries
            // early and returns defaultResult.
            for (int attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
            {
                StatusIniFile.WriteStatus("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                try
                {
                    using (var conn = new SQLiteConnection(connectionString))
                    {
                        conn.Open();
                        using (var command = new SQLiteCommand(query, conn))
                        using (var reader = command.ExecuteReader())
                        {
                            // The mapper must read all the data it needs before it returns,
                            // because the reader and the connection are disposed right after.
                            return mapper(reader);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!_CatchReadError(ex, attempt, query))
                        break;

                    Utils.Wait(time_in_milliseconds);
                }
            }
            return defaultResult;
        }

        /// <summary>
        /// Returns 0 when there is no row or the first column is NULL, for example MAX over an
        /// empty table.
        /// </summary>
        protected static long _MapScalarLong(SQLiteDataReader reader)
        {
            return (!reader.Read() || reader.IsDBNull(0)) ? 0 : reader.GetInt64(0);
        }

        /// <summary>
        /// Returns DateTime.MinValue for no row or NULL. Otherwise the stored text is parsed by
        /// _tryParseDateTime.
        /// </summary>
        protected static DateTime _MapScalarDateTime(SQLiteDataReader reader)
        {
            if (!reader.Read() || reader.IsDBNull(0)) return DateTime.MinValue;
            return _tryParseDateTime(reader.GetString(0));
        }

        /// <summary>
        /// Collects the first column of every row and skips NULL values.
        /// </summary>
        protected static List<string> _MapStringList(SQLiteDataReader reader)
        {
            var result = new List<string>();
            while (reader.Read())
            {
                if (!reader.IsDBNull(0)) result.Add(reader.GetString(0));
            }
            return result;
        }

        /// <summary>
        /// Runs a non-query on the shared connection, trying up to varglobal.maxAttempts times.
        /// </summary>
        public void ProcessQuery_NoResult(string query)
        {
            for (int attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
            {
                StatusIniFile.WriteStatus("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                try
                {
                    // OpenConnection already retries up to 20 times on its own. Its failure here
                    // costs one attempt plus a pause.
                    if (!OpenConnection())
                    {
                        Utils.Wait(time_in_milliseconds);
                        continue;
                    }

                    using (SQLiteCommand command = new SQLiteCommand(query, connection))
                    {
                        command.ExecuteNonQuery();
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // A duplicate insert into EXCHANGE365_EXCLUDED_ITEMS ends the method without
                    // retrying.
                    if(ex.Message.Contains("UNIQUE constraint failed: EXCHANGE365_EXCLUDED_ITEMS"))
                        break;
                    // _CatchError closes the connection, so the next attempt reopens it. Its
                    // return value is not used here, so every other error is retried until the
                    // attempts run out.
                    _CatchError(ex, ref attempt, Utils.GetOrigin(), query);
                    continue;
                }

                break;
            }
        }

        /// <summary>
        /// The timer is told to consume the whole queue before the connection is closed. It then
        /// clears this client's status entry.
        /// </summary>
        public void Wait()
        {
            dbWriterReader?.ConsumeWholeQueue();
            connection?.Close();
            StatusIniFile.WriteStatus(clientName, null, null);
        }

        /// <summary>
        /// The queue is swapped for an empty one first, so pending commands are dropped before the
        /// timer stops.
        /// </summary>
        public void Stop()
        {
            queries_defaultValues = new ConcurrentQueue<QueryEntity>();
            dbWriterReader?.Stop();
            connection?.Close();
            StatusIniFile.WriteStatus(clientName, null, null);
        }

        /// <summary>
        /// Reuses the shared connection: it creates it if null, returns true if open, and opens it
        /// if closed. Any other state is polled 20 times, 500 ms apart.
        /// </summary>
        protected bool OpenConnection()
        {
            var result = false;
            for (int attempt = 1; attempt <= 20; attempt++)
            {
                StatusIniFile.WriteStatus("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                try
                {
                    if (connection == null)
                    {
                        connection = new SQLiteConnection(connectionString);
                    }

                    if (connection.State == ConnectionState.Open)
                    {
                        return true;
                    }
                    else if (connection.State == ConnectionState.Closed)
                    {
                        connection.Open();
                        return true;
                    }
                    else
                    {
                        for (int i = 0; i < 20; i++)
                        {
                            StatusIniFile.WriteStatus("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            result = (connection.State == ConnectionState.Open || connection.State == ConnectionState.Closed);
                            if (result) break;
                            SingleTaskManager.WriteLog(clientName, LogType.IMPORTANT, $"Database connection state is {connection.State}.");
                            Utils.Wait(500);
                        }
                        // Once the state settles to Open or Closed, the outer loop runs again and
                        // then returns true or opens the connection.
                        if (result) continue;
                        else
                        {
                            SingleTaskManager.WriteLog(clientName, LogType.IMPORTANT, $"After 20 seconds, database connection state is {connection.State}");

                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // _CatchError closes the connection, so the next outer attempt starts from the
                    // Closed state.
                    _CatchError(ex, ref attempt, Utils.GetOrigin(), "Opening database with string:\n" + connectionString);
                    continue;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries DateTime.Parse with the default provider, then the current culture, then
        /// DefaultThreadCurrentCulture, then the invariant culture. After that it normalizes the
        /// text and tries fixed formats.
        /// </summary>
        protected static DateTime _tryParseDateTime(string dateTimeString)
        {
            DateTime result;
            try
            {
                result = DateTime.Parse(dateTimeString);
                return result;
            }
            catch { }

            try
            {
                result = DateTime.Parse(dateTimeString, System.Globalization.CultureInfo.CurrentCulture);
                return result;
            }
            catch { }

            try
            {
                result = DateTime.Parse(dateTimeString, System.Globalization.CultureInfo.DefaultThreadCurrentCulture);
                return result;
            }
            catch { }

            try
            {
                result = DateTime.Parse(dateTimeString, System.Globalization.CultureInfo.InvariantCulture);
                return result;
            }
            catch { }

            // Any character other than a digit, '/', ':' or a space becomes '/', and the result is
            // cut to 19 characters. This way a dotted or dashed date matches the slash formats
            // below.
            dateTimeString = new string(dateTimeString.ToCharArray()
                .Select(c =>
                {
                    if (!Utils.ItemInList(c, '/', ':', ' '))
                        if (!('0' <= c && c <= '9'))
                            return '/';
                    return c;
                })
                .Take(19)
                .ToArray());

            // Day-first formats come before month-first ones, so text where both the day and the
            // month are 12 or less is read as day first. The hh variants accept hours 1 to 12
            // only.
            List<string> customFormats = new List<string>
            {
                "dd/MM/yyyy HH:mm:ss",
                "dd/MM/yyyy hh:mm:ss",
                "MM/dd/yyyy HH:mm:ss",
                "MM/dd/yyyy hh:mm:ss",
                "yyyy/MM/dd HH:mm:ss",
                "yyyy/MM/dd hh:mm:ss",
                "yyyy/dd/MM HH:mm:ss",
                "yyyy/dd/MM hh:mm:ss",
            };

            foreach (var format in customFormats)
            {
                try
                {
                    return result = DateTime.ParseExact(dateTimeString, format, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch { }
            }

            // Records the normalized string under DATABASE_DATETIME_PARSED and then returns
            // MinValue, the same value as the NULL case.
            StatusIniFile.WriteStatus("DATABASE_DATETIME_PARSED", dateTimeString, "ERROR parsing with every format strings.");

            return DateTime.MinValue;
        }

        /// <summary>
        /// Builds the table from name-to-type pairs. For example, {Id: TEXT, Size: INTEGER} with
        /// key Id gives "CREATE TABLE IF NOT EXISTS T(Id TEXT,Size INTEGER, PRIMARY KEY (Id));".
        /// Because IF NOT EXISTS leaves an existing table unchanged, columns it lacks are then
        /// added separately.
        /// </summary>
        protected void _CreateTable(string tableName, Dictionary<string, string> columns, string primaryKey)
        {
            string queryOnDB = $"CREATE TABLE IF NOT EXISTS {tableName}(" + string.Join(",", columns.Select(pair => $"{pair.Key} {pair.Value}")) + $", PRIMARY KEY ({primaryKey}));";
            ProcessQuery_NoResult(queryOnDB);
            _AddMissingColumns(tableName, columns);
        }

        private void _AddMissingColumns(string tableName, Dictionary<string, string> columns)
        {
            var existingColumns = ExecuteQuery(
                $"PRAGMA table_info({tableName});",
                new List<string>(),
                _MapColumnNames
            );

            // An empty list means the read failed or the table does not exist, so nothing is
            // altered.
            if (!existingColumns.Any())
                return;

            foreach (var kvp in columns)
            {
                // The comparison ignores case, matching how SQLite treats column names.
                if (!existingColumns.Contains(kvp.Key, StringComparer.OrdinalIgnoreCase))
                {
                    SingleTaskManager.WriteLog(clientName, LogType.IMPORTANT, $"Table {tableName}: adding missing column {kvp.Key} {kvp.Value}");
                    ProcessQuery_NoResult($"ALTER TABLE {tableName} ADD COLUMN {kvp.Key} {kvp.Value};");
                }
            }
        }

        private static List<string> _MapColumnNames(SQLiteDataReader reader)
        {
            var list = new List<string>();
            while (reader.Read())
            {
                list.Add(reader.GetString(1)); // column name
            }
            return list;
        }

        /// <summary>
        /// Logs the first word of the command, such as SELECT. It returns false only for a missing
        /// table, which stops ExecuteQuery's retries.
        /// </summary>
        protected bool _CatchReadError(Exception ex, int attempt, string command)
        {
            SingleTaskManager.WriteLog(clientName, LogType.ERROR, Messages.DatabaseError(attempt, command.Split(' ')[0], ex.Message));
            if (ex.Message.Contains("no such table"))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Logs the error and closes the shared connection. It returns true for a missing table, a
        /// closed or null handle, or a unique-constraint failure on Exchange365, and false
        /// otherwise. attempt is passed by ref but is not changed here.
        /// </summary>
        protected bool _CatchError(Exception ex, ref int attempt, string methodName, string command)
        {
            SingleTaskManager.WriteLog(clientName, LogType.ERROR, Messages.DatabaseError(attempt, command.Split(' ')[0], ex.Message));

            connection.Close();

            if (ex.Message.Contains("no such table"))
            {
                return true;
            }
            if (ex.Message.Contains("null connection or database handle") || ex.Message.Contains("was closed"))
            {
                return true;
            }
            if (ex.Message.Contains("UNIQUE constraint failed: Exchange365"))
            {
                return true;
            }
            if (ex.Message.Contains("Operation is not valid due to the current state of the object."))
            {
                SingleTaskManager.WriteLog(clientName, LogType.IMPORTANT, $"connection.State = " + (connection == null ? $"Connection is null." : connection.State.ToString()));
            }


            return false;
        }

        /// <summary>
        /// Swaps single quotes and backticks so that stored text can sit inside single-quoted SQL
        /// literals. For example, it's.txt becomes it`s.txt when forDB is true and turns back when
        /// it is false. null gives "".
        /// </summary>
        public static string Normalize(string path, bool forDB)
        {
            if (path != null)
            {
                return !forDB
                    ? path.Replace("`", "'")
                    : path.Replace("'", "`");
            }
            else return "";
        }

        /// <summary>
        /// Values are inserted exactly as given, so callers pass SQL literals: {Id: 'a', Size: 3}
        /// gives "Id='a' AND Size=3".
        /// </summary>
        protected string _ToWhereConditions(Dictionary<string, string> keyValues)
        {
            return string.Join(" AND ", keyValues.Select((k, v) => $"{k.Key}={k.Value}"));
        }

        /// <summary>
        /// Same joining as _ToWhereConditions but with commas, as used in an UPDATE SET list.
        /// </summary>
        protected string _ToSetConditions(Dictionary<string, string> keyValues)
        {
            return string.Join(", ", keyValues.Select((k, v) => $"{k.Key}={k.Value}"));
        }

        public abstract void CreateTables();

        public abstract void EmptyTable(int i);
    }

    /// <summary>
    /// Holds the text of one queued write command.
    /// </summary>
    public class QueryEntity
    {
        public string command;
        public QueryEntity(string command) => this.command = command;
    }
}
