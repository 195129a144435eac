/*
 * Wraps a Graph mail client bound to one mailbox and uses it to back up and restore that mailbox's
 * messages, contacts, calendar items and tasks. GetInstance builds the client from certificate
 * settings; the listing, download, folder, upload and delete methods then run the client inside
 * retry loops. Each loop passes its exceptions to CatchError, which can change the attempt
 * counter, wait, raise the client timeout or swap in a freshly built client. The path_uri cache is
 * filled by GetOrCreateFolder and read by Upload. For that reason, folders must be resolved before
 * contacts or calendar items are uploaded.
 */
using Aspose.Email;
using Aspose.Email.Clients;
using Aspose.Email.Clients.Exchange.WebService;
using Aspose.Email.Clients.Graph;
using Aspose.Email.Mapi;
using Dorletia.OnedriveModule.Registers;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;


using Microsoft.IdentityModel.Tokens;

namespace Dorletia.OnedriveModule.Managers
{
    /// <summary>
    /// Class for manage calls to the user's mailboxes
    /// </summary>
    internal class Exchange365Manager_Graph

    {
        /// <summary>
        /// Email for impersonate
        /// </summary>
        private string emailForImpersonate;

        /// <summary>
        /// User email
        /// </summary>
        private string emailToBackup;

        /// <summary>
        /// Client
        /// </summary>
        private IGraphClient graph;

        /// <summary>
        /// Task label passed to every log entry and to the client refresh message, so log lines can
        /// be grouped per backup task.
        /// </summary>
        private string taskName;

        /// <summary>
        /// If email for impersonate is equal to email backup, I create client with normal user. Else
        /// I create client with impersonate property.
        /// </summary>
        /// <param name="emailForImpersonate">email for impersonate</param>
        /// <param name="emailToBackup">email of user</param>
        /// <param name="taskName">task name</param>
        /// <returns>ClientGraph</returns>
        public static Exchange365Manager_Graph GetInstance(string emailForImpersonate, string emailToBackup, string taskName)
        {
            // The stored certificate password goes through CertificateManager._DecodePassword
            // before it reaches the token provider; tenant, app and certificate path come from the
            // shared varglobal.microsoftAuth settings.
            GraphCertificateTokenProvider tokenProvider = new GraphCertificateTokenProvider(varglobal.microsoftAuth.tenantID, varglobal.microsoftAuth.appID, varglobal.microsoftAuth.certificatePath, CertificateManager._DecodePassword(varglobal.microsoftAuth.certificatePassword));
            var webClient = GraphClient.GetClient(tokenProvider, varglobal.microsoftAuth.tenantID);

            // Same mailbox as the impersonating account selects CurrentAccount, any other selects
            // AnotherAccount. In both cases ResourceId points at the mailbox being backed up, so
            // every later call targets emailToBackup.
            webClient.Resource = emailToBackup == emailForImpersonate ? ResourceType.CurrentAccount : ResourceType.AnotherAccount;
            webClient.ResourceId = emailToBackup;
            // No timeout is set here; each public operation sets graph.Timeout itself before its
            // first call.
            return new Exchange365Manager_Graph(webClient, emailForImpersonate, emailToBackup, taskName);

        }

        /// <summary>
        /// Cache from a folder path (as produced by PathManager.GetAllPaths) to the Graph folder
        /// id. GetOrCreateFolder writes it and Upload reads it to locate the contacts and calendar
        /// folders.
        /// </summary>
        private Dictionary<string, string> path_uri = new Dictionary<string, string>();

        // https://learn.microsoft.com/en-us/graph/throttling
        readonly int shortTimeout = 15000; // 15 s
        /// <summary>
        /// Listing uses longTimeout and single-item operations use shortTimeout. On each timeout
        /// CatchError adds shortTimeout to the current value, so a download grows from 15000 to
        /// 30000 to 45000 ms across three timed-out attempts.
        /// </summary>
        readonly int longTimeout = 300_000; // 300 s = 5 mins (BLOCCA BACKUP TASK)

        /// <summary>
        /// Constructor
        /// </summary>
        private Exchange365Manager_Graph(IGraphClient graph, string emailForImpersonate, string emailToBackup, string taskName)
        {
            // The constructor only stores its arguments; the client is already configured by
            // GetInstance.
            this.emailForImpersonate = emailForImpersonate;
            this.emailToBackup = emailToBackup;
            this.taskName = taskName;
            this.graph = graph;
        }

