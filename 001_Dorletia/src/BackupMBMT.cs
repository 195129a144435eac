/*
 * Backs up a list of Exchange mailboxes over EWS, writing one Unicode PST file per mailbox and
 * passing the client by reference so a session refreshed deep in the call chain also replaces the
 * caller's client. SaveMailbox impersonates each mailbox and moves any earlier PST aside. It then
 * calls BackupFolderToPst, which walks the folder tree depth-first and pages through each folder's
 * messages, handing each page to SaveItemsToPst, or handing a plain URI list to SaveMapiItemsToPst
 * when paging fails. A failed item gets one retry after a session refresh. Heartbeats, progress
 * and per-mailbox results go to a shared INI store, while item and size counters for threads 1 to
 * 3 sit in static varglobal fields that are reset per mailbox and read back when it ends.
 */
using System;
using System.Collections.Generic;
using System.Security;

using System.Text.RegularExpressions;
using System.Collections.Concurrent;

//AsposeEmail
using Aspose.Email.Exchange;
using Aspose.Email.Clients.Exchange;
using Aspose.Email.Clients.Exchange.WebService;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;

using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Linq;

namespace Dorletia
{
    /// <summary>
    /// Holds no fields of its own; all state it touches sits in varglobal and the INI store, split
    /// per worker by the 1-based thread number nThread.
    /// </summary>
    public class BackupMBMT
    {
        /// <summary>
        /// Processes mailboxList in order on one worker. Each mailbox's failure is caught inside
        /// the loop, logged, recorded as False and added to FailedMailboxes before the next mailbox
        /// starts, so true comes back once the loop ends.
        /// </summary>
        public static bool SaveMailbox(int nThread, ref IEWSClient service, string destPath, List<string> mailboxList, bool includeArchive)
        {
            // Heartbeat: STATUS/LastWrite gets the current UTC time as a 14-digit yyyyMMddHHmmss
            // stamp; the same write is repeated before each long step so the stamp keeps moving
            // during a backup.
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            ResetItemCounter(nThread);
            long mboxSizeBytes = 0;
            int mboxItemsCount = 0;

            foreach (string mailbox_name in mailboxList)
            {
                string pstName = destPath + "\\" + mailbox_name + ".pst";
                string pstRenameName = destPath + "\\_OLD_" + mailbox_name + ".pst";
                // Tells both the cleanup step and the catch block whether a parked _OLD_ file
                // exists that must be deleted or restored.
                bool backupRenamingNeeded = false;

                try
                {

                    //Impersonate UserMailbox
                    Utility.log("Thread " + nThread.ToString() + " will backup mailbox: " + mailbox_name);
                    Utility.log("Thread " + nThread.ToString() + " - Impersonating mailbox...");
                    // Impersonating by primary SMTP address makes every later folder, listing and
                    // fetch call on service act on this mailbox, so it has to come before
                    // GetMailboxInfo below.
                    service.ImpersonateUser(ItemChoice.PrimarySmtpAddress, mailbox_name);
                    Utility.log("Thread " + nThread.ToString() + " - Impersonation done successfully.");
                    varglobal.total_email_items = 0;
                    varglobal.total_items = 0;
                    // Resetting here, per mailbox, keeps the totals written to MAILBOXES limited
                    // to this mailbox.
                    ResetItemCounter(nThread);

                    // The monitor sees progress back at 0 and the name of the mailbox now being
                    // handled.
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "progress", "0");
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "current_mailbox", mailbox_name);

                    //CheckAbort
                    if (varglobal.ini.IniReadValue("STATUS", "action", "") == "AB")
                    {
                        // The thrown exception is caught by this loop's own catch, so the mailbox
                        // is logged and recorded as failed, and the next mailbox in the list, if
                        // any, comes back to this same check.
                        varglobal.Risultato = "A";
                        varglobal.status = "F";
                        Utility.log("Abort was called by the user. Now will exit from the backup function.");
                        varglobal.ini.IniWriteValue("STATUS", "Result", "A"); varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                        throw new Exception("ABORT");
                    }

                    //Renaming
                    if (File.Exists(destPath + "\\" + mailbox_name + ".pst"))
                    {
                        // File.Move throws when the destination already exists; that exception
                        // lands in the catch while backupRenamingNeeded is still false, so no
                        // restore is attempted.
                        File.Move(pstName, pstRenameName);
                        // Set only after the move has succeeded, so the catch never tries to
                        // restore a file that was not moved.
                        backupRenamingNeeded = true;
                    }

                    // Creates a fresh PST at the original path; disposing it at the end of the
                    // using block finishes the file before its result is recorded and the old copy
                    // is deleted.
                    using (PersonalStorage outputStorage = PersonalStorage.Create(destPath + "\\" + mailbox_name + ".pst", Aspose.Email.Storage.Pst.FileFormatVersion.Unicode))
                    {
                        // Primary mailbox folders go under a top-level folder named "Backup" plus
                        // a UTC stamp, for example "Backup" followed by 14 digits.
                        FolderInfo backupPstFolder = outputStorage.RootFolder.AddSubFolder("Backup" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        // The RootUri of the impersonated mailbox is where the recursive folder
                        // walk starts.
                        string mailboxUniqueUri = service.GetMailboxInfo().RootUri;

                        BackupFolderToPst(ref service, outputStorage, nThread, backupPstFolder.EntryIdString, mailboxUniqueUri, mailbox_name, true);

                        //archive mailbox backup part
                        if (includeArchive)
                        {
                            // When listing archiveroot returns no items, the archive part is
                            // skipped with only a log line.
                            if (varglobal.service.ListItems("archiveroot").Length == 0)
                            {
                                Utility.log("No archive mailbox found for the mailbox: " + mailbox_name);
                            }
                            else
                            {
                                // The archive's root is reached through the well-known folder name
                                // archivemsgfolderroot; its Uri starts a second folder walk.
                                ExchangeFolderInfo archiveMailbox = service.GetFolderInfo("archivemsgfolderroot");

                                // Archive contents go into a separate top-level ArchiveMailbox
                                // folder beside the Backup folder, in the same PST.
                                FolderInfo selectedFolderArchive = outputStorage.RootFolder.AddSubFolder("ArchiveMailbox");


                                BackupFolderToPst(ref service, outputStorage, nThread, selectedFolderArchive.EntryIdString, archiveMailbox.Uri, mailbox_name, true);
                            }
                        }
                    }

                    // Read after the PST is closed; the counters were raised during the walk by
                    // IncrementTotalItems and UpdateThreadProgress.
                    mboxSizeBytes = ReturnMboxSizeByThread(nThread);
                    mboxItemsCount = ReturnMboxTotalItemsByThread(nThread);

                    // Result record is "True|items|bytes"; for example 250 items totalling
                    // 10485760 bytes are written as "True|250|10485760".
                    varglobal.ini.IniWriteValue("MAILBOXES", mailbox_name, "True" + "|" + mboxItemsCount.ToString() + "|" + mboxSizeBytes.ToString());

                    //cleanup
                    if (backupRenamingNeeded)
                    {
                        // The old copy is deleted only after the new PST is closed and recorded. A
                        // failed delete is only logged, leaving the _OLD_ file on disk without
                        // marking the mailbox failed.
                        try
                        {
                            if (File.Exists(pstRenameName))
                            {
                                Utility.log("T" + nThread.ToString() + " - Deleting old file: " + pstRenameName);
                                File.Delete(pstRenameName);
                                Utility.log("T" + nThread.ToString() + " - Old file deleted successfully.");
                            }
                        }
                        catch (Exception dex)
                        {
                            Utility.log("T" + nThread.ToString() + " - Error in deleting old file: " + pstRenameName);
                            Utility.log("T" + nThread.ToString() + " - ErrorMessage: " + dex.Message);
                            Utility.log("T" + nThread.ToString() + " - ErrorCode: " + dex.HResult.ToString());
                            Utility.log("T" + nThread.ToString() + " - HexErrorCode:0x" + dex.HResult.ToString("X"));
                            // CRLF, CR and LF in the stack trace are all replaced by spaces so
                            // each log entry stays on one line.
                            Utility.log("T" + nThread.ToString() + " - StackTrace: " + (dex.StackTrace != null ? Regex.Replace(dex.StackTrace, @"\r\n?|\n", " ") : ""));
                            Utility.log("T" + nThread.ToString() + " - Source: " + (dex.Source != null ? Regex.Replace(dex.Source, @"\r\n?|\n", " ") : ""));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached by any failure for this mailbox, including the ABORT exception
                    // thrown above.
                    Utility.log("T" + nThread.ToString() + " - Error encountered while backing up mailbox: " + mailbox_name);
                    Utility.log("T" + nThread.ToString() + " - ErrorMessage: " + ex.Message);
                    Utility.log("T" + nThread.ToString() + " - ErrorCode: " + ex.HResult.ToString());
                    Utility.log("T" + nThread.ToString() + " - HexErrorCode:0x" + ex.HResult.ToString("X"));
                    Utility.log("T" + nThread.ToString() + " - StackTrace: " + (ex.StackTrace != null ? Regex.Replace(ex.StackTrace, @"\r\n?|\n", " ") : ""));
                    Utility.log("T" + nThread.ToString() + " - Source: " + (ex.Source != null ? Regex.Replace(ex.Source, @"\r\n?|\n", " ") : ""));
                    // Progress is forced to 100 so the monitor sees this thread finished with the
                    // mailbox, even though it failed.
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "progress", "100");
                    varglobal.ini.IniWriteValue("MAILBOXES", mailbox_name, "False");
                    varglobal.FailedMailboxes.Add(mailbox_name);

                    // Restores the previous backup: the partial new PST is deleted first because
                    // File.Move cannot overwrite it, then the _OLD_ file is moved back to the
                    // original name.
                    if (backupRenamingNeeded)
                    {
                        if (File.Exists(pstName))
                        {
                            Utility.log("T" + nThread.ToString() + " - Deleting new that gave error: " + pstName);
                            File.Delete(pstName);
                            Utility.log("T" + nThread.ToString() + " - New file deleted successfully.");
                        }
                        File.Move(pstRenameName, pstName);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Copies every subfolder of the Exchange folder folder_id into the PST folder whose entry
        /// id is pstFolderEntryId, recursing depth-first. For each subfolder it creates the PST
        /// counterpart, then copies the messages in two phases (first page, then remaining pages),
        /// then recurses into that subfolder. Because service is by reference, a client rebuilt
        /// during a session refresh here replaces the caller's client as well.
        /// </summary>
        private static void BackupFolderToPst(ref IEWSClient service, PersonalStorage pstFile, int nThread, string pstFolderEntryId, string folder_id, string MboxName, bool create_empty_folders)
        {
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

            string folder_uid = folder_id;
            // Returns only direct children; deeper levels are reached through the recursive calls
            // below.
            Collection<ExchangeFolderInfo> subfolders = service.ListSubFolders(folder_uid);
            var sorted = subfolders.OrderBy(a => a.Uri);

            foreach (ExchangeFolderInfo subFolderInfo in subfolders)
            {
                FolderInfo currentFolder = null;
                try
                {
                    // The parent PST folder is looked up again by entry id for each subfolder
                    // instead of keeping a FolderInfo across calls.
                    currentFolder = pstFile.GetFolderById(pstFolderEntryId).AddSubFolder(subFolderInfo.DisplayName);
                }
                catch (Exception exx)
                {
                    Utility.log("T" + nThread.ToString() + " - Error in creating folder: " + subFolderInfo.DisplayName + " - Ixlebex will try again now.");
                    Utility.log("T" + nThread.ToString() + " - ErrorMessage: " + exx.Message);
                    Utility.log("T" + nThread.ToString() + " - ErrorCode: " + exx.HResult.ToString());
                    // Second attempt with a unique name, for example "Inbox_BKP_" plus a 14-digit
                    // stamp; if this call throws too, the exception leaves this method and reaches
                    // the caller.
                    currentFolder = pstFile.GetFolderById(pstFolderEntryId).AddSubFolder(subFolderInfo.DisplayName + "_BKP_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                }

                string entryId = "";
                // Guards against AddSubFolder returning null; a thrown error has already left the
                // method before this point.
                if (currentFolder != null)
                {
                    entryId = currentFolder.EntryIdString;
                }
                else
                {
                    Utility.log("T" + nThread.ToString() + " - Skipping folder: " + subFolderInfo.DisplayName + " due to error in creating folder inside .pst file.");
                    continue;
                }

                Utility.log("T" + nThread.ToString() + " - Mailbox: " + MboxName + " - Searching inside folder: " + subFolderInfo.DisplayName);

                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                // Both counts come from the folder listing and are not re-read; TotalCount is
                // later the denominator for percent progress.
                int child_folders_count = subFolderInfo.ChildFolderCount;
                int items_count = subFolderInfo.TotalCount;

                //total items of the folder to backup
                string current_folder_display_name = Utility.RemoveSpecialCharacters(subFolderInfo.DisplayName);
                // folder_progress is a single shared field, reset to 0 at the start of every
                // folder.
                varglobal.folder_progress = 0;
                varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "progress", varglobal.folder_progress.ToString());
                varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "current_folder", current_folder_display_name);
                varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "total_items", items_count.ToString());

                // An empty folder without children keeps the PST folder created above but gets no
                // item copy and no recursion.
                if (items_count == 0 && child_folders_count == 0)
                {
                    Utility.log("T" + nThread.ToString() + " - No Items and Folders found inside folder " + subFolderInfo.DisplayName);
                    continue;
                }
                else if (items_count == 0 && child_folders_count != 0)
                {
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "total_items", items_count.ToString());

                    Utility.log("T" + nThread.ToString() + " - Checking for further folders inside folder " + subFolderInfo.DisplayName);
                    // A folder with children but no items is recursed into straight away, with its
                    // new PST folder as the parent.
                    BackupFolderToPst(ref service, pstFile, nThread, entryId, subFolderInfo.Uri, MboxName, create_empty_folders);
                    continue;
                }
                else
                {
                    // processed_items is a single shared field that the monitor sees through the
                    // INI store.
                    varglobal.processed_items = 0;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "processed_items", varglobal.processed_items.ToString());

                    // TryParse writes 0 when it fails, so the assignment back to 100 is what stops
                    // a non-numeric setting such as "abc" from giving a page size of 0.
                    int bufferSize = 100;
                    if (!int.TryParse(varglobal.buffersize, out bufferSize))
                        bufferSize = 100;

                    BackupToPst.ResetProcessedItems(nThread);

                    ExchangeMessagePageInfo infos = null;

                    // State shared by both phases: the last page (infos), the refresh budget,
                    // whether the first phase succeeded and whether more pages remain.
                    int session_retry_times = 0;
                    bool getItemUrisSuccess = false;
                    bool hasNextPage = false;
                    int processedItems = 0;

                    session_retry_times = 0;
                    // First phase: fetch and save the first page, or fall back to per-item
                    // fetching. If that fails too, the session is refreshed once and the whole
                    // phase starts again; a second failure gives up with getItemUrisSuccess still
                    // false.
                    while (true)
                    {
                        try
                        {
                            try
                            {
                                // Asks for the first page of up to bufferSize messages; infos is
                                // kept so the second phase can continue from its PageOffset.
                                infos = service.ListMessagesByPage(subFolderInfo.Uri, bufferSize);
                                Console.WriteLine("T" + nThread.ToString() + " - " + folder_id + " :" + (infos.TotalCount) + Environment.NewLine);

                                // A non-null NextPage means more messages remain after this page.
                                hasNextPage = infos.NextPage != null ? true : false;
                                processedItems += infos.Items.Count;

                                SaveItemsToPst(nThread, ref service, infos.Items.ToList(), currentFolder, pstFile, MboxName, items_count);

                                getItemUrisSuccess = true;
                            }
                            catch (Exception)
                            {
                                //Fallback in case of error with paged items - 01/10/2020
                                var listFolder = service.ListItems(subFolderInfo.Uri).ToList();
                                // Lists every item URI in one call and fetches each one
                                // separately. When ListMessagesByPage throws on the first pass,
                                // hasNextPage is still false, so the second phase has nothing to
                                // page and this list alone covers the folder.
                                SaveMapiItemsToPst(nThread, ref service, listFolder, currentFolder, pstFile, MboxName, items_count);
                                getItemUrisSuccess = true;
                            }
                            // Either path reaching here counts as success, so the retry loop ends.
                            break;
                        }
                        catch (Exception exx)
                        {
                            Utility.log("T" + nThread.ToString() + " - Error occurred while listing items of folder " + subFolderInfo.DisplayName);
                            Utility.log("T" + nThread.ToString() + " - Error Message: " + exx.Message);
                            Utility.log("T" + nThread.ToString() + " - Error StackTrace: " + exx.StackTrace);
                            Utility.log("T" + nThread.ToString() + " - Hex ErrorCode:0x" + exx.HResult.ToString("X"));
                            // One refresh allowed: the first failure moves the counter from 0 to 1
                            // and retries, and the next failure leaves the loop.
                            if (session_retry_times < 1)
                            {
                                session_retry_times += 1;
                                // Codes in noRefreshErrorList skip the wait of 3 * 60 * 1000 =
                                // 180000 ms, but the session is still rebuilt below.
                                if (!varglobal.noRefreshErrorList.Contains(exx.HResult))
                                {
                                    Utility.log("T" + nThread.ToString() + " - Session will be refreshed now for thread no." + nThread.ToString());
                                    Thread.Sleep(3 * 60 * 1000);
                                }
                                // The old client is disposed before RefreshSession, and the client
                                // returned for this thread is assigned to the by-ref parameter so
                                // every caller up the chain uses it.
                                service.Dispose();
                                MailboxFunctions.RefreshSession(nThread, MboxName);
                                service = SaveItemThread.AssignEWSClientToThread(nThread);
                                continue;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }

                    // Second phase, run only when the first succeeded: each call asks for the page
                    // after the one held in infos, until NextPage comes back null.
                    while (getItemUrisSuccess)
                    {
                        try
                        {
                            while (hasNextPage)
                            {
                                // infos is replaced only when this call returns, so a retry after
                                // a failed listing call resumes after the last page that was
                                // returned.
                                infos = service.ListMessagesByPage(subFolderInfo.Uri, bufferSize, infos.PageOffset + 1);
                                processedItems += infos.Items.Count;

                                SaveItemsToPst(nThread, ref service, infos.Items.ToList(), currentFolder, pstFile, MboxName, items_count);
                                hasNextPage = infos.NextPage != null ? true : false;
                                // Resetting after each saved page gives each later page failure
                                // its own single refresh.
                                session_retry_times = 0;
                            }
                            break;
                        }
                        catch (Exception exx)
                        {
                            Utility.log("T" + nThread.ToString() + " - Error occurred while listing items of folder " + subFolderInfo.DisplayName);
                            Utility.log("T" + nThread.ToString() + " - Error Message: " + exx.Message);
                            Utility.log("T" + nThread.ToString() + " - Error StackTrace: " + exx.StackTrace);
                            if (session_retry_times < 1)
                            {
                                session_retry_times += 1;
                                if (!varglobal.noRefreshErrorList.Contains(exx.HResult))
                                {
                                    Utility.log("T" + nThread.ToString() + " - Session will be refreshed now for thread no." + nThread.ToString());
                                    Thread.Sleep(3 * 60 * 1000);
                                }
                                service.Dispose();
                                MailboxFunctions.RefreshSession(nThread, MboxName);
                                service = SaveItemThread.AssignEWSClientToThread(nThread);
                                continue;
                            }
                            else
                            {
                                // After a second failure with no page saved in between, the
                                // remaining pages of this folder are left out.
                                break;
                            }
                        }
                    }

                    // True only when the first phase gave up, meaning none of this folder's items
                    // were saved.
                    if (!getItemUrisSuccess)
                    {
                        Utility.log("T" + nThread.ToString() + " - Folder skipped due to error: " + subFolderInfo.DisplayName);
                    }

                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    // Subfolders are still walked after the item copy, whether or not the items
                    // were saved.
                    BackupFolderToPst(ref service, pstFile, nThread, entryId, subFolderInfo.Uri, MboxName, create_empty_folders);
                }
            }

            // Runs at the end of every nested call as well, so progress reads 100 whenever any
            // folder level finishes.
            varglobal.folder_progress = 100;
            varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "progress", varglobal.folder_progress.ToString());
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
        }

        /// <summary>
        /// Fetches each listed message in full by its UniqueUri and appends it to currentFolder,
        /// handling meeting requests, legacy meeting requests, emails and posts the same way. A
        /// message of another type is not fetched but still counts toward progress, size and total
        /// items. A failed item gets one retry through RetrySingleItemToPst; if that also fails,
        /// its subject is recorded under the mailbox.
        /// </summary>
        public static bool SaveItemsToPst(int nThread, ref IEWSClient service, List<ExchangeMessageInfo> messageInfoList, FolderInfo currentFolder, PersonalStorage pst, string mailboxName, int f_totalcount)
        {
            string currentFolderEntryId = currentFolder.EntryIdString;

            int itemIndex = 0;
            foreach (ExchangeMessageInfo msgInfo in messageInfoList)
            {
                try
                {
                    // T_status is indexed from 0 while threads are numbered from 1, so thread 1
                    // uses slot 0; the slot marks the thread as busy until the loop ends.
                    varglobal.T_status[nThread - 1] = true;
                    // Anything thrown here is handled by this item's catch block like a fetch
                    // error.
                    SaveItemThread.CheckForAbort();
                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                    switch (msgInfo.MessageInfoType)
                    {
                        case MessageInfoType.MeetingRequest:
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            MapiMessage meetingrequestMsg = service.FetchItem(msgInfo.UniqueUri);
                            currentFolder.AddMessage(meetingrequestMsg);
                            break;

                        case MessageInfoType.MeetingRequestLegacy:
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            MapiMessage meetingrequestlegacyMsg = service.FetchItem(msgInfo.UniqueUri);
                            currentFolder.AddMessage(meetingrequestlegacyMsg);
                            break;

                        case MessageInfoType.Email:
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            MapiMessage mailMsg = service.FetchItem(msgInfo.UniqueUri);
                            currentFolder.AddMessage(mailMsg);
                            break;

                        case MessageInfoType.Post:
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            MapiMessage postMsg = service.FetchItem(msgInfo.UniqueUri);
                            currentFolder.AddMessage(postMsg);
                            break;
                    }
                    // Progress and size are updated before the item is counted; both happen only
                    // when the fetch and add succeeded.
                    UpdateThreadProgress(nThread, f_totalcount, msgInfo);
                    IncrementTotalItems(nThread);
                    itemIndex += 1;
                }
                catch (Exception exMsg)
                {
                    Utility.log("T" + nThread.ToString() + " - Error encountered while loading items properties.");
                    Utility.log("T" + nThread.ToString() + " - ErrorMessage: " + exMsg.Message);
                    Utility.log("T" + nThread.ToString() + " - ErrorCode: " + exMsg.HResult.ToString());
                    Utility.log("T" + nThread.ToString() + " - HexErrorCode:0x" + exMsg.HResult.ToString("X"));

                    // The HResult decides whether the retry waits before refreshing; because
                    // service is by reference, the refreshed client is used for the rest of this
                    // page and flows back to the callers.
                    if (!RetrySingleItemToPst(nThread, ref service, msgInfo, currentFolder, pst, mailboxName, f_totalcount, exMsg.HResult))
                    {
                        Utility.log("T" + nThread.ToString() + " - Item skipped due to error. Item Uri: " + msgInfo.UniqueUri);

                        // Failed subjects are grouped by mailbox; a null subject is stored as an
                        // empty string so the entry is still counted.
                        if (!varglobal.FailedItemsByMailbox.ContainsKey(mailboxName))
                        {
                            varglobal.FailedItemsByMailbox.Add(mailboxName, new List<string>() { (msgInfo.Subject != null ? msgInfo.Subject : "") });
                        }
                        else
                        {
                            varglobal.FailedItemsByMailbox[mailboxName].Add(msgInfo.Subject != null ? msgInfo.Subject : "");
                        }
                    }
                    else
                    {
                        Utility.log("T" + nThread.ToString() + " - Item was successfully retrieved at second attempt.");
                        IncrementTotalItems(nThread);
                    }
                    UpdateThreadProgress(nThread, f_totalcount, msgInfo);
                    itemIndex += 1;
                }
            }
            // Clears this thread's busy slot once the whole page has been handled.
            varglobal.T_status[nThread - 1] = false;
            return true;
        }

        /// <summary>
        /// Always rebuilds the session first, waiting one minute unless errorCode is in
        /// noRefreshErrorList, then fetches the item again. Meeting requests and posts are saved to
        /// a temporary .msg file and loaded from it, while legacy meeting requests and emails are
        /// fetched again with FetchItem. It returns false only when the second attempt throws, and
        /// true for a type matching no case.
        /// </summary>
        public static bool RetrySingleItemToPst(int nThread, ref IEWSClient service, ExchangeMessageInfo msgInfo, FolderInfo currentFolder, PersonalStorage pst, string mailboxName, int f_totalcount, int errorCode)
        {
            if (!varglobal.noRefreshErrorList.Contains(errorCode))
            {
                Utility.log("T" + nThread.ToString() + " - Session will be refreshed now for thread no." + nThread.ToString());
                // 1 * 60 * 1000 = 60000 ms, a shorter wait than the 180000 ms used when a folder
                // listing fails.
                Thread.Sleep(1 * 60 * 1000);
            }
            service.Dispose();
            MailboxFunctions.RefreshSession(nThread, mailboxName);
            service = SaveItemThread.AssignEWSClientToThread(nThread);

            varglobal.T_status[nThread - 1] = true;
            // The entry id lets each case look the PST folder up again from pst after the session
            // refresh.
            string currentFolderEntryId = currentFolder.EntryIdString;
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

            try
            {
                switch (msgInfo.MessageInfoType)
                {
                    case MessageInfoType.MeetingRequest:
                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        // The temp path includes the thread number, so with tempFolder "C:\tmp"
                        // thread 2 writes "C:\tmp\2tempMsg.msg".
                        service.SaveMessage(msgInfo.UniqueUri, varglobal.tempFolder + "\\" + (nThread.ToString()) + "tempMsg.msg");
                        // Loads the message back from the file just written, so this step depends
                        // on SaveMessage having finished.
                        MapiMessage meetingrequestMsg = MapiMessage.FromMailMessage((varglobal.tempFolder + "\\" + (nThread.ToString()) + "tempMsg.msg"));
                        currentFolder = pst.GetFolderById(currentFolderEntryId);
                        currentFolder.AddMessage(meetingrequestMsg);
                        break;

                    case MessageInfoType.MeetingRequestLegacy:
                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        MapiMessage meetingrequestlegacyMsg = service.FetchItem(msgInfo.UniqueUri);
                        currentFolder = pst.GetFolderById(currentFolderEntryId);
                        currentFolder.AddMessage(meetingrequestlegacyMsg);
                        break;

                    case MessageInfoType.Email:
                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        MapiMessage mailMsg = service.FetchItem(msgInfo.UniqueUri);
                        currentFolder = pst.GetFolderById(currentFolderEntryId);
                        currentFolder.AddMessage(mailMsg);
                        break;

                    case MessageInfoType.Post:
                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        // Posts go through a file named tempPost.msg in tempFolder, which carries
                        // no thread number.
                        service.SaveMessage(msgInfo.UniqueUri, varglobal.tempFolder + "\\tempPost.msg");
                        MapiMessage postMsg = MapiMessage.FromMailMessage(varglobal.tempFolder + "\\tempPost.msg");
                        currentFolder = pst.GetFolderById(currentFolderEntryId);
                        currentFolder.AddMessage(postMsg);
                        break;
                }
                return true;
            }
            catch (Exception exMessages)
            {
                Utility.log("T" + nThread.ToString() + " - Error while retrying to save item.");
                Utility.log("T" + nThread.ToString() + " - ErrorMessagge: " + exMessages.Message);
                Utility.log("T" + nThread.ToString() + " - ErrorCode: " + exMessages.HResult.ToString());
                Utility.log("T" + nThread.ToString() + " - HexErrorCode:0x" + exMessages.HResult.ToString("X"));
                return false;
            }
        }

        /// <summary>
        /// Counts one processed item for the thread, adds messageInfo.Size to its mailbox size and
        /// computes percent progress with integer division: 37 items of a totalCount of 150 give
        /// 3700 / 150 = 24. Thread numbers other than 1 to 3 match no case and change nothing.
        /// </summary>
        public static void UpdateThreadProgress(int nThread, int totalCount, ExchangeMessageInfo messageInfo)
        {
            switch (nThread)
            {
                case 1:
                    varglobal.T1_processed_items += 1;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "processed_items", varglobal.T1_processed_items.ToString());
                    varglobal.T1_current_mailbox_size += messageInfo.Size;
                    varglobal.T1_folder_progress = ((varglobal.T1_processed_items) * 100) / totalCount;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "progress", varglobal.T1_folder_progress.ToString());
                    break;

                case 2:
                    varglobal.T2_processed_items += 1;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "processed_items", varglobal.T2_processed_items.ToString());
                    varglobal.T2_current_mailbox_size += messageInfo.Size;
                    varglobal.T2_folder_progress = ((varglobal.T2_processed_items) * 100) / totalCount;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "progress", varglobal.T2_folder_progress.ToString());
                    break;

