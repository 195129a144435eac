/*
 * Supplies the EWS-specific restore hooks. It reads the destination mailbox's root folders into a
 * map from folder to include flag, which is then used to exclude items and to choose each item's
 * destination parent folder. Regular mail folders are recreated under the destination path, while
 * items of other folder types go straight into the matching root folder. A .msg file is uploaded
 * as a message first and retried as a task if that upload fails.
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
    public abstract class ExchangeRestoreManager_EWS : Exchange365RestoreManager
    {
        /// <summary>
        /// Root folder to include flag, filled by _BuildRootFolderFilter; must be built before the
        /// other hooks run.
        /// </summary>
        private Dictionary<ExchangeFolderInfo, bool> rootFolder_filter;
        protected ExchangeRestoreManager_EWS(string source_email, string destination_email, 
            ExchangeAccountType destination_accountType, string destinationPath,
            JobIbiFile settings, string className) : base(source_email, destination_email, destination_accountType, destinationPath, settings, className) { }

        protected override void _BuildRootFolderFilter(PlatformManagers.ExchangeManager destinationClient)
        {
            ExchangeEWSManager destinationEWSClient = (ExchangeEWSManager)destinationClient;

            // Only the root folders of the destination mailbox are listed, using the URI for the
            // configured account type.
            IEnumerable<ExchangeFolderInfo> ews_rootFolders = destinationEWSClient.ListFolders(destinationEWSClient.GetMailboxUri(destination_accountType), destination_email);
            rootFolder_filter = _getFoldersMap(ews_rootFolders);
        }
        /// <summary>
        /// Name lists are tested in a fixed order and the first match sets the folder's flag;
        /// folders with no display name or no matching list are always included.
        /// </summary>
        private Dictionary<ExchangeFolderInfo, bool> _getFoldersMap(IEnumerable<ExchangeFolderInfo> ews_rootFolders)
        {
            Dictionary<ExchangeFolderInfo, bool> destinationFoldersMap = new Dictionary<ExchangeFolderInfo, bool>();
            foreach (ExchangeFolderInfo ews_folder in ews_rootFolders)
            {
                if (ews_folder.DisplayName != null && Utils.StringInList(ews_folder.DisplayName, varglobal.inbox_folderNames))
                {
                    destinationFoldersMap[ews_folder] = settings.includeInbox;
                }
                else if (ews_folder.DisplayName != null && Utils.StringInList(ews_folder.DisplayName, varglobal.sentItems_folderNames))
                {
                    destinationFoldersMap[ews_folder] = settings.includeSentItems;
                }
                else if (ews_folder.DisplayName != null && Utils.StringInList(ews_folder.DisplayName, varglobal.outbox_folderNames))
                {
                    destinationFoldersMap[ews_folder] = settings.includeOutbox;
                }
                else if (ews_folder.DisplayName != null && Utils.StringInList(ews_folder.DisplayName, varglobal.drafts_folderNames))
                {
                    destinationFoldersMap[ews_folder] = settings.includeDrafts;
                }
                else if (ews_folder.DisplayName != null && Utils.StringInList(ews_folder.DisplayName, varglobal.deleteItems_folderNames))
                {
                    destinationFoldersMap[ews_folder] = settings.includeDeletedItems;
                }
                else if (ews_folder.DisplayName != null && Utils.StringInList(ews_folder.DisplayName, varglobal.junkEmails_folderNames))
                {
                    destinationFoldersMap[ews_folder] = settings.includeJunkeMails;
                }
                else if (ews_folder.DisplayName != null && Utils.StringInList(ews_folder.DisplayName, varglobal.archive_folderNames))
                {
                    destinationFoldersMap[ews_folder] = settings.includeArchive;
                }
                else if (ews_folder.DisplayName != null && Utils.StringInList(ews_folder.DisplayName, varglobal.calendar_folderNames))
                {
                    destinationFoldersMap[ews_folder] = settings.includeCalendar;
                }
                else if (ews_folder.DisplayName != null && Utils.StringInList(ews_folder.DisplayName, varglobal.contacts_folderNames))
                {
                    destinationFoldersMap[ews_folder] = settings.includeContacts;
                }
                else if (ews_folder.DisplayName != null && Utils.StringInList(ews_folder.DisplayName, varglobal.tasks_folderNames))
                {
                    destinationFoldersMap[ews_folder] = settings.includeTasks;
                }
                else
                {
                    // Unmatched folders, including user-created ones, are never filtered out.
                    destinationFoldersMap[ews_folder] = true;
                }
            }
            return destinationFoldersMap;
        }

        /// <summary>
        /// Returns the destination parent URI, its path and its entity type; a null URI tells the
        /// caller to skip the item.
        /// </summary>
        protected override (string, string, FileFolderEntityType) _GetDestinationInfos(PlatformManagers.ExchangeManager destinationClient, string subPath, string destination_path)
        {
            if (destination_accountType == ExchangeAccountType.Group)
            {
                // For group accounts every item lands under a folder named after the source
                // mailbox.
                subPath = source_email;
            }

            // A root folder matches when its name equals subPath or starts it followed by a
            // backslash, e.g. "Inbox" matches "Inbox\\Projects" but not "InboxOld".
            var correspondingRootFolder = rootFolder_filter.Keys.Where(rootFolder => subPath == rootFolder.DisplayName || subPath.StartsWith(rootFolder.DisplayName + "\\"));
            // With no matching root folder the item is treated as EX_Note; otherwise the type
            // comes from the first match's folder type.
            FileFolderEntityType fileFolderEntityType = correspondingRootFolder.Any() ? Exchange365DBItem.FromExchangeFolderTypeToFileFolderEntityType(correspondingRootFolder.First().FolderType, correspondingRootFolder.First().DisplayName).Item1 : FileFolderEntityType.EX_Note;

            if (fileFolderEntityType == FileFolderEntityType.EX_Note)
            {
                // Mail items are placed below destination_path with a backslash separator, e.g.
                // "Restore" and "Inbox\\Projects" give a path starting with
                // "Restore\\Inbox\\Projects".
                string ews_parentPath = PathManager.CombineWithSeparator("\\", destination_path, subPath);
                string ews_parentURI = destinationClient.GetOrCreateFolder(ews_parentPath);
                if (ews_parentURI == null)
                {
                    // Folder creation failed; Not_Specified with a null URI makes the caller skip
                    // the item.
                    return (null, ews_parentPath, FileFolderEntityType.Not_Specified);
                }
                return (ews_parentURI, ews_parentPath, fileFolderEntityType);
            }
            // Non-mail items use the root folder's URI directly when subPath is exactly that
            // folder; deeper paths are found or created without the destination_path prefix.
            string ews_parentUri = correspondingRootFolder.Any() && correspondingRootFolder.First().DisplayName == subPath ? correspondingRootFolder.First().Uri : destinationClient.GetOrCreateFolder(subPath);
            if (ews_parentUri == null)
            {
                return (null, subPath, FileFolderEntityType.Not_Specified);
            }
            return (ews_parentUri, subPath, fileFolderEntityType);
        }

        protected override bool _IsRootFolderExcluded(string firstParentName)
        {
            // Looks for the name among destination root folders only.
            var f = rootFolder_filter.Keys.FirstOrDefault(folder => folder.DisplayName == firstParentName);
            if (f == null)
            {
                // A name absent from the destination is never excluded.
                return false;
            }

            // Excluded only when the folder's include setting is false.
            return rootFolder_filter[f] == false;
        }

        /// <summary>
        /// Tries the .msg as a message, then on failure reloads it as a task from the start of the
        /// stream and returns that second result.
        /// </summary>
        protected override (bool, string) _UploadMsgFile(PlatformManagers.ExchangeManager uploadClient, string ews_parentUri, string ews_itemURI, FileStream fileStream, Exchange365DBItem res)
        {
            (bool success, string message) = uploadClient.Upload(ews_parentUri, ews_itemURI, mailMessage: MapiMessage.Load(fileStream));
            if (!success)
            {
                // The first Load consumed the stream, so it is rewound before being parsed again.
                fileStream.Seek(0, SeekOrigin.Begin);
                (success, message) = uploadClient.Upload(ews_parentUri, ews_itemURI, mailTask: (MapiTask)MapiMessage.Load(fileStream).ToMapiMessageItem());
            }
            return (success, message);
        }
    }
}