        /// <summary>
        /// Refresh the WebClient object (use this function in case of Unathorized error)
        /// </summary>
        /// <param name="graph">WebClient Object</param>
        /// <returns></returns>
        private bool _RefreshEWSClient(ref IGraphClient graph)
        {
            // Builds a brand-new client the same way GetInstance does. Because graph is passed by
            // ref from the field, the field itself is replaced on success.
            GraphCertificateTokenProvider tokenProvider = new GraphCertificateTokenProvider(varglobal.microsoftAuth.tenantID, varglobal.microsoftAuth.appID, varglobal.microsoftAuth.certificatePath, CertificateManager._DecodePassword(varglobal.microsoftAuth.certificatePassword));
            var webClient = GraphClient.GetClient(tokenProvider, varglobal.microsoftAuth.tenantID);
            // False only when GetClient yields null; an exception from building the client leaves
            // this method and the CatchError call that invoked it.
            if (webClient == null) return false;
            webClient.Resource = emailToBackup == emailForImpersonate ? ResourceType.CurrentAccount : ResourceType.AnotherAccount;
            webClient.ResourceId = emailToBackup;
            // Carries over the current timeout so increases already made by CatchError survive the
            // refresh.
            webClient.Timeout = graph.Timeout;
            graph = webClient;
            SingleTaskManager.WriteLog_Exchange(LogType.INFO, emailToBackup, taskName, Utils.GetOrigin(), Messages.Client_Refreshed);
            return true;
        }

        /// <summary>
        /// Callers receive an empty list, so no public folder is ever walked.
        /// </summary>
        public List<FolderInfo> GetPublicFolders()
        {
            // 2025-02-07: Cannot find SharePoint public folder with Graph
            List<FolderInfo> folders = new List<FolderInfo>();

            return folders;
        }
        /// <summary>
        /// Callers receive null as the archive folder.
        /// </summary>
        public FolderInfo GetArchiveFolder()
        {
            // 2025-02-07: Cannot find Archive Folder with Graph
            return null;
        }

