/*
 * Copies Exchange mailboxes into Unicode PST files, one file per mailbox, for a worker identified
 * by a thread number that picks its own counters and INI section. SaveMailbox impersonates each
 * mailbox and moves any existing PST to an _OLD_ copy. It then walks the folder tree with
 * BackupFolderToPst, optionally adds the archive and public folders, and restores the old copy if
 * anything throws. Folder walks list item URIs and pass them to SaveMapiItemsToPst, which chooses
 * a fetch call by folder type and retries a failed item once through RetrySingleMapiToPst after
 * refreshing the session. Progress, per-thread counters and a LastWrite keep-alive stamp go to
 * varglobal and the INI file as work proceeds.
 */
using Aspose.Email.Clients.Exchange.WebService;
using System;
using System.Threading;
using ixlebex_cloud_backup.service;
using ixlebex_cloud_backup.aspose_helper;
using Aspose.Email.Clients.Exchange;
using Aspose.Email.Mapi;
using ixlebex_cloud_backup.functions;
using Aspose.Email.Storage.Pst;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Security.Policy;
using static Dorletia.EmailMessageParsingFunctions;
using static Dorletia.EmailMessagesStore;
using System.Globalization;
using System.Text.RegularExpressions;
using Dorletia.VCFFunctions;

namespace Dorletia
{
    /// <summary>
    /// Holds no instance state: every member is static and shares progress through varglobal. The
    /// per-thread counters exist only for thread numbers 1, 2 and 3.
    /// </summary>
    public class BackupToPst
    {
        /// <summary>
        /// Rebuilds the same destPath\mailboxName.pst path that SaveMailbox writes and returns that
        /// file's length in bytes. Constructing FileInfo for a missing file does not throw, but
        /// reading Length does; that lands in the catch and yields 0, so 0 covers both an absent
        /// file and an unreadable one.
        /// </summary>
        private static long GetPstSize(int nThread, string destPath, string mailboxName)
        {
            try
            {
                Utility.log("Getting information for file: " + destPath + @"\" + mailboxName + ".pst");
                FileInfo FInfo = new FileInfo(destPath + @"\" + mailboxName + ".pst");
            
            long size = 0;
                if (FInfo != null)
                {
                    Utility.log("File information retrieved successfully.");
                    size = FInfo.Length;
                    Utility.log("Size of " + destPath + @"\" + mailboxName + ".pst :" + size);
                    return size;
                }
                else
                {
                    return 0;
                }
                
            }
            catch (Exception Ex)
            {
                // Each failure is logged as six lines prefixed with T and the thread number. Line
                // breaks in the stack trace and source are replaced by spaces so each entry stays
                // on one log line.
                Utility.log("T" + nThread + " - Error encountered while getting .pst file size for mailbox: " + mailboxName);
                Utility.log("T" + nThread + " - ErrorMessage: " + Ex.Message);
                Utility.log("T" + nThread + " - ErrorCode: " + Ex.HResult);
                Utility.log("T" + nThread + " - HexErrorCode:0x" + Ex.HResult.ToString("X"));
                Utility.log("T" + nThread + " - StackTrace: " + (Ex.StackTrace != null ? Regex.Replace(Ex.StackTrace, @"\r\n?|\n", " ") : ""));
                Utility.log("T" + nThread + " - Source: " + (Ex.Source != null ? Regex.Replace(Ex.Source, @"\r\n?|\n", " ") : ""));
                return 0;
            }
        }
        /// <summary>
        /// Backs up each mailbox in mailboxList in turn with the one service client. A session
        /// refresh deeper in the call chain may replace that client through ref. A failure in one
        /// mailbox is logged, recorded in FailedMailboxes and in the INI file, and the loop goes on
        /// to the next mailbox. Whenever the method returns, it returns true, so callers learn of
        /// failures only through that recorded state.
        /// </summary>
        public static bool SaveMailbox(int nThread, ref IEWSClient service, string destPath, List<string> mailboxList, bool includeArchive, bool includePFold)
        {
            // Clears the thread's processed, total and size counters before the first mailbox; the
            // reset is repeated for every mailbox inside the loop.
            ResetItemCounter(nThread);
            int msgTotalCount = 0;
            foreach (string mailboxName in mailboxList)
            {
                // For destPath D:\bk and mailbox sales these paths are D:\bk\sales.pst and
                // D:\bk\_OLD_sales.pst.
                string destPstPath = destPath + @"\" + mailboxName + ".pst";
                string PstPathOldFile = destPath + @"\" + "_OLD_" + mailboxName + ".pst";
                // Becomes true only once an existing PST has been renamed to the _OLD_ path. Both
                // the success and failure paths use it to know that an old copy exists to delete
                // or to restore.
                bool isNewFile = false;

                try
                {

                    Utility.log("Thread " + nThread + " will backup mailbox: " + mailboxName);
                    Utility.log("Thread " + nThread + " - Impersonating mailbox...");
                    // Every later EWS call in this iteration acts on behalf of this mailbox, which
                    // is addressed by its primary SMTP address.
                    service.ImpersonateUser(Aspose.Email.Clients.Exchange.WebService.ItemChoice.PrimarySmtpAddress, mailboxName);
                    Utility.log("Thread " + nThread + " - Impersonation done successfully.");

                    // These global and per-thread counters start from zero for each mailbox, so
                    // the counts gathered below cover only the mailbox being saved.
                    varglobal.total_email_items = 0;
                    varglobal.total_items = 0;
                    ResetItemCounter(nThread);
                    // Resets this thread's INI section, so a reader of PROGRESSn sees 0 percent
                    // and the new mailbox name.
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "progress", "0");
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "current_mailbox", mailboxName);

                    // An action of AB in the STATUS section requests an abort. The check runs
                    // before the existing PST is renamed, so isNewFile is still false and the
                    // catch below neither deletes nor restores files. That catch swallows the
                    // exception and the loop moves on. Every remaining mailbox then hits the same
                    // check while the action stays AB, and each is marked False.
                    if (varglobal.ini.IniReadValue("STATUS", "action", "") == "AB")
                    {
                        varglobal.ini.IniWriteValue("STATUS", "Result", "A");
                        varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                        Utility.log("Abort was called by the user. Now will exit from the backup function.");
                        varglobal.ini.IniWriteValue("STATUS", "Result", "A");
                        varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                        throw new Exception("ABORT");
                    }
                    // An earlier _OLD_ file is deleted first because File.Move throws when its
                    // target already exists. The current PST then becomes the _OLD_ copy, which
                    // frees the path for the fresh file created below.
                    if (File.Exists(destPstPath))
                    {
                        if (File.Exists(PstPathOldFile))
                        {
                            Utility.log("Deleting previous _old file...");
                            File.Delete(PstPathOldFile);
                            Utility.log("Previous _old file deleted successfully.");
                        }
                        File.Move(destPstPath, PstPathOldFile);
                        isNewFile = true;
                    }
                    
                    long pstSize;

                    // Create a PST file.
                    using (PersonalStorage pst = PersonalStorage.Create(destPath + @"\" + mailboxName + ".pst", FileFormatVersion.Unicode))
                    {
                        // Create a root folder
                        Aspose.Email.Storage.Pst.FolderInfo rootFolder = pst.RootFolder.AddSubFolder("Backup" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        // The walk starts from the impersonated mailbox's root URI. Its subfolders
                        // are created under the Backup folder made above, whose name is Backup
                        // followed by a 14-digit UTC yyyyMMddHHmmss stamp.
                        string uri = service.GetMailboxInfo().RootUri;

                        #region BackupFolderToPSTCode
                        // create_empty_folders is passed as true, but BackupFolderToPst only
                        // forwards it to its recursive calls. A PST folder is created for every
                        // listed subfolder, including empty ones.
                        BackupFolderToPst(ref service, pst, nThread, rootFolder.EntryIdString, uri, mailboxName, true);
                        #endregion


                        #region Backup archive mailbox
                        // Archive content goes into a separate ArchiveMailbox folder at the PST
                        // root, beside the Backup folder rather than inside it.
                        if (includeArchive)
                        {
                            // GetArchiveMailbox may replace service through ref after a session
                            // refresh, so the GetFolderInfo call below uses the possibly new
                            // client.
                            if (GetArchiveMailbox(ref service, mailboxName, nThread) != null)
                            {
                                // The archive walk starts from the ArchiveMsgFolderRoot folder,
                                // not from the ArchiveRoot folder probed by GetArchiveMailbox.
                                var archiveMailbox = service.GetFolderInfo("ArchiveMsgFolderRoot");
                                var archiveMailboxfolder = pst.RootFolder.AddSubFolder("ArchiveMailbox");

                                BackupFolderToPst(ref service, pst, nThread, archiveMailboxfolder.EntryIdString, archiveMailbox.Uri, mailboxName, true);
                            }
                            else
                            {
                                Utility.log("No archive mailbox found for the mailbox: " + mailboxName);
                            }
                        }
                        #endregion
                        #region backup public folders
                        // Public-folder errors are caught here so they do not fail the mailbox:
                        // the PST still counts as saved and the _OLD_ copy is still deleted
                        // afterwards.
                        if (includePFold)
                        {
                            try
                            {
                                BackupPublicFolderToPst(ref service, pst, nThread, rootFolder.EntryIdString, mailboxName, true);
                            }
                            catch (Exception pe)
                            {
                                Utility.log("T" + nThread + " - Error in backing up PublicFolders for the mailbox " + mailboxName);
                                Utility.log("T" + nThread + " - ErrorMessage: " + pe.Message);
                                Utility.log("T" + nThread + " - ErrorCode: " + pe.HResult);
                                Utility.log("T" + nThread + " - HexErrorCode:0x" + pe.HResult.ToString("X"));
                                Utility.log("T" + nThread + " - StackTrace: " + (pe.StackTrace != null ? Regex.Replace(pe.StackTrace, @"\r\n?|\n", " ") : ""));
                                Utility.log("T" + nThread + " - Source: " + (pe.Source != null ? Regex.Replace(pe.Source, @"\r\n?|\n", " ") : ""));
                            }
                        }
                        #endregion

                    }

                    ReturnMboxSizeByThread(nThread);
                    // This runs after the using block, so the PST has been disposed and its file
                    // closed before its size is read. The item total is the thread's counter of
                    // stored items, which rises once per saved item and once per successful retry.
                    msgTotalCount = ReturnMboxTotalItemsByThread(nThread);
                    pstSize = GetPstSize(nThread, destPath, mailboxName);

                    // Records the result as True|items|bytes, for example True|250|1048576 for 250
                    // stored items in a 1 MiB file. A failed mailbox gets False in the catch
                    // below.
                    varglobal.ini.IniWriteValue("MAILBOXES", mailboxName, "True" + "|" + msgTotalCount.ToString() + "|" + pstSize.ToString());

                    // The new PST is complete here, so the _OLD_ copy is no longer needed. A
                    // failure to delete it is only logged and does not mark the mailbox as failed.
                    if (isNewFile)
                    {
                        try
                        {
                            if(File.Exists(PstPathOldFile))
                            {
                                Utility.log("T" + nThread + " - Deleting old file: " + PstPathOldFile);
                                File.Delete(PstPathOldFile);
                                Utility.log("T" + nThread + " - Old file deleted successfully.");
                            }
                            
                        }
                        catch (Exception Ex)
                        {
                            Utility.log("T" + nThread + " - Error in deleting old file: " + PstPathOldFile);
                            Utility.log("T" + nThread + " - ErrorMessage: " + Ex.Message);
                            Utility.log("T" + nThread + " - ErrorCode: " + Ex.HResult);
                            Utility.log("T" + nThread + " - HexErrorCode:0x" + Ex.HResult.ToString("X"));
                            Utility.log("T" + nThread + " - StackTrace: " + (Ex.StackTrace != null ? Regex.Replace(Ex.StackTrace, @"\r\n?|\n", " ") : ""));
                            Utility.log("T" + nThread + " - Source: " + (Ex.Source != null ? Regex.Replace(Ex.Source, @"\r\n?|\n", " ") : ""));
                        }
                    }
                      
                }

                catch (Exception e)
                {
                    // Any exception from impersonation, the abort check, rotation, PST writing or
                    // the folder walk ends this mailbox. Its bar is set to 100, it is recorded as
                    // False, and it is added to FailedMailboxes.
                    Utility.log("T" + nThread + " - Error encountered while backing up mailbox: " + mailboxName);
                    Utility.log("T" + nThread + " - ErrorMessage: " + e.Message);
                    Utility.log("T" + nThread + " - ErrorCode: " + e.HResult);
                    Utility.log("T" + nThread + " - HexErrorCode:0x" + e.HResult.ToString("X"));
                    Utility.log("T" + nThread + " - StackTrace: " + (e.StackTrace != null ? Regex.Replace(e.StackTrace, @"\r\n?|\n", " ") : ""));
                    Utility.log("T" + nThread + " - Source: " + (e.Source != null ? Regex.Replace(e.Source, @"\r\n?|\n", " ") : ""));
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "progress", "100");
                    varglobal.ini.IniWriteValue("MAILBOXES", mailboxName, "False");
                    varglobal.FailedMailboxes.Add(mailboxName);
                    // When an old copy was moved aside, the partial new PST is removed and the
                    // _OLD_ file is moved back, which restores the previous backup. The using
                    // block has already disposed the PST by the time this catch runs, so the file
                    // can be deleted.
                    if (isNewFile)
                    {
                        if (File.Exists(destPstPath))
                        {
                            Utility.log("T" + nThread + " - Deleting new that gave error: " + destPstPath);
                            File.Delete(destPstPath);
                            Utility.log("T" + nThread + " - New file deleted successfully.");
                        }
                            
                        File.Move(PstPathOldFile, destPstPath);
                    }
                }
            }
            return true;
        }


        /// <summary>
        /// Probes the ArchiveRoot folder. It returns that folder's info when listing it yields no
        /// items, and null when the listing yields any. The caller treats a non-null result as an
        /// archive being present. An exception leads to one retry after a 10-second pause, with a
        /// fresh session from RefreshSessionRef that replaces service through ref; a second
        /// exception returns null.
        /// </summary>
        private static ExchangeFolderInfo GetArchiveMailbox(ref IEWSClient service, string mailboxName, int nThread)
        {
            int retryCount = 0;
            while (true)
            {
                try
                {
                    ExchangeFolderInfo archiveFolderInfo = service.GetFolderInfo("ArchiveRoot");
                    var archiveFolderList = service.ListItems("ArchiveRoot");
                    if (archiveFolderList.Length == 0)
                    {
                        return archiveFolderInfo;
                    }
                    else
                    {
                        return null;
                    }
                    
                }
                catch (Exception archiveListExcep)
                {
                    Utility.log("Error occurred while listing archive root items");
                    Utility.log("Error Message: " + archiveListExcep.Message);
                    Utility.log("Error StackTrace: " + archiveListExcep.StackTrace);
                    Utility.log("Hex ErrorCode:0x" + archiveListExcep.HResult.ToString("X"));
                    if (retryCount < 1)
                    {
                        retryCount++;
                        Utility.log("T" + nThread + " - Session will be refreshed for thread no." + nThread);
                        System.Threading.Thread.Sleep(10000);
                        // The old client is disposed before RefreshSessionRef hands back a new one
                        // in its place through the out argument.
                        service.Dispose();
                        MailboxFunctions.RefreshSessionRef(mailboxName, out service);
                        continue;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            
        }
        /// <summary>
        /// Recursively mirrors the subfolders of the Exchange folder at folder_id into the PST
        /// folder whose entry id is pstFolderEntryId. For each subfolder it copies the items and
        /// then descends into it. Only subfolders are processed, never the items of folder_id
        /// itself. service is passed by ref because session refreshes here replace the thread's
        /// client, and the caller must continue with the new one.
        /// </summary>
        private static void BackupFolderToPst(ref IEWSClient service, PersonalStorage pstFile, int nThread, string pstFolderEntryId, string folder_id, string MboxName, bool create_empty_folders)
        {
            // LastWrite holds a UTC yyyyMMddHHmmss stamp that is rewritten throughout the walk, so
            // it acts as a keep-alive showing that the thread is still working.
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            // get the sub folders of the destination folder
            string folder_uri = folder_id;
            // Starts as an empty collection. If listing fails twice, the loop below runs zero
            // times and this folder's subtree is skipped without ending the mailbox.
            ExchangeFolderInfoCollection subFolderCollection = new ExchangeFolderInfoCollection();
            int listRetryCount = 0;
            // Allows one retry. The first failure waits 30 seconds, disposes the client, refreshes
            // the session for this thread and mailbox, and takes the thread's new client from
            // SaveItemThread. A second failure breaks out with the empty collection.
            while (true)
            {
                try
                {
                    subFolderCollection = service.ListSubFolders(folder_uri);
                    subFolderCollection.OrderBy(sf => sf.Uri);
                }

                catch (Exception listError)
                {
                    Utility.log("T" + nThread + " - Error occurred while listing subfolders of current folder: " + folder_uri);
                    Utility.log("T" + nThread + " - Error Message: " + listError.Message);
                    Utility.log("T" + nThread + " - Error StackTrace: " + listError.StackTrace);
                    Utility.log("T" + nThread + " - Hex ErrorCode:0x" + listError.HResult.ToString("X"));
                    if (listRetryCount < 1)
                    {
                        listRetryCount++;
                        Utility.log("T" + nThread + " - Session will be refreshed for thread no." + nThread);
                        System.Threading.Thread.Sleep(30000);
                        service.Dispose();
                        // RefreshSession works by thread number and mailbox, so the replacement
                        // client has to be read back from SaveItemThread for this thread.
                        MailboxFunctions.RefreshSession(nThread, MboxName);
                        service = SaveItemThread.AssignEWSClientToThread(nThread);
                        continue;
                    }

                    break;
                }
                // Reached after a successful listing; the loop exists only to allow the single
                // continue above.
                break;

            }

            // parse folders and create corresponding ones in pst file
            foreach (ExchangeFolderInfo folderInfo in subFolderCollection)
            {
                // Recursion levels pass entry ids rather than FolderInfo objects. The parent is
                // looked up again by id in the PST before each AddSubFolder.
                Aspose.Email.Storage.Pst.FolderInfo pstFolderInfo = null;
                
                // A creation failure is retried once with _BKP_ and a UTC stamp appended to the
                // name, giving Inbox_BKP_ followed by 14 digits for a folder named Inbox. If that
                // second attempt also throws, it is not caught here and propagates out of this
                // method.
                try {
                    pstFolderInfo = pstFile.GetFolderById(pstFolderEntryId).AddSubFolder(folderInfo.DisplayName, folderInfo.FolderClass);
                }
                catch (Exception crtfld) {
                    Utility.log("T" + nThread + " - Error in creating folder: " + folderInfo.DisplayName + " - Ixlebex will try again now.");
                    Utility.log("T" + nThread + " - ErrorMessage: " + crtfld.Message);
                    Utility.log("T" + nThread + " - ErrorCode: " + crtfld.HResult);
                    pstFolderInfo = pstFile.GetFolderById(pstFolderEntryId).AddSubFolder(folderInfo.DisplayName + "_BKP_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"), folderInfo.FolderClass);
                }

                string currentFolderPstEntryId = "";
                // Covers AddSubFolder returning null; the folder and its whole subtree are then
                // skipped.
                if (pstFolderInfo != null)
                {
                    currentFolderPstEntryId = pstFolderInfo.EntryIdString;
                }
                else
                {
                    Utility.log("T" + nThread + " - Skipping folder: " + folderInfo.DisplayName + " due to error in creating folder inside .pst file.");
                    continue;
                }
                
                Utility.log("T" + nThread + " - Mailbox: " + MboxName + " - Searching inside folder: " + folderInfo.DisplayName);

                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                // The counts come from the folder info returned by the listing, not from a fresh
                // query, and they select one of the three cases below. TotalCount also becomes the
                // denominator for the progress percentage.
                int childFolderCount = folderInfo.ChildFolderCount;
                int emailCount = folderInfo.TotalCount;
                string sanitizedDisplayName = Utility.RemoveSpecialCharacters(folderInfo.DisplayName);

                // folder_progress is a single global shared by all threads; its value is copied
                // into this thread's PROGRESSn section. The folder name is stripped of special
                // characters before being written to the INI file.
                varglobal.folder_progress = 0;
                varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "progress", varglobal.folder_progress.ToString());
                varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "current_folder", sanitizedDisplayName);
                varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "total_items", emailCount.ToString());

                // A folder with neither items nor subfolders keeps its empty PST folder and needs
                // no further work.
                if (emailCount == 0 && childFolderCount == 0)
                {
                    Utility.log("T" + nThread + " - No Items and Folders found inside folder " + folderInfo.DisplayName);
                }
                else if (emailCount == 0 && childFolderCount != 0)
                {
                    // The folder has only subfolders, so the walk recurses with this folder's new
                    // PST entry id as the parent.
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "total_items", emailCount.ToString());
                    Utility.log("T" + nThread + " - Checking for further folders inside folder " + folderInfo.DisplayName);
                    BackupFolderToPst(ref service, pstFile, nThread, currentFolderPstEntryId, folderInfo.Uri, MboxName, create_empty_folders);
                }
                
                else if (emailCount != 0)
                {
                    // The folder has items, so the global and per-thread processed counts are
                    // reset and the percentage starts from zero for this folder. The thread's
                    // stored-item total is left alone and keeps accumulating across the mailbox.
                    varglobal.processed_items = 0;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "processed_items", varglobal.processed_items.ToString());
                    ResetProcessedItems(nThread);
                    // Listing and saving share one retry. Per-item failures are handled inside
                    // SaveMapiItemsToPst, so this catch sees ListItems failures or errors that
                    // escape the save. The 120-second wait is skipped for HResults in
                    // noRefreshErrorList, but the session is refreshed either way. A second
                    // failure skips this folder's items, and its subfolders are still visited.
                    int retryCount = 0;
                    while (true)
                    {
                        try
                        {
                            // ListItems yields the folder's item URIs, which are copied into a
                            // list and saved one at a time.
                            List<string> subFolderItems = service.ListItems(folderInfo.Uri).ToList();

                            // The folder class and display name decide how each item is fetched;
                            // see GetFolderType.
                            var folderType = GetFolderType(folderInfo.FolderClass, folderInfo.DisplayName);
                            SaveMapiItemsToPst(nThread, ref service, subFolderItems, pstFolderInfo, pstFile, MboxName, emailCount, folderType);
                            break;
                        }
                        catch (Exception Ex)
                        {
                            Utility.log("T" + nThread + " - Error occurred while listing items of folder " + folderInfo.DisplayName);
                            Utility.log("T" + nThread + " - Error Message: " + Ex.Message);
                            Utility.log("T" + nThread + " - Error StackTrace: " + Ex.StackTrace);
                            Utility.log("T" + nThread + " - Hex ErrorCode:0x" + Ex.HResult.ToString("X"));
                            if (retryCount < 1)
                            {
                                retryCount++;
                                if (!varglobal.noRefreshErrorList.Contains(Ex.HResult))
                                {
                                    Utility.log("T" + nThread + " - Session will be refreshed now for thread no." + nThread);
                                    System.Threading.Thread.Sleep(120000);
                                }
                                service.Dispose();
                                MailboxFunctions.RefreshSession(nThread, MboxName);
                                service = SaveItemThread.AssignEWSClientToThread(nThread);
                                continue;
                                 
                            }
                            else
                            {
                                Utility.log("T" + nThread + " - Folder skipped due to error: " + folderInfo.DisplayName);
                                break;
                            }
                        }

                    }

                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    // Subfolders are visited after the items, whatever ChildFolderCount says. With
                    // no subfolders this call lists nothing and only sets the progress to 100.
                    BackupFolderToPst(ref service, pstFile, nThread, currentFolderPstEntryId, folderInfo.Uri, MboxName, create_empty_folders);
                }

           




            }
            // Marks this level of the walk as finished. Each nested call writes 100 too as it
            // completes, so the value reflects the most recently finished level.
            varglobal.folder_progress = 100;
            varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "progress", varglobal.folder_progress.ToString());
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
        }
       
