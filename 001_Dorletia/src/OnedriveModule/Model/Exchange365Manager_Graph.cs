/*
 * Backs up and restores a Microsoft 365 mailbox through the Aspose.Email Graph client. It walks
 * mail folders, contact folders, calendars and task lists, lists item ids with subject and date
 * filters, and downloads each item into an Exchange365DBItem. It also uploads items back into
 * folders it finds or creates. Every remote call runs through Utils.CreateWaitingTimer inside a
 * retry loop that passes its counter and attempt ceiling by ref to CatchError, which decides
 * whether to wait, raise the timeout, rebuild the client or stop. The shared graph field is
 * swapped by _RefreshClient after token, dispose or watchdog failures, and default container ids
 * are cached per instance for uploads.
 */
using Aspose.Email;
using Aspose.Email.Clients;
using Aspose.Email.Clients.Graph;
using Aspose.Email.Mapi;
using Aspose.Email.Tools.Search;
using Dorletia.OnedriveModule;
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Dorletia.OnedriveModule.Registers;

namespace Dorletia.OnedriveModule.Model
{
    /// <summary>
    /// Instances come only from GetInstance because the constructor is private, so every instance
    /// holds a client that _GetClient built successfully.
    /// </summary>
    public class Exchange365Manager_Graph : Exchange365Manager
    {
        /// <summary>
        /// Sentinel id for the virtual top level. ListFolders, CreateFolder and GetOrCreateFolder
        /// test for it and call the parameterless Graph overloads, so it is never sent to Graph as
        /// a folder id.
        /// </summary>
        private const string ROOT = "msgfolderroot";

        // Shared HttpClient, used to PATCH extended MAPI properties that the
        // connector's CreateMessage drops (e.g. PR_CLIENT_SUBMIT_TIME).
        private static readonly System.Net.Http.HttpClient _httpClient =
            new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        /// <summary>
        /// Replaced in place by _RefreshClient, which receives it by ref. Lambdas that read
        /// this.graph reach whatever client is current when they run, while a local copy taken
        /// earlier would keep the replaced one.
        /// </summary>
        public IGraphClient graph;
        /// <summary>
        /// Set to 1 by the watchdog callback. CatchError swaps it back to 0 with
        /// Interlocked.Exchange, so one cancellation causes exactly one client rebuild even if
        /// several failures follow.
        /// </summary>
        private int forcedCancelFlag = 0;
        /// <summary>
        /// Lazily resolved ids used by Upload. Null or empty means not resolved yet, and the next
        /// lookup asks Graph again.
        /// </summary>
        private string _contactsFolderId;
        private string _defaultCalendarId;
        private string _defaultTaskListId;
        /// <summary>
        /// Graph user id. The client targets it through ResourceId, and _RefreshClient needs it to
        /// build a replacement client.
        /// </summary>
        private string userID;

        /// <summary>
        /// Token source handed to GraphClient.GetClient. _GetClient creates a new provider for
        /// every client it builds, so a rebuilt client also starts with a fresh token cache.
        /// </summary>
        internal sealed class GraphTokenProvider : ITokenProvider, IDisposable
        {
            /// <summary>
            /// Last token fetched, stamped with an expiry 50 minutes after the moment it was
            /// obtained.
            /// </summary>
            private OAuthToken savedToken;

            public OAuthToken GetAccessToken()
            {
                return GetAccessToken(false);
            }

            /// <summary>
            /// Asks the login manager for a certificate-based token only when nothing is cached or
            /// the caller asks to ignore the cache. Otherwise it returns the same OAuthToken object
            /// again.
            /// </summary>
            public OAuthToken GetAccessToken(bool ignoreExistingToken)
            {
                if (savedToken == null || ignoreExistingToken)
                {
                    var accessToken = varglobal.loginManager.GetTokenWithCertificate(true);
                    savedToken = new OAuthToken(accessToken, DateTime.UtcNow.AddMinutes(50));
                }
                return savedToken;
            }

            public void Dispose()
            {
            }
        }

        // limit: elements older then this date are not uploaded
        DateTime limit = new DateTime(1990, 1, 1);

        #region Create & Dispose
        /// <summary>
        /// Returns null instead of throwing when _GetClient gives up, so callers must test the
        /// result before using it.
        /// </summary>
        public static Exchange365Manager_Graph GetInstance(
            string userID,
            string emailToBackup,
            string taskName
        )
        {
            var graph = _GetClient(userID, emailToBackup, taskName);
            if (graph == null) return null;

            return new Exchange365Manager_Graph(graph, userID, emailToBackup, taskName);
        }

        /// <summary>
        /// Registers a cancel callback under clientName, which Dispose later unregisters. The
        /// callback raises forcedCancelFlag before disposing the client. The failure that then hits
        /// a running call is read by CatchError as a watchdog cancel and not as an ordinary error.
        /// </summary>
        private Exchange365Manager_Graph(IGraphClient graph, string userID, string emailToBackup, string taskName) : base(emailToBackup, taskName)
        {
            this.userID = userID;
            this.graph = graph;
            // Il watchdog potrà cancellare il client Graph del task senza aspettare che
            // gli step di piano escano prima.
            SingleTaskManager.RegisterCancelable(clientName, () =>
            {
                Interlocked.Exchange(ref forcedCancelFlag, 1);
                try { this.graph?.Dispose(); } catch { }
            });
        }

