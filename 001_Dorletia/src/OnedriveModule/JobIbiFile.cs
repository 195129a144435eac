/*
 * Holds the settings and run state of one backup job and, through PrepareForBackup, decides which
 * iteration slot the next run writes to and what that run compares against. PrepareForBackup picks
 * one of three paths from the stored header: a first run, a retry after an Error or Aborted
 * result, or a normal step that either starts a new cycle or advances by one. Those helpers only
 * set ITERATION_currentIndex, indexToCompare, dateToCompare and deleteIfExists. PrepareForBackup
 * then reads these four values to build the iteration folder path, clear or create that folder and
 * its table, and log a summary through WriteDescription.
 */
namespace Dorletia.OnedriveModule
{
    using Dorletia.OnedriveModule.Managers;

    /// <summary>
    /// Class <c>JobIbiFile</c> is subclass of <c>NamedClass</c> containing the status of backup execution and all its settings.
    /// </summary>
    public class JobIbiFile : NamedClass
    {
        #region Header
        /// <summary>
        /// Set by the constructor and used as the job id in the iteration folder path.
        /// </summary>
        public string BACKUP_idBackup = "";
        public int BACKUP_nCopies;
        public int BACKUP_lastCopy;
        public BackupType BACKUP_backupType;
        public string BACKUP_orgName = "";
        public System.DateTime BACKUP_firstExecution = System.DateTime.MinValue;
        public int BACKUP_cycleNumber;

        public bool HEADER_isRunning;
        public string HEADER_scheduling = "";
        /// <summary>
        /// Stays OK after a success. PrepareForBackup treats Error or Aborted here as an unfinished
        /// run and takes the retry path, which resets this value to OK.
        /// </summary>
        public ResultValue HEADER_iterationResult = ResultValue.OK;
        public System.DateTime HEADER_lastStart = System.DateTime.MinValue;
        public System.DateTime HEADER_lastEnd = System.DateTime.MinValue;

        /// <summary>The job's .ibi file: the one that <see cref="SingleTaskManager.ibi"/> holds.</summary>
        public IniFile ibiFile => SingleTaskManager.ibi;
        #endregion


        #region Settings
        public System.Collections.Generic.List<string> SETTINGS_extensions = new System.Collections.Generic.List<string>();
        public ExtensionsFilterAction SETTINGS_extensionsFilterAction;

        public bool SETTINGS_useFileSizeFilter;
        public FileSizeFilterAction SETTINGS_fileSizeFilterAction;
        public FileSizeFilterCompare SETTINGS_fileSizeFilterCompare;
        public long SETTINGS_fileSize;

        public System.Collections.Generic.IEnumerable<string> SETTINGS_excludedPaths = new System.Collections.Generic.List<string>();

        #region Exchange Settings
        public bool SETTINGS_createPST;
        #endregion
        #endregion

        #region Restore Settings
        public OverwritePolicy RESTORE_overwritePolicy;
        public bool RESTORE_rebuildFullCopy = true; // default true
        public string RESTORE_iterationPath;
        public int RESTORE_index;
        #endregion

        #region Iteration Information (CICLO DI BACKUP)

        /// <summary>
        /// Index of the iteration being written. It selects the folder in the path and the table
        /// that is emptied when that folder is replaced.
        /// </summary>
        public int ITERATION_currentIndex { get; set; }
        /// <summary>
        /// Iteration index the run compares against. Some branches set -1, and others set index 0,
        /// the previous index or the new index itself.
        /// </summary>
        public int indexToCompare;

        public System.DateTime dateToCompare { get; set; } = System.DateTime.MinValue; // DateTime.MinValue means that don't exists
        public string ITERATION_iterationFolderPath = "";
        /// <summary>
        /// Read only after the branch helpers run. When true, an existing iteration folder is
        /// deleted, its table is emptied and the folder is recreated; when false, an existing
        /// folder is kept.
        /// </summary>
        public bool deleteIfExists = true;

        /// <summary>
        /// Indexed by iteration number. U jobs read iterations[0] when a new cycle starts, and
        /// iterations[index + 1] when advancing if the list is that long.
        /// </summary>
        public System.Collections.Generic.List<IterationJobIbiFile> iterations = new System.Collections.Generic.List<IterationJobIbiFile>();

