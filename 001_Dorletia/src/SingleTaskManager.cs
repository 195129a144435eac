/*
 * Runs the background logging and status pipeline: callers push log entries and INI
 * section/key/value triples into static concurrent queues, and an M365Timer delegate drains them
 * into the log file and the status INI file while refreshing a LastWrite heartbeat. The same
 * writer loop watches open operations. It writes a text dump for one still open past SOFT_STALL
 * and invokes its registered cancel action past HARD_STALL when its progress probe shows no
 * change. A second timer path drains queued triples into the IBI file, while other methods write
 * backup, site, user and team metadata there directly. WaitAllTasks sets STOP, waits on the
 * database managers and drains both writers, and Abort empties the queues before running it.
 */
using Microsoft.Graph.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using Dorletia.OnedriveModule;
using Dorletia.OnedriveModule.Model;

namespace Dorletia
{
    /// <summary>
    /// Static-only coordinator: all state lives in static fields shared by every caller thread,
    /// with one timer field for the log writer and one for the IBI writer.
    /// </summary>
    public class SingleTaskManager
    {
        public static Dictionary<string, string> logFilePath_tasks = new Dictionary<string, string>();

        /// <summary>
        /// Log entries waiting for the log file. WriteLog(clientName, type, message) queues only
        /// WARNING, ERROR, ABORT and IMPORTANT entries, and the writer loop adds its own INFO
        /// summaries and WARNING notices; Abort and the out-of-memory path replace the whole queue.
        /// </summary>
        public static ConcurrentQueue<LogObj> messages = new ConcurrentQueue<LogObj>();
        /// <summary>
        /// Held by WriteLog() only while M365Timer.Create runs, and released right after it.
        /// </summary>
        protected static readonly object logLock = new object();
        public static Dorletia.OnedriveModule.Model.M365Timer logWriterTask;

        public static Dorletia.OnedriveModule.Model.M365Timer ibiWriterTask = null;
        /// <summary>
        /// Triples of section, key and value queued for the IBI timer. Only WriteIbi_old fills this
        /// queue, and WriteIbi() drains it.
        /// </summary>
        protected static ConcurrentQueue<string[]> ibi_section_key_value = new ConcurrentQueue<string[]>();
        protected static readonly object ibiLock = new object();

        /// <summary>
        /// Time of the last CURRENT OPERATIONS summary. MinValue forces the first summary at once,
        /// after which one is queued every five minutes while operations stay open.
        /// </summary>
        private static DateTime currentOperationLastWrite = DateTime.MinValue;
        public static int messagesLimit = 1000;
        /// <summary>
        /// Set by WaitAllTasks while draining. The log writer delegate returns !STOP, and the flag
        /// goes back to false once draining ends.
        /// </summary>
        public static bool STOP = false;
        public static bool EnableMiniDumpOnStall = true;
        /// <summary>
        /// Thresholds are measured from an operation's beforeStart. At SOFT_STALL it is reported
        /// and dumped once. At HARD_STALL, with no probe progress, its cancel action runs once.
        /// STALL_TIMEOUT is both the age after which HasLiveOperation stops waiting on it and how
        /// long a probe reading may stay unchanged and still count as progress.
        /// </summary>
        public static TimeSpan SOFT_STALL = TimeSpan.FromMinutes(5);
        public static TimeSpan STALL_TIMEOUT = TimeSpan.FromMinutes(12);
        public static TimeSpan HARD_STALL = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Open operations keyed by client name; each LogObj's beforeStart is the start time used
        /// for all stall checks.
        /// </summary>
        internal static ConcurrentDictionary<string, LogObj> currentOperations = new ConcurrentDictionary<string, LogObj>();
        /// <summary>
        /// Per-client once-only markers: TryAdd on these makes the stuck report, the dump and the
        /// cancel happen at most once while the client stays in currentOperations, and they are
        /// cleared when it leaves.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> reportedStuck = new ConcurrentDictionary<string, bool>();
        private static readonly ConcurrentDictionary<string, bool> dumpedStuck = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Dump file path per client, kept so the file can be deleted when the operation ends or
        /// the table empties.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> dumpFiles = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Cancel actions per client name, used by _TryCancelOperation when a hard stall is
        /// detected.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Action> cancelActions = new ConcurrentDictionary<string, Action>();
        private static readonly ConcurrentDictionary<string, bool> canceledStuck = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Progress probes per client name, read by _IsProgressing.
        /// </summary>
        internal static ConcurrentDictionary<string, OperationProgress> operationProgress = new ConcurrentDictionary<string, OperationProgress>();

        /// <summary>
        /// Tracks a counter probe. LastValue starts at -1 so the first reading counts as a change,
        /// and LastChange holds when the reading last differed.
        /// </summary>
        internal class OperationProgress
        {
            public Func<long> Probe;
            public long LastValue;
            public DateTime LastChange;

            public OperationProgress(Func<long> probe)
            {
                Probe = probe;
                LastValue = -1;
                LastChange = DateTime.Now;
            }
        }

        /// <summary>
        /// IBI file target; WriteIbi overloads and Write_Lists read from and write to it directly.
        /// </summary>
        public static IniFile ibi;
        /// <summary>
        /// Log file path. While it is null or empty, WriteLog(clientName, type, message) returns at
        /// once and nothing is printed, queued or written.
        /// </summary>
        public static string logFilePath;

        /// <summary>
        /// Remembers that CURRENT_OPERATIONS was cleared while no operation was open, so
        /// HasLiveOperation writes the clearing once instead of on every poll; it is reset as soon
        /// as an operation appears.
        /// </summary>
        private static bool currentOpsSectionCleared = false;