        /// <summary>
        /// Saves a list of message infos into currentFolder, choosing the action by
        /// MessageInfoType. Meetings, appointments, meeting requests and non-delivery reports are
        /// fetched and added; any other type falls through the switch with nothing added. Progress
        /// and the thread's total still advance for every item that does not throw. A failing item
        /// gets one retry through RetrySingleItemToPst, and items that fail again are recorded by
        /// subject in FailedItemsByMailbox.
        /// </summary>
        public static bool SaveItemsToPst(int nThread, IEWSClient service, List<ExchangeMessageInfo> messageInfoList, Aspose.Email.Storage.Pst.FolderInfo currentFolder, PersonalStorage pst, string mailboxName, int f_totalcount)
        {
            string currentFolderPstEntryId = currentFolder.EntryIdString;
            int itemCount = 0;
            foreach (ExchangeMessageInfo messageInfo in messageInfoList)
            {

                try
                {
                    { varglobal.T_status[nThread - 1] = true; }
                    // T_status is indexed by thread number minus one, so thread 1 uses slot 0. It
                    // is true while items are being processed and is cleared after the loop.
                    // CheckForAbort is consulted before each item.
                    SaveItemThread.CheckForAbort();
                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    switch (messageInfo.MessageInfoType)
                    {
                        case MessageInfoType.Meeting:
                            // send LastWrite status keep-alive
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            // FetchItem's result is converted with as, so a result that is not a
                            // MapiMessage reaches AddMessage as null.
                            MapiMessage Meetingmessage = service.FetchItem(messageInfo.UniqueUri) as MapiMessage;
                            currentFolder.AddMessage(Meetingmessage);
                            break;
                        case MessageInfoType.Appointment:
                            // send LastWrite status keep-alive
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            MapiMessage Appointmentmessage = service.FetchItem(messageInfo.UniqueUri) as MapiMessage;
                            currentFolder.AddMessage(Appointmentmessage);
                            break;
                        case MessageInfoType.MeetingRequest:
                            // send LastWrite status keep-alive
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            MapiMessage Requestmessage = service.FetchItem(messageInfo.UniqueUri) as MapiMessage;
                            currentFolder.AddMessage(Requestmessage);
                            break;
                        case MessageInfoType.NotDelivered:
                            // send LastWrite status keep-alive
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            MapiMessage NonDeliveryrequest = service.FetchItem(messageInfo.UniqueUri) as MapiMessage;
                            currentFolder.AddMessage(NonDeliveryrequest);
                            break;
                    }

                    // Besides the count and percentage, UpdateThreadProgress adds this item's Size
                    // to the thread's mailbox size.
                    UpdateThreadProgress(nThread, f_totalcount, messageInfo);
                    IncrementTotalItems(nThread);
                    itemCount++;
                }
                catch (Exception pstAddExcep)
                {
                    // After logging, the item gets one retry with a refreshed session. On success
                    // the item is counted; on failure its subject is recorded, with a null subject
                    // stored as an empty string.
                    Utility.log("T" + nThread + " - Error encountered while loading items properties.");
                    Utility.log("T" + nThread + " - ErrorMessage: " + pstAddExcep.Message);
                    Utility.log("T" + nThread + " - ErrorCode: " + pstAddExcep.HResult);
                    Utility.log("T" + nThread + " - HexErrorCode:0x" + pstAddExcep.HResult.ToString("X"));

                    if (!RetrySingleItemToPst(nThread, service, messageInfo, currentFolder, pst, mailboxName, f_totalcount, pstAddExcep.HResult))
                    {
                        Utility.log("T" + nThread + " - Item skipped due to error. Item Uri: " + messageInfo.UniqueUri);
                        if (!varglobal.FailedItemsByMailbox.ContainsKey(mailboxName))
                        {
                            varglobal.FailedItemsByMailbox.Add(mailboxName, new List<string> { ((MessageInfoBase)messageInfo).Subject != null ? ((MessageInfoBase)messageInfo).Subject : "" });
                        }
                        else
                        {
                            varglobal.FailedItemsByMailbox[mailboxName].Add(((MessageInfoBase)messageInfo).Subject != null ? ((MessageInfoBase)messageInfo).Subject : "");
                        }
                    }
                    else
                    {
                        Utility.log("T" + nThread + " - Item was successfully retrieved at second attempt.");
                        IncrementTotalItems(nThread);
                    }
                    // RetrySingleItemToPst receives service by value and replaces only its own
                    // copy, so the refreshed client is fetched again here for the remaining items.
                    service = SaveItemThread.AssignEWSClientToThread(nThread);
                    // Progress advances for failed items too, so the folder's count reaches its
                    // listed total even when items are skipped.
                    UpdateThreadProgress(nThread, f_totalcount, messageInfo);
                    itemCount++;
                }


            }
            varglobal.T_status[nThread - 1] = false;
            return true;
        }