        /// <summary>
        /// List items in folder {ParentURI}
        /// </summary>
        /// <param name="parentURI">Item's parent uri</param>
        /// <param name="hasFolders">If true, I will list in the specified folder, all the folders he contains</param>
        /// <param name="hasChildrens">If true, I will list in the specified folder, all the items he contains</param>
        public (IEnumerable<FolderInfo> folders, Queue<string> items) ListFoldersAndItems(string parentURI, string parentPath, bool hasFolders, bool hasChildrens)
        {
            // Both results start empty. This lets the guards below tell whether a part was already
            // fetched in an earlier attempt.
            Queue<string> itemsQueue = new Queue<string>();
            IEnumerable<FolderInfo> folderInfo = new List<FolderInfo>();

            // Listing a large folder can take long, so the client gets the five-minute timeout
            // here; CatchError may still raise it further on timeouts.
            graph.Timeout = longTimeout;

            // attempts is a loop variable rather than a constant because CatchError receives it by
            // ref and may double it. It also receives i by ref and may reset or exhaust it.
            for (int attempts = varglobal.maxAttempts, i = 1; i <= attempts; i++)
            {
                try
                {
                    // If items were listed in an earlier attempt and only the folder listing
                    // failed, the retry does not list the items again. A genuinely empty folder is
                    // listed again on each retry.
                    if (hasChildrens && itemsQueue.Count() == 0)
                    {

                        // The entity type is derived from the folder path and decides which Graph
                        // list call is used. Any type other than appointment, contact or task
                        // falls to the default and is listed as messages.
                        FileFolderEntityType res = Dorletia.OnedriveModule.Registers.Exchange365DBItem.FromParentPath_to_FileFolderEntityType(parentPath);

                        switch (res)
                        {
                            default:

                                // Only item ids are kept. The log text embeds graph.Timeout as it
                                // is when this line runs, and shows the mailbox address when
                                // parentPath is empty.
                                itemsQueue = new Queue<string>(Utils.CreateWaitingTimer_List(() => graph.ListMessages(parentURI).Select(m => m.ItemId), "ListFoldersAndItems", string.Format("Listing items in folder {0}. (Timeout = {1} ms)", String.IsNullOrEmpty(parentPath) ? emailToBackup : parentPath, graph.Timeout), true, emailToBackup, taskName));
                                break;
                            case FileFolderEntityType.EX_Appointment:

                                itemsQueue = new Queue<string>(Utils.CreateWaitingTimer_List(() => graph.ListCalendarItems(parentURI).Select(m => m.ItemId), "ListFoldersAndItems", string.Format("Listing items in folder {0}. (Timeout = {1} ms)", String.IsNullOrEmpty(parentPath) ? emailToBackup : parentPath, graph.Timeout), true, emailToBackup, taskName));
                                break;
                            case FileFolderEntityType.EX_Contact:

                                itemsQueue = new Queue<string>(Utils.CreateWaitingTimer_List(() => graph.ListContacts(parentURI).Select(m => m.ItemId), "ListFoldersAndItems", string.Format("Listing items in folder {0}. (Timeout = {1} ms)", String.IsNullOrEmpty(parentPath) ? emailToBackup : parentPath, graph.Timeout), true, emailToBackup, taskName));
                                break;
                            case FileFolderEntityType.EX_Task:

                                itemsQueue = new Queue<string>(Utils.CreateWaitingTimer_List(() => graph.ListTasks(parentURI).Select(m => m.ItemId), "ListFoldersAndItems", string.Format("Listing items in folder {0}. (Timeout = {1} ms)", String.IsNullOrEmpty(parentPath) ? emailToBackup : parentPath, graph.Timeout), true, emailToBackup, taskName));
                                break;
                        }

                    }

                    // Same reuse rule as for items: folders already fetched in an earlier attempt
                    // are kept on retry.
                    if (hasFolders && folderInfo.Count() == 0)
                    {
                        // An empty parentURI lists the mailbox's top-level folders; otherwise it
                        // lists the children of parentURI.
                        folderInfo = Utils.CreateWaitingTimer_List(() => parentURI.IsNullOrEmpty() ? graph.ListFolders() : graph.ListFolders(parentURI), "ListFoldersAndItems", string.Format("Listing folders in folder {0}. (Timeout = {1} ms)", String.IsNullOrEmpty(parentPath) ? emailToBackup : parentPath, graph.Timeout), true, emailToBackup, taskName);

                    }

                    // A part that was not requested comes back as an empty list or queue, not
                    // null.
                    return (folderInfo, itemsQueue);
                }
                catch (Exception ex)
                {
                    CatchError(ex, ref i, ref attempts, Utils.GetOrigin());
                }
            }

            // Reached only when every attempt threw. Callers must handle null for both the folders
            // and the items.
            return (null, null);
        }
        /// <summary>
        /// Download Item
        /// </summary>
        /// <param name="res">Item to download (its uri is read from ews_itemURI)</param>
        public (bool ok, string error) Download(int nDownloadTask, ref Exchange365DBItem res, FileFolderEntityType type, bool isDeletedItem)
        {
            // The item id is read from the record, and the fetched object is written back into the
            // same record through the ref parameter.
            string uri = res.ews_itemURI;
            Exception ex = null;
            string mex = null;
            // Setting the type before the switch matters for the default branch. Each recursive
            // call overwrites res.type with the type it is trying.
            res.type = type;

            // Deleted items get twice the normal attempts, e.g. 6 instead of 3 when maxAttempts is
            // 3. The throttling branch of CatchError doubles attempts only while it still equals
            // maxAttempts, so that doubling does not apply on top of this one.
            int attempts = isDeletedItem ? varglobal.maxAttempts * 2 : varglobal.maxAttempts;

            // One item per request, so the short timeout is used; CatchError lengthens it on
            // timeouts.
            graph.Timeout = shortTimeout;
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                try
                {
                    switch (type)
                    {
                        case FileFolderEntityType.EX_Appointment:
                            MapiCalendar mapiCalendar = graph.FetchCalendarItem(uri);
                            if (mapiCalendar == null)
                                return (false, "No calendar with URI " + uri);

                            // A subject carrying this marker text makes the item excluded under
                            // "ElementsFromRestore", both in the helper list and in the database
                            // for this mailbox; nothing is stored in res.
                            if (!mapiCalendar.Subject.IsNullOrEmpty() && mapiCalendar.Subject.Contains("(Aspose.Email Evaluation)"))
                            {
                                M365HelperManager.addExchangeExcludedItem(uri, type, "ElementsFromRestore");
                                varglobal.exchange365DBManager.AddExcludedItem(emailToBackup, uri, "ElementsFromRestore");
                                return (false, "Element from restore");
                            }

                            // Holiday entries are excluded as well. The helper records them as
                            // "Holiday" while the database entry uses "Events".
                            if (_IsHoliday(mapiCalendar))
                            {
                                M365HelperManager.addExchangeExcludedItem(uri, type, "Holiday");
                                varglobal.exchange365DBManager.AddExcludedItem(emailToBackup, uri, "Events");
                                return (false, uri + " is a holiday.");
                            }

                            // The start date is recorded per item id before the calendar object is
                            // attached to the record.
                            M365HelperManager.AddCalendarItemInfo(uri, mapiCalendar.StartDate);
                            res.type = type;
                            res.exc_calendar = mapiCalendar;
                            return (true, "");

                        case FileFolderEntityType.EX_Contact:
                            MapiContact mapiContact = graph.FetchContact(uri);
                            if (mapiContact == null)
                                return (false, "No contact with URI " + uri);

                            // Contacts are checked for the marker in both the subject and the
                            // display name.
                            if ((!mapiContact.Subject.IsNullOrEmpty() && mapiContact.Subject.Contains("(Aspose.Email Evaluation)"))
                                || (!mapiContact.NameInfo.DisplayName.IsNullOrEmpty() && mapiContact.NameInfo.DisplayName.Contains("(Aspose.Email Evaluation)")))
                            {
                                M365HelperManager.addExchangeExcludedItem(uri, type, "ElementsFromRestore");
                                varglobal.exchange365DBManager.AddExcludedItem(emailToBackup, uri, "ElementsFromRestore");
                                return (false, "Element from restore");
                            }

                            res.type = type;
                            res.exc_contact = mapiContact;
                            return (true, "");

                        case FileFolderEntityType.EX_Task:
                            MapiTask mapiTask = graph.FetchTask(uri);
                            if (mapiTask == null)
                                return (false, "No task with URI " + uri);

                            if (!mapiTask.Subject.IsNullOrEmpty() && mapiTask.Subject.Contains("(Aspose.Email Evaluation)"))
                            {
                                M365HelperManager.addExchangeExcludedItem(uri, type, "ElementsFromRestore");
                                varglobal.exchange365DBManager.AddExcludedItem(emailToBackup, uri, "ElementsFromRestore");
                                return (false, "Element from restore");
                            }

                            res.type = type;
                            res.exc_task = mapiTask;
                            return (true, "");

                        case FileFolderEntityType.EX_Note:

                            // Notes are fetched as plain messages. A null result returns
                            // "Impossible load message", which the default branch treats as final.
                            MapiMessage mapiMessage = graph.FetchMessage(uri);
                            if (mapiMessage == null)
                                return (false, "Impossible load message");

                            if (!mapiMessage.Subject.IsNullOrEmpty() && mapiMessage.Subject.Contains("(Aspose.Email Evaluation)"))
                            {
                                M365HelperManager.addExchangeExcludedItem(uri, type, "ElementsFromRestore");
                                varglobal.exchange365DBManager.AddExcludedItem(emailToBackup, uri, "ElementsFromRestore");
                                return (false, "Element from restore");
                            }

                            res.type = type;
                            res.exc_message = mapiMessage;
                            MapiMessage temp = graph.FetchMessage(uri); // Fetch message for know message type

                            return (true, "");
                        // Reached when the caller does not know the item type. Each candidate type
                        // is tried in a fixed order by calling Download recursively, and each of
                        // those calls runs its own full retry loop.
                        default:

                            // default -> Iterate each type 
                            List<FileFolderEntityType> allTypes = new List<FileFolderEntityType>() {
                                FileFolderEntityType.EX_Note,
                                FileFolderEntityType.EX_Task,
                                FileFolderEntityType.EX_Appointment,
                                FileFolderEntityType.EX_Contact,
                            };

                            foreach (FileFolderEntityType e in allTypes)
                            {
                                (bool okType, string er) = Download(nDownloadTask, ref res, e, isDeletedItem);
                                if (okType)
                                {
                                    // The recursive call already set res.type to e, so this
                                    // records e as the item's real type for the id.
                                    if (res.type != FileFolderEntityType.Not_Specified)
                                    {
                                        M365HelperManager.AddRealExchangeItemType(res.ews_itemURI, e);
                                    }
                                    res.type = e;
                                    return (true, "");
                                }
                                else
                                {
                                    mex = er;
                                    // Errors containing these fragments end the search at once
                                    // instead of trying the next type. Any other error, such as a
                                    // fetch of the wrong kind failing, moves on to the next
                                    // candidate.
                                    if (mex.Contains_OR(new string[] { "Element from restore", "Impossible load message", "is a holiday", "Timeout", "This email is empty" }))
                                    {
                                        // If true, exit directly
                                        return (false, mex);
                                    }
                                    // I dont have to do anything if 'error loading message',
                                    // it's normal that one type fails and passes on to another,
                                    // I need to find which type and then return the error if
                                    // exit from function and not have found the right type
                                }
                            }

                            // After for iteration not found item, return false
                            StatusIniFile.Exchange_AddFailedItem(emailToBackup, res.ToStringForFailedItems(), "Type not found", "DOWNLOAD");

                            // Every candidate type failed with a non-final error; the item is
                            // logged as a failed item with the reason "Type not found".
                            return (false, "Type not found.");

                    }

                }
                catch (Exception e)
                {
                    // Kept for the final failed-item entry after the loop. mex is also what the
                    // method returns if the attempts run out.
                    ex = e;
                    mex = e.logMessage();
                    // When CatchError returns true the next attempt runs; its ref arguments may
                    // already have reset, shortened or extended the loop.
                    if (CatchError(e, ref attempt, ref attempts, Utils.GetOrigin()))
                        continue;

                    // Errors CatchError did not handle are checked against these fragments, which
                    // cover messages in several languages. A match returns the error immediately;
                    // anything else falls through to the next attempt.
                    if (mex.Contains_OR(new string[]
                    {
                        "retrieving failed", "Object(s) retrieving failed", "Flusso illeggibile.","ErrorInvalidIdMalformed",
                        "ErrorInvalidRequest", "Unable to cast object", "ErrorItemNotFound", "Aspose.Email.Clients.Exchange.WebService.Schema_2016.",
                        "Das Objekt des Typs", "ErrorMimeContentConversionFailed", " occurrences", "The specified string is not in the form required for an e-mail address",
                        "The specified e-mail address is currently not supported", ": length", "Impossibile proseguire oltre la fine del flusso di dati.",
                        "Unable to continue beyond the end of the data flow.", "Über das Ende des Datenstroms hinaus kann nicht gelesen werden.",
                        "-2147024858", "Der Objektverweis wurde nicht auf eine Objektinstanz festgelegt.", "Die Länge darf nicht kleiner als 0(null) sein",
                        "Die Eingabezeichenfolge hat das falsche Format"
                    }))
                    {
                        return (false, mex);
                    }

                }
            }
            // Reached when the attempts are exhausted without a return. The failed-item entry
            // records the timeout in effect at that point together with the last exception.
            StatusIniFile.Exchange_AddFailedItem(emailToBackup, res.ToStringForFailedItems(), string.Format("[ Timeout = {0} ms ] {1}", graph.Timeout, ex.singleLineMessage()), "DOWNLOAD");
            return (false, mex);
        }