        /// <summary>
        /// Registers the cancel action for a client, called by a live Start code. The action
        /// closes the client connection and blocked calls fail with its normal error handling.
        /// </summary>
        public static void RegisterCancelable(string clientName, System.Action cancel)
        {
            // A null or empty client name is ignored, and a second registration under the same
            // name replaces the first.
            if (!ClassExtender.IsNullOrEmpty(clientName))
            {
                cancelActions[clientName] = cancel;
            }
        }

        /// <summary>
        /// Removes the cancel action registered by RegisterCancelable.
        /// </summary>
        public static void UnregisterCancelable(string clientName)
        {
            // TryRemove does nothing when no action was registered, so unregistering twice leaves
            // the table unchanged.
            if (!ClassExtender.IsNullOrEmpty(clientName))
            {
                Action cancel;
                cancelActions.TryRemove(clientName, out cancel);
            }
        }

        /// <summary>
        /// Writes the LogObj element in the log file, if it is correctly defined. 
        /// Next will perform a LogWriter task, actually, a Timer object, as it will be instantiated calling 
        /// WriteLog() without parameters
        /// </summary>
        public static void WriteLog(string clientName, LogType type, string message = null)
        {
            // The return sits before the try, so with no log path even the finally block is
            // skipped and the writer is not started.
            if (ClassExtender.IsNullOrEmpty(logFilePath))
                return;
            try
            {
                // A null or empty message marks an operation's start or end. Two null-valued
                // triples are queued: one for the client's key in CURRENT_OPERATIONS and one for
                // the section named after the client. This is the same null form the writer uses
                // for clearing at shutdown, and the finally block still starts the writer.
                if (ClassExtender.IsNullOrEmpty(message))        // INIZIO OPERAZIONE O FINE OPERAZIONE
                {
                    StatusIniFile.status_section_key_value.Enqueue(new string[] { "CURRENT_OPERATIONS", clientName, null });
                    StatusIniFile.status_section_key_value.Enqueue(new string[] { clientName, null, null });
                    return;
                }

                string origin = OnedriveModule.Utils.GetCallerOrigin(null, 4, 3);

                LogObj newLogObj = new LogObj(type: type, origin: origin, message: message, clientName: clientName);

                // Every entry with a message is echoed to the console, whatever its type. The
                // types listed below are printed a second time and also queued for the file.
                System.Console.WriteLine(newLogObj.GetLogMessage(printToConsole: true, showClientName: true));

                // ***L'operazione è iniziata, scrive sul file ini di stato l'operazione corrente
                if (newLogObj.logType == LogType.STEP && newLogObj.message != null)
                {
                    // STEP entries update two status keys: STATUS/CurrentOperation gets 'client -
                    // message', and the client's CURRENT_OPERATIONS line gets a tab-separated UTC
                    // timestamp, type, origin and message. Newlines in the message become tabs so
                    // the value fits on one INI line.
                    StatusIniFile.status_section_key_value.Enqueue(new string[] { "STATUS", "CurrentOperation", $"{newLogObj.clientName} - {newLogObj.message}" });
                    StatusIniFile.status_section_key_value.Enqueue(new string[] { "CURRENT_OPERATIONS", newLogObj.clientName, $"{DateTime.UtcNow.ToString("dd/MM/yyyy HH:mm:ss")}{'\t'}{newLogObj.logType.ToString()}{'\t'}{newLogObj.origin}{'\t'}{newLogObj.message.Replace("\n", "\t")}" });
                }
                // ***Se è un EXCEPTION, allora scrive un warning
                if (OnedriveModule.Utils.ItemInList(newLogObj.logType, new LogType[] { LogType.WARNING, LogType.ERROR, LogType.ABORT, LogType.IMPORTANT }))
                {
                    Console.WriteLine(newLogObj.GetLogMessage(printToConsole: true, showClientName: true));
                    messages.Enqueue(newLogObj);
                }
            }
            finally
            {
                // Because this runs in finally, every call with a log path kicks the writer,
                // including the early return for start/end markers and calls where console output
                // throws.
                WriteLog();
            }
        }

