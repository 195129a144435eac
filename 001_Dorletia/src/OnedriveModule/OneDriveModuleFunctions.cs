/*
 * Runs three command-line jobs against OneDrive: listing users with their drive usage, backing up
 * accounts to a destination folder, and restoring a stored copy. Each job copies connection
 * parameters from CommandLine.Parameters into the shared varglobal state before any Graph or login
 * call, because those calls read their settings from there. The backup and restore jobs first run
 * optional impersonation and network authentication, then build a Settings object and hand it to a
 * DownloadManager or UploadManager whose StartJob result becomes the job result. Settings stores a
 * job's options and run state and round-trips them through an INI file with Write and FromFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dorletia.OnedriveModule
{
    class OneDriveModuleFunctions
    {
        /// <summary>
        /// Has no try/catch, so a non-numeric NumThreads or an exception from the Graph calls
        /// reaches the caller instead of becoming ResultValue.Error.
        /// </summary>
        public static async Task<ResultValue> ListUsers()
        {
            // Must run before GraphClientManager.GetInstanceWithCertificate, which connects with
            // these shared values.
            varglobal.appID = CommandLine.Parameters.AppId;
            varglobal.domain = CommandLine.Parameters.Domain;
            varglobal.tenantID = CommandLine.Parameters.TenantID;
            varglobal.certificatePath = CommandLine.Parameters.CertPath;
            varglobal.certificatePassword = CommandLine.Parameters.CertPassword;

            // A null or empty NumThreads falls back to 10 threads; any other value must parse as
            // an int.
            if (string.IsNullOrEmpty(CommandLine.Parameters.NumThreads))
            {
                varglobal.maxThreads = 10;
            }
            else
            {
                varglobal.maxThreads = int.Parse(CommandLine.Parameters.NumThreads);
            }

            GraphClientManager graph = await GraphClientManager.GetInstanceWithCertificate();
            // STATUS/LastWrite is refreshed after every slow step, as a 14-digit year-to-second
            // stamp on a 24-hour clock, so it is written even when the step then fails with Error.
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
            if (graph == null)
            {
                return ResultValue.Error;
            }

            List<MGUser> users = await graph.GetUsers();
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
            if (users == null)
            {
                return ResultValue.Error;
            }

            // Describes the columns of each LIST value written below, so a reader can split a row
            // on the separator and pick fields by index. These indexes must stay in step with the
            // concatenation order in the loop.
            varglobal.ini.IniWriteValue("LISTDETAILS", "OrganizationIndex", "0");
            varglobal.ini.IniWriteValue("LISTDETAILS", "UserNameIndex", "1");
            varglobal.ini.IniWriteValue("LISTDETAILS", "DriveNameIndex", "2");
            varglobal.ini.IniWriteValue("LISTDETAILS", "DriveTypeIndex", "3");
            varglobal.ini.IniWriteValue("LISTDETAILS", "UsedSpaceIndex", "4");
            varglobal.ini.IniWriteValue("LISTDETAILS", "RemainingSpaceIndex", "5");
            varglobal.ini.IniWriteValue("LISTDETAILS", "TotalSpaceIndex", "6");
            varglobal.ini.IniWriteValue("LISTDETAILS", "Separator", "|");

            // Users whose drive lookup returns null get no LIST entry and do not stop the loop.
            MGDrive drive = null;
            foreach (MGUser user in users)
            {
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
                drive = await graph.GetDriveOf(user.id);
                if (drive != null)
                {
                    // The key is the principal name and the value has seven '|'-joined fields; the
                    // first is the text after the last '@' of the email, so name@host yields host,
                    // and the row reads host|name|drivename|type|used|remaining|total.
                    varglobal.ini.IniWriteValue("LIST", user.principalName, user.email.Split('@').Last() + "|" + user.name + "|" + drive.name + "|" + drive.type + "|" + drive.usedSpace.ToString() + "|" + drive.remainingSpace.ToString() + "|" + drive.totalSpace.ToString());
                }
            }

            return ResultValue.OK;
        }

        /// <summary>
        /// Runs synchronously from start to finish and turns every exception into a log entry plus
        /// ResultValue.Error, so a bad number or a missing file ends the job quietly.
        /// </summary>
        public static ResultValue BackupOneDrive()
        {
            try
            {
                bool success = true;

                // Impersonation runs only when both the user name and the password are non-empty;
                // with either missing, success stays true and the step is skipped.
                if (!Microsoft.IdentityModel.Tokens.CollectionUtilities.IsNullOrEmpty(CommandLine.Parameters.IMPusername) &&
                    !Microsoft.IdentityModel.Tokens.CollectionUtilities.IsNullOrEmpty(CommandLine.Parameters.IMPpassword))
                {
                    success = LoginManager.Impersonate(CommandLine.Parameters.IMPusername, CommandLine.Parameters.IMPpassword, CommandLine.Parameters.DestinationPath);
                }
                if (!success)
                {
                    return ResultValue.Error;
                }

                // Network authentication follows the same both-or-nothing rule. It runs after
                // impersonation, so it happens under the impersonated identity when one was set.
                if (!Microsoft.IdentityModel.Tokens.CollectionUtilities.IsNullOrEmpty(CommandLine.Parameters.NETusername) &&
                    !Microsoft.IdentityModel.Tokens.CollectionUtilities.IsNullOrEmpty(CommandLine.Parameters.NETpassword))
                {
                    success = LoginManager.NetworkAuthentication(CommandLine.Parameters.NETusername, CommandLine.Parameters.NETpassword, CommandLine.Parameters.DestinationPath);
                }
                if (!success)
                {
                    return ResultValue.Error;
                }

                // The tracing log is created before any settings or transfer work starts.
                PathManager.CreateFile(varglobal.tracingLogPath, false);

                // Starts as an empty array so that a missing Destination/Domain folder falls
                // through to building fresh settings.
                string[] iniFiles = new string[] { };
                if (System.IO.Directory.Exists(System.IO.Path.Combine(CommandLine.Parameters.DestinationPath, CommandLine.Parameters.Domain)))
                {
                    iniFiles = System.IO.Directory.GetFiles(System.IO.Path.Combine(CommandLine.Parameters.DestinationPath, CommandLine.Parameters.Domain), "*.ini");
                }

                Settings settings = null;
                // An existing INI in the domain folder wins over the command-line filter options.
                // When there are several, only the first one GetFiles returns is used.
                if (iniFiles.Any())
                {
                    settings = Settings.FromFile(iniFiles[0]);
                }
                else
                {
                    // A null id makes the constructor generate a new one. The BackupType text goes
                    // through Enum.Parse, so it may name a member or give its number, and NCopies
                    // must parse as an int. Missing filter numbers default to enum value 0 and
                    // size 0. Extensions and ExcludedPaths are split on '|', so "a|b" gives two
                    // entries and an empty value gives an empty list.
                    settings = new Settings(null)
                    {
                        isBackup = true,
                        backupType = (BackupType)Enum.Parse(typeof(BackupType), CommandLine.Parameters.BackupType),
                        nCopies = int.Parse(CommandLine.Parameters.NCopies),
                        extensions = Microsoft.IdentityModel.Tokens.CollectionUtilities.IsNullOrEmpty(CommandLine.Parameters.Extensions)
                            ? new List<string>() : new List<string>(CommandLine.Parameters.Extensions.Split('|')),
                        extensionsFilterAction = (ExtensionsFilterAction)(Microsoft.IdentityModel.Tokens.CollectionUtilities.IsNullOrEmpty(CommandLine.Parameters.ExtensionsFilterAction)
                            ? 0 : int.Parse(CommandLine.Parameters.ExtensionsFilterAction)),
                        useFileSizeFilter = CommandLine.Parameters.UseFileSizeFilter == "1",
                        fileSizeFilterAction = (FileSizeFilterAction)(Microsoft.IdentityModel.Tokens.CollectionUtilities.IsNullOrEmpty(CommandLine.Parameters.FileSizeFilterAction)
                            ? 0 : int.Parse(CommandLine.Parameters.FileSizeFilterAction)),
                        fileSizeFilterCompare = (FileSizeFilterCompare)(Microsoft.IdentityModel.Tokens.CollectionUtilities.IsNullOrEmpty(CommandLine.Parameters.FileSizeFilterCompare)
                            ? 0 : int.Parse(CommandLine.Parameters.FileSizeFilterCompare)),
                        fileSize = Microsoft.IdentityModel.Tokens.CollectionUtilities.IsNullOrEmpty(CommandLine.Parameters.FileSize)
                            ? 0 : long.Parse(CommandLine.Parameters.FileSize),
                        excludedPaths = Microsoft.IdentityModel.Tokens.CollectionUtilities.IsNullOrEmpty(CommandLine.Parameters.ExcludedPaths)
                            ? new List<string>() : new List<string>(CommandLine.Parameters.ExcludedPaths.Split('|'))
                    };

                    LocalDeviceManager localDevice = new LocalDeviceManager();
                    // Creates an empty <id>.db next to where the settings INI is looked for, named
                    // from the newly generated id.
                    localDevice.CreateFile(System.IO.Path.Combine(CommandLine.Parameters.DestinationPath, CommandLine.Parameters.Domain, settings.id + ".db"), new byte[] { });
                }

                varglobal.appID = CommandLine.Parameters.AppId;
                varglobal.domain = CommandLine.Parameters.Domain;
                varglobal.tenantID = CommandLine.Parameters.TenantID;
                varglobal.certificatePath = CommandLine.Parameters.CertPath;
                varglobal.certificatePassword = CommandLine.Parameters.CertPassword;

                // Accounts given inline as '|'-separated text take priority. Only an exactly empty
                // string sends the code to read the same format from AccountsFilePath.
                if (CommandLine.Parameters.Accounts != "")
                {
                    varglobal.accounts = new List<string>(CommandLine.Parameters.Accounts.Split('|'));
                }
                else
                {
                    varglobal.accounts = new List<string>(System.IO.File.ReadAllText(CommandLine.Parameters.AccountsFilePath).Split('|'));
                }

                if (string.IsNullOrEmpty(CommandLine.Parameters.NumThreads))
                {
                    varglobal.maxThreads = 10;
                }
                else
                {
                    varglobal.maxThreads = int.Parse(CommandLine.Parameters.NumThreads);
                }

                // The first listed account becomes the current user before the OneDrive manager is
                // requested.
                varglobal.currentUserEmail = varglobal.accounts[0];
                // .Result blocks this thread until the async login finishes. A null manager ends
                // the job with Error before any transfer starts.
                var odm = LoginManager.GetOneDriveManager().Result;

                if (odm == null)
                {
                    return ResultValue.Error;
                }

                // DownloadManager receives the destination root and the settings, either loaded or
                // freshly built, and its StartJob result is returned unchanged.
                DownloadManager downloadManager = new DownloadManager(CommandLine.Parameters.DestinationPath, settings);
                return downloadManager.StartJob();
            }
            catch (Exception ex)
            {
                Utils.WriteLog(LogType.ERROR, "Backup OneDrive", ex.Message + "\n" + ex.StackTrace);
                return ResultValue.Error;
            }
        }

        /// <summary>
        /// Mirrors BackupOneDrive, but authenticates against OrgPath, always builds settings from
        /// the command line with isBackup false, and uploads from a stored copy folder.
        /// </summary>
        public static ResultValue RestoreOneDrive()
        {
            try
            {
                bool success = true;

                if (!Microsoft.IdentityModel.Tokens.CollectionUtilities.IsNullOrEmpty(CommandLine.Parameters.IMPusername) &&
                    !Microsoft.IdentityModel.Tokens.CollectionUtilities.IsNullOrEmpty(CommandLine.Parameters.IMPpassword))
                {
                    // Both logins target OrgPath, the folder holding the stored copies, rather
                    // than DestinationPath.
                    success = LoginManager.Impersonate(CommandLine.Parameters.IMPusername, CommandLine.Parameters.IMPpassword, CommandLine.Parameters.OrgPath);
                }
                if (!success)
                {
                    return ResultValue.Error;
                }

                if (!Microsoft.IdentityModel.Tokens.CollectionUtilities.IsNullOrEmpty(CommandLine.Parameters.NETusername) &&
                    !Microsoft.IdentityModel.Tokens.CollectionUtilities.IsNullOrEmpty(CommandLine.Parameters.NETpassword))
                {
                    success = LoginManager.NetworkAuthentication(CommandLine.Parameters.NETusername, CommandLine.Parameters.NETpassword, CommandLine.Parameters.OrgPath);
                }
                if (!success)
                {
                    return ResultValue.Error;
                }

                // Unlike the optional filter values, OverwritePolicy goes straight to int.Parse,
                // so an empty or non-numeric value throws and the catch returns Error.
                Settings settings = new Settings(null)
                {
                    isBackup = false,
                    rebuildFullCopy = CommandLine.Parameters.RebuildFullCopy == "1",
                    overwritePolicy = (OverwritePolicy)int.Parse(CommandLine.Parameters.OverwritePolicy),
                    extensions = Microsoft.IdentityModel.Tokens.CollectionUtilities.IsNullOrEmpty(CommandLine.Parameters.Extensions)
                            ? new List<string>() : new List<string>(CommandLine.Parameters.Extensions.Split('|')),
                    extensionsFilterAction = (ExtensionsFilterAction)(Microsoft.IdentityModel.Tokens.CollectionUtilities.IsNullOrEmpty(CommandLine.Parameters.ExtensionsFilterAction)
                            ? 0 : int.Parse(CommandLine.Parameters.ExtensionsFilterAction)),
                    useFileSizeFilter = CommandLine.Parameters.UseFileSizeFilter == "1",
                    fileSizeFilterAction = (FileSizeFilterAction)(Microsoft.IdentityModel.Tokens.CollectionUtilities.IsNullOrEmpty(CommandLine.Parameters.FileSizeFilterAction)
                            ? 0 : int.Parse(CommandLine.Parameters.FileSizeFilterAction)),
                    fileSizeFilterCompare = (FileSizeFilterCompare)(Microsoft.IdentityModel.Tokens.CollectionUtilities.IsNullOrEmpty(CommandLine.Parameters.FileSizeFilterCompare)
                            ? 0 : int.Parse(CommandLine.Parameters.FileSizeFilterCompare)),
                    fileSize = Microsoft.IdentityModel.Tokens.CollectionUtilities.IsNullOrEmpty(CommandLine.Parameters.FileSize)
                            ? 0 : long.Parse(CommandLine.Parameters.FileSize),
                    excludedPaths = Microsoft.IdentityModel.Tokens.CollectionUtilities.IsNullOrEmpty(CommandLine.Parameters.ExcludedPaths)
                            ? new List<string>() : new List<string>(CommandLine.Parameters.ExcludedPaths.Split('|'))
                };

                varglobal.appID = CommandLine.Parameters.AppId;
                varglobal.domain = CommandLine.Parameters.Domain;
                varglobal.tenantID = CommandLine.Parameters.TenantID;
                varglobal.certificatePath = CommandLine.Parameters.CertPath;
                varglobal.certificatePassword = CommandLine.Parameters.CertPassword;

                if (CommandLine.Parameters.Accounts != "")
                {
                    varglobal.accounts = new List<string>(CommandLine.Parameters.Accounts.Split('|'));
                }
                else
                {
                    varglobal.accounts = new List<string>(System.IO.File.ReadAllText(CommandLine.Parameters.AccountsFilePath).Split('|'));
                }

                if (string.IsNullOrEmpty(CommandLine.Parameters.NumThreads))
                {
                    varglobal.maxThreads = 10;
                }
                else
                {
                    varglobal.maxThreads = int.Parse(CommandLine.Parameters.NumThreads);
                }

                varglobal.currentUserEmail = varglobal.accounts[0];
                var odm = LoginManager.GetOneDriveManager().Result;

                if (odm == null)
                {
                    return ResultValue.Error;
                }

                // The backup id comes from the organization path and forms the copy folder name
                // together with the copy selector.
                string bid = PathManager.GetBackupIDFromOrganizationPath(CommandLine.Parameters.OrgPath);
                string ncopy;

                // "F" selects the FULL copy folder. Any other value is left-padded with zeros to
                // three characters, so "7" becomes "007" and the folder is "007_<bid>". Values
                // already three or more characters long stay as given.
                if (CommandLine.Parameters.NCopy == "F")
                {
                    ncopy = "FULL";
                }
                else
                {
                    ncopy = CommandLine.Parameters.NCopy.PadLeft(3, '0');
                }

                // UploadManager reads from the chosen copy folder under OrgPath and is also given
                // DestinationPath together with the settings.
                UploadManager uploadManager = new UploadManager(System.IO.Path.Combine(CommandLine.Parameters.OrgPath, ncopy + "_" + bid), CommandLine.Parameters.DestinationPath, settings);
                return uploadManager.StartJob();
            }
            catch (Exception ex)
            {
                Utils.WriteLog(LogType.ERROR, "Restore OneDrive", ex.Message + "\n" + ex.StackTrace);
                return ResultValue.Error;
            }
        }
    }

    /// <summary>
    /// Holds one job's filter options, copy count and run state. Write and FromFile cover the same
    /// set of keys, so a round trip restores them all, while overwritePolicy, indexToCompare,
    /// dateToCompare, isBackup and deleteIfExists keep their initial values after FromFile.
    /// </summary>
    public class Settings
    {
        public string id;
        public bool isRunning;
        public ExtensionsFilterAction extensionsFilterAction;
        public bool useFileSizeFilter;
        public FileSizeFilterAction fileSizeFilterAction;
        public FileSizeFilterCompare fileSizeFilterCompare;
        public long fileSize;
        public BackupType backupType;
        public OverwritePolicy overwritePolicy;
        public int indexToCompare;
        public int currentIndex { get; set; }
        public string scheduling = "";
        public ResultValue jobResult = ResultValue.OK;
        public ResultValue currentResult = ResultValue.OK;
        /// <summary>
        /// DateTime.MinValue marks a start or end that never happened. Write stores it as
        /// "00010101000000", which FromFile parses back to MinValue.
        /// </summary>
        public DateTime lastStart = DateTime.MinValue;
        public DateTime lastEnd = DateTime.MinValue;
        public bool isBackup = true;
        public List<string> extensions = new List<string>();
        public List<string> excludedPaths = new List<string>();
        public int nCopies = 1;
        public bool rebuildFullCopy = true;
        public DateTime dateToCompare { get; set; } = DateTime.MinValue;
        public string backupFolderPath = "";
        public bool deleteIfExists = true;

        public Settings(string id)
        {
            // A null id becomes a new GUID with '-' replaced by '_', which is the form used for
            // the .db file name. Any non-null id, even an empty one, is kept as given.
            this.id = id == null ? Guid.NewGuid().ToString().Replace("-", "_") : id;

        }

        /// <summary>
        /// Booleans use two text forms: IsRunning is "yes"/"no", while UseFileSizeFilter and
        /// RebuildFullCopy use bool.ToString ("True"/"False"). Enums are stored as numbers except
        /// BackupType, which is stored by name.
        /// </summary>
        public void Write(string iniPath)
        {
            IniFile ini = new IniFile(iniPath);
            ini.IniWriteValue("HEADER", "Id", this.id);
            ini.IniWriteValue("HEADER", "Scheduling", this.scheduling);
            ini.IniWriteValue("HEADER", "LastResult", ((int)this.jobResult).ToString());
            ini.IniWriteValue("HEADER", "LastStart", this.lastStart.ToString("yyyyMMddHHmmss"));
            ini.IniWriteValue("HEADER", "LastEnd", this.lastEnd.ToString("yyyyMMddHHmmss"));
            ini.IniWriteValue("HEADER", "IsRunning", this.isRunning ? "yes" : "no");
            ini.IniWriteValue("SETTINGS", "BackupType", this.backupType.ToString());
            ini.IniWriteValue("SETTINGS", "NCopies", this.nCopies.ToString());
            // Lists are joined with '|', so an entry that itself contains '|' will be split into
            // two when FromFile reads it back.
            ini.IniWriteValue("SETTINGS", "SpecifiedExtensions", string.Join("|", this.extensions));
            ini.IniWriteValue("SETTINGS", "ExtensionsFilterAction", ((int)this.extensionsFilterAction).ToString());
            ini.IniWriteValue("SETTINGS", "UseFileSizeFilter", this.useFileSizeFilter.ToString());
            ini.IniWriteValue("SETTINGS", "FileSizeFilterAction", ((int)this.fileSizeFilterAction).ToString());
            ini.IniWriteValue("SETTINGS", "FileSizeFilterCompare", ((int)this.fileSizeFilterCompare).ToString());
            ini.IniWriteValue("SETTINGS", "FileSize", this.fileSize.ToString());
            ini.IniWriteValue("SETTINGS", "ExcludedPaths", string.Join("|", this.excludedPaths.Select(r => r.ToString())));
            ini.IniWriteValue("SETTINGS", "RebuildFullCopy", this.rebuildFullCopy.ToString());
            ini.IniWriteValue("ITERATION", "CurrentIndex", this.currentIndex.ToString());
            ini.IniWriteValue("ITERATION", "BackupFolderPath", this.backupFolderPath);
        }

        /// <summary>
        /// Passes "" so the constructor skips generating a GUID, since the id is read from the file
        /// next. LastResult, BackupType, NCopies, the three filter enums and FileSize have no
        /// empty-value fallback, so a missing key throws from int.Parse, long.Parse or Enum.Parse.
        /// </summary>
        public static Settings FromFile(string iniPath)
        {
            Settings result = new Settings("");
            IniFile ini = new IniFile(iniPath);
            result.id = ini.IniReadValue("HEADER", "Id", "");
            result.scheduling = ini.IniReadValue("HEADER", "Scheduling", "");
            result.jobResult = (ResultValue)int.Parse(ini.IniReadValue("HEADER", "LastResult", ""));
            string var = ini.IniReadValue("HEADER", "LastStart", "");
            // An empty date falls back to MinValue. A non-empty one must match the 14-digit
            // pattern exactly, or ParseExact throws.
            if (var == "")
            {
                result.lastStart = DateTime.MinValue;
            }
            else
            {
                result.lastStart = DateTime.ParseExact(var, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            }
            var = ini.IniReadValue("HEADER", "LastEnd", "");
            if (var == "")
            {
                result.lastEnd = DateTime.MinValue;
            }
            else
            {
                result.lastEnd = DateTime.ParseExact(var, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            }
            // Only the exact text "yes" means running; a missing key or any other text gives
            // false.
            result.isRunning = ini.IniReadValue("HEADER", "IsRunning", "") == "yes";
            result.backupType = (BackupType)Enum.Parse(typeof(BackupType), ini.IniReadValue("SETTINGS", "BackupType", ""));
            result.nCopies = int.Parse(ini.IniReadValue("SETTINGS", "NCopies", ""));
            var = ini.IniReadValue("SETTINGS", "SpecifiedExtensions", "");
            if (var == "")
            {
                result.extensions = new List<string>();
            }
            else
            {
                result.extensions = new List<string>(var.Split('|'));
            }
            result.extensionsFilterAction = (ExtensionsFilterAction)int.Parse(ini.IniReadValue("SETTINGS", "ExtensionsFilterAction", ""));
            // The comparisons are exact and case-sensitive against what bool.ToString writes, so
            // "true" or "1" reads back as false.
            result.useFileSizeFilter = ini.IniReadValue("SETTINGS", "UseFileSizeFilter", "") == "True";
            result.fileSizeFilterAction = (FileSizeFilterAction)int.Parse(ini.IniReadValue("SETTINGS", "FileSizeFilterAction", ""));
            result.fileSizeFilterCompare = (FileSizeFilterCompare)int.Parse(ini.IniReadValue("SETTINGS", "FileSizeFilterCompare", ""));
            result.fileSize = long.Parse(ini.IniReadValue("SETTINGS", "FileSize", ""));
            var = ini.IniReadValue("SETTINGS", "ExcludedPaths", "");
            if (var == "")
            {
                result.excludedPaths = new List<string>();
            }
            else
            {
                result.excludedPaths = new List<string>(var.Split('|'));
            }
            result.rebuildFullCopy = ini.IniReadValue("SETTINGS", "RebuildFullCopy", "") == "True";
            // A missing CurrentIndex falls back to 0, so an older INI without the ITERATION
            // section still loads.
            var = ini.IniReadValue("ITERATION", "CurrentIndex", "");
            if (var == "")
            {
                result.currentIndex = 0;
            }
            else
            {
                result.currentIndex = int.Parse(var);
            }
            result.backupFolderPath = ini.IniReadValue("ITERATION", "BackupFolderPath", "");

            return result;
        }
    }

    /// <summary>
    /// Members get the implicit values 0 through 14 in declaration order, so inserting or
    /// reordering members changes the number behind every later member wherever one is stored or
    /// compared.
    /// </summary>
    public enum WatchedData
    {
        PercentProgress,
        ProcessedData,
        ProcessedFiles,
        CurrentOperation,
        CurrentFile,
        IsRunning,
        Result,
        LastWrite,
        NumThreads,
        ErrorMessage,
        TotalFiles,
        TotalData,
        CurrentAccount,
        ProcessedAccounts,
        CurrentAccountErrors
    }
}
