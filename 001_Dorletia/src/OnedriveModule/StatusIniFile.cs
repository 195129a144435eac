/*
 * Keeps the state of one run in static fields and writes it to an INI status file held in
 * varglobal.ini, which WriteFile creates on its first call from the status file name parameter or
 * a default name. WriteFile writes a full snapshot: program, status, server, list, processed
 * entries, progress, per-account file errors and last error, with sections and keys chosen by
 * STATUS_Command. During a OneDrive, SharePoint or Teams job, InitProgress resets the counters for
 * one account, site or channel, StartProgress turns on the percentage, and each WriteProgress call
 * updates the counters and rewrites them through _WriteProgress. The Exchange_ methods keep
 * per-mailbox counters in the INI file itself and each thread's progress in PROGRESS_EXCHANGE.
 * Most updates to shared state and to the file run under resourceLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

using Microsoft.Graph.Drives.Item.Items.Item.Invite;
using Microsoft.Identity.Client;

using Dorletia.OnedriveModule.Model;
using Dorletia.OnedriveModule.Registers;

using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.TermStore;
using Microsoft.IdentityModel.Tokens;

namespace Dorletia.OnedriveModule
{
    /// <summary>
    /// Every member is static, so the state is shared by the whole process, and any thread that
    /// reports progress writes into the same fields and the same status file.
    /// </summary>
    internal class StatusIniFile
    {
        /// <summary>
        /// The single lock for the error maps, the progress counters and the INI writes. C# locks
        /// are re-entrant for the thread that holds them, so WriteProgress can call _WriteProgress
        /// and Exchange_WriteProgress can lock again inside its own lock without blocking itself.
        /// </summary>
        protected static readonly object resourceLock = new object();

        /// <summary>The status file (/statusfilename:).</summary>
        public static IniFile_wMap status;
        /// <summary>Status writes that the log task applies to the status file.</summary>
        public static ConcurrentUniqueQueue status_section_key_value = new ConcurrentUniqueQueue();
        /// <summary>
        /// For SharePoint commands, _WriteListSection takes each triplet's site in list order, and
        /// that position becomes the site's numeric key in [LIST].
        /// </summary>
        public static List<SharePointTriplet> LIST_tripletes = new List<SharePointTriplet>();

        /// <summary>Writes triplets of section, key and value on the status file at once (a null value deletes).</summary>
        public static void WriteStatus(params string[] section_key_value)
        {
            // When no status file has been assigned, the write is skipped without any error.
            status?.WriteValues(section_key_value);
        }

        /// <summary>Drops the status writes still waiting for the log task.</summary>
        public static void Stop()
        {
            // Only emptying the queue matters here; the entries that TakeAll returns are
            // discarded.
            status_section_key_value.TakeAll();
        }

        /// <summary>Files the path's error as <see cref="AddFileError"/> does; an empty reason clears the path's entry under the current account.</summary>
        public static void AddFailedFile(string path, string exceptionMessage)
        {
            // The account is resolved inside the lock, so the current account, site or team must
            // already be set when this is called.
            lock (resourceLock)
            {
                // Only the exact empty string clears an entry; any other value, null included, is
                // passed to AddFileError and stored. A cleared path drops out of the file on the
                // next WriteFile, because that method removes and rebuilds each FILE_ERRORS_
                // section.
                if (exceptionMessage != "")
                    AddFileError(path, exceptionMessage);
                else if (FILE_ERRORS.TryGetValue(_FileErrorsAccount(), out Dictionary<string, string> errors))
                    errors.Remove(path);
            }
        }
        public static string LISTDETAILS_Separator = "|";
        /// <summary>
        /// Sorted in place by upper-cased Mail when the OneDrive list is written, and also written,
        /// in its current order, as [LISTUSERS] for Teams commands.
        /// </summary>
        public static List<Microsoft.Graph.Models.User> LIST_accounts = new List<Microsoft.Graph.Models.User>();
        public static List<Microsoft.Graph.Models.Site> LIST_site = new List<Microsoft.Graph.Models.Site>();
        /// <summary>
        /// Each team maps to its channels. _WriteListSection writes one [LISTTEAMS] line per team,
        /// keyed by "team id|team name".
        /// </summary>
        public static Dictionary<Microsoft.Graph.Models.Team, List<Microsoft.Graph.Models.Channel>> LIST_teams = new Dictionary<Microsoft.Graph.Models.Team, List<Microsoft.Graph.Models.Channel>>();

        public static List<String> LIST_GraphMailboxes = new List<string>();
        public static List<String> LIST_ResolvedSearchableMailboxes = new List<string>();
        public static List<String> LIST_TotalSearchableMailboxes = new List<string>();
        public static List<String> LIST_EwsMailboxes = new List<string>();

        /// <summary>
        /// Copied to [PROGRESS_FILES] on each WriteFile, with the integer key as the INI key.
        /// </summary>
        public static Dictionary<int, string> PROGRESS_PROGRESS_FILES = new Dictionary<int, string>();
        /// <summary>
        /// Indexed by Exchange thread number. Exchange_InitProgress removes a thread's entry, and
        /// the thread's first done item creates a new one, so its item count starts again from zero
        /// for each mailbox.
        /// </summary>
        private static Dictionary<int, Exchange365ProgressEntity> PROGRESS_EXCHANGE = new Dictionary<int, Exchange365ProgressEntity>();

        /// <summary>
        /// Written verbatim by WriteFile. The live progress lines under [PROCESSEDACCOUNTS] and
        /// [PROCESSEDSITES] are written straight to the INI by InitProgress and _WriteProgress, not
        /// through these maps.
        /// </summary>
        public static Dictionary<string, string> PROCESSEDACCOUNTS = new Dictionary<string, string>();
        public static Dictionary<string, string> PROCESSEDSITES = new Dictionary<string, string>();
        public static Dictionary<string, string[]> PROCESSEDTEAMS = new Dictionary<string, string[]>();

        /// <summary>
        /// The outer key is the name from _FileErrorsAccount. The inner map goes from file path to
        /// error message, so a second error for the same path replaces the first.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> FILE_ERRORS = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Maps a mailbox address to its failed item descriptions in arrival order; duplicates are
        /// kept.
        /// </summary>
        private static Dictionary<string, List<string>> MAILBOXES_ERRORS = new Dictionary<string, List<string>>();
        public static List<String> FAILED_MAILBOXES = new List<string>();

        //############################################################
        //                      PROGRAM SECTION
        public static string PROGRAM_Version;
        //                      END PROGRAM SECTION
        //############################################################

        //############################################################
        //                      STATUS SECTION
        public static string STATUS_ApplicationVersion;
        public static DateTime STATUS_StartApplication;
        public static Command365 STATUS_Command;
        public static string STATUS_ID;
        public static string STATUS_BackupPath;
        public static bool STATUS_IsRunning;
        public static string STATUS_CurrentOperation;
        public static DateTime STATUS_StopApplication;
        public static bool STATUS_Release;
        public static string STATUS_ErrorID;
        public static string STATUS_Error;
        //                      END STATUS SECTION
        //############################################################

        //############################################################
        //                      LIST SECTION
        public static List<String> LIST_Mailboxes;
        public static List<String> LIST_GroupMailboxes;
        //                      END LIST SECTION
        //############################################################

        //############################################################
        //                      PROGRESS SECTION
        public static Microsoft.Graph.Models.User PROGRESS_CurrentAccount;
        public static Microsoft.Graph.Models.Drive PROGRESS_CurrentDrive;
        public static Microsoft.Graph.Models.Site PROGRESS_CurrentSite;
        public static Microsoft.Graph.Models.Team PROGRESS_CurrentTeam;
        public static Microsoft.Graph.Models.Channel PROGRESS_CurrentChannel;

        /// <summary>
        /// Set by InitProgress and written as the last field of each processed-entry line.
        /// </summary>
        private static string CurrentPath;

        /// <summary>
        /// Stays false from InitProgress until StartProgress. While false, _WriteProgress writes 0
        /// as the percentage, but the counters are still written.
        /// </summary>
        private static bool PROGRESS_CanWrite;
        private static long PROGRESS_PercentProgress;
        private static long PROGRESS_ProcessedFiles;
        /// <summary>
        /// The failed counters enter the output only indirectly: FailedData decides the first field
        /// of the processed line and adds to the percentage, and FailedFiles appears only in
        /// Feedback.
        /// </summary>
        private static long PROGRESS_FailedFiles;
        private static long PROGRESS_TotalFiles;
        private static long PROGRESS_ProcessedData;
        private static long PROGRESS_FailedData;
        private static long PROGRESS_TotalData;
        //                      END PROGRESS SECTION
        //############################################################

        //############################################################
        //                      LAST ERROR SECTION
        public static string LAST_ERROR_HRESULT;
        public static DateTime LAST_ERROR_DATE;
        public static string LAST_ERROR_MESSAGE;
        public static DateTime LAST_INNER_EXCEPTION_DATE;
        public static string LAST_INNER_EXCEPTION_MESSAGE;
        //                      END LAST ERROR SECTION
        //############################################################

        //############################################################
        //                      SERVER SECTION
        public static string SERVER_MajorBuildNumber;
        public static string SERVER_MinorBuildNumber;
        public static string SERVER_MajorVersion;
        public static string SERVER_MinorVersion;
        public static string SERVER_Version;

        public static string PROGRAM_UseModernAuth;
        public static string SERVER_IsOutlook365;
        public static string SERVER_Region;
        //                      END SERVER SECTION
        //############################################################
        public static string STATUS_DestPath;
        public static string STATUS_CertPath;


        #region "Status File Writer"
        /// <summary>
        /// Rewrites the whole snapshot under resourceLock. Keys are overwritten one by one; only
        /// the FILE_ERRORS_ sections are removed before they are written again.
        /// </summary>
        public static void WriteFile()
        {
            lock (resourceLock)
            {
                int i = 0;
                // The file is created on the first call only. An empty status file name parameter
                // selects the default file name.
                if (varglobal.ini == null)
                {
                    if (CommandLine.Parameters.Statusfilename != "")
                        varglobal.ini = new IniFile(CommandLine.Parameters.Statusfilename, true);
                    else
                        varglobal.ini = new IniFile(varglobal.default_status_filename, true);
                }

                // section [PROGRAM]
                varglobal.ini.IniWriteValue("PROGRAM", "Version", PROGRAM_Version ?? "");

                // section [STATUS]
                _WriteStatusSection();

                // section [SERVER]
                _WriteServerSection();


                //section [List]
                switch (STATUS_Command)
                {
                    // These keys give the column order of the pipe-separated OneDrive values that
                    // _WriteListSection writes under [LIST]: organization, which is the text after
                    // the last '@' of the mail, then user name, drive name, drive type, and used,
                    // remaining and total space.
                    case Command365.LISTUSERS:
                    case Command365.BACKUPONEDRIVE:
                    case Command365.RESTOREONEDRIVE:
                        // onedrive
                        varglobal.ini.IniWriteValue("LISTDETAILS", "OrganizationIndex", "0");
                        varglobal.ini.IniWriteValue("LISTDETAILS", "UserNameIndex", "1");
                        varglobal.ini.IniWriteValue("LISTDETAILS", "DriveNameIndex", "2");
                        varglobal.ini.IniWriteValue("LISTDETAILS", "DriveTypeIndex", "3");
                        varglobal.ini.IniWriteValue("LISTDETAILS", "UsedSpaceIndex", "4");
                        varglobal.ini.IniWriteValue("LISTDETAILS", "RemainingSpaceIndex", "5");
                        varglobal.ini.IniWriteValue("LISTDETAILS", "TotalSpaceIndex", "6");
                        varglobal.ini.IniWriteValue("LISTDETAILS", "Separator", "|");
                        break;

                    // Columns of the SharePoint [LIST] values: site id, name and web URL, matching
                    // the order _WriteListSection joins them in.
                    case Command365.LISTSITESSHAREPOINT:
                    case Command365.BACKUPSHAREPOINT:
                    case Command365.RESTORESHAREPOINT:
                        // sharepoint
                        varglobal.ini.IniWriteValue("LISTDETAILS", "SiteIDIndex", "0");
                        varglobal.ini.IniWriteValue("LISTDETAILS", "SiteNameIndex", "1");
                        varglobal.ini.IniWriteValue("LISTDETAILS", "SiteURLIndex", "2");
                        varglobal.ini.IniWriteValue("LISTDETAILS", "Separator", "|");
                        break;
                    // Teams commands write no column map; their data goes to [LISTTEAMS] and
                    // [LISTUSERS] in their own formats.
                    case Command365.RESTORETEAMS:
                    case Command365.LISTTEAMS:
                    case Command365.BACKUPTEAMS:
                        // teams
                        break;
                    default:
                        break;
                }

                _WriteListSection();

                // Only OneDrive and SharePoint jobs copy their processed-entry maps. List commands
                // and Teams commands skip this step.
                switch (STATUS_Command)
                {
                    case Command365.BACKUPONEDRIVE:
                    case Command365.RESTOREONEDRIVE:
                        // write the processed accounts
                        foreach (KeyValuePair<string, string> line in PROCESSEDACCOUNTS)
                        {
                            varglobal.ini.IniWriteValue("PROCESSEDACCOUNTS", line.Key, line.Value);
                        }
                        break;

                    case Command365.BACKUPSHAREPOINT:
                    case Command365.RESTORESHAREPOINT:
                        // write the processed sites
                        foreach (KeyValuePair<string, string> line in PROCESSEDSITES)
                        {
                            varglobal.ini.IniWriteValue("PROCESSEDSITES", line.Key, line.Value);
                        }
                        break;
                }

                //section [PROGRESS]
                if (IsAJob())
                {
                    // Teams jobs match no case here and write only the counters below. The null
                    // checks let WriteFile run before any account or site has been chosen.
                    switch (STATUS_Command)
                    {
                        case Command365.BACKUPONEDRIVE:
                        case Command365.RESTOREONEDRIVE:
                            if (PROGRESS_CurrentAccount != null)
                            {
                                varglobal.ini.IniWriteValue("PROGRESS", "CurrentAccount", PROGRESS_CurrentAccount.Mail);
                            }
                            break;

                        case Command365.BACKUPSHAREPOINT:
                        case Command365.RESTORESHAREPOINT:
                            if (PROGRESS_CurrentSite != null)
                            {
                                varglobal.ini.IniWriteValue("PROGRESS", "CurrentSite", PROGRESS_CurrentSite.Name);
                            }
                            break;
                    }
                    // The counters written here are the same five that _WriteProgress writes, so
                    // this snapshot and the live updates use the same keys.
                    varglobal.ini.IniWriteValue("PROGRESS", "PercentProgress", PROGRESS_PercentProgress.ToString());
                    varglobal.ini.IniWriteValue("PROGRESS", "ProcessedData", PROGRESS_ProcessedData.ToString());
                    varglobal.ini.IniWriteValue("PROGRESS", "ProcessedFiles", PROGRESS_ProcessedFiles.ToString());
                    varglobal.ini.IniWriteValue("PROGRESS", "TotalFiles", PROGRESS_TotalFiles.ToString());
                    varglobal.ini.IniWriteValue("PROGRESS", "TotalData", PROGRESS_TotalData.ToString());
                }


                //section [PROGRESS_FILES]
                i = 0;
                int l = PROGRESS_PROGRESS_FILES.Count;
                // Iterates a ToList copy by index rather than enumerating the dictionary itself.
                List<KeyValuePair<int, string>> listPROGRESS_PROGRESS_FILES = PROGRESS_PROGRESS_FILES.ToList();
                while (i < l)
                {
                    varglobal.ini.IniWriteValue("PROGRESS_FILES", listPROGRESS_PROGRESS_FILES[i].Key.ToString(), listPROGRESS_PROGRESS_FILES[i].Value);
                    i++;
                    l = PROGRESS_PROGRESS_FILES.Count;
                }


                //section [FILE_ERRORS_XXXXXXXXXXXXXXXX]         
                i = 0;
                l = FILE_ERRORS.Count;
                // Same approach for the error maps: each account's inner dictionary is also copied
                // with ToList before it is written.
                List<KeyValuePair<string, Dictionary<string, string>>> listFILE_ERRORS = FILE_ERRORS.ToList();
                while (i < l)
                {
                    KeyValuePair<string, Dictionary<string, string>> user = listFILE_ERRORS[i];
                    List<KeyValuePair<string, string>> userFilesErrors = user.Value.ToList();
                    // Removing the section first drops stale numbered keys. For example, an
                    // account that had errors 0, 1 and 2 and now has one error is written back as
                    // only 0="path|message".
                    varglobal.ini.RemoveIniSection("FILE_ERRORS_" + user.Key);
                    for (int fileIndex = 0; fileIndex < userFilesErrors.Count; fileIndex++)
                    {
                        KeyValuePair<string, string> error = userFilesErrors[fileIndex];
                        varglobal.ini.IniWriteValue("FILE_ERRORS_" + user.Key, fileIndex.ToString(), error.Key + "|" + error.Value);
                    }

                    i++;
                    l = FILE_ERRORS.Count;
                }

                //section [LAST_ERROR]
                if (!LAST_ERROR_HRESULT.IsNullOrEmpty())
                {
                    // Each LAST_ERROR value is written only when it is set.
                    varglobal.ini.IniWriteValue("LAST_ERROR", "HRESULT", LAST_ERROR_HRESULT);
                }
                if (LAST_ERROR_DATE != null)
                {
                    varglobal.ini.IniWriteValue("LAST_ERROR", "DATE", LAST_ERROR_DATE.ToString("dd-MM-yyyy HH:mm:sss.ffff"));
                }
                if (!LAST_ERROR_MESSAGE.IsNullOrEmpty())
                {
                    varglobal.ini.IniWriteValue("LAST_ERROR", "MESSAGE", LAST_ERROR_MESSAGE);
                }
                if (LAST_INNER_EXCEPTION_DATE != null)
                {
                    // Writes to the same DATE key as the line above, but in a different format, so
                    // this value replaces the earlier one in the file.
                    varglobal.ini.IniWriteValue("LAST_ERROR", "DATE", LAST_INNER_EXCEPTION_DATE.ToString("yyyyMMddHHmmss"));
                }
                if (!LAST_INNER_EXCEPTION_MESSAGE.IsNullOrEmpty())
                {
                    // Likewise replaces the MESSAGE key when an inner exception message is
                    // present.
                    varglobal.ini.IniWriteValue("LAST_ERROR", "MESSAGE", LAST_INNER_EXCEPTION_MESSAGE);
                }

            }
        }

        /// <summary>
        /// Builds each account's inner map on that account's first error. The account is taken from
        /// the current progress objects at call time, so the error goes to whichever account, site
        /// or channel is current at that moment.
        /// </summary>
        public static void AddFileError(string path, string exceptionMessage)
        {
            lock (resourceLock)
            {
                string account = _FileErrorsAccount();

                if (!FILE_ERRORS.ContainsKey(account))
                {
                    FILE_ERRORS.Add(account, new Dictionary<string, string>());
                }
                FILE_ERRORS[account][path] = exceptionMessage;
            }
        }

        /// <summary>The account, site or team/channel whose [FILE_ERRORS_] section a file error goes in.</summary>
        private static string _FileErrorsAccount()
        {
            // Commands outside the switch keep the empty name, so their errors go to a section
            // named just "FILE_ERRORS_".
            string account = "";
            switch (STATUS_Command)
            {
                case Command365.BACKUPONEDRIVE:
                case Command365.RESTOREONEDRIVE:
                    // Reads Mail without a null check, so OneDrive jobs must set
                    // PROGRESS_CurrentAccount before they report an error; SharePoint jobs have
                    // the same requirement for PROGRESS_CurrentSite.
                    account = PROGRESS_CurrentAccount.Mail;
                    break;
                case Command365.BACKUPSHAREPOINT:
                case Command365.RESTORESHAREPOINT:
                    account = PROGRESS_CurrentSite.Name;
                    break;
                case Command365.BACKUPTEAMS:
                case Command365.RESTORETEAMS:
                    // While a team is being processed, the name is "team/channel", for example
                    // "Sales/General", and PROGRESS_CurrentChannel must also be set. Without a
                    // team, the error is filed under the account mail.
                    if (PROGRESS_CurrentTeam != null)
                    {
                        account = PROGRESS_CurrentTeam.DisplayName + "/" + PROGRESS_CurrentChannel.DisplayName;
                    }
                    else
                    {
                        account = PROGRESS_CurrentAccount.Mail;
                    }
                    break;
            }
            return account;
        }

        /// <summary>
        /// Only the six backup and restore commands count as jobs. List commands and the mailbox
        /// commands return false, so WriteFile writes no [PROGRESS] section for them.
        /// </summary>
        private static bool IsAJob()
        {
            switch (STATUS_Command)
            {
                case Command365.BACKUPONEDRIVE:
                case Command365.RESTOREONEDRIVE:
                case Command365.BACKUPSHAREPOINT:
                case Command365.RESTORESHAREPOINT:
                case Command365.BACKUPTEAMS:
                case Command365.RESTORETEAMS:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Boolean values use fixed words: "SI"/"NO" for Release and "yes"/"no" for IsRunning. ID
        /// and BackupPath are written only when not null, DestPath and CertPath only when not
        /// empty.
        /// </summary>
        private static void _WriteStatusSection()
        {
            varglobal.ini.IniWriteValue("STATUS", "ApplicationVersion", STATUS_ApplicationVersion ?? "");
            varglobal.ini.IniWriteValue("STATUS", "Release", STATUS_Release ? "SI" : "NO");
            varglobal.ini.IniWriteValue("STATUS", "Command", STATUS_Command.ToString());
            if (STATUS_ID != null)
            {
                varglobal.ini.IniWriteValue("STATUS", "ID", STATUS_ID ?? "");
            }
            if (STATUS_BackupPath != null)
            {
                varglobal.ini.IniWriteValue("STATUS", "BackupPath", STATUS_BackupPath ?? "");
            }
            varglobal.ini.IniWriteValue("STATUS", "Start application", STATUS_StartApplication != null ? STATUS_StartApplication.ToString("dd-MM-yyyy HH:mm:sss.ffff") : "");
            varglobal.ini.IniWriteValue("STATUS", "Stop application", STATUS_StopApplication != null ? STATUS_StopApplication.ToString("dd-MM-yyyy HH:mm:sss.ffff") : "");
            varglobal.ini.IniWriteValue("STATUS", "IsRunning", STATUS_IsRunning ? "yes" : "no");
            if (!STATUS_DestPath.IsNullOrEmpty())
            {
                varglobal.ini.IniWriteValue("STATUS", "DestPath", STATUS_DestPath);
            }
            if (!STATUS_CertPath.IsNullOrEmpty())
            {
                varglobal.ini.IniWriteValue("STATUS", "CertPath", STATUS_CertPath);
            }
            varglobal.ini.IniWriteValue("STATUS", "CurrentOperation", STATUS_CurrentOperation ?? "");
        }

        /// <summary>
        /// Writes the list for the current command: mailbox names, OneDrive accounts, SharePoint
        /// sites, or teams and users. Other commands write nothing.
        /// </summary>
        private static void _WriteListSection()
        {
            int iList;

            switch (STATUS_Command)
            {
                case Command365.LIST:
                case Command365.BACKUP:
                case Command365.SINGLERESTORE:
                case Command365.MULTIRESTORE:

                    // Each mailbox list is written only when it is not null; an empty list writes
                    // the key with an empty value.
                    if (LIST_Mailboxes != null)
                    {
                        // Sorts in place, ignoring case by comparing upper-cased copies, so for
                        // example ["bob", "Alice"] is joined as "Alice,bob".
                        LIST_Mailboxes.Sort(delegate (string a, string b)
                        {
                            return a.ToUpper().CompareTo(b.ToUpper());
                        });
                        varglobal.ini.IniWriteValue("LIST", "Mailboxes", LIST_Mailboxes.Any() ? string.Join(",", LIST_Mailboxes) : "");
                    }
                    if (LIST_GroupMailboxes != null)
                    {
                        LIST_GroupMailboxes.Sort(delegate (string a, string b)
                        {
                            return a.ToUpper().CompareTo(b.ToUpper());
                        });
                        varglobal.ini.IniWriteValue("LIST", "GroupMailboxes", LIST_GroupMailboxes.Any() ? string.Join(",", LIST_GroupMailboxes) : "");
                    }
                    // These four lists are joined in their existing order without sorting.
                    if (LIST_GraphMailboxes != null)
                    {
                        varglobal.ini.IniWriteValue("LIST", "GraphMailboxes", LIST_GraphMailboxes.Any() ? string.Join(",", LIST_GraphMailboxes) : "");
                    }
                    if (LIST_ResolvedSearchableMailboxes != null)
                    {
                        varglobal.ini.IniWriteValue("LIST", "ResolvedSearchableMailboxes", LIST_ResolvedSearchableMailboxes.Any() ? string.Join(",", LIST_ResolvedSearchableMailboxes) : "");
                    }
                    if (LIST_TotalSearchableMailboxes != null)
                    {
                        varglobal.ini.IniWriteValue("LIST", "TotalSearchableMailboxes", LIST_TotalSearchableMailboxes.Any() ? string.Join(",", LIST_TotalSearchableMailboxes) : "");
                    }
                    if (LIST_EwsMailboxes != null)
                    {
                        varglobal.ini.IniWriteValue("LIST", "EwsMailboxes", LIST_EwsMailboxes.Any() ? string.Join(",", LIST_EwsMailboxes) : "");
                    }
                    break;

                case Command365.BACKUPONEDRIVE:
                case Command365.RESTOREONEDRIVE:
                case Command365.LISTUSERS:
                    // Sorts the shared list itself by upper-cased mail. Every account must have
                    // Mail, Drive and Drive.Quota set, because they are dereferenced without
                    // checks.
                    LIST_accounts.Sort(delegate (Microsoft.Graph.Models.User a, Microsoft.Graph.Models.User b)
                    {
                        return a.Mail.ToUpper().CompareTo(b.Mail.ToUpper());
                    });
                    foreach (Microsoft.Graph.Models.User line in LIST_accounts)
                    {
                        varglobal.ini.IniWriteValue(
                            "LIST",
                            line.Mail,
                            line.Mail.Split('@').Last() + "|" + line.DisplayName + "|" +
                            line.Drive.Name + "|" + line.Drive.DriveType + "|" +
                            line.Drive.Quota.Used.GetValueOrDefault() + "|" + line.Drive.Quota.Remaining.GetValueOrDefault() + "|" +
                            line.Drive.Quota.Total.GetValueOrDefault()
                        );
                    }
                    break;

                case Command365.LISTSITESSHAREPOINT:
                case Command365.BACKUPSHAREPOINT:
                case Command365.RESTORESHAREPOINT:
                    // Keys run 0, 1, 2 and so on in LIST_tripletes order, and each value is
                    // "id|name|url".
                    iList = 0;
                    foreach (Microsoft.Graph.Models.Site line in LIST_tripletes.Select(t => t.site))
                    {
                        varglobal.ini.IniWriteValue("LIST", iList.ToString(), line.Id + "|" + line.Name + "|" + line.WebUrl);
                        iList += 1;
                    }
                    break;

                case Command365.LISTTEAMS:
                case Command365.BACKUPTEAMS:
                case Command365.RESTORETEAMS:
                            // Each channel is written as "id?name" and the channels are joined
                            // with "|", for example "c1?General|c2?Random". A team with no
                            // channels gets an empty value.
                            foreach (KeyValuePair<Microsoft.Graph.Models.Team, List<Microsoft.Graph.Models.Channel>> team in LIST_teams)
                            {
                                varglobal.ini.IniWriteValue(
                                "LISTTEAMS",
                                team.Key.Id + "|" +
                                team.Key.DisplayName,
                                string.Join("|", team.Value.Select(c => c.Id + "?" + c.DisplayName))
                                );
                            }

                    // Keyed by user id with "mail|display name" as the value. The list is written
                    // in its current order, which is not sorted here.
                    foreach (Microsoft.Graph.Models.User line in LIST_accounts)
                    {
                        varglobal.ini.IniWriteValue(
                            "LISTUSERS",
                            line.Id,
                            line.Mail + "|" + line.DisplayName
                        );
                    }
                    break;
            }
        }

        /// <summary>
        /// Each server key is written only when its value is not null.
        /// </summary>
        private static void _WriteServerSection()
        {
            if (SERVER_MajorBuildNumber != null)
            {
                varglobal.ini.IniWriteValue("SERVER", "MajorBuildNumber", SERVER_MajorBuildNumber);
            }
            if (SERVER_MinorBuildNumber != null)
            {
                varglobal.ini.IniWriteValue("SERVER", "MinorBuildNumber", SERVER_MinorBuildNumber);
            }
            if (SERVER_MajorVersion != null)
            {
                varglobal.ini.IniWriteValue("SERVER", "MajorVersion", SERVER_MajorVersion);
            }
            if (SERVER_MinorVersion != null)
            {
                varglobal.ini.IniWriteValue("SERVER", "MinorVersion", SERVER_MinorVersion);
            }
            if (SERVER_Version != null)
            {
                varglobal.ini.IniWriteValue("SERVER", "Version", SERVER_Version);
            }
        }

        /// <summary>
        /// Resets one mailbox's three counters to "0" and resets the thread's section, whose number
        /// is the thread index plus one (thread 0 writes to [PROGRESS1]). Only the removal of the
        /// thread's entry is done under the lock.
        /// </summary>
        public static void Exchange_InitProgress(int nThread, string email, bool isPST)
        {
            varglobal.ini.IniWriteValue("TOTAL_ITEMS", email, "0");
            varglobal.ini.IniWriteValue("ACCOUNT_ITEMS_COUNTER", email, "0");
            varglobal.ini.IniWriteValue("PROCESSED_EMAIL_ITEMS", email, "0");
            varglobal.ini.IniWriteValue("PROGRESS" + (nThread + 1).ToString(), "current_mailbox", email);
            varglobal.ini.IniWriteValue("PROGRESS" + (nThread + 1).ToString(), "current_folder", "");
            varglobal.ini.IniWriteValue("PROGRESS" + (nThread + 1).ToString(), "processed_items", "0");
            varglobal.ini.IniWriteValue("PROGRESS" + (nThread + 1).ToString(), "total_items", "0");
            varglobal.ini.IniWriteValue("PROGRESS" + (nThread + 1).ToString(), "progress", "0");

            lock (resourceLock)
            {
                // Without this, the next done item would keep counting from the previous mailbox's
                // total.
                PROGRESS_EXCHANGE.Remove(nThread);
            }
        }

        public static void Exchange_EndProgress(string email, long pstSize)
        {
            // Reads the counters back from the INI, which is where the other Exchange methods keep
            // them. A missing key gives "0".
            long ACCOUNT_ITEMS_COUNTER = long.Parse(varglobal.ini.IniReadValue("ACCOUNT_ITEMS_COUNTER", email, "0"));
            long TOTAL_ITEMS = long.Parse(varglobal.ini.IniReadValue("TOTAL_ITEMS", email, "0"));
            // For example, 40 done out of 40 total gives True. Any mismatch, whether lower or
            // higher, gives False.
            bool isDone = ACCOUNT_ITEMS_COUNTER == TOTAL_ITEMS;
            // A size of -1 means there is no PST size, and the value then has two fields instead
            // of three.
            if (pstSize != -1)
            {
                // The bool is formatted by .NET as "True" or "False", so a finished mailbox reads
                // "True|40|pstSize".
                varglobal.ini.IniWriteValue("MAILBOXES", email, string.Format("{0}|{1}|{2}", isDone, ACCOUNT_ITEMS_COUNTER, pstSize));
            }
            else
            {
                varglobal.ini.IniWriteValue("MAILBOXES", email, string.Format("{0}|{1}", isDone, ACCOUNT_ITEMS_COUNTER));
            }
        }

        /// <summary>
        /// Stores the caller's counts first, so the overload it then calls reads these values
        /// rather than the counts collected so far.
        /// </summary>
        public static void Exchange_EndProgress(string email, long processedItems, long totalItems, long pstSize = -1, string path = null)
        {
            varglobal.ini.IniWriteValue("ACCOUNT_ITEMS_COUNTER", email, processedItems.ToString());
            varglobal.ini.IniWriteValue("TOTAL_ITEMS", email, totalItems.ToString());
            Exchange_EndProgress(email, pstSize);
        }

        /// <summary>
        /// A new item raises the mailbox total and the thread's total_items.
        /// </summary>
        public static void Exchange_AddNewItem(int nThread, string email)
        {
            Exchange_WriteProgress(nThread, email, true, false, false, -1, null, null, null, null);
        }

        /// <summary>
        /// A done item raises the thread's processed count and, when isEmail is true, the mailbox
        /// email count.
        /// </summary>
        public static void Exchange_AddDoneItem(int nThread, string email, bool isEmail, long pstSize, string currentFolder)
        {
            Exchange_WriteProgress(nThread, email, false, isEmail, true, pstSize, currentFolder, null, null, null);
        }

        /// <summary>
        /// Reports a failure. The thread index -1 is not used on the failure path, and the error
        /// text is built from res.
        /// </summary>
        public static void Exchange_AddFailedItem(string email, FileFolderEntity res, string reasonToFailed, string when)
        {
            Exchange_WriteProgress(-1, email, false, false, false, -1, res.path, res, reasonToFailed, when);
        }

        /// <summary>
        /// Same failure report, but the item text is used as the error description as it stands.
        /// </summary>
        public static void Exchange_AddFailedItem(string email, string item, string reasonToFailed, string when)
        {
            Exchange_WriteProgress(-1, email, false, false, false, -1, item, null, reasonToFailed, when);
        }

        public static void Exchange_WriteProgress(int nThread, string email, bool isNew, bool isEmail, bool isDone, long pstSize, string currentFolderName, FileFolderEntity res, string reasonToFailed, string when)
        {
            lock (resourceLock)
            {
                // The mailbox total lives only in the INI. The lock makes this read, increment and
                // write atomic among the callers of this method, so threads that share a mailbox
                // do not lose increments.
                long TOTAL_ITEMS = long.Parse(varglobal.ini.IniReadValue("TOTAL_ITEMS", email, "0"));

                if (isNew)
                {
                    // For example, a stored total of 9 becomes 10 and is written both to
                    // [TOTAL_ITEMS] and to the thread's total_items.
                    TOTAL_ITEMS++;
                    varglobal.ini.IniWriteValue("TOTAL_ITEMS", email, TOTAL_ITEMS.ToString());
                    varglobal.ini.IniWriteValue("PROGRESS" + (nThread + 1).ToString(), "total_items", TOTAL_ITEMS.ToString());
                }
                else if (isDone)
                {
                    // The entry is created with the mailbox and folder of the first done item
                    // after Exchange_InitProgress.
                    if (!PROGRESS_EXCHANGE.ContainsKey(nThread))
                    {
                        PROGRESS_EXCHANGE[nThread] = new Exchange365ProgressEntity(email, currentFolderName);
                    }
                    PROGRESS_EXCHANGE[nThread].processedItems++;
                    PROGRESS_EXCHANGE[nThread].totalItems = TOTAL_ITEMS;

                    // The mailbox counter is taken from this thread's own count, not from a sum
                    // over threads.
                    varglobal.ini.IniWriteValue("ACCOUNT_ITEMS_COUNTER", email, PROGRESS_EXCHANGE[nThread].processedItems.ToString());

                    // The percentage comes from the entity's GetProgress, using the counts set
                    // just above.
                    long processed_items_percent = PROGRESS_EXCHANGE[nThread].GetProgress();

                    varglobal.ini.IniWriteValue("PROGRESS" + (nThread + 1).ToString(), "current_mailbox", email);
                    varglobal.ini.IniWriteValue("PROGRESS" + (nThread + 1).ToString(), "current_folder", currentFolderName);
                    varglobal.ini.IniWriteValue("PROGRESS" + (nThread + 1).ToString(), "processed_items", PROGRESS_EXCHANGE[nThread].processedItems.ToString());
                    varglobal.ini.IniWriteValue("PROGRESS" + (nThread + 1).ToString(), "total_items", TOTAL_ITEMS.ToString());
                    varglobal.ini.IniWriteValue("PROGRESS" + (nThread + 1).ToString(), "progress", processed_items_percent.ToString());

                    long processed_items = PROGRESS_EXCHANGE[nThread].processedItems;

                    // Email items are also counted separately in [PROCESSED_EMAIL_ITEMS], read
                    // from the file and written back.
                    if (isEmail)
                    {
                        long PROCESSED_EMAIL_ITEMS = long.Parse(varglobal.ini.IniReadValue("PROCESSED_EMAIL_ITEMS", email, "0"));
                        PROCESSED_EMAIL_ITEMS++;
                        varglobal.ini.IniWriteValue("PROCESSED_EMAIL_ITEMS", email, PROCESSED_EMAIL_ITEMS.ToString());
                    }

                }
                else if (!isDone)
                {
                    // With no entity, the text passed in is used as it stands. Otherwise the text
                    // is "path (TYPE = type) (URI = first id)", which needs res.ids to hold at
                    // least one element.
                    string errorResult = res == null ? currentFolderName : string.Format("{0} (TYPE = {1}) (URI = {2})", res.path, res.type, res.ids[0]);

                    if (!MAILBOXES_ERRORS.ContainsKey(email))
                    {
                        MAILBOXES_ERRORS[email] = new List<string>();
                    }
                    MAILBOXES_ERRORS[email].Add(errorResult);

                    // Taking the lock again here does not block, because the thread already holds
                    // it.
                    lock (resourceLock)
                    {
                        // The stage name is upper-cased, so "download" and "d" both match. when
                        // must not be null. For any stage not listed, the error is kept only in
                        // the in-memory list.
                        switch (when.ToUpper())
                        {
                            case "DOWNLOAD":
                            case "D":

                                // Reason keys are "mailbox - error", so each failed item gets its
                                // own line.
                                varglobal.ini.IniWriteValue("MAILBOXES_ERRORS_REASONS_IN_DOWNLOAD", email + " - " + errorResult, reasonToFailed);
                                break;

                            case "WRITING":
                            case "W":
                                varglobal.ini.IniWriteValue("MAILBOXES_ERRORS_REASONS_IN_WRITING", email + " - " + errorResult, reasonToFailed);
                                // Writing and upload failures also rewrite the mailbox's full
                                // error list joined with "|"; download and export failures record
                                // only the reason.
                                varglobal.ini.IniWriteValue("MAILBOXES_ERRORS", email, string.Join("|", MAILBOXES_ERRORS[email]));
                                break;

                            case "UPLOAD":
                            case "U":
                                varglobal.ini.IniWriteValue("MAILBOXES_ERRORS_REASONS_IN_UPLOAD", email + " - " + errorResult, reasonToFailed);
                                varglobal.ini.IniWriteValue("MAILBOXES_ERRORS", email, string.Join("|", MAILBOXES_ERRORS[email]));
                                break;

                            case "EXPORT":
                            case "EXPORTING":
                            case "E":
                                varglobal.ini.IniWriteValue("MAILBOXES_ERRORS_REASONS_IN_EXPORT", email + " - " + errorResult, reasonToFailed);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the two options as "Yes" or "No" under [PROGRAM].
        /// </summary>
        internal static void WriteExchangeInclusions(bool includeArchive, bool includePublicFolders)
        {
            lock (resourceLock)
            {
                varglobal.ini.IniWriteValue("PROGRAM", "IncludeArchive", includeArchive ? "Yes" : "No");
                varglobal.ini.IniWriteValue("PROGRAM", "IncludePublicFolders", includePublicFolders ? "Yes" : "No");
            }
        }

        /// <summary>
        /// A value of -1 skips the buffer size or the download thread count; the thread count is
        /// written every time. These writes do not take resourceLock.
        /// </summary>
        internal static void WriteMultithreadInfo(int buffersize, int numthreads, int numDownloadThreads)
        {
            if (buffersize != -1)
            {
                varglobal.ini.IniWriteValue("STATUS", "BufferSize", buffersize.ToString());
            }
            varglobal.ini.IniWriteValue("STATUS", "NumThreads", numthreads.ToString());
            if (numDownloadThreads != -1)
            {
                varglobal.ini.IniWriteValue("STATUS", "NumDownloadThreads", numDownloadThreads.ToString());
            }
        }

        /// <summary>
        /// Stores the enum member name as the Status value.
        /// </summary>
        internal static void SetSTATUS_Status(StatusValue status)
        {
            lock (resourceLock)
            {
                varglobal.ini.IniWriteValue("STATUS", "Status", status.ToString());
            }
        }

        /// <summary>
        /// Starts a new account, site or channel. All counters go back to zero, the percentage
        /// stays off until StartProgress, and a first processed line is written whose first field
        /// is -2 until _WriteProgress replaces it with 1 or 0.
        /// </summary>
        internal static void InitProgress(string itemPath)
        {
            lock (resourceLock)
            {
                CurrentPath = itemPath;
                PROGRESS_CanWrite = false;
                PROGRESS_PercentProgress = 0;
                PROGRESS_ProcessedFiles = 0;
                PROGRESS_FailedFiles = 0;
                PROGRESS_TotalFiles = 0;
                PROGRESS_ProcessedData = 0;
                PROGRESS_FailedData = 0;
                PROGRESS_TotalData = 0;

                switch (STATUS_Command)
                {
                    case Command365.BACKUPONEDRIVE:
                    case Command365.RESTOREONEDRIVE:
                        // Needs PROGRESS_CurrentAccount to be set; the SharePoint branch likewise
                        // needs PROGRESS_CurrentSite.
                        varglobal.ini.IniWriteValue("PROGRESS", "CurrentAccount", PROGRESS_CurrentAccount.Mail);
                        varglobal.ini.IniWriteValue("PROCESSEDACCOUNTS", PROGRESS_CurrentAccount.Mail, "-2" + "|" + "0" + "|" + "0" + "|" + "0" + "|" + "0" + "|" + itemPath);
                        break;

                    case Command365.BACKUPSHAREPOINT:
                    case Command365.RESTORESHAREPOINT:
                        varglobal.ini.IniWriteValue("PROGRESS", "CurrentSite", PROGRESS_CurrentSite.Name);
                        varglobal.ini.IniWriteValue("PROCESSEDSITES", PROGRESS_CurrentSite.Id, "-2" + "|" + "0" + "|" + "0" + "|" + "0" + "|" + "0" + "|" + itemPath);
                        break;

                    case Command365.BACKUPTEAMS:
                    case Command365.RESTORETEAMS:
                        if (PROGRESS_CurrentAccount != null)
                        {
                            varglobal.ini.IniWriteValue("PROGRESS", "CurrentAccount", PROGRESS_CurrentAccount.Mail);
                        }
                        if (PROGRESS_CurrentTeam != null)
                        {
                            // The key "teamId?channelId" is the same one _WriteProgress builds, so
                            // its later writes replace this first line.
                            string[] ids = { PROGRESS_CurrentTeam.Id, PROGRESS_CurrentChannel.Id };

                            varglobal.ini.IniWriteValue("PROGRESS", "CurrentTeam", PROGRESS_CurrentTeam.DisplayName + "/" + PROGRESS_CurrentChannel.DisplayName);
                            varglobal.ini.IniWriteValue("PROCESSEDTEAMS", string.Join("?", ids), "-2" + "|" + "0" + "|" + "0" + "|" + "0" + "|" + "0" + "|" + itemPath);
                        }
                        else
                        {
                            // Without a team, the entry is keyed by the account Id, not by the
                            // Mail that OneDrive entries use, and CurrentTeam is cleared.
                            varglobal.ini.IniWriteValue("PROCESSEDACCOUNTS", PROGRESS_CurrentAccount.Id, "-2" + "|" + "0" + "|" + "0" + "|" + "0" + "|" + "0" + "|" + itemPath);
                            varglobal.ini.IniWriteValue("PROGRESS", "CurrentTeam", "");
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Turns on the percentage and writes the first progress line at once. Unlike InitProgress,
        /// this method takes no lock before setting the flag.
        /// </summary>
        internal static void StartProgress()
        {
            PROGRESS_CanWrite = true;
            _WriteProgress();
        }

        /// <summary>
        /// isNew takes precedence over the other flags. After that, the pair (addDoneFile,
        /// wasFailedFile) chooses the case: (true, false) adds a success; (true, true) moves a file
        /// that failed earlier to the successes; a false addDoneFile records a failure.
        /// </summary>
        internal static void WriteProgress(bool isNew, bool addDoneFile, bool wasFailedFile, long nBytes)
        {
            lock (resourceLock)
            {
                if (isNew)
                {
                    PROGRESS_TotalFiles++;
                    PROGRESS_TotalData += nBytes;
                    _WriteProgress();
                }
                else if (addDoneFile && !wasFailedFile)
                {
                    PROGRESS_ProcessedFiles += 1;
                    PROGRESS_ProcessedData += nBytes;

                    _WriteProgress();
                }
                else if (addDoneFile & wasFailedFile)
                {
                    // For example, a 100-byte file that failed leaves FailedFiles 1 and FailedData
                    // 100. Its retry here brings both back to 0, adds 100 to ProcessedData, and
                    // turns the line's first field back to 1.
                    PROGRESS_ProcessedFiles += 1;
                    PROGRESS_ProcessedData += nBytes;
                    PROGRESS_FailedFiles -= 1;
                    PROGRESS_FailedData -= nBytes;

                    _WriteProgress();
                }
                else if (!addDoneFile)
                {
                    // A failure keeps its bytes in FailedData. Those bytes still count toward the
                    // percentage, so a job can reach 100 even when files have failed.
                    PROGRESS_FailedFiles++;
                    PROGRESS_FailedData += nBytes;

                    _WriteProgress();
                }
            }
        }

        private static void _WriteProgress()
        {
            lock (resourceLock)
            {
                // The percentage uses integer division. For example, 300 processed and 50 failed
                // out of 1000 bytes gives 35. A total of zero gives 0 instead of dividing by zero.
                PROGRESS_PercentProgress = PROGRESS_CanWrite && PROGRESS_TotalData != 0 ? (PROGRESS_ProcessedData + PROGRESS_FailedData) * 100 / PROGRESS_TotalData : 0;

                varglobal.ini.IniWriteValue("PROGRESS", "PercentProgress", PROGRESS_PercentProgress.ToString());
                varglobal.ini.IniWriteValue("PROGRESS", "ProcessedFiles", PROGRESS_ProcessedFiles.ToString());
                varglobal.ini.IniWriteValue("PROGRESS", "TotalFiles", PROGRESS_TotalFiles.ToString());
                varglobal.ini.IniWriteValue("PROGRESS", "ProcessedData", PROGRESS_ProcessedData.ToString());
                varglobal.ini.IniWriteValue("PROGRESS", "TotalData", PROGRESS_TotalData.ToString());

                // Both stay null for commands that are not OneDrive, SharePoint or Teams jobs.
                string section = null;
                string key = null;

                switch (STATUS_Command)
                {
                    case Command365.BACKUPONEDRIVE:
                    case Command365.RESTOREONEDRIVE:
                        section = "PROCESSEDACCOUNTS";
                        // These keys match the ones InitProgress uses, so each update replaces
                        // that entry's line.
                        key = PROGRESS_CurrentAccount.Mail;
                        break;

                    case Command365.BACKUPSHAREPOINT:
                    case Command365.RESTORESHAREPOINT:
                        section = "PROCESSEDSITES";
                        key = PROGRESS_CurrentSite.Id;
                        break;

                    case Command365.BACKUPTEAMS:
                    case Command365.RESTORETEAMS:
                        if (PROGRESS_CurrentTeam != null)
                        {
                            section = "PROCESSEDTEAMS";
                            key = PROGRESS_CurrentTeam.Id + "?" + PROGRESS_CurrentChannel.Id;
                        }
                        else
                        {
                            section = "PROCESSEDACCOUNTS";
                            key = PROGRESS_CurrentAccount.Id;
                        }
                        break;
                }

                // The line reads "flag|processed files|total files|processed bytes|total
                // bytes|path". The flag is 1 only while FailedData is 0, so a failed file of zero
                // bytes leaves it at 1.
                string val = string.Format("{0}|{1}|{2}|{3}|{4}|{5}", PROGRESS_FailedData != 0 ? 0 : 1, PROGRESS_ProcessedFiles, PROGRESS_TotalFiles, PROGRESS_ProcessedData, PROGRESS_TotalData, CurrentPath);
                varglobal.ini.IniWriteValue(section, key, val);
            }
        }

        /// <summary>
        /// Builds the console text from the file counters, without the lock. Both ratios use
        /// TotalFiles, for example "*** Processati : 5 / 8 *** Falliti : 1 / 8 ***".
        /// </summary>
        internal static string Feedback()
        {
            return string.Format(
                "*** Processati : {0} / {1} *** Falliti : {2} / {3} ***",
                PROGRESS_ProcessedFiles,
                PROGRESS_TotalFiles,
                PROGRESS_FailedFiles,
                PROGRESS_TotalFiles
            );
        }
        #endregion
    }
}
