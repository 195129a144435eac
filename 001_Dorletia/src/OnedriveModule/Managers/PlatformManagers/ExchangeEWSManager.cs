/*
 * Backs up and restores one Exchange mailbox through an EWS client. It lists public, archive and
 * mailbox folders, feeds each folder's item URIs to a caller callback, and downloads calendars,
 * contacts, tasks and messages into the caller's item record. On restore it finds or creates
 * folders and uploads items. Most client calls run inside a Utils waiting-timer wrapper and a
 * retry loop whose counter and limit go by reference to CatchError, which logs, classifies the
 * error, may wait, grow the timeout, enlarge the limit or rebuild the client, and returns whether
 * to retry. The ews field is shared state that most methods retune through its Timeout, and a
 * watchdog cancelable registered at construction can dispose it mid-call so that the next
 * CatchError rebuilds it.
 */
using Aspose.Email;
using Aspose.Email.Clients.Exchange;
using Aspose.Email.Clients.Exchange.WebService;
using Aspose.Email.Mapi;
using Aspose.Email.Tools.Search;
using Dorletia.OnedriveModule.Managers;
using Dorletia.OnedriveModule.Managers.PlatformManagers;
using Dorletia.OnedriveModule.Registers;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;


namespace Dorletia.OnedriveModule.Managers.PlatformManagers
{
    /// <summary>
    /// Abstract base: derived classes only supply the client factory _CreateEWSClient, which this
    /// class calls whenever CatchError decides the client must be rebuilt.
    /// </summary>
    public abstract class ExchangeEWSManager : ExchangeManager
    {
        /// <summary>
        /// Replaced in place by _RefreshEWSClient, so any caller that kept an earlier reference to
        /// the client may be left holding a disposed instance.
        /// </summary>
        public IEWSClient ews;

        // Cancellazione forzata del client (watchdog): se il client viene cancellato mentre una chiamata
        // e' in volo, il catch degli errori lo classifica come "client cancellato" e fa rigenerare il ews.
        private int forcedCancelFlag = 0;

        /// <summary>
        /// Factory for a replacement client; a null result makes _RefreshEWSClient return false,
        /// which CatchError passes back to the retry loop as do not retry.
        /// </summary>
        protected abstract IEWSClient _CreateEWSClient();

        /// <summary>
        /// Constructor.
        /// Exchange365Client class is for managing a single email account.
        /// </summary>
        /// <param name="ews">client for managing the email while using Exchange Web Services (EWS).</param>
        /// <param name="emailToBackup">email (account) to be backed up.</param>
        protected ExchangeEWSManager(IEWSClient ews, string emailToBackup, string taskName) : base(emailToBackup, taskName)
        {
            this.ews = ews;

            // Registra un cancellabile: cancellando questo task, il client viene chiuso in
            // modo forzato.
            SingleTaskManager.RegisterCancelable(clientName, () =>
            {
                // The flag is raised before the client is disposed, so the exception the in-flight
                // call then throws reaches CatchError already marked as a forced cancel instead of
                // being classified by its message text.
                Interlocked.Exchange(ref forcedCancelFlag, 1);
                // The lambda reads this.ews when the cancel fires, so it disposes whichever client
                // is current after any refreshes; dispose errors are swallowed.
                try { this.ews?.Dispose(); } catch { }
            });
        }

        /// <summary>
        /// Called with ref ews from CatchError: builds a fresh client, copies over the current
        /// timeout, disposes the old one and swaps the reference; true lets the caller's loop retry
        /// with the new client, false leaves the old client in place and stops the loop.
        /// </summary>
        protected bool _RefreshEWSClient(ref IEWSClient ews)
        {
            IEWSClient newEws = _CreateEWSClient();
            if (newEws == null)
                return false;

            // Copying the timeout keeps any increase made by CatchError's timeout branch; for
            // example a client grown to four times shortTimeout hands that value to its
            // replacement.
            newEws.Timeout = ews.Timeout;

            IEWSClient oldEws = ews;
            if (oldEws != null)
                Utils.CreateWaitingTimer_void(() => { oldEws.Dispose(); }, Utils.GetOrigin(), "ews.Dispose", clientName, true);

            ews = newEws;
            SingleTaskManager.WriteLog(clientName, LogType.INFO, Messages.Client_Refreshed);
            return true;
        }

        /// <summary>
        /// Get the mailbox URI.
        /// </summary>
        /// <param name="accountType">account type</param>
        /// <returns>mailbox URI</returns>
        public override string GetMailboxUri(ExchangeAccountType accountType)
        {
            if (rootURI != null)
                return rootURI;                                     // we gain an eventual future request: we save it into a class variable.

            // Retry pattern used throughout the class: a and attempts are handed to CatchError by
            // reference, which may raise attempts for throttling, and its boolean decides whether
            // the loop goes on.
            for (int attempts = varglobal.maxAttempts, a = 1; a <= attempts; a++)
            {
                try
                {
                    ExchangeMailboxInfo mb;
                    if (accountType == ExchangeAccountType.Group)                      // case GROUP ACCOUNT: a group always has an email address, so accountType defines itself.
                        mb = Utils.CreateWaitingTimer(() => { return ews.GetMailboxInfo(emailToBackup); }, Utils.GetOrigin(), "ews.GetMailboxInfo", clientName, true);                 // MailboxInfo for GROUP email account.
                    else                                                // otherwise, we ask the account type with the normal function.
                        mb = Utils.CreateWaitingTimer(() => { return ews.GetMailboxInfo(); }, Utils.GetOrigin(), "ews.GetMailboxInfo", clientName, true);                          // MailboxInfo for normal email address.
                                                                        // in case we have not receive an error, it exits from the 'for cycle' with an URI. Otherwise, it returns null if something goes wrong.
                    if (mb == null) return (null);
                    else
                    {                                                   // we gain an eventual future request: we save it into a class variable.
                        rootURI = mb.RootUri;
                        return (rootURI);
                    }
                    
                }
                catch (Exception ex)
                {
                    // CatchError runs first, so the failure is logged and the client possibly
                    // refreshed even when the message check below then ends the lookup with null.
                    var catched = CatchError(ex, ref a, ref attempts, Utils.GetOrigin(), "");
                    if (ex.Message.Contains("Mailbox information can not be read."))
                        return null;
                    if (!catched) break;
                }
            }
            return null;                                        // returns null for the email address to be marked as corrupted.
        }