        /// <summary>
        /// Starts or reuses the background writer. If a timer exists and is not ready it returns;
        /// otherwise it takes logLock and hands M365Timer.Create the delegate that drains the
        /// queues until continueToWrite reports nothing left.
        /// </summary>
        public static void WriteLog()
        {
            if (logWriterTask != null)
                if (!logWriterTask.IsReady())
                    return;

            // The lock wait is bounded by varglobal.timeForLock. On timeout an INFO entry goes
            // through the main overload, whose finally block calls back into this method.
            if (!Monitor.TryEnter(logLock, varglobal.timeForLock))
            {
                WriteLog(clientName: "WriteLog", type: LogType.INFO, message: "Il lock dei log dopo 2 secondi non è disponibile");
                return;    // E' UN ERRORE BLOCCANTE, POICHE' IL LOCK DEVE SEMPRE ESSERE DISPONIBILE
            }

            M365Timer.Create(ref logWriterTask, () =>
            {
                // Returning false before opening the file means a tick with all queues empty and
                // no live operation does no file work.
                if (!continueToWrite(true))
                    return false;

                LogObj log;
                // The folder is created first, since StreamWriter in append mode creates a missing
                // file but not missing folders.
                if (PathManager.GetParent(logFilePath) != "")
                    Directory.CreateDirectory(PathManager.GetParent(logFilePath));
                // The file is opened in append mode as UTF-8. The writer stays open for the whole
                // drain loop and is flushed after each line, so lines reach disk while the loop is
                // still running.
                StreamWriter streamWriterForLogFile = new StreamWriter(logFilePath, true, Encoding.UTF8);
                string[] section_key_value;
                int messagesCount = 0;
                // Consecutive failed status writes; any successful write resets it to zero.
                int writeErrors = 0;
                int healthCycles = 0;

                // Each pass refreshes the heartbeat, checks for stuck operations, writes at most
                // one log line and may queue an operations summary. It then applies up to 100
                // status triples and idles for up to 60 short waits until new work appears.
                while (continueToWrite(true))
                {
                    // LastWrite is the heartbeat in yyyyMMddHHmmss form. It is written to STATUS
                    // directly rather than through the queue, so it stays current even when the
                    // queue is backed up.
                    StatusIniFile.status.lastWrite = DateTime.UtcNow;
                    StatusIniFile.status.IniWriteValue("STATUS", "LastWrite", StatusIniFile.status.lastWrite.ToString("yyyyMMddHHmmss"));

                    messagesCount++;

                    try
                    {
                        // Periodically detects operations blocked for too long
                        _ReportStuckOperations();

                        if (StatusIniFile.status.lastWrite != DateTime.MinValue
                             && DateTime.UtcNow - StatusIniFile.status.lastWrite >= TimeSpan.FromMinutes(14))
                        {
                            System.Console.WriteLine();
                        }

                        // Only one log line is written per pass. A backlog keeps continueToWrite
                        // true, so the idle phase breaks at once and the loop repeats.
                        if (messages.TryDequeue(out log))
                        {
                            streamWriterForLogFile.WriteLine(log.GetLogMessage(printToConsole: true, showClientName: true));
                            streamWriterForLogFile.Flush();
                        }

                        if (HasLiveOperation() > 0)
                        {
                            // The summary is queued as an INFO entry and lands in the file on a
                            // later pass. The first check with open operations queues it
                            // immediately, and the next only after five minutes, for example at
                            // 10:00 and then not before 10:05.
                            if (currentOperationLastWrite == DateTime.MinValue || DateTime.Now - currentOperationLastWrite >= TimeSpan.FromMinutes(5))
                            {
                                currentOperationLastWrite = DateTime.Now;
                                messages.Enqueue(new LogObj(
                                    type: LogType.INFO,
                                    origin: "WriteLog",
                                    message: "\tCURRENT OPERATIONS***************\n\t\t"
                                    + string.Join("\n\t\t", from co in currentOperations.Values select co.GetShortMessage())
                                    + "\n\t**********************************"
                                    , clientName: "WriteLog task"));
                            }
                        }

                        // Batch di fino a 100 righe per ciclo
                        for (int i = 1; i <= 100; i++)
                        {
                            // The heartbeat is refreshed before each of up to 100 status triples
                            // per pass, and the batch stops early once the status queue is empty.
                            StatusIniFile.status.lastWrite = DateTime.UtcNow;
                            StatusIniFile.status.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                            if (!StatusIniFile.status_section_key_value.TryDequeue(out section_key_value))
                                break;
                            // A failed write is requeued with EnqueueIfAbsent and a 100 ms pause
                            // while the count of consecutive failures is 20 or less. Each failure
                            // after that is dropped with a WARNING, so one bad entry cannot stall
                            // the rest. For example, failures 1 to 20 in a row are retried, the
                            // 21st is discarded, and a later success resets the count.
                            if (StatusIniFile.status.IniWriteValue(section_key_value[0], section_key_value[1], section_key_value[2]))
                                writeErrors = 0;
                            else if (++writeErrors <= 20)
                            {
                                // File lockato/inconsistente: mantiene il valore e ritenta dopo una pausa
                                StatusIniFile.status_section_key_value.EnqueueIfAbsent(section_key_value);
                                OnedriveModule.Utils.Wait(100);
                            }
                            else
                            {
                                // Scrittura impossibile dopo ripetuti fallimenti:
                                // scarta il valore rotto per non bloccare tutto il pipeline di stato
                                messages.Enqueue(new LogObj(LogType.WARNING, "WriteLog", string.Format("Scrittura status scartata dopo ripetuti fallimenti (Win32Error={0}): [{1}] {2}",
                                    StatusIniFile.status.lastWin32WriteError, section_key_value[0], section_key_value[1]), clientName: "WriteLog task"));
                            }
                            // When messagesCount reaches a multiple of 2000, the STATUS/action key
                            // is read back from the status file. The value AB sets varglobal.ABORT
                            // and anything else clears it, and the counter then restarts from
                            // zero.
                            if (messagesCount % 2000 == 0)
                            {
                                varglobal.ABORT = StatusIniFile.status.IniReadValue("STATUS", "action", "") == "AB";
                                messagesCount = 0;
                            }
                        }

                        // Idle phase: up to 60 waits of 1 s while an operation is live, or 10 ms
                        // otherwise, ending as soon as any queue has work. continueToWrite(false)
                        // ignores live operations, so only queued data breaks out; this is about
                        // 60 s at most with live operations and about 0.6 s without.
                        for (int i = 1; i <= 60; i++)
                        {
                            if (continueToWrite(false))
                                break;

                            StatusIniFile.status.lastWrite = DateTime.UtcNow;
                            StatusIniFile.status.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                            if (HasLiveOperation() > 0)
                                OnedriveModule.Utils.Wait(1000);
                            else
                                OnedriveModule.Utils.Wait(10);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception in a pass is recorded under ERRORS with a single-line
                        // message, and the loop carries on with the same open stream.
                        StatusIniFile.status_section_key_value.Enqueue(new string[] { "ERRORS", "WriteLog task", DateTime.Now.ToString("dd-MM-yyyy H:mm:ss") + " - " + ex.singleLineMessage() });

                        // On out-of-memory the whole log backlog is discarded by swapping in a new
                        // queue holding one truncation notice, and the next pass starts at once.
                        if (MemoryGuard.IsOutOfMemory(ex))
                        {
                            messages = new ConcurrentQueue<LogObj>();               // VIENE TRONCATA CONTO IL RISCHIO DI ESAURIMENTO DELLE RISORSE
                            messages.Enqueue(new LogObj(type: LogType.WARNING, origin: "WriteLog", message: "----------------------------LOGS TRUNCATED AFTER SYSTEM.OUTOFMEMORYEXCEPTION---------------------------", clientName: "WriteLog task"));
                            continue;
                        }

                        // For this one HResult the log file's parent folder is recreated before
                        // the next pass.
                        if (ex.HResult == -2147024893)
                            Directory.CreateDirectory(PathManager.GetParent(logFilePath));
                    }
                }

                // Reached only when continueToWrite(true) returns false, meaning all queues are
                // empty and no operation is still counted live.
                streamWriterForLogFile.Flush();
                streamWriterForLogFile.Close();

                // Pulisce lo stato delle operazioni correnti e i progressi sul file di stato
                StatusIniFile.status.IniWriteValue("NOTE", "WriteLog task", null);
                StatusIniFile.status.IniWriteValue("CURRENT_OPERATIONS", null, null);
                StatusIniFile.status.IniWriteValue("NOTE", "WriteLog task", null);
                StatusIniFile.status.IniWriteValue("CURRENT_OPERATIONS", null, null);

                // One PROGRESS section per configured thread is written with null, numbered from
                // 1; with NumThreads 4 these are PROGRESS1 to PROGRESS4.
                for (int i = 0; i < CommandLine.Parameters.NumThreads; i++)
                    StatusIniFile.status.IniWriteValue("PROGRESS" + (i + 1).ToString(), null, null);

                // The result goes back to M365Timer: true normally, and false while WaitAllTasks
                // has STOP set.
                return !STOP;
            }, nameof(logWriterTask));

            // The lock is released only after Create returns, and only when the current thread
            // holds it.
            if (Monitor.IsEntered(logLock))
                Monitor.Exit(logLock);
        }

        /// <summary>
        /// Writes logs
        /// </summary>
        public static void WriteLog(string clientName, Exception ex)
        {
            // Exceptions are logged as ERROR using the text from ClassExtender.logMessage, so they
            // go to the console and the file like any other ERROR entry.
            WriteLog(clientName, LogType.ERROR, ClassExtender.logMessage(ex));
        }

        /// <summary>
        /// Publishes the queue sizes to STATUS and decides whether the writer keeps going. Any
        /// pending log, status or IBI item returns true. With the queues empty, true comes back
        /// only when checkCurrentOperations is set and HasLiveOperation is non-zero, after a 1 s
        /// wait. For example, 0 pending items and 2 live operations give true with the flag and
        /// false without it.
        /// </summary>
        private static bool continueToWrite(bool checkCurrentOperations)
        {
            int writeMessage = messages.Count;
            int writeToStatus = StatusIniFile.status_section_key_value.Count;
            int writeToIbi = ibi_section_key_value.Count;
            // HasLiveOperation runs on every call, so it also updates probe state and may clear
            // CURRENT_OPERATIONS.
            int writeLiveOperations = HasLiveOperation();

            StatusIniFile.status.IniWriteValue("STATUS", "writeMessage", writeMessage.ToString());
            StatusIniFile.status.IniWriteValue("STATUS", "writeToStatus", writeToStatus.ToString());
            StatusIniFile.status.IniWriteValue("STATUS", "writeToIbi", writeToIbi.ToString());
            StatusIniFile.status.IniWriteValue("STATUS", "checkCurrentOperations", checkCurrentOperations.ToString());
            StatusIniFile.status.IniWriteValue("STATUS", "writeLiveOperations", writeLiveOperations.ToString());

            if (writeMessage + writeToStatus + writeToIbi != 0)
            {
                StatusIniFile.status.IniWriteValue("STATUS", "continueToWrite", "true");
                return true;
            }
            else if (checkCurrentOperations && writeLiveOperations != 0)
            {
                StatusIniFile.status.IniWriteValue("STATUS", "continueToWrite", "true");
                OnedriveModule.Utils.Wait(1000);                           // WAIT 1 SEC FOR THE CURRENT OPERATION        
                return true;                                // I WANT TO CONTINUE TO WRITE THE PROGRESS OF CURRENT OPERATION PERCENTAGE
            }
            else
            {
                StatusIniFile.status.IniWriteValue("STATUS", "continueToWrite", "false");
                return false;
            }
        }

        /// <summary>
        /// Returns how many operations the writer should still wait for. It returns the full count
        /// as soon as one operation has no start time, is younger than STALL_TIMEOUT, or is
        /// progressing, and 0 when every open operation is older and silent. With the 12-minute
        /// timeout, operations aged 3 and 30 minutes give 2, while two 30-minute operations whose
        /// probes have not moved for 12 minutes give 0.
        /// </summary>
        private static int HasLiveOperation()
        {
            // With nothing open, the CURRENT_OPERATIONS section is written with null once and 0 is
            // returned.
            if (currentOperations.IsEmpty)
            {
                // Health check pulito una volta sola (non riscrive [CURRENT_OPERATIONS] ogni 10ms)
                if (!currentOpsSectionCleared)
                {
                    StatusIniFile.status.IniWriteValue("CURRENT_OPERATIONS", null, null);
                    currentOpsSectionCleared = true;
                }
                return 0;
            }

            currentOpsSectionCleared = false;
            DateTime now = DateTime.Now;
            foreach (var operation in currentOperations)
            {
                LogObj op = operation.Value;
                if (!op.beforeStart.HasValue || now - op.beforeStart.Value < STALL_TIMEOUT)
                    return currentOperations.Count;                 // Operazione recente o senza inizio noto: si attende

                if (_IsProgressing(operation.Key, now))
                    return currentOperations.Count;                 // Operazione attiva: viene rispettata
            }
            return 0;                                               // Tutte silenziose e oltre il timeout: si prosegue
        }

        /// <summary>
        /// Reads the client's probe. A changed reading records the time and counts as progress, and
        /// an unchanged one still counts while its last change is under STALL_TIMEOUT old. A
        /// missing probe, or one that throws, means no progress. Each call updates LastValue, so
        /// the first reading counts as progress unless it is -1.
        /// </summary>
        private static bool _IsProgressing(string clientName, DateTime now)
        {
            OperationProgress prog;
            if (!operationProgress.TryGetValue(clientName, out prog))
                return false;

            long value;
            try
            {
                value = prog.Probe();
            }
            catch
            {
                return false;
            }

            if (value != prog.LastValue)
            {
                prog.LastValue = value;
                prog.LastChange = now;
                return true;
            }
            return now - prog.LastChange < STALL_TIMEOUT;
        }

        /// <summary>
        /// Runs once per writer pass. With no open operations it clears every marker, queues null
        /// entries for the dump and cancel lines and deletes all dump files. Otherwise it first
        /// forgets markers of clients that have finished, then reports newly stuck ones.
        /// </summary>
        private static void _ReportStuckOperations()
        {
            if (currentOperations.IsEmpty)
            {
                if (!reportedStuck.IsEmpty)
                    reportedStuck.Clear();
                if (!dumpedStuck.IsEmpty)
                {
                    foreach (string clientName in dumpedStuck.Keys)
                        StatusIniFile.status_section_key_value.Enqueue(new string[] { "STUCK_OPERATIONS", clientName + " [dump]", null });
                    dumpedStuck.Clear();
                }
                if (!canceledStuck.IsEmpty)
                {
                    foreach (string clientName in canceledStuck.Keys)
                        StatusIniFile.status_section_key_value.Enqueue(new string[] { "STUCK_OPERATIONS", clientName + " [cancel]", null });
                    canceledStuck.Clear();
                }
                foreach (string dumpFile in dumpFiles.Values)
                {
                    // Deletion is best effort: a failed delete is ignored and the path is dropped
                    // anyway.
                    try { File.Delete(dumpFile); } catch { }
                }
                dumpFiles.Clear();
                return;
            }

            bool removed;
            /* The operation is no longer in the array, so we do not count it as "anomalous" anymore. */
            foreach (string orphan in reportedStuck.Keys)
            {
                if (!currentOperations.ContainsKey(orphan))
                    reportedStuck.TryRemove(orphan, out removed);
            }
            /* Operations no longer in progress: dump of the status completed */
            foreach (string orphan in dumpedStuck.Keys)
            {
                // A finished client loses its dump status line and its dump file in the same pass.
                if (!currentOperations.ContainsKey(orphan))
                {
                    dumpedStuck.TryRemove(orphan, out removed);
                    StatusIniFile.status_section_key_value.Enqueue(new string[] { "STUCK_OPERATIONS", orphan + " [dump]", null });
                    String dumpFile;
                    if (dumpFiles.TryRemove(orphan, out dumpFile))
                    {
                        try { File.Delete(dumpFile); } catch { }
                    }
                }
            }
            /* Operations no longer in progress: cancel completed and cancel action removed */
            foreach (string orphan in canceledStuck.Keys)
            {
                if(!currentOperations.ContainsKey(orphan))
                {
                    canceledStuck.TryRemove(orphan, out removed);
                    StatusIniFile.status_section_key_value.Enqueue(new string[] { "STUCK_OPERATIONS", orphan + " [cancel]", null });
                }
            }

            DateTime now = DateTime.Now;
            foreach (var operation in currentOperations)
            {
                // Operations without beforeStart cannot be aged, so they are never reported,
                // dumped or cancelled.
                if (!operation.Value.beforeStart.HasValue)
                    continue;

                TimeSpan elapsed = now - operation.Value.beforeStart.Value;
                // reportedStuck.TryAdd limits the soft-stall report and dump to once per stuck
                // client. At 5 minutes the line, with whole minutes elapsed, origin and message,
                // is queued and the dump written, and later passes find the marker and skip both.
                if (elapsed >= SOFT_STALL && reportedStuck.TryAdd(operation.Key, true))
                {
                    StatusIniFile.status_section_key_value.Enqueue(new string[] { 
                        "STUCK_OPERATIONS", 
                        operation.Key, 
                        String.Format("{0} - ferma da {1} min: {2} - {3}", 
                        now.ToString("dd-MM-yyyy HH:mm:ss"), (int)elapsed.TotalMinutes, operation.Value.origin, operation.Value.message) });

                    _WriteMiniDump(operation.Key, operation.Value);
                    dumpedStuck.TryAdd(operation.Key, true);
                }
                /* Stuck beyond the hard stall limit: try to apply the cancel action registered by RegisterCancelable */
                if (elapsed >= HARD_STALL && !_IsProgressing(operation.Key, now) && canceledStuck.TryAdd(operation.Key, true))
                {
                    // canceledStuck.TryAdd runs last, only after the age and probe tests pass, so
                    // the cancel fires at most once per client. A client that is still progressing
                    // is checked again on later passes.
                    _TryCancelOperation(operation.Key, operation.Value, elapsed);
                }
            }
        }

        /// <summary>
        /// Invokes the client's registered cancel action, if any. Without one, nothing is recorded,
        /// and since canceledStuck already holds the client there is no later attempt while it
        /// stays open.
        /// </summary>
        private static void _TryCancelOperation(string clientName, LogObj op, TimeSpan elapsed)
        {
            Action cancel;
            if (!cancelActions.TryGetValue(clientName, out cancel))
                return;

            try
            {
                /* First attempt: cooperative shutdown of the blocked/hung operation */
                cancel();
                // Success is recorded under 'client [cancel]' with the minutes elapsed, and an
                // exception from the action goes to ERRORS/CancelStuckOperation instead.
                StatusIniFile.status_section_key_value.Enqueue(new string[] {
                    "STUCK_OPERATIONS",
                    clientName + " [cancel]",
                    string.Format("{0} - ferma da {1} min: forzata la chiusura del client per sbloccarla ({2} - {3})",
                    DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), (int)elapsed.TotalMinutes,
                    op.origin, op.message)
                });
            }
            catch (Exception ex)
            {
                StatusIniFile.status_section_key_value.Enqueue(new string[] {
                    "ERRORS",
                    "CancelStuckOperation",
                    DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss") + " - " + clientName + ": " + ex.singleLineMessage()
                });
            }
        }