        /// <summary>
        /// Makes a second attempt at one item from SaveItemsToPst after a session refresh. It
        /// returns true when the save throws nothing, and false after logging otherwise. The
        /// 60-second wait is skipped for HResults in noRefreshErrorList, but the client is disposed
        /// and replaced in every case that reaches the try.
        /// </summary>
        public static bool RetrySingleItemToPst(int nThread, IEWSClient service, ExchangeMessageInfo msgInfo, Aspose.Email.Storage.Pst.FolderInfo currentFolder, PersonalStorage pst, string mailboxName, int f_totalcount, int errorCode)
        {

            if (!varglobal.noRefreshErrorList.Contains(errorCode))
            {
                Utility.log("T" + nThread + " - Session will be refreshed now for thread no." + nThread);
                System.Threading.Thread.Sleep(60000);
            }
            

            service.Dispose();
            MailboxFunctions.RefreshSession(nThread, mailboxName);
            service = SaveItemThread.AssignEWSClientToThread(nThread);

            varglobal.T_status[nThread - 1] = true;
            string currentFolderPstEntryId = currentFolder.EntryIdString;

            // send LastWrite status keep-alive
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

            try
            {
                switch (msgInfo.MessageInfoType)
                {
                    case MessageInfoType.Meeting:
                        // send LastWrite status keep-alive
                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        // Meetings are retried through a .msg file on disk instead of FetchItem.
                        // The file name carries the thread number as a prefix, such as
                        // 2tempMsg.msg for thread 2, so threads write separate files. Each thread
                        // reuses its own file for every retry.
                        service.SaveMessage(msgInfo.UniqueUri, varglobal.tempFolder + "\\" + nThread.ToString() + "tempMsg.msg");
                        MapiMessage Meetingmessage = MapiMessage.FromMailMessage(varglobal.tempFolder + "\\" + nThread.ToString() + "tempMsg.msg");
                        // The target folder is looked up again by entry id in the PST before the
                        // message is added.
                        currentFolder = pst.GetFolderById(currentFolderPstEntryId);
                        currentFolder.AddMessage(Meetingmessage);
                        break;
                    case MessageInfoType.Appointment:
                        // send LastWrite status keep-alive
                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        MapiMessage Appointmentmessage = service.FetchItem(msgInfo.UniqueUri) as MapiMessage;
                        currentFolder = pst.GetFolderById(currentFolderPstEntryId);
                        currentFolder.AddMessage(Appointmentmessage);
                        break;
                    case MessageInfoType.MeetingRequest:
                        // send LastWrite status keep-alive
                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        MapiMessage Requestmessage = service.FetchItem(msgInfo.UniqueUri) as MapiMessage;
                        currentFolder = pst.GetFolderById(currentFolderPstEntryId);
                        currentFolder.AddMessage(Requestmessage);
                        break;
                    case MessageInfoType.NotDelivered:
                        // send LastWrite status keep-alive
                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        // Non-delivery reports are written to tempPost.msg in the same temp
                        // folder; this name has no thread prefix.
                        service.SaveMessage(msgInfo.UniqueUri, varglobal.tempFolder + "\\tempPost.msg");
                        MapiMessage NonDeliveryrequest = MapiMessage.FromMailMessage(varglobal.tempFolder + "\\tempPost.msg");
                        currentFolder = pst.GetFolderById(currentFolderPstEntryId);
                        currentFolder.AddMessage(NonDeliveryrequest);
                        break;
                }

                return true;

            }
            catch (Exception e)
            {
                Utility.log("T" + nThread + " - Error while retrying to save item.");
                Utility.log("T" + nThread + " - ErrorMessagge: " + e.Message);
                Utility.log("T" + nThread + " - ErrorCode: " + e.HResult);
                Utility.log("T" + nThread + " - HexErrorCode:0x" + e.HResult.ToString("X"));
                return false;
            }
        }

