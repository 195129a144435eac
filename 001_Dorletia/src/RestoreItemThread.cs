/*
 * Restores mailbox content into Exchange through an Aspose IEWSClient, from PST files or from
 * loose .eml, .vcf and .ics files. RestoreMailbox opens each PST, creates a root restore folder
 * and hands the PST root to RestoreFolderToPst, which recreates the folder tree recursively and
 * passes each folder's item list to RestoreItemPst. A failed item gets one more attempt in
 * RetryLoadItemPst after a pause and a session refresh. Progress, counters and abort requests are
 * all shared through static varglobal fields and the varglobal.ini file. Threads 1 to 3 each have
 * their own T1/T2/T3 counters.
 */
using Aspose.Email;
using Aspose.Email.Calendar;
using Aspose.Email.Clients.Exchange.WebService;
using Aspose.Email.PersonalInfo;
using Aspose.Email.Storage.Pst;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Dorletia
{
    /// <summary>
    /// Holds only static methods; every piece of state they use lives in varglobal, so concurrent
    /// threads are told apart only by the nThread number they pass in.
    /// </summary>
    public class RestoreItemThread
    {
        /// <summary>
        /// Uploads each file in currPath_files by extension: .eml files are appended to
        /// newSubFolder_uri, while .vcf and .ics files go to the mailbox's own contacts and
        /// calendar folders. Returns false only when an abort request is found; otherwise it
        /// returns true after the whole list.
        /// </summary>
        public static bool LoadItem(int nThread, IEWSClient service, List<string> currPath_files, IniFile curr_f_ini, string newSubFolder_uri, int num_currPath_files, bool overwrite)
        {
            foreach (string file in currPath_files)
            {
                // Writes to the plain "PROGRESS" section, not the per-thread "PROGRESS" + nThread
                // section that the PST path uses.
                varglobal.ini.IniWriteValue("PROGRESS", "current_item", Path.GetFileName(file));
                var extension = Path.GetExtension(file);
                // The stream is opened for every file, but the .eml branch loads from the path
                // instead; only .vcf and .ics are read from this stream.
                using (FileStream fileStream = File.OpenRead(file))
                {
                    // LastWrite holds the UTC time of the latest activity as 14 digits, for
                    // example 20240101093005 for 09:30:05.
                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    // The abort check runs once per file, before that file is uploaded, so an
                    // abort stops the loop without sending the current file.
                    if (varglobal.ini.IniReadValue("STATUS", "action", "") == "AB")
                    {
                        varglobal.ini.IniWriteValue("STATUS", "Result", "A");
                        varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                        Utility.log("Abort was called by the user. Now will exit from the backup function.");

                        varglobal.ini.IniWriteValue("STATUS", "Result", "A");
                        varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                        return false;
                    }
                    // The match is exact and case-sensitive, so ".EML" or any other extension
                    // falls through every branch. Such a file sends nothing but is still counted
                    // as processed below.
                    if (extension == ".eml")
                    {
                        // PreserveTnefAttachments keeps TNEF attachments as they are when the
                        // message is loaded, rather than having them decoded.
                        LoadOptions lo = new EmlLoadOptions();
                        lo.PreserveTnefAttachments = true;
                        MailMessage mailMessage = MailMessage.Load(file, lo);

                        service.AppendMessage(newSubFolder_uri, mailMessage);
                        varglobal.total_email_items++;
                    }
                    else if (extension == ".vcf")
                    {
                        Contact contact = Contact.Load(fileStream);

                        // Contacts are created in the mailbox's contacts folder wherever the file
                        // came from, and GetMailboxInfo is queried again for each file.
                        service.CreateContact(service.GetMailboxInfo().ContactsUri, contact);
                        varglobal.total_email_items++;
                    }
                    else if (extension == ".ics")
                    {
                        AppointmentLoadOptions options = new AppointmentLoadOptions()
                        {
                            ApplyLocalTZ = true
                        };
                        // Converting the appointment through a MAPI message and then a
                        // MapiCalendar gives CreateAppointment the MAPI type it takes.
                        // ApplyLocalTZ makes the loaded times use the local time zone.
                        Aspose.Email.Mapi.MapiCalendar mapiAppointment = (Aspose.Email.Mapi.MapiCalendar)Appointment.Load(fileStream, options).ToMapiMessage().ToMapiMessageItem();

                        service.CreateAppointment(mapiAppointment, service.GetMailboxInfo().CalendarUri, true);
                        varglobal.total_email_items++;
                    }
                }
                // processed_items is not reset in this method, so it continues from whatever value
                // the caller left.
                varglobal.processed_items++;
                varglobal.ini.IniWriteValue("PROGRESS", "processed_items", varglobal.processed_items.ToString());
                // Integer percentage: with 3 processed out of num_currPath_files = 8, the result
                // is 300 / 8 = 37.
                varglobal.folder_progress = ((int)(varglobal.processed_items * 100) / num_currPath_files);

                varglobal.ini.IniWriteValue("PROGRESS", "progress", varglobal.folder_progress.ToString());
            }
            return true;
        }
        /// <summary>
        /// Restores each PST in pstFileList into the mailbox named after the file. A failure in one
        /// file is logged, the mailbox is marked "False" under MAILBOXES and added to
        /// FailedMailboxes, and the loop goes on to the next file. Because service is passed by
        /// ref, the session refreshes done deeper in the call chain replace the caller's client
        /// too. The method always returns true.
        /// </summary>
        public static bool RestoreMailbox(int nThread, ref IEWSClient service, List<string> pstFileList, string restoreFolderName)
        {
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            int itemCount = 0;
            foreach (string fileToRestore in pstFileList)
            {
                // Clears this thread's processed, total and mailbox-size counters so that the
                // count written at the end covers only this PST.
                ResetItemCounter(nThread);
                // The file name without its extension is used as the mailbox name, for example
                // "sales.pst" gives "sales".
                string currentMailbox = Path.GetFileNameWithoutExtension(fileToRestore);
                try
                {
                    Utility.log("Thread " + nThread + " will restore .pst file: " + fileToRestore);
                    //Refresh the EWS session to make sure the session is alive
                    MailboxFunctions.RefreshSessionRef(currentMailbox, out service);
                    // These global totals are shared by all threads, unlike the per-thread
                    // T1/T2/T3 counters reset above.
                    varglobal.total_email_items = 0;
                    varglobal.total_items = 0;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread, "progress", "0");
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread, "current_mailbox", currentMailbox);
                    // When an abort is requested, the thrown exception is caught by the catch
                    // below. The current mailbox is therefore recorded as failed, and the loop
                    // moves on to the next file, where the same check fires again.
                    if (varglobal.ini.IniReadValue("STATUS", "action", "") == "AB")
                    {
                        varglobal.ini.IniWriteValue("STATUS", "Result", "A");
                        varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                        Utility.log("Abort was called by the user. Now will exit from the backup function.");

                        varglobal.ini.IniWriteValue("STATUS", "Result", "A");
                        varglobal.ini.IniWriteValue("STATUS", "Status", "F");

                        throw new Exception("ABORT");
                    }
                    //Load the PST file in a Personal Storage Object
                    using (PersonalStorage pst = PersonalStorage.FromFile(fileToRestore, false))
                    {
                        //Create a new root subfolder to hold our restored items.
                        string rootSubFolderUri = varglobal.service.CreateFolder(restoreFolderName).Uri;
                        // From here every restored folder is created beneath rootSubFolderUri.
                        Utility.log("T" + nThread + " -Ixlebex will perform restore inside folder: " + restoreFolderName + "|" + rootSubFolderUri);
                        //Select the PST folder to process
                        FolderInfo pstRootFolder = pst.RootFolder;
                        // RestoreFolderToPst walks only the subfolders of the folder it is given,
                        // so items stored directly in the PST root folder are not sent.
                        Utility.log("T" + nThread + " - Restoring " + fileToRestore + " inside mailbox " + currentMailbox);
                        //call recursive method to restore all items with folders included
                        RestoreFolderToPst(nThread, ref service, rootSubFolderUri, pst, pstRootFolder, currentMailbox, true);
                    }
                    // This is the per-thread T_total_items count that UpdateRestoreProgressMT
                    // raised once per restored item. An nThread outside 1 to 3 gives 0.
                    itemCount = ReturnMboxTotalItemsByThread(nThread);
                    // The stored value is "True|" followed by the count, for example "True|42".
                    varglobal.ini.IniWriteValue("MAILBOXES", currentMailbox, "True|" + itemCount);
                }
                catch (Exception ex)
                {
                    Utility.log("T" + nThread + " - Error encountered while restoring mailbox: " + currentMailbox);
                    // Each line break, whether \r\n, \r or \n, is replaced with a space so that
                    // each log entry stays on a single line.
                    Utility.log("T" + nThread + " - ErrorMessage: " + (ex.Message != null ? System.Text.RegularExpressions.Regex.Replace(ex.Message, @"\r\n?|\n", " ") : ""));
                    Utility.log("T" + nThread + " - ErrorCode: " + ex.HResult);
                    Utility.log("T" + nThread + " - HexErrorCode: 0x" + ex.HResult.ToString("X"));
                    Utility.log("T" + nThread + " - StackTrace: " + (ex.StackTrace != null ? System.Text.RegularExpressions.Regex.Replace(ex.StackTrace, @"\r\n?|\n", " ") : ""));
                    Utility.log("T" + nThread + " - Source: " + (ex.Source != null ? System.Text.RegularExpressions.Regex.Replace(ex.Source, @"\r\n?|\n", " ") : ""));
                    // Progress is set to 100 even on failure, so this thread's progress display
                    // completes before the next PST starts.
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread, "progress", "100");
                    varglobal.ini.IniWriteValue("MAILBOXES", currentMailbox, "False");
                    varglobal.FailedMailboxes.Add(currentMailbox);
                }
            }
            return true;
        }
        /// <summary>
        /// Restore a folder and subfolders of items from pst
        /// </summary>
        /// <param name="service">Definition of a web service endpoint for an Exchange web service.</param>
        /// <param name="restoreExchangeFolderUri">URI of the Exchange inside which restore data</param>
        /// <param name="pstFile">PST file to restore</param>
        /// <param name="currentPstFolder">PST Folder where the items are locates</param>
        private static void RestoreFolderToPst(int nThread, ref IEWSClient service, string restoreExchangeFolderUri, PersonalStorage pstFile, FolderInfo currentPstFolder, string currentMailbox, bool overwrite)
        {
            // Recreates each subfolder of currentPstFolder under restoreExchangeFolderUri,
            // restores its items and then recurses into its own subfolders, giving a depth-first
            // copy of the tree. A subfolder that has subfolders but no items is still recursed
            // into, so deeper items are not lost.
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            // The cast expects GetSubFolders to return a List<FolderInfo>. A PST folder with no
            // subfolders gives an empty list, and the loop then does nothing.
            List<FolderInfo> subFoldersList = (List<FolderInfo>)currentPstFolder.GetSubFolders(FolderKind.Normal);//there are pst without any folder at all
            int currentFolderItemCount = currentPstFolder.ContentCount;
            int subFoldersCount = subFoldersList.Count;

            foreach (FolderInfo srcSubFolder in subFoldersList)
            {
                // Resets the per-thread folder progress, while the shared folder_progress is reset
                // separately a few lines below.
                ResetFolderProgress(nThread);//for progress 
                int current_retry = 0;
                Utility.log("T" + nThread + " - Processing folder: " + srcSubFolder.DisplayName);
                // ContentCount is read before the items are listed. It becomes both the
                // total_items shown and the divisor for the per-item percentage.
                int itemCount = srcSubFolder.ContentCount;
                // Holds the number of direct subfolders. It is used only to choose between logging
                // an empty folder and recursing into it.
                int subFolId = ((List<FolderInfo>)srcSubFolder.GetSubFolders(FolderKind.Normal)).Count;
                varglobal.folder_progress = 0;
                varglobal.ini.IniWriteValue("PROGRESS" + nThread, "progress", varglobal.folder_progress.ToString());
                varglobal.ini.IniWriteValue("PROGRESS" + nThread, "current_folder", srcSubFolder.DisplayName);

                varglobal.ini.IniWriteValue("PROGRESS" + nThread, "total_items", itemCount.ToString());

                //--Create folder--//

                //Returns the URI of the folder of this folder inside target mailbox
                string subNewFolderUri = service.CreateFolder(restoreExchangeFolderUri,
                    srcSubFolder.DisplayName).Uri;

                //--Restore items--//

                //If there are no items in the folder
                if (itemCount == 0 && subFolId == 0)
                {
                    //This is means that in this folder there are no messages and subfolders
                    Utility.log("T" + nThread + " - No Exchange objects or Folders found inside: " + srcSubFolder.DisplayName);
                }
                else if (itemCount == 0 && subFolId != 0)
                {
                    // In this case the Exchange folder above is already created, so empty
                    // intermediate folders are kept in the restored tree.
                    Utility.log("T" + nThread + " - No Exchange objects found inside: " + srcSubFolder.DisplayName + " . Ixlebex will now search inside other eventual subfolders.");
                    //We enter deeper level z folder
                    RestoreFolderToPst(nThread, ref service, subNewFolderUri, pstFile, srcSubFolder, currentMailbox, overwrite);
                }
                else if (itemCount != 0)
                {
                    //If there are items inside the folder
                    Utility.log("T" + nThread + " - Items found inside: " + srcSubFolder.DisplayName + ". Ixlebex will now process all files for restore");
                    // The shared processed counter is cleared for each folder that has items. The
                    // per-thread counters are cleared only once per PST in ResetItemCounter.
                    varglobal.processed_items = 0;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread, "processed_items", varglobal.processed_items.ToString());
                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    MessageInfoCollection messageCollec = null;
                    // Runs at most twice. A failure in either the listing or RestoreItemPst leads,
                    // on the first attempt only, to a pause, a session refresh and a second run
                    // that lists and uploads the whole folder again. A second failure leaves the
                    // loop.
                    while (true)
                    {
                        try
                        {
                            messageCollec = srcSubFolder.GetContents();
                            Console.WriteLine("T" + nThread + " - " + srcSubFolder.DisplayName + " :" + srcSubFolder.ContentCount.ToString());
                            RestoreItemPst(nThread, ref service, messageCollec.ToList(), currentMailbox, subNewFolderUri, itemCount, pstFile, overwrite);
                            break;
                        }
                        catch (Exception ex)
                        {
                            Utility.log("T" + nThread + " - Error occurred while listing items of folder " + srcSubFolder.DisplayName);
                            Utility.log("T" + nThread + " - ErrorMessage: " + ex.Message);
                            Utility.log("T" + nThread + " - ErrorStackTrace: " + ex.StackTrace);
                            Utility.log("T" + nThread + " - HexErrorCode: 0x" + ex.HResult.ToString("X"));
                            // current_retry starts at 0 for each subfolder, so every folder gets
                            // its own single retry.
                            if (current_retry < 1)
                            {
                                current_retry++;
                                // Waits 60 000 ms, one minute, before the session is rebuilt.
                                Thread.Sleep(60000);
                                Utility.log("T" + nThread + " - Session will be refreshed now for thread no." + nThread);
                                service.Dispose();
                                // The client written by RefreshSessionRef is then replaced by the
                                // one AssignEWSClientToThread returns for this thread number.
                                // Because service is a ref parameter, the new client also reaches
                                // the callers up the recursion.
                                MailboxFunctions.RefreshSessionRef(currentMailbox, out service);
                                service = SaveItemThread.AssignEWSClientToThread(nThread);
                            }
                            else break;
                        }
                    }
                    // messageCollec stays null only when GetContents itself failed on every
                    // attempt. If the listing worked but the upload failed, nothing is logged
                    // here.
                    if (messageCollec == null)
                    {
                        Utility.log("T" + nThread + " - Folder " + srcSubFolder.DisplayName + " was skipped due to an error.");
                    }
                    // The recursion runs even when the folder's items were skipped, so its
                    // subfolders are still restored.
                    RestoreFolderToPst(nThread, ref service, subNewFolderUri, pstFile, srcSubFolder, currentMailbox, overwrite);//Check for subfolder inside
                }
                Utility.log("T" + nThread + " - Ixlebex completed to process folder: " + srcSubFolder.DisplayName);

                // total_email_items was reset at the start of the PST, so this value is the
                // running total for the mailbox so far, not a count for this folder.
                varglobal.ini.IniWriteValue("PROCESSED_EMAIL_ITEMS", currentMailbox, varglobal.total_email_items.ToString());
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            }
            // Marks the folder level finished. After a recursive call returns, the parent level
            // writes 100 again once its own loop ends.
            varglobal.folder_progress = 100;
            varglobal.ini.IniWriteValue("PROGRESS" + nThread, "progress", varglobal.folder_progress.ToString());
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
        }
        /// <summary>
        /// Sends each item of one PST folder to Exchange according to its MAPI message class. A
        /// failed item gets one retry through RetryLoadItemPst. An item that fails again is
        /// recorded under its mailbox in FailedItemsByMailbox and the loop continues, so the method
        /// itself always returns true.
        /// </summary>
        public static bool RestoreItemPst(int nThread, ref IEWSClient service, List<MessageInfo> messageInfoList, string currentMailbox, string currentSubFolderUri, int currSubFolderTotItemsCount, PersonalStorage pstFile, bool overwrite)
        {
            string calendarUri = service.GetMailboxInfo().CalendarUri;
            // calendarUri is read here but not used below. Contacts use the contactsUri fetched
            // once here, while appointments query GetMailboxInfo again for each item.
            string contactsUri = service.GetMailboxInfo().ContactsUri;
            foreach (MessageInfo msgInfo in messageInfoList)
            {
                try
                {
                    // An item's Subject can be null; the failure path below replaces a null
                    // subject with an empty string.
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread, "current_item", msgInfo.Subject);
                    string messageType = msgInfo.MessageClass;
                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    //Normal email
                    CheckForAbort();
                    // Contains matches any class that includes "IPM.Note", such as
                    // "IPM.Note.SMIME". The appointment and contact checks below are exact, so a
                    // class like "IPM.Appointment.Custom" falls through to the generic append.
                    if (messageType.Contains("IPM.Note"))
                    {
                        // Regular mail is extracted as a MapiMessage and appended to the Exchange
                        // folder that mirrors the PST folder.
                        Aspose.Email.Mapi.MapiMessage msg = pstFile.ExtractMessage(msgInfo);
                        service.AppendMessage(currentSubFolderUri, msg, true);
                        varglobal.total_email_items++;
                    }
                    //Calendar invite
                    else if (messageType == "IPM.Appointment")
                    {
                        ((Aspose.Email.Mapi.MapiCalendar)pstFile.ExtractMessage(msgInfo).ToMapiMessageItem()).Save(varglobal.tempFolder + "\\tempApp" + nThread + ".ics");
                        // The appointment takes a round trip through an .ics file. The name
                        // carries the thread number, for example tempApp2.ics for thread 2, so
                        // concurrent threads do not overwrite each other's temp file.
                        Aspose.Email.Mapi.MapiCalendar mapiAppointment = (Aspose.Email.Mapi.MapiCalendar)Appointment.Load(varglobal.tempFolder + "\\tempApp" + nThread + ".ics", new AppointmentLoadOptions() { ApplyLocalTZ = true }).ToMapiMessage().ToMapiMessageItem();

                        // Appointments go to the mailbox calendar, not to the mirrored folder,
                        // whatever PST folder they came from.
                        service.CreateAppointment(mapiAppointment, service.GetMailboxInfo().CalendarUri, true);
                        varglobal.total_email_items++;
                    }
                    //Contact item
                    else if (messageType == "IPM.Contact")
                    {
                        ((Aspose.Email.Mapi.MapiContact)pstFile.ExtractMessage(msgInfo).ToMapiMessageItem()).Save(varglobal.tempFolder + "\\tempCont" + nThread + ".vcf");
                        // The contact is saved as a .vcf file and read back as a Contact, the type
                        // that CreateContact takes.
                        Contact contact = Contact.Load(varglobal.tempFolder + "\\tempCont" + nThread + ".vcf");
                        service.CreateContact(contactsUri, contact);
                        varglobal.total_email_items++;
                    }
                    else
                    {
                        // Any other class, for example a task or a note, is extracted and appended
                        // to the mirrored folder as a message.
                        Aspose.Email.Mapi.MapiMessage msg = pstFile.ExtractMessage(msgInfo);
                        service.AppendMessage(currentSubFolderUri, msg, true);
                        varglobal.total_email_items++;
                    }
                    // Progress is counted only after a successful upload, so an item that throws
                    // is not counted here.
                    UpdateRestoreProgressMT(nThread, currSubFolderTotItemsCount);

                }
                catch (Exception ex)
                {
                    Utility.log("T" + nThread + " - Error encountered while restoring item.");
                    Utility.log("T" + nThread + " - ErrorMessage: " + (ex.Message != null ? System.Text.RegularExpressions.Regex.Replace(ex.Message, @"\r\n?|\n", " ") : ""));
                    Utility.log("T" + nThread + " - ErrorCode: " + ex.HResult);
                    Utility.log("T" + nThread + " - HexErrorCode: 0x" + ex.HResult.ToString("X"));
                    Utility.log("T" + nThread + " - ErrorStackTrace: " + (ex.StackTrace != null ? System.Text.RegularExpressions.Regex.Replace(ex.StackTrace, @"\r\n?|\n", " ") : ""));
                    Utility.log("T" + nThread + " - ErrorSource: " + (ex.Source != null ? System.Text.RegularExpressions.Regex.Replace(ex.Source, @"\r\n?|\n", " ") : ""));
                    // The retry may replace service through its ref parameter, so the following
                    // items use the refreshed client.
                    if (!RetryLoadItemPst(nThread, ref service, msgInfo, currentMailbox, currentSubFolderUri, currSubFolderTotItemsCount, pstFile, overwrite))
                    {
                        Utility.log("T" + nThread + " - Item skipped due to error. Item Uri: " + msgInfo.EntryIdString);
                        // The first failure in a mailbox creates the list; later failures add to
                        // it. Subjects are stored, so two different items with the same subject
                        // give duplicate entries.
                        if (!varglobal.FailedItemsByMailbox.ContainsKey(currentMailbox))
                        {
                            varglobal.FailedItemsByMailbox.Add(currentMailbox, new List<string> { (msgInfo.Subject != null ? msgInfo.Subject : "") });
                        }
                        else
                        {
                            varglobal.FailedItemsByMailbox[currentMailbox].Add((msgInfo.Subject != null ? msgInfo.Subject : ""));
                        }
                    }
                    else
                    {
                        UpdateRestoreProgressMT(nThread, currSubFolderTotItemsCount);
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Makes one more attempt at a single item after a 30-second pause and a session rebuild.
        /// It returns true on success and false on any exception, which it only logs.
        /// </summary>
        public static bool RetryLoadItemPst(int nThread, ref IEWSClient service, MessageInfo msgInfo, string currentMailbox, string currentSubFolderUri, int currSubFolderTotItemsCount, PersonalStorage pstFile, bool overwrite)
        {
            Utility.log("T" + nThread + " - Session will be refreshed now for thread no." + nThread);
            Thread.Sleep(30000);
            service.Dispose();
            MailboxFunctions.RefreshSessionRef(currentMailbox, out service);
            // As in RestoreFolderToPst, the refreshed client is replaced by the one assigned to
            // this thread number.
            service = SaveItemThread.AssignEWSClientToThread(nThread);

            // T_status is zero-based, so thread 1 sets index 0. A thread number below 1 or beyond
            // the array's length would throw here, outside the try block.
            varglobal.T_status[nThread - 1] = true;
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            try
            {
                // The class branches are the same as in RestoreItemPst, so an item goes to the
                // same destination on both attempts.
                if (msgInfo.MessageClass.Contains("IPM.Note"))
                {
                    //Normal mail message
                    Aspose.Email.Mapi.MapiMessage msg = pstFile.ExtractMessage(msgInfo);
                    service.AppendMessage(currentSubFolderUri, msg, true);
                    varglobal.total_email_items++;
                }
                else if (msgInfo.MessageClass == "IPM.Appointment")
                {
                    //Calendar event
                    ((Aspose.Email.Mapi.MapiCalendar)pstFile.ExtractMessage(msgInfo).ToMapiMessageItem()).Save(varglobal.tempFolder + "\\tempApp2" + nThread + ".ics");
                    // The temp name uses "tempApp2" followed by the thread number, giving for
                    // example tempApp22.ics for thread 2, which is different from the first
                    // attempt's tempApp2.ics.
                    Aspose.Email.Mapi.MapiCalendar mapiAppointment = (Aspose.Email.Mapi.MapiCalendar)Appointment.Load(varglobal.tempFolder + "\\tempApp2" + nThread + ".ics", new AppointmentLoadOptions() { ApplyLocalTZ = true }).ToMapiMessage().ToMapiMessageItem();
                    service.CreateAppointment(mapiAppointment, service.GetMailboxInfo().CalendarUri, true);
                    varglobal.total_email_items++;
                }
                else if (msgInfo.MessageClass == "IPM.Contact")
                {
                    //Contact item
                    ((Aspose.Email.Mapi.MapiContact)pstFile.ExtractMessage(msgInfo).ToMapiMessageItem()).Save(varglobal.tempFolder + "\\tempCont2" + nThread + ".vcf", Aspose.Email.Mapi.ContactSaveFormat.VCard);
                    // The contact is saved with an explicit VCard format before being read back as
                    // a Contact.
                    Contact contact = Contact.Load(varglobal.tempFolder + "\\tempCont2" + nThread + ".vcf");
                    service.CreateContact(service.GetMailboxInfo().ContactsUri, contact);
                    varglobal.total_email_items++;
                }
                else
                {
                    //No condition matched. So we just extract message and reupload
                    Aspose.Email.Mapi.MapiMessage msg = pstFile.ExtractMessage(msgInfo);
                    service.AppendMessage(currentSubFolderUri, msg, true);
                    varglobal.total_email_items++;
                }
                // Progress is counted here once the upload succeeds, before returning true.
                UpdateRestoreProgressMT(nThread, currSubFolderTotItemsCount);
                return true;
            }
            catch (Exception ex)
            {
                Utility.log("T" + nThread + " - Error encountered while restoring item (retry attempt).");
                Utility.log("T" + nThread + " - ErrorMessage: " + (ex.Message != null ? System.Text.RegularExpressions.Regex.Replace(ex.Message, @"\r\n?|\n", " ") : ""));
                Utility.log("T" + nThread + " - ErrorCode: " + ex.HResult);
                Utility.log("T" + nThread + " - HexErrorCode: 0x" + ex.HResult.ToString("X"));
                Utility.log("T" + nThread + " - ErrorStackTrace: " + (ex.StackTrace != null ? System.Text.RegularExpressions.Regex.Replace(ex.StackTrace, @"\r\n?|\n", " ") : ""));
                Utility.log("T" + nThread + " - ErrorSource: " + (ex.Source != null ? System.Text.RegularExpressions.Regex.Replace(ex.Source, @"\r\n?|\n", " ") : ""));
                // Any exception ends up here and returns false, whether it came from extraction,
                // the temp file or the Exchange call.
                return false;
            }
        }
        /// <summary>
        /// Raises the processed and total counters of thread 1, 2 or 3 and writes the processed
        /// count and its percentage of totalCount. Any other nThread changes nothing. The callers
        /// pass the folder's nonzero item count, so the division has a nonzero divisor.
        /// </summary>
        public static void UpdateRestoreProgressMT(int nThread, int totalCount)
        {
            switch (nThread)
            {
                case 1:
                    varglobal.T1_processed_items++;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread, "processed_items", varglobal.T1_processed_items.ToString());
                    // Integer division: 5 processed out of totalCount = 12 gives 500 / 12 = 41.
                    varglobal.T1_folder_progress = ((int)(varglobal.T1_processed_items * 100) / totalCount);
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread, "progress", varglobal.T1_folder_progress.ToString());
                    // T_total_items keeps growing across folders until ResetItemCounter runs for
                    // the next PST, and it is the mailbox total that RestoreMailbox writes.
                    varglobal.T1_total_items++;
                    break;

                case 2:
                    varglobal.T2_processed_items++;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread, "processed_items", varglobal.T2_processed_items.ToString());
                    varglobal.T2_folder_progress = ((int)(varglobal.T2_processed_items * 100) / totalCount);
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread, "progress", varglobal.T2_folder_progress.ToString());
                    varglobal.T2_total_items++;
                    break;

                case 3:
                    varglobal.T3_processed_items++;
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread, "processed_items", varglobal.T3_processed_items.ToString());
                    varglobal.T3_folder_progress = ((int)(varglobal.T3_processed_items * 100) / totalCount);
                    varglobal.ini.IniWriteValue("PROGRESS" + nThread, "progress", varglobal.T3_folder_progress.ToString());
                    varglobal.T3_total_items++;
                    break;
            }
        }
        /// <summary>
        /// Clears the per-mailbox counters of thread 1, 2 or 3. Any other thread number leaves
        /// every counter unchanged.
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
        /// Clears only the per-thread folder percentage of thread 1, 2 or 3. Any other thread
        /// number changes nothing.
        /// </summary>
        private static void ResetFolderProgress(int nThread)
        {
            switch (nThread)
            {
                case 1:
                    varglobal.T1_folder_progress = 0;
                    break;

                case 2:
                    varglobal.T2_folder_progress = 0;
                    break;

                case 3:
                    varglobal.T3_folder_progress = 0;
                    break;
            }
        }
        /// <summary>
        /// Reads the total restored item count of thread 1, 2 or 3.
        /// </summary>
        private static Int32 ReturnMboxTotalItemsByThread(int nThread)
        {
            switch (nThread)
            {
                case 1: return varglobal.T1_total_items;
                case 2: return varglobal.T2_total_items;
                case 3: return varglobal.T3_total_items;
                // A return of 0 cannot be told apart from a mailbox that had no items restored.
                default: return 0;//means error
            }
        }
        /// <summary>
        /// Checks the shared INI for an abort request. When action is "AB" it writes Result "A" and
        /// Status "F" and logs the request. It returns nothing and throws nothing, so the caller's
        /// loop goes on.
        /// </summary>
        public static void CheckForAbort()
        {
            if (varglobal.ini.IniReadValue("STATUS", "action", "") == "AB")
            {
                varglobal.ini.IniWriteValue("STATUS", "Result", "A");
                varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                Utility.log("Abort called by the user. Now will exit from the backup.");
                // Result and Status are written a second time with the same values, as the abort
                // blocks in LoadItem and RestoreMailbox also do.
                varglobal.ini.IniWriteValue("STATUS", "Result", "A");
                varglobal.ini.IniWriteValue("STATUS", "Status", "F");
            }

        }
    }
}
