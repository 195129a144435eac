using Dorletia.OnedriveModule;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;

namespace Dorletia
{
    public class CommandLine
    {
        public static CommandLineParameters Parameters = new CommandLineParameters();

        private static string _commandLine_lowercase = null;

        internal static string FindParameter(string parameterName)
        {
            if (_commandLine_lowercase == null)
                _commandLine_lowercase = Environment.CommandLine.ToLower();

            string startString0 = " /" + parameterName.ToLower() + ":";
            string startString1 = " -" + parameterName.ToLower();
            string startString = _commandLine_lowercase.Contains(startString0) ? startString0 :
                                (_commandLine_lowercase.Contains(startString1) ? startString1 : "");
            if (startString == "")
                return "";

            int pos = _commandLine_lowercase.LastIndexOf(startString);
            while (startString == startString1 && pos > 0 && pos + startString.Length < _commandLine_lowercase.Length && char.IsLetterOrDigit(_commandLine_lowercase[pos + startString.Length]))
                pos = _commandLine_lowercase.LastIndexOf(startString, pos - 1);
            if (pos <= 0)
                return "";
            int valueStart = pos + 2 + parameterName.Length + 1;
            if (valueStart >= _commandLine_lowercase.Length)
                return "";
            int valueLenght;
            if (_commandLine_lowercase[valueStart] == '\"')
            {
                int posQuoteEnd = _commandLine_lowercase.IndexOf('\"', valueStart + 1);
                if (posQuoteEnd <= 0)
                    posQuoteEnd = _commandLine_lowercase.Length;
                valueLenght = posQuoteEnd - valueStart - 1;
                valueStart += 1;
            }
            else
            {
                int posNextSpace = _commandLine_lowercase.IndexOf(' ', valueStart);
                if (posNextSpace <= 0)
                    posNextSpace = _commandLine_lowercase.Length;
                valueLenght = posNextSpace - valueStart;
            }
            string value = Environment.CommandLine.Substring(valueStart, valueLenght);
            return value;
        }

