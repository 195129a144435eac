/*
 * Keeps a process-wide cache of OneDrive and SharePoint file and folder entities keyed by path,
 * which Exists, Get, GetChildren, GetParent and Remove query and Get can extend with parents built
 * from cached descendants. CheckAbort turns the global ABORT and INSUFFICIENT_SPACE flags into
 * calls on the given managers, and runs the job-state write and the global abort at most once each
 * through interlocked guards. The CreateWaitingTimer wrappers time a delegate, register it in
 * SingleTaskManager.currentOperations, write a running status and then a result log line, and
 * unregister it in a finally block. The rest are small helpers: combining results, naming the
 * calling method from the stack trace, starting tasks with a timeout, draining queues on several
 * threads, and parsing the IBI date format.
 */
using Dorletia.OnedriveModule.Managers;
using Dorletia.OnedriveModule.Managers.JobManagers;
using Dorletia.OnedriveModule.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;

namespace Dorletia.OnedriveModule
{
    public class Utils
    {
        protected static readonly object resourceLock = new object();
        /// <summary>
        /// Path-keyed cache of known entities. Only one entity is kept per path whatever its type,
        /// because Add and Get use GetOrAdd and so the first entry stored for a path wins.
        /// </summary>
        private static ConcurrentDictionary<string, FileFolderEntity> resources = new ConcurrentDictionary<string, FileFolderEntity>();

        // guard singoli per evitare side-effect reentranti
        private static int _globalAbortDone = 0;
        /// <summary>
        /// Both guards go from 0 to 1 through Interlocked.Exchange and nothing in this class sets
        /// them back, so the work they protect in CheckAbort runs once for the life of the process,
        /// even after Clear.
        /// </summary>
        private static int _abortIbiWritten = 0;

        /// <summary>
        /// Check if the current thread is aborted, and in case abort the current settings
        /// </summary>
        /// <returns></returns>
        public static bool CheckAbort(JobIbiFile settings = null, JobManager jobManager = null, Exchange365BackupManager exchangeBackupManager = null, Exchange365RestoreManager exchangeRestoreManager = null)
        {
            // ------ insufficient space ------
            if (varglobal.INSUFFICIENT_SPACE)
            {
                // Insufficient space is checked before ABORT and takes priority. The managers are
                // cleared rather than aborted, and the job file and the global abort are left
                // alone, yet the method still returns true so the caller stops.
                if (jobManager != null) jobManager.Clear();
                if (exchangeBackupManager != null) exchangeBackupManager.Clear();
                if (exchangeRestoreManager != null) exchangeRestoreManager.Clear();
                return true;
            }

            // ------ normal abort ------
            if (!varglobal.ABORT)
                return false;

            // 1) richiesta immediata di stop ai manager
            if (exchangeBackupManager != null) exchangeBackupManager.Abort();
            // All managers passed in are asked to abort on every call while ABORT is set. Only the
            // job file write and the global abort below are limited to one run.
            if (exchangeRestoreManager != null) exchangeRestoreManager.Abort();
            if (jobManager != null) jobManager.Abort();

            // 2) aggiorna lo stato del job una sola volta
            if (settings != null && Interlocked.Exchange(ref _abortIbiWritten, 1) == 0)
            {
                // Interlocked.Exchange returns the old value, so only the first caller that passes
                // settings gets here. A later caller with a different settings object does not
                // have its job file marked as aborted.
                settings.HEADER_iterationResult = ResultValue.Aborted;
                settings.HEADER_lastEnd = DateTime.Now;
                settings.HEADER_isRunning = false;
                SingleTaskManager.WriteIbi(settings);
            }

            // 3) esegui l'abort globale una sola volta, tramite il flag _globalAbortDone
            if (Interlocked.Exchange(ref _globalAbortDone, 1) == 0)
            {
                // The operation registry is emptied before the global abort, so the status readers
                // stop showing operations that are being torn down.
                SingleTaskManager.currentOperations.Clear();
                SingleTaskManager.Abort();
            }

            return true;
        }


