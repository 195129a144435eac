using Dorletia.OnedriveModule;
using System.Collections.Generic;

namespace Dorletia
{
    /// <summary>
    /// The parameters read by CommandLine.CheckParameters. Strings default to "" (never null).
    /// </summary>
    public class CommandLineParameters
    {
        public string Source = "", Command = "", User = "", Password = "", ServiceUrl = "", ServerName = "", Domain = "",
            Region = "", AppId = "", CertPath = "", CertPassword = "", TenantID = "", NETusername = "", NETpassword = "",
            IMPusername = "", IMPpassword = "", Logging = "", Logfilename = "", Statusfilename = "", Outputfile = "",
            TempFolder = "", DestinationPath = "", AccountsFilePath = "", OrgPath = "", RestoreFolder = "", Folder = "",
            Accounts = "", ExchangeVersion = "", ItemGuid = "";

        public bool IsExchange365 = true, UseModernAuth = true, UseTracing, UseFileSizeFilter, RebuildFullCopy,
            IncludeArchive, IncludePFolders, IncludeCalendar = true, IncludeContacts = true, IncludeDrafts = true,
            IncludeDeletedItems = true, IncludeInbox = true, IncludeJunkeMails = true, IncludeOutbox = true,
            IncludeSentItems = true, IncludeTasks = true;

        public IEnumerable<string> Sites = new string[] { }, Teams = new string[] { }, Extensions = new string[] { },
            ExcludedPaths = new string[] { };

        public int Buffer = 500, NumThreads = 10, DownloadThreads = 10, NCopies = 1, NCopy;

        public long FileSize;

        public ExtensionsFilterAction ExtensionsFilterAction = (ExtensionsFilterAction)(-1);
        public FileSizeFilterAction FileSizeFilterAction = (FileSizeFilterAction)(-1);
        public FileSizeFilterCompare FileSizeFilterCompare = (FileSizeFilterCompare)(-1);
        public BackupType BackupType = BackupType.F;
        public OverwritePolicy Overwrite = OverwritePolicy.OVERWRITE;
        public OverwritePolicy OverwritePolicy = OverwritePolicy.NotSpecified;
        public ExchangeFileFormat FileFormat = ExchangeFileFormat.UNDEFINED;
    }
}
