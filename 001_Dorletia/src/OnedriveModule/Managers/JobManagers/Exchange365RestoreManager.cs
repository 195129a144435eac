/*
 * Restores one source mailbox's backed-up items into a destination Exchange mailbox. StartJob
 * loads the mailbox's database rows, lets a subclass map the destination's root folders, then has
 * PopulateQueue_new pick which rows to restore, resolve each row's destination folder and push it
 * onto a shared queue. Up to _NUploadTasks timer-driven workers, each with its own upload client,
 * drain that queue. Each worker uploads either a MAPI object taken from a PST or a local
 * .msg/.vcf/.ics file. Progress counters live in a shared map and are written to the status file
 * on every change, and Abort empties the queue and stops the workers.
 */
using Aspose.Email.Clients.Exchange;
using Aspose.Email.Mapi;
using Dorletia.OnedriveModule.Managers.PlatformManagers;
using Dorletia.OnedriveModule.Model;
using Dorletia.OnedriveModule.Registers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dorletia.OnedriveModule.Managers.JobManagers
{
    public abstract class Exchange365RestoreManager : NamedClass
    {
        protected string source_email;
        protected string destination_email;
        /// <summary>
        /// Set by the constructor with trailing '/' and then '\\' trimmed, so "Restore/" becomes
        /// "Restore".
        /// </summary>
        protected string destination_path;
        protected ExchangeAccountType destination_accountType;
        protected JobIbiFile settings;
        /// <summary>
        /// Worker number passed to StartJob; status sections are named PROGRESS{nThread + 1}, so
        /// thread 0 writes PROGRESS1.
        /// </summary>
        protected int nThread;
        protected bool isPST;
        /// <summary>
        /// BuildSingleCopy restores the rows of one index; BuildFullCopy restores, for each item
        /// URI, the newest row from that index onward.
        /// </summary>
        public RestoreType restoreType;
        public int index;

        #region Client_specific
        /// <summary>
        /// Subclass hooks: creating an Exchange client, mapping destination root folders, resolving
        /// a destination parent folder, testing a root folder name and uploading a .msg stream.
        /// </summary>
        protected abstract Managers.PlatformManagers.ExchangeManager _CreateClient(string clientName);
        protected abstract void _BuildRootFolderFilter(Managers.PlatformManagers.ExchangeManager destinationClient);
        protected abstract (string, string, FileFolderEntityType) _GetDestinationInfos(Managers.PlatformManagers.ExchangeManager destinationClient, string subPath, string destination_path);
        protected abstract bool _IsRootFolderExcluded(string firstParentName);
        protected abstract (bool, string) _UploadMsgFile(Managers.PlatformManagers.ExchangeManager uploadClient, string ews_parentUri, string ews_itemURI, FileStream fileStream, Exchange365DBItem res);
        #endregion

        // Protect access to Exchange365DBManager
        private List<Exchange365DBItem> _exchange365Table;
        protected readonly object resourceLock = new object();

        // Queue of "list item to upload" and "client that upload item"
        protected ConcurrentQueue<Exchange365DBItem> readyToUpload_queue = new ConcurrentQueue<Exchange365DBItem>();
        /// <summary>
        /// Keyed by worker slot 0.._NUploadTasks-1; each slot creates its client lazily and keeps
        /// it for later runs.
        /// </summary>
        protected ConcurrentDictionary<int, PlatformManagers.ExchangeManager> uploadClients = new ConcurrentDictionary<int, PlatformManagers.ExchangeManager>();
        protected ConcurrentDictionary<int, M365Timer> consumeQueueTimers = new ConcurrentDictionary<int, M365Timer>();

        // Progression things
        protected long totalItems
        {
            // Counters start at 0 on first read, so reading before any write never throws.
            get
            {
                if (!_progressMap.ContainsKey("TOTAL_ITEMS"))
                {
                    _progressMap["TOTAL_ITEMS"] = 0;
                }
                return _progressMap["TOTAL_ITEMS"];
            }
            set
            {
                // Each write also goes to the status file, so totalItems++ rewrites the status
                // once per queued item.
                _progressMap["TOTAL_ITEMS"] = value;
                StatusIniFile.WriteStatus("TOTAL_ITEMS", source_email, value.ToString());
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
                // Integer percent of uploaded to queued items, e.g. 7 of 20 gives 7*100/20 = 35; a
                // zero total gives 0 instead of dividing by zero.
                long progress = totalItems == 0 ? 0 : (value * 100 / totalItems);
                // Writes the account counter plus this worker's PROGRESS section with the
                // processed count and percent.
                StatusIniFile.WriteStatus("ACCOUNT_ITEMS_COUNTER", source_email, value.ToString(),
                    string.Format("PROGRESS{0}", nThread + 1), "processed_items", value.ToString(),
                    string.Format("PROGRESS{0}", nThread + 1), "progress", progress.ToString());
                Console.WriteLine($"{source_email} - {progress} % ( {processedItems} / {totalItems} )");

            }
        }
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
                StatusIniFile.WriteStatus("PROCESSED_EMAIL_ITEMS", source_email, value.ToString());
            }
        }
        /// <summary>
        /// Write-only: each assignment records the mailbox as current_folder and the folder path as
        /// current_item in this worker's PROGRESS section.
        /// </summary>
        private KeyValuePair<string, string> current_folder_item
        {
            set
            {
                StatusIniFile.WriteStatus(
                    string.Format("PROGRESS{0}", nThread + 1), "current_folder", value.Key,
                    string.Format("PROGRESS{0}", nThread + 1), "current_item", value.Value);
            }
        }

        /// <summary>
        /// Get and set both take iniMut, so the reference is read or swapped by one thread at a
        /// time; the list itself is not locked.
        /// </summary>
        public List<Exchange365DBItem> exchange365Table
        {
            get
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
                    // Released in finally so the mutex is freed on every path through the getter.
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
                }
                finally
                {
                    iniMut.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Thread-safe map of counter name to value, backing totalItems, processedItems and
        /// processedEmails.
        /// </summary>
        private ConcurrentDictionary<string, long> _progressMap = new ConcurrentDictionary<string, long>();
        /// <summary>
        /// Unnamed, so it only coordinates threads of this process.
        /// </summary>
        private Mutex iniMut = new Mutex();

        protected Exchange365RestoreManager(string source_email, string destination_email, ExchangeAccountType destination_accountType, 
            string destinationPath, JobIbiFile settings,
            string className) : base(className)
        {
            this.source_email = source_email;
            this.destination_email = destination_email;
            this.destination_accountType = destination_accountType;
            this.destination_path = destinationPath.TrimEnd('/').TrimEnd('\\');
            this.settings = settings;
            this.isPST = settings.SETTINGS_createPST;
            // The index read here selects which backup rows PopulateQueue_new reads.
            this.restoreType = settings.RESTORE_rebuildFullCopy ? RestoreType.BuildFullCopy : RestoreType.BuildSingleCopy;
            this.index = settings.RESTORE_index;
        }

        /// <summary>
        /// Number of upload worker slots; Clear creates exactly this many slot keys.
        /// </summary>
        protected virtual int _NUploadTasks { get { return CommandLine.Parameters.NumThreads; } }
        protected virtual string _JobDescription()
        {
            return source_email + " into " + destination_email;
        }

        /** ENTRY POINT **/
        internal ResultValue StartJob(int nThread)
        {
            // Order matters: client name and nThread first, then table load, counter reset, slot
            // reset, folder filter, queue population (which starts workers as items arrive) and a
            // final blocking drain.
            try
            {
                this.clientName = source_email + " - " + string.Format("Main thread n.{0}", nThread);
                SingleTaskManager.WriteLog(clientName, LogType.IMPORTANT, Messages.Restore_Start(string.Format("Thread {0} -> {1}", nThread, _JobDescription())));

                // Set before the counter resets below, because their setters build the PROGRESS
                // section name from nThread.
                this.nThread = nThread;

                // Progress restore
                StatusIniFile.WriteStatus("PROGRESS" + (nThread + 1).ToString(), "current_mailbox", source_email);

                // Load from Exchange365DBManager
                exchange365Table = varglobal.exchange365DBManager.GetAll(source_email);

                // Restore progress
                totalItems = 0;
                // totalItems was just reset to 0, so this write reports 0 percent.
                processedItems = 0;
                processedEmails = 0;
                // Must run before any ConsumeQueue call, which reads consumeQueueTimers[i] for
                // every slot and needs those keys to exist.
                Clear();

                // Build root folder filter
                Managers.PlatformManagers.ExchangeManager destinationClient = _CreateClient(destination_email + " client");
                // The filter has to exist before PopulateQueue_new, whose exclusion and folder
                // lookups read it.
                _BuildRootFolderFilter(destinationClient);

                // Obtain all messages to restore at DateTime
                ResultValue populateRes = PopulateQueue_new(destinationClient);
                // Aborted or warning results skip the final drain but still go through EndJob for
                // status and logging.
                if (populateRes != ResultValue.OK)
                {
                    return EndJob(populateRes);
                }

                // Consume queue
                ConsumeQueue(true);
                // Reached after ConsumeQueue(true) has waited on every worker timer.
                return EndJob(ResultValue.OK);
            }
            catch (Exception ex)
            {
                SingleTaskManager.WriteLog(this.clientName, LogType.ERROR, ex.logMessage());
            }
            // Reached only when an exception escaped the steps above; the job is reported as
            // Error.
            return EndJob(ResultValue.Error);
        }

        /** MAIN REQUEST **/
        public void Clear()
        {
            // Writes null into every slot so the keys exist and each slot rebuilds its client and
            // timer on demand.
            for (int i = 0; i < _NUploadTasks; i++)
            {
                uploadClients[i] = null;
                consumeQueueTimers[i] = null;
            }

            readyToUpload_queue = new ConcurrentQueue<Exchange365DBItem>();
        }
        /// <summary>
        /// Turns database rows into upload-ready items one at a time and starts idle workers after
        /// each one, so uploading overlaps with preparation.
        /// </summary>
        public ResultValue PopulateQueue_new(Managers.PlatformManagers.ExchangeManager destinationClient)
        {
            try
            {
                Exchange365DBItem mostRecent_dbItem;
                // Single copy reads rows of exactly this.index; full copy reads rows from that
                // index onward, which may hold several versions of one item.
                List<Exchange365DBItem> dbItems = restoreType == RestoreType.BuildSingleCopy ?
                    varglobal.exchange365DBManager.GetByIndex(this.exchange365Table, this.source_email, this.index) :
                    varglobal.exchange365DBManager.GetFromIndex(this.exchange365Table, this.source_email, this.index);
                while (dbItems.Any())
                {
                    // Abort is checked before each row, so a stop request ends population between
                    // items.
                    if (Utils.CheckAbort(settings, null, null, this))
                    {
                        return ResultValue.Aborted;
                    }

                    try
                    {
                        if (restoreType == RestoreType.BuildSingleCopy)
                        {
                            // Rows are taken in list order and each one is used as it is.
                            mostRecent_dbItem = dbItems.First();
                            dbItems.RemoveAt(0);
                        }
                        else
                        {
                            // Keeps the newest version of the first row's item: rows for URI A
                            // dated 1, 2 and 3 give the one dated 3, and all three are then
                            // removed.
                            mostRecent_dbItem = dbItems.Where(item => item.ews_itemURI == dbItems.First().ews_itemURI).OrderByDescending(item => item.date).First();
                            dbItems.RemoveAll(item => item.ews_itemURI == mostRecent_dbItem.ews_itemURI);
                        }

                        // Excluded rows are dropped without counting toward totalItems.
                        if (IsToExclude(mostRecent_dbItem))
                        {
                            continue;
                        }
                        (string ews_parentURI, string ews_parentPath, FileFolderEntityType fileFolderEntityType) = _GetDestinationInfos(destinationClient,
                            mostRecent_dbItem.GetCompleteExchangePath().GetParent(), destination_path);
                        // A null parent URI means no destination folder could be found or created,
                        // so the row is skipped.
                        if (ews_parentURI == null)
                        {
                            continue;
                        }
                        // PST rows get their MAPI object extracted now; other rows only have the
                        // parent URI packed into their item URI.
                        if (this.isPST)
                        {
                            mostRecent_dbItem = PST_FromPSTToLocal(mostRecent_dbItem, ews_parentURI, ews_parentPath);
                        }
                        else
                        {
                            // Packs both URIs for the workers, e.g. parent "P" and item "X" become
                            // "P|X"; the workers split on '|'.
                            mostRecent_dbItem.ews_itemURI = ews_parentURI + "|" + mostRecent_dbItem.ews_itemURI;
                        }
                        // Only the PST branch can yield null, when extraction found nothing.
                        if (mostRecent_dbItem == null)
                        {
                            continue;
                        }

                        current_folder_item = new KeyValuePair<string, string>(source_email, ews_parentPath);
                        readyToUpload_queue.Enqueue(mostRecent_dbItem);

                        // Count first, then start any idle or ready worker so this item is picked
                        // up right away.
                        totalItems++;
                        ConsumeQueue(false);
                    }
                    catch (Exception ex)
                    {
                        // A failing row is logged and the loop moves on to the next one.
                        SingleTaskManager.WriteLog(this.clientName, LogType.ERROR, ex.logMessage());
                    }
                }
                return ResultValue.OK;
            }
            catch (Exception ex)
            {
                SingleTaskManager.WriteLog(this.clientName, LogType.ERROR, ex.logMessage());
            }
            // Only an exception outside the per-row handler lands here, reported as SomeWarnings
            // rather than Error.
            return ResultValue.SomeWarnings;
        }
        /// <summary>
        /// Calendar, contact and task rows follow their include flags; every other row is judged by
        /// the first folder of its parent path.
        /// </summary>
        private bool IsToExclude(Exchange365DBItem exchangeDBItem)
        {
            switch (exchangeDBItem.type)
            {
                case FileFolderEntityType.EX_Appointment: return !settings.includeCalendar;
                case FileFolderEntityType.EX_Contact: return !settings.includeContacts;
                case FileFolderEntityType.EX_Task: return !settings.includeTasks;
                default:
                    // Only the top-level folder name is tested, e.g. the first part of an
                    // "Inbox\\Projects" path.
                    string firstParent = exchangeDBItem.exchange_parentPath.GetPartsFromStart(1);
                    return _IsRootFolderExcluded(firstParent);
            }
        }
        /// <summary>
        /// Writes final counts and the result to the status file and log, then passes the result
        /// through unchanged.
        /// </summary>
        private ResultValue EndJob(ResultValue result)
        {
            StatusIniFile.Exchange_EndProgress(source_email, processedItems, totalItems);
            SingleTaskManager.WriteLog(this.clientName, LogType.IMPORTANT, Messages.Restore_End(string.Format("{0} -> {1}", _JobDescription(), result.ToString())));
            return result;
        }
        /// <summary>
        /// With consumeAll false it starts idle workers and returns at once; with true it starts
        /// them once more and then blocks until all timers finish.
        /// </summary>
        protected void ConsumeQueue(bool consumeAll)
        {
            do
            {
                if (readyToUpload_queue.Count == 0 && !consumeAll)
                {
                    return;
                }
                if (readyToUpload_queue.Count > 0)
                {
                    // Starts any slot whose timer is null or ready; busy timers are left running.
                    for (int i = 0; i < consumeQueueTimers.Count; i++)
                    {
                        if (consumeQueueTimers[i] == null || consumeQueueTimers[i].IsReady())
                        {
                            ConsumeQueue_Timer(i);
                        }

                        // Stops starting slots once the queue holds no more items than there are
                        // slots.
                        if (readyToUpload_queue.Count <= consumeQueueTimers.Count)
                        {
                            break;
                        }
                    }
                }

                if (consumeAll)
                {
                    // Blocking wait that ends the drain, even when the queue was already empty.
                    Utils.WaitAllTimers(consumeQueueTimers.Values);
                    return;
                }
            } while (consumeAll);
        }
        /// <summary>
        /// Makes sure slot i has an upload client, then restarts its timer or builds one whose
        /// action drains the shared queue.
        /// </summary>
        private void ConsumeQueue_Timer(int i)
        {
            SingleTaskManager.WriteLog(this.clientName, LogType.INFO, string.Format("Starting task n. {0}", i));
            // The client is created once per slot and reused by every later run of that slot.
            if (uploadClients[i] == null)
            {
                uploadClients[i] = _CreateClient(destination_email + " - " + string.Format("Upload {0}", i));
            }
            // If no client could be created the slot stays idle; other slots can still drain the
            // queue.
            if (uploadClients[i] == null)
            {
                return;
            }

            // An existing timer is restarted rather than rebuilt, keeping its action and name.
            if (consumeQueueTimers[i] != null)
            {
                consumeQueueTimers[i].Start();
                return;
            }
            // The lambda captures i, so it always uploads with this slot's client.
            consumeQueueTimers[i] = new M365Timer(
                action: () =>
                {
                    // Returns false when there is nothing to do at start; true after draining or
                    // on abort.
                    if (readyToUpload_queue.IsEmpty)
                    {
                        return false;
                    }
                    while (!readyToUpload_queue.IsEmpty)
                    {
                        if (Utils.CheckAbort(settings, null, null, this))
                        {
                            return true;
                        }

                        // Several workers race on the same queue; TryDequeue hands each item to
                        // one of them, and a failed dequeue just loops again.
                        bool success = readyToUpload_queue.TryDequeue(out Exchange365DBItem res);
                        if (success)
                        {
                            SingleTaskManager.WriteLog(this.clientName, LogType.INFO, Messages.Step_CreateFile(res.path));

                            string exchangeParentPath;
                            string message;
                            DateTime time_start = DateTime.Now;
                            if (this.isPST)
                            {
                                (success, message) = PST_FromLocalToExchange(i, uploadClients[i], res);
                                exchangeParentPath = res.pst_innerPath;
                            }
                            else
                            {
                                (success, message) = EML_FromLocalToExchange(i, uploadClients[i], res);
                                exchangeParentPath = res.eml_path;
                            }

                            // Failures are logged and skipped, so processedItems counts only
                            // successful uploads.
                            if (!success)
                            {
                                SingleTaskManager.WriteLog(this.clientName, LogType.ERROR, Messages.Step_CreateFile(res.path, ResultValue.Error, exceptionMessage: message));
                                continue;
                            }
                            else
                            {
                                current_folder_item = new KeyValuePair<string, string>(source_email, exchangeParentPath);
                                SingleTaskManager.WriteLog(this.clientName, LogType.INFO, Messages.Step_CreateFile(res.path, ResultValue.OK, time_start, DateTime.Now));
                                processedItems++;
                                // EX_Note items are also counted as processed emails.
                                if (res.type == FileFolderEntityType.EX_Note)
                                {
                                    processedEmails++;
                                }
                            }
                        }
                    }
                    return true;
                },
                string.Format("{0} - Upload thread n.{1}", source_email, i));
        }
        /// <summary>
        /// Loads the stored MAPI object from the item's PST file and attaches it together with the
        /// destination URIs; returns null when nothing was extracted.
        /// </summary>
        private Exchange365DBItem PST_FromPSTToLocal(Exchange365DBItem exchangeDBItem, string ews_parentURI, string ews_parentPath)
        {
            MapiMessageItemBase mmi = null;
            // Extraction runs through Utils.CreateWaitingTimer_void; mmi stays null if the lambda
            // never sets it.
            Utils.CreateWaitingTimer_void(() =>
            {
                PSTManager pstManager = PSTManager.CreatePSTForRestore(exchangeDBItem.getPSTFilePath(), clientName + " - PST Task");
                mmi = pstManager.Extract(exchangeDBItem.pst_id, exchangeDBItem.type);
            },
                Utils.GetOrigin(), "Reading PST for restore", clientName, true, null);
            if (mmi == null)
            {
                return null;
            }

            exchangeDBItem.pstObj = mmi;
            // Same "parent|item" packing as the non-PST path, plus the destination parent path.
            exchangeDBItem.ews_itemURI = ews_parentURI + "|" + exchangeDBItem.ews_itemURI;
            exchangeDBItem.exchange_parentPath = ews_parentPath;

            return exchangeDBItem;
        }
        /// <summary>
        /// Uploads the attached MAPI object with the upload overload that matches its type.
        /// </summary>
        private (bool, string) PST_FromLocalToExchange(int nTask, Managers.PlatformManagers.ExchangeManager uploadClient, Exchange365DBItem res)
        {
            if (Utils.CheckAbort(settings, null, null, this))
            {
                return (false, "Aborted");
            }

            try
            {
                MapiMessageItemBase msgItem = res.pstObj;
                string parentPath = res.exchangeContainerClass;
                // Unpacks "P|X" into parent "P" and item "X".
                string ews_parentURI = res.ews_itemURI.Split('|')[0];
                string ews_itemURI = res.ews_itemURI.Split('|')[1];

                if (res.type == FileFolderEntityType.EX_Task)
                {
                    return uploadClient.Upload(ews_parentURI, ews_itemURI, mailTask: msgItem as MapiTask);
                }
                else if (res.type == FileFolderEntityType.EX_Appointment)
                {
                    return uploadClient.Upload(ews_parentURI, ews_itemURI, mailCalendar: msgItem as MapiCalendar);
                }
                else if (res.type == FileFolderEntityType.EX_Contact)
                {
                    return uploadClient.Upload(ews_parentURI, ews_itemURI, mailContact: msgItem as MapiContact);
                }
                else
                {
                    // Messages are uploaded with a null item URI, unlike tasks, appointments and
                    // contacts.
                    return uploadClient.Upload(ews_parentURI, null, mailMessage: msgItem as MapiMessage);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and recorded as failed UPLOAD items, then returned as a
                // failure.
                SingleTaskManager.WriteLog(clientName, LogType.ERROR, ex.logMessage());
                StatusIniFile.Exchange_AddFailedItem(source_email, res.ToString(), ex.singleLineMessage(), "UPLOAD");
                return (false, ex.logMessage());
            }
        }
        /// <summary>
        /// Uploads a local file chosen by its extension after the same abort check and URI
        /// unpacking as the PST path.
        /// </summary>
        private (bool, string) EML_FromLocalToExchange(int nTask, Managers.PlatformManagers.ExchangeManager uploadClient, Exchange365DBItem res)
        {
            if (Utils.CheckAbort(null, null, null, this))
                return (false, "Aborted");

            string ews_parentURI = res.ews_itemURI.Split('|')[0];
            string ews_itemURI = res.ews_itemURI.Split('|')[1];
            string item_path = res.eml_path;

            item_path = PathManager.Check(item_path);
            string item_ext = Path.GetExtension(item_path);

            FileStream file = File.OpenRead(item_path);

            SingleTaskManager.WriteLog(this.clientName, LogType.STEP, "Uploading " + item_path);

            try
            {
                // Extension matching is exact, so ".MSG" in capitals falls through to the default
                // branch.
                switch (item_ext)
                {
                    case ".msg":
                        // Passes the open stream to the subclass, which decides how to parse it.
                        return _UploadMsgFile(uploadClient, ews_parentURI, ews_itemURI, file, res);
                    case ".vcf":
                        return uploadClient.Upload(ews_parentURI, ews_itemURI, mailContact: Aspose.Email.Mapi.MapiContact.FromVCard(item_path));
                    case ".ics":
                        // Loads the calendar file from the open stream, applying the local time
                        // zone, and converts it to a MAPI calendar.
                        Aspose.Email.Calendar.Appointment appt = Aspose.Email.Calendar.Appointment.Load(file, new Aspose.Email.Calendar.AppointmentLoadOptions { ApplyLocalTZ = true });
                        return uploadClient.Upload(ews_parentURI, ews_itemURI, mailCalendar: (MapiCalendar)appt.ToMapiMessage().ToMapiMessageItem());
                    // Unknown extensions are logged, recorded as failed items and returned as
                    // failures without an upload.
                    default:
                        SingleTaskManager.WriteLog(this.clientName, LogType.WARNING, "Item skipped due to error. Item Path: " + item_path + " - Extension " + item_ext + " not recognized");
                        StatusIniFile.Exchange_AddFailedItem(source_email, res.ToStringForFailedItems(), "Extension " + item_ext + " not recognized", "UPLOAD");
                        return (false, "Extension " + item_ext + " not recognized");
                }
            }
            catch (Exception ex)
            {
                // Parse or upload errors are recorded as failed UPLOAD items and returned as
                // failures.
                StatusIniFile.Exchange_AddFailedItem(source_email, res.ToStringForFailedItems(), ex.singleLineMessage(), "UPLOAD");
                return (false, ex.logMessage());
            }
        }

        /* Abort */
        internal void Abort()
        {
            // Workers read the queue field on each pass, so swapping in an empty queue leaves them
            // with nothing more to dequeue.
            this.readyToUpload_queue = new ConcurrentQueue<Exchange365DBItem>();
            foreach (var kvp in consumeQueueTimers)
            {
                // Null-conditional because slots that never started still hold null.
                kvp.Value?.Stop();
            }
        }
    }
}