        public static bool Exists(string path, FileFolderEntityType type, bool searchExatly = true, bool searchChildren = false)
        {
            // Trailing separators are removed so that "A/B/" and "A/B" give the same key as stored
            // entries.
            path = path.TrimEnd('/').TrimEnd('\\');
            if (!resources.Any())
                return false;

            // For the empty path, searching children means asking whether any top-level entry
            // exists, one whose nParts is 1.
            if (path == "" & searchChildren)
                return resources.Any(r => r.Value.nParts == 1);

            // For the empty path with no child search, the result is true if any cached key uses
            // "/" as its separator.
            if (path == "" && !searchChildren)
                return resources.Any(r => PathManager.GetSeparator(r.Key) == "/");

            string separator = PathManager.GetSeparator(path);
            var nPart = PathManager.GetFoldersNames(path).Count;
            // An exact hit needs both the same path and the same type. A child hit needs the
            // prefix path plus separator, exactly one more part and a child type. For "A/B" (2
            // parts), "A/B/c" with nParts 3 matches, "A/B/c/d" is too deep, and "A/BC" fails the
            // separator prefix.
            var exists = resources.Any(res =>
                    searchExatly && res.Key == path && res.Value.type == type
                    || searchChildren && res.Key.StartsWith(path + separator) && res.Value.nParts == nPart + 1 && FileFolderEntityTypeManager.GetChildrenTypes(type).Contains(res.Value.type)
            );
            return exists;
        }

        /// <summary>
        /// Adding does not overwrite. A later entity with the same path but a different type is
        /// dropped without notice.
        /// </summary>
        public static void Add(FileFolderEntity resource)
        {
            // add the resource if not already present
            resources.GetOrAdd(resource.path, resource);
        }

        public static FileFolderEntity Get(string path, FileFolderEntityType type)
        {
            // se il path è vuoto allora devo restituire la root, quindi in questo caso non è necessario cercare perché non c'è alcun record nel database delle risorse, visto che non può aver memorizzato la root anche perché non ha path
            if (path == "")
            {
                // The empty path is never stored, so a root is returned instead: the OneDrive root
                // for any OneDrive type, and the SharePoint root for every other type.
                if (type == FileFolderEntityType.OD_File || type == FileFolderEntityType.OD_Folder || type == FileFolderEntityType.OD_Root)
                    return FileFolderEntity.GetOneDriveRoot();
                else
                    return FileFolderEntity.GetSharePointRoot();
            }

            // tento di prendere la risorsa esatta
            var res_i = resources.Values.Where(r => r.path == path && r.type == type);
            // An exact match on both path and type comes first, before any parent is built from a
            // descendant.
            if (res_i.Any())
                return res_i.First();

            // tento di prendere una risorsa la cui parte iniziale del path è la stessa del path cercato
            string slash = PathManager.GetSeparator(path);
            // Any cached descendant of a child type, at any depth under path plus separator, can
            // serve to build the missing ancestor.
            res_i = resources.Values.Where(r => r.path.StartsWith(path + slash) && FileFolderEntityTypeManager.GetChildrenTypes(type).Contains(r.type));
            if (!res_i.Any())
                return null;

            // vado a estrarre la parte corretta del path che mi serve dal path più lungo
            var res_ii = res_i.First();
            // The ancestor entity for the requested path is built from the first descendant found,
            // and which one that is depends on the dictionary's enumeration order. A null result
            // means the extraction failed and ends the lookup.
            var res_iii = res_ii.ExtractParentWithPath(path);
            if (res_iii == null)
                return null;

            // vado ad aggiungere al database di risorse la risorsa, se esiste già non viene aggiunta e l'operazione viene ignorata
            var res_iv = resources.GetOrAdd(res_iii.path, res_iii);
            // GetOrAdd caches the rebuilt parent. If another thread stored that path first, its
            // entity is returned instead, so callers share one instance per path.
            return res_iv;
        }

