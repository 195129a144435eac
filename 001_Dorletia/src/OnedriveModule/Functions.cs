/*
 * Shared setup and teardown for the top-level backup and restore commands. A backup first checks
 * the destination credentials and gets a Graph token, except for Exchange on-premises over EWS. It
 * then creates the database file on the destination, picks the database manager for the command
 * and prepares the iteration settings. At the end, per-iteration counters and the final header are
 * written, but only when `isBackup` is set. Helpers resolve users and sites through
 * `GraphManager`, and account lists from command-line text, from a file, or from an ini-style file
 * for Exchange.
 */
using Dorletia.OnedriveModule.Model;
using Dorletia.OnedriveModule.Registers;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

#pragma warning disable

namespace Dorletia.OnedriveModule
{
    public abstract class Functions : NamedClass
    {
        /// <summary>
        /// Guards every write in `EndBackupOrRestore`, so restores leave the settings file
        /// unchanged.
        /// </summary>
        protected bool isBackup;
        protected JobIbiFile settings;
        protected GraphManager graph;
        protected APlatformManager destination;
        protected string graphToken;
        protected string destinationPath;

        /// <summary>
        /// Opens the helper database globally as soon as a function object is created.
        /// </summary>
        public Functions() : base("Main function")
        {
            varglobal.m365HelperDB = M365HelperDB.GetInstance(varglobal.M365HelperDBPath);
        }

        /// <summary>
        /// Steps run in a fixed order. Credentials come first so the destination path is reachable.
        /// The database file is created through the destination manager before a database manager
        /// opens it. Settings are prepared with that manager's `GetMinDateOf`, then
        /// `HEADER_lastStart` is stamped and the settings are written. The first failing step sets
        /// `varglobal.Error` and returns Error.
        /// </summary>
        protected ResultValue _InitBackup()
        {
            var cred_status = varglobal.loginManager.CheckNetworkAndImpersonateCredentials(CommandLine.Parameters.DestinationPath);

            if (!cred_status)
            {
                varglobal.Error = "Unable to access path " + CommandLine.Parameters.DestinationPath + " with the specified credentials";
                return ResultValue.Error;
            }

            // Exchange on-premises over EWS needs no Graph token, so `graph` stays unset for it.
            if (varglobal.platformType != PlatformType.ExchangeOnPremisesEWS)
            {
                (graphToken, graph) = _GetGraph(true);
                if (graph == null || graphToken == null)
                {
                    varglobal.Error = "Unable to access to Microsoft with the specified credentials";
                    return ResultValue.Error;
                }
            }

            destinationPath = CommandLine.Parameters.DestinationPath;
            // The database lives in a folder named after the domain, under the destination.
            var projectFolder = PathManager.Combine(destinationPath, CommandLine.Parameters.Domain);
            
            if (PathManager.IsNetworkPath(destinationPath))
            {
                destination = new NetworkManager("Network - Destination manager");
            }
            else
            {
                destination = new LocalDeviceManager("LocalDevice - Destination manager");
            }
            settings = new JobIbiFileReader().Get_Backup_Settings();

            string sqliteDB_full_path = PathManager.Combine(projectFolder, settings.BACKUP_idBackup + ".db");

            // Creates the file with empty content so the database manager has a path to open.
            if (!destination.CreateFile(sqliteDB_full_path, FileFolderEntityType.FN_File, Array.Empty<byte>(), null))
            {
                varglobal.Error = "Impossible to create database " + sqliteDB_full_path;
                return ResultValue.Error;
            }

            // Plain BACKUP uses the Exchange database and returns here. Every other command uses
            // the OneDrive/SharePoint/Teams database below.
            if (varglobal.command == Command365.BACKUP)
            {
                varglobal.exchange365DBManager = Exchange365DBManager.GetInstance(sqliteDB_full_path);
                if (varglobal.exchange365DBManager == null)
                {
                    varglobal.Error = "Impossible to create database " + sqliteDB_full_path;
                    return ResultValue.Error;
                }
                var result = settings.PrepareForBackup(varglobal.exchange365DBManager.GetMinDateOf, destinationPath);
                settings.HEADER_lastStart = DateTime.Now;
                SingleTaskManager.WriteIbi(settings);

                return result;
            }

            varglobal.dbManager = OD_SP_MT_DBManager.GetInstance(sqliteDB_full_path);
            if (varglobal.dbManager == null)
            {
                varglobal.Error = "Impossible to create database " + sqliteDB_full_path;
                return ResultValue.Error;
            }

            var result1 = settings.PrepareForBackup(varglobal.dbManager.GetMinDateOf, destinationPath);
            settings.HEADER_lastStart = DateTime.Now;
            SingleTaskManager.WriteIbi(settings);

            return result1;
        }