        private bool _IsHoliday(MapiCalendar mapiCalendar)
        {
            // A subject matching one of these holiday names marks the event as a holiday.
            bool res = mapiCalendar.Subject != null &&
                Utils.ItemInList(mapiCalendar.Subject,
                    "Natale",
                    "Pasqua",
                    "Venerdì Santo",
                    "Immacolata Concezione",
                    "Lunedì dell'Angelo",
                    "Santo Stefano",
                    "Assunzione",
                    "Capodanno",
                    "Festa della Repubblica",
                    "Festa della liberazione",
                    "Festa del lavoro",
                    "Epifania"
                );

            // An event also counts as a holiday when its Uid is not already all upper case. For
            // example, "ab12" differs from "AB12" and returns true, while "AB12" returns false.
            return res || mapiCalendar.Uid != mapiCalendar.Uid.ToUpper();
        }

        /// <summary>
        /// Create a folder ( overload function if error thrown)
        /// </summary>
        /// <param name="parentURI">Parent URI</param>
        /// <param name="foldeName">Folder name</param>
        /// <returns></returns>
        public string CreateFolder(string parentURI, string foldeName)
        {
            // Looks up the folder by name first and creates it only when absent, so repeated calls
            // with the same name return the same folder.
            graph.Timeout = shortTimeout;
            for (int attempts = varglobal.maxAttempts, i = 1; i <= attempts; i++)
            {
                try
                {
                    // The display name must match exactly, and the first matching folder wins.
                    IEnumerable<FolderInfo> res = (parentURI.IsNullOrEmpty() ? graph.ListFolders() : graph.ListFolders(parentURI)).Where(f => f.DisplayName == foldeName);
                    if (res.Any())
                    {
                        return res.First().ItemId;
                    }
                    else
                    {
                        return graph.CreateFolder(parentURI, foldeName).ItemId;
                    }
                }
                catch (Exception ex)
                {
                    // CatchError runs first, so its logging, waiting or client refresh happens
                    // before the folder-exists check.
                    CatchError(ex, ref i, ref attempts, Utils.GetOrigin());
                    if (ex.Message.Contains("ErrorFolderExists"))
                    {
                        // The folder was created elsewhere in the meantime, so it is looked up
                        // again. This lookup runs inside the catch, so an exception here leaves
                        // the method.
                        return (parentURI.IsNullOrEmpty() ? graph.ListFolders() : graph.ListFolders(parentURI)).Where(f => f.DisplayName == foldeName).First().ItemId;
                    }
                }
            }
            // Null after all attempts fail; callers must check for it.
            return null;

        }