        public static void Remove(string path, FileFolderEntityType type, bool removeExatly, bool removeAllChildren = false)
        {
            // The two flags can be combined. With removeAllChildren, descendants of child types
            // are removed at every depth, not only the next level as in Exists and GetChildren.
            var separator = PathManager.GetSeparator(path);
            // Values returns a snapshot, so removing entries while looping over it does not upset
            // the enumeration. TryRemove works by key and removes whatever entity is stored at
            // that path.
            var resources_ = resources.Values;
            foreach (var r in resources_)
                if ((removeExatly && r.path == path && r.type == type)
                    || (removeAllChildren && r.path.StartsWith(path + separator) && FileFolderEntityTypeManager.GetChildrenTypes(type).Contains(r.type))
                )
                    resources.TryRemove(r.path, out var removed);
        }

        public static List<FileFolderEntity> GetChildren(string path, FileFolderEntityType type)
        {
            string separator = PathManager.GetSeparator(path);
            var nparts = PathManager.GetFoldersNames(path).Count;
            var childrenTypes = FileFolderEntityTypeManager.GetChildrenTypes(type);
            // Candidates are top-level entries for the empty path, or any descendant of a child
            // type under path plus separator. The loop below then keeps only those exactly one
            // level deeper.
            var children = resources.Values.Where(r =>
                    (path == "" && r.nParts == 1 && childrenTypes.Contains(r.type))
                    || (r.path.StartsWith(path + separator) && childrenTypes.Contains(r.type))
            );
            if (!children.Any())
                return new List<FileFolderEntity>();

            List<FileFolderEntity> output = new List<FileFolderEntity>();
            foreach (var child in children)
            {
                // Direct children only. For "A/B", with nparts 2, an entry with nParts 3 is kept
                // and one with nParts 4 is skipped.
                if (child.nParts == nparts + 1)
                    output.Add(child);
            }
            return output;
        }

        public static void Clear()
        {
            // Empties the entity cache only. The abort guards are left as they are.
            resources.Clear();
        }

        public static FileFolderEntity GetParent(string path, PlatformType platformType)
        {
            var parentPath = PathManager.GetParent(path);
            // The parent's type is worked out from the parent path and the platform. Get may then
            // return a root, a cached entry, or a parent newly built from a cached descendant.
            var parentType = FileFolderEntityTypeManager.GetParentType(parentPath, platformType);
            var res = Get(parentPath, parentType);
            return res;
        }

        internal static PlatformType GetPlatformTypeFromCommand(Command365 command)
        {
            switch (command)
            {
                // Commands without a platform prefix in their name belong to Exchange. Any command
                // not listed in the switch falls back to FileFolder.
                case Command365.LIST:
                case Command365.BACKUP:
                case Command365.SINGLERESTORE:
                case Command365.MULTIRESTORE:
                    return PlatformType.Exchange365;

                case Command365.BACKUPONEDRIVE:
                case Command365.RESTOREONEDRIVE:
                case Command365.LISTUSERS:
                    return PlatformType.Onedrive;
                case Command365.LISTSITESSHAREPOINT:
                case Command365.BACKUPSHAREPOINT:
                case Command365.RESTORESHAREPOINT:
                    return PlatformType.SharePoint;
                case Command365.LISTTEAMS:
                case Command365.BACKUPTEAMS:
                case Command365.RESTORETEAMS:
                    return PlatformType.MicrosoftTeams;
            }

            return PlatformType.FileFolder;
        }

        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(
            IEnumerable<TSource> source, Func<TSource, TKey> keySelector, IEqualityComparer<TKey> comparer)
        {
            // The checks live in this method and not in the iterator, so a null argument throws at
            // the call. Inside a yield method it would not throw until the sequence is first
            // enumerated.
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (keySelector == null)
                throw new ArgumentNullException(nameof(keySelector));
            if (comparer == null)
                throw new ArgumentNullException(nameof(comparer));

            return DistinctByImpl(source, keySelector, comparer);
        }


        private static IEnumerable<TSource> DistinctByImpl<TSource, TKey>(
                    IEnumerable<TSource> source, Func<TSource, TKey> keySelector, IEqualityComparer<TKey> comparer)
        {
            // The set uses the given comparer, so with StringIEqualityComparer the keys "A" and
            // "a" count as equal. The first element for each key is yielded, in source order, and
            // later duplicates are skipped.
            var knownKeys = new HashSet<TKey>(comparer);
            foreach (var element in source)
            {
                if (knownKeys.Add(keySelector(element)))
                    yield return element;
            }
        }