        internal static KeyValuePair<Command365, string> CheckParameters()
        {
            // Opzioni generiche
            string source = FindParameter("source");
            string command = FindParameter("command");
            string username = FindParameter("user");
            string password = FindParameter("password");
            string logging = FindParameter("logging");
            string serviceUrl = FindParameter("serviceurl");

            // Opzioni di backup e restore
            string restoreFolder = FindParameter("restorefolder");
            string folder = FindParameter("folder");
            string exchangeVersion = FindParameter("exchangeversion");

            // Opzioni generiche
            string logFilename = FindParameter("logfilename");
            string statusFilename = FindParameter("statusfilename");
            string exchangeServerName = FindParameter("servername");
            string exchangeDomain = FindParameter("domain");
            string outputFile = FindParameter("outputfile");
            string isExchangeOnline = FindParameter("isexchange365");
            string region = FindParameter("region");
            string tempFolder = FindParameter("tempfolder");

            // Opzioni di backup
            string accountsList = FindParameter("accounts");
            string overwrite = FindParameter("overwrite");
            string bufferSize = FindParameter("buffer");
            string numMaxThreads = FindParameter("numthreads");
            string useTracing = FindParameter("usetracing");
            string fileFormat = FindParameter("fileformat");

            // Reverse
            string netUsername = FindParameter("netusername");
            string netPassword = FindParameter("netpassword");
            string impUsername = FindParameter("impusername");
            string impPassword = FindParameter("imppassword");
            string includeArchive = FindParameter("includearchive");
            string includePFolders = FindParameter("includepfolders");

            // Modern Auth
            string appId = FindParameter("appid");
            string certPath = FindParameter("certpath");
            string certPassword = FindParameter("certpassword");
            string useModernAuth = FindParameter("usemodernauth");

            // Onedrive
            string onedriveDownloadThreads = FindParameter("downloadthreads");
            string tenantid = FindParameter("tenantid");
            string destinationPath = FindParameter("destpath");
            string accountsFilePath = FindParameter("accountsfilepath");
            string backupType = FindParameter("bkptype");
            string numCopies = FindParameter("ncopies");

            // Filters Files
            string extensionsToFilter = FindParameter("exts");
            string extensionsFilterAction = FindParameter("extact");

            // Filters Size
            string useFileSizeFilter = FindParameter("fsfuse");
            string fileSizeFilterAction = FindParameter("fsfact");
            string fileSizeFilterCompare = FindParameter("fsfcomp");
            string fileSize = FindParameter("fs");

            // Filters Path
            string excludedFolderPaths = FindParameter("exclpaths");

            // Copy NCopy
            string orgPath = FindParameter("orgpath");
            string nCopy = FindParameter("ncopy");

            // Backup format RFC
            string rebuildFullCopyFormatRFC = FindParameter("rfc");

            // Overwrite Policy
            string overwritePolicy = FindParameter("owpolicy");

            // Sites collections
            string sitesCollections = FindParameter("sites");
            string sitesCollectionsFilePath = FindParameter("sitesfilepath");

            // Teams
            string teams = FindParameter("teams");
            string teamsFilePath = FindParameter("teamsfilepath");

            // Groups Mailboxes
            string groupMailboxes = FindParameter("groupmailboxes");
            string groupMailboxesFilePath = FindParameter("groupmailboxesfilepath");

            string itemGuid = FindParameter("itemguid");
            string backupDate = FindParameter("backupdate");

            Command365 command365 = command.GetCommand365FromCommand();
            if (command365 == Command365.NOT_VALID)
                return new KeyValuePair<Command365, string>(command365, command);

            bool isValid = false;
            string sourceToConfront;
            if (varglobal.DEBUG_MODE)
            {
                isValid = true;
                sourceToConfront = (username + "-" + command).HashSha256();
            }
            else
            {

                switch (command365)
                {
                    case Command365.OnedriveBackup:
                    case Command365.OnedriveRestore:
                    case Command365.OnedriveRestoreBlob:
                    case Command365.SharepointBackup:
                    case Command365.SharepointRestore:
                    case Command365.TeamsChannelsBackup:
                    case Command365.GroupMailboxBackup:
                        sourceToConfront = (appId + "-" + command).HashSha256().ToLower();
                        break;

                    default:
                        sourceToConfront = (username + "-" + command).HashSha256().ToLower();
                        break;
                }
                isValid = source.ToLower() == sourceToConfront;
            }

            if (!isValid)
                return new KeyValuePair<Command365, string>(Command365.NOT_VALID, command);

            CommandLine.Parameters = new CommandLineParameters()
            {
                Source = source,
                Command = command,
                User = username,
                Password = password,
                ServiceUrl = serviceUrl,
                ServerName = exchangeServerName,
                Domain = exchangeDomain,
                IsExchange365 = Parse(isExchangeOnline, true),
                Region = region,
                UseModernAuth = Parse(useModernAuth, true),
                AppId = appId,
                CertPath = certPath,
                CertPassword = certPassword,
                TenantID = tenantid,
                NETusername = netUsername,
                NETpassword = netPassword,
                IMPusername = impUsername,
                IMPpassword = impPassword,
                Logging = logging,
                Logfilename = logFilename,
                Statusfilename = statusFilename,
                Outputfile = outputFile,
                TempFolder = tempFolder,
                UseTracing = Parse(useTracing, false),
                DestinationPath = command.ToUpper() == "BACKUP" ? TrimPath(folder) : TrimPath(destinationPath),
                AccountsFilePath = accountsFilePath.TrimEnd('|'),
                OrgPath = orgPath.TrimEnd('\\'),
                RestoreFolder = restoreFolder,
                Folder = TrimPath(folder),
                Accounts = accountsList,
                Sites = Parse(sitesCollections, sitesCollectionsFilePath, '|'),
                Teams = Parse(teams, teamsFilePath, '|'),
                Buffer = Parse(bufferSize, 500),
                NumThreads = Math.Min(Math.Max(1, Parse(numMaxThreads, 10)), 20),
                DownloadThreads = Parse(onedriveDownloadThreads, 10),
                Extensions = Parse(extensionsToFilter, null, extensionsToFilter.Contains('|') ? '|' : ';').Select(e => e.TrimStart('.').ToLower()),
                ExtensionsFilterAction = (ExtensionsFilterAction)Parse(extensionsFilterAction, -1),
                UseFileSizeFilter = Parse(useFileSizeFilter, false),
                FileSizeFilterAction = (FileSizeFilterAction)Parse(fileSizeFilterAction, -1),
                FileSizeFilterCompare = (FileSizeFilterCompare)Parse(fileSizeFilterCompare, -1),
                FileSize = ParseLong(fileSize, 0L),
                ExcludedPaths = Parse(excludedFolderPaths, "", '|'),
                BackupType = (string.IsNullOrEmpty(backupType) ||
                              backupType.ToUpper() == "F") ? BackupType.F :
                                (backupType.ToUpper() == "U" ? BackupType.U :
                                  (backupType.ToUpper() == "D" ? BackupType.D : BackupType.I)),
                NCopies = Parse(numCopies, 1),
                Overwrite = Parse(overwrite, true) ? OverwritePolicy.OVERWRITE : OverwritePolicy.NO_OVERWRITE,
                NCopy = Parse(nCopy, 0),
                RebuildFullCopy = Parse(rebuildFullCopyFormatRFC, false),
                OverwritePolicy = (OverwritePolicy)Parse(overwritePolicy, -1),
                FileFormat = (string.IsNullOrEmpty(fileFormat) ? ExchangeFileFormat.UNDEFINED :
                                (fileFormat.ToUpper() == "PST" ? ExchangeFileFormat.PST : ExchangeFileFormat.EML)),

                IncludeArchive = Parse(includeArchive, false),
                IncludePFolders = Parse(includePFolders, false),
                IncludeCalendar = Parse(FindParameter("includecalendar"), true),
                IncludeContacts = Parse(FindParameter("includecontacts"), true),
                IncludeDrafts = Parse(FindParameter("includedrafts"), true),
                IncludeDeletedItems = Parse(FindParameter("includedeleteditems"), true),
                IncludeInbox = Parse(FindParameter("includeinbox"), true),
                IncludeJunkeMails = Parse(FindParameter("includejunkemails"), true),
                IncludeOutbox = Parse(FindParameter("includeoutbox"), true),
                IncludeSentItems = Parse(FindParameter("includesentitems"), true),
                IncludeTasks = Parse(FindParameter("includetasks"), true),
                ExchangeVersion = exchangeVersion,
                ItemGuid = !itemGuid.IsNullOrEmpty() ? itemGuid : statusFilename.GetParent().Split('\\', '/').Last()
            };
            return new KeyValuePair<Command365, string>(command365, command);
        }