        /// <summary>
        /// Upload information to Exchange
        /// </summary>
        /// <param name="parentURI">ParentURI</param>
        /// <param name="itemURI">itemURI</param>
        /// <param name="message">Message to upload</param>
        /// <param name="contact">Contact to upload</param>
        /// <param name="calendar">Calendar to upload</param>
        /// <param name="task">Task to upload</param>
        /// <returns>True: Item uploaded, False: Item not uploaded</returns>
        public (bool ok, string error) Upload(string parentURI, string itemURI, MapiMessage message, MapiContact contact, MapiCalendar calendar, MapiTask task)
        {
            // Only one object is uploaded per call. The first non-null argument is used, checked
            // in the order message, contact, calendar.
            graph.Timeout = shortTimeout;

            // Holds the last exception text so the caller gets a reason when every attempt fails.
            string lastError = "";

            for (int attempts = varglobal.maxAttempts, i = 1; i <= attempts; i++)
            {
                try
                {
                    if (message != null)
                    {
                        // Messages go into the folder given by parentURI.
                        graph.CreateMessage(parentURI, message);
                        return (true, "");
                    }

                    if (contact != null)
                    {
                        try
                        {
                            // Needed for not create double contact with same name 
                            if (itemURI != null) graph.Delete(itemURI);
                        }
                        catch (Exception)
                        {

                        }
                        //quickAccessUri --> If I don't delete quick access uri, the restore function will crash
                        // because contact will be double
                        string key = path_uri.Keys.First((f) => varglobal.contacts_folderNames.Contains(f));
                        // Contacts ignore parentURI and go into the first cached folder whose path
                        // is listed in contacts_folderNames. If GetOrCreateFolder has not cached
                        // such a path, First throws InvalidOperationException, which is retried
                        // and finally returned as lastError.
                        string parenttURI = path_uri[key];

                        // The old item was deleted just before this line; a failure of that delete
                        // is ignored so the create still happens.
                        graph.CreateContact(parenttURI, contact);
                        return (true, "");
                    }

                    if (calendar != null)
                    {
                        try
                        {
                            // Needed for not create double calendar items with same name 
                            if (itemURI != null) graph.Delete(itemURI);
                        }
                        catch (Exception)
                        {

                        }

                        // Calendar items follow the same rule as contacts, using
                        // calendar_folderNames to find the target folder in the cache.
                        string key = path_uri.Keys.First((f) => varglobal.calendar_folderNames.Contains(f));
                        string parenttURI = path_uri[key];

                        graph.CreateCalendarItem(parenttURI, calendar);
                        return (true, "");

                    }

                    // Returned without retrying when none of the handled objects was supplied.
                    return (false, "Object is empty");
                }
                catch (Exception ex)
                {
                    lastError = ex.logMessage();
                    // The return value of CatchError is not used here; the loop goes on until i
                    // passes attempts, which CatchError may have changed.
                    CatchError(ex, ref i, ref attempts, Utils.GetOrigin());
                }
            }
            return (false, lastError);

        }