        /// <summary>
        /// Writes a small text file with the start time, current time, client name and full log
        /// message of the stuck operation. It records the file's path so the file can be deleted
        /// when the operation ends, and it needs beforeStart to have a value, which the caller
        /// checks.
        /// </summary>
        private static void _WriteMiniDump(string clientName, LogObj logObj)
        {
            string dumpFilePath = null; // senza esito lo rimuoviamo
            try
            {
                string dir = _GetDumpFolder();
                Directory.CreateDirectory(dir);
                // Invalid file-name characters are removed by splitting on them and rejoining with
                // underscores, so 'a:b' becomes 'a_b' on Windows. A null name becomes 'unknown',
                // and the result is cut to 80 characters.
                string safeName = string.Join("_", (clientName ?? "unknown").Split(Path.GetInvalidFileNameChars()));
                if (safeName.Length > 80)
                    safeName = safeName.Substring(0, 80);
                // The name has the form '<SOFT_STALL minutes>minstuck_<start as
                // yyyy_MM_dd_HH_mm_ss>_<safeName>.txt', so with the default threshold it starts
                // with '5minstuck_'.
                dumpFilePath = Path.Combine(dir, string.Format(format: "{0}minstuck_{1}_{2}.txt",
                    arg0: SOFT_STALL.Minutes,
                    arg1:logObj.beforeStart.Value.ToString("yyyy_MM_dd_HH_mm_ss"), 
                    arg2: safeName));

                string header = "START : " + logObj.beforeStart.Value.ToString("yyyy/MM/dd HH:mm:ss") + "\n";
                header += "NOW : " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "\n";
                header += "CLIENT NAME : " + clientName + "\n";
                header += "COMPLETE MESSAGE : " + logObj.GetLogMessage(printToConsole:true, showClientName: true);

                File.WriteAllText(dumpFilePath, header, Encoding.UTF8);
                // The path is stored only after the write succeeds. On failure the partial file is
                // deleted and the error goes to ERRORS/StackDump.
                dumpFiles[clientName] = dumpFilePath;

                StatusIniFile.status_section_key_value.Enqueue(new string[] {
                    "STUCK_OPERATIONS",
                    clientName + " [dump]",
                    DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss") + " - stack dump: " + dumpFilePath
                });
            }
            catch (Exception ex)
            {
                try { if (dumpFilePath != null) File.Delete(dumpFilePath); } catch { }
                StatusIniFile.status_section_key_value.Enqueue(new string[] {
                    "ERRORS",
                    "StackDump",
                    DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss") + " - " + ex.singleLineMessage()
                });
            }
        }