        /// <summary>
        /// Waits for pending database writes before counting. Each `WriteIbi` array is a run of
        /// triples: iteration index, key, value. The Last* keys pass `HEADER_lastStart` to the
        /// count queries, and the totals pass `DateTime.MinValue`.
        /// </summary>
        protected ResultValue EndBackupOrRestore(List<ResultValue> results)
        {
            ResultValue result = Utils.GetAverageResult(results.ToArray());

            if (varglobal.dbManager != null && isBackup)
            {
                varglobal.dbManager.Wait();
                SingleTaskManager.WriteIbi(new string[] {
                    settings.ITERATION_currentIndex.ToString(), "LastBackupItems", varglobal.dbManager.GetNFiles(settings.ITERATION_currentIndex, settings.HEADER_lastStart).ToString(),
                    settings.ITERATION_currentIndex.ToString(), "LastBackupSize", varglobal.dbManager.GetNBytes(settings.ITERATION_currentIndex, settings.HEADER_lastStart).ToString(),
                    settings.ITERATION_currentIndex.ToString(), "BackupItems", varglobal.dbManager.GetNFiles(settings.ITERATION_currentIndex, DateTime.MinValue).ToString(),
                    settings.ITERATION_currentIndex.ToString(), "BackupSize", varglobal.dbManager.GetNBytes(settings.ITERATION_currentIndex, DateTime.MinValue).ToString()
                });
            }

            if (varglobal.exchange365DBManager != null && isBackup)
            {
                varglobal.exchange365DBManager.Wait();

                // The Exchange size is the byte total of every file under the iteration folder. If
                // a path fails with `FileInfo`, it is retried once through `PathManager.Check`.
                // The same total is written to both size keys.
                var total_size = Utils.CreateWaitingTimer(() =>
                {
                    return System.IO.Directory.EnumerateFiles(settings.ITERATION_iterationFolderPath, "*", SearchOption.AllDirectories)
                    .Select(f=>
                    {
                        try
                        {
                            return new FileInfo(f).Length;
                        }
                        catch (Exception ex)
                        {
                            return new FileInfo(PathManager.Check(f)).Length;
                        }
                    })
                    .Sum();
                }, Utils.GetOrigin(), "Calculating size of folder \"" + settings.ITERATION_iterationFolderPath + "\"", "Functions", false);
                SingleTaskManager.WriteIbi(new string[] {
                    settings.ITERATION_currentIndex.ToString(), "LastBackupItems", varglobal.exchange365DBManager.GetNItems(settings.ITERATION_currentIndex, settings.HEADER_lastStart).ToString(),
                    settings.ITERATION_currentIndex.ToString(), "LastBackupSize", total_size.ToString(),
                    settings.ITERATION_currentIndex.ToString(), "BackupItems", varglobal.exchange365DBManager.GetNItems(settings.ITERATION_currentIndex, DateTime.MinValue).ToString(),
                    settings.ITERATION_currentIndex.ToString(), "BackupSize", total_size.ToString()
                });
            }

            // The result is stored only for backups, together with the end time.
            if (settings != null && isBackup)
            {
                settings.HEADER_iterationResult = result;
                settings.HEADER_lastEnd = DateTime.Now;
                SingleTaskManager.WriteIbi(settings);
            }
            return result;
        }

        /// <summary>
        /// Explicit emails are resolved one by one and unknown ones dropped; with no emails, every
        /// user is fetched. If nothing is found, the stored account list is returned unchanged. For
        /// OneDrive and Teams, only users with a drive and an obtainable OneDrive manager are kept,
        /// as copies holding a few user fields plus the drive. The result is saved to the status
        /// file.
        /// </summary>
        protected List<User> _GetUsers(PlatformType platformType, List<string> emails = null)
        {
            List<User> users;

            if (emails != null && emails.Any())
            {
                users = emails.Select(e => graph.GetUserByIDorEmail(e, platformType)).Where(u => u != null).ToList();
            }
            else
            {
                users = graph.GetUsers(platformType);
            }

            if (!users.Any())
            {
                return StatusIniFile.LIST_accounts;
            }

            if (platformType == PlatformType.Onedrive || platformType == PlatformType.MicrosoftTeams)
            {
                StatusIniFile.LIST_accounts = users.Select(u => {
                    var drive = graph.GetDriveByUser(u);
                    if (drive == null)
                    {
                        return null;
                    }

                    var odManager = varglobal.loginManager.GetNewOneDrive(u, drive.Id, graphToken);

                    if (odManager == null)
                    {
                        return null;
                    }

                    var newUser = new User() {
                        Id = u.Id,
                        DisplayName = u.DisplayName,
                        Mail = u.Mail,
                        AssignedPlans = u.AssignedPlans,
                        AssignedLicenses = u.AssignedLicenses,
                        Drive = drive
                    };

                    return newUser;
                }).Where(u => u != null).ToList();
            }
            else
            {
                StatusIniFile.LIST_accounts = users;
            }
            StatusIniFile.WriteFile();
            return StatusIniFile.LIST_accounts;
        }