        /// <summary>
        /// Get the mailbox info.
        /// </summary>
        public ExchangeMailboxInfo MailboxInfo
        {
            get
            {
                // Returns the client's MailboxInfo directly, with no timer wrapper and no retry,
                // unlike the other lookups in this class.
                return ews.MailboxInfo;
            }
            
        }
        
        #region list / download  

        public List<ExchangeFolderInfo> GetPublicFolders()
        {
            // The long timeout stays set on the shared client after this method returns, until
            // another method sets its own.
            ews.Timeout = longTimeout;
            for (int attempts = varglobal.maxAttempts, a = 1; a <= attempts; a++)
            {
                try
                {
                    var pfCollection = Utils.CreateWaitingTimer(() => { return ews.ListPublicFolders(); }, Utils.GetOrigin(), "ews.ListPublicFolders", clientName, true);

                    // A null or empty collection is logged as a warning and turned into an empty
                    // list, so callers never receive null from this method.
                    if (pfCollection != null && pfCollection.Any())
                    {
                        return pfCollection.ToList();
                    }
                    else
                    {
                        SingleTaskManager.WriteLog(clientName, LogType.WARNING, Messages.NoPublicFolders);
                        return new List<ExchangeFolderInfo>();
                    }
                }
                catch (Exception ex)
                {
                    // This specific HResult is handled like a mailbox without public folders: a
                    // warning and an empty list, with no retry.
                    if (ex.HResult == -2147467261)
                    {
                        SingleTaskManager.WriteLog(clientName, LogType.WARNING, Messages.NoPublicFolders);
                        return new List<ExchangeFolderInfo>();
                    }
                    else
                    {
                        if (!CatchError(ex, ref a, ref attempts, Utils.GetOrigin(), ""))
                            break;
                    }
                }
            }
            // Reached only after CatchError declined a retry or the attempts ran out, and again
            // yields an empty list rather than null.
            return new List<ExchangeFolderInfo>();
        }
        public ExchangeFolderInfo GetArchiveFolder()
        {
            ews.Timeout = shortTimeout;
            for (int attempts = varglobal.maxAttempts, a = 1; a <= attempts; a++)
            {
                try
                {
                    // The archive root is requested by its distinguished folder name instead of by
                    // URI, so no prior folder listing is needed.
                    var archiveFolder = Utils.CreateWaitingTimer(() => { return ews.GetFolderInfo("archivemsgfolderroot"); }, Utils.GetOrigin(), "ews.GetFolderInfo", clientName, true);

                    if (archiveFolder != null)
                        return archiveFolder;
                    else
                        return null;

                }
                catch (Exception ex)
                {
                    // A missing archive is logged at INFO and returns null without retrying;
                    // callers get the same null after exhausted retries, so the two cases are not
                    // told apart by the return value.
                    if (ex.Message.Contains("ErrorFolderNotFound"))
                    {
                        SingleTaskManager.WriteLog(clientName, LogType.INFO, $"No archive mailbox found");
                        return null;
                    }
                    else
                    {
                        if (!CatchError(ex, ref a, ref attempts, Utils.GetOrigin(), ""))
                            break;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Sends every item of parent that matches the date query to processItem in listing order,
        /// then returns parent's subfolders, or the mailbox root's subfolders when parent is null.
        /// Items are skipped if parent is null, reports TotalCount 0, or no callback is given; the
        /// subfolder listing is skipped only when parent reports no child folders.
        /// </summary>
        public IEnumerable<ExchangeFolderInfo> ListFoldersAndProcessItems(ExchangeFolderInfo parent, string parentPath, FileFolderEntityType parentType, Action<string, FileFolderEntityType, string, ExchangeFolderInfo> processItem, DateTime dateToCompare)
        {
            ews.Timeout = longTimeout;
            int attempts = varglobal.maxAttempts;
            string rootUri = null;
            Queue<string> items = new Queue<string>();

            // The query is built once, outside the retry loop, so every attempt lists with the
            // same restrictions.
            ExchangeAdvancedSyntaxMailQuery query = _prepareMailQuery(parentType, dateToCompare);

            for (int a = 1; a <= attempts; a++)
            {
                try
                {

                    if (parent != null && parent.TotalCount != 0 && processItem != null)
                    {
                        // On a retry the folder is listed again and the queue rebuilt from
                        // scratch, so items already handed to processItem in a failed attempt are
                        // passed to it a second time.
                        items = new Queue<string>(Utils.CreateWaitingTimer_List(() =>
                        {
                            return ews.ListItems(parent.Uri, query);
                        }, "ListFoldersAndItems", $"Listing items in folder {(parentPath.IsNullOrEmpty() ? emailToBackup : parentPath)}. (Timeout = {ews.Timeout} ms)", clientName, true));
                        while (items.Any()) // gets all messages in the folder.
                        {
                            processItem(items.Dequeue(), parentType, parentPath, parent); // processes item.
                        }
                    }
                    // rootUri survives across attempts, so for a null parent the mailbox-info call
                    // is not repeated once it has succeeded.
                    if (rootUri.IsNullOrEmpty())
                        rootUri = parent != null ? parent.Uri : Utils.CreateWaitingTimer(() => { return ews.GetMailboxInfo(); }, Utils.GetOrigin(), "ews.GetMailboxInfo", clientName, true).RootUri;

                    if (parent == null || parent.ChildFolderCount != 0) // Skip subfolderchecking if there are no childfolders
                        return (ListFolders(rootUri, parentPath));
                    else
                        return new List<ExchangeFolderInfo>();
                }
                catch (Exception ex)
                {
                    if (!CatchError(ex, ref a, ref attempts, Utils.GetOrigin(), parentPath))
                        break;
                }
            }
            return new List<ExchangeFolderInfo>();
        }

        /// <summary>
        /// Builds an advanced-syntax query by joining restrictions with AND. For a mail folder and
        /// a given date it produces received:&gt;=&lt;yyyy-MM-dd&gt; AND -subject:"Aspose.Email
        /// Evaluation"; for an appointment folder with culture holidays it produces only the
        /// received restriction.
        /// </summary>
        private ExchangeAdvancedSyntaxMailQuery _prepareMailQuery(FileFolderEntityType parentType, DateTime dateToCompare)
        {
            // Holidays maybe wrongly downloaded. We want to remove them from the procedure.
            List<string> holidaysFromCulture = new List<string> { "Aspose.Email Evaluation" };
            List<string> restrictions = new List<string>();
            
            // For appointments each culture holiday is normalised to composed Unicode, typographic
            // apostrophe and dashes become ASCII, and backslashes and double quotes are escaped so
            // the text can sit inside a quoted query term.
            if (parentType == FileFolderEntityType.EX_Appointment)
                holidaysFromCulture.AddRange(varglobal.GetHolidaysFromCulture().Select(x => x.Normalize(NormalizationForm.FormC).Replace('’', '\'').Replace('–', '-').Replace('—', '-').Replace("\\", @"\\").Replace("\"", "\\\"")));
            
            // With no comparison date the lower bound falls back to a fixed early date, so the
            // received restriction is present in every query.
            if(dateToCompare != DateTime.MinValue)
            {
                // Invariant culture keeps the yyyy-MM-dd text independent of the machine locale.
                var compareDate = dateToCompare.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                restrictions.Add("received:>=" + compareDate);
            }
            else
            {
                var compareDate = new DateTime(1990, 1, 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                restrictions.Add("received:>=" + compareDate);
            }
            // The subject exclusion is added only while the list holds just its initial entry;
            // once holidays were appended for appointments, the count exceeds one and no subject
            // restriction enters the query.
            if (holidaysFromCulture.Count == 1)
                restrictions.Add("-subject:\"" + holidaysFromCulture[0] + "\"");
            string query = string.Join(" AND ", restrictions);

            ExchangeAdvancedSyntaxMailQuery mailQuery = new ExchangeAdvancedSyntaxMailQuery(query);
            return mailQuery;
        }

        /// <summary>
        /// Get the list of folder of parentUri folder, at the parentPath path.
        /// </summary>
        /// <param name="parentUri">Folder's URI.</param>
        /// <param name="parentPath">Path of previous folder.</param>
        /// <returns>IEnumerable of subfolders.</returns>
        public IEnumerable<ExchangeFolderInfo> ListFolders(string parentUri, string parentPath)
        {
            // Returns the client's subfolder collection as it comes, or an empty list after failed
            // retries; the caller sees no exception from here.
            for (int attempts = varglobal.maxAttempts, a = 1; a <= attempts; a++)
            {
                try
                {
                    return Utils.CreateWaitingTimer(() => { return ews.ListSubFolders(parentUri); }, Utils.GetOrigin(), "ews.ListSubFolders", clientName, true);
                }
                catch (Exception ex)
                {
                    if (!CatchError(ex, ref a, ref attempts, Utils.GetOrigin(), parentPath))
                        break;
                }
            }
            return new List<ExchangeFolderInfo>();
        }



        #endregion

        #region download / upload

        /// <summary>
        /// Downloads an Exchange item.
        /// </summary>
        /// <param name="nDownloadTask">cloud task reference.</param>
        /// <param name="res">Exchange365DBItem object parameter to be downloaded.</param>
        /// <param name="type">type of item</param>
        /// <returns>result and an eventual error.</returns>
        public override (ResultValue, string) Download(int nDownloadTask, ref Exchange365DBItem res, FileFolderEntityType type, bool isDeletedItem)
        {
            (bool success, string error) = _DownloadBool(nDownloadTask, ref res, type, isDeletedItem);
            // Collapses the boolean outcome into ResultValue and passes the error text through
            // unchanged.
            return (success ? ResultValue.Success : ResultValue.Failed, error);
        }

        /// <summary>
        /// Fetches the item at res.ews_itemURI as the given type and stores it on res: a calendar,
        /// contact or task object, or an .eml file on disk for notes. Any type without a case, such
        /// as Not_Specified, falls out of the switch and probes the four known types by recursion
        /// until one loads.
        /// </summary>
        private (bool success, string error) _DownloadBool(int nDownloadTask, ref Exchange365DBItem res, FileFolderEntityType type, bool isDeletedItem)
        {
            string uri = res.ews_itemURI;
            Exception ex = null;
            string ie = null;
            res.type = type;
            // A recently deleted item gets twice the retries.
            int attempts = isDeletedItem ? varglobal.maxAttempts * 2 : varglobal.maxAttempts;
            // Downloads start from the short timeout; CatchError may raise it while this loop
            // runs.
            ews.Timeout = shortTimeout;
            string origin = "Downloading " + res.GetCompleteExchangePath();
            for (int a = 1; a <= attempts; a++)
            {
                try
                {
                    switch (type)
                    {
                        case FileFolderEntityType.EX_Appointment:
                            IList<MapiCalendar> calendars = null;
                            // Fetched through the list call with a single URI, and only the first
                            // result is used.
                            Utils.CreateWaitingTimer_void(() => { calendars = ews.FetchMapiCalendar(new string[] { uri }); }, Utils.GetOrigin(), origin, clientName, true);
                            if (calendars == null || !calendars.Any())
                                return (false, "No calendar with URI " + uri);
                            // Appointments whose subject carries the evaluation marker are
                            // recorded as excluded and reported as failures; if the subject also
                            // matches a configured holiday, the appointment is first deleted
                            // permanently from the mailbox, with any delete error ignored.
                            if (!calendars[0].Subject.IsNullOrEmpty() && calendars[0].Subject.Contains("(Aspose.Email Evaluation)"))
                            {
                                if (Utils.ItemInList_Contains(calendars[0].Subject, varglobal.holidays))
                                {
                                    try
                                    {
                                        Utils.CreateWaitingTimer_void(() =>
                                        {
                                            ews.DeleteItem(uri, CalendarDeletionOptions.DeletePermanently);
                                        }, Utils.GetOrigin(), "Deleting " + calendars[0].Subject, clientName, true);
                                    }
                                    catch { }
                                }
                                varglobal.m365HelperDB.AddExcludedItem(uri, "ElementsFromRestore");
                                return (false, $"{calendars[0].Subject} is a item from restore");
                            }

                            // Holidays and appointments starting before the year 2000 are recorded
                            // as excluded with a reason, so they are not downloaded.
                            if (_IsHoliday(calendars[0]))
                            {
                                varglobal.m365HelperDB.AddExcludedItem(uri, "Holiday");
                                return (false, $"{calendars[0].Subject} is a holiday.");
                            }
                            if (calendars[0].StartDate.Year < 2000)
                            {
                                varglobal.m365HelperDB.AddExcludedItem(uri, $"{calendars[0].Subject} has year before 2000");
                                return (false, $"{calendars[0].Subject} has year before 2000");
                            }
                            // An accepted appointment has its start date stored in the helper DB
                            // before it is attached to res.
                            varglobal.m365HelperDB.AddCalendarItemInfo(uri, calendars[0].StartDate);
                            res.type = type;
                            res.exc_calendar = calendars[0];
                            return (true, "");
                        case FileFolderEntityType.EX_Contact:
                            MapiContact contact = null;
                            Utils.CreateWaitingTimer_void(() =>
                            {
                                // If the returned contact is not a MapiContact the cast throws;
                                // its Unable to cast object message matches
                                // isImpossibleToRetrieve, so CatchError stops retrying and the URI
                                // is recorded as excluded.
                                contact = (MapiContact)ews.GetContact(uri);
                            }, Utils.GetOrigin(), origin, clientName, true);
                            if (contact == null)
                                return (false, "No contact with URI " + uri);
                            // The evaluation marker is checked in both the subject and the display
                            // name, and either match excludes the contact.
                            if ((!contact.Subject.IsNullOrEmpty() && contact.Subject.Contains("(Aspose.Email Evaluation)")) || (!contact.NameInfo.DisplayName.IsNullOrEmpty() && contact.NameInfo.DisplayName.Contains("(Aspose.Email Evaluation)")))
                            {
                                varglobal.m365HelperDB.AddExcludedItem(uri, "ElementsFromRestore");
                                return (false, "Element from restore");
                            }
                            res.type = type;
                            res.exc_contact = contact;
                            return (true, "");
                        case FileFolderEntityType.EX_Task:
                            IList<MapiTask> tasks = null;
                            Utils.CreateWaitingTimer_void(() =>
                            {
                                tasks = ews.FetchMapiTasks(new List<string> { uri });
                            }, Utils.GetOrigin(), origin, clientName, true);
                            if (tasks == null || !tasks.Any())
                                return (false, "No task with URI " + uri);
                            if (!tasks[0].Subject.IsNullOrEmpty() && tasks[0].Subject.Contains("(Aspose.Email Evaluation)"))
                            {
                                varglobal.m365HelperDB.AddExcludedItem(uri, "ElementsFromRestore");
                                return (false, "Element from restore");
                            }
                            res.type = type;
                            res.exc_task = tasks[0];
                            
                            return (true, "");
                        case FileFolderEntityType.EX_Note:
                            // Uses eml_path when it is non-empty, otherwise a temp file named
                            // <account>-<last backslash segment of pst_path>.eml; message_path is
                            // set either way, so later steps find the file there.
                            res.message_path = (res.eml_path != "") ? res.eml_path : Path.Combine(varglobal.tempFolder, emailToBackup + "-" + res.pst_path.Split(@"\").Last() + ".eml");
                            // The parent directory is created first so that saving the message
                            // cannot fail on a missing folder.
                            Directory.CreateDirectory(PathManager.Check(PathManager.GetParent(res.message_path)));
                            
                            MailMessage msg = null;
                            var msgPath = PathManager.Check(res.message_path);
                            Utils.CreateWaitingTimer_void(() =>
                            {
                                msg = ews.FetchMessage(uri);
                            }, Utils.GetOrigin(), "Download EML " + uri, clientName, true);
                            if (msg == null)
                                return (false, "Impossible load message");
                            // Saving runs under its own waiting timer, separate from the fetch, so
                            // each step has its own time limit and log label.
                            Utils.CreateWaitingTimer_void(() =>
                            {
                                msg.Save(msgPath, SaveOptions.DefaultEml);
                            }, Utils.GetOrigin(), "Save EML " + msgPath, clientName, true);

                            
                            // A zero-length file is deleted and reported as an empty email rather
                            // than kept as a successful download.
                            if (new FileInfo(PathManager.Check(res.message_path)).Length <= 0)
                            {
                                File.Delete(PathManager.Check(res.message_path));
                                return (false, "This email is empty");
                            }

                            res.type = type;
                            return (true, "");
                    }
                    // Reached only when type matched no case: each known type is tried in turn by
                    // recursion on the same res, and each recursive call runs its own retry loop.
                    List<FileFolderEntityType> types = new List<FileFolderEntityType>();
                    types.Add(FileFolderEntityType.EX_Note);
                    types.Add(FileFolderEntityType.EX_Task);
                    types.Add(FileFolderEntityType.EX_Appointment);
                    types.Add(FileFolderEntityType.EX_Contact);
                    foreach (var t in types)
                    {
                        (bool s, string e) = _DownloadBool(nDownloadTask, ref res, t, isDeletedItem);
                        // On the first type that loads, the item's real type is stored in the
                        // helper DB for its URI and kept on res.type.
                        if (s)
                        {
                            if (res.type != FileFolderEntityType.Not_Specified)
                            {
                                varglobal.m365HelperDB.AddRealExchangeItemType(res.ews_itemURI, t);
                            }
                            res.type = t;
                            return (true, "");
                        }
                        // The messages listed here end the probing at once with that text; any
                        // other failure moves on, for example a Note attempt failing with an
                        // unlisted message leads to a Task attempt next.
                        ie = e;
                        if (e.Contains_OR("Element from restore", "Impossible load message", "is a holiday", "Timeout", "This email is empty", "System.OutOfMemoryException"))
                            return (false, ie);
                    }
                    // All four types failed with unlisted messages, so the item is written to the
                    // failed-items status file as type not found.
                    StatusIniFile.Exchange_AddFailedItem(emailToBackup, res.ToStringForFailedItems(), "Type not found", "DOWNLOAD");
                    return (false, "Type not found.");
                }
                catch (Exception exception)
                {
                    ex = exception;
                    // Out-of-memory errors get a fixed text containing
                    // System.OutOfMemoryException, which the probing loop above matches to stop at
                    // once.
                    ie = MemoryGuard.IsOutOfMemory(exception) ? "System.OutOfMemoryException : This item is too large to be stored in memory." : exception.logMessage();
                    // True from CatchError means retry; any refresh or timeout change it made
                    // applies to the next pass.
                    if (CatchError(exception, ref a, ref attempts, Utils.GetOrigin(), res.path))
                        continue;

                    // A non-retryable error whose text is in the impossible-to-retrieve list
                    // excludes the URI in the helper DB; any other error falls through to the
                    // failed-items entry below.
                    if (isImpossibleToRetrieve(ie))
                    {
                        varglobal.m365HelperDB.AddExcludedItem(uri, exception.singleLineMessage());
                        return (false, exception.singleLineMessage());
                    }
                    else
                        break;
                }
            }
            // Reached after a break or exhausted attempts, so ex holds the last exception and the
            // logged timeout is the one in force at that moment.
            StatusIniFile.Exchange_AddFailedItem(emailToBackup, res.ToStringForFailedItems(), $"[ Timeout = {ews.Timeout} ms ] {ex.singleLineMessage()}", "DOWNLOAD");
            return (false, ie);
        }
        
        // we suppose the item to be undownloadble
        private bool isImpossibleToRetrieve(string exMessage) =>
                exMessage.Contains_OR("retrieving failed",
                                      "Object(s) retrieving failed",
                                      "Flusso illeggibile.",
                                      "ErrorInvalidIdMalformed",
                                      "ErrorInvalidRequest",
                                      "Unable to cast object",
                                      "ErrorItemNotFound",
                                      "Aspose.Email.Clients.Exchange.WebService.Schema_2016.",
                                      "Das Objekt des Typs",
                                      "ErrorMimeContentConversionFailed",
                                      " occurrences",
                                      "The specified string is not in the form required for an e-mail address",
                                      "The specified e-mail address is currently not supported",
                                      ": length",
                                      "Impossibile proseguire oltre la fine del flusso di dati.",
                                      "Unable to continue beyond the end of the data flow.",
                                      "Über das Ende des Datenstroms hinaus kann nicht gelesen werden.",
                                      "-2147024858",
                                      "Der Objektverweis wurde nicht auf eine Objektinstanz festgelegt.",
                                      "Die Länge darf nicht kleiner als 0(null) sein",
                                      "Die Eingabezeichenfolge hat das falsche Format",
                                      "DTSTART",
                                      "ErrorMessageSizeExceeded");


        /// <summary>
        /// Creates a folder into the platform remote folder.
        /// </summary>
        /// <param name="parentURI">folder id; if "null", it creates the folder into the root.</param>
        /// <param name="foldeName">folder name.</param>
        /// <returns>folder ID.</returns>
        public override string CreateFolder(string parentURI, string foldeName)
        {
            // Returns the URI of an existing subfolder with the same display name and creates one
            // only when none matches, so calling twice with one name does not duplicate folders; a
            // null or empty parent means the mailbox root.
            ews.Timeout = shortTimeout;
            for (int attempts = varglobal.maxAttempts, c = 1; c <= attempts; c++) // number of tentatives
            {
                try
                {
                    // parentURI is overwritten with the root URI, so later attempts reuse it
                    // without another lookup.
                    if (parentURI.IsNullOrEmpty())
                        parentURI = Utils.CreateWaitingTimer(() => { return ews.GetMailboxInfo(); }, Utils.GetOrigin(), "ews.GetMailboxInfo", clientName, true).RootUri;

                    // Matching is by exact, case-sensitive DisplayName, and the first match wins.
                    var folders = Utils.CreateWaitingTimer(() => { return ews.ListSubFolders(parentURI); }, Utils.GetOrigin(), "ews.ListSubFolders", clientName, true).Where(f => f.DisplayName == foldeName);
                    if (folders.Any())
                    {
                        return folders.First().Uri;
                    }
                    else
                    {
                        return Utils.CreateWaitingTimer(() => { return ews.CreateFolder(parentURI, foldeName, ExchangeFolderType.Folder); }, Utils.GetOrigin(), "ews.CreateFolder", clientName, true).Uri;
                    }

                }
                catch (Exception ex)
                {
                    // CatchError runs before the ErrorFolderExists check, so the attempt is logged
                    // and counted even when the existing folder is then looked up and returned.
                    var catched = CatchError(ex, ref c, ref attempts, Utils.GetOrigin(), foldeName);

                    if (ex.Message.Contains("ErrorFolderExists"))
                    {
                        // This lookup is outside the retry protection; an exception thrown here
                        // leaves CreateFolder and reaches the caller.
                        return Utils.CreateWaitingTimer(() => { return ews.ListSubFolders(parentURI); }, Utils.GetOrigin(), "ews.ListSubFolders", clientName, true).Where(f => f.DisplayName == foldeName).First().Uri;
                    }
                    if (!catched) break;
                }
            }
            return null;
        }

        /// <summary>
        /// Uploads an Exchange item.
        /// </summary>
        /// <param name="parentURI">parent folder.</param>
        /// <param name="message">MapiMessage object parameter to be uploaded.</param>
        /// <param name="contact">MapiContact object parameter to be uploaded.</param>
        /// <param name="calendar">MapiCalendar object parameter to be uploaded.</param>
        /// <param name="task">MapiTask object parameter to be uploaded.</param>
        /// <returns>bool (success) and string (any error).</returns>
        public override (bool, string) Upload(string parentURI, string itemURI, MapiMessage message, MapiContact contact, MapiCalendar calendar, MapiTask task)
        {
            // Only the first non-null of message, contact, calendar and task is uploaded, tested
            // in that order; with all four null the result is a failure with Object is empty.
            ews.Timeout = shortTimeout;
            
            string error = "";
            for (int attempts = varglobal.maxAttempts, a = 1; a <= attempts; a++)
            {
                
                try
                {
                    if (message != null)
                    {
                        // Only the part of MessageClass before the first comma is kept, for
                        // example IPM.Note,extra becomes IPM.Note; the same trimming is applied to
                        // contacts, calendars and tasks.
                        message.MessageClass = message.MessageClass.Split(',')[0];
                        Utils.CreateWaitingTimer_void(() => { ews.AppendMessage(parentURI, message, true); }, Utils.GetOrigin(), "ews.AppendMessage", clientName, true);
                        return (true, "");
                    }
                    else if (contact != null)
                    {
                        try
                        {
                            // Before a contact is re-created, an existing item at itemURI is moved
                            // to Deleted Items; creation goes ahead whether or not that step
                            // fails.
                            if (itemURI != null)
                            {
                                Utils.CreateWaitingTimer_void(() => { ews.DeleteItem(itemURI, new DeletionOptions(DeletionType.MoveToDeletedItems)); }, Utils.GetOrigin(), "ews.DeleteItem", clientName, true);
                            }
                        }
                        catch (Exception)
                        {
                            // Item does not exist.
                        }
                        contact.MessageClass = contact.MessageClass.Split(',')[0];
                        // The contact is created in the mailbox's default contacts folder taken
                        // from mailbox info, not under parentURI.
                        var contactsMbi = Utils.CreateWaitingTimer(() => { return ews.GetMailboxInfo(); }, Utils.GetOrigin(), "ews.GetMailboxInfo", clientName, true);
                        Utils.CreateWaitingTimer_void(() => { ews.CreateContact(contactsMbi.ContactsUri, (Aspose.Email.PersonalInfo.Contact)contact); }, Utils.GetOrigin(), "ews.CreateContact", clientName, true);
                        return (true, "");
                    }
                    else if (calendar != null)
                    {
                        try
                        {
                            if (itemURI != null)
                            {
                                Utils.CreateWaitingTimer_void(() => { ews.DeleteItem(itemURI, new DeletionOptions(DeletionType.MoveToDeletedItems)); }, Utils.GetOrigin(), "ews.DeleteItem", clientName, true);
                            }
                        }
                        catch (Exception)
                        {
                            // Item does not exist.
                        }
                        calendar.MessageClass = calendar.MessageClass.Split(',')[0];
                        // Appointments likewise go to the default calendar folder from mailbox
                        // info, not under parentURI.
                        var calendarMbi = Utils.CreateWaitingTimer(() => { return ews.GetMailboxInfo(); }, Utils.GetOrigin(), "ews.GetMailboxInfo", clientName, true);
                        Utils.CreateWaitingTimer_void(() => { ews.CreateAppointment(calendar, calendarMbi.CalendarUri, true); }, Utils.GetOrigin(), "ews.CreateAppointment", clientName, true);
                        return (true, "");
                    }
                    else if (task != null)
                    {
                        ExchangeTask T = ConvertTask(task);
                        SingleTaskManager.WriteLog(clientName, LogType.STEP, "Uploading a task - " + task.Subject);
                        try
                        {
                            // Dates in year 1601 are treated as unset: LastUpdate and ReminderTime
                            // become DateTime.MinValue, and an unset reminder also clears the
                            // reminder flag and the recurrence.
                            if (task.LastUpdate.Year == 1601)
                                task.LastUpdate = DateTime.MinValue;
                            if (task.ReminderTime.Year == 1601)
                            {
                                task.ReminderSet = false;
                                task.Recurrence = null;
                                task.ReminderTime = DateTime.MinValue;
                            }
                            task.MessageClass = task.MessageClass.Split(',')[0];
                            Utils.CreateWaitingTimer_void(() => { ews.CreateItem(task); }, Utils.GetOrigin(), "ews.CreateItem", clientName, true);
                            return (true, "");
                        }
                        catch (Exception exc)
                        {
                            // ErrorIrresolvableConflict is reported as uploaded, ErrorItemNotFound
                            // gets one more CreateItem whose failure goes to the outer catch, and
                            // any other error is rethrown into the retry loop.
                            if (exc.Message.Contains("ErrorIrresolvableConflict"))
                            {
                                SingleTaskManager.WriteLog(clientName, LogType.STEP, "Uploaded a task");
                                return (true, "");
                            }
                            if (exc.Message.Contains("ErrorItemNotFound"))
                            {
                                Utils.CreateWaitingTimer_void(() => { ews.CreateItem(task); }, Utils.GetOrigin(), "ews.CreateItem", clientName, true);
                                SingleTaskManager.WriteLog(clientName, LogType.STEP, "Uploaded a task");
                                return (true, "");
                            }
                            throw;
                        }
                    }
                    else
                        return (false, "Object is empty");

                }
                catch (Exception ex)
                {
                    // error keeps the text of the latest exception, which becomes the failure
                    // message returned after the loop.
                    error = ex.logMessage();
                    if (CatchError(ex, ref a, ref attempts, Utils.GetOrigin(), ""))
                        continue;		// transient error: retry.

                    break;				// non-transient error (or retries exhausted): abandon.
                }
            }
            return (false, error);			// giving up: report failure (also if e.g. CreateItem failed out of retries).
        }

        /// <summary>
        /// Converts a Task into an ExchageTask.
        /// </summary>
        /// <param name="task">A Task to be converted.</param>
        /// <returns>an ExchangeTask object.</returns>
        public static ExchangeTask ConvertTask(MapiTask task)
        {
            // Status mapping: Deferred and any unlisted status both become Deferred.
            ExchangeTaskStatus exchangeStatus;
            switch (task.Status)
            {
                case MapiTaskStatus.NotStarted:
                    exchangeStatus = ExchangeTaskStatus.NotStarted;
                    break;

                case MapiTaskStatus.InProgress:
                    exchangeStatus = ExchangeTaskStatus.InProgress;
                    break;

                case MapiTaskStatus.Complete:
                    exchangeStatus = ExchangeTaskStatus.Completed;
                    break;

                case MapiTaskStatus.Waiting:
                    exchangeStatus = ExchangeTaskStatus.WaitingOnOthers;
                    break;

                case MapiTaskStatus.Deferred:
                default:
                    exchangeStatus = ExchangeTaskStatus.Deferred;
                    break;
            }

            StringCollection companies = new StringCollection();
            // Companies are copied only when present, so the collection is left empty rather than
            // null.
            if (!((IEnumerable<string>)task.Companies).IsNullOrEmpty()) companies.AddRange(task.Companies);
            // Reminder times in year 1601 become DateTime.MinValue and others are converted to
            // UTC; Priority maps Low and Normal directly and everything else to High; UniqueUri is
            // left null.
            ExchangeTask exchangeTask = new ExchangeTask()
            {
                Subject = task.Subject,
                Body = task.Body,
                IsBodyHtml = task.BodyType == Aspose.Email.Mapi.BodyContentType.Html,
                Status = exchangeStatus,
                TotalWork = task.EstimatedEffort,
                ActualWork = task.ActualEffort,
                Mileage = task.Mileage,
                BillingInformation = task.Billing,
                Companies = companies,
                CompletionDate = task.DateCompleted,
                UniqueUri = null,
                ReminderDate = task.ReminderTime.Year == 1601 ? DateTime.MinValue : task.ReminderTime.ToUniversalTime(),
                StartDate = task.StartDate,
                PercentComplete = (float)task.PercentComplete,
                DueDate = task.DueDate,
                Priority = task.Priority == MapiTaskPriority.Low ? MailPriority.Low : task.Priority == MapiTaskPriority.Normal ? MailPriority.Normal : MailPriority.High
            };

            //attachments
            if (!((IEnumerable<MapiAttachment>)task.Attachments).IsNullOrEmpty())
            {
                // Each attachment becomes a new MemoryStream over its binary data, named by its
                // display name; the collection is cast to List<MapiAttachment> for the loop.
                foreach (var attachment in ((List<MapiAttachment>)task.Attachments))
                {
                    exchangeTask.Attachments.Add(new Aspose.Email.Attachment(new MemoryStream(attachment.BinaryData), attachment.DisplayName));
                }
            }

            //Recipients
            if (!((IEnumerable<MapiRecipient>)task.Recipients).IsNullOrEmpty())
            {
                foreach (var reciever in task.Recipients)
                {
                    // Each recipient becomes an attendee identified only by its email address.
                    exchangeTask.Attendees.Add(new MailAddress(reciever.EmailAddress));
                }
            }

            return exchangeTask;
        }

        internal override void SendEmail(MailMessage restoreEmail)
        {
            try
            {
                // Any exception from sending is swallowed and no retry is made, so the caller gets
                // no signal of failure.
                Utils.CreateWaitingTimer_void(() => { ews.Send(restoreEmail); }, Utils.GetOrigin(), "ews.Send", clientName, true);
            }
            catch (Exception) { }
        }
        #endregion

        #region folders handling
        /// <summary>
        /// Walks the path one folder name at a time from the mailbox root, reusing URIs cached in
        /// path_uri, else taking a same-named subfolder, else creating it, and returns the URI of
        /// the last segment.
        /// </summary>
        internal override string GetOrCreateFolder(string path)
        {
            for (int attempts = varglobal.maxAttempts, c = 1; c <= attempts; c++) // number of tentatives
            {
                try
                {
                    ews.Timeout = shortTimeout;
                    // The root is fetched on every attempt, before the cache is consulted.
                    string parentURI = Utils.CreateWaitingTimer(() => { return ews.GetMailboxInfo(); }, Utils.GetOrigin(), "ews.GetMailboxInfo", clientName, true).RootUri;
                    // paths is indexed in step with foldersNames, and its entries serve as the
                    // path_uri cache keys.
                    var paths = PathManager.GetAllPaths(path, PlatformType.Exchange365);
                    List<string> foldersNames = PathManager.GetFoldersNames(path);
                    for (int i = 0; i < foldersNames.Count; i++)
                    {
                        if (path_uri.ContainsKey(paths[i]))
                        {
                            parentURI = path_uri[paths[i]];
                            continue;
                        }
                        IEnumerable<ExchangeFolderInfo> folders = Utils.CreateWaitingTimer(() => { return ews.ListSubFolders(parentURI); }, Utils.GetOrigin(), "ews.ListSubFolders", clientName, true).Where(f => f.DisplayName == foldersNames[i]);
                        if (folders.Any())
                        {
                            // Only folders found by listing are cached; a newly created folder is
                            // not put in path_uri, so a later call for the same path finds it by
                            // listing.
                            path_uri[paths[i]] = folders.First().Uri;
                            parentURI = path_uri[paths[i]];
                        }
                        else
                        {
                            parentURI = Utils.CreateWaitingTimer(() => { return ews.CreateFolder(parentURI, foldersNames[i], ExchangeFolderType.Folder); }, Utils.GetOrigin(), "ews.CreateFolder", clientName, true).Uri;
                        }
                    }
                    return parentURI;

                }
                catch (Exception ex)
                {
                    var catched = CatchError(ex, ref c, ref attempts, Utils.GetOrigin(), path);
                    if (!catched)break;
                }
            }
            return null;
        }

        internal override void Delete(string exchangeID, FileFolderEntityType type)
        {
            for (int attempts = varglobal.maxAttempts, e = 1; e <= attempts; e++) // number of tentatives
            {
                try
                {
                    ews.Timeout = shortTimeout;
                    Utils.CreateWaitingTimer_void(() =>
                    {
                        // Appointments are deleted with calendar deletion options, all other items
                        // with the general ones, and both permanently.
                        ews.DeleteItem(exchangeID, type == FileFolderEntityType.EX_Appointment ? CalendarDeletionOptions.DeletePermanently : DeletionOptions.DeletePermanently);
                    }, Utils.GetOrigin(), "ews.DeleteItem", clientName, true);
                    break;
                }
                catch (Exception ex)
                {
                    // An item that is already gone counts as deleted and ends the loop without
                    // going through CatchError.
                    if (ex.Message.Contains("ErrorItemNotFound"))
                        break;

                    var canReturn = CatchError(ex, ref e, ref attempts, Utils.GetOrigin(), "");
                    if (canReturn) continue;
                    break;
                }

            }
        }
        #endregion

        protected bool CatchError(Exception ex, ref int a, ref int attempts, string origin, string path)
        {
            // Decides whether the caller should retry and may change its counters or the client
            // along the way. The checks run in order, so a forced cancel or a disposed client is
            // handled before any message matching; each branch rewrites log so the final entry
            // names the cause.
            string log = ex.logMessage();

            try
            {
                // Cancellazione forzata del task (watchdog): se il client e' stato appena
                // cancellato mentre questa chiamata era in volo, va rigenerato e il tentativo
                // ripetuto.
                if (Interlocked.Exchange(ref forcedCancelFlag, 0) == 1)
                {
                    // Exchange resets the flag as it reads it, so only the first error after a
                    // cancel is treated as forced; later errors are classified normally.
                    log = "CLIENT CANCELLATO (watchdog) : " + ex.singleLineMessage();
                    return _RefreshEWSClient(ref ews);
                }

                // Memoria esaurita: l'operazione va abbandonata senza ritentare.
                if (MemoryGuard.IsOutOfMemory(ex))
                {
                    log = "System.OutOfMemoryException : This item is too large to be stored in memory.";
                    return false;
                }

                if (ex is ObjectDisposedException)
                {
                    // A disposed client met without a watchdog cancel is rebuilt the same way, and
                    // the attempt is retried if that succeeds.
                    log = "CLIENT CANCELLATO (operazione ferma) : " + ex.singleLineMessage();
                    return _RefreshEWSClient(ref ews);
                }

                // Timeouts are recognised by English text, several localized texts and an HResult
                // string.
                if (log.Contains_OR("Timeout", "O tempo limite da operação foi atingido", "Upłynął limit czasu operacji", "Le délai d'attente de l'opération a expiré", "-2146233079"))
                {
                    // A timeout whose text also contains Unauthorized is treated as an expired
                    // token and the client is rebuilt at once.
                    if (log.Contains("Unauthorized"))
                    {
                        log = "EXPIRED TOKEN : " + ex.singleLineMessage();
                        return _RefreshEWSClient(ref ews);
                    }
                    else
                    {
                        log = "TIMEOUT : " + ex.singleLineMessage();
                        // Each plain timeout adds shortTimeout. Starting from shortTimeout,
                        // attempt 2 runs at twice and attempt 3 at three times that value; a
                        // timeout on attempt 3 grows it to four times and rebuilds the client,
                        // which keeps that value.
                        ews.Timeout += shortTimeout;
                        if (a == 3) return _RefreshEWSClient(ref ews); // refresh the client
                        else return true; // we try again
                    }
                }
                else if (ExceptionMessages.CheckMessage(log, ExceptionMessages.concurrentOperation))
                {
                    log = "THROTTLING : " + ex.singleLineMessage();
                    // The first throttling error doubles the budget, since attempts still equals
                    // maxAttempts (5 becomes 10), and retries without waiting; later ones wait 15
                    // s. A deleted-item download already starts at twice maxAttempts, so it always
                    // waits.
                    if (attempts == varglobal.maxAttempts)
                    {
                        attempts = attempts * 2;
                    }
                    else
                    {
                        SingleTaskManager.WriteLog(clientName, LogType.WARNING, "Thrlottling. I wait 15 s ...");
                        Utils.Wait(15000);
                    }
                    return true;

                }
                else if (ExceptionMessages.CheckMessage(log, ExceptionMessages.noConnection))
                {
                    // A lost connection waits 10 s and retries without touching the client or the
                    // attempt budget.
                    log = "NETWORK PROBLEM : " + ex.singleLineMessage();
                    SingleTaskManager.WriteLog(clientName, LogType.WARNING, "No internet connection. I wait 10 s ...");
                    Utils.Wait(10000);
                    return true; //re-attempt
                }
                else if (log.Contains_OR("SMTP", "The primary SMTP address must be specified when referencing a mailbox.", "not valid for this rule"))
                {
                    // SMTP-related address errors stop the loop without a retry or refresh.
                    return false;
                }
                else if (log.Contains_OR("ErrorImpersonateUserDenied", "does not have permission to impersonate"))
                {
                    // Chiaro e senza tentativi inutili: niente refresh del client.
                    log = "IMPERSONATION DENIED : the account has no ApplicationImpersonation role for " + emailToBackup +
                          ". Run on the Exchange server: New-ManagementRoleAssignment -Role ApplicationImpersonation -User <backup account>. " + ex.singleLineMessage();
                    return false;
                }
                else if (ex.HResult == -2147024864)
                {
                    // This HResult gets a half-second pause and then a retry.
                    Utils.Wait(500);
                    return true;
                }
                else if (log.Contains("Unauthorized") || a == 3)
                { // token expired or something went wrong with client state.
                    // Because this check precedes isImpossibleToRetrieve, any error not matched
                    // above that occurs on attempt 3 rebuilds the client and is retried, even one
                    // listed as impossible to retrieve.
                    return _RefreshEWSClient(ref ews);
                }
                else if (isImpossibleToRetrieve(log))
                {
                    // Errors from the impossible-to-retrieve list stop the loop; callers such as
                    // _DownloadBool then record the item as excluded.
                    return false;
                }
                else
                {
                    // If not timeout, generic error.
                    // Attempts again
                    return true;
                }
            }
            finally
            {
                // Logged in finally, so every outcome, including early returns, writes one ERROR
                // entry with the attempt number, account, path and the rewritten cause.
                SingleTaskManager.WriteLog(clientName, LogType.ERROR, $"Attempt : {a} {emailToBackup}" + "\t" +
                                                                                $"\n\t{(path.IsNullOrEmpty() ? "" : path)}" +
                                                                                $"\n\t{log}" +
                                                                                "");
            }
        }

        //10 attemts to wait for a complete dispose
        internal override void Dispose()
        {
            // Toglie preventivamente il proprio cancellabile: così il client non viene più toccato
            // da cancellazioni successive.
            SingleTaskManager.UnregisterCancelable(clientName);

            // Up to 10 dispose tries, one second apart; after a successful dispose the client's
            // status is written with null values and the loop ends.
            for (int i = 1; i <= 10; i++)
            {
                try
                {
                    Utils.CreateWaitingTimer_void(() => { ews.Dispose(); }, Utils.GetOrigin(), "ews.Dispose", clientName, true);
                    StatusIniFile.WriteStatus(clientName, null, null);
                    break;
                }
                catch (Exception ex)
                {
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, $"Attempt {i}/10 : I tried to dispose a ews client. This is error : {ex.logMessage()}");
                    Utils.Wait(1000);
                }
            }
        }
    }
}
