/*
 * Shared base for the EWS backup managers. It walks a mailbox's folder tree through an EWS client
 * and queues every item for download, while subclasses supply the client through _CreateClient.
 * FillQueueTask caches the mailbox info, lists the root folders, can add the archive and public
 * folders, and sends each root that _IsToExclude keeps to _ExploreFolder. _ExploreFolder builds a
 * backslash path, lets the client process the folder's items through FromEWS_ToQueue, and then
 * recurses into the child folders. _IsToExclude filters folders by state, fixed names, folder
 * class, configured names and well-known folder URIs, and it stamps the status file on every call.
 * Root listing is retried up to varglobal.maxAttempts times, and abort is checked between steps.
 */
using Aspose.Email.Clients.Exchange;
using Dorletia.OnedriveModule.Managers.PlatformManagers;
using Dorletia.OnedriveModule.Registers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorletia.OnedriveModule.Managers.JobManagers
{
    public abstract class ExchangeBackupManager_EWS : Exchange365BackupManager
    {
        /// <summary>
        /// Well-known folder URIs of the mailbox. This field is set at the start of each attempt
        /// and fetched again inside _IsToExclude if it is still null.
        /// </summary>
        private ExchangeMailboxInfo exchangeMailboxInfo = null;
        /// <summary>
        /// Cast of sourceClient; this holds only if the subclass's _CreateClient returned an
        /// ExchangeEWSManager.
        /// </summary>
        protected ExchangeEWSManager ews { get { return (ExchangeEWSManager)sourceClient; } }
        protected ExchangeBackupManager_EWS(Exchange365Pair exchangePair, JobIbiFile settings) : base(exchangePair, settings) { }
        protected override ResultValue FillQueueTask(string rootURI)
        {
            ExchangeFolderInfo archiveFolder = null;
            IEnumerable<ExchangeFolderInfo> rootFolders;
            ResultValue result = ResultValue.OK;
            // Each attempt restarts from the root listing. An exception logs and moves to the next
            // attempt, and a finished walk returns its result at once. If all attempts throw, or
            // maxAttempts is below 1, the result is Error.
            for (int i = 1; i <= varglobal.maxAttempts; i++)
            {
                try
                {
                    if (Utils.CheckAbort(settings)) { return ResultValue.Aborted; }
                    exchangeMailboxInfo = ews.MailboxInfo;
                    rootFolders = ews.ListFolders(rootURI, emailToBackup);
                    //ARCHIVIO
                    if (settings.includeArchive)
                    {
                        // The archive is appended only when no root has the same Uri, so it is
                        // walked only once.
                        archiveFolder = ews.GetArchiveFolder();
                        if (archiveFolder == null) { SingleTaskManager.WriteLog(clientName, LogType.WARNING, "no archive uri found"); }
                        else if (!rootFolders.Any(f => f.Uri == archiveFolder.Uri))
                        {
                            rootFolders = rootFolders.Append(archiveFolder);
                            SingleTaskManager.WriteLog(clientName, LogType.WARNING, "The archive folder was not among the root folders.");
                        }
                        else { SingleTaskManager.WriteLog(clientName, LogType.WARNING, "The archive folder was among the root folders."); }
                    }
                    //CARTELLE PUBBLICHE
                    if (settings.includePublicFolders)
                    {
                        rootFolders = rootFolders.Concat(ews.GetPublicFolders());
                    }
                    foreach (ExchangeFolderInfo folder in rootFolders)
                    {
                        if (result == ResultValue.Aborted) { return ResultValue.Aborted; }
                        // Hidden folders, and folders with no items and no child folders, are
                        // skipped without a log line. _IsToExclude would reject them as well.
                        if (folder.Hidden) { continue; }
                        if (folder.TotalCount == 0 && folder.ChildFolderCount == 0) { continue; }
                        if (_IsToExclude(folder)) { continue; }
                        // With SETTINGS_createPST false, an archive root named "Archive" is stored
                        // under "ArchiveMailbox_<mailbox address>\Archive". Otherwise it goes
                        // under "ArchiveMailbox\Archive", so it stays apart from the primary
                        // mailbox.
                        if (settings.includeArchive && archiveFolder != null && folder.Uri == archiveFolder.Uri)
                        {
                            if (folder.TotalCount != 0 || folder.ChildFolderCount != 0)
                            {
                                string parentPath;
                                if (!settings.SETTINGS_createPST) { parentPath = "ArchiveMailbox_" + emailToBackup; }
                                else { parentPath = "ArchiveMailbox"; }
                                result = _ExploreFolder(parentPath, folder, ref result);
                                continue;
                            }
                        }
                        result = _ExploreFolder("", folder, ref result);
                    }
                    return result;
                }
                catch (Exception e) { SingleTaskManager.WriteLog(clientName, LogType.ERROR, ClassExtender.logMessage(e)); continue; }
            }
            return ResultValue.Error;
        }
        /// <summary>
        /// Recursive walk of one folder; the updated result is returned for the caller to keep. An
        /// exception is logged as SomeWarnings, so the walk of sibling folders goes on and
        /// FillQueueTask does not retry.
        /// </summary>
        private ResultValue _ExploreFolder(string parentPath, ExchangeFolderInfo folder, ref ResultValue result)
        {
            try
            {
                if (Utils.CheckAbort(settings)) { return ResultValue.Aborted; }
                // Child folders are filtered here as well. A skipped folder merges OK into the
                // running result through Utils.GetAverageResult.
                if (_IsToExclude(folder)) { return Utils.GetAverageResult(ResultValue.OK, result); }
                string folderName = folder.DisplayName;
                if (folderName.IsNullOrEmpty()) { folderName = "noname"; }
                // A missing name becomes "noname". A root gives "Inbox", and its child "Projects"
                // gives "Inbox\Projects", with special characters in each name replaced by "_".
                if (parentPath.IsNullOrEmpty()) { parentPath = Utility.RemoveSpecialCharacters(folderName, "_"); }
                else { parentPath = PathManager.CombineWithSeparator("\\", parentPath, Utility.RemoveSpecialCharacters(folderName, "_")); }
                // The folder type comes from the EWS folder itself. Only the first element of the
                // tuple is used.
                FileFolderEntityType type = Exchange365DBItem.FromExchangeFolderTypeToFileFolderEntityType(folder.FolderType, parentPath).Item1;
                // When isNew is set, DateTime.MinValue is passed as the comparison date; otherwise
                // settings.dateToCompare is passed.
                var childFolders = ews.ListFoldersAndProcessItems(folder, parentPath, type, FromEWS_ToQueue, isNew ? DateTime.MinValue : settings.dateToCompare);
                if (Utils.CheckAbort(settings)) { return ResultValue.Aborted; }
                //ricorsione sulle sottocartelle
                foreach (ExchangeFolderInfo childFolder in childFolders)
                {
                    if (Utils.CheckAbort(settings)) { return ResultValue.Aborted; }
                    result = _ExploreFolder(parentPath, childFolder, ref result);
                    if (result == ResultValue.Aborted) { return ResultValue.Aborted; }
                }
            }
            catch (Exception e) { SingleTaskManager.WriteLog(clientName, LogType.ERROR, ClassExtender.logMessage(e)); result = ResultValue.SomeWarnings; }
            return result;
        }
        /// <summary>
        /// Returns true to skip the folder; checks run in order and the first match decides. The
        /// finally block runs on every return.
        /// </summary>
        private bool _IsToExclude(ExchangeFolderInfo folder)
        {
            try 
            {
                // Parsed as Hidden || (TotalCount == 0 && ChildFolderCount == 0).
                if (folder.Hidden || folder.TotalCount == 0 && folder.ChildFolderCount == 0) { return true; }
                // Exact-name matches, which include "Conversation History". The list below matches
                // name prefixes, so a name such as "Recipient Cache 2" is skipped too.
                if (folder.DisplayName != null && Utils.ItemInList(folder.DisplayName, "PersonMetadata",
                    "Synchronisierungsprobleme", "Festività in Italia", "Feiertage in Deutschland", "Recipient Cache", "Vorgeschlagene Kontakte",
                    "Polska — święta", "United States holidays", "Conversation History"))
                {
                    SingleTaskManager.WriteLog(clientName, LogType.INFO, "Folder \"" + folder.DisplayName + "\" found. I will skip it.");
                    return true;
                }
                if (folder.DisplayName != null && new List<string> {
                    "PersonMetadata",
                    "Synchronisierungsprobleme",
                    "Festività in Italia",
                    "Feiertage in Deutschland",
                    "Recipient Cache",
                    "Vorgeschlagene Kontakte",
                    "Polska — święta",
                    "United States holidays"
                }.Any(s => folder.DisplayName.StartsWith(s)))
                {
                    SingleTaskManager.WriteLog(clientName, LogType.INFO, "Folder \"" + folder.DisplayName + "\" found. I will skip it.");
                    return true;
                }
                if (!folder.FolderClass.IsNullOrEmpty() && folder.FolderClass.Contains("Appointment.Birthday"))
                {
                    SingleTaskManager.WriteLog(clientName, LogType.INFO, "Folder \"Birthday\" found. I will skip it.");
                    return true;
                }
                if (!folder.FolderClass.IsNullOrEmpty() && folder.FolderClass.Contains("IPF.Contact.MOC.QuickContacts"))
                {
                    SingleTaskManager.WriteLog(clientName, LogType.INFO, "Folder \"IPF.Contact.MOC.QuickContacts\" found but it is not supported. I will skip it.");
                    return true;
                }
                // On the on-premises platform, the folder-name and URI checks below are not
                // applied, so every folder that passed the checks above is kept.
                if (varglobal.platformType == PlatformType.ExchangeOnPremisesEWS) { return false; }
                // A name found in a configured list is decided by the matching include flag. For
                // example, "Drafts" in varglobal.drafts_folderNames with includeDrafts false
                // returns true. A match on the deleted-items list also records the name.
                if (folder.DisplayName != null && folder.DisplayName.StringInList(varglobal.inbox_folderNames)) { return !settings.includeInbox; }
                if (folder.DisplayName != null && folder.DisplayName.StringInList(varglobal.sentItems_folderNames)) { return !settings.includeSentItems; }
                if (folder.DisplayName != null && folder.DisplayName.StringInList(varglobal.outbox_folderNames)) { return !settings.includeOutbox; }
                if (folder.DisplayName != null && folder.DisplayName.StringInList(varglobal.drafts_folderNames)) { return !settings.includeDrafts; }
                if (folder.DisplayName != null && folder.DisplayName.StringInList(varglobal.deleteItems_folderNames)) { deletedItemsFolder_displayName = folder.DisplayName; return !settings.includeDeletedItems; }
                if (folder.DisplayName != null && folder.DisplayName.StringInList(varglobal.junkEmails_folderNames)) { return !settings.includeJunkeMails; }
                if (folder.DisplayName != null && folder.DisplayName.StringInList(varglobal.archive_folderNames)) { return !settings.includeArchive; }
                if (folder.DisplayName != null && folder.DisplayName.StringInList(varglobal.calendar_folderNames)) { return !settings.includeCalendar; }
                if (folder.DisplayName != null && folder.DisplayName.StringInList(varglobal.contacts_folderNames)) { return !settings.includeContacts; }
                if (folder.DisplayName != null && folder.DisplayName.StringInList(varglobal.tasks_folderNames)) { return !settings.includeTasks; }
                // If the mailbox info is still unavailable after a second fetch, the folder is
                // kept.
                if (exchangeMailboxInfo == null) 
                {
                    exchangeMailboxInfo = ews.MailboxInfo;
                    if (exchangeMailboxInfo == null) { return false; }
                }
                // The notes folder is always skipped. Because of this, the NotesUri clause below
                // is never the deciding one.
                if (folder.Uri == exchangeMailboxInfo.NotesUri) { return true; }
                // A well-known folder is skipped when its include flag is off. Contacts are also
                // matched by any class containing "IPF.Contact", and a folder named exactly
                // "Archiv" follows includeArchive.
                if (folder.Uri == exchangeMailboxInfo.CalendarUri && !settings.includeCalendar ||
                    (folder.Uri == exchangeMailboxInfo.ContactsUri || (folder.FolderClass != null && folder.FolderClass.Contains("IPF.Contact"))) && !settings.includeContacts ||
                    folder.Uri == exchangeMailboxInfo.DeletedItemsUri && !settings.includeDeletedItems ||
                    folder.Uri == exchangeMailboxInfo.DraftsUri && !settings.includeDrafts ||
                    folder.Uri == exchangeMailboxInfo.InboxUri && !settings.includeInbox ||
                    folder.Uri == exchangeMailboxInfo.JunkeMailsUri && !settings.includeJunkeMails ||
                    folder.Uri == exchangeMailboxInfo.NotesUri && !settings.includeNotes ||
                    folder.Uri == exchangeMailboxInfo.OutboxUri && !settings.includeOutbox ||
                    folder.Uri == exchangeMailboxInfo.SentItemsUri && !settings.includeSentItems ||
                    folder.Uri == exchangeMailboxInfo.TasksUri && !settings.includeTasks ||
                    folder.DisplayName != null && folder.DisplayName == "Archiv" && !settings.includeArchive)
                {
                    return true;
                }
                return false;
            }
            finally
            {
                // Runs even on early returns and keeps deletedItemsFolder_displayName in line with
                // the folder at DeletedItemsUri.
                if (exchangeMailboxInfo != null && folder.Uri == exchangeMailboxInfo.DeletedItemsUri)
                {
                    deletedItemsFolder_displayName = folder.DisplayName;
                }
                // Every call records the current UTC time in the status file as a yyyyMMddHHmmss
                // string.
                StatusIniFile.status.lastWrite = DateTime.UtcNow;
                StatusIniFile.WriteStatus("STATUS", "LastWrite", StatusIniFile.status.lastWrite.ToString("yyyyMMddHHmmss"));
            }
        }
        /// <summary>
        /// Callback for each item that ListFoldersAndProcessItems finds. MemoryGuard.Check runs
        /// before every enqueue, and the type and class are taken from the containing folder.
        /// </summary>
        private void FromEWS_ToQueue(string uri, FileFolderEntityType type, string parentPath, ExchangeFolderInfo folder)
        {
            MemoryGuard.Check();
            _EnqueueForDownload(_GetBeforeDownloadItem(uri, type, parentPath, folder.FolderType, folder.FolderClass));
        }
    }
}