        /// <summary>
        /// Picks the dump folder: 'dumps' next to the status file, else next to the log file, else
        /// under varglobal.tempFolder. An exception in one step falls through to the next.
        /// </summary>
        private static string _GetDumpFolder()
        {
            try
            {
                if (StatusIniFile.status != null && !ClassExtender.IsNullOrEmpty(StatusIniFile.status.path))
                    return Path.Combine(PathManager.GetParent(StatusIniFile.status.path), "dumps");
            }
            catch { }
            try
            {
                if (!ClassExtender.IsNullOrEmpty(logFilePath))
                    return Path.Combine(PathManager.GetParent(logFilePath), "dumps");
            }
            catch { }
            return Path.Combine(varglobal.tempFolder, "dumps");
        }

        /// <summary>
        /// Writes section/key/value triples to the IBI file
        /// </summary>
        public static void WriteIbi(params string[] values)
        {
            // Consumes the arguments as triples of section, key and value and writes each straight
            // to the IBI file without queueing, so the count must be a multiple of three.
            for (int i = 0; i < values.Length; i += 3)
            {
                ibi.IniWriteValue(values[i], values[i + 1], values[i + 2]);
            }
        }

        /// <summary>
        /// Queues the triples for the IBI timer instead of writing them at once, then starts the
        /// drain.
        /// </summary>
        public static void WriteIbi_old(params string[] values)
        {
            for (int i = 0; i < values.Length; i += 3)
            {
                ibi_section_key_value.Enqueue(new string[] { values[i], values[i + 1], values[i + 2] });
            }
            WriteIbi();
        }