        /// <summary>
        /// Advances this thread's counters for one item. It adds one to the processed count and the
        /// item's Size to the mailbox size, and computes the percentage as processed*100/totalCount
        /// in integer arithmetic, writing the count and percentage to PROGRESSn. For 7 of 30 items
        /// it writes 23. A thread number other than 1, 2 or 3 matches no case and changes nothing.
        /// totalCount must be nonzero, because the division would throw otherwise.
        /// </summary>
        public static void UpdateThreadProgress(int nThread, int totalCount, ExchangeMessageInfo messageInfo)
        {
            switch (nThread)
            {
                case 1:
                    varglobal.T1_processed_items++;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "processed_items", varglobal.T1_processed_items.ToString());
                    varglobal.T1_current_mailbox_size = varglobal.T1_current_mailbox_size + messageInfo.Size;
                    // If the folder gained items after it was counted, the processed count can
                    // pass totalCount and the percentage goes above 100; 31 of 30 gives 103.
                    varglobal.T1_folder_progress = (varglobal.T1_processed_items * 100) / totalCount;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "progress", varglobal.T1_folder_progress.ToString());
                    break;
                case 2:
                    varglobal.T2_processed_items++;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "processed_items", varglobal.T2_processed_items.ToString());
                    varglobal.T2_current_mailbox_size = varglobal.T2_current_mailbox_size + messageInfo.Size;
                    varglobal.T2_folder_progress = (varglobal.T2_processed_items * 100) / totalCount;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "progress", varglobal.T2_folder_progress.ToString());
                    break;
                case 3:
                    varglobal.T3_processed_items++;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "processed_items", varglobal.T3_processed_items.ToString());
                    varglobal.T3_current_mailbox_size = varglobal.T3_current_mailbox_size + messageInfo.Size;
                    varglobal.T3_folder_progress = (varglobal.T3_processed_items * 100) / totalCount;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "progress", varglobal.T3_folder_progress.ToString());
                    break;
            }
        }
        /// <summary>
        /// Zeroes one thread's processed count, stored-item total and accumulated size; thread
        /// numbers outside 1 to 3 are ignored.
        /// </summary>
        private static void ResetItemCounter(int nThread)
        {
            switch (nThread)
            {
                case 1:
                    varglobal.T1_processed_items = 0;
                    varglobal.T1_total_items = 0;
                    varglobal.T1_current_mailbox_size = 0;
                    break;
                case 2:
                    varglobal.T2_processed_items = 0;
                    varglobal.T2_total_items = 0;
                    varglobal.T2_current_mailbox_size = 0;
                    break;
                case 3:
                    varglobal.T3_processed_items = 0;
                    varglobal.T3_total_items = 0;
                    varglobal.T3_current_mailbox_size = 0;
                    break;
            }
        }
        /// <summary>
        /// Zeroes only the processed count and leaves the mailbox-wide total and size intact; it
        /// runs when a folder with items begins.
        /// </summary>
        internal static void ResetProcessedItems(int nThread)
        {
            switch (nThread)
            {
                case 1:
                    varglobal.T1_processed_items = 0;
                    break;
                case 2:
                    varglobal.T2_processed_items = 0;
                    break;
                case 3:
                    varglobal.T3_processed_items = 0;
                    break;
            }
        }
        /// <summary>
        /// Counts one stored item toward the mailbox total that SaveMailbox later writes to the
        /// MAILBOXES section.
        /// </summary>
        private static void IncrementTotalItems(int nThread)
        {
            switch (nThread)
            {
                case 1:
                    varglobal.T1_total_items++;
                    break;
                case 2:
                    varglobal.T2_total_items++;
                    break;
                case 3:
                    varglobal.T3_total_items++;
                    break;
            }
        }

        /// <summary>
        /// Returns the thread's accumulated item size, or 0 for a thread number outside 1 to 3.
        /// </summary>
        private static long ReturnMboxSizeByThread(int nThread)
        {
            switch (nThread)
            {
                case 1:
                    return varglobal.T1_current_mailbox_size;
                case 2:
                    return varglobal.T2_current_mailbox_size;
                case 3:
                    return varglobal.T3_current_mailbox_size;
                default:
                    return 0;
            } 
        }
        /// <summary>
        /// Returns the thread's stored-item count for the current mailbox, or 0 for a thread number
        /// outside 1 to 3.
        /// </summary>
        private static int ReturnMboxTotalItemsByThread(int nThread)
        {
            switch (nThread)
            {
                case 1:
                    return varglobal.T1_total_items;
                case 2:
                    return varglobal.T2_total_items;
                case 3:
                    return varglobal.T3_total_items;
                default:
                    return 0;
            }
        }
        /// <summary>
        /// Performs the same percentage step as UpdateThreadProgress but adds no size, since items
        /// here are plain URIs without size information. For example, 15 processed of a totalCount
        /// of 60 writes 25.
        /// </summary>
        public static void UpdateProgressMapi(int nThread, int totalCount)
        {
            switch (nThread)
            {
                case 1:
                    varglobal.T1_processed_items++;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "processed_items", varglobal.T1_processed_items.ToString());
                    varglobal.T1_folder_progress = (varglobal.T1_processed_items * 100) / totalCount;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "progress", varglobal.T1_folder_progress.ToString());
                    break;
                case 2:
                    varglobal.T2_processed_items++;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "processed_items", varglobal.T2_processed_items.ToString());
                    varglobal.T2_folder_progress = (varglobal.T2_processed_items * 100) / totalCount;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "progress", varglobal.T2_folder_progress.ToString());
                    break;
                case 3:
                    varglobal.T3_processed_items++;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "processed_items", varglobal.T3_processed_items.ToString());
                    varglobal.T3_folder_progress = (varglobal.T3_processed_items * 100) / totalCount;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "progress", varglobal.T3_folder_progress.ToString());
                    break;
            }
        }

        /// <summary>
        /// SaveMapiItemsToPst binds to this overload for an item that failed once. It refreshes the
        /// thread's session, hands the new client back through ref, and repeats the first attempt's
        /// folder-type dispatch. It returns true when the second save throws nothing and false
        /// after logging, and the caller then counts or records the item.
        /// </summary>
        public static bool RetrySingleMapiToPst(int nThread, ref IEWSClient service, string msgUri, Aspose.Email.Storage.Pst.FolderInfo currentFolder, PersonalStorage pst, string mailboxName, int f_totalcount, ExchangeFolderType folderType, int errorCode)
        {

            Utility.log("T" + nThread + " - Session will be refreshed now for thread no." + nThread);
            // The 60-second pause is skipped for HResults listed in noRefreshErrorList; the
            // refresh below runs in both cases.
            if (!varglobal.noRefreshErrorList.Contains(errorCode) )
            {
                System.Threading.Thread.Sleep(60000);
            }
            service.Dispose();
            MailboxFunctions.RefreshSession(nThread, mailboxName);
            service = SaveItemThread.AssignEWSClientToThread(nThread);
            
            // Marks the thread busy again; SaveMapiItemsToPst clears the flag once its loop ends.
            varglobal.T_status[nThread - 1] = true;
            string currentFolderPstEntryId = currentFolder.EntryIdString;

            // send LastWrite status keep-alive
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

            try
            {
                switch (folderType)
                {
                    case ExchangeFolderType.Inbox:
                        // send LastWrite status keep-alive
                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        varglobal.total_items++;
                        varglobal.total_email_items++;
                        addMessageIntoFolder(service, msgUri, currentFolder);
                        break;


                    case ExchangeFolderType.Calendar:
                        // send LastWrite status keep-alive
                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        varglobal.total_items++;
                        // The calendar fetch takes an array of URIs, so a single-element array is
                        // passed and its first result is added.
                        IList<MapiCalendar> calItem = service.FetchMapiCalendar(new string[] { msgUri });
                        currentFolder.AddMapiMessageItem(calItem[0]);
                        break;

                    case ExchangeFolderType.Contact:
                        // send LastWrite status keep-alive
                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        varglobal.total_items++;
                        MapiContact contact = (MapiContact)service.GetContact(msgUri);
                        currentFolder.AddMapiMessageItem(contact);
                        break;

                    case ExchangeFolderType.Tasks:
                        // send LastWrite status keep-alive
                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                        varglobal.total_items++;

                        // Uses the same per-thread temp-file route for tasks as
                        // SaveMapiItemsToPst.
                        IList<MapiTask> task = service.FetchMapiTasks(new List<string>(new string[] { msgUri }));
                        task[0].Save(varglobal.tempFolder + "\\" + nThread.ToString() + "tempTask.msg", Aspose.Email.Mapi.TaskSaveFormat.MicrosoftOutlook);
                        currentFolder.AddFile(varglobal.tempFolder + "\\" + nThread.ToString() + "tempTask.msg", task[0].MessageClass);
                        break;

                    default:
                        // send LastWrite status keep-alive
                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        varglobal.total_items++;
                        addMessageIntoFolder(service, msgUri, currentFolder);
                        break;
                }

                return true;

            }
            catch (Exception e)
            {
                Utility.log("T" + nThread + " - Error while retrying to save item.");
                Utility.log("T" + nThread + " - ErrorMessagge: " + e.Message);
                Utility.log("T" + nThread + " - ErrorCode: " + e.HResult);
                Utility.log("T" + nThread + " - HexErrorCode:0x" + e.HResult.ToString("X"));
                return false;
            }
        }

        /// <summary>
        /// Adds each top-level public folder as a subfolder of the PST folder pstFolderEntryId,
        /// copies its items, and then walks its subfolders with BackupFolderToPst. The folder list
        /// comes from the global varglobal.service client; the service parameter is used for item
        /// listing and for the recursive walk. The listing call has no catch here, so its failure
        /// reaches SaveMailbox, which logs it without failing the mailbox.
        /// </summary>
        private static void BackupPublicFolderToPst(ref IEWSClient service, PersonalStorage pstFile, int nThread, string pstFolderEntryId, string MboxName, bool create_empty_folders)
        {
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            // get the sub folders of the destination folder
            Collection<ExchangeFolderInfo> publicFolders = varglobal.service.ListPublicFolders();
            publicFolders.OrderBy(pf => pf.Uri);
            // parse folders and create corresponding ones in pst file
            foreach (ExchangeFolderInfo folderInfo in publicFolders)
            {
                Aspose.Email.Storage.Pst.FolderInfo pstFolderInfo = null;
                try
                {
                    // Public folders are created without a folder class, unlike folders in the
                    // mailbox walk.
                    pstFolderInfo = pstFile.GetFolderById(pstFolderEntryId).AddSubFolder(folderInfo.DisplayName);
                }
                catch (Exception crtfld)
                {
                    Utility.log("T" + nThread + " - Error in creating folder: " + folderInfo.DisplayName + " - Ixlebex will try again now.");
                    Utility.log("T" + nThread + " - ErrorMessage: " + crtfld.Message);
                    Utility.log("T" + nThread + " - ErrorCode: " + crtfld.HResult);
                    pstFolderInfo = pstFile.GetFolderById(pstFolderEntryId).AddSubFolder(folderInfo.DisplayName + "_BKP_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                }

                string currentFolderPstEntryId = "";
                if (pstFolderInfo != null)
                {
                    currentFolderPstEntryId = pstFolderInfo.EntryIdString;
                }
                else
                {
                    Utility.log("T" + nThread + " - Skipping folder: " + folderInfo.DisplayName + " due to error in creating folder inside .pst file.");
                    continue;
                }

                Utility.log("T" + nThread + " - Mailbox: " + MboxName + " - Searching inside folder: " + folderInfo.DisplayName);

                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                int childFolderCount = folderInfo.ChildFolderCount;
                int emailCount = folderInfo.TotalCount;
                string sanitizedDisplayName = Utility.RemoveSpecialCharacters(folderInfo.DisplayName);

                varglobal.folder_progress = 0;
                varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "progress", varglobal.folder_progress.ToString());
                varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "current_folder", sanitizedDisplayName);
                varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "total_items", emailCount.ToString());

                if (emailCount == 0 && childFolderCount == 0)
                {
                    Utility.log("T" + nThread + " - No Items and Folders found inside folder " + folderInfo.DisplayName);
                }
                else if (emailCount == 0 && childFolderCount != 0)
                {
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "total_items", emailCount.ToString());
                    Utility.log("T" + nThread + " - Checking for further folders inside folder " + folderInfo.DisplayName);
                    BackupFolderToPst(ref service, pstFile, nThread, currentFolderPstEntryId, folderInfo.Uri, MboxName, create_empty_folders);
                }

                else if (emailCount != 0)
                {
                    varglobal.processed_items = 0;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "processed_items", varglobal.processed_items.ToString());
                    // Clears all of this thread's counters, including total and size, before the
                    // folder's items are saved.
                    ResetItemCounter(nThread);
                    int retryCount = 0;
                    retryCount = 0;
                    // Uses the same single retry as BackupFolderToPst, but with a 180-second wait.
                    // The fetch path comes from the folder's own FolderType rather than from
                    // GetFolderType.
                    while (true)
                    {
                        try
                        {
                            List<string> subFolderItems = service.ListItems(folderInfo.Uri).ToList();

                            SaveMapiItemsToPst(nThread, ref service, subFolderItems, pstFolderInfo, pstFile, MboxName, emailCount, folderInfo.FolderType);
                            break;

                        }
                        catch (Exception Ex)
                        {
                            Utility.log("T" + nThread + " - Error occurred while listing items of folder " + folderInfo.DisplayName);
                            Utility.log("T" + nThread + " - Error Message: " + Ex.Message);
                            Utility.log("T" + nThread + " - Error StackTrace: " + Ex.StackTrace);
                            Utility.log("T" + nThread + " - Hex ErrorCode:0x" + Ex.HResult.ToString("X"));
                            if (retryCount < 1)
                            {
                                retryCount++;

                                if (!varglobal.noRefreshErrorList.Contains(Ex.HResult))
                                {
                                    Utility.log("T" + nThread + " - Session will be refreshed now for thread no." + nThread);
                                    System.Threading.Thread.Sleep(180000);
                                }
                                service.Dispose();
                                MailboxFunctions.RefreshSession(nThread, MboxName);
                                service = SaveItemThread.AssignEWSClientToThread(nThread);
                                continue;
                            }
                            else
                            {
                                Utility.log("T" + nThread + " - Folder skipped due to error: " + folderInfo.DisplayName);
                                break;
                            }
                        }

                    }

                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    // Subfolders of a public folder go through the ordinary mailbox walk.
                    BackupFolderToPst(ref service, pstFile, nThread, currentFolderPstEntryId, folderInfo.Uri, MboxName, create_empty_folders);
                }






            }
            varglobal.folder_progress = 100;
            varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "progress", varglobal.folder_progress.ToString());
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
        }

        /// <summary>
        /// Maps a folder class to the fetch path for its items through substring tests in this
        /// order. Null gives Inbox; Appointment gives Calendar; Contact gives Contact unless the
        /// display name contains Metadata; Task gives Tasks; anything else gives Inbox. So
        /// IPF.Appointment gives Calendar and IPF.Note gives Inbox. The tests are case-sensitive,
        /// and a class containing both Appointment and Task resolves to Calendar because that test
        /// comes first.
        /// </summary>
        private static ExchangeFolderType GetFolderType(string folderClass, string folderName)
        {

            if(folderClass == null)
            {
                return ExchangeFolderType.Inbox;
            }

            else if(folderClass.Contains("Appointment"))
            {
                return ExchangeFolderType.Calendar;
            }

            else if (folderClass.Contains("Contact"))
            {
                // A contact-class folder whose name contains Metadata is saved through the plain
                // message path instead of as contacts.
                if (folderName.Contains("Metadata"))
                    return ExchangeFolderType.Inbox;
                else
                    return ExchangeFolderType.Contact;
            }

            else if (folderClass.Contains("Task"))
            {
                return ExchangeFolderType.Tasks;
            }
            else
            {
                return ExchangeFolderType.Inbox;
            }
        }
        /// <summary>
        /// Stores each item URI of one Exchange folder into the PST folder currentFolder, choosing
        /// the fetch call by folderType. A failing item gets one retry through the ref overload of
        /// RetrySingleMapiToPst, which may replace service. Items that fail again are recorded by
        /// URI in FailedItemsByMailbox. Progress advances for every item, whether saved, retried or
        /// skipped.
        /// </summary>
        public static bool SaveMapiItemsToPst(int nThread, ref IEWSClient service, List<string> mapiMessageList, Aspose.Email.Storage.Pst.FolderInfo currentFolder, PersonalStorage pst, string mailboxName, int f_totalcount, ExchangeFolderType folderType)
        {
            string currentFolderPstEntryId = currentFolder.EntryIdString;



            int itemCount = 0;

            foreach (string rawUri in mapiMessageList)
            {
                // The folder is looked up again by entry id before each item, so every add works
                // on a fresh handle from the PST.
                currentFolder = pst.GetFolderById(currentFolderPstEntryId);

                try
                {

                    { varglobal.T_status[nThread - 1] = true;  }
                    SaveItemThread.CheckForAbort();

                    // send LastWrite status keep-alive
                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                    switch (folderType)
                    {
                        // Inbox covers ordinary messages and is the only case that also counts
                        // email items. The message travels through a memory stream in
                        // addMessageIntoFolder.
                        case ExchangeFolderType.Inbox:
                            // send LastWrite status keep-alive
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            varglobal.total_items++;
                            varglobal.total_email_items++;
                            addMessageIntoFolder(service, rawUri, currentFolder);
                            break;


                        case ExchangeFolderType.Calendar:
                            // send LastWrite status keep-alive
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            varglobal.total_items++;
                            IList<MapiCalendar> calItem = service.FetchMapiCalendar(new string[] { rawUri });
                            currentFolder.AddMapiMessageItem(calItem[0]);
                            break;

                        case ExchangeFolderType.Contact:
                            // send LastWrite status keep-alive
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            varglobal.total_items++;
                            // GetContact's result is cast directly, so a result that is not a
                            // MapiContact throws InvalidCastException and goes to the retry path.
                            MapiContact contact = (MapiContact)service.GetContact(rawUri);
                            currentFolder.AddMapiMessageItem(contact);
                            break;

                        case ExchangeFolderType.Tasks:
                            // send LastWrite status keep-alive
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                            varglobal.total_items++;

                            // Tasks are not added as objects. The fetched task is saved as a .msg
                            // file under a per-thread name in the temp folder, such as
                            // 1tempTask.msg, and that file is added with the task's message class.
                            IList<MapiTask> task = service.FetchMapiTasks(new List<string>(new string[] { rawUri }));
                            task[0].Save(varglobal.tempFolder + "\\" + nThread.ToString() + "tempTask.msg", Aspose.Email.Mapi.TaskSaveFormat.MicrosoftOutlook);
                            currentFolder.AddFile(varglobal.tempFolder + "\\" + nThread.ToString() + "tempTask.msg", task[0].MessageClass);
                            break;

                        default:
                            // send LastWrite status keep-alive
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            varglobal.total_items++;
                            addMessageIntoFolder(service, rawUri, currentFolder);
                            break;
                    }

                    // The thread's total advances only after the save returns without throwing.
                    UpdateProgressMapi(nThread, f_totalcount);
                    IncrementTotalItems(nThread);
                    itemCount++;
                }
                catch (Exception writeExcep)
                {
                    Utility.log("T" + nThread + " - Error encountered while loading items properties.");
                    Utility.log("T" + nThread + " - ErrorMessage: " + writeExcep.Message);
                    Utility.log("T" + nThread + " - ErrorCode: " + writeExcep.HResult);
                    Utility.log("T" + nThread + " - HexErrorCode:0x" + writeExcep.HResult.ToString("X"));

                    // Passing service by ref lets the refreshed client replace this loop's client
                    // for the remaining URIs.
                    if (!RetrySingleMapiToPst(nThread, ref service,rawUri, currentFolder, pst, mailboxName, f_totalcount, folderType, writeExcep.HResult))
                    {
                        Utility.log("T" + nThread + " - Item skipped due to error. Item Uri: " + rawUri);
                        if (!varglobal.FailedItemsByMailbox.ContainsKey(mailboxName))
                        {
                            varglobal.FailedItemsByMailbox.Add(mailboxName, new List<string> { rawUri != null ? rawUri : "" });
                        }
                        else
                        {
                            varglobal.FailedItemsByMailbox[mailboxName].Add(rawUri != null ? rawUri : "");
                        }

                    }
                    else
                    {
                        Utility.log("T" + nThread + " - Item was successfully retrieved at second attempt.");
                        IncrementTotalItems(nThread);
                    }
                    // Progress advances on both outcomes, so the processed count reaches
                    // f_totalcount for the folder.
                    UpdateProgressMapi(nThread, f_totalcount);
                    itemCount++;
                }
            }
            varglobal.T_status[nThread - 1] = false;
            return true;
        }

        /// <summary>
        /// Downloads one message into a memory stream, loads it as a MapiMessage and appends it to
        /// destinationFolder. The stream is disposed at the end of the using block, after the
        /// message has been added.
        /// </summary>
        private static void addMessageIntoFolder(IEWSClient service, string messageUri, Aspose.Email.Storage.Pst.FolderInfo destinationFolder)
        {
            using (MemoryStream messageStream = new MemoryStream())
            {
                service.SaveMessage(messageUri, messageStream);
                MapiMessage message = MapiMessage.Load(messageStream);
                destinationFolder.AddMessage(message);
            }
        }
        /// <summary>
        /// Retry variant whose parameters put errorCode before folderType. The refreshed client is
        /// stored only in its by-value service parameter. SaveMapiItemsToPst passes service by ref
        /// and so binds to the other overload.
        /// </summary>
        public static bool RetrySingleMapiToPst(int nThread, IEWSClient service, string msgUri, Aspose.Email.Storage.Pst.FolderInfo currentFolder, PersonalStorage pst, string mailboxName, int f_totalcount, int errorCode, ExchangeFolderType folderType)
        {

            Utility.log("T" + nThread + " - Session will be refreshed now for thread no." + nThread);
            if (!varglobal.noRefreshErrorList.Contains(errorCode))
            {
                Utility.log("T" + nThread + " - Waiting for refreshing timeout...");
                System.Threading.Thread.Sleep(60000);
                Utility.log("T" + nThread + " - Refreshing timeout elapsed.");
            }
            service.Dispose();
            MailboxFunctions.RefreshSession(nThread, mailboxName);
            service = SaveItemThread.AssignEWSClientToThread(nThread);
            Utility.log("T" + nThread + " - Session refreshed for thread no." + nThread);
            varglobal.T_status[nThread - 1] = true;
            string currentFolderPstEntryId = currentFolder.EntryIdString;

            // send LastWrite status keep-alive
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

            try
            {
                // The lookup sits inside the try, so a failed folder lookup also returns false.
                currentFolder = pst.GetFolderById(currentFolderPstEntryId);

                // For this one HResult the item is treated as a mail message whatever the folder
                // type. It is saved to the thread's temp .msg file on disk and loaded with
                // FromMailMessage instead of going through the memory stream.
                if (errorCode == -2147467262)
                {
                    // send LastWrite status keep-alive
                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    varglobal.total_items++;
                    varglobal.total_email_items++;
                    service.SaveMessage(msgUri, varglobal.tempFolder + "\\" + nThread.ToString() + "tempMsg.msg");
                    MapiMessage message = MapiMessage.FromMailMessage(varglobal.tempFolder + "\\" + nThread.ToString() + "tempMsg.msg");
                    currentFolder.AddMessage(message);
                }
                else
                {
                    switch (folderType)
                    {
                        case ExchangeFolderType.Inbox:
                            // send LastWrite status keep-alive
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            varglobal.total_items++;
                            varglobal.total_email_items++;
                            addMessageIntoFolder(service, msgUri, currentFolder);
                            break;


                        case ExchangeFolderType.Calendar:
                            // send LastWrite status keep-alive
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            varglobal.total_items++;
                            IList<MapiCalendar> calItem = service.FetchMapiCalendar(new string[] { msgUri });
                            currentFolder.AddMapiMessageItem(calItem[0]);
                            break;

                        case ExchangeFolderType.Contact:
                            // send LastWrite status keep-alive
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            varglobal.total_items++;
                            MapiContact contact = (MapiContact)service.GetContact(msgUri);
                            currentFolder.AddMapiMessageItem(contact);
                            break;

                        case ExchangeFolderType.Tasks:
                            // send LastWrite status keep-alive
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                            varglobal.total_items++;

                            IList<MapiTask> task = service.FetchMapiTasks(new List<string>(new string[] { msgUri }));
                            task[0].Save(varglobal.tempFolder + "\\" + nThread.ToString() + "tempTask.msg", Aspose.Email.Mapi.TaskSaveFormat.MicrosoftOutlook);
                            currentFolder.AddFile(varglobal.tempFolder + "\\" + nThread.ToString() + "tempTask.msg", task[0].MessageClass);
                            break;

                        default:
                            // send LastWrite status keep-alive
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            varglobal.total_items++;
                            // Unlike the ref overload, the default case here goes through the
                            // thread's temp .msg file on disk.
                            service.SaveMessage(msgUri, varglobal.tempFolder + "\\" + nThread.ToString() + "tempMsg.msg");
                            MapiMessage message = MapiMessage.FromMailMessage(varglobal.tempFolder + "\\" + nThread.ToString() + "tempMsg.msg");
                            currentFolder.AddMessage(message);
                            break;
                    }
                }
                
                


                return true;

            }
            catch (Exception e)
            {
                Utility.log("T" + nThread + " - Error while retrying to save item.");
                Utility.log("T" + nThread + " - ErrorMessagge: " + e.Message);
                Utility.log("T" + nThread + " - ErrorCode: " + e.HResult);
                Utility.log("T" + nThread + " - HexErrorCode:0x" + e.HResult.ToString("X"));
                return false;
            }
        }


    }
}
