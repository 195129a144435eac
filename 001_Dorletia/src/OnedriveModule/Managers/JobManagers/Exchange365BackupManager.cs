/*
 * Backs up one Exchange mailbox, either into a single PST file or as separate files under a
 * per-mailbox folder, through a producer/consumer pipeline. StartJob loads the mailbox's earlier
 * backup records from the database and prepares the PST or the folder. It then creates a source
 * client and calls the abstract FillQueueTask with the mailbox root URI, while the protected
 * _GetBeforeDownloadItem and _EnqueueForDownload helpers filter candidates and put them on the
 * download queue. Per-slot timer tasks, each owning a download client, drain that queue and check
 * each item against earlier iterations with the IsToLoad methods. Accepted items go either to one
 * PST writer task through a second queue or straight to disk. Progress counters are mirrored to
 * the status INI file on every set, the record table is guarded by a mutex, and EndJob flushes,
 * reports and disposes.
 */
using Aspose.Email.Clients.Exchange;
using Dorletia.OnedriveModule.Managers.PlatformManagers;
using Dorletia.OnedriveModule.Model;
using Dorletia.OnedriveModule.Registers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Dorletia.OnedriveModule.Managers.JobManagers
{
    /// <summary>
    /// Subclasses supply the Exchange client (_CreateClient) and the enumeration of mailbox content
    /// (FillQueueTask); this base class owns both queues, the per-slot clients, the skip/reload
    /// rules and the write paths.
    /// </summary>
    public abstract class Exchange365BackupManager : NamedClass
    {
        #region VARIABLES

        // JOB SETTINGS
        public string emailToBackup;
        /// <summary>
        /// Copied from the Exchange365Pair in the constructor and passed to GetMailboxUri to
        /// resolve the mailbox root.
        /// </summary>
        protected ExchangeAccountType accountType;
        /// <summary>
        /// Supplies the iteration folder and index, the backup type, the PST/EML switch and the
        /// comparison date and index used by the IsToLoad methods.
        /// </summary>
        protected JobIbiFile settings;
        /// <summary>
        /// Null in EML mode; IsToLoad tests it for null to decide whether an outdated copy is
        /// deleted from the PST or from disk.
        /// </summary>
        protected PSTManager pst;

        // DESTINATION THREAD
        protected M365Timer pstWriterThread;
        /// <summary>
        /// Zero-based job slot set by StartJob; status sections use it one-based, so nThread 0
        /// writes to section PROGRESS1.
        /// </summary>
        protected int nThread;

        // EXCHANGE CLIENT
        protected ExchangeManager sourceClient;

        /// <summary>
        /// Root under which the mailbox's .pst file or mailbox folder is placed; also the path that
        /// decides between network and local writers in _PopulateClients.
        /// </summary>
        protected string iterationFolderPath;
        /// <summary>
        /// Iteration index stamped into the i field of every record written, and the upper bound
        /// used when IsToLoad_Appointment filters older records.
        /// </summary>
        protected int currentIndex;
        
        protected BackupType backupType;

        // JOB STATUS
        protected bool isPST;

        private bool consumeAll = false;

        // DELETED ITEMS FOLDER (for force hard deleting)
        
        protected string deletedItemsFolder_displayName;

        // EXCHANGE 365 DATA TABLE
        private List<Exchange365DBItem> _exchange365Table = null;
        /// <summary>
        /// Same records as _exchange365Table grouped by ews_itemURI, rebuilt whenever the table is
        /// assigned, so per-item lookups avoid scanning the whole list.
        /// </summary>
        private Dictionary<string, List<Exchange365DBItem>> _exchange365Table_byUri = null;
        /// <summary>
        /// True when the database held no records for this mailbox at job start.
        /// </summary>
        protected bool isNew = false;

        #endregion VARIABLES

        #region TASK ATTRIBUTES

        /// <summary>
        /// Filled by _EnqueueForDownload and drained concurrently by the per-slot timers; the queue
        /// type ensures each item is dequeued by one slot only.
        /// </summary>
        protected ConcurrentQueue<Exchange365DBItem> readyToDownload_queue = new ConcurrentQueue<Exchange365DBItem>();
        /// <summary>
        /// Filled by the download timers in PST mode and drained by the single PST writer timer.
        /// </summary>
        protected ConcurrentQueue<Exchange365DBItem> pst_readyToWriting_queue = new ConcurrentQueue<Exchange365DBItem>();

        /// <summary>
        /// Per-slot writers used in EML mode, keyed by slot index 0 to DownloadThreads-1; entries
        /// are null until _PopulateClients fills them.
        /// </summary>
        protected ConcurrentDictionary<int, APlatformManager> localClients = new ConcurrentDictionary<int, APlatformManager>();
        /// <summary>
        /// Per-slot Exchange clients, created lazily by _PopulateClients and passed to
        /// GetAfterDownloadItem by the slot's timer.
        /// </summary>
        protected ConcurrentDictionary<int, ExchangeManager> downloadClients = new ConcurrentDictionary<int, ExchangeManager>();
        /// <summary>
        /// One timer per download slot; the key set created by Clear is what ConsumeReadyToDownload
        /// iterates, and a null value means the slot has never started.
        /// </summary>
        protected ConcurrentDictionary<int, M365Timer> readyToDownload_timers = new ConcurrentDictionary<int, M365Timer>();

        /// <summary>
        /// Serializes creation of the PST writer timer so two download slots cannot create it at
        /// once.
        /// </summary>
        protected readonly object writePST_lock = new object();

        protected readonly string pst_backupFolderName = "BACKUP";
        /// <summary>
        /// Cache of folders already created in EML mode, keyed by path; _CreatePath checks it first
        /// and uses it to find an existing ancestor to build from.
        /// </summary>
        protected ConcurrentDictionary<string, FileFolderEntity> eml_foldersCreated = new ConcurrentDictionary<string, FileFolderEntity>();

        #endregion TASK ATTRIBUTES

        #region PROGRESS ATTRIBUTES

        /// <summary>
        /// Holds the three counters by their status key; the properties below read it and write
        /// each change through to the status file.
        /// </summary>
        private ConcurrentDictionary<string, long> _progressMap = new ConcurrentDictionary<string, long>();
        /// <summary>
        /// Guards _exchange365Table and its URI index; every access below takes it in a try block
        /// and releases it in finally.
        /// </summary>
        private Mutex iniMut = new Mutex();

        protected long totalItems
        {
            get
            {
                // Lazily creates the counter at zero so the first read never throws on a missing
                // key.
                if (!_progressMap.ContainsKey("TOTAL_ITEMS"))
                {
                    _progressMap["TOTAL_ITEMS"] = 0;
                }
                return _progressMap["TOTAL_ITEMS"];
            }
            set
            {
                _progressMap["TOTAL_ITEMS"] = value;
                // Status entries are passed as flat triples of section, key and value; here the
                // section is the counter name and the key is the mailbox.
                StatusIniFile.WriteStatus(new string[]
                {
                    "TOTAL_ITEMS", emailToBackup, value.ToString()
                });
            }
        }
        protected long processedItems
        {
            get
            {
                if (!_progressMap.ContainsKey("ACCOUNT_ITEMS_COUNTER"))
                {
                    _progressMap["ACCOUNT_ITEMS_COUNTER"] = 0;
                }
                return _progressMap["ACCOUNT_ITEMS_COUNTER"];
            }
            set
            {
                _progressMap["ACCOUNT_ITEMS_COUNTER"] = value;
                // Percentage of processed over total, guarded against division by zero; e.g. 25
                // processed of 200 gives 12.5, written and logged as 12.
                double perc = totalItems == 0 ? 0 : (double)_progressMap["ACCOUNT_ITEMS_COUNTER"] / totalItems * 100;
                // Writes the per-mailbox counter plus the processed count and whole-number
                // percentage into this job's PROGRESS section.
                StatusIniFile.WriteStatus(new string[]
                {
                    "ACCOUNT_ITEMS_COUNTER",                                    emailToBackup,          _progressMap["ACCOUNT_ITEMS_COUNTER"].ToString(),
                    $"PROGRESS{this.nThread + 1}",                              "processed_items",      _progressMap["ACCOUNT_ITEMS_COUNTER"].ToString(),
                    $"PROGRESS{this.nThread + 1}",                              "progress",             ((int)perc).ToString()
                });
                // Logs on every assignment, so each increment produces one progress log line.
                SingleTaskManager.WriteLog(this.clientName, LogType.INFO, $"{(int)perc} % ( {processedItems} / {totalItems} )");
            }
        }
        /// <summary>
        /// Counts mail items only; incremented alongside processedItems when the written item is a
        /// mail.
        /// </summary>
        protected long processedEmails
        {
            get
            {
                if (!_progressMap.ContainsKey("PROCESSED_EMAIL_ITEMS"))
                {
                    _progressMap["PROCESSED_EMAIL_ITEMS"] = 0;
                }
                return _progressMap["PROCESSED_EMAIL_ITEMS"];
            }
            set
            {
                _progressMap["PROCESSED_EMAIL_ITEMS"] = value;
                StatusIniFile.WriteStatus(new string[]
                {
                    "PROCESSED_EMAIL_ITEMS", emailToBackup, value.ToString()
                });
            }
        }
        /// <summary>
        /// Write-only; each assignment records the folder (Key) and item (Value) currently being
        /// written into this job's PROGRESS section.
        /// </summary>
        private KeyValuePair<string, string> current_folder_item { set { StatusIniFile.WriteStatus(new string[]
                {
                    $"PROGRESS{this.nThread + 1}", "current_folder",    value.Key,
                    $"PROGRESS{this.nThread + 1}", "current_item",      value.Value
                }); } }

        #region GET SPECIFIC PROGRESS

        /// <summary>
        /// The mutex covers only reading or replacing the field; callers then use the returned list
        /// without holding it.
        /// </summary>
        public List<Exchange365DBItem> exchange365Table { get
            {
                try
                {
                    if (!iniMut.WaitOne())
                    {
                        Console.WriteLine();
                    }
                    return _exchange365Table;
                }
                finally
                {
                    iniMut.ReleaseMutex();
                }
                
            }
            set
            {
                try
                {
                    if (!iniMut.WaitOne())
                    {
                        Console.WriteLine();
                    }
                    _exchange365Table = value;
                    // Items sharing a URI end up in one list, e.g. three records of the same
                    // message from three iterations become one entry with three elements.
                    _exchange365Table_byUri = value == null ? null : value.GroupBy(item => item.ews_itemURI).ToDictionary(g => g.Key, g => g.ToList());
                }
                finally
                {
                    iniMut.ReleaseMutex();
                }
            }
        }
        /// <summary>
        /// Returns a new list of this mailbox's records for the URI, newest date first, or an empty
        /// list when the index is unset, the id is null or the URI is unknown, so callers may call
        /// Any and RemoveAll without null checks.
        /// </summary>
        private List<Exchange365DBItem> _GetByExchangeID(string exchangeID)
        {
            try
            {
                if (!iniMut.WaitOne())
                {
                    Console.WriteLine();
                }
                return _exchange365Table_byUri == null
                            || exchangeID == null
                            || !_exchange365Table_byUri.TryGetValue(exchangeID, out List<Exchange365DBItem> exc365)
                        ? new List<Exchange365DBItem>()
                        : exc365.Where(item => item.email == this.emailToBackup).OrderByDescending(item => item.date).ToList();
            }
            finally
            {
                iniMut.ReleaseMutex();
            }
        }
        /// <summary>
        /// Removes records from the database and then from the in-memory URI index, so later
        /// IsToLoad lookups in this run no longer see them.
        /// </summary>
        private void _DeleteFromTable(string excID, string hash)
        {
            // The exchange365Table getter takes and releases the mutex itself before the block
            // below takes it again.
            varglobal.exchange365DBManager.Delete(this.exchange365Table, this.emailToBackup, excID, hash, this.currentIndex);
            try
            {
                if (!iniMut.WaitOne())
                {
                    Console.WriteLine();
                }
                if (_exchange365Table_byUri != null && excID != null && _exchange365Table_byUri.TryGetValue(excID, out List<Exchange365DBItem> exc365))
                {
                    // The index removal matches this mailbox and the current iteration index only;
                    // the hash argument is used by the database call alone.
                    exc365.RemoveAll(item => item.email == this.emailToBackup && item.i == this.currentIndex);
                }
            }
            finally
            {
                iniMut.ReleaseMutex();
            }
        }

        #endregion GET SPECIFIC PROGRESS

        #endregion PROGRESS ATTRIBUTES

        #region CONSTRUCTOR

        /// <summary>
        /// The base name is empty here; StartJob sets clientName before anything is logged.
        /// </summary>
        protected Exchange365BackupManager(Exchange365Pair exchangePair, JobIbiFile settings) : base("")
        {
            this.emailToBackup = exchangePair.email;
            this.accountType = exchangePair.accountType;
            this.settings = settings;
            this.isPST = settings.SETTINGS_createPST;
            this.iterationFolderPath = settings.ITERATION_iterationFolderPath;
            this.currentIndex = settings.ITERATION_currentIndex;
            this.backupType = settings.BACKUP_backupType;
        }

        #endregion CONSTRUCTOR

        #region PROCESSING

        protected abstract ExchangeManager _CreateClient(string clientName);

        protected abstract ResultValue FillQueueTask(string rootURI);

        #region ALL

        /// <summary>
        /// Runs the whole mailbox backup for job slot nThread and always returns through EndJob,
        /// which writes the final status; any unhandled exception ends as SomeWarnings.
        /// </summary>
        public ResultValue StartJob(int nThread)
        {
            try
            {
                this.nThread = nThread;
                // Set before the first log line, since every later log and status entry is tagged
                // with it.
                clientName = $"{emailToBackup} client";

                SingleTaskManager.WriteLog(clientName, LogType.IMPORTANT, Messages.Backup_Start($"Thread {nThread} -> {this._Description()}"));
                StatusIniFile.WriteStatus(new string[]{
                    $"PROGRESS" + (nThread + 1), "current_mailbox",   emailToBackup
                });
                
                // Assigning through the property also builds the URI index that the IsToLoad
                // methods query.
                exchange365Table = varglobal.exchange365DBManager.GetAll(emailToBackup);
                isNew = !exchange365Table.Any();
                // Resets all three counters, which also writes zeros to the status file for this
                // mailbox.
                totalItems = 0;
                processedItems = 0;
                processedEmails = 0;


                if (isPST)
                {
                    bool pstIsNew;
                    (pst, pstIsNew) = PSTManager.CreatePSTForBackup(settings.ITERATION_iterationFolderPath, emailToBackup, $"{clientName} - PST Task");

                    if (pst == null && !pstIsNew)
                    {
                        return EndJob(ResultValue.Error);
                    }
                    else if (pst == null && pstIsNew)
                    {
                        // Rebuild path: removes any existing .pst and this iteration's database
                        // records for the mailbox before a single retry, so records never point
                        // into a deleted file.
                        string pstPath = PathManager.Combine(iterationFolderPath, emailToBackup + ".pst");
                        if (File.Exists(pstPath)) File.Delete(pstPath);
                        varglobal.exchange365DBManager.Delete(exchange365Table, emailToBackup, null, null, settings.ITERATION_currentIndex);
                        (pst, pstIsNew) = PSTManager.CreatePSTForBackup(settings.ITERATION_iterationFolderPath, emailToBackup, $"{clientName} - PST Task");
                        if (pst == null)
                        {
                            return EndJob(ResultValue.Error);
                        }
                    }
                    StatusIniFile.WriteStatus(new string[] {
                        $"PROGRESS" + (nThread + 1), "current_item",   Path.GetFileName(pst.pstPath)
                    });
                }
                else
                {
                    // EML

                    string iterationFolderPathMailbox = PathManager.Combine(settings.ITERATION_iterationFolderPath, this.emailToBackup);
                    // Network paths go through a NetworkManager and local ones through
                    // Directory.CreateDirectory on the checked path.
                    if (PathManager.IsNetworkPath(iterationFolderPathMailbox))
                    {
                        new NetworkManager($"{this.clientName} - Network Manager").CreateFolder(iterationFolderPathMailbox, FileFolderEntityType.FN_Folder, null);
                    }
                    else
                    {
                        Directory.CreateDirectory(PathManager.Check(iterationFolderPathMailbox));
                    }

                    // Seeds the folder cache with the mailbox root so _CreatePath can find an
                    // ancestor for the first item folders.
                    eml_foldersCreated[iterationFolderPathMailbox] = FileFolderEntity.GetLocalFolder(iterationFolderPathMailbox, DateTime.UtcNow);

                }


                // A null client ends the job as SomeWarnings rather than Error.
                sourceClient = _CreateClient(clientName);

                if (sourceClient == null)
                {
                    return EndJob(ResultValue.SomeWarnings);
                }

                // Must run before FillQueueTask: it creates the slot keys in
                // readyToDownload_timers, and ConsumeReadyToDownload iterates only those keys, so
                // without it no download task would start.
                Clear();

                string rootURI = this.sourceClient.GetMailboxUri(this.accountType);

                if (rootURI.IsNullOrEmpty())
                {
                    return EndJob(ResultValue.SomeWarnings);
                }

                ResultValue fillResult = FillQueueTask(rootURI);

                // An abort noticed after enumeration skips the final drain and reports Aborted.
                if (Utils.CheckAbort(settings, null, this)) return EndJob(ResultValue.Aborted);

                // On a successful fill the remaining queue is drained to the end; on Error only
                // the timers already running are awaited and the PST writer is flushed.
                if (fillResult != ResultValue.Error)
                {
                    this.ConsumeReadyToDownload(true);
                }
                else
                {
                    SingleTaskManager.WriteLog(this.clientName, LogType.IMPORTANT, "I'm waiting all download tasks...");
                    Utils.WaitAllTimers(readyToDownload_timers.Values);
                    pstWriterThread?.ConsumeWholeQueue();
                }

                // A second abort check, since the drain may have been interrupted.
                return EndJob(Utils.CheckAbort(settings, null, this) ? ResultValue.Aborted : ResultValue.OK);
            }
            catch (Exception e)
            {
                SingleTaskManager.WriteLog("", e);
            }
            return EndJob(ResultValue.SomeWarnings);
        }

        /// <summary>
        /// Replaces the download queue and resets every slot's client and timer to null so
        /// _PopulateClients recreates them; with DownloadThreads at zero no slots exist and nothing
        /// is downloaded.
        /// </summary>
        public void Clear()
        {
            this.readyToDownload_queue = new ConcurrentQueue<Exchange365DBItem>();
            for (int nTask = 0; nTask < CommandLine.Parameters.DownloadThreads; nTask++)
            {
                this.downloadClients[nTask] = null;
                this.readyToDownload_timers[nTask] = null;
                if (!this.isPST)
                {
                    // Only reset in EML mode; in PST mode _PopulateClients short-circuits on isPST
                    // and never reads localClients.
                    this.localClients[nTask] = null;
                }
            }
        }

        /// <summary>
        /// Writes final progress, releases clients and logs the end, retrying the whole block up to
        /// maxAttempts times with a one-second pause after an exception; the given result is
        /// returned unchanged.
        /// </summary>
        private ResultValue EndJob(ResultValue result)
        {
            for (int i = 0; i < varglobal.maxAttempts; i++)
            {
                try
                {
                    StatusIniFile.WriteStatus(new string[] {
                        $"{emailToBackup} - Download client",   null,   null,
                        $"{emailToBackup} client",              null,   null
                    });

                    switch (result)
                    {
                        case ResultValue.Error:
                            {
                                // On Error the reported size is 0 in PST mode and -1 in EML mode,
                                // together with the expected .pst file or mailbox folder path.
                                StatusIniFile.Exchange_EndProgress(emailToBackup, this.processedItems, totalItems,
                                    this.isPST ? 0 : -1,
                                    this.isPST ? PathManager.Combine(iterationFolderPath, emailToBackup + ".pst") : PathManager.Combine(iterationFolderPath, emailToBackup));
                            }
                            break;
                        case ResultValue.OK:
                        case ResultValue.SomeWarnings:
                            {
                                // Flushes the writer queue first so the PST size measured next
                                // includes every queued item.
                                if (isPST) pstWriterThread?.ConsumeWholeQueue();
                                // Size is the PST size in PST mode, 0 if no PST was opened, and -1
                                // in EML mode.
                                long size = this.isPST ? (pst == null ? 0 : pst.GetPstSize()) : -1;
                                StatusIniFile.Exchange_EndProgress(emailToBackup, this.processedItems, totalItems, size, isPST && pst != null ? pst.pstPath : PathManager.Combine(iterationFolderPath, emailToBackup));
                            }
                            break;

                    }
                    sourceClient?.Dispose();
                    if (isPST)
                    {
                        if(pst != null)
                        {
                            // The final PST dispose runs through a waiting timer; the second
                            // delegate reports the current .pst file length, or 0 if it cannot be
                            // read.
                            Utils.CreateWaitingTimer_void(() => { pst.Dispose(false); }, Utils.GetOrigin(), $"Final flush PST {emailToBackup}", pst.clientName, true,
                                () =>
                                {
                                    try
                                    {
                                        return new FileInfo(pst.pstPath).Length;
                                    }
                                    catch
                                    {
                                        return 0L;
                                    }
                                });
                        }
                    }
                    else
                    {
                        foreach (var downloadClient in downloadClients.Values)
                        {
                            downloadClient?.Dispose();
                        }
                    }

                    SingleTaskManager.WriteLog(clientName, LogType.IMPORTANT, Messages.Backup_End(_Description() + " -> " + result.ToString()));
                    // Leaves the retry loop after the first pass that completes without an
                    // exception.
                    break;
                }
                catch (Exception e)
                {
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, e.logMessage());
                    Utils.Wait(1000);
                }
            }
            Utils.Wait(1000);

            return result;
        }

        #endregion ALL

        #region DOWNLOAD

        /// <summary>
        /// Starts idle download slots while the queue holds work; with consumeAll it repeats every
        /// 3 seconds until both queues are empty, then waits for all slot timers and flushes the
        /// PST writer.
        /// </summary>
        protected void ConsumeReadyToDownload(bool consumeAll)
        {
            this.consumeAll = consumeAll;

            do
            {
                if (Utils.CheckAbort(settings, null, this)) break;
                foreach (var availableThread in this.readyToDownload_timers)
                {
                    // Stops scanning as soon as the queue is empty, so idle slots are not started
                    // for nothing.
                    if (readyToDownload_queue.Count == 0) break;
                    var timer = availableThread.Value;
                    // A busy slot with 20 or fewer items waiting ends the scan; with more than 20
                    // waiting, the busy slot is skipped and the next slot is tried.
                    if (timer != null && !availableThread.Value.IsReady() && readyToDownload_queue.Count <= 20)
                    {
                        break;
                    }

                    int nDownloadTask = availableThread.Key;
                    if (timer == null || availableThread.Value.IsReady())
                    {
                        // Example: 50 items queued and slot 0 idle, so slot 0 starts; 50 is not
                        // below 20, so it waits one second and goes on to slot 1.
                        ConsumeReadyToDownload_Task(nDownloadTask);
                        if(readyToDownload_queue.Count < 20)
                        {
                            break;
                        }
                        else
                        {
                            Utils.Wait(1000);
                        }
                    }
                }

                if (consumeAll)
                {
                    Utils.Wait(3000);
                }


            } while (consumeAll && (!this.readyToDownload_queue.IsEmpty || !this.pst_readyToWriting_queue.IsEmpty));

            if (consumeAll)
            {
                SingleTaskManager.WriteLog(this.clientName, LogType.IMPORTANT, $"I'm waiting all download tasks...");
                Utils.WaitAllTimers(this.readyToDownload_timers.Values);
                this.pstWriterThread?.ConsumeWholeQueue();
            }
        }
        /// <summary>
        /// Prepares one slot's clients and then restarts the slot's existing timer or creates one
        /// whose delegate drains the download queue.
        /// </summary>
        private void ConsumeReadyToDownload_Task(int nDownloadTask)
        {
            bool thereAreClients = _PopulateClients(nDownloadTask);

            if (!thereAreClients)
            {
                // Client creation failed; nothing has been dequeued yet, so the queued items stay
                // for another slot or a later round.
                return;
            }

            if (readyToDownload_timers[nDownloadTask] != null)
            {
                readyToDownload_timers[nDownloadTask].Start();
                return;
            }

            readyToDownload_timers[nDownloadTask] = new M365Timer(
                () =>
                {
                    // Returns false when there is nothing to do and true after a drain pass.
                    if (readyToDownload_queue.IsEmpty)
                    {
                        SingleTaskManager.WriteLog(clientName, LogType.INFO, null);
                        return false;
                    }

                    Dorletia.OnedriveModule.Registers.Exchange365DBItem readyToDownload_item;
                    
                    // Several slot timers may drain the same queue at once; each dequeued item is
                    // handled by exactly one of them.
                    while (readyToDownload_queue.TryDequeue(out readyToDownload_item))
                    {
                        if (Utils.CheckAbort(settings, null, this)) return false;

                        try
                        {
                            MemoryGuard.Check();

                            // DEBUG
                            SingleTaskManager.WriteLog(clientName, LogType.INFO,
                                $"To download: {readyToDownload_queue.Count}");

                            // A null result means the download failed or the item was filtered out
                            // as already backed up.
                            readyToDownload_item = GetAfterDownloadItem(readyToDownload_item, downloadClients[nDownloadTask], nDownloadTask);

                            if (readyToDownload_item == null)
                            {
                                continue;
                            }

                            if (isPST)
                            {
                                pst_readyToWriting_queue.Enqueue(readyToDownload_item);
                                PST_ConsumeReadyToWriting();

                                // Back-pressure on the PST writer: while the write queue holds at
                                // least half of Buffer, the slot keeps kicking the writer and
                                // waits 10 seconds; e.g. Buffer 200 blocks at 100 queued items.
                                while (pst_readyToWriting_queue.Count >= CommandLine.Parameters.Buffer / 2)
                                {
                                    if (Utils.CheckAbort(settings, null, this)) return true;

                                    PST_ConsumeReadyToWriting();
                                    SingleTaskManager.WriteLog(clientName, LogType.INFO,
                                        $"There are too much items in pst_readyToWriting ({CommandLine.Parameters.Buffer / 2}<={pst_readyToWriting_queue.Count} <= {CommandLine.Parameters.Buffer}). I wait 30 seconds...");
                                    Utils.Wait(10000);
                                }

                                SingleTaskManager.WriteLog(clientName, LogType.INFO, null);
                                continue;
                            }
                            else
                            {
                                // In EML mode the item is written on this slot's own thread
                                // through its local client.
                                EML_ConsumeReadyToWriting(nDownloadTask, readyToDownload_item);
                                continue;
                            }
                        }
                        catch (Exception e)
                        {
                            SingleTaskManager.WriteLog(clientName, LogType.ERROR, e.logMessage());
                        }
                        finally
                        {
                            // Runs for every dequeued item, including skipped or failed ones,
                            // since continue and exceptions still pass through finally, keeping
                            // the LastWrite timestamp current.
                            StatusIniFile.status.lastWrite = DateTime.UtcNow;
                            StatusIniFile.WriteStatus(new string[]
                            {
                                "STATUS", "LastWrite",  StatusIniFile.status.lastWrite.ToString("yyyyMMddHHmmss")
                            });
                        }
                    }

                    SingleTaskManager.WriteLog(clientName, LogType.INFO, null);


                    return true;
                },
                $"{emailToBackup} - readyToDownload_timers {nDownloadTask}");
        }
        /// <summary>
        /// Lazily creates slot i's Exchange client and, in EML mode, its local writer; returns
        /// false only when the Exchange client cannot be created.
        /// </summary>
        private bool _PopulateClients(int i)
        {
            // Fast path when everything exists; in PST mode the isPST test fails and the creation
            // checks below run instead.
            if (downloadClients[i] != null && !isPST && localClients[i] != null)
            {
                return true;
            }

            if (downloadClients[i] == null)
            {
                downloadClients[i] = _CreateClient($"{emailToBackup} - Download {i}");
            }
            if (downloadClients[i] == null)
            {
                SingleTaskManager.WriteLog(clientName, LogType.WARNING,
                    $"After _CreateClient({emailToBackup}), downloadClient[{i}] is null. The pair will be put back in the queue.");
                return false;
            }
            if (!isPST && localClients[i] == null)
            {
                // The writer type follows the iteration folder: NetworkManager for network paths,
                // LocalDeviceManager otherwise.
                if (PathManager.IsNetworkPath(iterationFolderPath))
                {
                    localClients[i] = new NetworkManager($"{emailToBackup} - Local {i}");
                }
                else
                {
                    localClients[i] = new LocalDeviceManager($"{emailToBackup} - Local {i}");
                }
            }

            return true;
        }

        #endregion DOWNLOAD

        #region TO LOAD ?

        public bool IsToLoad_Email(string idExc)
        {
            if (settings.dateToCompare == DateTime.MinValue)
            {
                return true;
            }

            List<Exchange365DBItem> pairs = _GetByExchangeID(idExc);
            if (!pairs.Any())
            {
                return true;
            }
            else
            {
                Exchange365DBItem pair = pairs.FirstOrDefault(item => item.i == settings.indexToCompare);
                switch (backupType)
                {
                    case BackupType.F:
                    case BackupType.U:
                    case BackupType.D:
                        return pair == null;
                    case BackupType.I:
                        return false;
                }
            }
            return false;
        }
        public bool IsToLoad_Appointment(string idExc, string hash)
        {
            if (settings.dateToCompare == DateTime.MinValue || backupType == BackupType.F)
            {
                return true;
            }

            List<Exchange365DBItem> pairs = _GetByExchangeID(idExc);
            // Records from iterations later than the current one are ignored; the list from
            // _GetByExchangeID is a fresh copy, so this does not touch the index.
            pairs.RemoveAll(item => item.i > currentIndex);
            pairs = pairs.OrderByDescending(item => item.date).ToList();
            bool backupFileFound = pairs.Any();
            if (!backupFileFound)
            {
                return true;
            }
            else
            {
                switch (backupType)
                {
                    case BackupType.I:
                        if (hash != null)
                        {
                            Exchange365DBItem pair = pairs.First();
                            return hash != pair.hash;
                        }
                        break;
                    case BackupType.U:
                    case BackupType.D:
                        {
                            Exchange365DBItem pair = pairs.FirstOrDefault(item => item.i == settings.indexToCompare);
                            bool pairFound = pair != null;
                            if (!pairFound)
                            {
                                return true;
                            }
                            if (hash != null)
                            {
                                return hash != pair.hash;
                            }
                        }
                        break;
                }
            }

            DateTime calendarItemDate = varglobal.m365HelperDB.GetCalendarItemInfo(idExc);

            if (calendarItemDate == DateTime.MinValue)
            {
                return true;
            }

            // Example: a null-hash appointment dated 100 days ago returns false; one dated 30 days
            // ago returns true.
            bool isTooOld = (DateTime.UtcNow - calendarItemDate).TotalDays > 90;

            return !isTooOld;
            
        }
        public bool IsToLoad(Exchange365DBItem res)
        {
            if (settings.dateToCompare == DateTime.MinValue)
            {
                return true;
            }

            List<Exchange365DBItem> pairs = _GetByExchangeID(res.ews_itemURI);
            if (!pairs.Any())
            {
                return true;
            }
            else
            {
                Exchange365DBItem pair = pairs.FirstOrDefault(item => item.i == settings.indexToCompare);
                switch (backupType)
                {
                    case BackupType.F:
                        if (pair == null) return true;
                        if (pair.hash == res.hash)
                        {
                            return false;
                        }
                        // The old copy lives in the PST (addressed by pst_id) when a PST is open,
                        // otherwise in the file at eml_path.
                        if (pst != null)
                        {
                            pst.Delete(pair.pst_id);
                        }
                        else
                        {
                            File.Delete(PathManager.Check(pair.eml_path));
                        }
                        // Keeps the in-memory index in step with the deletion, so a second lookup
                        // for this URI no longer sees the removed copy.
                        _DeleteFromTable(res.ews_itemURI, pair.hash);
                        return true;

                    case BackupType.U:
                        if (pair == null) return true;
                        if (pair.hash == res.hash)
                        {
                            return false;
                        }
                        if (pst != null)
                        {
                            pst.Delete(pair.pst_id);
                        }
                        else
                        {
                            File.Delete(PathManager.Check(pair.eml_path));
                        }
                        _DeleteFromTable(res.ews_itemURI, pair.hash);
                        return true;

                    case BackupType.I:
                        return pairs[0].hash != res.hash;

                    case BackupType.D:
                        return pair == null ? true : pair.hash != res.hash;
                }
            }
            return false;
        }

        #endregion TO LOAD ?

        #endregion PROCESSING

        #region WRITING

        #region PST

        /// <summary>
        /// Starts or restarts the single PST writer timer unless it is already busy; the lock with
        /// timeout keeps concurrent download slots from racing on the writer field.
        /// </summary>
        private void PST_ConsumeReadyToWriting()
        {
            if (pstWriterThread != null && !pstWriterThread.IsReady())
            {
                return;
            }

            if (Utils.CheckAbort(settings, null, this))
            {
                return;
            }

            // Gives up with a warning rather than blocking when the lock is not free within
            // timeForLock milliseconds.
            if (!Monitor.TryEnter(writePST_lock, varglobal.timeForLock))
            {
                SingleTaskManager.WriteLog(clientName, LogType.WARNING,
                $"Il lock dopo {varglobal.timeForLock} ms non è disponibile");
                return;
            }

            try
            {
                // The field is passed by ref so Create can assign a new timer to it.
                M365Timer.Create(ref pstWriterThread, _PSTWriterThread_Method, $"{emailToBackup} - PST Writer Task");
            }
            catch (Exception e)
            {
                SingleTaskManager.WriteLog(clientName, LogType.ERROR, e.logMessage());
            }
            finally
            {
                // Exits only if this thread holds the lock.
                if (Monitor.IsEntered(writePST_lock))
                {
                    Monitor.Exit(writePST_lock);
                }
            }
        }
        /// <summary>
        /// Writer timer delegate: drains the PST write queue one item at a time, records each
        /// written item and counts progress; returns false only when started with an empty queue.
        /// </summary>
        private bool _PSTWriterThread_Method()
        {
            string clientName = $"{emailToBackup} - PST Writer Task";

            if(pst_readyToWriting_queue.IsEmpty)
            {
                SingleTaskManager.WriteLog(clientName, LogType.INFO, null);
                return false;
            }

            Exchange365DBItem ews_item = null;
            string pstID = null;
            while (!pst_readyToWriting_queue.IsEmpty)
            {
                if (Utils.CheckAbort(settings, null, this)) return true;

                MemoryGuard.Check();

                try
                {
                    SingleTaskManager.WriteLog(clientName, LogType.INFO,
                        $"To writing: {pst_readyToWriting_queue.Count()}");

                    // A failed dequeue reopens the PST through Dispose(true) and ends this pass.
                    bool dequeued = pst_readyToWriting_queue.TryDequeue(out ews_item);
                    if(!dequeued)
                    {
                        Utils.CreateWaitingTimer_void(
                            () => {  pst.Dispose(true);  },
                            Utils.GetOrigin(), "Dispose and recreate pst",
                            pst.clientName);
                        break;
                    }

                    DateTime a_n0 = DateTime.Now;

                    // Up to 10 attempts per item; after the 5th failure the PST is disposed with
                    // true before the remaining 5 attempts.
                    for (int i = 1; i <= 10; i++)
                    {
                        Utils.CreateWaitingTimer_void(
                            () => { pstID = pst.CreateItem(ews_item.getPSTInnerPath(true), ews_item); },
                            Utils.GetOrigin(), $"Creating item {ews_item.getPSTInnerPath(true)}", clientName);
                        if (!pstID.IsNullOrEmpty())
                        {
                            break;
                        }
                        else
                        {
                            if(i == 5)
                            {
                                Utils.CreateWaitingTimer_void(
                                    () => {  pst.Dispose(true);  },
                                    Utils.GetOrigin(), "Dispose and recreate pst",
                                    pst.clientName);
                            }
                        }
                    }

                    DateTime a_n1 = DateTime.Now;

                    // The record is inserted only with an id from CreateItem, stamped with the
                    // current iteration index.
                    if (pstID != null)
                    {
                        ews_item.pst_id = pstID;
                        ews_item.i = currentIndex;
                        varglobal.exchange365DBManager.Insert(ews_item);
                        SingleTaskManager.WriteLog(clientName + " - PST Writer task", LogType.STEP,
                            $"Writed {ews_item.pst_innerPath} ({ews_item.type}) {(int)(a_n1 - a_n0).TotalMilliseconds} ms ( {(int)((a_n1 - a_n0).TotalSeconds)} s )");
                        processedItems++;
                        if (ews_item.type == FileFolderEntityType.EX_Note)
                        {
                            processedEmails++;
                        }
                        this.current_folder_item = new KeyValuePair<string, string>(Path.GetFileName(pst.pstPath), ews_item.pst_innerPath);

                        // Every 100 processed items, e.g. at 100, 200, 300, the PST is disposed
                        // with true; processedItems also includes items counted by the EML-file
                        // shortcut in GetAfterDownloadItem.
                        if (processedItems % 100 == 0)
                        {
                            Utils.CreateWaitingTimer_void(
                                () => {  pst.Dispose(true);  },
                                Utils.GetOrigin(), "Dispose and recreate pst",
                                pst.clientName);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Failed items are logged and added to the failed-item list, and the loop
                    // moves on to the next item.
                    SingleTaskManager.WriteLog(clientName, LogType.WARNING, $"Writing PST - Item skipped due to error:" +
                        $"\n\tExchange parent path : {ews_item.pst_innerPath}\n\tExchange type : {ews_item.type}" +
                        $"\n\t{e.logMessage()}");
                    StatusIniFile.Exchange_AddFailedItem(emailToBackup, ews_item.ToStringForFailedItems(), e.singleLineMessage(), "WRITING");
                }
            }
            SingleTaskManager.WriteLog(clientName, LogType.INFO, null);
            return true;
        }

        #endregion PST

        #region EML

        #region DOWNLOAD

        /// <summary>
        /// Enqueues one candidate and nudges the download slots without waiting for the queue to
        /// empty. While 150 or more items are queued it blocks, re-kicking the slots every 10
        /// seconds; an abort ends the wait. Null candidates are ignored.
        /// </summary>
        protected void _EnqueueForDownload(Exchange365DBItem beforeDownload)
        {
            if (beforeDownload == null)
            {
                return;
            }

            this.readyToDownload_queue.Enqueue(beforeDownload);

            this.ConsumeReadyToDownload(false);
            int sogl = 150;
            while (readyToDownload_queue.Count >= sogl)
            {
                if (Utils.CheckAbort(settings, null, this))
                {
                    SingleTaskManager.WriteLog(clientName, LogType.INFO, null);
                    return;
                }

                ConsumeReadyToDownload(false);
                SingleTaskManager.WriteLog(clientName, LogType.INFO,
                    $"There are too much items in readyToDownload_queue ({readyToDownload_queue.Count} >= {sogl}). I wait 10 seconds...");
                Utils.Wait(10000);
            }

            SingleTaskManager.WriteLog(clientName, LogType.INFO, null);

        }
        /// <summary>
        /// Builds the pre-download record for one URI, or returns null when the item is to be
        /// skipped: on abort, when the helper DB excludes it, when it is an already backed-up mail,
        /// or when it is an appointment that IsToLoad_Appointment rejects. The finally block
        /// refreshes the LastWrite heartbeat on every call.
        /// </summary>
        protected Exchange365DBItem _GetBeforeDownloadItem(string uri, FileFolderEntityType type, string parentPath, ExchangeFolderType folderType, string folderClass)
        {
            try
            {
                if (Utils.CheckAbort(this.settings, null, this))
                {
                    return null;
                }

                if (varglobal.m365HelperDB.isExchangeItemToExclude(uri))
                {
                    return null;
                }

                // Early check using the caller's type, made before the record is built.
                if (type == FileFolderEntityType.EX_Note && !this.IsToLoad_Email(uri))
                {
                    return null;
                }

                Exchange365DBItem before = Exchange365DBItem.BeforeDownload(
                    emailToBackup,
                    uri,
                    parentPath,
                    pst != null ? pst.pstPath : "",
                    iterationFolderPath, folderType, folderClass, this.settings.ITERATION_currentIndex, this.settings.HEADER_lastStart);

                // An unspecified type is resolved through the helper DB, which may turn the item
                // into a mail or appointment for the checks below.
                if (before.type == FileFolderEntityType.Not_Specified)
                {
                    before.type = varglobal.m365HelperDB.GetRealExchangeItemType(before.ews_itemURI);
                }

                // Repeated after type resolution because the item may only now be known to be a
                // mail.
                if (before.type == FileFolderEntityType.EX_Note)
                {
                    if(!this.IsToLoad_Email(before.ews_itemURI))
                    {
                        return null;
                    }
                    try
                    {
                        // In EML mode an existing file for the mail is recorded in the database
                        // and the download is skipped; any exception in this check is swallowed
                        // and the item is downloaded.
                        if (!this.isPST && Directory.Exists(PathManager.GetParent(before.eml_path)) && File.Exists(before.eml_path))
                        {
                            varglobal.exchange365DBManager.Insert(before);
                            return null;
                        }
                    }
                    catch
                    {
                    }
                }

                if (before.type == FileFolderEntityType.EX_Appointment)
                {
                    // No hash exists before download, so the decision rests on the record lookup
                    // and the calendar-date rule.
                    bool res = this.IsToLoad_Appointment(before.ews_itemURI, null);
                    if (!res)
                    {
                        return null;
                    }
                }

                return before;


            }
            finally
            {
                StatusIniFile.status.lastWrite = DateTime.UtcNow;
                StatusIniFile.WriteStatus(new string[]
                {
                    "STATUS", "LastWrite", StatusIniFile.status.lastWrite.ToString("yyyyMMddHHmmss")
                });
            }
        }
        /// <summary>
        /// Downloads one queued item with the slot's client and returns it when it must be written,
        /// or null on a failed download or when filtered. Only returned items add to totalItems,
        /// except mails found already on disk, which are counted and recorded here.
        /// </summary>
        private Exchange365DBItem GetAfterDownloadItem(Exchange365DBItem readyToDownload_item, ExchangeManager client, int nDownloadTask)
        {
            try
            {
                FileFolderEntityType u_itemType = readyToDownload_item.type;

                (ResultValue outcome, string message) = client.Download(nDownloadTask, ref readyToDownload_item, u_itemType,
                    deletedItemsFolder_displayName != null && readyToDownload_item.exchange_parentPath.StartsWith(deletedItemsFolder_displayName));

                if (outcome == ResultValue.Error)
                {
                    return null;
                }

                // Items typed EX_OtherItem before download and found to be mails afterwards get
                // the mail check now, since the pre-download filter could not apply it.
                if (u_itemType == FileFolderEntityType.EX_OtherItem && readyToDownload_item.type == FileFolderEntityType.EX_Note)
                {
                    bool isToLoad = this.IsToLoad_Email(readyToDownload_item.ews_itemURI);
                    if (!isToLoad)
                    {
                        return null;
                    }


                    // 2.0.0 PROPOSTA DI RITORNO, SENZA SALVATAGGIO
                    try
                    {
                        // An existing EML file counts the item as total, processed and email, and
                        // records it without writing; errors in this check fall through to the
                        // normal path.
                        if (!this.isPST && Directory.Exists(PathManager.GetParent(readyToDownload_item.eml_path)) && File.Exists(readyToDownload_item.eml_path))
                        {
                            this.totalItems++;
                            this.processedItems++;
                            this.processedEmails++;
                            varglobal.exchange365DBManager.Insert(readyToDownload_item);
                            return null;
                        }
                    }
                    catch
                    {
                    }
                }

                // && binds tighter than ||: mails always pass, appointments use
                // IsToLoad_Appointment with the downloaded hash, and all other types use IsToLoad.
                if (readyToDownload_item.type == FileFolderEntityType.EX_Note
                    || readyToDownload_item.type == FileFolderEntityType.EX_Appointment && this.IsToLoad_Appointment(readyToDownload_item.ews_itemURI, readyToDownload_item.hash)
                    || readyToDownload_item.type != FileFolderEntityType.EX_Appointment && this.IsToLoad(readyToDownload_item))
                {
                    this.totalItems++;
                    return readyToDownload_item;
                }
                return null;
            }
            finally
            {
                StatusIniFile.status.lastWrite = DateTime.UtcNow;
                StatusIniFile.WriteStatus(new string[]
                {
                    "STATUS", "LastWrite", StatusIniFile.status.lastWrite.ToString("yyyyMMddHHmmss")
                });
            }
        }

        #endregion DOWNLOAD

        /// <summary>
        /// Writes one downloaded item to disk and records it. It runs attempts from 1 to
        /// maxAttempts-1, e.g. two attempts for maxAttempts 3. Appointments, contacts and tasks are
        /// saved to eml_path; for mails and other types nothing is saved here and only the email
        /// counter is incremented. The finally block logs success or records a failed item.
        /// </summary>
        public void EML_ConsumeReadyToWriting(int nDownloadTask, Exchange365DBItem ews_item)
        {
            string parentPath = PathManager.GetParent(ews_item.eml_path);

            Exception e = null;
            bool result = false, done = false;
            string logFile = ews_item.eml_path;
            string msg = "";
            string failedMsg;
            DateTime start = DateTime.Now;
            try
            {
                for (int attempt = 1; attempt < varglobal.maxAttempts; attempt++)
                {
                    try
                    {
                        if (Utils.CheckAbort(settings, null, this))
                        {
                            // Returning here still runs finally with done false, so an abort is
                            // logged as a failed write.
                            return;
                        }

                        // The parent folder is created or confirmed on every attempt through the
                        // per-slot folder cache.
                        if (!_CreatePath(parentPath, nDownloadTask))
                        {
                            msg = $"Impossible to create folder '{parentPath}' for to write '{ews_item.eml_path}'";
                            failedMsg = msg;
                            done = false;
                            return;
                        }

                        this.current_folder_item = new KeyValuePair<string, string>(PathManager.Combine(settings.ITERATION_iterationFolderPath, this.emailToBackup), Path.GetFileName(ews_item.eml_path));
                        // After a path-related retry (result true), later attempts write to the
                        // checked form of eml_path.
                        logFile = result ? PathManager.Check(ews_item.eml_path) : ews_item.eml_path;

                        // Non-mail items already on disk are deleted first so the save below
                        // writes a fresh file.
                        if (!Utils.ItemInList(ews_item.type, FileFolderEntityType.EX_Note, FileFolderEntityType.EX_OtherItem) && File.Exists(ews_item.eml_path))
                        {
                            // 2.0.0 PROPOSTA DI RITORNO, SENZA SALVATAGGIO
                            // A questo punto, l'elemento non è un EX_Note (Mail) e se c'è già la cancello, sovrascrivendola (SE NON È STATO PROCESSATO) 
                            File.Delete(ews_item.eml_path);
                        }

                        switch (ews_item.type)
                        {
                            case FileFolderEntityType.EX_Appointment:
                                ews_item.exc_calendar.Save(logFile);
                                break;

                            case FileFolderEntityType.EX_Contact:
                                ews_item.exc_contact.Save(logFile);
                                break;

                            case FileFolderEntityType.EX_Task:
                                ews_item.exc_task.Save(logFile, Aspose.Email.Mapi.TaskSaveFormat.Msg);
                                break;

                            case FileFolderEntityType.EX_Note:
                            default:

                                // 2.0.0 PROPOSTA DI RITORNO, SENZA SALVATAGGIO
                                // A questo punto, l'elemento è un EX_Note (Mail) e quindi sarà sempre e comunque nuovo, 
                                // perchè se era già stato processato avrebbe ritornato già prima di arrivare qui -> già creato file con OVERWRITE

                                processedEmails++;

                                break;
                        }

                        // Stamps the current iteration index before insert, so later runs find the
                        // record by index.
                        ews_item.i = currentIndex;
                        varglobal.exchange365DBManager.Insert(ews_item);
                        processedItems++;
                        done = true;
                        return;
                    }
                    catch (Exception _e)
                    {
                        done = false;

                        e = _e;
                        msg = _e.logMessage();
                        failedMsg = _e.singleLineMessage();

                        SingleTaskManager.WriteLog(this.clientName, LogType.ERROR, Messages.Step_CreateFile(ews_item.eml_path,
                            ResultValue.Error, null, null, attempt, msg));

                        // Errors whose message contains "not valid for this" end the method
                        // without further attempts.
                        if (_e.logMessage().Contains("not valid for this"))
                        {
                            return;
                        }

                        // When the error names the parent folder, the folder is recreated; the
                        // first time this happens the attempt is not counted, so it is retried
                        // once at no cost.
                        if (_e.logMessage().Contains(parentPath))
                        {
                            if (!_CreatePath(parentPath, nDownloadTask))
                            {
                                return;
                            }
                            if (!result) attempt--;
                            result = true;
                        }
                    }
                }
            }
            finally
            {
                if (done)
                {
                    SingleTaskManager.WriteLog(clientName, LogType.INFO, Messages.Step_CreateFile(ews_item.eml_path, ResultValue.OK, start, DateTime.Now, null));
                }
                else
                {
                    SingleTaskManager.WriteLog(this.clientName, LogType.WARNING, Messages.Step_CreateFile(ews_item.eml_path, ResultValue.Error, null, null, null, msg));
                    StatusIniFile.Exchange_AddFailedItem(emailToBackup, ews_item.ToStringForFailedItems(), e.singleLineMessage(), "WRITING");
                }
            }
        }

        #endregion EML

        #endregion WRITING

        #region ADDITIONAL INTERNAL METHODS

        /// <summary>
        /// Empties both queues by replacing them and stops every download slot timer; draining
        /// loops then find nothing more to dequeue.
        /// </summary>
        internal void Abort()
        {
            readyToDownload_queue = new ConcurrentQueue<Exchange365DBItem>();
            pst_readyToWriting_queue = new ConcurrentQueue<Exchange365DBItem>();
            foreach(var t in readyToDownload_timers)
            {
                t.Value?.Stop();
            }
        }
        /// <summary>
        /// Returns the cached folder entity for the first of the candidate paths found in the
        /// cache, scanning the list from its last element backward; null when the cache is empty or
        /// no path matches.
        /// </summary>
        protected FileFolderEntity _GetClosestRelative(
            IEnumerable<string> relativesPaths,
            ConcurrentDictionary<string, FileFolderEntity> allRelatives)
        {
            if (allRelatives.IsNullOrEmpty())
            {
                return null;
            }
            relativesPaths = relativesPaths.Reverse();
            foreach (string parentPath in relativesPaths)
            {
                if (allRelatives.ContainsKey(parentPath))
                {
                    return allRelatives[parentPath];
                }
            }
            return null;
        }
        /// <summary>
        /// Creates a folder through the slot's local writer unless the cache already holds a
        /// non-null entry, passing the closest cached ancestor of its parent. The result is cached
        /// either way; a null entry returns false and is retried on the next call, since the first
        /// check requires a non-null value.
        /// </summary>
        protected bool _CreatePath(string path, int nDownloadTask)
        {
            if (eml_foldersCreated.ContainsKey(path) && eml_foldersCreated[path] != null)
            {
                return true;
            }

            string parentPath = PathManager.GetParent(path);

            // Get relative folders to load previous folder
            FileFolderEntity closestRelative = _GetClosestRelative(PathManager.GetAllPaths(parentPath, localClients[nDownloadTask].GetPlatformType()), eml_foldersCreated);
            eml_foldersCreated[path] = localClients[nDownloadTask].CreateFolder(path, FileFolderEntityType.FN_Folder, closestRelative).fileFolderEntity;
            return eml_foldersCreated[path] != null;
        }

        #endregion ADDITIONAL INTERNAL METHODS

        /// <summary>
        /// Label used in the start and end log lines; subclasses may extend it.
        /// </summary>
        protected virtual string _Description()
        {
            return emailToBackup;
        }
    }
}