                case 3:
                    varglobal.T3_processed_items += 1;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "processed_items", varglobal.T3_processed_items.ToString());
                    varglobal.T3_current_mailbox_size += messageInfo.Size;
                    varglobal.T3_folder_progress = ((varglobal.T3_processed_items) * 100) / totalCount;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread.ToString(), "progress", varglobal.T3_folder_progress.ToString());
                    break;
            }
        }

        /// <summary>
        /// Zeroes processed items, total items and mailbox size for threads 1 to 3; any other
        /// number changes nothing.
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
        /// Total items counts only items that were added to the PST, including ones saved on retry;
        /// it feeds the MAILBOXES record.
        /// </summary>
        private static void IncrementTotalItems(int nThread)
        {
            switch (nThread)
            {
                case 1:
                    varglobal.T1_total_items += 1;
                    break;

                case 2:
                    varglobal.T2_total_items += 1;
                    break;

                case 3:
                    varglobal.T3_total_items += 1;
                    break;
            }
        }

        /// <summary>
        /// Mailbox size in bytes is the sum of ExchangeMessageInfo.Size values added by
        /// UpdateThreadProgress; 0 for thread numbers outside 1 to 3.
        /// </summary>
        private static long ReturnMboxSizeByThread(int nThread)
        {
            switch (nThread)
            {
                case 1: return varglobal.T1_current_mailbox_size;
                case 2: return varglobal.T2_current_mailbox_size;
                case 3: return varglobal.T3_current_mailbox_size;
            }
            return 0;
        }

        /// <summary>
        /// Returns 0 for thread numbers outside 1 to 3, the same as the size getter.
        /// </summary>
        private static int ReturnMboxTotalItemsByThread(int nThread)
        {
            switch (nThread)
            {
                case 1: return varglobal.T1_total_items;
                case 2: return varglobal.T2_total_items;
                case 3: return varglobal.T3_total_items;
            }
            return 0;
        }

        //Save items without using a paged EWS call - used as alternative method if EWS call fails
        //Call this method for any item, only using the Uri as parameter, and get a MapiMessage instead of MessageInfo
        public static bool SaveMapiItemsToPst(int nThread, ref IEWSClient service, List<string> mapiMessageList, FolderInfo currentFolder, PersonalStorage pst, string mailboxName, int f_totalcount)
        {
            // Items arrive as bare URIs, so there is no type to switch on and no size;
            // UpdateThreadProgress is never called, so progress and mailbox size stay unchanged
            // while total items still rise.
            string currentFolderEntryId = currentFolder.EntryIdString;

            int itemIndex = 0;
            foreach (string msgUri in mapiMessageList)
            {
                try
                {
                    varglobal.T_status[nThread - 1] = true;
                    SaveItemThread.CheckForAbort();
                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                    // FetchItem takes any item URI and returns a full MapiMessage, whatever the
                    // item type.
                    MapiMessage genericMapiMessage = service.FetchItem(msgUri);

                    currentFolder.AddMessage(genericMapiMessage);
                    IncrementTotalItems(nThread);
                    itemIndex += 1;
                }
                catch (Exception exMsg)
                {
                    Utility.log("T" + nThread.ToString() + " - Error encountered while loading items properties.");
                    Utility.log("T" + nThread.ToString() + " - ErrorMessage: " + exMsg.Message);
                    Utility.log("T" + nThread.ToString() + " - ErrorCode: " + exMsg.HResult.ToString());
                    Utility.log("T" + nThread.ToString() + " - HexErrorCode:0x" + exMsg.HResult.ToString("X"));

                    if (!RetrySingleMapiToPst(nThread, ref service, msgUri, currentFolder, pst, mailboxName, f_totalcount, exMsg.HResult))
                    {
                        Utility.log("T" + nThread.ToString() + " - Item skipped due to error. Item Uri: " + msgUri);

                        if (!varglobal.FailedItemsByMailbox.ContainsKey(mailboxName))
                        {
                            // With no subject available, the failed item's URI is recorded
                            // instead, with null stored as an empty string.
                            varglobal.FailedItemsByMailbox.Add(mailboxName, new List<string>() { (msgUri != null ? msgUri : "") });
                        }
                        else
                        {
                            varglobal.FailedItemsByMailbox[mailboxName].Add(msgUri != null ? msgUri : "");
                        }
                    }
                    else
                    {
                        Utility.log("T" + nThread.ToString() + " - Item was successfully retrieved at second attempt.");
                        IncrementTotalItems(nThread);
                    }

                    itemIndex += 1;
                }
            }
            varglobal.T_status[nThread - 1] = false;
            return true;
        }

        //Retry saving item using the FetchItem method, much slower - used if EWS paged call fails
        public static bool RetrySingleMapiToPst(int nThread, ref IEWSClient service, string msgUri, FolderInfo currentFolder, PersonalStorage pst, string mailboxName, int f_totalcount, int errorCode)
        {
            // Unlike RetrySingleItemToPst, the refresh message is logged even when the wait is
            // skipped.
            Utility.log("T" + nThread.ToString() + " - Session will be refreshed now for thread no." + nThread.ToString());
            if (!varglobal.noRefreshErrorList.Contains(errorCode))
            {
                Thread.Sleep(1 * 60 * 1000);
            }
            service.Dispose();
            MailboxFunctions.RefreshSession(nThread, mailboxName);
            service = SaveItemThread.AssignEWSClientToThread(nThread);

            varglobal.T_status[nThread - 1] = true;
            string currentFolderEntryId = currentFolder.EntryIdString;
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

            try
            {
                // Goes through the same per-thread temp file as the meeting-request retry, so with
                // tempFolder "C:\tmp" thread 3 writes and reads "C:\tmp\3tempMsg.msg".
                service.SaveMessage(msgUri, varglobal.tempFolder + "\\" + (nThread.ToString()) + "tempMsg.msg");
                MapiMessage genericMapiMessage = MapiMessage.FromMailMessage((varglobal.tempFolder + "\\" + (nThread.ToString()) + "tempMsg.msg"));
                currentFolder = pst.GetFolderById(currentFolderEntryId);
                currentFolder.AddMessage(genericMapiMessage);

                return true;
            }
            catch (Exception exMessages)
            {
                Utility.log("T" + nThread.ToString() + " - Error while retrying to save item.");
                Utility.log("T" + nThread.ToString() + " - ErrorMessagge: " + exMessages.Message);
                Utility.log("T" + nThread.ToString() + " - ErrorCode: " + exMessages.HResult.ToString());
                Utility.log("T" + nThread.ToString() + " - HexErrorCode:0x" + exMessages.HResult.ToString("X"));

                return false;
            }
        }
    }
}