        #endregion

        #region EXCHANGE
        public bool includeArchive;
        public bool includePublicFolders;
        public bool includeCalendar;
        public bool includeContacts;
        public bool includeDeletedItems;
        public bool includeDrafts;
        public bool includeInbox;
        public bool includeJunkeMails;
        public bool includeNotes;
        public bool includeOutbox;
        public bool includeSentItems;
        public bool includeTasks;
        #endregion

        /// <summary>
        /// The base class receives the fixed name "IbiFile", and the id is kept as BACKUP_idBackup.
        /// </summary>
        public JobIbiFile(string id) : base("IbiFile")
        {
            BACKUP_idBackup = id;
        }

        /// <summary>
        /// Chooses the next iteration slot, prepares its folder and logs the job. It returns Error
        /// with varglobal.Error set when the folder can't be created, and OK otherwise. The
        /// callback maps an iteration index to a date and is called only in some branches.
        /// </summary>
        public ResultValue PrepareForBackup(System.Func<int, System.DateTime> getMinDateOfIteration, string destinationPath)
        {
            if (HEADER_lastStart == System.DateTime.MinValue)
            {
                _CreateFirstBackup();
            }
            else if (HEADER_iterationResult == ResultValue.Error || HEADER_iterationResult == ResultValue.Aborted)
            {
                SingleTaskManager.WriteLog(clientName, LogType.WARNING, "L'ultimo backup con questa configurazione non è stato completato.");
                _TryAgain(getMinDateOfIteration);
            }
            else
            {
                int currentIndex = ITERATION_currentIndex;
                if (BACKUP_backupType == BackupType.F && currentIndex >= BACKUP_nCopies - 1)
                {
                    _NewCicle(getMinDateOfIteration(0));
                }
                else if (BACKUP_backupType == BackupType.U && currentIndex >= BACKUP_nCopies - 1)
                {
                    // U takes its new-cycle date from the first recorded iteration instead of the
                    // callback, so iterations must hold at least one entry.
                    _NewCicle(iterations[0].dateTime);
                }
                else if ((BACKUP_backupType == BackupType.D || BACKUP_backupType == BackupType.I) && currentIndex == BACKUP_nCopies)
                {
                    _NewCicle(getMinDateOfIteration(0));
                }
                else
                {
                    _BuildNext(getMinDateOfIteration);
                }
            }

            // Built from the destination, the Microsoft domain, the chosen index and the job id,
            // with a backslash separator.
            ITERATION_iterationFolderPath = PathManager.BuildIterationFolderPath(destinationPath, varglobal.microsoftAuth.domain, ITERATION_currentIndex, BACKUP_idBackup, "\\");

            APlatformManager folder_network_client;
            // Network destinations use NetworkManager and all others use LocalDeviceManager. Both
            // are used below only through APlatformManager calls.
            if (PathManager.IsNetworkPath(destinationPath))
            {
                folder_network_client = new NetworkManager("Network - Destination manager");
            }
            else
            {
                folder_network_client = new LocalDeviceManager("LocalDevice - Destination manager");
            }

            Outcome outcome = folder_network_client.Exists(ITERATION_iterationFolderPath, FileFolderEntityType.FN_Folder);
            // Replacing an existing folder: delete it under a waiting timer, empty the table for
            // this index, then recreate it. A failed create turns the outcome into Error.
            if (outcome == Outcome.Positive && deleteIfExists)
            {
                Utils.CreateWaitingTimer_void(
                    () => folder_network_client.DeleteFolder(FileFolderEntity.GetLocalFolder(ITERATION_iterationFolderPath, System.DateTime.Now), true),
                    Utils.GetOrigin(),
                    Messages.Step_DeleteFolder(ITERATION_iterationFolderPath, ResultValue.Running, null, null),
                    folder_network_client.clientName,
                    true,
                    null);

                // An Exchange backup empties the table in exchange365DBManager; other commands
                // empty it in dbManager.
                if (varglobal.command == Command365.BACKUP)
                {
                    varglobal.exchange365DBManager.EmptyTable(ITERATION_currentIndex);
                }
                else
                {
                    varglobal.dbManager.EmptyTable(ITERATION_currentIndex);
                }

                outcome = folder_network_client.CreateFolder(ITERATION_iterationFolderPath, FileFolderEntityType.FN_Folder, null).Item1 ? Outcome.Positive : Outcome.Error;
            }

            // If the folder is missing, create it. An existing folder with deleteIfExists false
            // stays Positive and is reused as it is.
            if (outcome == Outcome.Negative)
            {
                outcome = folder_network_client.CreateFolder(ITERATION_iterationFolderPath, FileFolderEntityType.FN_Folder, null).Item1 ? Outcome.Positive : Outcome.Error;
            }

            // Error covers both a failed Exists check and a failed create.
            if (outcome == Outcome.Error)
            {
                varglobal.Error = "Impossible to create " + ITERATION_iterationFolderPath;
                return ResultValue.Error;
            }

            folder_network_client.CreateFolder(ITERATION_iterationFolderPath, FileFolderEntityType.FN_Folder, null);
            WriteDescription();
            return ResultValue.OK;
        }