        /// <summary>
        /// Drains ibi_section_key_value on a timer. It returns at once when the queue is empty or
        /// an existing timer is not ready. Otherwise it takes ibiLock within varglobal.timeForLock
        /// and hands M365Timer.Create a delegate that writes every queued triple.
        /// </summary>
        public static void WriteIbi()
        {
            if (ibi_section_key_value.IsEmpty)
                return;

            if (ibiWriterTask != null)
                if (!ibiWriterTask.IsReady())
                    return;

            if (!Monitor.TryEnter(ibiLock, varglobal.timeForLock))
            {
                WriteLog(clientName: "SingleTaskManager", LogType.WARNING, string.Format("Il lock dopo {0} ms non è disponibile", varglobal.timeForLock));
                return;    // E' UN ERRORE BLOCCANTE, POICHE' IL LOCK DEVE SEMPRE ESSERE DISPONIBILE
            }

            M365Timer.Create(ref ibiWriterTask, () =>
            {
                // The delegate returns false when there was nothing to write and true after
                // draining.
                if (ibi_section_key_value.IsEmpty)
                    return false;

                while (!ibi_section_key_value.IsEmpty)
                {
                    if (!ibi_section_key_value.TryDequeue(out string[] section_key_value))
                        break;
                    ibi.IniWriteValue(section_key_value[0], section_key_value[1], section_key_value[2]);

                }
                return true;
            }, nameof(ibiWriterTask));

            // The lock is released only after Create returns, and only by the thread that holds
            // it.
            if (Monitor.IsEntered(ibiLock))
                Monitor.Exit(ibiLock);
        }