        /// <summary>A path without the separators at its ends; a leading '/' stays on Linux, where it is the root.</summary>
        private static string TrimPath(string path)
        {
            return (OperatingSystem.IsWindows() ? path.TrimStart('/') : path).TrimEnd('/').TrimEnd('\\');
        }

        private static int Parse(string inputValue, int defaultValue)
        {
            return int.TryParse(inputValue, out int result) ? result : defaultValue;
        }

        private static bool Parse(string inputValue, bool defaultValue)
        {
            if (inputValue.IsNullOrEmpty())
                return defaultValue;
            return new List<string>() { "TRUE", "T", "1", "YES", "Y", "S", "SI" }.Contains(inputValue.ToUpper());
        }

        private static long ParseLong(string inputValue, long defaultValue)
        {
            return long.TryParse(inputValue, out long result) ? result : defaultValue;
        }

        private static DateTime Parse(string inputValue, DateTime defaultValue, string format)
        {
            return inputValue.IsNullOrEmpty() ? defaultValue : DateTime.ParseExact(inputValue, format, CultureInfo.InvariantCulture);
        }

        private static IEnumerable<string> Parse(string inputValue, string filePathToRead, char separator)
        {
            if (!inputValue.IsNullOrEmpty())
            {
                return inputValue.Split(separator).Where(x => !x.IsNullOrEmpty());
            }
            else if (inputValue.IsNullOrEmpty()
                && !filePathToRead.IsNullOrEmpty()
                && Directory.Exists(filePathToRead.GetParent())
                && File.Exists(filePathToRead))
            {
                return File.ReadAllText(filePathToRead).Split(separator).Where(x => !x.IsNullOrEmpty());
            }
            return new string[] { };
        }
    }
}
