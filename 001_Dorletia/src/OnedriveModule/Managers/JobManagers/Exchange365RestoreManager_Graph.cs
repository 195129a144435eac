/*
 * Restores backed-up Exchange items into a Microsoft 365 mailbox through a Graph-based client. The
 * destination mailbox's root folders are listed and mapped to include flags taken from the job
 * settings, and that map, kept in rootFolder_filter, then decides which backed-up root folders are
 * skipped, which destination folder each item lands in and what item type it is treated as.
 * _BuildRootFolderFilter must run before _GetDestinationInfos or _IsRootFolderExcluded, because
 * both read the map it fills. Each .msg file is finally loaded and uploaded either as a message or
 * as a task.
 */
using Aspose.Email.Clients.Exchange;
using Aspose.Email.Mapi;
using Dorletia.OnedriveModule.Managers.PlatformManagers;
using Dorletia.OnedriveModule.Model;
using Dorletia.OnedriveModule.Registers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dorletia.OnedriveModule.Managers.JobManagers
{
    public class Exchange365RestoreManager_Graph : Exchange365RestoreManager
    {
        private string userID;
        /// <summary>
        /// Destination root folders mapped to whether the job settings include them; filled by
        /// _BuildRootFolderFilter and null until then.
        /// </summary>
        private Dictionary<ExGraphFolder, bool> rootFolder_filter;

        public Exchange365RestoreManager_Graph(string userID, string source_email, string destination_email, ExchangeAccountType destination_accountType, string destinationPath, JobIbiFile settings) : base(source_email, destination_email, destination_accountType, destinationPath, settings, "Exchange365RestoreManager_Graph")
        {
            this.userID = userID;
            // Caps the shared download thread setting at 3, which changes the global parameter and
            // not just this job: 8 becomes 3, 2 stays 2.
            CommandLine.Parameters.DownloadThreads = Math.Min(3, CommandLine.Parameters.DownloadThreads);
        }

        protected override ExchangeManager _CreateClient(string clientName)
        {
            return Exchange365Manager_Graph.GetInstance(userID, destination_email, clientName);
        }

        /// <summary>
        /// Upload parallelism follows the download thread setting, so after the constructor's cap
        /// it is at most 3 unless something later raises it.
        /// </summary>
        protected override int _NUploadTasks => CommandLine.Parameters.DownloadThreads;

        protected override void _BuildRootFolderFilter(ExchangeManager destinationClient)
        {
            // The cast assumes the client came from _CreateClient; any other ExchangeManager
            // subtype throws InvalidCastException here.
            Exchange365Manager_Graph ews = (Exchange365Manager_Graph)destinationClient;
            IEnumerable<ExGraphFolder> ews_rootFolders = ews.ListFolders(ews.GetMailboxUri(destination_accountType), destination_email);
            rootFolder_filter = _getFoldersMap(ews_rootFolders);
        }

        /// <summary>
        /// Each folder's display name is tested against the known name lists in a fixed order, and
        /// the first list that matches picks the settings flag, so a name present in two lists gets
        /// the earlier flag. Folders with a null name or a name in no list map to true and are
        /// kept.
        /// </summary>
        private Dictionary<ExGraphFolder, bool> _getFoldersMap(IEnumerable<ExGraphFolder> ews_rootFolders)
        {
            Dictionary<ExGraphFolder, bool> res = new Dictionary<ExGraphFolder, bool>();
            foreach (ExGraphFolder f in ews_rootFolders)
                if (f.DisplayName != null && Utils.StringInList(f.DisplayName, varglobal.inbox_folderNames))
                    res[f] = settings.includeInbox;
                else if (f.DisplayName != null && Utils.StringInList(f.DisplayName, varglobal.sentItems_folderNames))
                    res[f] = settings.includeSentItems;
                else if (f.DisplayName != null && Utils.StringInList(f.DisplayName, varglobal.outbox_folderNames))
                    res[f] = settings.includeOutbox;
                else if (f.DisplayName != null && Utils.StringInList(f.DisplayName, varglobal.drafts_folderNames))
                    res[f] = settings.includeDrafts;
                else if (f.DisplayName != null && Utils.StringInList(f.DisplayName, varglobal.deleteItems_folderNames))
                    res[f] = settings.includeDeletedItems;
                else if (f.DisplayName != null && Utils.StringInList(f.DisplayName, varglobal.junkEmails_folderNames))
                    res[f] = settings.includeJunkeMails;
                else if (f.DisplayName != null && Utils.StringInList(f.DisplayName, varglobal.archive_folderNames))
                    res[f] = settings.includeArchive;
                else if (f.DisplayName != null && Utils.StringInList(f.DisplayName, varglobal.calendar_folderNames))
                    res[f] = settings.includeCalendar;
                else if (f.DisplayName != null && Utils.StringInList(f.DisplayName, varglobal.contacts_folderNames))
                    res[f] = settings.includeContacts;
                else if (f.DisplayName != null && Utils.StringInList(f.DisplayName, varglobal.tasks_folderNames))
                    res[f] = settings.includeTasks;
                else
                    res[f] = true;
            return res;
        }

        protected override (string, string, FileFolderEntityType) _GetDestinationInfos(ExchangeManager destinationClient, string subPath, string destination_path)
        {
            // For group mailboxes the backed-up sub path is discarded and every item goes into a
            // folder named after the source address.
            if (destination_accountType == ExchangeAccountType.Group)
                subPath = source_email;

            // A root folder matches when it is the sub path itself or its first backslash segment:
            // "Inbox\Project" matches Inbox, while "InboxOld" does not.
            IEnumerable<ExGraphFolder> ews_folders_found = rootFolder_filter.Keys.Where(rootFolder => subPath == rootFolder.DisplayName || subPath.StartsWith(rootFolder.DisplayName + "\\"));
            // Only the first match sets the item type, through its container class; with no match
            // the item is treated as a plain folder item.
            FileFolderEntityType itemType = (ews_folders_found.Any()) ?
                Exchange365DBItem.FromExchangeFolderTypeToFileFolderEntityType(_ContainerClassToFolderType(ews_folders_found.First().ContainerClass), ews_folders_found.First().DisplayName).Item1
                : FileFolderEntityType.EX_Folder;
            // Notes go under destination_path joined to the sub path with a backslash, e.g.
            // "Restore" and "Inbox\A" give "Restore\Inbox\A"; other types use the sub path alone.
            if (itemType == FileFolderEntityType.EX_Note)
            {
                string destination_unpackedMsg_fullName = PathManager.CombineWithSeparator(@"\", destination_path, subPath);
                string parentUri = destinationClient.GetOrCreateFolder(destination_unpackedMsg_fullName);
                // A failed get-or-create gives a null id, returned with the path tried and the
                // Not_Specified type.
                if (parentUri == null)
                    return (null, destination_unpackedMsg_fullName, FileFolderEntityType.Not_Specified);
                return (parentUri, destination_unpackedMsg_fullName, itemType);
            }
            else
            {
                // A root folder reached exactly is reused by its item id without a lookup; deeper
                // paths, or names that are not root folders, go through GetOrCreateFolder.
                string parentUri = (ews_folders_found.Any() && ews_folders_found.First().DisplayName == subPath) ? ews_folders_found.First().ItemId : destinationClient.GetOrCreateFolder(subPath);
                if (parentUri == null)
                    return (null, subPath, FileFolderEntityType.Not_Specified);
                return (parentUri, subPath, itemType);
            }
        }

        /// <summary>
        /// Matching is by substring, so "IPF.Appointment.Birthday" gives Calendar; null, empty and
        /// any unrecognized class fall back to Inbox.
        /// </summary>
        private static ExchangeFolderType _ContainerClassToFolderType(string containerClass)
        {
            if (containerClass.IsNullOrEmpty())
                return ExchangeFolderType.Inbox;
            if (containerClass.Contains("IPF.Appointment"))
                return ExchangeFolderType.Calendar;
            if (containerClass.Contains("IPF.Contact"))
                return ExchangeFolderType.Contacts;
            if (containerClass.Contains("IPF.Task"))
                return ExchangeFolderType.Tasks;
            return ExchangeFolderType.Inbox;
        }

        protected override bool _IsRootFolderExcluded(string firstParentName)
        {
            // Names not among the destination root folders are never excluded; a known folder is
            // excluded when its settings flag is false.
            ExGraphFolder exGraphFolder = rootFolder_filter.Keys.FirstOrDefault(f => f.DisplayName == firstParentName);
            if (exGraphFolder == null)
                return false;
            return !rootFolder_filter[exGraphFolder];
        }

        protected override (bool, string) _UploadMsgFile(ExchangeManager uploadClient, string ews_parentUri, string ews_itemURI, FileStream fileStream, Exchange365DBItem res)
        {
            bool isUploaded;
            string itemId;
            // Notes are passed as a MapiMessage in the third argument; every other type is
            // converted, cast to MapiTask and passed in the sixth.
            if (res.type == FileFolderEntityType.EX_Note)
                (isUploaded, itemId) = uploadClient.Upload(ews_parentUri, ews_itemURI, MapiMessage.Load(fileStream), null, null, null);
            else
                (isUploaded, itemId) = uploadClient.Upload(ews_parentUri, ews_itemURI, null, null, null, (MapiTask)MapiMessage.Load(fileStream).ToMapiMessageItem());
            return (isUploaded, itemId);
        }
    }
}