        /// <summary>
        /// Scrive i settings dell'Iterazione Corrente nel file di IBI. 
        /// In genere chiamato dall'oggetto BackupSettingsWriter
        /// </summary>
        public static void WriteIbi(Dorletia.OnedriveModule.JobIbiFile settings)
        {
            // A MinValue LastStart means no iteration has started, so nothing is written.
            if (settings.HEADER_lastStart == DateTime.MinValue)
                return;

            // CycleNumber and LastCopy both take the current index. The iteration also gets its
            // own section named by that index: for index 3, section '3' holds Path, DateTime and
            // BackupType, and index 0 is always recorded as type F.
            WriteIbi(new String[]{
                // ***************************************************************  
                "HEADER", "LastResult",         ((int)(settings.HEADER_iterationResult)).ToString(),
                "HEADER", "LastStart",          settings.HEADER_lastStart.ToString("yyyyMMddHHmmss"),
                "HEADER", "LastEnd",            settings.HEADER_lastEnd.ToString("yyyyMMddHHmmss"),
                "HEADER", "IsRunning",          settings.HEADER_isRunning ? "yes" :"no",
                // ***************************************************************  
                "BACKUP", "BackupId",           settings.BACKUP_idBackup,
                // "YourName.onmicrosoft.com"
                "BACKUP", "OrgName",            CommandLine.Parameters.Domain,
                "BACKUP", "CycleNumber",        settings.ITERATION_currentIndex.ToString(),
                "BACKUP", "NumOfCopies",        settings.BACKUP_nCopies.ToString(),
                "BACKUP", "LastCopy",           settings.ITERATION_currentIndex.ToString(),
                "BACKUP", "BackupType",         settings.BACKUP_backupType.ToString(),
                "BACKUP", "FileFormat",         CommandLine.Parameters.FileFormat.ToString(),
                // ***************************************************************
                "ITERATION"                     , "CurrentIndex"        , settings.ITERATION_currentIndex.ToString(),
                "ITERATION"                     , "BackupFolderPath"    , settings.ITERATION_iterationFolderPath,
                settings.ITERATION_currentIndex.ToString() , "Path"     , settings.ITERATION_iterationFolderPath,
                settings.ITERATION_currentIndex.ToString() , "DateTime" , settings.HEADER_lastStart.ToString("yyyyMMddHHmmss"),
                settings.ITERATION_currentIndex.ToString() , "BackupType" , settings.ITERATION_currentIndex == 0 ? "F" : settings.BACKUP_backupType.ToString()
                // ***************************************************************  
            });

            // The Product letter follows the command: O, S, T or E. Any other command writes no
            // Product key.
            switch (varglobal.command)
            {
                case Command365.BACKUPONEDRIVE: 
                    WriteIbi("BACKUP", "Product", "O");
                    break;
                case Command365.BACKUPSHAREPOINT:
                    WriteIbi("BACKUP", "Product", "S");
                    break;
                case Command365.BACKUPTEAMS:
                    WriteIbi("BACKUP", "Product", "T");
                    break;
                case Command365.BACKUP:
                    WriteIbi("BACKUP", "Product", "E");
                    break;
            }

            // FirstExecution is written only while the key is empty, so it keeps the first
            // LastStart ever recorded in this IBI file.
            if (ibi.IniReadValue("BACKUP", "FirstExecution", "") == "")
            {
                WriteIbi(new String[] {
                // ***************************************************************  
                "BACKUP", "FirstExecution",     settings.HEADER_lastStart.ToString("yyyyMMddHHmmss") });
                // ***************************************************************  

            }

        }