        /// <summary>
        /// Convert a MapiTask to ExchangeTask
        /// </summary>
        /// <param name="task">current task</param>
        /// <returns>New ExchangeTask</returns>
        public static ExchangeTask ConvertTask(MapiTask task)
        {
            ExchangeTaskStatus status;
            // MAPI task statuses map one to one where a match exists. Anything else, including an
            // in-progress task, becomes InProgress.
            switch (task.Status)
            {
                case MapiTaskStatus.NotStarted:
                    status = ExchangeTaskStatus.NotStarted;
                    break;
                case MapiTaskStatus.Deferred:
                    status = ExchangeTaskStatus.Deferred;
                    break;
                case MapiTaskStatus.Waiting:
                    status = ExchangeTaskStatus.Waiting;
                    break;
                case MapiTaskStatus.Complete:
                    status = ExchangeTaskStatus.Completed;
                    break;
                default:
                    status = ExchangeTaskStatus.InProgress;
                    break;
            }
            // The Companies collection of the result takes a StringCollection, so the task's array
            // is copied into one when present.
            StringCollection companies = new StringCollection();


            if (!task.Companies.IsNullOrEmpty())
                companies.AddRange(task.Companies);

            // UniqueUri is left null so the converted task is not bound to an existing server
            // item. A reminder whose year is 1601 is treated as unset and becomes
            // DateTime.MinValue; any other reminder is converted to UTC. Priority maps Low to Low,
            // Normal to Normal and any other value to High.
            ExchangeTask taskToReturn = new ExchangeTask
            {
                Subject = task.Subject,
                Body = task.Body,
                IsBodyHtml = task.BodyType == BodyContentType.Html,
                Status = status,
                TotalWork = task.EstimatedEffort,
                ActualWork = task.ActualEffort,
                Mileage = task.Mileage,
                BillingInformation = task.Billing,
                Companies = companies,
                CompletionDate = task.DateCompleted,
                UniqueUri = null,
                ReminderDate = task.ReminderTime.Year != 1601 ? task.ReminderTime.ToUniversalTime() : DateTime.MinValue,
                StartDate = task.StartDate,
                PercentComplete = task.PercentComplete,
                DueDate = task.DueDate,
                Priority = task.Priority == MapiTaskPriority.Low ? MailPriority.Low : task.Priority == MapiTaskPriority.Normal ? MailPriority.Normal : MailPriority.High,
            };


            // Import attachments
            if (!task.Attachments.IsNullOrEmpty())
            {
                foreach (MapiAttachment attachment in task.Attachments)
                {
                    // Each attachment's bytes are wrapped in a new MemoryStream under its display
                    // name.
                    taskToReturn.Attachments.Add(new Attachment(new MemoryStream(attachment.BinaryData), attachment.DisplayName));
                }
            }
            // Import recipients
            if (!task.Recipients.IsNullOrEmpty())
            {
                foreach (MapiRecipient recipient in task.Recipients)
                {
                    // Each recipient becomes an attendee built from its email address.
                    taskToReturn.Attendees.Add(new MailAddress(recipient.EmailAddress));
                }
            }
            return taskToReturn;
        }

