/*
 * Walks a mailbox through a Graph-based client and queues each of its items for download.
 * FillQueueTask lists the root folders, can add the archive folder and the public folders, and
 * hands each root that _IsToExclude keeps to _ExploreFolder. _ExploreFolder builds a
 * backslash-separated path, lets the client process the folder's items through the
 * FromGraph_ToQueue callback, and then recurses into the child folders the client returns. The
 * abort flag in settings is checked between steps. A failure while listing or walking the roots
 * restarts the whole listing, up to varglobal.maxAttempts times.
 */
using Aspose.Email.Clients.Exchange;
using Dorletia.OnedriveModule.Managers.JobManagers;
using Dorletia.OnedriveModule.Managers.PlatformManagers;
using Dorletia.OnedriveModule.Model;
using Dorletia.OnedriveModule.Registers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorletia.OnedriveModule.Managers.JobManagers
{
    public class Exchange365BackupManager_Graph:Exchange365BackupManager
    {
        public string userID;
        /// <summary>
        /// Casts sourceClient, which this class fills through _CreateClient below with an
        /// Exchange365Manager_Graph instance.
        /// </summary>
        private Exchange365Manager_Graph graph { get { return (Exchange365Manager_Graph)sourceClient; } }
        public Exchange365BackupManager_Graph(Exchange365Pair exchangePair, JobIbiFile settings) : base(exchangePair, settings) { userID = exchangePair.userID; }
        protected override ExchangeManager _CreateClient(string clientName) { return Exchange365Manager_Graph.GetInstance(userID, emailToBackup, clientName); }
        protected override ResultValue FillQueueTask(string rootURI)
        {
            ExGraphFolder archiveFolder = null;
            IEnumerable<ExGraphFolder> rootFolders;
            ResultValue result = ResultValue.OK;
            // Each attempt starts again from the root listing. An exception logs and moves to the
            // next attempt, and the first attempt that finishes returns at once.
            for (int i = 1; i <= varglobal.maxAttempts; i++)
            {
                try
                {
                    if (Utils.CheckAbort(settings)) { return ResultValue.Aborted; }
                    rootFolders = graph.ListFolders(rootURI, emailToBackup);
                    //ARCHIVIO
                    if (settings.includeArchive)
                    {
                        // The archive is appended only when no root has the same ItemId. This way
                        // it is walked once and not twice.
                        archiveFolder = graph.GetArchiveFolder();
                        if (archiveFolder == null) { SingleTaskManager.WriteLog(clientName, LogType.WARNING, "no archive uri found"); }
                        else if (!rootFolders.Any(f => f.ItemId == archiveFolder.ItemId))
                        {
                            rootFolders = rootFolders.Append(archiveFolder);
                            SingleTaskManager.WriteLog(clientName, LogType.WARNING, "The archive folder was not among the root folders.");
                        }
                        else { SingleTaskManager.WriteLog(clientName, LogType.WARNING, "The archive folder was among the root folders."); }
                    }
                    //CARTELLE PUBBLICHE
                    if (settings.includePublicFolders)
                    {
                        rootFolders = rootFolders.Concat(graph.GetPublicFolders());
                    }
                    foreach (ExGraphFolder folder in rootFolders)
                    {
                        if (result == ResultValue.Aborted) { return ResultValue.Aborted; }
                        // A folder with no items and no subfolders is skipped here without a log
                        // line. _IsToExclude would also reject it.
                        if (folder.ContentCount == 0 && folder.HasSubFolders == false) { continue; }
                        if (_IsToExclude(folder.DisplayName, folder.ContainerClass, folder.ContentCount, folder.HasSubFolders)) { continue; }
                        // The archive root gets a fixed prefix, so its folders stay apart from the
                        // primary mailbox's folders of the same name. With SETTINGS_createPST
                        // false, an archive root named "Archive" becomes "ArchiveMailbox_<mailbox
                        // address>\Archive". With it true, the path becomes
                        // "ArchiveMailbox\Archive".
                        if (settings.includeArchive && archiveFolder != null && folder.ItemId == archiveFolder.ItemId)
                        {
                            if (folder.ContentCount != 0 || folder.HasSubFolders)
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
            // Reached only when every attempt threw, or at once when varglobal.maxAttempts is
            // below 1.
            return ResultValue.Error;
        }
        /// <summary>
        /// Recursive walk of one folder and its subtree; the updated result is returned for the
        /// caller to keep. A parentPath that is empty marks a root folder.
        /// </summary>
        private ResultValue _ExploreFolder(string parentPath, ExGraphFolder folder, ref ResultValue result)
        {
            // An exception inside one folder is logged and turns the result into SomeWarnings. Its
            // sibling folders are still walked, and the retry loop in FillQueueTask is not
            // triggered.
            try
            {
                if (Utils.CheckAbort(settings)) { return ResultValue.Aborted; }
                // Child folders come straight from the client, so they are filtered here too. A
                // skipped folder merges OK into the running result through Utils.GetAverageResult.
                if (_IsToExclude(folder.DisplayName, folder.ContainerClass, folder.ContentCount, folder.HasSubFolders)) { return Utils.GetAverageResult(ResultValue.OK, result); }
                string folderName = folder.DisplayName;
                if (folderName.IsNullOrEmpty()) { folderName = "noname"; }
                // Root "Inbox" gives "Inbox"; its child "Projects" then gives "Inbox\Projects".
                // Special characters in each name are replaced by "_".
                if (parentPath.IsNullOrEmpty()) { parentPath = Utility.RemoveSpecialCharacters(folderName, "_"); }
                else { parentPath = PathManager.CombineWithSeparator("\\", parentPath, Utility.RemoveSpecialCharacters(folderName, "_")); }
                // Only the first element of the returned tuple, the entity type, is used.
                FileFolderEntityType type = Exchange365DBItem.FromExchangeFolderTypeToFileFolderEntityType(_ContainerClassToFolderType(folder.ContainerClass), parentPath).Item1;
                // The callback queues each item as the client processes it. When isNew is set,
                // DateTime.MinValue is passed as the comparison date; otherwise
                // settings.dateToCompare is passed.
                var childFolders = graph.ListFoldersAndProcessItems(folder, parentPath, type, FromGraph_ToQueue, isNew ? DateTime.MinValue : settings.dateToCompare);
                if (Utils.CheckAbort(settings)) { return ResultValue.Aborted; }
                //ricorsione sulle sottocartelle
                foreach (ExGraphFolder childFolder in childFolders)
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
        /// Checks run in order and the first match decides. A null name or container class skips
        /// only the checks that need it. Returns true to skip the folder.
        /// </summary>
        private bool _IsToExclude(string folderName, string folderContainerClass, int? contentCount=null, bool? hasSubFolders = null)
        {
            if (contentCount.HasValue && contentCount == 0 && hasSubFolders.HasValue && hasSubFolders==false)  { return true; }
            // Exact-name matches. The list below also matches any name that starts with one of its
            // entries, so "United States holidays (1)" is skipped as well. Only "Compleanni" is in
            // the exact list alone.
            if (folderName != null && Utils.ItemInList(folderName, "PersonMetadata", "Synchronisierungsprobleme", "Festività in Italia", "Compleanni",
                "Feiertage in Deutschland", "Recipient Cache", "Vorgeschlagene Kontakte",
                "Polska — święta", "United States holidays"))
            {
                SingleTaskManager.WriteLog(clientName, LogType.INFO, "Folder \"" + folderName + "\" found. I will skip it.");
                return true;
            }
            if (folderName != null && new List<string> {
                    "PersonMetadata",
                    "Synchronisierungsprobleme",
                    "Festività in Italia",
                    "Feiertage in Deutschland",
                    "Recipient Cache",
                    "Vorgeschlagene Kontakte",
                    "Polska — święta",
                    "United States holidays"
                }.Any(s => folderName.StartsWith(s)))
            {
                SingleTaskManager.WriteLog(clientName, LogType.INFO, "Folder \"" + folderName + "\" found. I will skip it.");
                return true;
            }
            // Container classes containing "Appointment.Birthday" or
            // "IPF.Contact.MOC.QuickContacts" are always skipped, whatever the settings.
            if (!folderContainerClass.IsNullOrEmpty() && folderContainerClass.Contains("Appointment.Birthday"))
            {
                SingleTaskManager.WriteLog(clientName, LogType.INFO, "Folder \"Birthday\" found. I will skip it.");
                return true;
            }
            if (!folderContainerClass.IsNullOrEmpty() && folderContainerClass.Contains("IPF.Contact.MOC.QuickContacts"))
            {
                SingleTaskManager.WriteLog(clientName, LogType.INFO, "Folder \"IPF.Contact.MOC.QuickContacts\" found but it is not supported. I will skip it.");
                return true;
            }
            // A name found in one of the configured name lists is decided by the matching include
            // flag. For example, "Inbox" in varglobal.inbox_folderNames with includeInbox true
            // returns false, so the folder is kept.
            if (folderName != null && folderName.StringInList(varglobal.inbox_folderNames)) { return !settings.includeInbox; }
            if (folderName != null && folderName.StringInList(varglobal.sentItems_folderNames)) { return !settings.includeSentItems; }
            if (folderName != null && folderName.StringInList(varglobal.outbox_folderNames)) { return !settings.includeOutbox; }
            if (folderName != null && folderName.StringInList(varglobal.drafts_folderNames)) { return !settings.includeDrafts; }
            // As a side effect, this stores the name that matched as the deleted-items folder
            // name.
            if (folderName != null && folderName.StringInList(varglobal.deleteItems_folderNames)) { deletedItemsFolder_displayName = folderName; return !settings.includeDeletedItems; }
            if (folderName != null && folderName.StringInList(varglobal.junkEmails_folderNames)) { return !settings.includeJunkeMails; }
            if (folderName != null && folderName.StringInList(varglobal.archive_folderNames)) { return !settings.includeArchive; }
            if (folderName != null && folderName.StringInList(varglobal.calendar_folderNames)) { return !settings.includeCalendar; }
            if (folderName != null && folderName.StringInList(varglobal.contacts_folderNames)) { return !settings.includeContacts; }
            if (folderName != null && folderName.StringInList(varglobal.tasks_folderNames)) { return !settings.includeTasks; }

            if (folderName != null && folderName=="Archiv") { return !settings.includeArchive; }
            // Used only when no name matched. Sticky-note folders are always skipped, and
            // appointment, contact and task folders follow their include flags.
            if (!folderContainerClass.IsNullOrEmpty()) 
            { 
                if (folderContainerClass.Contains("IPF.StickyNote")) { return true; }
                if (folderContainerClass.Contains("IPF.Appointment")) { return !settings.includeCalendar; }
                if (folderContainerClass.Contains("IPF.Contact")) { return !settings.includeContacts; }
                if (folderContainerClass.Contains("IPF.Task")) { return !settings.includeTasks; }
            }
            // Anything not matched above is kept.
            return false;
        }
        /// <summary>
        /// A null or empty class, or one that matches none of these checks, counts as Email.
        /// "IPF.Appointment.Birthday" maps to Calendar, because Contains matches the prefix.
        /// </summary>
        private static ExchangeFolderType _ContainerClassToFolderType(string containerClass)
        {
            if (containerClass.IsNullOrEmpty()) { return ExchangeFolderType.Email; }
            if (containerClass.Contains("IPF.Appointment")) { return ExchangeFolderType.Calendar; }
            if (containerClass.Contains("IPF.Contact")) { return ExchangeFolderType.Contacts; }
            if (containerClass.Contains("IPF.Task")) { return ExchangeFolderType.Tasks; }
            return ExchangeFolderType.Email;
        }
        /// <summary>
        /// Callback given to ListFoldersAndProcessItems for each item. MemoryGuard.Check runs
        /// before every enqueue, and the folder type is derived from the item's container class.
        /// </summary>
        private void FromGraph_ToQueue(string uri, FileFolderEntityType type, string parentPath, string containerClass)
        {
            MemoryGuard.Check();
            _EnqueueForDownload(_GetBeforeDownloadItem(uri, type, parentPath, _ContainerClassToFolderType(containerClass), containerClass));
        }
    }
}