        /// <summary>
        /// Writes lookup entries in both directions, name to id and id to name. When sites_users is
        /// given, only sites are written and the method returns, so users and teams are ignored.
        /// Otherwise users are written if given, followed by teams and channels.
        /// </summary>
        public static void Write_Lists(IEnumerable<Dorletia.OnedriveModule.Model.SharePointTriplet> sites_users, List<User> users,
                                       Dictionary<Team, List<Channel>> teams_channels, GraphManager graph = null)
        {
            if (sites_users != null)
            {
                foreach(Dorletia.OnedriveModule.Model.SharePointTriplet siteTriplet in sites_users)
                {
                    WriteIbi("SITES", siteTriplet.site.Name, siteTriplet.site.Id);
                    WriteIbi("SITES", siteTriplet.site.Id, $"{siteTriplet.site.Name}|{siteTriplet.site.Id}");

                    // Group details are fetched only while the site's section has no MembersIDs,
                    // so each site is looked up once per IBI file, and the section is written only
                    // when both the group and the member list come back.
                    if (graph != null && ibi.IniReadValue(siteTriplet.site.Id, "MembersIDs", "") == "")
                    {
                        (Microsoft.Graph.Models.Group, List<User>) groupResult = graph.GetGroupByName(siteTriplet.site.Name);
                        Microsoft.Graph.Models.Group group = groupResult.Item1;
                        List<User> groupMembers  = groupResult.Item2;


                        if (group != null && groupMembers != null)
                        {
                            // Member ids are joined with '|', so two members give 'id1|id2'.
                            WriteIbi(siteTriplet.site.Id, "ID", siteTriplet.site.Id,
                                     siteTriplet.site.Id, "Name", siteTriplet.site.Name,
                                     siteTriplet.site.Id, "Description", group.Description,
                                     siteTriplet.site.Id, "MembersIDs", string.Join("|", from m in groupMembers select m.Id)
                            );
                      }
                    }
                }
                return;
            }
            else if (users != null)
            {
                foreach (User user in users)
                {
                    WriteIbi("USERS", user.Mail, user.Id);
                    WriteIbi("USERS", user.Id, user.Mail);
                }
            }

            if(teams_channels != null)
            {
                foreach(KeyValuePair<Team, List<Channel>> team_channels in teams_channels)
                {
                    // Each team gets a section keyed by its id holding Name, and a section keyed
                    // by its display name holding ID plus every channel in both directions.
                    WriteIbi(team_channels.Key.Id, "Name", team_channels.Key.DisplayName);
                    WriteIbi(team_channels.Key.DisplayName, "ID", team_channels.Key.Id);
                    foreach (Channel channel in team_channels.Value)
                    {
                        WriteIbi(team_channels.Key.DisplayName, channel.DisplayName, channel.Id);
                        WriteIbi(team_channels.Key.DisplayName, channel.Id, channel.DisplayName);
                    }
                }
            }
        }


        /// <summary>
        /// Drains everything in order: pending logs, queued DB queries, STOP so the writer delegate
        /// reports false, each DB manager's wait, IBI data, the log writer and the status file.
        /// STOP is cleared at the end.
        /// </summary>
        public static void WaitAllTasks()
        {
            // Scrive tutti i log presenti
            WriteLog();

            // Esegue tutte le query in coda
            varglobal.dbManager?.ProcessQueries();
            varglobal.exchange365DBManager?.ProcessQueries();

            // Termina il wait chiudendo la coda dei messaggi
            STOP = true;

            // The second kick runs with STOP set, so the timer's next result is false once the
            // queues are empty.
            WriteLog();

            // Attende la scrittura dei vari messaggi
            if (varglobal.dbManager != null)
            {
                WriteLog(clientName: "SingleTaskManager", type: LogType.IMPORTANT, message: "I'm waiting dbManager");
                varglobal.dbManager.Wait();
            }
            if (varglobal.exchange365DBManager != null)
            {
                WriteLog(clientName: "SingleTaskManager", type: LogType.IMPORTANT, message: "I'm waiting exchange365DBManager");
                varglobal.exchange365DBManager.Wait();
            }
            if(varglobal.m365HelperDB != null)
            {
                WriteLog(clientName: "SingleTaskManager", type: LogType.IMPORTANT, message: "I'm waiting m365HelperDB");
                varglobal.m365HelperDB.Wait();
            }
            // Scrive il file di IBI se necessario
            WriteIbi();
            // IBI data written directly is flushed before the IBI timer's queue is consumed.
            ibi?.Flush();
            if (ibiWriterTask != null)
            {
                WriteLog(clientName: "SingleTaskManager", type: LogType.IMPORTANT, message: "I'm waiting ibiWriterTask");
                ibiWriterTask.ConsumeWholeQueue();
            }

            // Scrive il file di LOG se necessario
            WriteLog(clientName: "SingleTaskManager", type: LogType.IMPORTANT, message: "I'm waiting logWriterTask");
            // ConsumeWholeQueue is called without a null check, so the log writer timer must
            // already exist from an earlier WriteLog call.
            logWriterTask.ConsumeWholeQueue();

            // Scrive lo stato se necessario
            StatusIniFile.status?.Flush();

            // Reset del flag
            STOP = false;
        }


        /// <summary>
        /// Shuts down after a user abort. Pending log entries and the operation table are replaced
        /// with empty ones and the status writer is stopped. An ABORT line and the final STATUS
        /// values (Result A, Status F, IsRunning no) are then written, the DB managers are stopped,
        /// and WaitAllTasks drains what remains.
        /// </summary>
        public static void Abort()
        {
            messages = new ConcurrentQueue<LogObj>();
            // An empty operation table makes HasLiveOperation return 0, so the writer stops
            // waiting on operations that were open at the abort.
            currentOperations = new ConcurrentDictionary<string, LogObj>();
            StatusIniFile.Stop();
            WriteLog(clientName: "SingleTaskManager", type: LogType.ABORT, message: "Abort called by the user. Now will exit from the program.");
            StatusIniFile.WriteStatus(
                "STATUS", "Result", "A",
                "STATUS", "Status", "F",
                "STATUS", "Stop application", DateTime.Now.ToString("dd-MM-yyyy HH:mm:sss.ffff"),
                "STATUS", "IsRunning", "no"
                );
            varglobal.dbManager?.Stop();
            varglobal.exchange365DBManager?.Stop();
            WaitAllTasks();
        }


    }
}
