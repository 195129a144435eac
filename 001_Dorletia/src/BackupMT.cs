/*
 * Backs up Exchange mailboxes over EWS with Aspose.Email, either into one PST file per mailbox or
 * into a directory tree of item files. BackupMultithreadToPST and BackupMultithreadToEML parse the
 * mailbox list, set the static connection fields, size the per-thread arrays in varglobal and
 * start one task per non-empty partition of mailboxes. Each task runs a BackupMailboxList variant,
 * which impersonates each mailbox in turn and walks its folders recursively, handing each folder's
 * items to parallel SaveItemThread tasks, one per client in the thread's row of
 * varglobal.ewsclientMatrix. Progress, results and errors go to INI sections, and STATUS action is
 * polled between mailboxes to honour an abort.
 */
using Aspose.Email.Clients.Exchange.WebService;
using Aspose.Email.Storage.Pst;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Aspose.Email.Clients.Exchange;
using Aspose.Email.Clients;
using Aspose.Email;
using System.Security.Policy;

namespace Dorletia
{
    /// <summary>
    /// Every member is static, and the fields below are shared by all backup tasks of a run, so an
    /// entry method must set url, us and p before any worker or session refresh calls
    /// _GetEWSClient.
    /// </summary>
    public class BackupMT
    {
        //global variables
        static string us;
        /// <summary>
        /// us and p are the login values _GetEWSClient uses on the basic-auth path; the entry
        /// methods set p to the password argument and us to the username when that username appears
        /// in the mailbox list, otherwise to the first listed mailbox.
        /// </summary>
        static string p;
        /// <summary>
        /// Service endpoint for basic-auth clients, set from Utility.GetServiceUrl by the entry
        /// methods; the modern-auth path does not read it and asks Utility for its own endpoint.
        /// </summary>
        static string url;

        /// <summary>
        /// One field for all tasks: it holds whichever mailbox a worker started most recently, and
        /// the two-argument RefreshSession impersonates it after rebuilding a session.
        /// </summary>
        static string currMbox;

        /// <summary>
        /// Builds a new EWS client that impersonates the given primary SMTP address. With basic
        /// auth it logs in with url, us and p; with modern auth it obtains a token through the
        /// certificate login manager and pairs it with varglobal.microsoftAuth.user in an
        /// OAuthNetworkCredential. When the token is null or empty the method returns null instead
        /// of a client, and no impersonation is set.
        /// </summary>
        private static IEWSClient _GetEWSClient(string emailForImpersonate)
        {
            if (!varglobal.microsoftAuth.useModernAuth)
            {
                IEWSClient service = EWSClient.GetEWSClient(url, us, p);
                service.ImpersonateUser(ItemChoice.PrimarySmtpAddress, emailForImpersonate);
                return service;
            }
            else
            {
                // The false argument is passed straight to the login manager; only a null or empty
                // result changes the flow here.
                var token = OnedriveModule.LoginManager.GetTokenWithCertificate(false);
                if (token == null || token == "")
                {
                    return null;
                }

                OAuthNetworkCredential credentials = new OAuthNetworkCredential(varglobal.microsoftAuth.user, token);
                // The modern-auth endpoint comes from the authentication settings rather than from
                // the url field, so the server, domain and region arguments of a run do not affect
                // clients built on this path.
                IEWSClient service = EWSClient.GetEWSClient(Utility.GetServiceUrlFromMicrosoftAuthentication(), credentials);
                service.ImpersonateUser(ItemChoice.PrimarySmtpAddress, emailForImpersonate);
                return service;
            }
        }

        /// <summary>
        /// Returns the byte length of destPath\mailboxName.pst, or 0 when it cannot be read.
        /// FileInfo.Length throws FileNotFoundException for a missing file, so a missing PST is
        /// logged through the catch block and reported as size 0 instead of failing the mailbox.
        /// nThread only prefixes the error log lines.
        /// </summary>
        private static long GetPstSize(int nThread, string destPath, string mailboxName)
        {
            try
            {
                Utility.log("Getting information for file: " + destPath + "\\" + mailboxName + ".pst");
                // The path is built by string concatenation with a backslash, matching how
                // BackupMailboxList names the PST it creates.
                FileInfo pstFileInfo = new FileInfo(destPath + "\\" + mailboxName + ".pst");
                long fileSize = 0;
                if (pstFileInfo != null)
                {
                    Utility.log("File information retrieved successfully.");
                    fileSize = pstFileInfo.Length;
                    Utility.log("Size of " + destPath + "\\" + mailboxName + ".pst :" + fileSize);
                    return fileSize;
                }
                return 0;
            }
            catch (Exception ex)
            {
                Utility.log("T" + nThread + " - Error encountered while getting .pst file size for mailbox: " + mailboxName);
                Utility.log("T" + nThread + " - ErrorMessage: " + ex.Message);
                Utility.log("T" + nThread + " - ErrorCode: " + ex.HResult);
                Utility.log("T" + nThread + " - HexErrorCode:0x" + ex.HResult.ToString("X"));
                // Stack trace and source are flattened by replacing CRLF, a lone CR or a lone LF
                // with a space, so each log entry stays on one line.
                Utility.log("T" + nThread + " - StackTrace: " + (ex.StackTrace != null ? System.Text.RegularExpressions.Regex.Replace(ex.StackTrace, @"\r\n?|\n", " ") : ""));
                Utility.log("T" + nThread + " - Source: " + (ex.Source != null ? System.Text.RegularExpressions.Regex.Replace(ex.Source, @"\r\n?|\n", " ") : ""));
                return 0;
            }
        }