        /// <summary>
        /// The status changes to "C" before the token is requested and to "P" after it. The token
        /// comes from a certificate, or from a device code with the Graph default scope. An empty
        /// token returns two nulls.
        /// </summary>
        protected (string?, GraphManager?) _GetGraph(bool withCertificate = true)
        {
            StatusIniFile.WriteStatus("STATUS", "Status", "C");
            var graphToken = withCertificate ? varglobal.loginManager.GetTokenWithCertificate(true) : varglobal.loginManager.GetAccessTokenWithDeviceCode(new[] { "https://graph.microsoft.com/.default" });
            StatusIniFile.WriteStatus("STATUS", "Status", "P");

            if (graphToken.IsNullOrEmpty())
            {
                return (null, null);
            }

            var graph = GraphManager.GetInstance(graphToken);
            
            return (graphToken, graph);
        }

        /// <summary>
        /// The restore database is `&lt;organizationPath&gt;/&lt;backup ID&gt;.db`, and the start
        /// time is stamped on the settings.
        /// </summary>
        protected (JobIbiFile?, OD_SP_MT_DBManager?) _GetRestoreSettings(string organizationPath)
        {
            JobIbiFile? settings = new JobIbiFileReader().Get_Restore_Settings_CommandLine();
            var sqliteDB_full_path = PathManager.Combine(organizationPath, settings.BACKUP_idBackup + ".db");
            var dbManager = OD_SP_MT_DBManager.GetInstance(sqliteDB_full_path);
            settings.HEADER_lastStart = DateTime.Now;
            return (settings, dbManager);
        }

        /// <summary>
        /// Exchange commands use their own parser. Otherwise accounts come from the `|`-separated
        /// parameter, then from a `|`-separated file, then none. Empty parts are skipped: "a|b||c"
        /// gives a, b, c.
        /// </summary>
        protected List<string> _GetAccountsFromCommandline()
        {
            switch (varglobal.command)
            {
                case Command365.BACKUP_EXCHANGE:
                case Command365.RESTORE_EXCHANGE:
                case Command365.BACKUP_EXCHANGE_ON_PREMISES:
                case Command365.RESTORE_EXCHANGE_ON_PREMISES:
                    return _GetAccountsFromCommandlineForExchange(CommandLine.Parameters.Accounts);

                default:
                    if (CommandLine.Parameters.Accounts != "")
                    {
                        return new List<string>(CommandLine.Parameters.Accounts.Split('|').Where(userID => !userID.IsNullOrEmpty()));
                    }
                    else if (CommandLine.Parameters.AccountsFilePath != "")
                    {
                        return new List<string>(System.IO.File.ReadAllText(CommandLine.Parameters.AccountsFilePath).Split('|').Where(userID => !userID.IsNullOrEmpty()));
                    }
                    else
                    {
                        return new List<string>();
                    }
            }
        }

        /// <summary>
        /// A value without `\` or `/` is a comma list: "a@x, b@x" gives "a@x" and "b@x". Anything
        /// else is a path to a UTF-16 file. Its "[LIST]" / "Mailboxes=" header is removed, and the
        /// first line is used, or the second when the first is empty or only "\r". Trimming each
        /// part also removes a leftover "\r".
        /// </summary>
        protected List<string> _GetAccountsFromCommandlineForExchange(string mailboxToBackup)
        {
            if (mailboxToBackup == "")
            {
                return new List<string>();
            }

            if (!mailboxToBackup.Contains("\\") && !mailboxToBackup.Contains("/"))
            {
                return mailboxToBackup.Split(',').Select(m => m.Trim()).ToList();
            }
            SingleTaskManager.WriteLog(clientName, LogType.INFO, "Ixlebex passed me temporary inipath for mailboxes to backup: "+mailboxToBackup);
            var encoding = System.Text.Encoding.Unicode;
            string iniPath;
            using (StreamReader reader = new StreamReader(mailboxToBackup, encoding))
            {
                iniPath = reader.ReadToEnd();
            }
            iniPath = iniPath.Replace("[LIST]" + "\r\n" + "Mailboxes=", "");
            var ini_lines = iniPath.Split('\n');
            string mailboxes;
            if (string.IsNullOrEmpty(ini_lines[0]) || ini_lines[0] == "\r")
            {
                mailboxes = ini_lines[1];
            }
            else
            {
                mailboxes = ini_lines[0];
            }

            return mailboxes.Split(',').Select(m => m.Trim()).ToList();
        }

        /// <summary>
        /// With IDs, each one is resolved into a site triplet and unknown IDs are dropped. The
        /// `Select` is deferred, so the Graph calls happen each time the result is enumerated.
        /// Without IDs, every site is returned.
        /// </summary>
        protected IEnumerable<SharePointTriplet>? _GetSites(GraphManager graph, IEnumerable<string>? sitesIDs, SharePointManager? sharePointManager, bool forRestore)
        {
            IEnumerable<SharePointTriplet>? sites;

            if (!sitesIDs.IsNullOrEmpty())
            {
                sites = sitesIDs.Select(siteID => graph.GetSharePointTripletBySiteID(siteID, sharePointManager, forRestore)).Where(triplet => triplet != null);
                return sites;
            }
            else
            {
                sites = graph.GetSharePointTripletes(sharePointManager);
            }
            return sites;
        }
    }
}