        /// <summary>
        /// First run: start at index 0 and compare with index 0. dateToCompare and deleteIfExists
        /// keep their current values.
        /// </summary>
        private void _CreateFirstBackup()
        {
            ITERATION_currentIndex = 0;
            indexToCompare = 0;
        }

        /// <summary>
        /// New cycle: go back to index 0 with the given comparison date. The existing folder at
        /// index 0 is kept, not deleted.
        /// </summary>
        private void _NewCicle(System.DateTime dateTimeToCompare)
        {
            ITERATION_currentIndex = 0;
            indexToCompare = 0;
            dateToCompare = dateTimeToCompare;
            deleteIfExists = false;
        }

        /// <summary>
        /// Advances one slot. Example: a U job at index 1 with three recorded iterations moves to
        /// index 2, compares with index 2 and takes iterations[2].dateTime; with only two recorded,
        /// it asks the callback for index 2.
        /// </summary>
        private void _BuildNext(System.Func<int, System.DateTime> getMinDateOfIteration)
        {
            int currentIndex = ITERATION_currentIndex;
            switch (BACKUP_backupType)
            {
                case BackupType.F:
                    dateToCompare = System.DateTime.MinValue;
                    ITERATION_currentIndex = currentIndex + 1;
                    deleteIfExists = ITERATION_currentIndex != 0;
                    indexToCompare = -1;
                    break;
                case BackupType.U:
                    dateToCompare = iterations.Count > currentIndex + 1 ? iterations[currentIndex + 1].dateTime : getMinDateOfIteration(currentIndex + 1);
                    deleteIfExists = false;
                    ITERATION_currentIndex = currentIndex + 1;
                    indexToCompare = currentIndex + 1;
                    break;
                case BackupType.I:
                    dateToCompare = HEADER_lastStart;
                    deleteIfExists = true;
                    ITERATION_currentIndex = currentIndex + 1;
                    indexToCompare = currentIndex;
                    break;
                case BackupType.D:
                    dateToCompare = getMinDateOfIteration(0);
                    deleteIfExists = true;
                    ITERATION_currentIndex = currentIndex + 1;
                    indexToCompare = 0;
                    break;
            }
        }

        private void _TryAgain(System.Func<int, System.DateTime> getMinDateOfIteration)
        {
            HEADER_iterationResult = ResultValue.OK;
            switch (BACKUP_backupType)
            {
                case BackupType.D:
                    dateToCompare = getMinDateOfIteration(0);
                    indexToCompare = -1;
                    deleteIfExists = ITERATION_currentIndex != 0;
                    break;
                case BackupType.I:
                    dateToCompare = ITERATION_currentIndex == 0 ? System.DateTime.MinValue : getMinDateOfIteration(ITERATION_currentIndex - 1);
                    indexToCompare = ITERATION_currentIndex == 0 ? -1 : ITERATION_currentIndex - 1;
                    deleteIfExists = ITERATION_currentIndex != 0;
                    break;
                case BackupType.U:
                    dateToCompare = System.DateTime.MinValue;
                    indexToCompare = -1;
                    deleteIfExists = false;
                    break;
                case BackupType.F:
                    dateToCompare = System.DateTime.MinValue;
                    indexToCompare = -1;
                    deleteIfExists = false;
                    break;
            }
        }