        /// <summary>
        /// This function checks whether the code can retry the operation (execute the function again) and in case
        /// they are set the necessary variables so that the next attempt is effective.
        /// </summary>
        private bool CatchError(Exception ex, ref int a, ref int attempts, string origin)
        {
            // Every failure is logged as a warning with the current attempt number before it is
            // classified. The return value says whether the caller should retry; the ref arguments
            // steer the loop.
            string message = ex.logMessage();
            SingleTaskManager.WriteLog_Exchange(LogType.WARNING, emailToBackup, taskName, origin, string.Format("Attempt : {0} {1}\t{2}", a, emailToBackup, message));
            // Timeout messages come in several languages and as an error code. Inside this branch
            // an "Unauthorized" text triggers a client refresh instead of a longer timeout.
            if (message.Contains_OR("Timeout", "O tempo limite da operação foi atingido", "Upłynął limit czasu operacji", "-2146233079"))
            {
                // Timeout errors, AccessDenied.

                if (message.Contains("Unauthorized"))
                {
                    // Sometimes, when AccessDenied is thrown, the client needs to be refreshed.
                    if (_RefreshEWSClient(ref graph))
                    {
                        // After a successful refresh a is set to 0 and the caller's i++ makes it
                        // 1, so the whole attempt budget starts over with the new client.
                        a = 0;
                    }
                    else
                    {
                        // Impossible to refresh client, exit retry cicle
                        a = attempts;
                    }
                    // Returns true even when the refresh failed; in that case a equals attempts
                    // and the caller's increment ends the loop.
                    return true;
                }

                // Increase Timeout
                graph.Timeout = graph.Timeout + shortTimeout;

                // At the third attempt, I will refresh client (sometimes, when timeout error, it is necessary to refresh the WebClient object).
                if (a == 3) return _RefreshEWSClient(ref graph);

                // Other timeouts retry with the longer timeout. When a is 3 the result depends on
                // whether a fresh client could be built.
                return true;
            }

            // These messages are handled as server-side throttling: wait 15 s and retry.
            if (message.Contains_OR(
                "ErrorTooManyObjectsOpened",
                "The operation has timed out.",
                "The server cannot service this request right now. Try again later.",
                "login.microsoftonline.com",
                "outlook.office365.com"))
            {
                // These error should be related to cloud server, "THROTTLING"
                SingleTaskManager.WriteLog(LogType.INFO, Utils.GetOrigin(), "Thrlottling. I wait 15 s ...");
                Utils.Wait(15_000);
                // The budget is doubled at most once per loop, e.g. 3 becomes 6; it only happens
                // while attempts still equals the configured maximum.
                if (attempts == varglobal.maxAttempts) attempts = attempts * 2;
                return true; // Retry
            }

            // These messages are handled as a lost network connection. The wait is 10 s and the
            // attempt count is unchanged.
            if (message.Contains_OR(
                "'login.microsoftonline.com'",
                "Error de red inesperado",
                "No se ha encontrado la ruta de acceso de la red",
                "Il percorso di accesso alla rete non è stato trovato",
                "Errore di rete imprevisto"))
            {
                // No internet error
                SingleTaskManager.WriteLog(LogType.INFO, Utils.GetOrigin(), "No internet connection. I wait 10 s ...");
                Utils.Wait(10_000);
                return true;
            }

            // Memory pressure waits 15 s. The a-- means this attempt is not counted against the
            // budget.
            if (message.Contains("System.OutOfMemoryException"))
            {
                SingleTaskManager.WriteLog(LogType.INFO, Utils.GetOrigin(), "There are too many elements in the queue. I am waiting for it to empty out a bit, I wait 15 seconds");
                Utils.Wait(15_000);
                a--;
                return true;
            }

            // SMTP-related errors retry no further: a is set to attempts, so the loop ends after
            // the caller's increment.
            if (message.Contains("SMTP"))
            {
                a = attempts;
                return true;
            }

            // This exact HResult gets only a 500 ms pause before the next attempt.
            if (ex.HResult == -2147024864)
            {
                Utils.Wait(500);
                return true;
            }

            // Address-format errors also end the loop without further attempts.
            if (message.Contains("The primary SMTP address must be specified when referencing a mailbox.") ||
                message.Contains("not valid for this rule"))
            {
                a = attempts;
                return true;
            }

            // Generic errors
            if (message.Contains("Unauthorized") || a == 3)
            {
                // 1. Refresh WebclientClient
                if (_RefreshEWSClient(ref graph))
                {
                    // Keep counting attempts with the refreshed client
                }
                else
                {
                    // Impossible to refresh client, exit retry cicle
                    a = attempts;
                }
                return true;
            }


            // False lets the caller decide; only Download uses this value, to return known
            // non-retriable errors at once.
            return false;
        }