        /// <summary>
        /// Builds a client scoped to one user, with a five-minute timeout, trying up to
        /// varglobal.maxAttempts times. Every failure leads to another attempt; only the wait
        /// differs: 15 s for concurrency limits, 10 s with no connection, 1 s for one specific
        /// HResult, and none otherwise. Null means every attempt failed.
        /// </summary>
        private static IGraphClient _GetClient(string userID, string emailToBackup, string taskName)
        {
            for (int i = 1; i <= varglobal.maxAttempts; i++)
            {
                try
                {
                    var graph = GraphClient.GetClient(new GraphTokenProvider(), varglobal.microsoftAuth.tenantID);

                    // Resource and ResourceId point all later calls at this user's mailbox;
                    // _RefreshClient copies them onto any replacement.
                    graph.Resource = ResourceType.Users;
                    graph.ResourceId = userID;
                    graph.Timeout = 300000;  // 5 minutes
                    return graph;
                }
                catch (Exception ex)
                {
                    var errorMessage = ex.logMessage();
                    #region Log
                    SingleTaskManager.WriteLog(taskName, LogType.ERROR, string.Format("Attempt : {0}\n{1}", i, errorMessage));
                    #endregion

                    #region Catch error
                    if (ExceptionMessages.CheckMessage(errorMessage, ExceptionMessages.concurrentOperation))
                    {
                        #region Log
                        SingleTaskManager.WriteLog(taskName, LogType.WARNING, "Thrlottling. I wait 15 s ...");
                        #endregion
                        Utils.Wait(15000);
                        continue;
                    }
                    else if (ExceptionMessages.CheckMessage(errorMessage, ExceptionMessages.noConnection))
                    {
                        #region Log
                        SingleTaskManager.WriteLog(taskName, LogType.WARNING, "No internet connection. I wait 10 s ...");
                        #endregion
                        Utils.Wait(10000);
                        continue;
                    }
                    else if (ex.HResult == -2147024864)
                    {
                        Utils.Wait(1000);
                        continue;
                    }
                    else continue;
                    #endregion
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a new client and copies Resource, ResourceId and Timeout from the current one, so
        /// a timeout raised during retries survives the swap. The old client is disposed through a
        /// waiting timer so a slow Dispose does not hold up the task. Returns false and keeps the
        /// old client when no new one could be built; CatchError passes that false on, which ends
        /// the caller's retry loop.
        /// </summary>
        private bool _RefreshClient(ref IGraphClient graph)
        {
            var c = _GetClient(this.userID, this.emailToBackup, this.clientName);
            if (c == null) return false;
            c.Resource = graph.Resource;
            c.ResourceId = graph.ResourceId;
            c.Timeout = graph.Timeout;
            var oldGraph = graph;
            try
            {
                // Il vecchio client Graph e' stato rimpiazzato: la sua Dispose viene
                // eseguita tramite il timer di attesa, senza bloccare il task.
                Utils.CreateWaitingTimer_void(() => { oldGraph?.Dispose(); }
                    , Utils.GetOrigin(), "graph.Dispose", clientName, true, null);
            }
            catch { }
            // Called as _RefreshClient(ref this.graph), this assignment replaces the instance
            // field itself.
            graph = c;
            #region Log
            SingleTaskManager.WriteLog(clientName, LogType.INFO, Messages.Client_Refreshed);
            #endregion
            return true;
        }
        #endregion

        #region Folder tree and items Listing
        /// <summary>
        /// Group mailboxes yield null so the caller skips them. For user mailboxes the root is the
        /// ROOT sentinel, stored in rootURI on the first call and returned from there afterwards.
        /// </summary>
        public override string GetMailboxUri(ExchangeAccountType accountType)
        {
            if (accountType == ExchangeAccountType.Group)
            {
                #region Log
                SingleTaskManager.WriteLog(clientName, LogType.WARNING, "Group mailboxes are not supported by Microsoft Graph (no mailFolders model). Mailbox skipped.");
                #endregion
                return null;
            }
            if (rootURI != null) return rootURI;
            rootURI = ROOT;
            return rootURI;
        }

        /// <summary>
        /// Returns an empty list after logging a warning, because the Graph client offers no public
        /// folders here.
        /// </summary>
        public List<ExGraphFolder> GetPublicFolders()
        {
            #region Log
            SingleTaskManager.WriteLog(clientName, LogType.WARNING, "Public folders are not supported by Microsoft Graph.");
            #endregion
            return new List<ExGraphFolder>();
        }

        /// <summary>
        /// Returns null after logging a warning; callers must treat null as no archive.
        /// </summary>
        public ExGraphFolder GetArchiveFolder()
        {
            #region Log
            SingleTaskManager.WriteLog(clientName, LogType.WARNING, "Archive mailbox is not supported by Microsoft Graph.");
            #endregion
            return null;
        }

        /// <summary>
        /// Runs the item pass for parent, then returns its subfolders for the caller to walk next.
        /// Item ids come from _ListItemIds and go one at a time to processItem, with the parent's
        /// type, path and container class. A null parent stands for the virtual root and yields the
        /// top-level listing; a parent without subfolders yields an empty list. When retries run
        /// out, an empty list is returned.
        /// </summary>
        public IEnumerable<ExGraphFolder> ListFoldersAndProcessItems(
            ExGraphFolder parent,
            string parentPath,
            FileFolderEntityType parentType,
            Action<string, FileFolderEntityType, string, string> processItem,
            DateTime dateToCompare
        )
        {
            // The long timeout covers the listing of large folders and stays set on the client for
            // later calls until another method changes it.
            this.graph.Timeout = longTimeout;
            int attemps = varglobal.maxAttempts;
            string folderId = null;
            for (int r = 1; r <= attemps; r++)
            {
                #region USE CATCH
                try
                {
                    // Items are listed only when a callback was given and the folder reports a
                    // content count other than zero.
                    if (parent != null && parent.ContentCount != 0 && processItem != null)
                    {
                        // All ids are collected before the first callback runs, so work done by
                        // processItem does not interfere with the paging. A retry reruns this
                        // whole pass from its start.
                        Queue<string> queueItems = new Queue<string>(this._ListItemIds(parent.ItemId, parentType, dateToCompare));
                        while (queueItems.Any()) processItem(queueItems.Dequeue(), parentType, parentPath, parent.ContainerClass);
                    }
                    // folderId is fixed on the first pass and kept across retries.
                    if (folderId.IsNullOrEmpty()) folderId = parent == null ? ROOT : parent.ItemId;
                    // Folders that report no subfolders cost no listing call.
                    return parent == null || parent.HasSubFolders ? this.ListFolders(folderId, parentPath) : new List<ExGraphFolder>();
                }
                #endregion USE CATCH
                #region CATCH ERROR

                catch (Exception ex)
                {
                    if (!this.CatchError(ex, ref r, ref attemps, Utils.GetOrigin(), parentPath))
                    {
                        break;
                    }
                }
                #endregion CATCH ERROR
            }
            return new List<ExGraphFolder>();
        }

        /// <summary>
        /// Returns the default contacts folder first, then every listed contact folder whose ItemId
        /// is not already queued, so the default never appears twice. An empty queue means no
        /// attempt succeeded.
        /// </summary>
        private Queue<FolderInfo> GetContactsFolders()
        {
            this.graph.Timeout = longTimeout;
            int attemps = varglobal.maxAttempts;
            FolderInfo contactFolder = null;
            FolderInfoCollection contactFolders = null;
            Queue<FolderInfo> queue = new Queue<FolderInfo>();
            for (int r = 1; r <= attemps; r++)
            {
                #region USE CATCH
                try
                {
                    contactFolder = Utils.CreateWaitingTimer(() => graph.GetContactFolder(), Utils.GetOrigin(), "graph.GetContactFolder", clientName);
                    // A null default folder is skipped; the other contact folders are still
                    // listed.
                    if (contactFolder != null) queue.Enqueue(contactFolder);
                    contactFolders = Utils.CreateWaitingTimer(() => this.graph.ListContactFolders(), Utils.GetOrigin(), "graph.ListContactFolders", clientName);
                    foreach (var cf in contactFolders)
                        if (!queue.Any(x => x.ItemId == cf.ItemId)) queue.Enqueue(cf);
                    return queue;
                    #endregion USE CATCH
                }
                #region CATCH ERROR
                catch (Exception ex)
                {
                    if (!this.CatchError(ex, ref r, ref attemps, Utils.GetOrigin(), "Contacts"))
                    {
                        break;
                    }
                }
                #endregion CATCH ERROR
            }
            return new Queue<FolderInfo>();
        }

        /// <summary>
        /// Lists all calendars with the long timeout; an empty queue means retries ran out or
        /// CatchError stopped them.
        /// </summary>
        private Queue<CalendarInfo> GetCalendarsFolders()
        {
            this.graph.Timeout = longTimeout;
            int attemps = varglobal.maxAttempts;
            for (int r = 1; r <= attemps; r++)
            {
                #region USE CATCH
                try
                {
                    Queue<CalendarInfo> queue = new Queue<CalendarInfo>(Utils.CreateWaitingTimer(() => this.graph.ListCalendars(), Utils.GetOrigin(), "graph.ListCalendars", clientName));
                    return queue;
                    #endregion USE CATCH
                }
                #region CATCH ERROR
                catch (Exception ex)
                {
                    if (!this.CatchError(ex, ref r, ref attemps, Utils.GetOrigin(), "Calendars"))
                    {
                        break;
                    }
                }
                #endregion CATCH ERROR
            }
            return new Queue<CalendarInfo>();
        }

        /// <summary>
        /// Lists all task lists with the long timeout; an empty queue means retries ran out or
        /// CatchError stopped them.
        /// </summary>
        private Queue<TaskListInfo> GetTasksFolders()
        {
            this.graph.Timeout = longTimeout;
            int attemps = varglobal.maxAttempts;
            for (int r = 1; r <= attemps; r++)
            {
                #region USE CATCH
                try
                {
                    Queue<TaskListInfo> queue = new Queue<TaskListInfo>(Utils.CreateWaitingTimer(() => this.graph.ListTaskLists(), Utils.GetOrigin(), "graph.ListTaskLists", clientName));
                    return queue;
                    #endregion USE CATCH
                }
                #region CATCH ERROR
                catch (Exception ex)
                {
                    if (!this.CatchError(ex, ref r, ref attemps, Utils.GetOrigin(), "Tasks"))
                    {
                        break;
                    }
                }
                #endregion CATCH ERROR
            }
            return new Queue<TaskListInfo>();
        }

        // Graph paginates its results, which would silently drop the rest of a
        // folder. This helper walks the pages until one comes back incomplete.
        private const int GRAPH_PAGE_SIZE = 100;
        // Indirizzo segnaposto per mittenti/destinatari senza e-mail: preferibile al
        // lasciare documenti non caricabili su Graph (InvalidRecipients: length).
        private const string PLACEHOLDER_ADDRESS = "unknown@invalid.invalid";

        // MAPI property ids for attachment filename (long / short form). They are
        // standard MAPI constants (PR_ATTACH_LONG_FILENAME_W / PR_ATTACH_FILENAME_W),
        // not exposed as named constants by Aspose.Email.
        private const long PR_ATTACH_LONG_FILENAME_W = 0x3707001FL;
        private const long PR_ATTACH_FILENAME_W = 0x3704001FL;

        // Graph rejects any custom header whose value exceeds ~995 chars
        // (ErrorInvalidInternetMessageHeader: "cannot be over 995 bytes"). This
        // happens for legitimate messages whose Message-ID or X-* trace headers
        // are unusually long. The cap is in bytes, not characters; we apply a
        // conservative 995-char ceiling (many of these are ASCII).
        private const int GRAPH_MAX_HEADER_VALUE_LENGTH = 995;

        /// <summary>
        /// Lists the item ids of one folder for the given type. All types get subject filtering,
        /// and appointments also get a start-date cutoff. Appointments, contacts and tasks go
        /// through _ListAllPaged; tasks use its single Top=999 request because their endpoint
        /// ignores $skip. Every other type is treated as mail and handled by _ListMessageIds.
        /// </summary>
        private IEnumerable<string> _ListItemIds(string folderId, FileFolderEntityType type, DateTime dateToCompare)
        {
            var exclusions = _SubjectExclusions(type);

            // A null/empty subject, or a subject already listed in exclusions, is excluded.
            Func<string, bool> excludeBySubject = subject =>
                subject.IsNullOrEmpty() || exclusions.Contains(subject);
            // An appointment is dropped when its subject is excluded or it starts before the
            // cutoff. The cutoff is the fixed limit on a full backup (dateToCompare equal to
            // MinValue) and dateToCompare itself otherwise. Only StartDate is compared, so on an
            // incremental run an older appointment edited after the last run is still dropped.
            Func<MapiCalendar, bool> excludedAppoitment = c =>
                excludeBySubject(c.Subject) || (dateToCompare == DateTime.MinValue ? c.StartDate < this.limit : c.StartDate < dateToCompare);

            switch (type)
            {
                case FileFolderEntityType.EX_Appointment:
                    // ToList forces the paging here, so every Graph call runs inside this method
                    // and the caller's retry loop, not later while the caller enumerates.
                    var itemsIds = _ListAllPaged(
                        qb =>
                        Utils.CreateWaitingTimer(() => graph.ListCalendarItems(folderId, qb), Utils.GetOrigin(), "graph.ListCalendarItems", clientName),
                        supportsSkip: true
                    )
                        .Where(c => !excludedAppoitment(c)).Select(c => c.ItemId).ToList();
                    return itemsIds;

                // Contacts are filtered on their MAPI Subject; a contact with an empty subject is
                // dropped by excludeBySubject.
                case FileFolderEntityType.EX_Contact:
                    return _ListAllPaged(
                        qb => Utils.CreateWaitingTimer(() => graph.ListContacts(folderId, qb), Utils.GetOrigin(), "graph.ListContacts", clientName),
                        supportsSkip: true
                    )
                        .Where(c => !excludeBySubject(c.Subject)).Select(c => c.ItemId).ToList();

                case FileFolderEntityType.EX_Task:
                    return _ListAllPaged(
                        qb => Utils.CreateWaitingTimer(() => graph.ListTasks(folderId, qb), Utils.GetOrigin(), "graph.ListTasks", clientName),
                        supportsSkip: false
                    )
                        .Where(t => !excludeBySubject(t.Subject)).Select(t => t.ItemId).ToList();

                default: // EX_Note (mail)
                    // Mail gets its own filter and, on incremental runs, a date query that the
                    // shared pager cannot express.
                    return _ListMessageIds(folderId, type, dateToCompare);
            }
        }

        // Mail uses ListMessages(folderId, pageInfo, query), which returns a
        // GraphMessagePageInfo; the shared _ListAllPaged does not fit that shape.
        // A dateToCompare of DateTime.MinValue = full backup (no date filter); otherwise the
        // cross-vendor MailQueryBuilder ".Since(dateToCompare)" is applied.
        private List<string> _ListMessageIds(string folderId, FileFolderEntityType type, DateTime dateToCompare)
        {
            // Mail filtering differs from the other types. A message is dropped only when its
            // subject contains one of the exclusions as a substring, and a message with an empty
            // subject is kept.
            var exclusions = _SubjectExclusions(type);
            Func<string, bool> excluded = subject =>
                !subject.IsNullOrEmpty() && exclusions.Any(s => subject.Contains(s));

            // Full backup: plain $skip paging with no date filter.
            if (dateToCompare == DateTime.MinValue)
            {
                return _ListAllPaged(
                    qb => Utils.CreateWaitingTimer(() => graph.ListMessages(folderId, qb), Utils.GetOrigin(), "graph.ListMessages", clientName),
                    supportsSkip: true
                )
                    .Where(m => !excluded(m.Subject)).Select(m => m.ItemId).ToList();
            }

            // Incremental path: the date query goes with every page request. The first page asks
            // for CommandLine.Parameters.Buffer items, and later pages follow NextPage until the
            // server reports LastPage.
            MailQuery query = _prepareMailQuery(dateToCompare);
            int defaultMessageCount = CommandLine.Parameters.Buffer;
            List<string> itemsIds = new List<string>();

            GraphMessagePageInfo page = null;
            do
            {
                var pageInfo = page == null ? new PageInfo(defaultMessageCount) : page.NextPage;
                page = Utils.CreateWaitingTimer(() => graph.ListMessages(folderId, pageInfo, query), Utils.GetOrigin(), "graph.ListMessages", clientName);
                // A null page or null Items list ends the walk early and returns the ids gathered
                // so far.
                if (page == null || page.Items == null) break;
                foreach (var m in page.Items)
                    if (!excluded(m.Subject)) itemsIds.Add(m.ItemId);
            }
            while (!page.LastPage);
            return itemsIds;
        }

        /// <summary>
        /// Builds a Graph query that keeps only messages whose InternalDate is since dateToCompare.
        /// </summary>
        private MailQuery _prepareMailQuery(DateTime dateToCompare)
        {
            GraphQueryBuilder builder = new GraphQueryBuilder();
            builder.InternalDate.Since((dateToCompare));
            return builder.GetQuery();
        }

        private List<string> _SubjectExclusions(FileFolderEntityType parentType)
        {
            // Every type starts with the evaluation-marker subject. Download treats that same
            // marker as a sign of a restored item.
            List<string> subjectsToExclude = new List<string> { "Aspose.Email Evaluation" };
            if (parentType == FileFolderEntityType.EX_Appointment)
            {
                // Holiday names are turned into composed Unicode form, with typographic
                // apostrophes and dashes replaced by ASCII ones, so an exact subject comparison
                // can match names typed either way.
                subjectsToExclude.AddRange(
                    varglobal.GetHolidaysFromCulture()
                        .Select(x => x.Normalize(NormalizationForm.FormC)
                                      .Replace(@"’", @"'")
                                      .Replace(@"–", @"-")
                                      .Replace(@"—", @"-"))
                );
            }
            return subjectsToExclude.Count != 1 ? new List<string>() : subjectsToExclude;
        }

        /// <summary>
        /// Has two modes. A real parent id lists that mail folder's children. A null, empty or ROOT
        /// id builds the virtual top level from the mailbox root folders plus every contact folder,
        /// calendar and task list, each wrapped by its own ExGraphFolder factory.
        /// </summary>
        public IEnumerable<ExGraphFolder> ListFolders(string parentId, string parentPath)
        {
            int attemps = varglobal.maxAttempts;
            for (int r = 1; r <= attemps; r++)
            {
                #region USE CATCH
                try
                {
                    if (!parentId.IsNullOrEmpty() && parentId != ROOT)
                        return Utils.CreateWaitingTimer(
                                            () => this.graph.ListFolders(parentId),
                                            Utils.GetOrigin(), "graph.ListFolders", clientName)
                                        .Select(ExGraphFolder.FromMailFolder)
                                        .ToList();

                    // Top level: virtual root lists the mailbox roots plus the contacts/calendars/tasks folders above
                    List<ExGraphFolder> children = new List<ExGraphFolder>();
                    // The contact, calendar and task helpers below retry on their own and fall
                    // back to empty queues. A failure there therefore gives a top level with only
                    // mail folders instead of an exception.
                    foreach (FolderInfo folder in Utils.CreateWaitingTimer(() => this.graph.ListFolders(), Utils.GetOrigin(), "graph.ListFolders", clientName))
                        children.Add(ExGraphFolder.FromMailFolder(folder));
                    foreach (FolderInfo contactFolder in this.GetContactsFolders())
                        children.Add(ExGraphFolder.FromContactFolder(contactFolder));
                    foreach (CalendarInfo calendarFolder in this.GetCalendarsFolders())
                        children.Add(ExGraphFolder.FromCalendar(calendarFolder));
                    foreach (TaskListInfo taskFolder in this.GetTasksFolders())
                        children.Add(ExGraphFolder.FromTaskList(taskFolder));
                    return children;
                    #endregion USE CATCH
                }
                #region CATCH ERROR
                catch (Exception ex)
                {
                    if (!this.CatchError(ex, ref r, ref attemps, Utils.GetOrigin(), parentPath))
                    {
                        break;
                    }
                }
                #endregion CATCH ERROR
            }

            return new List<ExGraphFolder>();
        }

        /// <summary>
        /// Chiama <paramref name="listPage"/> finché una pagina torna incompleta.
        /// <para>Se <paramref name="supportsSkip"/> è false (endpoint che ignora $skip,
        /// come ListTasks), evita la paginazione incrementale (altrimenti loop infinito)
        /// e usa una richiesta unica con Top=999. Altrimenti avanza con $skip a passi di 100.</para>
        /// </summary>
        private List<T> _ListAllPaged<T>(Func<ODataQueryBuilder, IEnumerable<T>> listPage, bool supportsSkip)
        {
            List<T> items = new List<T>();
            if (!supportsSkip)
            {
                // Single request: anything past the first 999 items the server returns is not
                // fetched on this path.
                ODataQueryBuilder builder0 = new ODataQueryBuilder { Top = 999 };

                var page0 = listPage(builder0);
                if (page0 != null) items.AddRange(page0);

                SingleTaskManager.WriteLog(clientName, LogType.INFO, string.Format(
                    "[DIAG] _ListAllPaged<{0}> Top=999 (no skip) -> {1}",
                    typeof(T).Name, items.Count));
                return items;
            }

            // Skip advances by the size of the page just read. With 250 items, skip 0 gives 100,
            // skip 100 gives 100 and skip 200 gives 50, and because 50 < 100 the loop ends with
            // 250 items. With exactly 200 items, a third call at skip 200 returns an empty page,
            // which also ends it.
            int skip = 0;
            while (true)
            {
                ODataQueryBuilder builder = new ODataQueryBuilder
                {
                    Top = GRAPH_PAGE_SIZE,
                    Skip = skip,
                };
                // A null page counts as empty and stops the loop.
                List<T> page = (listPage(builder) ?? Enumerable.Empty<T>()).ToList();
                SingleTaskManager.WriteLog(clientName, LogType.INFO, string.Format("[DIAG] _ListAllPaged<{0}> Top={1} Skip={2} -> page={3}, totale={4}",
                                        typeof(T).Name, GRAPH_PAGE_SIZE, skip, page.Count, items.Count + page.Count));
                items.AddRange(page);
                if (page.Count < GRAPH_PAGE_SIZE) break;
                skip += page.Count;
            }
            return items;
        }
        #endregion Folder tree and items Listing

        #region Download
        /// <summary>
        /// Fetches one item by its Graph id (ews_itemURI) and stores the result on res.
        /// Appointments, contacts and tasks are kept as MAPI objects, and mail is saved as an .eml
        /// file on disk. A known type is fetched directly; any other type probes Note, Task,
        /// Appointment and Contact in turn by calling this method again. Marked or holiday items
        /// are recorded as excluded in the helper DB and returned as errors.
        /// </summary>
        public override (ResultValue, string) Download(int nDownloadTask, ref Exchange365DBItem res, FileFolderEntityType type, bool isDeletedItem)
        {
            string uri = res.ews_itemURI;
            Exception exception = null;
            string exceptionMessage = null;

            res.type = type;
            // Deleted items get twice the usual number of attempts.
            int attemps = isDeletedItem ? varglobal.maxAttempts * 2 : varglobal.maxAttempts;
            // Single-item calls start with the short timeout; CatchError may raise it after
            // timeouts.
            this.graph.Timeout = shortTimeout;
            for (int r = 1; r <= attemps; r++)
            {
                #region USE CATCH
                try
                {
                    switch (type)
                    {
                        case FileFolderEntityType.EX_Appointment:
                            MapiCalendar calItem = Utils.CreateWaitingTimer(() => this.graph.FetchCalendarItem(uri), Utils.GetOrigin(), "graph.FetchCalendarItem", clientName);
                            // A null fetch is returned as an error at once, without touching the
                            // retry loop.
                            if (calItem == null) return (ResultValue.Error, "No calendar with URI " + uri);
                            // A calendar subject containing the marker is treated as an item
                            // written by an earlier restore. If the subject is also in
                            // varglobal.holidays, the item is deleted from the mailbox and any
                            // delete failure is ignored. Either way its id is recorded as
                            // excluded, so later runs skip it.
                            if (!calItem.Subject.IsNullOrEmpty() && calItem.Subject.Contains("(Aspose.Email Evaluation)"))
                            {
                                if (Utils.ItemInList_Contains(calItem.Subject, varglobal.holidays))
                                {
                                    try
                                    {
                                        Utils.CreateWaitingTimer_void(() => this.graph.Delete(uri), Utils.GetOrigin(), "graph.Delete", clientName);
                                    }
                                    catch
                                    {
                                    }
                                }
                                varglobal.m365HelperDB.AddExcludedItem(uri, "ElementsFromRestore");
                                return (ResultValue.Error, calItem.Subject + " is a item from restore");
                            }
                            // Holidays are recorded under their own exclusion reason and never
                            // downloaded.
                            if (this._IsHoliday(calItem))
                            {
                                varglobal.m365HelperDB.AddExcludedItem(uri, "Holiday");
                                return (ResultValue.Error, calItem.Subject + " is a holiday.");
                            }
                            // The start date is stored in the helper DB under the item's id before
                            // success is returned.
                            varglobal.m365HelperDB.AddCalendarItemInfo(uri, calItem.StartDate);
                            res.type = type;
                            res.exc_calendar = calItem;
                            return (ResultValue.OK, "");

                        case FileFolderEntityType.EX_Contact:
                            MapiContact contactItem = Utils.CreateWaitingTimer(() => this.graph.FetchContact(uri), Utils.GetOrigin(), "graph.FetchContact", clientName);
                            if (contactItem == null) return (ResultValue.Error, "No contact with URI " + uri);
                            // For contacts the marker is looked for in both the subject and the
                            // display name.
                            if ((!contactItem.Subject.IsNullOrEmpty() && contactItem.Subject.Contains("(Aspose.Email Evaluation)")) ||
                                 (!contactItem.NameInfo.DisplayName.IsNullOrEmpty() && contactItem.NameInfo.DisplayName.Contains("(Aspose.Email Evaluation)")))
                            {
                                varglobal.m365HelperDB.AddExcludedItem(uri, "ElementsFromRestore");
                                return (ResultValue.Error, "Element from restore");
                            }
                            res.type = type;
                            res.exc_contact = contactItem;
                            return (ResultValue.OK, "");

                        case FileFolderEntityType.EX_Task:
                            MapiTask taskItem = Utils.CreateWaitingTimer(() => this.graph.FetchTask(uri), Utils.GetOrigin(), "graph.FetchTask", clientName);
                            if (taskItem == null) return (ResultValue.Error, "No task with URI " + uri);
                            if (!taskItem.Subject.IsNullOrEmpty() && taskItem.Subject.Contains("(Aspose.Email Evaluation)"))
                            {
                                varglobal.m365HelperDB.AddExcludedItem(uri, "ElementsFromRestore");
                                return (ResultValue.Error, "Element from restore");
                            }
                            // FetchTask di Graph NON espande l'allegato embedded: restituisce solo i metadati
                            // con BinaryData==null. Va scaricato a parte per ogni allegato non-reference.
                            _HydrateTaskAttachments(taskItem, uri);
                            res.type = type;
                            res.exc_task = taskItem;
                            return (ResultValue.OK, "");

                        case FileFolderEntityType.EX_Note:
                            MapiMessage msg = null;
                            // FetchMessage runs inside the waiting timer and sets msg through the
                            // closure, so msg is still null afterwards if the call yielded
                            // nothing.
                            Utils.CreateWaitingTimer_void(() => { msg = this.graph.FetchMessage(uri); }, Utils.GetOrigin(), "Download EML " + uri, clientName);
                            if (msg == null) return (ResultValue.Error, "Impossible load message");
                            // The .eml path is eml_path when that is non-empty. Otherwise it is a
                            // file in the temp folder named from the backed-up mailbox and the
                            // last backslash segment of pst_path: for mailbox M and pst_path
                            // Inbox\42, the name is M-42.eml.
                            res.message_path = res.eml_path != ""
                                ? res.eml_path
                                : Path.Combine(varglobal.tempFolder, this.emailToBackup + "-" + res.pst_path.Split(@"\").Last() + ".eml");
                            // The parent directory is created first, because Save does not create
                            // missing folders.
                            Directory.CreateDirectory(PathManager.Check(PathManager.GetParent(res.message_path)));
                            string msgPath = PathManager.Check(res.message_path);
                            Utils.CreateWaitingTimer_void(() => { msg.Save(msgPath, Aspose.Email.SaveOptions.DefaultEml); }, Utils.GetOrigin(), "Save EML " + msgPath, clientName);
                            // A zero-length file is treated as an empty message; the file is
                            // deleted so no empty .eml is left behind.
                            if (new FileInfo(PathManager.Check(res.message_path)).Length <= 0L)
                            {
                                File.Delete(PathManager.Check(res.message_path));
                                return (ResultValue.Error, "This email is empty");
                            }
                            res.type = type;
                            return (ResultValue.OK, "");

                        default:
                            // Probe order matters: mail is tried first, then tasks, appointments
                            // and contacts. Each probe is a full recursive Download with its own
                            // retry loop.
                            List<FileFolderEntityType> types = new List<FileFolderEntityType>();
                            types.Add(FileFolderEntityType.EX_Note);
                            types.Add(FileFolderEntityType.EX_Task);
                            types.Add(FileFolderEntityType.EX_Appointment);
                            types.Add(FileFolderEntityType.EX_Contact);
                            foreach (FileFolderEntityType realType in types)
                            {
                                var dwResult = this.Download(nDownloadTask, ref res, realType, isDeletedItem);
                                type = realType;
                                ResultValue result = dwResult.Item1;
                                exceptionMessage = dwResult.Item2;
                                // On success the real type is stored in the helper DB, keyed by
                                // the item id, and copied to res.type.
                                if (result == ResultValue.OK)
                                {
                                    if (res.type != FileFolderEntityType.Not_Specified)
                                    {
                                        varglobal.m365HelperDB.AddRealExchangeItemType(res.ews_itemURI, type);
                                    }
                                    res.type = type;
                                    return (result, "");
                                }
                                else if (exceptionMessage.Contains_OR(new string[]
                                {
                                    "Element from restore",
                                    "Impossible load message",
                                    "is a holiday",
                                    "Timeout",
                                    "This email is empty",
                                    "System.OutOfMemoryException"
                                }))
                                {
                                    return (result, exceptionMessage);
                                }
                            }
                            // Reached only when every probe failed with some other message.
                            StatusIniFile.Exchange_AddFailedItem(this.emailToBackup, res.ToStringForFailedItems(), "Type not found", "DOWNLOAD");
                            return (ResultValue.Error, "Type not found.");
                    }
                    #endregion USE CATCH
                }
                #region CATCH ERROR
                catch (Exception ex)
                {
                    // Out-of-memory failures get a fixed message, so the failed-item record names
                    // the cause instead of a stack trace.
                    exception = ex;
                    exceptionMessage = MemoryGuard.IsOutOfMemory(ex)
                        ? "System.OutOfMemoryException : This item is too large to be stored in memory."
                        : ex.logMessage();
                    if (!this.CatchError(ex, ref r, ref attemps, Utils.GetOrigin(), res.path))
                    {
                        break;
                    }
                }
                #endregion CATCH ERROR
            }

            // The failed-item record includes the current client timeout, which may have grown
            // during retries.
            StatusIniFile.Exchange_AddFailedItem(this.emailToBackup, res.ToStringForFailedItems(), string.Format("[ Timeout = {0} ms ] {1}", graph.Timeout, exception == null ? exceptionMessage : exception.singleLineMessage()), "DOWNLOAD");
            return (ResultValue.Error, exceptionMessage);
        }
        #endregion Download

        #region Uploading
        /// <summary>
        /// Returns the id of the child folder named foldeName under parentId, where ROOT, null or
        /// empty mean the top level. An existing folder with exactly that display name is reused
        /// before a new one is created. Null means every attempt failed.
        /// </summary>
        public override string CreateFolder(string parentId, string foldeName)
        {
            graph.Timeout = shortTimeout;
            int attemps = varglobal.maxAttempts;
            for (int r = 1; r <= attemps; r++)
            {
                #region USE CATCH
                try
                {
                    bool toplevel = parentId.IsNullOrEmpty() || parentId == ROOT;
                    var folderExist = (toplevel
                                            ? Utils.CreateWaitingTimer(() => graph.ListFolders(), Utils.GetOrigin(), "graph.ListFolders", clientName)
                                            : Utils.CreateWaitingTimer(() => graph.ListFolders(parentId), Utils.GetOrigin(), "graph.ListFolders", clientName)
                                      ).Where(f => f.DisplayName == foldeName);
                    if (folderExist.Any()) return folderExist.First().ItemId;
                    return toplevel
                            ? Utils.CreateWaitingTimer(() => graph.CreateFolder(foldeName), Utils.GetOrigin(), "graph.CreateFolder", clientName).ItemId
                            : Utils.CreateWaitingTimer(() => graph.CreateFolder(parentId, foldeName), Utils.GetOrigin(), "graph.CreateFolder", clientName).ItemId;
                    #endregion USE CATCH
                }
                #region CATCH ERROR
                catch (Exception ex)
                {
                    bool response = this.CatchError(ex, ref r, ref attemps, Utils.GetOrigin(), foldeName);
                    // A create that runs into an existing folder fails with an exists error, and
                    // the folder is then looked up again and its id returned. CatchError runs
                    // before this test, so its wait and log still happen.
                    if (ex.Message.Contains_OR("already exists", "ErrorFolderExists"))
                    {
                        bool toplevel = parentId.IsNullOrEmpty() || parentId == ROOT;
                        return (toplevel
                                    ? Utils.CreateWaitingTimer(() => graph.ListFolders(), Utils.GetOrigin(), "graph.ListFolders", clientName)
                                    : Utils.CreateWaitingTimer(() => graph.ListFolders(parentId), Utils.GetOrigin(), "graph.ListFolders", clientName)
                               ).Where(f => f.DisplayName == foldeName).First().ItemId;
                    }
                    if (!response) break;
                }
                #endregion CATCH ERROR
            }
            return null;
        }

        // parentURI is the ItemId of the target mail folder (ROOT for the
        // virtual top level). Contacts, calendar items and tasks go to the
        // default contacts folder, calendar and task list.
        public override (bool, string) Upload(string parentURI, string itemURI, MapiMessage message, MapiContact contact, MapiCalendar calendar, MapiTask task)
        {
            // Uploads the first of message, contact, calendar and task that is not null, checked
            // in that order. Returns (true, "") on success, (false, "Object is empty") when all
            // four are null, and (false, last error) once retries end. The item description is
            // built once and reused in every retry log line.
            graph.Timeout = shortTimeout;
            int attemps = varglobal.maxAttempts;
            string errorMessage = "";
            string itemDescription = _DescribeUploadItem(message, contact, calendar, task);
            for (int r = 1; r <= attemps; r++)
            {
                #region USE CATCH
                try
                {
                    if (message != null)
                    {
                        // Attachment names and header lengths are fixed before creation because
                        // Graph rejects unnamed attachments and header values over the length cap.
                        this._EnsureAttachmentNames(message);
                        this._StripOversizedHeaders(message);
                        this._CreateMessagePreservingDate(parentURI, message);
                        #region Return
                        return (true, "");
                        #endregion Return
                    }
                    else if (contact != null)
                    {
                        #region Remove the old contact
                        // Contacts, calendar items and tasks go to the default containers, not to
                        // parentURI. For contacts and calendar items the previous copy at itemURI
                        // is removed first; _TryDelete treats not-found, read-only and conflict
                        // answers as success.
                        _TryDelete(itemURI);
                        // A MessageClass made of comma-separated parts keeps only its first part;
                        // for example a class A,B becomes A.
                        if (((MapiMessageItemBase)contact).MessageClass.Split(',').Length > 1)
                            ((MapiMessageItemBase)contact).MessageClass = ((MapiMessageItemBase)contact).MessageClass.Split(',')[0];
                        // The id is resolved outside the lambda, so a failed lookup surfaces here
                        // and a null id is passed on as it is.
                        var contactsFolderIdForContact = this._ContactsFolderId();
                        Utils.CreateWaitingTimer_void(() => { this.graph.CreateContact(contactsFolderIdForContact, contact); }, Utils.GetOrigin(), "graph.CreateContact", clientName);
                        #endregion
                        #region Return
                        return (true, "");
                        #endregion Return
                    }
                    else if (calendar != null)
                    {
                        // Calendar items starting before limit are reported as uploaded without
                        // any Graph call, the same cutoff that full-backup listing applies.
                        if (calendar.StartDate < limit)
                            return (true, "");

                        #region Remove old calendarItem
                        if (((MapiMessageItemBase)calendar).MessageClass.Split(',').Length > 1)
                            ((MapiMessageItemBase)calendar).MessageClass = ((MapiMessageItemBase)calendar).MessageClass.Split(',')[0];
                        _TryDelete(itemURI);
                        var defaultCalendarIdForCal = this._DefaultCalendarId();
                        Utils.CreateWaitingTimer_void(() => { this.graph.CreateCalendarItem(defaultCalendarIdForCal, calendar); }, Utils.GetOrigin(), "graph.CreateCalendarItem", clientName);
                        #endregion
                        #region Return
                        return (true, "");
                        #endregion Return
                    }
                    else if (task != null)
                    {
                        if (((MapiMessageItemBase)task).MessageClass.Split(',').Length > 1)
                            ((MapiMessageItemBase)task).MessageClass = ((MapiMessageItemBase)task).MessageClass.Split(',')[0];
                        // A task has no delete-before-create step, unlike contacts and calendar
                        // items.
                        SingleTaskManager.WriteLog(clientName, LogType.STEP, "Uploading a task - " + task.Subject);
                        // Year-1601 values are treated as unset. LastUpdate becomes MinValue, and
                        // an unset ReminderTime also turns the reminder off and clears Recurrence.
                        if (task.LastUpdate.Year == 1601) task.LastUpdate = DateTime.MinValue;
                        if (task.ReminderTime.Year == 1601)
                        {
                            task.ReminderSet = false;
                            task.Recurrence = null;
                            task.ReminderTime = DateTime.MinValue;
                        }

                        // Alcuni task hanno un allegato di contenuto nullo/vuoto. Graph lo rifiuta in
                        // creazione (ErrorObjectMissingParameter). Rimuoviamo gli allegati senza contenuto.
                        this._StripEmptyAttachments(task);

                        try
                        {
                            // The default task list is resolved once and cached; it may be created
                            // on the first task upload.
                            var taskListUri = this._ResolveTaskListUri();
                            Utils.CreateWaitingTimer_void(() => { this.graph.CreateTask(task, taskListUri); }, Utils.GetOrigin(), "graph.CreateTask", clientName);
                            #region Return
                            return (true, "");
                            #endregion Return
                        }
                        catch (Exception taskEx)
                        {
                            // A conflict answer on task creation counts as uploaded. Any other
                            // error is rethrown to the outer handler and its retry logic.
                            if (taskEx.Message.Contains("ErrorIrresolvableConflict"))
                            {
                                SingleTaskManager.WriteLog(clientName, LogType.STEP, "Uploaded a task");
                                return (true, "");
                            }
                            throw;
                        }
                    }
                    #endregion USE CATCH
                    return (false, "Object is empty");
                }
                #region CATCH ERROR
                catch (Exception ex)
                {
                    errorMessage = ex.logMessage();
                    // On true the loop moves on to the next attempt, with r and attemps possibly
                    // changed by CatchError.
                    if (!this.CatchError(ex, ref r, ref attemps, Utils.GetOrigin(), itemDescription)) break;
                    continue;
                }
                #endregion CATCH ERROR
            }
            SingleTaskManager.WriteLog(clientName, LogType.ERROR, "Upload FAILED [" + itemDescription + "] : " + errorMessage);
            return (false, errorMessage);
        }

        /// <summary>
        /// Prepares a message and creates it in the folder parentURI. Addresses are filled in
        /// first, then the original received or sent time is normalized and written into the
        /// subject before CreateMessage is called.
        /// </summary>
        private void _CreateMessagePreservingDate(string parentURI, MapiMessage message)
        {
            _EnsureValidAddresses(message);
            DateTime originalSent = _NormalizeMapiDate(message.ClientSubmitTime);
            DateTime originalReceived = _NormalizeMapiDate(message.DeliveryTime);

            _PrependOriginalDateToSubject(message, originalSent, originalReceived);

            Utils.CreateWaitingTimer_void(() =>
            {
                this.graph.CreateMessage(parentURI, message);
            }, Utils.GetOrigin(), "graph.CreateMessage", clientName);
        }

        // Aggiunge la data originale al subject del MapiMessage
        // in formato "[DD/MM/YYYY HH:MM] " cosi' resta visibile.
        private void _PrependOriginalDateToSubject(MapiMessage message, DateTime sent, DateTime received)
        {
            // Received time wins over sent time. When both are MinValue, which is how
            // _NormalizeMapiDate marks unset, the subject is left untouched.
            DateTime best = received != DateTime.MinValue ? received : sent;
            if (best == DateTime.MinValue) return;

            // The tag uses local time and is 19 characters long: a bracketed day/month/year
            // hour:minute followed by one space.
            string dateTag = $"[{best.ToLocalTime():dd/MM/yyyy HH:mm}] ";

            string original = message.Subject ?? "";
            // A subject that already starts with the same tag is left alone, so a retried upload
            // of the same object does not stack tags.
            if (original.StartsWith(dateTag)) return;

            string newSubject = dateTag + original;

            // The result is cut to 255 characters. A 250-character subject plus the 19-character
            // tag gives 269, so the last 14 characters of the original subject are lost.
            if (newSubject.Length > 255)
                newSubject = newSubject.Substring(0, 255);
            message.Subject = newSubject;
        }

        // Imposta le date di arrivo/invio di un messaggio tramite PATCH sulle
        // proprieta' MAPI estese (0x0E06 ricezione, 0x0039 invio).
        private void _PatchMessageDates(string messageId, DateTime sent, DateTime received)
        {
            var fields = new List<string>();
            if (received != DateTime.MinValue)
                fields.Add("{\"id\":\"SystemTime 0x0E06\",\"value\":\"" + _ToGraphUtc(received) + "\"}");
            if (sent != DateTime.MinValue)
                fields.Add("{\"id\":\"SystemTime 0x0039\",\"value\":\"" + _ToGraphUtc(sent) + "\"}");
            if (fields.Count == 0) return;

            string json = "{\"singleValueExtendedProperties\":[" + string.Join(",", fields) + "]}";
            string accessToken = varglobal.loginManager.GetTokenWithCertificate(true);
            string url = "https://graph.microsoft.com/v1.0/users/"
                + Uri.EscapeDataString(this.userID) + "/messages/" + Uri.EscapeDataString(messageId);

            using (var req = new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod("PATCH"), url))
            {
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);
                req.Content = new System.Net.Http.StringContent(json, Encoding.UTF8, "application/json");

                using (var resp = _httpClient.SendAsync(req).GetAwaiter().GetResult())
                {
                    string body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!resp.IsSuccessStatusCode)
                        throw new Exception($"PATCH dates HTTP {(int)resp.StatusCode} {resp.StatusCode}: {body}");

                    #region Log
                    SingleTaskManager.WriteLog(clientName, LogType.STEP,
                        $"Date corrette via PATCH (received={received:u}, sent={sent:u}) -> HTTP {(int)resp.StatusCode}");
                    #endregion
                }
            }
        }

        private static string _ToGraphUtc(DateTime dt)
        {
            return DateTime.SpecifyKind(dt, DateTimeKind.Utc)
                           .ToString("yyyy-MM-ddTHH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Values in year 1601 or earlier become MinValue, the unset marker used by the callers.
        /// Other values are relabelled as UTC without shifting the clock time, so the digits stay
        /// the same whatever kind the value had.
        /// </summary>
        private static DateTime _NormalizeMapiDate(DateTime d)
        {
            return d.Year > 1601 ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : DateTime.MinValue;
        }

        /// <summary>
        /// Only checks for a non-empty string containing @; no other syntax is tested.
        /// </summary>
        private static bool _LooksLikeSmtp(string s)
        {
            return !s.IsNullOrEmpty() && s.Contains("@");
        }

        /// <summary>
        /// Garantisce mittente e destinatari con indirizzo e-mail valorizzato.
        ///
        /// Graph respinge la creazione quando il mittente o un destinatario ha solo
        /// un nome visualizzato: in tal caso si assegna un indirizzo segnaposto,
        /// senza cambiare date o altri metadati.
        /// </summary>
        private void _EnsureValidAddresses(MapiMessage message)
        {
            // Fills in missing sender and recipient addresses before creation; dates and other
            // metadata are left as they are.
            if (message == null) return;
            try
            {
                // Sender with neither address: both fields get the placeholder. The name is then
                // set to Unknown sender if empty; if the name itself contains @, it replaces the
                // placeholder in both address fields.
                if (message.SenderEmailAddress.IsNullOrEmpty() && message.SenderSmtpAddress.IsNullOrEmpty())
                {
                    //Mittente completamente anonimo su origine: placeholder deterministico.
                    message.SenderEmailAddress = PLACEHOLDER_ADDRESS;
                    message.SenderSmtpAddress = PLACEHOLDER_ADDRESS;
                    if (message.SenderName.IsNullOrEmpty())
                        message.SenderName = "Unknown sender";
                    else if (message.SenderName.Contains("@"))
                    {
                        message.SenderEmailAddress = message.SenderName;
                        message.SenderSmtpAddress = message.SenderName;
                    }
                    else
                    {
                        #region Log
                        SingleTaskManager.WriteLog(clientName, LogType.WARNING,
                            "Mittente senza e-mail: assegnato segnaposto (msg subj='" + message.Subject + "').");
                        #endregion
                    }
                }
                else if (message.SenderSmtpAddress.IsNullOrEmpty())
                {
                    //Email mittente impostata ma SMTP vuoto: la sostituisce.
                    message.SenderSmtpAddress = _LooksLikeSmtp(message.SenderEmailAddress)
                        ? message.SenderEmailAddress
                        : PLACEHOLDER_ADDRESS;
                }
                else if (message.SenderEmailAddress.IsNullOrEmpty())
                {
                    //Email normale mancante ma SMTP presente.
                    message.SenderEmailAddress = message.SenderSmtpAddress;
                }

                //SentRepresentingEmailAddress: alcuni item Outlook inviati "per conto di"
                //un utente esterno senza e-mail propria. Il nome resta informazione-utile.
                if (message.SentRepresentingEmailAddress.IsNullOrEmpty()
                    && !message.SentRepresentingName.IsNullOrEmpty())
                {
                    // This runs after the sender fixes, so the on-behalf-of address reuses the
                    // sender's SMTP value whenever that is now filled.
                    message.SentRepresentingEmailAddress = message.SenderSmtpAddress.IsNullOrEmpty()
                        ? PLACEHOLDER_ADDRESS : message.SenderSmtpAddress;
                }

                // Each recipient without an address gets the placeholder; a display name that is
                // already present is kept.
                if (message.Recipients != null)
                {
                    foreach (var rec in message.Recipients)
                    {
                        if (rec == null) continue;
                        if (rec.EmailAddress.IsNullOrEmpty())
                        {
                            rec.EmailAddress = PLACEHOLDER_ADDRESS;
                            if (rec.DisplayName.IsNullOrEmpty())
                                rec.DisplayName = "Unknown recipient";
                        }
                    }
                }
            }
            catch (Exception sanitizeEx)
            {
                #region Log
                SingleTaskManager.WriteLog(clientName, LogType.WARNING,
                    "Sanitizzazione indirizzi non riuscita (msg subj='" + message.Subject + "'): " + sanitizeEx.logMessage());
                #endregion
            }
        }

        // Describes the item being uploaded so failures of items that turn out
        // to be not processable (sender with no e-mail address, etc.) are
        // immediately identifiable in the log.
        private static string _DescribeUploadItem(MapiMessage message, MapiContact contact, MapiCalendar calendar, MapiTask task)
        {
            // Property reads are wrapped so that building the description never throws; a failure
            // returns a placeholder text holding the exception message.
            try
            {
                // Checks run in the same order as Upload, so the description names the object
                // Upload actually sends.
                if (message != null)
                {
                    return string.Format(
                        "MESSAGE class='{0}' subj='{1}' sender='{2}' recipients={3} bodyLen={4}",
                        message.MessageClass,
                        message.Subject,
                        message.SenderSmtpAddress,
                        message.Recipients == null ? 0 : message.Recipients.Count,
                        message.Body == null ? 0 : message.Body.Length);
                }
                if (contact != null) return "CONTACT subj='" + contact.Subject + "' name='" + contact.NameInfo?.DisplayName + "'";
                if (calendar != null) return string.Format(
                    "CALENDAR class='{0}' subj='{1}' start='{2:u}' end='{3:u}' location='{4}'",
                    calendar.MessageClass, calendar.Subject, calendar.StartDate, calendar.EndDate, calendar.Location);
                if (task != null) return string.Format("TASK subj='{0}' status={1} due='{2:u}'",
                    task.Subject, task.Status, task.DueDate);
                return "EMPTY (no object)";
            }
            catch (Exception descEx)
            {
                return "<item description unavailable: " + descEx.Message + ">";
            }
        }

        // Scarica il contenuto degli allegati del task giunti senza dati: il contenuto
        // e' accessibile solamente per singolo allegato tramite il relativo Id.
        private void _HydrateTaskAttachments(MapiTask task, string taskUri)
        {
            // Fills in BinaryData for task attachments that arrived without it, fetching each one
            // by id through FetchAttachment. Reference attachments and ones already holding
            // content are skipped. An attachment without an ItemId gets one from ListAttachments
            // through _MatchAttachmentId. Every failure is logged per attachment and never stops
            // the download.
            if (task?.Attachments == null || task.Attachments.Count == 0) return;

            // Stays null if listing fails, so the list call is tried again for the next attachment
            // that lacks an id.
            MapiAttachmentCollection remote = null;   // lazy: interrogato una volta sola per task
            int hydrated = 0;

            for (int i = 0; i < task.Attachments.Count; i++)
            {
                MapiAttachment att = task.Attachments[i];
                if (att == null || att.IsReference) continue;          // riferimento esterno: nessun contenuto embedded
                if (att.BinaryData != null && att.BinaryData.Length > 0) continue;   // contenuto già presente

                string attId = att.ItemId;
                if (attId.IsNullOrEmpty())
                {
                    // Id mancante: ricavarlo dalla lista degli allegati dello stesso
                    // task per corrispondenza di nome, oppure per posizione come ripiego.
                    if (remote == null)
                    {
                        try
                        {
                            remote = Utils.CreateWaitingTimer(
                                        () => this.graph.ListAttachments(taskUri),
                                        Utils.GetOrigin(), "graph.ListAttachments", clientName);
                        }
                        catch (Exception listEx)
                        {
                            #region Log
                            SingleTaskManager.WriteLog(clientName, LogType.WARNING,
                                "ListAttachments fallita per il task '" + task.Subject + "': " + listEx.singleLineMessage());
                            #endregion
                        }
                    }
                    // Matching is by name first and then by position; see _MatchAttachmentId.
                    if (remote != null) attId = _MatchAttachmentId(remote, att, i);
                }

                if (attId.IsNullOrEmpty())
                {
                    #region Log
                    SingleTaskManager.WriteLog(clientName, LogType.WARNING,
                        "Allegato '" + (att.LongFileName ?? att.DisplayName) + "' del task '" + task.Subject
                        + "' senza ItemId: contenuto non scaricabile.");
                    #endregion
                    continue;
                }

                try
                {
                    MapiAttachment full = Utils.CreateWaitingTimer(
                        () => this.graph.FetchAttachment(attId), Utils.GetOrigin(), "graph.FetchAttachment", clientName);
                    // Only non-empty content is copied; an empty fetch leaves the attachment
                    // unchanged and is only logged.
                    if (full != null && full.BinaryData != null && full.BinaryData.Length > 0)
                    {
                        att.BinaryData = full.BinaryData;
                        // Counts the attachments filled in, for the summary log line after the
                        // loop.
                        hydrated++;
                    }
                    else
                    {
                        #region Log
                        SingleTaskManager.WriteLog(clientName, LogType.WARNING,
                            "Allegato '" + (att.LongFileName ?? att.DisplayName) + "' senza contenuto dopo FetchAttachment (id=" + attId + ").");
                        #endregion
                    }
                }
                catch (Exception fetchEx)
                {
                    #region Log
                    SingleTaskManager.WriteLog(clientName, LogType.WARNING,
                        "FetchAttachment fallita per '" + (att.LongFileName ?? att.DisplayName) + "' (id=" + attId + "): " + fetchEx.singleLineMessage());
                    #endregion
                    // Si lascia l'allegato senza contenuto: _StripEmptyAttachments in Upload lo rimuoverà.
                }
            }

            #region Log
            if (hydrated > 0)
                SingleTaskManager.WriteLog(clientName, LogType.STEP,
                    string.Format("Scaricato il contenuto di {0} allegato/i del task '{1}'.", hydrated, task.Subject));
            #endregion
        }

        // Associa l'allegato Aspose a quelli elencati per il task: corrispondenza per nome
        // (LongFileName, altrimenti DisplayName), poi per posizione come ripiego.
        private static string _MatchAttachmentId(MapiAttachmentCollection listed, MapiAttachment att, int index)
        {
            // The name is LongFileName, or DisplayName when that is empty; listed attachments are
            // named the same way and compared ignoring case. The first name match wins, so two
            // listed attachments with the same name both map to the first. With no name or no
            // match, the listed attachment at the same index is used if there is one.
            string name = att.LongFileName.IsNullOrEmpty() ? att.DisplayName : att.LongFileName;
            if (!name.IsNullOrEmpty())
            {
                foreach (MapiAttachment r in listed)
                {
                    if (r == null) continue;
                    string rName = r.LongFileName.IsNullOrEmpty() ? r.DisplayName : r.LongFileName;
                    if (!rName.IsNullOrEmpty() && rName.Equals(name, StringComparison.OrdinalIgnoreCase))
                        return r.ItemId;
                }
            }
            // Ripiego posizionale: assume che Graph restituisca gli allegati nello stesso ordine.
            if (index >= 0 && index < listed.Count && listed[index] != null) return listed[index].ItemId;
            return null;
        }

        // Rimuove dal task gli allegati giunti senza contenuto, evitando
        // di caricare un allegato vuoto.
        private void _StripEmptyAttachments(MapiTask task)
        {
            // Removes every non-reference attachment whose data is null or zero-length, so only
            // attachments with content reach CreateTask.
            if (task?.Attachments == null || task.Attachments.Count == 0) return;
            // Walking backwards keeps the indices of attachments not yet visited valid after
            // RemoveAt.
            for (int a = task.Attachments.Count - 1; a >= 0; a--)
            {
                MapiAttachment att = task.Attachments[a];
                if (att == null) continue;
                if (att.IsReference) continue;          // riferimento esterno: niente contenuto
                if (att.BinaryData == null || att.BinaryData.Length == 0)
                {
                    task.Attachments.RemoveAt(a);
                }
            }
        }
        // Success also when Graph refuses a Delete because the item is read-only,
        // missing or in conflict.
        private bool _TryDelete(string itemURI)
        {
            string error;

            // Returns true on success, when itemURI is null (nothing to delete), or when Graph
            // answers read-only, not found, conflict or precondition failed. Returns false once
            // CatchError gives up or attempts run out. i is the attempt ceiling and may be doubled
            // by CatchError on throttling.
            for (int i = varglobal.maxAttempts, r = 1; r <= i; r++)
            {
                try
                {
                    if (itemURI != null) Utils.CreateWaitingTimer_void(() => { this.graph.Delete(itemURI); }, Utils.GetOrigin(), "graph.Delete", clientName);
                    return true; // ok
                }
                catch (Exception ex)
                {
                    error = ex.singleLineMessage();
                    if (error.Contains("Your request can't be completed. Read-only calendars can't be modified"))
                    {
                        return true; // ok
                    }
                    else if (error.Contains("ErrorItemNotFound"))
                    {
                        return true; // ok
                    }
                    else if (error.Contains_OR("ErrorIrresolvableConflict","PreconditionFailed"))
                    {
                        return true; // ok
                    }
                    else if (!this.CatchError(ex, ref r, ref i, Utils.GetOrigin(), itemURI))
                    {
                        break;
                    }
                }
            }
            return false;
        }

        // Graph rifiuta gli allegati senza nome: agli allegati privi di DisplayName,
        // FileName e LongFileName si assegna un nome sintetico con estensione dedotta dal MimeTag.
        private void _EnsureAttachmentNames(MapiMessage message)
        {
            // Gives a synthetic name to every attachment that has no DisplayName, FileName or
            // LongFileName; an attachment with any of the three is left untouched.
            if (message == null || message.Attachments == null) return;
            if (message.Attachments.Count == 0) return;

            for (int a = 0; a < message.Attachments.Count; a++)
            {
                try
                {
                    MapiAttachment att = message.Attachments[a];
                    if (att == null) continue;
                    if (!att.DisplayName.IsNullOrEmpty()) continue;
                    if (!att.FileName.IsNullOrEmpty()) continue;
                    if (!att.LongFileName.IsNullOrEmpty()) continue;

                    // The index is 1-based: the third attachment with MimeTag image/png becomes
                    // attachment_3.png, and an unknown type gives attachment_3.dat.
                    string syntheticName = $"attachment_{(a + 1)}{_ExtensionFromMime(att.MimeTag)}";

                    // Doppia impostazione: proprieta' MAPI del nome file + DisplayName.
                    byte[] utf16Bytes = Encoding.Unicode.GetBytes(syntheticName);
                    att.SetProperty(new MapiProperty(PR_ATTACH_LONG_FILENAME_W, utf16Bytes));
                    att.SetProperty(new MapiProperty(PR_ATTACH_FILENAME_W, utf16Bytes));
                    att.DisplayName = syntheticName;
                }
                catch (Exception ex)
                {
                    #region Log
                    // A failure on one attachment is logged and the loop goes on with the next.
                    SingleTaskManager.WriteLog(clientName, LogType.WARNING,
                        string.Format("Could not name attachment #{0}: {1}", a, ex.logMessage()));
                    #endregion
                }
            }
        }

        private static string _ExtensionFromMime(string mime)
        {
            // Null or empty gives .dat. The value is trimmed and lowercased before matching, so an
            // upper-case IMAGE/PNG with spaces still maps to .png.
            if (mime.IsNullOrEmpty()) return ".dat";
            switch (mime.Trim().ToLowerInvariant())
            {
                case "image/jpeg":
                case "image/jpg":
                    return ".jpg";
                case "image/png":
                    return ".png";
                case "image/gif":
                    return ".gif";
                case "image/bmp":
                    return ".bmp";
                case "image/tiff":
                    return ".tif";
                case "image/svg+xml":
                    return ".svg";
                case "application/pdf":
                    return ".pdf";
                case "text/plain":
                    return ".txt";
                case "text/html":
                    return ".html";
                default:
                    return ".dat";
            }
        }

        // Graph rifiuta i messaggi con header personalizzato > ~995 char (Message-ID e X-* lunghi). Apposita pulizia in fase di upload.
        private void _StripOversizedHeaders(MapiMessage message)
        {
            // Removes every header name that has at least one value longer than
            // GRAPH_MAX_HEADER_VALUE_LENGTH. Distinct keeps each name once, because removal is by
            // name.
            if (message == null) return;
            try
            {
                Aspose.Email.Mime.HeaderCollection headers = message.Headers;
                if (headers == null || headers.Count == 0) return;

                List<string> toRemove = headers
                    .AllKeys
                    .Distinct()
                    .Where(name =>
                    {
                        string[] values = headers.GetValues(name);
                        if (values == null) return false;
                        // Length is counted in characters: a 995-character value is kept, and a
                        // 996-character one gets its header removed.
                        return values.Any(v => v != null && v.Length > GRAPH_MAX_HEADER_VALUE_LENGTH);
                    })
                    .ToList();
                if (toRemove.Count == 0) return;

                foreach (string name in toRemove)
                    headers.Remove(name);
                // The edited collection is assigned back to message.Headers after the removals.
                message.Headers = headers;
            }
            catch (Exception ex)
            {
                #region Log
                // Any failure leaves the headers as they were, and the upload goes on.
                SingleTaskManager.WriteLog(clientName, LogType.WARNING,
                    "Header sanitization skipped: " + ex.singleLineMessage());
                #endregion
            }
        }

        /// <summary>
        /// Looked up once per instance. A null result is not cached, so the next contact upload
        /// asks Graph again.
        /// </summary>
        private string _ContactsFolderId()
        {
            if (!_contactsFolderId.IsNullOrEmpty()) return _contactsFolderId;
            var contactFolder = Utils.CreateWaitingTimer(() => this.graph.GetContactFolder(), Utils.GetOrigin(), "graph.GetContactFolder", clientName);
            _contactsFolderId = contactFolder?.ItemId;
            return _contactsFolderId;
        }

        /// <summary>
        /// Prefers the calendar flagged as default, else the first one listed; cached the same way
        /// as the contacts folder id.
        /// </summary>
        private string _DefaultCalendarId()
        {
            if (!_defaultCalendarId.IsNullOrEmpty()) return _defaultCalendarId;
            var calendars = Utils.CreateWaitingTimer(() => this.graph.ListCalendars(), Utils.GetOrigin(), "graph.ListCalendars", clientName);
            var cal = calendars.FirstOrDefault(c => c.IsDefaultCalendar) ?? calendars.FirstOrDefault();
            _defaultCalendarId = cal != null ? cal.ItemId : null;
            return _defaultCalendarId;
        }

        /// <summary>
        /// Prefers the list whose well-known name is the default list, else the first listed. If
        /// the mailbox has no task lists at all, one named Tasks is created and its id cached.
        /// </summary>
        private string _ResolveTaskListUri()
        {
            if (!_defaultTaskListId.IsNullOrEmpty()) return _defaultTaskListId;
            var taskLists = Utils.CreateWaitingTimer(() => this.graph.ListTaskLists(), Utils.GetOrigin(), "graph.ListTaskLists", clientName);
            var list = taskLists.FirstOrDefault(l => l.WellknownName == WellknownTaskListName.DefaultList) ?? taskLists.FirstOrDefault();
            if (list == null) list = Utils.CreateWaitingTimer(() => this.graph.CreateTaskList(new TaskListInfo { DisplayName = "Tasks" }), Utils.GetOrigin(), "graph.CreateTaskList", clientName);
            _defaultTaskListId = list != null ? list.ItemId : null;
            return _defaultTaskListId;
        }
        #endregion Uploading

        // Legge il "Retry-After" dal testo dell'errore restituito dall'API Graph
        // ("... Retry-After: 20"), per attendere i secondi dichiarati dal server.
        private static int _GetRetryAfterSeconds(string message, int fallbackSeconds)
        {
            // Finds the first Retry-After followed by digits, ignoring case. A message ending in
            // Retry-After: 20 gives 20; a missing, zero or unparseable value gives the fallback.
            if (message.IsNullOrEmpty()) return fallbackSeconds;
            Match m = Regex.Match(message, @"Retry-After:\s*(\d+)", RegexOptions.IgnoreCase);
            int seconds;
            if (m.Success && int.TryParse(m.Groups[1].Value, out seconds) && seconds > 0)
                return seconds;
            return fallbackSeconds;
        }

        // Retry-After come proprietà tipizzata di GraphThrottlingException,
        // con ripiego sull'header testuale.
        private static int _GetRetryAfterSeconds(Aspose.Email.Clients.Graph.GraphThrottlingException ex, int fallbackSeconds)
        {
            // The typed RetryAfter is rounded up to whole seconds, so 2.3 s gives 3. Values under
            // one second fall through to the header, whose text must be a positive integer, and
            // then to the fallback.
            if (ex != null)
            {
                if (ex.RetryAfter.HasValue && ex.RetryAfter.Value.TotalSeconds >= 1)
                    return (int)Math.Ceiling(ex.RetryAfter.Value.TotalSeconds);
                int seconds;
                if (!ex.RetryAfterHeader.IsNullOrEmpty() &&
                    int.TryParse(ex.RetryAfterHeader.Trim(), out seconds) && seconds > 0)
                    return seconds;
            }
            return fallbackSeconds;
        }

        // Testo del throttling arricchito dai dati tipizzati (retry attempts,
        // statusCode, request id) per la tracciabilità del log.
        private static string _DescribeThrottling(Aspose.Email.Clients.Graph.GraphThrottlingException ex, int retryAfterSeconds)
        {
            // Null gives a short summary. Otherwise the status, Retry-After details, retry count
            // and request ids are joined into one log line.
            if (ex == null) return string.Format("THROTTLING (Retry-After {0}s)", retryAfterSeconds);
            return string.Format("THROTTLING [{0} {1}", (int)ex.StatusCode, ex.StatusCode)
                   + (ex.StatusDescription.IsNullOrEmpty() ? "" : " - " + ex.StatusDescription) + "] "
                   + string.Format("Retry-After={0}s (RetryAfter={1}, header='{2}') ",
                                   retryAfterSeconds, ex.RetryAfter, ex.RetryAfterHeader)
                   + string.Format("RetryAttempts={0} RequestId={1} ClientRequestId={2} : {3}",
                                   ex.RetryAttempts, ex.RequestId, ex.ClientRequestId, ex.Message);
        }

        /// <summary>
        /// Classifies a failure and returns true to retry or false to stop; callers break their
        /// loop on false. a is the current attempt and attempts the ceiling, both by ref so
        /// throttling can raise the ceiling. Checks run in a fixed order and the first match
        /// decides. em holds the text of the error line written in finally, and branches that set
        /// it to null suppress that line.
        /// </summary>
        private bool CatchError(Exception ex, ref int a, ref int attempts, string origin, string path)
        {
            string em = ex.logMessage();
            try
            {
                // Un watchdog ha cancellato il client Graph del task:
                // si torna operativi tramite il refresh del client.
                if (Interlocked.Exchange(ref forcedCancelFlag, 0) == 1)
                {
                    em = "CLIENT CANCELLATO (watchdog) : " + ex.singleLineMessage();
                    return this._RefreshClient(ref this.graph);
                }

                // Out of memory and NullReference end the retries at once, because repeating the
                // same call would fail the same way; the log labels them too large or malformed.
                if (MemoryGuard.IsOutOfMemory(ex))
                {
                    em = "System.OutOfMemoryException : This item is too large to be stored in memory.";
                    return false;
                }

                if (ex is NullReferenceException || ex.InnerException is NullReferenceException)
                {
                    em = "MALFORMED ITEM (NullReference) : " + ex.singleLineMessage();
                    return false;
                }

                // Client Graph gia' rilasciato: refresh per continuare
                if (ex is System.ObjectDisposedException)
                {
                    em = "CLIENT CANCELLATO (operazione ferma) : " + ex.singleLineMessage();
                    return this._RefreshClient(ref this.graph);
                }

                // Eccezione tipizzata di Aspose.Email per il throttling Graph:
                // si ritenta attendendo il Retry-After del server.
                Aspose.Email.Clients.Graph.GraphThrottlingException throttlingEx =
                    ex as Aspose.Email.Clients.Graph.GraphThrottlingException;
                // Waits the server's Retry-After, or 15 s if none is given, then retries. The
                // ceiling is doubled only while it still equals varglobal.maxAttempts: with 5
                // attempts it becomes 10 once, and later throttling does not raise it again.
                // Download's doubled ceiling for deleted items is not doubled further.
                if (throttlingEx != null)
                {
                    int tWait = _GetRetryAfterSeconds(throttlingEx, 15);
                    em = _DescribeThrottling(throttlingEx, tWait);
                    if (attempts == varglobal.maxAttempts) attempts = attempts * 2;
                    #region Log
                    SingleTaskManager.WriteLog(clientName, LogType.WARNING,
                        string.Format("Throttling (Retry-After reale {0} s). Attendo {1} s ...", tWait, tWait));
                    #endregion
                    Utils.Wait(tWait * 1000);
                    // em is cleared, so no error line is written for a throttled attempt; only the
                    // warning above is logged.
                    em = null;
                    return true;
                }

                // Text-based throttling check for errors that are not the typed exception, matched
                // by status code, Graph error names or the concurrency message list. Matching is
                // on substrings, so any message containing 429 lands here.
                if (em.Contains_OR("429", "TooManyRequests", "Too Many Requests",
                    "ApplicationThrottled", "MailboxConcurrency") ||
                    ExceptionMessages.CheckMessage(em, ExceptionMessages.concurrentOperation))
                {
                    // Si attende il Retry-After dichiarato nel testo della risposta,
                    // con 15 secondi come ripiego.
                    int wait = _GetRetryAfterSeconds(em, 15);
                    em = string.Format("THROTTLING (Retry-After {0}s) : {1}", wait, ex.singleLineMessage());
                    if (attempts == varglobal.maxAttempts) attempts = attempts * 2;
                    #region Log
                    SingleTaskManager.WriteLog(clientName, LogType.WARNING,
                        string.Format("Throttling. I wait {0} s ...", wait));
                    #endregion
                    Utils.Wait(wait * 1000);
                    em = null; return true;
                }

                // Service unavailable or gateway timeout: the client timeout grows by
                // shortTimeout, the call waits 5 s, and on the third attempt the client is rebuilt
                // instead of just retried.
                if (em.Contains_OR("503", "504", "ServiceUnavailable", "GatewayTimeout"))
                {
                    em = "TRANSIENT : " + ex.singleLineMessage();
                    this.graph.Timeout = this.graph.Timeout + shortTimeout;
                    Utils.Wait(5000);
                    if (a == 3) return this._RefreshClient(ref this.graph);
                    return true;
                }

                // A timeout whose text also mentions Unauthorized or 401 is handled as an expired
                // token. Otherwise each timeout adds shortTimeout: in Download, which starts at
                // shortTimeout T, attempts two, three and four run with 2T, 3T and 4T, and
                // _RefreshClient carries the grown value over.
                if (em.Contains_OR("Timeout", "timed out", "-2146233079"))
                {
                    if (em.Contains_OR("Unauthorized", "401"))
                    {
                        em = "EXPIRED TOKEN : " + ex.singleLineMessage();
                        return this._RefreshClient(ref this.graph);
                    }
                    em = "TIMEOUT : " + ex.singleLineMessage();
                    this.graph.Timeout = this.graph.Timeout + shortTimeout;
                    if (a == 3) return this._RefreshClient(ref this.graph);
                    return true;
                }

                // No connection: waits 10 s and retries without touching the client or its
                // timeout.
                if (ExceptionMessages.CheckMessage(em, ExceptionMessages.noConnection))
                {
                    em = "NETWORK PROBLEM : " + ex.singleLineMessage();
                    #region Log
                    SingleTaskManager.WriteLog(clientName, LogType.WARNING, "No internet connection. I wait 10 s ...");
                    #endregion
                    Utils.Wait(10000);
                    return true;
                }

                if (ex.HResult == -2147024864)
                {
                    Utils.Wait(500);
                    return true;
                }

                // Authorization failures rebuild the client, and so does any error still unmatched
                // on the third attempt. This test runs before the list below, so on attempt three
                // even a not-found error triggers a rebuild and another try.
                if (em.Contains_OR("Unauthorized", "401") || a == 3)
                {
                    return this._RefreshClient(ref this.graph);
                }

                // Errors that repetition cannot fix end the retries: not found, bad request,
                // malformed ids, conversion and address-format failures, and a null-reference
                // message in another language. Matching is on substrings, so any message
                // containing 400 or 404 also ends them.
                if (em.Contains_OR("404", "ErrorItemNotFound", "ItemNotFound", "ResourceNotFound",
                    "400", "Request_BadRequest", "Invalid object identifier", "ErrorInvalidRequest",
                    "ErrorInvalidIdMalformed",
                    "Unable to cast object", "retrieving failed",
                    "ErrorMimeContentConversionFailed",
                    "The specified string is not in the form required for an e-mail address",
                        // Display name senza mail semplicemente non trasportabile da Graph.
                    ": length",
                    "Der Objektverweis wurde nicht auf eine Objektinstanz festgelegt.")) return false;

                // Anything else is retried at once, without waiting.
                return true;
            }
            #region FINALLY
            finally
            {
                // The error line records attempt number, mailbox, path and classified text, and it
                // is written even when a branch returned early.
                if (em != null) { SingleTaskManager.WriteLog(clientName, LogType.ERROR, string.Format("Attempt : {0} {1}\t\n\t{2}\n\t{3}", a, emailToBackup, path.IsNullOrEmpty() ? "" : path, em)); }
            }
            #endregion FINALLY
        }

        /// <summary>
        /// Sends a message through Graph; failures are caught here and not passed to the caller.
        /// </summary>
        internal override void SendEmail(Aspose.Email.MailMessage restoreEmail)
        {
            try
            {
                Utils.CreateWaitingTimer_void(() => { this.graph.Send(restoreEmail); }, Utils.GetOrigin(), "graph.Send", clientName);
            }
            catch (Exception)
            {
            }
        }

        #region UTILS
        /// <summary>
        /// Resolves a folder path to a Graph folder id, walking it segment by segment from ROOT. A
        /// segment whose cumulative path is already in path_uri reuses the cached id with no Graph
        /// call. Otherwise the parent's children are listed and the first folder with that display
        /// name is used, or CreateFolder makes one. Every id found or created is cached under its
        /// cumulative path.
        /// </summary>
        internal override string GetOrCreateFolder(string path)
        {
            string parentId;
            int attemps = varglobal.maxAttempts;
            for (int r = 1; r <= attemps; r++)
            {
                #region USE CATCH
                try
                {
                    this.graph.Timeout = shortTimeout;
                    parentId = ROOT;
                    List<string> fullPath = PathManager.GetAllPaths(path, PlatformType.Exchange365);
                    List<string> ff = PathManager.GetFoldersNames(path);
                    // fullPath and ff are read with the same index, so both must hold one entry
                    // per segment. fullPath[i - 1] is the parent's path, which ListFolders uses
                    // only in its error log.
                    for (int i = 0; i < ff.Count; i++)
                    {
                        if (this.path_uri.ContainsKey(fullPath[i]))
                        {
                            parentId = this.path_uri[fullPath[i]];
                            continue;
                        }
                        // At the top level null is passed, which ListFolders handles like ROOT.
                        var ls = this.ListFolders(parentId == ROOT ? null : parentId, parentId == ROOT ? "" : fullPath[i - 1]).Where(f => f.DisplayName == ff[i]);
                        if (ls.Any())
                        {
                            this.path_uri[fullPath[i]] = ls.First().ItemId;
                            parentId = this.path_uri[fullPath[i]];
                            continue;
                        }
                        // At the top level CreateFolder also gets null, which it treats like ROOT.
                        parentId = parentId == ROOT ? this.CreateFolder(null, ff[i]) : this.CreateFolder(parentId, ff[i]);
                        // A failed create ends the walk with null; folders created earlier in the
                        // walk stay cached for the next call.
                        if (parentId.IsNullOrEmpty()) return null;
                        this.path_uri[fullPath[i]] = parentId;
                    }
                    // The id of the last segment; a path with no segments returns ROOT itself.
                    return parentId;
                    #endregion USE CATCH
                }
                #region CATCH ERROR
                catch (Exception ex)
                {
                    if (!this.CatchError(ex, ref r, ref attemps, Utils.GetOrigin(), path))
                    {
                        break;
                    }
                }
                #endregion CATCH ERROR
            }
            return null;
        }

        /// <summary>
        /// Deletes an item by id. A success or a not-found error both end the loop; other errors go
        /// through CatchError and are retried or dropped, and nothing is reported to the caller.
        /// </summary>
        internal override void Delete(string exchangeID, FileFolderEntityType type)
        {
            for (int i = varglobal.maxAttempts, r = 1; r <= i; r++)
            {
                #region USE CATCH
                try
                {
                    this.graph.Timeout = shortTimeout;
                    Utils.CreateWaitingTimer_void(() => { this.graph.Delete(exchangeID); }, Utils.GetOrigin(), "graph.Delete", clientName);
                }
                #region CATCH ERROR
                catch (Exception ex)
                {
                    if (ex.Message.Contains_OR("ErrorItemNotFound", "ItemNotFound", "404"))
                    {
                        break;
                    }
                    if (!this.CatchError(ex, ref r, ref i, Utils.GetOrigin(), ""))
                    {
                        break;
                    }
                    continue;
                }
                #endregion CATCH ERROR
                #endregion USE CATCH
                // Reached only after a successful delete.
                break;
            }
        }

        /// <summary>
        /// Unregisters the watchdog callback first so it cannot dispose the client during teardown.
        /// The client is then disposed with up to 10 attempts one second apart, and errors in that
        /// loop are logged per attempt instead of thrown.
        /// </summary>
        internal override void Dispose()
        {
            SingleTaskManager.UnregisterCancelable(clientName);
            for (int r = 1; r <= 10; r++)
            {
                #region USE CATCH
                try
                {
                    Utils.CreateWaitingTimer_void(() => { this.graph.Dispose(); }, Utils.GetOrigin(), "graph.Dispose", clientName);
                    // The status entry is cleared only after the client was disposed without
                    // error.
                    StatusIniFile.WriteStatus(clientName, null, null);
                }
                #region CATCH ERROR
                catch (Exception ex)
                {
                    #region Log
                    SingleTaskManager.WriteLog(
                        clientName, LogType.ERROR,
                        string.Format("Attempt {0}/10 : I tried to dispose a graph client. This is error : {1}",
                                      r, ex.logMessage())
                    );
                    #endregion Log
                    Utils.Wait(1000);
                    continue;
                }
                #endregion CATCH ERROR
                #endregion USE CATCH
                break;
            }
        }
        #endregion
    }
}