        /// <summary>
        /// Logs one IMPORTANT entry: the slot summary, then one line for each active filter. For an
        /// Exchange backup it adds the PST or EML choice and each folder flag read from
        /// CommandLine.Parameters.
        /// </summary>
        internal void WriteDescription()
        {
            string description = string.Format("BACKUP : Backup {0} with {1} copies. This is copy number {2} (compared with index {3} and date {4}) with path {5}",
                BACKUP_backupType, BACKUP_nCopies, ITERATION_currentIndex, indexToCompare, dateToCompare, ITERATION_iterationFolderPath);

            if (!SETTINGS_extensions.IsNullOrEmpty())
            {
                description += string.Format("\nFILTERS - Extensions : {0} -> {1}", string.Join(", ", SETTINGS_extensions), SETTINGS_extensionsFilterAction);
            }
            if (SETTINGS_useFileSizeFilter)
            {
                description += string.Format("\nFILTERS - FILE SIZE : {0} {1} {2} bytes", SETTINGS_fileSizeFilterAction, SETTINGS_fileSizeFilterCompare, SETTINGS_fileSize);
            }
            if (!SETTINGS_excludedPaths.IsNullOrEmpty())
            {
                description += "\nFILTERS - Excluded paths : " + string.Join(", ", SETTINGS_excludedPaths);
            }
            if (varglobal.command == Command365.BACKUP)
            {
                description += "\nEXCHANGE BACKUP TYPE : " + (SETTINGS_createPST ? "PST" : "EML");
                description += "\nEXCHANGE FILTERS - Include public folders? " + (CommandLine.Parameters.IncludePFolders ? "Si" : "No");
                description += "\nEXCHANGE FILTERS - Include archive? " + (CommandLine.Parameters.IncludeArchive ? "Si" : "No");
                description += "\nEXCHANGE FILTERS - Include Calendar? " + (CommandLine.Parameters.IncludeCalendar ? "Si" : "No");
                description += "\nEXCHANGE FILTERS - Include Contacts? " + (CommandLine.Parameters.IncludeContacts ? "Si" : "No");
                description += "\nEXCHANGE FILTERS - Include Deleted Items? " + (CommandLine.Parameters.IncludeDeletedItems ? "Si" : "No");
                description += "\nEXCHANGE FILTERS - Include Drafts? " + (CommandLine.Parameters.IncludeDrafts ? "Si" : "No");
                description += "\nEXCHANGE FILTERS - Include Inbox? " + (CommandLine.Parameters.IncludeInbox ? "Si" : "No");
                description += "\nEXCHANGE FILTERS - Include Junke Mails? " + (CommandLine.Parameters.IncludeJunkeMails ? "Si" : "No");
                description += "\nEXCHANGE FILTERS - Include Outbox? " + (CommandLine.Parameters.IncludeOutbox ? "Si" : "No");
                description += "\nEXCHANGE FILTERS - Include Sent Items? " + (CommandLine.Parameters.IncludeSentItems ? "Si" : "No");
                description += "\nEXCHANGE FILTERS - Include Tasks? " + (CommandLine.Parameters.IncludeTasks ? "Si" : "No");
            }
            SingleTaskManager.WriteLog(clientName, LogType.IMPORTANT, description);
        }
    }

    /// <summary>
    /// Class <c>IterationJobIbiFile</c> is an iteration of a backup job (see <c>JobIbiFile</c>).
    /// </summary>
    public class IterationJobIbiFile
    {
        /// <summary>
        /// Read by JobIbiFile as the comparison date for U jobs.
        /// </summary>
        public System.DateTime dateTime;
        public BackupType backupType;
        public long nFiles_Done_iteration;
        public long nBytes_Done_iteration;
        public long nFiles_Tot_iterationFolder;
        public long nBytes_Tot_iterationFolder;
        public string path = "";

    }
}