        /// <summary>
        /// Replaces the varglobal service slot for threads 1 to 5 with a new client impersonating
        /// us; any other nThread leaves every slot unchanged. A call that passes only nThread binds
        /// to this overload, because C# prefers the candidate that needs no default argument.
        /// </summary>
        public static void RefreshSession(int nThread)
        {
            switch(nThread)
            {
                case 1:
                    varglobal.service = _GetEWSClient(us);
                    break;
                case 2:
                    varglobal.service2 = _GetEWSClient(us);
                    break;
                case 3:
                    varglobal.service3 = _GetEWSClient(us);
                    break;
                case 4:
                    varglobal.service4 = _GetEWSClient(us);
                    break;
                case 5:
                    varglobal.service5 = _GetEWSClient(us);
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the slot through the one-argument overload and then, unless impersonateCurrMbox
        /// is false, switches the new client from us to currMbox. Because currMbox is shared, the
        /// mailbox used is whichever one a worker set last.
        /// </summary>
        public static void RefreshSession(int nThread, bool impersonateCurrMbox = true)
        {
            RefreshSession(nThread);
            if (!impersonateCurrMbox)
            {
                return;
            }
            switch (nThread)
            {
                case 1:
                    varglobal.service.ImpersonateUser(ItemChoice.PrimarySmtpAddress, currMbox);
                    break;
                case 2:
                    varglobal.service2.ImpersonateUser(ItemChoice.PrimarySmtpAddress, currMbox);
                    break;
                case 3:
                    varglobal.service3.ImpersonateUser(ItemChoice.PrimarySmtpAddress, currMbox);
                    break;
                case 4:
                    varglobal.service4.ImpersonateUser(ItemChoice.PrimarySmtpAddress, currMbox);
                    break;
                case 5:
                    varglobal.service5.ImpersonateUser(ItemChoice.PrimarySmtpAddress, currMbox);
                    break;
            }
        }

        /// <summary>
        /// Hands the caller a fresh client impersonating mailboxName through the out parameter. The
        /// retry loops pass an array element such as clientArray[0], so the new client is written
        /// straight into the thread's shared row and every later use of that slot sees it.
        /// </summary>
        public static void RefreshSessionRef(string mailboxName, out IEWSClient currentService)
        {
            currentService = _GetEWSClient(mailboxName);
        }

        /// <summary>
        /// Accepts either a comma-separated list or, when the argument contains a backslash, the
        /// path of a UTF-16 INI-style file. Example: file text "[LIST]", a newline, then
        /// "Mailboxes=alpha,beta" and CRLF loses the header and key through the Replace, splits on
        /// '\n' into "alpha,beta\r" and "", and yields alpha and beta. Names are not trimmed, so
        /// "alpha, beta" yields " beta" with a leading space.
        /// </summary>
        private static List<string> ParseMailboxList(string mailboxToBackup)
        {
            if (mailboxToBackup.Contains("\\"))
            {
                Utility.log("Ixlebex passed me temporary inipath for mailboxes to backup: " + mailboxToBackup);
                string text2;
                using (StreamReader reader = new StreamReader(mailboxToBackup, Encoding.GetEncoding("Unicode")))
                {
                    text2 = reader.ReadToEnd();
                }
                // The Replace matches only when the header is followed by Environment.NewLine and
                // then the key; any other layout leaves the text as read, and the first non-blank
                // line is then used whole.
                text2 = text2.Replace("[LIST]" + Environment.NewLine + "Mailboxes=", "");
                string[] allLines = text2.Split('\n');
                string mboxesLine = "";
                // A leading blank line, empty or a lone "\r" left over from CRLF, moves the list
                // to the second line. An empty file splits into a single empty element, so
                // indexing the second one throws IndexOutOfRangeException.
                if (String.IsNullOrEmpty(allLines[0]) || allLines[0] == "\r")
                {
                    mboxesLine = allLines[1];
                }
                else
                {
                    mboxesLine = allLines[0];
                }
                // TrimEnd removes the carriage return that splitting on '\n' leaves at the end of
                // a CRLF line, so the last mailbox name carries no "\r".
                return mboxesLine.TrimEnd('\r').Split(',').ToList();
            }
            else
            {
                // String.Split always returns at least one element, so the result is never an
                // empty list; an empty argument yields one empty name.
                return mailboxToBackup.Split(',').ToList();
            }
        }

        /// <summary>
        /// Exact, case-sensitive match through List.Contains, so a username that differs from the
        /// listed address only in letter case is not found and us falls back to the first mailbox.
        /// </summary>
        private static bool CheckUserMailbox(List<string> mboxesToBackup, string username)
        {
            return mboxesToBackup.Contains(username);
        }

        /// <summary>
        /// Probes the archive root with clientArray[0]. The first exception is logged, the client
        /// is disposed and replaced after a 5-second pause, and the probe repeats; a second
        /// exception returns null, as does a null folder info, and callers read null as no archive
        /// mailbox. Because clientArray is the thread's shared row, a replacement client stays in
        /// slot 0 for the rest of the mailbox.
        /// </summary>
        private static ExchangeFolderInfo GetArchiveMailbox(IEWSClient[] clientArray, string mailboxName, int nThread)
        {
            int loop_count = 0;
            while (true)
            {
                try
                {
                    ExchangeFolderInfo archiveFolderInfo = clientArray[0].GetFolderInfo("archiveroot");
                    if (archiveFolderInfo != null)
                    {
                        return archiveFolderInfo;
                    }
                    else
                    {
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    Utility.log("Error occurred while listing archive root items");
                    Utility.log("Error Message: " + ex.Message);
                    Utility.log("Error StackTrace: " + ex.StackTrace);
                    Utility.log("Hex ErrorCode:0x" + ex.HResult.ToString("X"));
                    // loop_count allows exactly one refresh: it is 0 on the first failure and 1 on
                    // the second, which then returns null.
                    if (loop_count < 1)
                    {
                        loop_count++;
                        Utility.log("T" + nThread + " - Session will be refreshed for thread no." + nThread);
                        //refresh IEWSClient
                        System.Threading.Thread.Sleep(5000);
                        // The old client is disposed before its slot is overwritten, so the slot
                        // never holds a disposed client once the refresh returns.
                        clientArray[0].Dispose();
                        RefreshSessionRef(mailboxName, out clientArray[0]);
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Reads STATUS action from varglobal.ini; the value "AB" is treated as an abort, as the
        /// log line states, and Result A and Status F are written before true is returned. Callers
        /// return at once on true. In this file the check runs only before each mailbox and after
        /// all tasks end, so an abort does not interrupt a folder that is being copied.
        /// </summary>
        private static bool CheckForAbort()
        {
            //check for abort
            if (varglobal.ini.IniReadValue("STATUS", "action", "") == "AB")
            {
                varglobal.ini.IniWriteValue("STATUS", "Result", "A");
                varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                Utility.log("Abort was called by the user. Now will exit from the backup function.");
                varglobal.ini.IniWriteValue("STATUS", "Result", "A");
                varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Entry point for PST backup. It writes the certificate and destination paths to STATUS,
        /// opens the optional network connection for the destination, then inside the main try
        /// partitions the mailboxes over tasks and waits for them. The network step sits outside
        /// that try, so any exception from it reaches the caller with no STATUS result written.
        /// Every failure inside the try ends in the outer catch, which writes Result E, Status F
        /// and the LAST_ERROR section.
        /// </summary>
        internal static void BackupMultithreadToPST(string username, string password, string servername, string domain, string isExchange365, string region, bool useModernAuth, string appID, string certificatePath, string certificatePassword, string mailboxToBackup, string destpath, bool useTracing, string tracingLog, string networkUser, string networkPass, string IMPusername, string IMPpassword, bool includeArchive)
        {
            //import license
            License license = new License();
            // Set first so that every later Aspose.Email call of the run, including client
            // creation and PST writing, runs under this license.
            license.SetLicense("Ixlebex.Exchange365.lic");

            varglobal.ini.IniWriteValue("STATUS", "CertPath", certificatePath);

            varglobal.ini.IniWriteValue("STATUS", "DestPath", destpath);

            string networkImpersonationConnection = "";
            // The connection is made only when both networkUser and networkPass differ from ""; a
            // null value is also unequal to "" and passes this test.
            if (networkUser != "" && networkPass != "")
            {
                Utility.log("Network credentials passed to IxlebexP2V. Connection will be created for destination path: " + destpath);
                MyNetworkUtility.getNetworkImpersonationRights(destpath, IMPusername, IMPpassword, networkUser, networkPass, out networkImpersonationConnection);
                Utility.log("Network connection created successfully for destination path: " + destpath);
            }

            try
            {
                Utility.log("Backup of the mailboxes called");
                varglobal.processed_items = 0;
                // LastWrite is a UTC timestamp in yyyyMMddHHmmss form, fourteen digits, and is
                // refreshed many times during the run, so its value shows when the run last
                // reported anything.
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                // ToUpper makes the flag case-insensitive, so "yes" and "Yes" both match; any
                // other value leaves the SERVER section untouched.
                if (isExchange365.ToUpper() == "YES")
                {
                    varglobal.ini.IniWriteValue("SERVER", "IsOutlook365", "Yes");
                    varglobal.ini.IniWriteValue("SERVER", "Region", region);
                }

                //parse mailboxes to backup
                List<string> mboxesToBackup = ParseMailboxList(mailboxToBackup);
                // The endpoint is computed from the server, domain, region and Exchange 365 flag
                // and is passed both to the workers and to the url field.
                string serviceUrl = Utility.GetServiceUrl(isExchange365, servername, domain, region);

                // These statics are set before any task starts, because the modern-auth workers
                // and every session refresh build their clients from them.
                url = serviceUrl;
                // us falls back to the first listed mailbox when username is not in the list;
                // since the parsed list always has at least one element, FirstOrDefault does not
                // return null here.
                us = CheckUserMailbox(mboxesToBackup, username) ? username : (mboxesToBackup.FirstOrDefault());
                p = password;

                // Partition may return empty lists; if it returns lists of sizes 2, 1 and 0, the
                // loop counts 2 and only two tasks are started. The tasks take partitions 0 to
                // ActualsNumThreads - 1, so this count matches the non-empty lists only when those
                // come first in the array.
                List<string>[] mailboxListArray = Utility.Partition(mboxesToBackup, varglobal.numthreads);

                int ActualsNumThreads = 0;
                foreach (List<string> l in mailboxListArray)
                {
                    //if this mailbox has no entry, we don't need a new thread for it.
                    if (l.Count > 0)
                    {
                        ActualsNumThreads++;
                    }
                }

                // varglobal.numthreads is overwritten with the real task count, so every later
                // reader sees the reduced figure rather than the configured one.
                varglobal.numthreads = ActualsNumThreads;

                Task[] task = new Task[ActualsNumThreads];
                // Each per-thread array gets one slot per task and is indexed by threadIndex; they
                // are recreated for every run, so counts left from an earlier run in the same
                // process are discarded.
                varglobal.mailboxsizeArray = new long[ActualsNumThreads];
                varglobal.processeditemsArray = new long[ActualsNumThreads];
                varglobal.totalitemsArray = new long[ActualsNumThreads];
                varglobal.folderprogressArray = new int[ActualsNumThreads];

                // One client array per task, each of length numDownloadThreads. A row is added
                // before its task is started, because BackupMailboxList reads
                // varglobal.ewsclientMatrix[threadIndex] as soon as it runs.
                varglobal.ewsclientMatrix = new List<IEWSClient[]>();

                for (int i = 0; i < ActualsNumThreads; i++)
                {
                    varglobal.ewsclientMatrix.Add(new IEWSClient[varglobal.numDownloadThreads]);

                    // temp copies i so each lambda captures its own index; a lambda capturing i
                    // directly could see a later value, up to ActualsNumThreads, and index past
                    // the arrays.
                    int temp = i;

                    // The overload is chosen by argument count: the modern-auth worker takes
                    // appID, certificatePath and certificatePassword, the basic-auth worker only
                    // username and password.
                    if (useModernAuth)
                    {
                        task[i] = Task.Factory.StartNew(() => BackupMailboxList(temp, mailboxListArray[temp], domain, serviceUrl, destpath, appID, certificatePath, certificatePassword, includeArchive, false));
                    }
                    else
                    {
                        task[i] = Task.Factory.StartNew(() => BackupMailboxList(temp, mailboxListArray[temp], domain, serviceUrl, destpath, username, password, includeArchive, false));
                    }
                }

                // One PST writer slot per task; FolderFilesBKPtoPST stores a new writer in its
                // thread's slot for every folder that holds items.
                varglobal.writerThreads = new PstWriterThread[ActualsNumThreads];

                try
                {
                    // WaitAll throws AggregateException when any worker task faults. Per-mailbox
                    // errors are caught inside BackupMailboxList, so this handler is reached by
                    // failures outside that try, such as client creation, impersonation, the abort
                    // check or the restore of an earlier PST.
                    Task.WaitAll(task);
                    // After all tasks end, an abort request leaves the run without writing Result
                    // O; CheckForAbort has already written the abort values to STATUS.
                    if (CheckForAbort())
                    {
                        return;
                    }
                }
                catch (AggregateException ex)
                {
                    varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                    varglobal.ini.IniWriteValue("STATUS", "Result", "E");

                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                    //catch yielded exceptions
                    int i = 0;

                    // InnerException is the first fault and is logged with an EXC prefix; the loop
                    // below then logs every fault with its index, so the first one appears twice.
                    // Each pass overwrites LAST_THREAD_ERROR and varglobal.Error, so they end up
                    // holding the last fault in the collection.
                    if (ex.InnerException != null)
                    {
                        varglobal.Error = ex.InnerException.Message;
                        Utility.log("EXC-" + ex.InnerException.Message);
                        Utility.log("EXC-" + ex.InnerException.StackTrace);
                        Utility.log("EXC-" + ex.InnerException.Source);
                        varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "HRESULT", ex.InnerException.HResult == 0 ? "" : ex.InnerException.HResult.ToString());
                        varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "DATE", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "MESSAGE", ex.InnerException.Message);
                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    }
                    foreach (var e in ex.InnerExceptions)
                    {
                        varglobal.Error = e.Message;
                        Utility.log(i + "-" + e.Message);
                        Utility.log(i + "-" + e.StackTrace);
                        Utility.log(i + "-" + e.Source);
                        varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "HRESULT", e.HResult == 0 ? "" : e.HResult.ToString());
                        varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "DATE", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "MESSAGE", e.Message);
                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        i++;
                    }
                    // The generic exception is caught by the outer catch of this method, which
                    // writes Status and Result again and adds LAST_ERROR with this generic message
                    // rather than the inner ones.
                    throw new Exception("One or more errors occured. Please check logs");
                }

                // Each mailbox with failed items gets a MAILBOXES_ERRORS entry with those items
                // joined by "|"; for example, entries a and b are written as "a|b".
                foreach (string failedMbox in varglobal.FailedItemsByMailbox.Keys)
                {
                    varglobal.ini.IniWriteValue("MAILBOXES_ERRORS", failedMbox, string.Join("|", varglobal.FailedItemsByMailbox[failedMbox]));
                }
                Utility.log("Backup completed successfully.");

                // A run that reaches here gets Status F and Result O even when some mailboxes
                // failed; the outcome of each mailbox is in MAILBOXES as a True|... value or
                // False.
                varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                varglobal.ini.IniWriteValue("STATUS", "Result", "O");


                varglobal.ini.IniWriteValue("STATUS", "Result", "O");
                varglobal.ini.IniWriteValue("STATUS", "Status", "F");
            }
            catch (Exception ex)
            {
                // Catches everything raised inside the try, including the generic rethrow from the
                // AggregateException handler, so this method does not throw to its caller from
                // that region.
                varglobal.Error = ex.Message;
                Utility.log(ex.Message);
                Utility.log(ex.StackTrace);
                Utility.log(ex.Source);
                varglobal.ini.IniWriteValue("STATUS", "Result", "E");
                varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                varglobal.ini.IniWriteValue("STATUS", "Result", "E");
                varglobal.ini.IniWriteValue("LAST_ERROR", "HRESULT", ex.HResult == 0 ? "" : ex.HResult.ToString());
                varglobal.ini.IniWriteValue("LAST_ERROR", "DATE", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                varglobal.ini.IniWriteValue("LAST_ERROR", "MESSAGE", ex.Message);
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            }
        }

        /// <summary>
        /// Modern-auth worker for one task. It fills this thread's row of clients, all first
        /// impersonating us, then backs up each assigned mailbox in list order. Client creation,
        /// the abort check and impersonation sit outside the per-mailbox try, so an exception there
        /// faults the whole task; any other mailbox error is logged, recorded as False in MAILBOXES
        /// and in FailedMailboxes, and the loop moves on to the next mailbox.
        /// </summary>
        internal static void BackupMailboxList(int threadIndex, List<string> mailboxList, string domain, string serviceUrl, string destPath, string appID, string certificatePath, string certificatePassword, bool includeArchive, bool includePFold)
        {
            IEWSClient[] clientArray = varglobal.ewsclientMatrix[threadIndex];

            // Slot 0 is the client for folder listing and archive probing; slots 1 and up serve
            // only the parallel item downloads, and slot 0 also downloads its own partition.
            clientArray[0] = _GetEWSClient(us);


            // With numDownloadThreads equal to 1 this loop does not run and slot 0 does all the
            // work.
            for (int i = 1; i < varglobal.numDownloadThreads; i++)
            {
                clientArray[i] = _GetEWSClient(us);
            }

            foreach (string mailboxNameFromList in mailboxList)
            {
                Utility.log("Given mailbox name: " + mailboxNameFromList);
                string mailboxName = mailboxNameFromList;
                // currMbox is shared by every task, so it names the mailbox most recently started
                // by any thread, not necessarily this thread's.
                currMbox = mailboxName;
                // Before the abort check, this thread's size, processed-item and folder-progress
                // counters are zeroed so the values reported for this mailbox do not carry over
                // from the previous one.
                Utility.log("Now will backup mailbox: " + mailboxName);

                //Reset variables for threads;
                varglobal.mailboxsizeArray[threadIndex] = 0;
                varglobal.processeditemsArray[threadIndex] = 0;
                varglobal.folderprogressArray[threadIndex] = 0;

                // Checked before each mailbox, so an abort lets the current mailbox finish and
                // skips the rest of this thread's list.
                if (CheckForAbort())
                {
                    return;
                }

                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                // Every client of the row is switched to the mailbox, because each download task
                // uses its own client and all of them must read the same mailbox.
                for (int thread = 0; thread < varglobal.numDownloadThreads; thread++)
                {
                    clientArray[thread].ImpersonateUser(ItemChoice.PrimarySmtpAddress, mailboxName);
                }

                // pstPath2 keeps the previous backup while the new one is written: an existing
                // X.pst is renamed to _OLD_X.pst, and a stale _OLD_ file is deleted first because
                // File.Move throws when the target exists. On success the _OLD_ file is deleted;
                // on failure the new file is removed and the old one moved back.
                string pstPath1 = destPath + "\\" + mailboxName + ".pst"; ;
                string pstPath2 = destPath + "\\_OLD_" + mailboxName + ".pst";
                bool previousFileExists = false;

                try
                {
                    Utility.log("Thread " + threadIndex + " will backup mailbox: " + mailboxName);

                    // When no earlier PST exists, previousFileExists stays false and neither the
                    // final delete nor the restore in the catch block runs.
                    if (File.Exists(pstPath1))
                    {
                        if (File.Exists(pstPath2))
                        {
                            Utility.log("Deleting previous _old file...");
                            File.Delete(pstPath2);
                            Utility.log("Previous _old file deleted successfully.");
                        }
                        // The flag is set only after the move succeeds, so a failed move leaves
                        // nothing to restore in the catch block.
                        File.Move(pstPath1, pstPath2);
                        previousFileExists = true;
                    }

                    //create pst file and set mailboxName for current thread working area
                    using (PersonalStorage pstFile = PersonalStorage.Create(destPath + "\\" + mailboxName + ".pst", FileFormatVersion.Unicode))
                    {
                        //create Backup folder inside pst file (root>Backup yyyymmdd)
                        FolderInfo folderInfoPst = pstFile.RootFolder.AddSubFolder("Backup" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        //Get root mailbox folder
                        string folder_id = clientArray[0].GetMailboxInfo().RootUri;

                        // total_email_items is a varglobal field written by every task; it is
                        // zeroed at the start of each mailbox and the PROCESSED_EMAIL_ITEMS entry
                        // starts from that value before being overwritten with this thread's count
                        // after the walk.
                        varglobal.total_email_items = 0;
                        varglobal.ini.IniWriteValue("PROCESSED_EMAIL_ITEMS", mailboxName, varglobal.total_email_items.ToString());

                        // In FolderFilesBKPtoPST, path serves only as log text and as the base of
                        // the paths handed to recursive calls, while pstFilePath lets a failed
                        // folder creation reopen the storage from disk.
                        var path = Path.Combine(destPath, mailboxName);
                        var pstFilePath = Path.Combine(destPath, mailboxName + ".pst");

                        //BKP to PST
                        FolderFilesBKPtoPST(threadIndex, clientArray, pstFile, folderInfoPst.EntryIdString, folder_id, path, mailboxName, true, pstFilePath);
                        // These two entries are written after the primary walk and before the
                        // archive walk, while the MAILBOXES entry further down is written after
                        // it.
                        varglobal.ini.IniWriteValue("PROCESSED_EMAIL_ITEMS", mailboxName, varglobal.processeditemsArray[threadIndex].ToString());
                        varglobal.ini.IniWriteValue("TOTAL_ITEMS", mailboxName, varglobal.totalitemsArray[threadIndex].ToString());

                        // The archive is copied only when the probe finds an archive root; its
                        // content is read from archivemsgfolderroot into a PST folder named
                        // ArchiveMailbox directly under the PST root, beside the timestamped
                        // Backup folder.
                        if (includeArchive)
                        {
                            ExchangeFolderInfo archiveMailboxInfo = GetArchiveMailbox(clientArray, mailboxName, threadIndex);
                            if (archiveMailboxInfo != null)
                            {
                                // slot 0 may have been replaced by GetArchiveMailbox, in which
                                // case this lookup already runs on the new client.
                                string archiveMailboxUri = clientArray[0].GetFolderInfo("archivemsgfolderroot").Uri;
                                FolderInfo archivePstFolderInfo = pstFile.RootFolder.AddSubFolder("ArchiveMailbox");
                                FolderFilesBKPtoPST(threadIndex, clientArray, pstFile, archivePstFolderInfo.EntryIdString, archiveMailboxUri, path, mailboxName, true, pstFilePath);
                            }
                            else
                            {
                                Utility.log("No archive mailbox found for the mailbox: " + mailboxName);
                            }
                        }
                        // Public-folder errors are logged and swallowed here, so they do not mark
                        // the mailbox as failed and do not trigger the PST restore.
                        if(includePFold)
                        {
                            try
                            {
                                BackupPublicFolderToPst(threadIndex, clientArray, pstFile, folderInfoPst.EntryIdString, path, mailboxName, true, pstFilePath);
                            }
                            catch(Exception ex)
                            {
                                Utility.log("T" + threadIndex + " - Error in backing up PublicFolders for the mailbox " + mailboxName);
                                Utility.log("T" + threadIndex + " - ErrorMessage: " + ex.Message);
                                Utility.log("T" + threadIndex + " - ErrorCode: " + ex.HResult);
                                Utility.log("T" + threadIndex + " - HexErrorCode:0x" + ex.HResult.ToString("X"));
                                Utility.log("T" + threadIndex + " - StackTrace: " + (ex.StackTrace != null ? System.Text.RegularExpressions.Regex.Replace(ex.StackTrace, @"\r\n?|\n", " ") : ""));
                                Utility.log("T" + threadIndex + " - Source: " + (ex.Source != null ? System.Text.RegularExpressions.Regex.Replace(ex.Source, @"\r\n?|\n", " ") : ""));

                            }
                        }
                    }


                    //get pst file size
                    long pstFileSize = GetPstSize(threadIndex, destPath, mailboxName);

                    //at the end of the function it writes the size in bytes of the .pst file for the mailbox

                    var res = "True|" + varglobal.totalitemsArray[threadIndex].ToString() + "|" + pstFileSize;

                    // The size is read after the using block has disposed the storage. Example: a
                    // total of 120 items and a 5242880-byte file give "True|120|5242880"; a
                    // missing file gives size 0.
                    varglobal.ini.IniWriteValue("MAILBOXES", mailboxName, res);

                    // Deleting the previous copy is best effort: a failure is logged and the
                    // mailbox still counts as backed up, leaving the _OLD_ file in place, where
                    // the next run for this mailbox deletes it before renaming.
                    if (previousFileExists)
                    {
                        try
                        {
                            if (File.Exists(pstPath2))
                            {
                                Utility.log("T" + threadIndex + " - Deleting old file: " + pstPath2);
                                File.Delete(pstPath2);
                                Utility.log("T" + threadIndex + " - Old file deleted successfully.");
                            }
                        }
                        catch (Exception ex)
                        {
                            Utility.log("T" + threadIndex + " - Error in deleting old file: " + pstPath2);
                            Utility.log("T" + threadIndex + " - ErrorMessage: " + ex.Message);
                            Utility.log("T" + threadIndex + " - ErrorCode: " + ex.HResult);
                            Utility.log("T" + threadIndex + " - HexErrorCode:0x" + ex.HResult.ToString("X"));
                            Utility.log("T" + threadIndex + " - StackTrace: " + (ex.StackTrace != null ? System.Text.RegularExpressions.Regex.Replace(ex.StackTrace, @"\r\n?|\n", " ") : ""));
                            Utility.log("T" + threadIndex + " - Source: " + (ex.Source != null ? System.Text.RegularExpressions.Regex.Replace(ex.Source, @"\r\n?|\n", " ") : ""));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Utility.log("T" + threadIndex + " - Error encountered while backing up mailbox: " + mailboxName);
                    Utility.log("T" + threadIndex + " - ErrorMessage: " + ex.Message);
                    Utility.log("T" + threadIndex + " - ErrorCode: " + ex.HResult);
                    Utility.log("T" + threadIndex + " - HexErrorCode:0x" + ex.HResult.ToString("X"));
                    Utility.log("T" + threadIndex + " - StackTrace: " + (ex.StackTrace != null ? System.Text.RegularExpressions.Regex.Replace(ex.StackTrace, @"\r\n?|\n", " ") : ""));
                    Utility.log("T" + threadIndex + " - Source: " + (ex.Source != null ? System.Text.RegularExpressions.Regex.Replace(ex.Source, @"\r\n?|\n", " ") : ""));
                    // Progress is forced to 100 so the thread's PROGRESS section does not stay at
                    // a partial value after a failure.
                    varglobal.ini.IniWriteValue("PROGRESS" + (threadIndex + 1), "progress", "100");
                    // False carries no counts or size, unlike the True|total|size value written on
                    // success.
                    varglobal.ini.IniWriteValue("MAILBOXES", mailboxName, "False");
                    varglobal.FailedMailboxes.Add(mailboxName);

                    // The restore runs only when this run renamed an earlier file; without one,
                    // any partly written PST stays at pstPath1. Exceptions from the delete or move
                    // here are not caught, so they fault the task and surface as the
                    // AggregateException in the entry method.
                    if (previousFileExists)
                    {
                        if (File.Exists(pstPath1))
                        {
                            Utility.log("T" + threadIndex + " - Deleting new that gave error: " + pstPath1);
                            File.Delete(pstPath1);
                            Utility.log("T" + threadIndex + " - New file deleted successfully.");
                        }
                        // Runs after the failed new file has been deleted, because File.Move
                        // throws when the target path already exists.
                        File.Move(pstPath2, pstPath1);
                    }
                }
            }
        }

        /// <summary>
        /// Basic-auth worker with the same mailbox loop as the modern-auth overload, except that
        /// its initial clients log in with serviceUrl, username and password rather than through
        /// _GetEWSClient. Session refreshes in the folder walk still go through RefreshSessionRef,
        /// so any replaced client is built from url, us and p instead.
        /// </summary>
        internal static void BackupMailboxList(int threadIndex, List<string> mailboxList, string domain, string serviceUrl, string destPath, string username, string password, bool includeArchive, bool includePFold)
        {
            IEWSClient[] clientArray = varglobal.ewsclientMatrix[threadIndex];

            // These clients carry no impersonation until the per-mailbox loop switches every slot
            // to the mailbox.
            clientArray[0] = EWSClient.GetEWSClient(serviceUrl, username, password);

            for(int i = 1; i < varglobal.numDownloadThreads; i++)
            {
                clientArray[i] = EWSClient.GetEWSClient(serviceUrl, username, password);
            }

            foreach (string mailboxNameFromList in mailboxList)
            {
                Utility.log("Given mailbox name: " + mailboxNameFromList);
                string mailboxName = mailboxNameFromList;
                currMbox = mailboxName;
                Utility.log("Now will backup mailbox: " + mailboxName);

                //Reset variables for threads;
                varglobal.mailboxsizeArray[threadIndex] = 0;
                varglobal.processeditemsArray[threadIndex] = 0;
                varglobal.folderprogressArray[threadIndex] = 0;

                // An abort request stops this thread before its next mailbox; mailboxes already
                // finished keep their MAILBOXES entries.
                if(CheckForAbort())
                {
                    return;
                }

                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                // All download clients must impersonate the mailbox before the walk, because slot
                // 0 lists folders and every slot fetches items.
                for (int thread = 0; thread < varglobal.numDownloadThreads; thread++) 
                {
                    clientArray[thread].ImpersonateUser(ItemChoice.PrimarySmtpAddress, mailboxName);
                }

                string pstPath1 = destPath + "\\" + mailboxName + ".pst"; ;
                string pstPath2 = destPath + "\\_OLD_" + mailboxName + ".pst";
                bool previousFileExists = false;

                try
                {
                    Utility.log("Thread " + threadIndex + " will backup mailbox: " + mailboxName);

                    // Rotation works as in the modern-auth overload: the earlier PST is kept as
                    // _OLD_ until the new one has been written and its result recorded.
                    if (File.Exists(pstPath1))
                    {
                        if (File.Exists(pstPath2))
                        {
                            Utility.log("Deleting previous _old file...");
                            File.Delete(pstPath2);
                            Utility.log("Previous _old file deleted successfully.");
                        }
                        File.Move(pstPath1, pstPath2);
                        previousFileExists = true;
                    }

                    //create pst file and set mailboxName for current thread working area
                    using (PersonalStorage pstFile = PersonalStorage.Create(destPath + "\\" + mailboxName + ".pst", FileFormatVersion.Unicode))
                    {
                        //create Backup folder inside pst file (root>Backup yyyymmdd)
                        FolderInfo folderInfoPst = pstFile.RootFolder.AddSubFolder("Backup" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        //Get root mailbox folder
                        string folder_id = clientArray[0].GetMailboxInfo().RootUri;

                        varglobal.total_email_items = 0;
                        varglobal.ini.IniWriteValue("PROCESSED_EMAIL_ITEMS", mailboxName, varglobal.total_email_items.ToString());

                        // path is passed only as a label and as the base for subfolder paths;
                        // pstFilePath is what FolderFilesBKPtoPST reopens when the storage root
                        // becomes null.
                        var path = Path.Combine(destPath, mailboxName);
                        var pstFilePath = Path.Combine(destPath, mailboxName + ".pst");

                        //BKP to PST
                        FolderFilesBKPtoPST(threadIndex, clientArray, pstFile, folderInfoPst.EntryIdString, folder_id, path, mailboxName, true, pstFilePath);
                        varglobal.ini.IniWriteValue("PROCESSED_EMAIL_ITEMS", mailboxName, varglobal.processeditemsArray[threadIndex].ToString());
                        varglobal.ini.IniWriteValue("TOTAL_ITEMS", mailboxName, varglobal.totalitemsArray[threadIndex].ToString());

                        // Archive handling matches the other overload; GetArchiveMailbox may
                        // replace slot 0, and the new client then reads archivemsgfolderroot.
                        if (includeArchive)
                        {
                            ExchangeFolderInfo archiveMailboxInfo = GetArchiveMailbox(clientArray, mailboxName, threadIndex);
                            if (archiveMailboxInfo != null)
                            {
                                string archiveMailboxUri = clientArray[0].GetFolderInfo("archivemsgfolderroot").Uri;
                                FolderInfo archivePstFolderInfo = pstFile.RootFolder.AddSubFolder("ArchiveMailbox");
                                FolderFilesBKPtoPST(threadIndex, clientArray, pstFile, archivePstFolderInfo.EntryIdString, archiveMailboxUri, path, mailboxName, true, pstFilePath);
                            }
                            else
                            {
                                Utility.log("No archive mailbox found for the mailbox: " + mailboxName);
                            }
                        }
                        if(includePFold)
                        {
                            try
                            {
                                BackupPublicFolderToPst(threadIndex, clientArray, pstFile, folderInfoPst.EntryIdString, path, mailboxName, true, pstFilePath);
                            }
                            catch(Exception ex)
                            {
                                Utility.log("T" + threadIndex + " - Error in backing up PublicFolders for the mailbox " + mailboxName);
                                Utility.log("T" + threadIndex + " - ErrorMessage: " + ex.Message);
                                Utility.log("T" + threadIndex + " - ErrorCode: " + ex.HResult);
                                Utility.log("T" + threadIndex + " - HexErrorCode:0x" + ex.HResult.ToString("X"));
                                Utility.log("T" + threadIndex + " - StackTrace: " + (ex.StackTrace != null ? System.Text.RegularExpressions.Regex.Replace(ex.StackTrace, @"\r\n?|\n", " ") : ""));
                                Utility.log("T" + threadIndex + " - Source: " + (ex.Source != null ? System.Text.RegularExpressions.Regex.Replace(ex.Source, @"\r\n?|\n", " ") : ""));

                            }
                        }
                    }
                    

                    //get pst file size
                    long pstFileSize = GetPstSize(threadIndex, destPath, mailboxName);

                    //at the end of the function it writes the size in bytes of the .pst file for the mailbox

                    var res = "True|" + varglobal.totalitemsArray[threadIndex].ToString() + "|" + pstFileSize;

                    // The success entry joins True, this thread's total-item count and the PST
                    // byte size with "|".
                    varglobal.ini.IniWriteValue("MAILBOXES", mailboxName, res);

                    // As in the other overload, a failed delete of the _OLD_ file is logged and
                    // does not change the success entry written above.
                    if (previousFileExists)
                    {
                        try
                        {
                            if (File.Exists(pstPath2))
                            {
                                Utility.log("T" + threadIndex + " - Deleting old file: " + pstPath2);
                                File.Delete(pstPath2);
                                Utility.log("T" + threadIndex + " - Old file deleted successfully.");
                            }
                        }
                        catch (Exception ex)
                        {
                            Utility.log("T" + threadIndex + " - Error in deleting old file: " + pstPath2);
                            Utility.log("T" + threadIndex + " - ErrorMessage: " + ex.Message);
                            Utility.log("T" + threadIndex + " - ErrorCode: " + ex.HResult);
                            Utility.log("T" + threadIndex + " - HexErrorCode:0x" + ex.HResult.ToString("X"));
                            Utility.log("T" + threadIndex + " - StackTrace: " + (ex.StackTrace != null ? System.Text.RegularExpressions.Regex.Replace(ex.StackTrace, @"\r\n?|\n", " ") : ""));
                            Utility.log("T" + threadIndex + " - Source: " + (ex.Source != null ? System.Text.RegularExpressions.Regex.Replace(ex.Source, @"\r\n?|\n", " ") : ""));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Utility.log("T" + threadIndex + " - Error encountered while backing up mailbox: " + mailboxName);
                    Utility.log("T" + threadIndex + " - ErrorMessage: " + ex.Message);
                    Utility.log("T" + threadIndex + " - ErrorCode: " + ex.HResult);
                    Utility.log("T" + threadIndex + " - HexErrorCode:0x" + ex.HResult.ToString("X"));
                    Utility.log("T" + threadIndex + " - StackTrace: " + (ex.StackTrace != null ? System.Text.RegularExpressions.Regex.Replace(ex.StackTrace, @"\r\n?|\n", " ") : ""));
                    Utility.log("T" + threadIndex + " - Source: " + (ex.Source != null ? System.Text.RegularExpressions.Regex.Replace(ex.Source, @"\r\n?|\n", " ") : ""));
                    varglobal.ini.IniWriteValue("PROGRESS" + (threadIndex + 1), "progress", "100");
                    varglobal.ini.IniWriteValue("MAILBOXES", mailboxName, "False");
                    varglobal.FailedMailboxes.Add(mailboxName);

                    // Restore of the earlier PST; uncaught exceptions here fault this worker's
                    // task and end its remaining mailboxes.
                    if (previousFileExists)
                    {
                        if (File.Exists(pstPath1))
                        {
                            Utility.log("T" + threadIndex + " - Deleting new that gave error: " + pstPath1);
                            File.Delete(pstPath1);
                            Utility.log("T" + threadIndex + " - New file deleted successfully.");
                        }
                        File.Move(pstPath2, pstPath1);
                    }
                }
            }
        }

        /// <summary>
        /// Copies every subfolder of mailbox folder folder_id, depth first, into the PST folder
        /// pstFolderEntryId, so the PST tree mirrors the mailbox tree. Slot 0 lists subfolders and
        /// item ids; a folder's item ids are partitioned over all clients, each partition saved by
        /// a SaveItemToPst task, and the thread's PstWriterThread then consumes the results.
        /// Listing failures are retried once after a session refresh and then rethrown, and a
        /// faulted download task becomes a generic exception; both leave the method and mark the
        /// mailbox failed in BackupMailboxList.
        /// </summary>
        internal static void FolderFilesBKPtoPST(int threadIndex, IEWSClient[] clientArray, PersonalStorage pstFile, string pstFolderEntryId, string folder_id, string path, string MboxName, bool create_empty_folders, string pstFilePath)
        {
            // The section name uses threadIndex + 1, so task 0 reports into PROGRESS1 and task 2
            // into PROGRESS3.
            varglobal.ini.IniWriteValue("PROGRESS" + (threadIndex + 1).ToString(), "current_mailbox", MboxName);
            string id = folder_id;

            ExchangeFolderInfoCollection l = new ExchangeFolderInfoCollection();

            int loop_count = 0;

            while (true)
            {
                try
                {
                    // The first failure waits 10 seconds, disposes slot 0 and replaces it with a
                    // client impersonating MboxName; the second failure is rethrown by the bare
                    // throw, which keeps the original stack trace.
                    l = clientArray[0].ListSubFolders(id);
                    break;
                }
                catch (Exception ex)
                {
                    Utility.log("Error occurred while listing subfolders of current folder: " + id);
                    Utility.log("Error Message: " + ex.Message);
                    Utility.log("Error StackTrace: " + ex.StackTrace);
                    Utility.log("Hex ErrorCode:0x" + ex.HResult.ToString("X"));
                    // loop_count allows one refresh per listing of this folder; each recursive
                    // call has its own counter.
                    if (loop_count < 1)
                    {
                        loop_count++;
                        System.Threading.Thread.Sleep(10000);
                        //refresh IEWSClient
                        clientArray[0].Dispose();
                        RefreshSessionRef(MboxName, out clientArray[0]);
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            foreach (ExchangeFolderInfo f in l)
            {
                FolderInfo destFolder = null;
                FolderInfo fileFolder = null;

                try
                {
                    // The parent PST folder is looked up by entry id inside each iteration, so
                    // after the storage has been reopened below, later lookups go to the reopened
                    // file. The 500 ms pause comes before every folder creation.
                    destFolder = pstFile.GetFolderById(pstFolderEntryId);
                    Utility.log("Got current folder info successfully (" + destFolder.DisplayName + ")");
                    System.Threading.Thread.Sleep(500);
                    fileFolder = destFolder.AddSubFolder(f.DisplayName, f.FolderClass);
                }
                catch (Exception ex)
                {
                    // When creation fails and the storage root is null, the storage is disposed
                    // and reopened from pstFilePath into this call's pstFile variable. The retry
                    // then adds the folder under a suffixed name, for example "Inbox_BKP_"
                    // followed by the 14-digit UTC timestamp; an exception from the retry is not
                    // caught and leaves the method.
                    if (pstFile.RootFolder == null)
                    {
                        pstFile.Dispose();
                        pstFile = PersonalStorage.FromFile(pstFilePath);
                    }

                    Utility.log("CF-Error in creating folder: " + f.DisplayName + " - Ixlebex will try again now.");
                    Utility.log("CF-ErrorStackTrace: " + ex.StackTrace);
                    Utility.log("CF-ErrorMessage: " + ex.Message);
                    Utility.log("CF-ErrorCode: " + ex.HResult);
                    

                    destFolder = pstFile.GetFolderById(pstFolderEntryId);
                    // The suffixed name lets the retry succeed when the plain name cannot be
                    // created under the parent.
                    fileFolder = destFolder.AddSubFolder(f.DisplayName + "_BKP_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"), f.FolderClass);
                }
                string currentFolderEntryId = "";
                // A null folder from AddSubFolder skips this subfolder and its whole subtree,
                // since there is no PST parent for their content.
                if (fileFolder != null)
                {
                    currentFolderEntryId = fileFolder.EntryIdString;
                }
                else
                {
                    Utility.log("CF-Skipping folder: " + f.DisplayName + " due to error in creating folder inside .pst file.");
                    continue;
                }


                Utility.log("Mailbox: " + MboxName + " - Searching inside folder: " + f.DisplayName);
                // ChildFolderCount and TotalCount from the listing pick the branch: no items and
                // no children only logs; no items but children recurses; any items are downloaded,
                // and then the subfolders are walked regardless of ChildFolderCount.
                int SubfoldersCount = f.ChildFolderCount;
                int f_totalcount = f.TotalCount;
                // The cleaned name is used for the INI progress value and the path label; the PST
                // folder itself keeps the raw DisplayName.
                string cleanFolderName = Utility.RemoveSpecialCharacters(f.DisplayName);
                varglobal.folderprogressArray[threadIndex] = 0;
                varglobal.ini.IniWriteValue("PROGRESS" + (threadIndex + 1).ToString(), "progress", varglobal.folderprogressArray[threadIndex].ToString());
                varglobal.ini.IniWriteValue("PROGRESS" + (threadIndex + 1).ToString(), "current_folder", cleanFolderName);
                varglobal.ini.IniWriteValue("PROGRESS" + (threadIndex + 1).ToString(), "total_items", f_totalcount.ToString());
                string path_subFolder = Path.Combine(path, Utility.RemoveSpecialCharacters(f.DisplayName));
                Utility.log("Items will be saved inside " + path_subFolder);
                if (f_totalcount == 0 && SubfoldersCount == 0)
                {
                    Utility.log("No Items and Folders found.");
                }
                else if (f_totalcount == 0 && SubfoldersCount != 0)
                {
                    // destPath here is only the label for the recursive call; the recursion passes
                    // this folder's PST entry id as the new parent and its Uri as the mailbox
                    // folder to list.
                    string destPath = Path.Combine(path, Utility.RemoveSpecialCharacters(f.DisplayName));
                    varglobal.ini.IniWriteValue("PROGRESS" + (threadIndex + 1).ToString(), "total_items", f_totalcount.ToString());

                    FolderFilesBKPtoPST(threadIndex, clientArray, pstFile, currentFolderEntryId, f.Uri, destPath, MboxName, create_empty_folders, pstFilePath);
                }
                else if (f_totalcount != 0)
                {
                    // This thread's processed count is zeroed for each folder with items, so the
                    // processed_items value in PROGRESS counts within the current folder.
                    varglobal.processeditemsArray[threadIndex] = 0;
                    varglobal.ini.IniWriteValue("PROGRESS" + (threadIndex + 1).ToString(), "processed_items", varglobal.processeditemsArray[threadIndex].ToString());

                    var cleanPath_subFolder = Path.Combine(path, cleanFolderName);

                    //Get all emails in folder
                    string[] items = new string[0];
                    int loop_count_folder_items = 0;

                    while (true)
                    {
                        try
                        {
                            // Item ids are listed once per folder, with one retry after 5 seconds
                            // on a refreshed slot 0; a second failure is rethrown.
                            items = clientArray[0].ListItems(f.Uri);
                            break;
                        }
                        catch (Exception ex)
                        {
                            Utility.log("LI-Error in listing items: " + f.DisplayName + " - Ixlebex will try again now.");
                            Utility.log("LI-ErrorStackTrace: " + ex.StackTrace);
                            Utility.log("LI-ErrorMessage: " + ex.Message);
                            Utility.log("LI-ErrorCode: " + ex.HResult);

                            if (loop_count_folder_items < 1)
                            {
                                loop_count_folder_items++;
                                System.Threading.Thread.Sleep(5000);
                                //refresh IEWSClient
                                clientArray[0].Dispose();
                                RefreshSessionRef(MboxName, out clientArray[0]);
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }

                    // The id list is split into one partition per download client; task k later
                    // takes partition k and client slot k, so no two tasks of a folder share a
                    // client.
                    List<string>[] itemsListArray = Utility.Partition(items.ToList<string>(), varglobal.numDownloadThreads);

                    // A new writer is created per folder and stored in this thread's slot,
                    // receiving pstFile by reference together with its path, the thread index, the
                    // folder total and the mailbox name. It is stored before the download tasks
                    // start and consumed only after all of them finish.
                    varglobal.writerThreads[threadIndex] = new PstWriterThread(ref pstFile, pstFilePath, threadIndex, f_totalcount, MboxName);

                    Task[] task = new Task[varglobal.numDownloadThreads];
                    // No folder INI is kept in the mailbox walk, so null is passed where the
                    // public-folder walk passes its folder_ini.
                    IniFile curr_f_ini = null;

                    //Backup items of the current folder
                    for (int i = 0; i < varglobal.numDownloadThreads; i++)
                    {
                        int tempIndex = i;
                        // Passing the slot by ref lets SaveItemToPst assign a new client into this
                        // thread's row; tempIndex copies i so each task captures its own slot and
                        // partition.
                        task[i] = Task.Factory.StartNew(() => SaveItemThread.SaveItemToPst(MboxName, tempIndex, ref clientArray[tempIndex], itemsListArray[tempIndex], currentFolderEntryId, pstFile, curr_f_ini, f_totalcount, f.FolderType, threadIndex));

                    }

                    try
                    {
                        // Consume is called only after every download task has ended without a
                        // fault; on a fault it is skipped and the folder's exception propagates.
                        Task.WaitAll(task);
                        varglobal.writerThreads[threadIndex].Consume();
                        Console.WriteLine("done");
                    }
                    catch (AggregateException ex)
                    {
                        //catch yielded exceptions
                        int i = 0;

                        // Faults are logged and stored in LAST_THREAD_ERROR and varglobal.Error,
                        // each later fault overwriting the earlier ones.
                        if (ex.InnerException != null)
                        {
                            varglobal.Error = ex.InnerException.Message;
                            Utility.log("EXC-" + ex.InnerException.Message);
                            Utility.log("EXC-" + ex.InnerException.StackTrace);
                            Utility.log("EXC-" + ex.InnerException.Source);
                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "HRESULT", ex.InnerException.HResult == 0 ? "" : ex.InnerException.HResult.ToString());
                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "DATE", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "MESSAGE", ex.InnerException.Message);
                        }
                        foreach (var e in ex.InnerExceptions)
                        {
                            varglobal.Error = e.Message;
                            Utility.log(i + "-" + e.Message);
                            Utility.log(i + "-" + e.StackTrace);
                            Utility.log(i + "-" + e.Source);
                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "HRESULT", e.HResult == 0 ? "" : e.HResult.ToString());
                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "DATE", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "MESSAGE", e.Message);
                            i++;
                        }

                        // The generic exception unwinds through every enclosing recursive call up
                        // to the per-mailbox catch, which marks the mailbox failed and restores
                        // any earlier PST.
                        throw new Exception("One or more errors occured. Please check logs");
                    }

                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    varglobal.ini.IniWriteValue("PROCESSED_EMAIL_ITEMS", MboxName, varglobal.processeditemsArray[threadIndex].ToString());

                    Console.WriteLine(String.Format("done -> {0} -> {1} -> {2} -> {3}", MboxName, path, f.DisplayName, varglobal.processeditemsArray[threadIndex]));
                    // Subfolders of a folder with items are walked after its items are saved,
                    // using its PST entry id as their parent and the cleaned path as their label.
                    FolderFilesBKPtoPST(threadIndex, clientArray, pstFile, currentFolderEntryId, f.Uri, cleanPath_subFolder, MboxName, create_empty_folders, pstFilePath);
                }
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                // varglobal.folder_progress is a single value set to 100 after each subfolder and
                // then written as this thread's progress.
                varglobal.folder_progress = 100;
                varglobal.ini.IniWriteValue("PROGRESS" + (threadIndex + 1).ToString(), "progress", varglobal.folder_progress.ToString());

            }
        }

        /// <summary>
        /// Copies public folders into the PST folder pstFolderEntryId and writes a folder INI file
        /// under path for each one. The list comes from varglobal.service; on a failure, slot 0 of
        /// clientArray is refreshed and the listing retried once, and a second failure leaves the
        /// list empty so nothing is copied. Below the top level, subfolders are walked with
        /// FolderFilesBKPtoPST.
        /// </summary>
        private static void BackupPublicFolderToPst(int threadIndex, IEWSClient[] clientArray, PersonalStorage pstFile, string pstFolderEntryId, string path, string MboxName, bool create_empty_folders, string pstFilePath)
        {
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

            ExchangeFolderInfoCollection l = new ExchangeFolderInfoCollection();

            int loop_count = 0;

            while (true)
            {
                try
                {
                    // varglobal.service is the slot that RefreshSession refreshes for thread
                    // number 1.
                    l = varglobal.service.ListPublicFolders();
                    break;
                }
                catch (Exception ex)
                {
                    Utility.log("Error occurred while retrieving public folders");
                    Utility.log("Error Message: " + ex.Message);
                    Utility.log("Error StackTrace: " + ex.StackTrace);
                    Utility.log("Hex ErrorCode:0x" + ex.HResult.ToString("X"));
                    if (loop_count < 1)
                    {
                        loop_count++;
                        System.Threading.Thread.Sleep(10000);
                        //refresh IEWSClient
                        clientArray[0].Dispose();
                        RefreshSessionRef(MboxName, out clientArray[0]);
                    }
                    else
                    {
                        // break instead of throw: the empty collection created above is kept, so
                        // the loop below has nothing to visit.
                        break;
                    }
                }
            }

            foreach (ExchangeFolderInfo f in l)
            {
                FolderInfo fileFolder = null;

                try
                {
                    // A failed creation is retried once with a _BKP_ timestamp suffix; unlike the
                    // mailbox walk, the storage is not reopened here, and an exception from the
                    // retry leaves the method.
                    fileFolder = pstFile.GetFolderById(pstFolderEntryId).AddSubFolder(f.DisplayName, f.FolderClass);
                }
                catch (Exception ex)
                {
                    Utility.log("CF-Error in creating folder: " + f.DisplayName + " - Ixlebex will try again now.");
                    Utility.log("CF-ErrorStackTrace: " + ex.StackTrace);
                    Utility.log("CF-ErrorMessage: " + ex.Message);
                    Utility.log("CF-ErrorCode: " + ex.HResult);

                    fileFolder = pstFile.GetFolderById(pstFolderEntryId).AddSubFolder(f.DisplayName + "_BKP_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"), f.FolderClass);
                }
                string currentFolderEntryId = "";
                if (fileFolder != null)
                {
                    currentFolderEntryId = fileFolder.EntryIdString;
                }
                else
                {
                    Utility.log("CF-Skipping folder: " + f.DisplayName + " due to error in creating folder inside .pst file.");
                    continue;
                }


                Utility.log("Mailbox: " + MboxName + " - Searching inside folder: " + f.DisplayName);
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                int SubfoldersCount = f.ChildFolderCount;
                int f_totalcount = f.TotalCount;
                string cleanFolderName = Utility.RemoveSpecialCharacters(f.DisplayName);
                varglobal.folderprogressArray[threadIndex] = 0;
                varglobal.ini.IniWriteValue("PROGRESS" + (threadIndex + 1).ToString(), "progress", varglobal.folderprogressArray[threadIndex].ToString());
                varglobal.ini.IniWriteValue("PROGRESS" + (threadIndex + 1).ToString(), "current_folder", cleanFolderName);
                varglobal.ini.IniWriteValue("PROGRESS" + (threadIndex + 1).ToString(), "total_items", f_totalcount.ToString());
                string path_subFolder = path + "\\" + Utility.RemoveSpecialCharacters(f.DisplayName);
                Utility.log("Items will be saved inside " + path_subFolder);
                // Branches as in the mailbox walk, plus an INI file per folder written with Name,
                // Id (the folder Uri), ItemCount and ChildFolderCount.
                if (f_totalcount == 0 && SubfoldersCount == 0)
                {
                    Utility.log("No Items and Folders found.");
                    // With create_empty_folders, the INI file is named after the cleaned folder
                    // name and sits in path\cleanName, even though the folder has nothing to copy.
                    if (create_empty_folders)
                    {
                        IniFile x = new IniFile(path_subFolder + "\\" + cleanFolderName + ".ini", true);
                        x.IniWriteValue("FOLDER", "Name", cleanFolderName);
                        x.IniWriteValue("FOLDER", "Id", f.Uri);
                        x.IniWriteValue("FOLDER", "ItemCount", f_totalcount.ToString());
                        x.IniWriteValue("FOLDER", "ChildFolderCount", SubfoldersCount.ToString());
                    }
                }
                else if (f_totalcount == 0 && SubfoldersCount != 0)
                {
                    // Folders with children but no items get the same INI file before the mailbox
                    // walker recurses into them.
                    string destPath = path + "\\" + Utility.RemoveSpecialCharacters(f.DisplayName);
                    IniFile x = new IniFile(destPath + "\\" + cleanFolderName + ".ini", true);
                    x.IniWriteValue("FOLDER", "Name", cleanFolderName);
                    x.IniWriteValue("FOLDER", "Id", f.Uri);
                    x.IniWriteValue("FOLDER", "ItemCount", f_totalcount.ToString());
                    x.IniWriteValue("FOLDER", "ChildFolderCount", SubfoldersCount.ToString());
                    varglobal.ini.IniWriteValue("PROGRESS" + (threadIndex + 1).ToString(), "total_items", f_totalcount.ToString());

                    FolderFilesBKPtoPST(threadIndex, clientArray, pstFile, currentFolderEntryId, f.Uri, destPath, MboxName, create_empty_folders, pstFilePath);
                }
                else if (f_totalcount != 0)
                {
                    varglobal.processeditemsArray[threadIndex] = 0;
                    varglobal.ini.IniWriteValue("PROGRESS" + (threadIndex + 1).ToString(), "processed_items", varglobal.processeditemsArray[threadIndex].ToString());

                    var cleanPath_subFolder = path + "\\" + cleanFolderName;
                    // folder_ini is passed to every SaveItemToPst task of this folder.
                    IniFile folder_ini = new IniFile(cleanPath_subFolder + "\\" + cleanFolderName + ".ini", true);
                    folder_ini.IniWriteValue("FOLDER", "Name", cleanFolderName);
                    folder_ini.IniWriteValue("FOLDER", "Id", f.Uri);
                    folder_ini.IniWriteValue("FOLDER", "ItemCount", f_totalcount.ToString());
                    folder_ini.IniWriteValue("FOLDER", "ChildFolderCount", SubfoldersCount.ToString());

                    //Get all emails in folder
                    string[] items = new string[0];
                    int loop_count_folder_items = 0;

                    while (true)
                    {
                        try
                        {
                            items = clientArray[0].ListItems(f.Uri);
                            break;
                        }
                        catch (Exception ex)
                        {
                            Utility.log("LI-Error in listing items: " + f.DisplayName + " - Ixlebex will try again now.");
                            Utility.log("LI-ErrorStackTrace: " + ex.StackTrace);
                            Utility.log("LI-ErrorMessage: " + ex.Message);
                            Utility.log("LI-ErrorCode: " + ex.HResult);

                            if (loop_count_folder_items < 1)
                            {
                                loop_count_folder_items++;
                                System.Threading.Thread.Sleep(5000);
                                //refresh IEWSClient
                                clientArray[0].Dispose();
                                RefreshSessionRef(MboxName, out clientArray[0]);
                            }
                            else
                            {
                                // A second listing failure breaks out with items still empty, so
                                // every task receives an empty partition and the folder's items
                                // are not copied, without an exception.
                                break;
                            }
                        }
                    }

                    // Partitioning and the per-folder writer work as in the mailbox walk; the
                    // writer replaces whatever the thread's slot held.
                    List<string>[] itemsListArray = Utility.Partition(items.ToList<string>(), varglobal.numDownloadThreads);

                    varglobal.writerThreads[threadIndex] = new PstWriterThread(ref pstFile, pstFilePath, threadIndex, f_totalcount, MboxName);

                    Task[] task = new Task[varglobal.numDownloadThreads];

                    //Backup items of the current folder
                    for (int i = 0; i < varglobal.numDownloadThreads; i++)
                    {
                        int tempIndex = i;
                        task[i] = Task.Factory.StartNew(() => SaveItemThread.SaveItemToPst(MboxName, tempIndex, ref clientArray[tempIndex], itemsListArray[tempIndex], currentFolderEntryId, pstFile, folder_ini, f_totalcount, f.FolderType, threadIndex));

                    }

                    try
                    {
                        Task.WaitAll(task);
                        varglobal.writerThreads[threadIndex].Consume();
                        Console.WriteLine("done");
                    }
                    catch (AggregateException ex)
                    {
                        // Unlike the mailbox walk, a download fault here writes Status F and
                        // Result E at once, before the exception is raised; the catch around the
                        // call in BackupMailboxList then logs and swallows it.
                        varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                        varglobal.ini.IniWriteValue("STATUS", "Result", "E");

                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                        int i = 0;

                        if (ex.InnerException != null)
                        {
                            varglobal.Error = ex.InnerException.Message;
                            Utility.log("EXC-" + ex.InnerException.Message);
                            Utility.log("EXC-" + ex.InnerException.StackTrace);
                            Utility.log("EXC-" + ex.InnerException.Source);
                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "HRESULT", ex.InnerException.HResult == 0 ? "" : ex.InnerException.HResult.ToString());
                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "DATE", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "MESSAGE", ex.InnerException.Message);
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        }
                        foreach (var e in ex.InnerExceptions)
                        {
                            varglobal.Error = e.Message;
                            Utility.log(i + "-" + e.Message);
                            Utility.log(i + "-" + e.StackTrace);
                            Utility.log(i + "-" + e.Source);
                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "HRESULT", e.HResult == 0 ? "" : e.HResult.ToString());
                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "DATE", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "MESSAGE", e.Message);
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            i++;
                        }

                        throw new Exception("One or more errors occured. Please check logs");
                    }
                    
                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    varglobal.ini.IniWriteValue("PROCESSED_EMAIL_ITEMS", MboxName, varglobal.processeditemsArray[threadIndex].ToString());

                    // Subfolders of a public folder with items are copied by the mailbox walker,
                    // with this folder's PST entry id as their parent.
                    FolderFilesBKPtoPST(threadIndex, clientArray, pstFile, currentFolderEntryId, f.Uri, cleanPath_subFolder, MboxName, create_empty_folders, pstFilePath);
                }
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                // Progress is set to 100 after every public folder, whichever branch ran.
                varglobal.ini.IniWriteValue("PROGRESS" + (threadIndex + 1).ToString(), "progress", "100");
            }
        }

        /// <summary>
        /// Entry point for file-tree backup. It repeats the setup of BackupMultithreadToPST but
        /// starts BackupMailboxListToEML workers and allocates EML writer slots instead of PST
        /// ones. The same INI outcomes follow: abort handling after WaitAll, Result O and Status F
        /// on completion, and LAST_THREAD_ERROR plus LAST_ERROR when a task faults.
        /// </summary>
        internal static void BackupMultithreadToEML(string username, string password, string servername, string domain, string isExchange365, string region, bool useModernAuth, string appID, string certificatePath, string certificatePassword, string mailboxToBackup, string destpath, bool useTracing, string tracingLog, string networkUser, string networkPass, string IMPusername, string IMPpassword, bool includeArchive)
        {
            //import license
            License license = new License();
            license.SetLicense("Ixlebex.Exchange365.lic");

            // CertPath and DestPath are written to STATUS before any connection is attempted, so
            // they are present even when a later step fails.
            varglobal.ini.IniWriteValue("STATUS", "CertPath", certificatePath);

            varglobal.ini.IniWriteValue("STATUS", "DestPath", destpath);

            string networkImpersonationConnection = "";
            if (networkUser != "" && networkPass != "")
            {
                Utility.log("Network credentials passed to IxlebexP2V. Connection will be created for destination path: " + destpath);
                MyNetworkUtility.getNetworkImpersonationRights(destpath, IMPusername, IMPpassword, networkUser, networkPass, out networkImpersonationConnection);
                Utility.log("Network connection created successfully for destination path: " + destpath);
            }

            try
            {
                Utility.log("Backup of the mailboxes called");
                varglobal.processed_items = 0;
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                if (isExchange365.ToUpper() == "YES")
                {
                    varglobal.ini.IniWriteValue("SERVER", "IsOutlook365", "Yes");
                    varglobal.ini.IniWriteValue("SERVER", "Region", region);
                }

                //parse mailboxes to backup
                List<string> mboxesToBackup = ParseMailboxList(mailboxToBackup);
                // url, us and p are set next, before any task starts; the modern-auth EML workers
                // and every refresh build clients from them through _GetEWSClient.
                string serviceUrl = Utility.GetServiceUrl(isExchange365, servername, domain, region);

                url = serviceUrl;
                us = CheckUserMailbox(mboxesToBackup, username) ? username : (mboxesToBackup.FirstOrDefault());
                p = password;

                // Empty partitions get no task, as on the PST path; for example lists of sizes 1,
                // 1 and 0 give two tasks.
                List<string>[] mailboxListArray = Utility.Partition(mboxesToBackup, varglobal.numthreads);
                int ActualsNumThreads = 0;
                foreach (List<string> l in mailboxListArray)
                {
                    //if this mailbox has no entry, we don't need a new thread for it.
                    if (l.Count > 0)
                    {
                        ActualsNumThreads++;
                    }
                }

                varglobal.numthreads = ActualsNumThreads;

                Task[] task = new Task[ActualsNumThreads];
                varglobal.mailboxsizeArray = new long[ActualsNumThreads];
                varglobal.processeditemsArray = new long[ActualsNumThreads];
                varglobal.totalitemsArray = new long[ActualsNumThreads];
                varglobal.folderprogressArray = new int[ActualsNumThreads];

                varglobal.ewsclientMatrix = new List<IEWSClient[]>();

                for (int i = 0; i < ActualsNumThreads; i++)
                {
                    // The row is added before its task starts, because BackupMailboxListToEML
                    // reads it on entry.
                    varglobal.ewsclientMatrix.Add(new IEWSClient[varglobal.numDownloadThreads]);

                    int temp = i;

                    if (useModernAuth)
                    {
                        task[i] = Task.Factory.StartNew(() => BackupMailboxListToEML(temp, mailboxListArray[temp], domain, serviceUrl, destpath, appID, certificatePath, certificatePassword, includeArchive, false));

                    }
                    else
                    {
                        task[i] = Task.Factory.StartNew(() => BackupMailboxListToEML(temp, mailboxListArray[temp], domain, serviceUrl, destpath, username, password, includeArchive, false));
                    }
                }

                // One EML writer slot per task; FolderFilesBKPtoEML replaces the slot for every
                // folder with items. No PST writer array is created on this path.
                varglobal.emlWriterThreads = new EmlWriterThread[ActualsNumThreads];

                try
                {
                    // WaitAll faults only from errors outside the per-mailbox try of
                    // BackupMailboxListToEML, such as client creation or impersonation.
                    Task.WaitAll(task);
                    if (CheckForAbort())
                    {
                        return;
                    }
                }
                catch (AggregateException ex)
                {
                    varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                    varglobal.ini.IniWriteValue("STATUS", "Result", "E");

                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                    //catch yielded exceptions
                    int i = 0;

                    if (ex.InnerException != null)
                    {
                        varglobal.Error = ex.InnerException.Message;
                        Utility.log("EXC-" + ex.InnerException.Message);
                        Utility.log("EXC-" + ex.InnerException.StackTrace);
                        Utility.log("EXC-" + ex.InnerException.Source);
                        varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "HRESULT", ex.InnerException.HResult == 0 ? "" : ex.InnerException.HResult.ToString());
                        varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "DATE", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "MESSAGE", ex.InnerException.Message);
                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    }
                    foreach (var e in ex.InnerExceptions)
                    {
                        varglobal.Error = e.Message;
                        Utility.log(i + "-" + e.Message);
                        Utility.log(i + "-" + e.StackTrace);
                        Utility.log(i + "-" + e.Source);
                        varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "HRESULT", e.HResult == 0 ? "" : e.HResult.ToString());
                        varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "DATE", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "MESSAGE", e.Message);
                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        i++;
                    }

                    throw new Exception("One or more errors occured. Please check logs");
                }

                // Failed items are recorded per mailbox only when all tasks ended without a fault
                // and no abort was requested.
                foreach (string failedMbox in varglobal.FailedItemsByMailbox.Keys)
                {
                    varglobal.ini.IniWriteValue("MAILBOXES_ERRORS", failedMbox, string.Join("|", varglobal.FailedItemsByMailbox[failedMbox]));
                }
                Utility.log("Backup completed successfully.");

                varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                varglobal.ini.IniWriteValue("STATUS", "Result", "O");


                varglobal.ini.IniWriteValue("STATUS", "Result", "O");
                varglobal.ini.IniWriteValue("STATUS", "Status", "F");
            }
            catch (Exception ex)
            {
                // Any failure inside the try, including the generic rethrow above, is recorded
                // here as LAST_ERROR and is not passed on to the caller.
                varglobal.Error = ex.Message;
                Utility.log(ex.Message);
                Utility.log(ex.StackTrace);
                Utility.log(ex.Source);
                varglobal.ini.IniWriteValue("STATUS", "Result", "E");
                varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                varglobal.ini.IniWriteValue("STATUS", "Result", "E");
                varglobal.ini.IniWriteValue("LAST_ERROR", "HRESULT", ex.HResult == 0 ? "" : ex.HResult.ToString());
                varglobal.ini.IniWriteValue("LAST_ERROR", "DATE", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                varglobal.ini.IniWriteValue("LAST_ERROR", "MESSAGE", ex.Message);
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            }
        }

        /// <summary>
        /// Modern-auth EML worker. Each mailbox is written as a directory tree under
        /// destPath\mailbox with no rotation of earlier output; CreateDirectory accepts existing
        /// directories, so a rerun writes into the same tree. Errors within a mailbox are logged
        /// and recorded as False, and the loop moves on; nothing saved before the error is removed.
        /// </summary>
        internal static void BackupMailboxListToEML(int threadIndex, List<string> mailboxList, string domain, string serviceUrl, string destPath, string appID, string certificatePath, string certificatePassword, bool includeArchive, bool includePFold)
        {
            IEWSClient[] clientArray = varglobal.ewsclientMatrix[threadIndex];

            // Slot 0 lists folders and probes the archive; all slots, slot 0 included, download
            // items.
            clientArray[0] = _GetEWSClient(us);

            for (int i = 1; i < varglobal.numDownloadThreads; i++)
            {
                clientArray[i] = _GetEWSClient(us);
            }



            foreach (string mailboxNameFromList in mailboxList)
            {
                Utility.log("Given mailbox name: " + mailboxNameFromList);
                string mailboxName = mailboxNameFromList;

                // Set before impersonation so a RefreshSession call during this mailbox targets
                // it, unless another task sets it later.
                currMbox = mailboxName;

                Utility.log("Now will backup mailbox: " + mailboxName);

                //Reset variables for threads;
                varglobal.mailboxsizeArray[threadIndex] = 0;
                varglobal.processeditemsArray[threadIndex] = 0;
                varglobal.folderprogressArray[threadIndex] = 0;

                // An abort takes effect here, between mailboxes, leaving earlier mailboxes' output
                // and entries in place.
                if (CheckForAbort())
                {
                    return;
                }

                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                // Every client must impersonate the mailbox, since each download task reads items
                // through its own slot.
                for (int thread = 0; thread < varglobal.numDownloadThreads; thread++)
                {
                    clientArray[thread].ImpersonateUser(ItemChoice.PrimarySmtpAddress, mailboxName);
                }

                try
                {
                    Utility.log("Thread " + threadIndex + " will backup mailbox: " + mailboxName);

                    // The shared counter is zeroed and its value written before the walk, so
                    // PROCESSED_EMAIL_ITEMS starts at 0 for this mailbox.
                    varglobal.total_email_items = 0;
                    varglobal.ini.IniWriteValue("PROCESSED_EMAIL_ITEMS", mailboxName, varglobal.total_email_items.ToString());

                    //Get root mailbox folder
                    string folder_id = clientArray[0].GetMailboxInfo().RootUri;

                    // path is a real directory here: CreateSubFolder makes one directory per
                    // mailbox folder below it.
                    var path = Path.Combine(destPath, mailboxName);

                    //BKP to EML
                    //moreabout CreateEmptyFolders: if true: save all directories and subdirectories into which we have visited even a single item
                    FolderFilesBKPtoEML(threadIndex, clientArray, folder_id, path, mailboxName, true);
                    // Counts are written after the primary walk and before the archive walk.
                    varglobal.ini.IniWriteValue("PROCESSED_EMAIL_ITEMS", mailboxName, varglobal.processeditemsArray[threadIndex].ToString());
                    varglobal.ini.IniWriteValue("TOTAL_ITEMS", mailboxName, varglobal.totalitemsArray[threadIndex].ToString());

                    // res is built before the archive walk, so MAILBOXES holds totalitemsArray as
                    // it stands here, for example "True|120"; no size is included for file-tree
                    // output.
                    var res = "True|" + varglobal.totalitemsArray[threadIndex].ToString();

                    if (includeArchive)
                    {
                        ExchangeFolderInfo archiveMailboxInfo = GetArchiveMailbox(clientArray, mailboxName, threadIndex);
                        if (archiveMailboxInfo != null)
                        {
                            string archiveMailboxUri = clientArray[0].GetFolderInfo("archivemsgfolderroot").Uri;
                            // Archive folders go under the mailbox directory in ArchiveMailbox_
                            // followed by the mailbox name, beside the directories of the
                            // mailbox's own top-level folders.
                            string archivePath = Path.Combine(path, "ArchiveMailbox_" + mailboxName);

                            FolderFilesBKPtoEML(threadIndex, clientArray, archiveMailboxUri, archivePath, mailboxName, true);
                        }
                        else
                        {
                            Utility.log("No archive mailbox found for the mailbox: " + mailboxName);
                        }
                    }

                    // Written only after the archive walk, so an archive failure leaves the
                    // mailbox marked False even though its primary folders were saved.
                    varglobal.ini.IniWriteValue("MAILBOXES", mailboxName, res);
                }
                catch (Exception ex)
                {
                    // No cleanup happens on failure; files already saved for this mailbox stay on
                    // disk.
                    Utility.log("T" + threadIndex + " - Error encountered while backing up mailbox: " + mailboxName);
                    Utility.log("T" + threadIndex + " - ErrorMessage: " + ex.Message);
                    Utility.log("T" + threadIndex + " - ErrorCode: " + ex.HResult);
                    Utility.log("T" + threadIndex + " - HexErrorCode:0x" + ex.HResult.ToString("X"));
                    Utility.log("T" + threadIndex + " - StackTrace: " + (ex.StackTrace != null ? System.Text.RegularExpressions.Regex.Replace(ex.StackTrace, @"\r\n?|\n", " ") : ""));
                    Utility.log("T" + threadIndex + " - Source: " + (ex.Source != null ? System.Text.RegularExpressions.Regex.Replace(ex.Source, @"\r\n?|\n", " ") : ""));
                    varglobal.ini.IniWriteValue("PROGRESS" + (threadIndex + 1), "progress", "100");
                    varglobal.ini.IniWriteValue("MAILBOXES", mailboxName, "False");
                    varglobal.FailedMailboxes.Add(mailboxName);
                }
            }

        }

        /// <summary>
        /// Basic-auth EML worker, matching the modern-auth one except that its initial clients log
        /// in with serviceUrl, username and password; clients later replaced by RefreshSessionRef
        /// are built from url, us and p.
        /// </summary>
        internal static void BackupMailboxListToEML(int threadIndex, List<string> mailboxList, string domain, string serviceUrl, string destPath, string username, string password, bool includeArchive, bool includePFold)
        {
            IEWSClient[] clientArray = varglobal.ewsclientMatrix[threadIndex];

            // Slot 0 again serves listing and archive probing as well as its own download
            // partition.
            clientArray[0] = EWSClient.GetEWSClient(serviceUrl, username, password);



            for (int i = 1; i < varglobal.numDownloadThreads; i++)
            {
                clientArray[i] = EWSClient.GetEWSClient(serviceUrl, username, password);
            }
            

            foreach (string mailboxNameFromList in mailboxList)
            {
                Utility.log("Given mailbox name: " + mailboxNameFromList);
                string mailboxName = mailboxNameFromList;

                currMbox = mailboxName;

                Utility.log("Now will backup mailbox: " + mailboxName);

                //Reset variables for threads;
                varglobal.mailboxsizeArray[threadIndex] = 0;
                varglobal.processeditemsArray[threadIndex] = 0;
                varglobal.folderprogressArray[threadIndex] = 0;

                if (CheckForAbort())
                {
                    return;
                }

                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                // Impersonation is outside the try, so a failure here faults the task and stops
                // the rest of its mailbox list.
                for (int thread = 0; thread < varglobal.numDownloadThreads; thread++)
                {
                    clientArray[thread].ImpersonateUser(ItemChoice.PrimarySmtpAddress, mailboxName);
                }

                try
                {
                    Utility.log("Thread " + threadIndex + " will backup mailbox: " + mailboxName);

                    varglobal.total_email_items = 0;
                    varglobal.ini.IniWriteValue("PROCESSED_EMAIL_ITEMS", mailboxName, varglobal.total_email_items.ToString());

                    //Get root mailbox folder
                    string folder_id = clientArray[0].GetMailboxInfo().RootUri;

                    var path = Path.Combine(destPath, mailboxName);

                    //BKP to EML
                    //moreabout CreateEmptyFolders: if true: save all directories and subdirectories into which we have visited even a single item
                    FolderFilesBKPtoEML(threadIndex, clientArray, folder_id, path, mailboxName, true);
                    varglobal.ini.IniWriteValue("PROCESSED_EMAIL_ITEMS", mailboxName, varglobal.processeditemsArray[threadIndex].ToString());
                    varglobal.ini.IniWriteValue("TOTAL_ITEMS", mailboxName, varglobal.totalitemsArray[threadIndex].ToString());

                    // The total comes from this thread's counter after the primary walk, without
                    // the archive's items.
                    var res = "True|" + varglobal.totalitemsArray[threadIndex].ToString();

                    if (includeArchive)
                    {
                        ExchangeFolderInfo archiveMailboxInfo = GetArchiveMailbox(clientArray, mailboxName, threadIndex);
                        if (archiveMailboxInfo != null)
                        {
                            string archiveMailboxUri = clientArray[0].GetFolderInfo("archivemsgfolderroot").Uri;
                            string archivePath = Path.Combine(path, "ArchiveMailbox_" + mailboxName);

                            FolderFilesBKPtoEML(threadIndex, clientArray, archiveMailboxUri, archivePath, mailboxName, true);
                        }
                        else
                        {
                            Utility.log("No archive mailbox found for the mailbox: " + mailboxName);
                        }
                    }
                    // Reached only when both the primary and archive walks finished without an
                    // exception.
                    varglobal.ini.IniWriteValue("MAILBOXES", mailboxName, res);
                }
                catch (Exception ex)
                {
                    Utility.log("T" + threadIndex + " - Error encountered while backing up mailbox: " + mailboxName);
                    Utility.log("T" + threadIndex + " - ErrorMessage: " + ex.Message);
                    Utility.log("T" + threadIndex + " - ErrorCode: " + ex.HResult);
                    Utility.log("T" + threadIndex + " - HexErrorCode:0x" + ex.HResult.ToString("X"));
                    Utility.log("T" + threadIndex + " - StackTrace: " + (ex.StackTrace != null ? System.Text.RegularExpressions.Regex.Replace(ex.StackTrace, @"\r\n?|\n", " ") : ""));
                    Utility.log("T" + threadIndex + " - Source: " + (ex.Source != null ? System.Text.RegularExpressions.Regex.Replace(ex.Source, @"\r\n?|\n", " ") : ""));
                    varglobal.ini.IniWriteValue("PROGRESS" + (threadIndex + 1), "progress", "100");
                    varglobal.ini.IniWriteValue("MAILBOXES", mailboxName, "False");
                    varglobal.FailedMailboxes.Add(mailboxName);
                }
            }
        }

        /// <summary>
        /// Recursively mirrors the folder tree below folder_id as directories under path, creating
        /// each directory and its INI file with CreateSubFolder. Listing works as in the PST walk:
        /// slot 0 lists subfolders with one 10-second retry and items with one 5-second retry,
        /// rethrowing a second failure. Item ids are split over the download clients and saved by
        /// SaveItemToEml tasks, after which the thread's EmlWriterThread for this folder's
        /// directory consumes them.
        /// </summary>
        internal static void FolderFilesBKPtoEML(int threadIndex, IEWSClient[] clientArray, string folder_id, string path, string MboxName, bool create_empty_folders)
        {
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            // Task 0 writes to PROGRESS1, task 1 to PROGRESS2, and so on.
            varglobal.ini.IniWriteValue("PROGRESS" + (threadIndex + 1).ToString(), "current_mailbox", MboxName);
            string id = folder_id;

            ExchangeFolderInfoCollection l = new ExchangeFolderInfoCollection();

            int loop_count = 0;

            while (true)
            {
                try
                {
                    // A second failure is rethrown and ends the walk of the whole mailbox through
                    // the worker's catch.
                    l = clientArray[0].ListSubFolders(id);
                    break;
                }
                catch (Exception ex)
                {
                    Utility.log("Error occurred while listing subfolders of current folder: " + id);
                    Utility.log("Error Message: " + ex.Message);
                    Utility.log("Error StackTrace: " + ex.StackTrace);
                    Utility.log("Hex ErrorCode:0x" + ex.HResult.ToString("X"));
                    if (loop_count < 1)
                    {
                        loop_count++;
                        System.Threading.Thread.Sleep(10000);
                        //refresh IEWSClient
                        clientArray[0].Dispose();
                        RefreshSessionRef(MboxName, out clientArray[0]);
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            foreach (ExchangeFolderInfo f in l)
            {
                Utility.log("Mailbox: " + MboxName + " - Searching inside folder: " + f.DisplayName);
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                varglobal.folderprogressArray[threadIndex] = 0;
                varglobal.ini.IniWriteValue("PROGRESS" + (threadIndex + 1).ToString(), "progress", varglobal.folderprogressArray[threadIndex].ToString());
                // Unlike the PST walk, the raw DisplayName goes into current_folder here.
                varglobal.ini.IniWriteValue("PROGRESS" + (threadIndex + 1).ToString(), "current_folder", f.DisplayName);
                varglobal.ini.IniWriteValue("PROGRESS" + (threadIndex + 1).ToString(), "total_items", f.TotalCount.ToString());

                // Receives the full directory path created by CreateSubFolder, not a cleaned name;
                // it becomes the path for recursion and for the writer.
                string cleanFolderName = "";

                // Branches as in the PST walk, except that an empty folder with no children gets a
                // directory only when create_empty_folders is true; callers in this file pass
                // true.
                if (f.TotalCount == 0 && f.ChildFolderCount == 0)
                {
                    Utility.log("No Items and Folders found.");
                    if (create_empty_folders)
                    {
                        CreateSubFolder(f, path, out cleanFolderName);
                    }
                }
                else if (f.TotalCount == 0 && f.ChildFolderCount != 0)
                {
                    // The directory is made first so the recursion has a place to create the child
                    // directories.
                    CreateSubFolder(f, path, out cleanFolderName);
                    varglobal.ini.IniWriteValue("PROGRESS" + (threadIndex + 1).ToString(), "total_items", f.TotalCount.ToString());
                    FolderFilesBKPtoEML(threadIndex, clientArray, f.Uri, cleanFolderName, MboxName, create_empty_folders);
                }
                else if (f.TotalCount != 0)
                {
                    // Processed count restarts at zero for each folder with items.
                    varglobal.processeditemsArray[threadIndex] = 0;
                    varglobal.ini.IniWriteValue("PROGRESS" + (threadIndex + 1).ToString(), "processed_items", varglobal.processeditemsArray[threadIndex].ToString());
                    
                    CreateSubFolder(f, path, out cleanFolderName);

                    //Get all emails in folder
                    string[] items = new string[0];
                    int loop_count_folder_items = 0;

                    while (true)
                    {
                        try
                        {
                            // Listing happens after the directory exists, so a folder whose items
                            // cannot be listed still leaves an empty directory with its INI file.
                            items = clientArray[0].ListItems(f.Uri);
                            break;
                        }
                        catch (Exception ex)
                        {
                            Utility.log("LI-Error in listing items: " + f.DisplayName + " - Ixlebex will try again now.");
                            Utility.log("LI-ErrorStackTrace: " + ex.StackTrace);
                            Utility.log("LI-ErrorMessage: " + ex.Message);
                            Utility.log("LI-ErrorCode: " + ex.HResult);

                            if (loop_count_folder_items < 1)
                            {
                                loop_count_folder_items++;
                                System.Threading.Thread.Sleep(5000);
                                //refresh IEWSClient
                                clientArray[0].Dispose();
                                RefreshSessionRef(MboxName, out clientArray[0]);
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }

                    // One partition per download client; task k takes partition k with slot k.
                    List<string>[] itemsListArray = Utility.Partition(items.ToList<string>(), varglobal.numDownloadThreads);

                    // The writer gets this folder's directory, the thread index, the item total
                    // and the mailbox name, and replaces the previous folder's writer in the
                    // thread's slot.
                    varglobal.emlWriterThreads[threadIndex] = new EmlWriterThread(cleanFolderName, threadIndex, f.TotalCount, MboxName);

                    Task[] task = new Task[varglobal.numDownloadThreads];

                    //Backup items of the current folder
                    for (int i = 0; i < varglobal.numDownloadThreads; i++)
                    {
                        int tempIndex = i;
                        // SaveItemToEml receives no directory argument; only the writer created
                        // above holds it.
                        task[i] = Task.Factory.StartNew(() => SaveItemThread.SaveItemToEml(MboxName, tempIndex, ref clientArray[tempIndex], itemsListArray[tempIndex], f.TotalCount, f.FolderType, threadIndex));

                    }

                    try
                    {
                        // Consume runs only once every download task has ended without a fault.
                        Task.WaitAll(task);
                        varglobal.emlWriterThreads[threadIndex].Consume();
                        Console.WriteLine("done");
                    }
                    catch (AggregateException ex)
                    {
                        // This handler logs and records LAST_THREAD_ERROR but does not set
                        // varglobal.Error or STATUS before raising the generic exception, which
                        // marks the mailbox failed in its worker.
                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                        //catch yielded exceptions
                        int i = 0;

                        if (ex.InnerException != null)
                        {
                            Utility.log("EXC-" + ex.InnerException.Message);
                            Utility.log("EXC-" + ex.InnerException.StackTrace);
                            Utility.log("EXC-" + ex.InnerException.Source);
                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "HRESULT", ex.InnerException.HResult == 0 ? "" : ex.InnerException.HResult.ToString());
                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "DATE", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "MESSAGE", ex.InnerException.Message);
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        }
                        foreach (var e in ex.InnerExceptions)
                        {
                            Utility.log(i + "-" + e.Message);
                            Utility.log(i + "-" + e.StackTrace);
                            Utility.log(i + "-" + e.Source);
                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "HRESULT", e.HResult == 0 ? "" : e.HResult.ToString());
                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "DATE", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "MESSAGE", e.Message);
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            i++;
                        }

                        throw new Exception("One or more errors occured. Please check logs");
                    }

                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    varglobal.ini.IniWriteValue("PROCESSED_EMAIL_ITEMS", MboxName, varglobal.processeditemsArray[threadIndex].ToString());

                    // Subfolders are walked after this folder's items, under the directory created
                    // for it.
                    FolderFilesBKPtoEML(threadIndex, clientArray, f.Uri, cleanFolderName, MboxName, create_empty_folders);
                }
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                // Progress is set to 100 after each subfolder, whichever branch ran.
                varglobal.ini.IniWriteValue("PROGRESS" + (threadIndex + 1).ToString(), "progress", "100");
            }
        }

        /// <summary>
        /// Creates currPath\cleanName for the folder and writes cleanName.ini into it with Name, Id
        /// (the folder Uri), ItemCount and ChildFolderCount. If that creation throws, it tries
        /// currPath\cleanName_BKP_ plus a 14-digit UTC timestamp; if that also throws, it logs,
        /// leaves destPath empty and returns false. Exceptions from the INI writes are not caught.
        /// </summary>
        private static bool CreateSubFolder(ExchangeFolderInfo f, string currPath, out string destPath)
        {
            destPath = "";
            int SubfoldersCount = f.ChildFolderCount;
            int f_totalcount = f.TotalCount;
            string cleanFolderName = Utility.RemoveSpecialCharacters(f.DisplayName);
            string path_subFolder = Path.Combine(currPath, cleanFolderName);

            try
            {
                // CreateDirectory does not throw when the directory already exists, so two sibling
                // folders whose cleaned names match share one directory, and their INI writes go
                // to the same file.
                Directory.CreateDirectory(path_subFolder);
            }
            catch(Exception ex)
            {
                Utility.log("Error in creating empty folder in: " + path_subFolder);
                Utility.log("ErrorMessage: " + ex.Message);
                // The fallback sits beside the intended directory under the same parent, so only
                // the last path segment changes.
                string altDestPath = Path.Combine(currPath, cleanFolderName + "_BKP_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                
                try
                {
                    Directory.CreateDirectory(altDestPath);
                    path_subFolder = altDestPath;
                }
                catch(Exception ex2)
                {
                    Utility.log("Error in creating empty folder in: " + altDestPath);
                    Utility.log("ErrorMessage: " + ex2.Message);
                    Utility.log("CF-Skipping folder: " + f.DisplayName + " due to error in creating folder inside .pst file.");
                    return false;
                }
            }

            // The INI file is created inside whichever directory was made, the plain one or the
            // fallback, but keeps the cleaned name without the suffix.
            IniFile folder_ini = new IniFile(Path.Combine(path_subFolder, cleanFolderName + ".ini"), true);
            folder_ini.IniWriteValue("FOLDER", "Name", cleanFolderName);
            folder_ini.IniWriteValue("FOLDER", "Id", f.Uri);
            folder_ini.IniWriteValue("FOLDER", "ItemCount", f_totalcount.ToString());
            folder_ini.IniWriteValue("FOLDER", "ChildFolderCount", SubfoldersCount.ToString());

            // destPath is set only on success, so the caller receives the fallback path whenever
            // that one was used.
            destPath = path_subFolder;
            return true;
        }

    }
}