        public static string GetOrigin()
        {
            StackTrace stackTrace = new StackTrace();

            // Frame 0 is GetOrigin itself, frame 1 its caller and frame 2 the caller's caller. The
            // result is "frame2 -> frame1", or just frame 1 when frame 2 cannot be named.
            var logA = _getLevelInfo(stackTrace, 2);
            var logB = _getLevelInfo(stackTrace, 1);
            if (logA == "")
                return logB;
            else
                return logA + " -> " + logB;
        }

        /// <summary>
        /// Method to retrieve information about the caller of the current context. If one of the functions in the chain (GetCallerOrigin, WriteLog, LogObj, WriteFeedback) is mentioned, 
        /// it re-calls the function passing it a higher level (+1), until it is excluded from the result.
        /// </summary>
        public static string GetCallerOrigin(StackTrace stackTrace = null, int indexA = 4, int indexB = 3)
        {
            if (stackTrace == null)
                stackTrace = new StackTrace();

            var logA = _getLevelInfo(stackTrace, indexA);
            // When a logging helper shows up at either index, both indices move up by one and the
            // same trace is searched again. The result then names the first two frames outside the
            // logging chain. The recursion ends because a level past FrameCount gives "", which
            // contains no helper name.
            if ((logA.Contains("WriteLog") || logA.Contains("GetCallerOrigin") || logA.Contains("LogObj") || logA.Contains("WriteFeedback")))
                return GetCallerOrigin(stackTrace, indexA + 1, indexB + 1);

            var logB = _getLevelInfo(stackTrace, indexB);
            if ((logB.Contains("WriteLog") || logB.Contains("GetCallerOrigin") || logB.Contains("LogObj") || logB.Contains("WriteFeedback")))
                return GetCallerOrigin(stackTrace, indexA + 1, indexB + 1);

            if (logA == "")
                return logB;
            else
                return logA + " -> " + logB;
        }

        /// <summary>
        /// Returns "Type.Method" for the frame at the given level, or "" when the level is past the
        /// end of the trace or the method, its type or the type name is missing.
        /// </summary>
        private static string _getLevelInfo(StackTrace stackTrace, int level)
        {
            if (stackTrace.FrameCount <= level)
                return "";

            var stackFrame = stackTrace.GetFrame(level);
            var method = stackFrame.GetMethod();
            if (method == null)
                return "";

            var declaringType = method.DeclaringType;
            if (declaringType == null)
                return "";

            string by = method.DeclaringType.Name;

            if (by.IsNullOrEmpty())
                return "";

            string bm = method.Name;

            // delegates (anonymous methods)
            if (by.Contains("<") && method.DeclaringType.DeclaringType != null)
            {
                by = method.DeclaringType.DeclaringType.Name;
                bm = method.DeclaringType.Name.GetAfter("<").GetBefore(">");
            }

            // state machines (async methods)
            if (bm == "" && method.Name.Contains("<"))
                bm = method.Name.GetAfter("<").GetBefore(">");

            string result = by + "." + bm;
            return result;
        }

        public static ResultValue GetAverageResult(params ResultValue[] results)
        {
            // A single result is returned as it is, even Aborted. An empty array skips both checks
            // and the loop and gives OK.
            if (results.Length == 1)
                return results[0];

            // Error survives only when every result is Error. In the loop, result starts as OK and
            // can become Error only if it already is.
            if (results.Length > 0 && results.All(r => r == ResultValue.Error))
                return ResultValue.Error;

            var result = ResultValue.OK;
            foreach (var res in results)
            {
                // Any Aborted result wins at once, wherever it stands in the array.
                if (res == ResultValue.Aborted)
                    return res;

                // Errors mixed with successes are reported as SomeWarnings. [OK, Error] gives
                // SomeWarnings, [Error, Error, OK] gives SomeWarnings, and [Error, Aborted] gives
                // Aborted. Other values, such as Running, leave the result unchanged.
                if (res == ResultValue.Error)
                    result = result == ResultValue.Error ? ResultValue.Error : ResultValue.SomeWarnings;
                else if (res == ResultValue.SomeWarnings)
                    result = ResultValue.SomeWarnings;

            }

            return result;
        }