        /// <summary>
        /// Sends a message through the same client and mailbox binding. Any exception from sending
        /// is caught here and not passed to the caller.
        /// </summary>
        internal void SendEmail(MailMessage restoreEmail)
        {
            try
            {
                graph.Send(restoreEmail);
            }
            catch (Exception)
            {

            }
        }

        internal string GetOrCreateFolder(string path)
        {
            string uri;
            // The whole path is resolved again from the top on each attempt, because uri is reset
            // to empty at the start of the try.
            for (int attempts = varglobal.maxAttempts, i = 1; i <= attempts; i++)
            {
                try
                {
                    graph.Timeout = shortTimeout;
                    uri = "";
                    // allPaths[f] serves as the cache key for the f-th folder level, so the two
                    // lists must line up index by index and allPaths needs at least as many
                    // entries as folderNames.
                    List<string> allPaths = PathManager.GetAllPaths(path, PlatformType.Exchange365);

                    List<string> folderNames = PathManager.GetFoldersNames(path);

                    for (int f = 0; f < folderNames.Count; f++)
                    {
                        // A cached level supplies its id directly and becomes the parent for the
                        // next level.
                        if (path_uri.ContainsKey(allPaths[f]))
                        {
                            uri = path_uri[allPaths[f]];
                        }
                        else
                        {

                            IEnumerable<FolderInfo> folders;
                            // The first level is searched among the mailbox's top-level folders;
                            // deeper levels are searched under the id found for the previous
                            // level.
                            if (f == 0)
                            {
                                folders = graph.ListFolders().Where(fold => fold.DisplayName == folderNames[f]);
                            }
                            else
                            {
                                folders = graph.ListFolders(uri).Where(fold => fold.DisplayName == folderNames[f]);
                            }

                            if (folders.Any())
                            {
                                // Only folders found by listing are cached. A folder created below
                                // is not stored, so a later call lists again and then finds it.
                                path_uri[allPaths[f]] = folders.First().ItemId;
                                uri = path_uri[allPaths[f]];

                            }
                            else
                            {
                                // uri is the parent found so far; for the first level it is the
                                // empty string set at the top of the attempt.
                                FolderInfo fInfo = graph.CreateFolder(uri, folderNames[f]);
                                uri = fInfo.ItemId;
                            }
                        }
                    }




                    // The id of the deepest folder in the path.
                    return uri;
                }
                catch (Exception ex)
                {
                    CatchError(ex, ref i, ref attempts, Utils.GetOrigin());
                }
            }

            // Null when every attempt threw; callers must check it.
            return null;
        }

        internal void Delete(string exchangeID, FileFolderEntityType type)
        {
            for (int attempts = varglobal.maxAttempts, i = 1; i <= attempts; i++)
            {
                try
                {
                    graph.Timeout = shortTimeout;

                    // A successful delete ends the loop.
                    graph.Delete(exchangeID);

                    break;
                }
                catch (Exception ex)
                {
                    // An item that is already gone counts as done and is not retried.
                    if (ex.Message.Contains("ErrorItemNotFound"))
                    {
                        break;
                    }
                    CatchError(ex, ref i, ref attempts, Utils.GetOrigin());
                }
            }

        }

        internal void Dispose()
        {
            // Releases the Graph client; the instance holds no other client, so later calls would
            // reach the disposed object.
            graph.Dispose();
        }
    }
}