        public static bool ItemInList<T>(T itemToFound, params T[] items)
        {
            // Uses the default equality of T, so strings are compared case-sensitively here.
            // StringInList below ignores case.
            return items.Contains(itemToFound);
        }

        internal static bool StringInList(string itemToFound, IEnumerable<string> items)
        {
            return items.Contains(itemToFound, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Metodo che ti permette di passare una lambda function tipo () => { return stringa} e
        /// facendo la funzione prova in sequenza tutte le lambda function fino a che una di queste
        /// ritorna result oppure ritorna null.
        /// </summary>
        /// <param name="functions"></param>
        /// <returns></returns>
        public static T TryMethods<T>(params Func<T>[] functions)
        {
            // The functions run in order, and none after the first non-null result is called. When
            // T is a non-nullable value type, result != null is always true, so the first
            // function's result is returned.
            foreach (var fun in functions)
            {
                var result = fun();
                if (result != null)
                    return result;
            }
            // Reached when there are no functions or every one returned null, and gives
            // default(T).
            return default;
        }

        public static (T, bool) StartTaskWithTimeout<T>(Task<T> task, int seconds, string clientName)
        {
            // The task must be unstarted (Created), because Task.Start throws
            // InvalidOperationException on a task that is already running or finished.
            task.Start();
            // Blocks the calling thread for at most the given number of seconds. An exception
            // thrown by the task reaches the caller and is not turned into a false result.
            var t = task.Wait(TimeSpan.FromSeconds(seconds));
            if (t && task.Exception == null)
                return (task.Result, true);
            else if (task.Exception != null)
                throw task.Exception;
            // On timeout the task is not cancelled and keeps running in the background. The caller
            // gets (default, false) and a warning is logged under clientName.
            SingleTaskManager.WriteLog(clientName, LogType.WARNING, $"After {seconds} seconds, the task is not completed!");
            return (default, false);
        }

        public static bool StartTaskWithTimeout_void(string clientName, Task task, int seconds)
        {
            // Same contract as the generic overload: the task must be unstarted, and on timeout it
            // is left running while the method logs a warning and returns false.
            task.Start();
            var t = task.Wait(TimeSpan.FromSeconds(seconds));
            if (t && task.Exception == null)
                return true;
            else if (t && task.Exception != null)
                throw task.Exception;
            SingleTaskManager.WriteLog(clientName, LogType.WARNING, $"After {seconds} seconds, the task is not completed!");
            return false;
        }

        public static bool IsReadyTask<T>(ref Task<T> t, bool setNullIfWaiting, bool retry = true)
        {
            // A null task counts as ready, so the caller may create a new one.
            if (t == null)
                return true;

            // Il task è in una stato che indica che non può più transitare in uno stato in cui è possibile
            // ottenere un risultato o lanciare un'eccezione, quindi il task è pronto ad essere utilizzato.
            if (t.Status == TaskStatus.Created
                || t.Status == TaskStatus.RanToCompletion
                || t.Status == TaskStatus.Canceled
                || t.Status == TaskStatus.Faulted)
            {
                // A task still in Created is not disposed, because Task.Dispose throws
                // InvalidOperationException on a task that has not finished.
                if (t.Status != TaskStatus.Created)
                    t.Dispose();
                return true;
            }

            // Il task è pianificato per l'esecuzione ma non ha ancora terminato
            else if (t.Status == TaskStatus.WaitingForActivation
                || t.Status == TaskStatus.WaitingToRun
                || t.Status == TaskStatus.WaitingForChildrenToComplete)
            {
                return false;
            }
            // Running tasks also end here and count as not ready.
            return false;
        }

        public static Queue<int> GetReadyTimersIndexes(ConcurrentDictionary<int, M365Timer> timers, bool consumeAll)
        {
            Queue<int> output = new Queue<int>();

            foreach (var timer in timers)
            {
                // A null timer counts as ready. With consumeAll false the queue holds at most one
                // index, the first ready one in the dictionary's enumeration order.
                if (timer.Value == null || timer.Value.IsReady())
                {
                    output.Enqueue(timer.Key);
                    if (!consumeAll)
                        break;
                }
            }

            return output;
        }

        public static void WaitAllTimers(IEnumerable<M365Timer> timers)
        {
            // Timers are drained one after another on the calling thread, and null entries are
            // skipped.
            foreach (var t in timers)
                t?.ConsumeWholeQueue();
        }

        public static void WaitAllTimers(params M365Timer[] timers)
        {
            foreach (var t in timers)
                t?.ConsumeWholeQueue();
        }

        public static T CreateWaitingTimer<T>(
    Func<T> func,
    string from,
    string message,
    string clientName,
    bool writeLog = true)
        {
            var start = DateTime.Now;

            // owner is false when the same key is already registered, for example in a nested call
            // for the same client. The outer registration then stays in place.
            var opKey = _BeginOperation(from, message, clientName, start, null, out bool owner);
            try
            {
                // The running state is written only to the status file as the current operation,
                // not as a log line.
                _writeFeedback(from, message, clientName, false, start, ResultValue.Running, null, null, null);

                var result = func();

                var end = DateTime.Now;
                var dur = end - start;

                _writeFeedback(from, message, clientName, writeLog, start, ResultValue.OK, end, dur, null);

                return result;
            }
            catch
            {
                var end = DateTime.Now;
                var dur = end - start;

                _writeFeedback(from, message, clientName, writeLog, start, ResultValue.Error, end, dur, null);
                // throw; rethrows the original exception with its stack trace after the error
                // feedback is written.
                throw;
            }
            finally
            {
                // Runs on success and on failure, so the operation registry does not keep entries
                // for finished work.
                _EndOperation(opKey, owner);
            }
        }



        public static IEnumerable<T> CreateWaitingTimer_List<T>(
    Func<IEnumerable<T>> func,
    string from,
    string message,
    string clientName,
    bool writeLog = true)
        {
            var start = DateTime.Now;

            var opKey = _BeginOperation(from, message, clientName, start, null, out bool owner);
            try
            {
                _writeFeedback(from, message, clientName, false, start, ResultValue.Running, null, null, null);

                var values = func();

                var end = DateTime.Now;
                var dur = end - start;

                // Count() enumerates the result. A lazy sequence therefore runs once here and
                // again in the caller, and an exception raised while counting is caught below and
                // logged as an error.
                _writeFeedback(from, message, clientName, writeLog, start, ResultValue.OK, end, dur, values.Count());
                return values;
            }
            catch
            {
                var end = DateTime.Now;
                var dur = end - start;

                // On failure the item count is reported as 0.
                _writeFeedback(from, message, clientName, writeLog, start, ResultValue.Error, end, dur, 0);
                throw;
            }
            finally
            {
                _EndOperation(opKey, owner);
            }
        }

        public static void CreateWaitingTimer_void(
    Action func,
    string from,
    string message,
    string clientName,
    bool writeLog = true,
    Func<long> progress = null)
        {
            var start = DateTime.Now;

            // Only this variant passes a progress function on. It is stored only when this call
            // owns the registration.
            var opKey = _BeginOperation(from, message, clientName, start, progress, out bool owner);
            try
            {
                _writeFeedback(from, message, clientName, false, start, ResultValue.Running, null, null, null);

                func();

                var end = DateTime.Now;
                var dur = end - start;

                _writeFeedback(from, message, clientName, writeLog, start, ResultValue.OK, end, dur, null);
            }
            catch
            {
                var end = DateTime.Now;
                var dur = end - start;

                _writeFeedback(from, message, clientName, writeLog, start, ResultValue.Error, end, dur, null);
                throw;
            }
            finally
            {
                _EndOperation(opKey, owner);
            }
        }


        /// <summary>
        /// clientName is the registry key, with the managed thread id used when clientName is
        /// empty. Two concurrent operations for the same client share one slot, and only the first
        /// of them owns it.
        /// </summary>
        private static string _BeginOperation(string from, string message, string clientName, DateTime beforeStart, Func<long> progress, out bool owner)
        {
            // thread id come fallback
            string key_clientame = clientName.IsNullOrEmpty() ? Thread.CurrentThread.ManagedThreadId.ToString() : clientName;

            // prova a mettere il job in currentOperations
            owner = SingleTaskManager.currentOperations.TryAdd(
                key_clientame,
                new LogObj(
                    LogType.PROGRESS,
                    from,
                    message,
                    clientName,
                    beforeStart: beforeStart
                )
            );

            // se siamo i primi, salviamo anche la progress fn
            if (owner && progress != null)
                SingleTaskManager.operationProgress[key_clientame] = new SingleTaskManager.OperationProgress(progress);

            // chiave da passare in EndOperation: sempre il clientame usato qui
            return key_clientame;
        }

        private static void _EndOperation(string opKey, bool owner)
        {
            if (owner)
            {
                // Only the owner removes the registry and progress entries, so an inner call for
                // the same key cannot unregister the outer operation.
                SingleTaskManager.currentOperations.TryRemove(opKey, out _);
                SingleTaskManager.operationProgress.TryRemove(opKey, out _);
            }

            // The STUCK_OPERATIONS entry for this key is set to null for owners and non-owners
            // alike.
            StatusIniFile.WriteStatus("STUCK_OPERATIONS", opKey, null);
        }

        private static void _writeFeedback(
            string from,
            string message,
            string clientName,
            bool writeLog,
            DateTime beforeStart,
            ResultValue result,
            DateTime? afterStart,
            TimeSpan? duration,
            int? nItems)
        {
            var full = Messages.buildMessage(
                message,
                result,
                beforeStart: beforeStart,
                afterStart: afterStart,
                nItems: nItems
            );

            try
            {
                // A running state updates the status file's CurrentOperation and returns without a
                // log line. The finally block still runs.
                if (result == ResultValue.Running)
                {
                    StatusIniFile.WriteStatus("STATUS", "CurrentOperation", from + " - " + full);
                    return;
                }

                // A finished result is mapped to a log level: Aborted to UNHANDLED, Error to ERROR
                // and SomeWarnings to WARNING. OK and any other value fall back to INFO.
                LogType type = result switch
                {
                    ResultValue.Aborted => LogType.UNHANDLED,
                    ResultValue.Error => LogType.ERROR,
                    ResultValue.SomeWarnings => LogType.WARNING,
                    _ => LogType.INFO                // di default lo facciamo essere un log semplice
                };

                SingleTaskManager.WriteLog(clientName, type, full);
            }
            finally
            {
                // The call without arguments runs on every path, including the early return for
                // the running state.
                SingleTaskManager.WriteLog(); // flush
            }
        }


        public static List<O> ConsumeListWithMultipleThreads<C, I, O>(IEnumerable<C> clients, ConcurrentQueue<I> list, Func<C, I, O> consume)
        {
            // One worker is started per client, but never more than there are queued items. An
            // empty client list or an empty queue gives no workers and an empty result.
            var nThreads = Math.Min(clients.Count(), list.Count);

            Task[] fileTasks = new Task[nThreads];
            ConcurrentQueue<O> outputList = new ConcurrentQueue<O>();

            for (int i = 0; i < nThreads; i++)
            {
                // A copy is needed because the lambda captures variables, and the for loop's i is
                // a single variable shared by all iterations. Without the copy, workers could see
                // the final value of i.
                var clientIndex = i;
                fileTasks[i] = Task.Run(() =>
                {
                    while (!list.IsEmpty)
                    {
                        // Another worker can take the last item between the IsEmpty check and this
                        // call, so a failed dequeue simply loops back to the check.
                        bool ok = list.TryDequeue(out I current);
                        if (ok)
                        {
                            // Each worker keeps using the client at its own index. Null outputs
                            // are dropped, and output order depends on thread timing.
                            var output = consume(clients.ElementAt(clientIndex), current);
                            if (output != null)
                                outputList.Enqueue(output);
                        }
                    }
                });
            }

            // WaitAll blocks until every worker ends. An exception thrown by consume reaches the
            // caller wrapped in an AggregateException.
            Task.WaitAll(fileTasks.Where(t => t is not null).ToArray());
            return outputList.ToList();

        }
        public static void ConsumeListWithMultipleThreads_void<I>(IEnumerable<I> inputList, Action<I> consume, int nThreads)
        {
            var list = new ConcurrentQueue<I>(inputList);
            // The thread count is capped at the number of items. An empty input is bumped to 1 and
            // so takes the single-thread path, where the loop does nothing.
            nThreads = Math.Min(nThreads, list.Count);
            if(nThreads == 0)
                nThreads = 1;
            // With one thread, items are consumed in queue order on the calling thread, and no
            // task is created.
            if (nThreads == 1)
            {
                while (!list.IsEmpty)
                {
                    bool ok = list.TryDequeue(out I current);
                    if (ok)
                    {
                        consume(current);
                    }
                }
                return;
            }
            Task[] fileTasks = new Task[nThreads];

            for (int i = 0; i < nThreads; i++)
            {
                fileTasks[i] = Task.Run(() =>
                {

                    while (!list.IsEmpty)
                    {
                        bool ok = list.TryDequeue(out I current);
                        if (ok)
                        {
                            consume(current);
                        }
                    }
                });
            }

            Task.WaitAll(fileTasks.Where(t => t is not null).ToArray());
        }

        /// <summary>
        /// Parse the date from a date contained into the IBI file
        /// </summary>
        /// <param name="iniFile"></param>
        /// <param name="sectionName"></param>
        /// <param name="keyName"></param>
        /// <returns></returns>
        public static DateTime ParseDate(IniFile iniFile, string sectionName, string keyName)
        {
            // The raw value is read from the IBI file and parsed with the string overload.
            var d = iniFile.IniReadValue(sectionName, keyName);
            return ParseDate(d);
        }

        /// <summary>
        /// Parse the date from a date contained into the IBI file
        /// </summary>
        /// <param name="dateString"></param>
        /// <returns></returns>
        public static DateTime ParseDate(string dateString)
        {
            // A missing or empty value gives DateTime.MinValue instead of an exception.
            if (dateString.IsNullOrEmpty())
                return DateTime.MinValue;
            // Expects exactly 14 digits, year to second with no separators. Any other text makes
            // ParseExact throw a FormatException.
            return DateTime.ParseExact(dateString, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        public static void Wait(int milliseconds)
        {
            try
            {
                // Any exception from Sleep, such as an interruption or an invalid duration, is
                // written to the console and swallowed, so the wait can end early without the
                // caller knowing.
                Thread.Sleep(milliseconds);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.logMessage());
            }
        }

        public static bool ItemInList_Contains(string strToCheck, params string[] stringsToFound)
        {
            // True when any of the given substrings occurs in strToCheck. The match is
            // case-sensitive, and an empty set of substrings gives false.
            return stringsToFound.Any(s => strToCheck.Contains(s));
        }
        public static bool ItemInList_Contains(string strToCheck, List<string> stringsToFound)
        {
            return stringsToFound.Any(s => strToCheck.Contains(s));
        }
    }

    public class StringIEqualityComparer : IEqualityComparer<string>
    {
        public bool Equals(string x, string y)
        {
            // Ordinal and case-insensitive. GetHashCode below uses the same comparison, so strings
            // that are equal here hash alike in sets and dictionaries.
            return x.Equals(y, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(string obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj);
        }
    }

    public class TripleObject<A, B, C>
    {
        /// <summary>
        /// A plain holder for three values. The fields are public and can be changed after
        /// construction.
        /// </summary>
        public A a;
        public B b;
        public C c;

        public TripleObject(A a, B b, C c)
        {
            this.a = a;
            this.b = b;
            this.c = c;
        }
    }
}
