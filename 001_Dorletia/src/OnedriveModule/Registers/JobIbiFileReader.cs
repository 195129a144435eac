/*
 * Builds the JobIbiFile settings for a backup or restore run from command-line parameters and from
 * the job's INI file. Each entry point locates the INI file through PathManager.GetIbiPath and
 * keeps the opened file in the static SingleTaskManager.ibi, replacing any file opened before.
 * Backup settings take the last result, dates, copy number and iteration index from the file when
 * it exists and fall back to starting values when it does not. Restore settings work out the
 * folder of the requested copy. The backup reader, only when the file exists, and the first
 * restore reader also load the numbered iteration sections.
 */
using Dorletia;
using Microsoft.Graph;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Dorletia.OnedriveModule.Registers
{
    public class JobIbiFileReader : NamedClass
    {
        public JobIbiFileReader() : base("IbiFile")
        {

        }
        /// <summary>
        /// Stored numbers are parsed with int.Parse, so a non-numeric value in the file throws
        /// FormatException; a missing key falls back to the default passed to IniReadValue.
        /// </summary>
        public JobIbiFile Get_Backup_Settings()
        {
            // Logs the item GUID from the command line, or 'Nessun item guid' when it is null.
            SingleTaskManager.WriteLog(this.clientName, LogType.INFO, "ItemGuidPassato = " + (CommandLine.Parameters.ItemGuid ?? "Nessun item guid"));

            JobIbiFile settingsFromCommandLine = new JobIbiFile(CommandLine.Parameters.ItemGuid);

            PathManager.GetIbiPath(out var iterationIbiFile, out var ibi_temp_path, out bool ibiExists);
            // Opens the file at ibi_temp_path and keeps it in the static SingleTaskManager.ibi.
            SingleTaskManager.ibi = new IniFile(ibi_temp_path, true);

            // Without an INI file every stored value starts fresh: NotStarted, DateTime.MinValue
            // dates, last copy -1, cycle 0 and index 0.
            settingsFromCommandLine.HEADER_iterationResult = !ibiExists ? ResultValue.NotStarted : (ResultValue)int.Parse(SingleTaskManager.ibi.IniReadValue("HEADER", "LastResult", ((int)ResultValue.NotStarted).ToString()));
            settingsFromCommandLine.HEADER_lastStart = !ibiExists ? DateTime.MinValue : Utils.ParseDate(SingleTaskManager.ibi, "HEADER", "LastStart");
            settingsFromCommandLine.HEADER_lastEnd = !ibiExists ? DateTime.MinValue : Utils.ParseDate(SingleTaskManager.ibi, "HEADER", "LastEnd");
            // Organisation, number of copies and backup type come from the command line, never
            // from the file.
            settingsFromCommandLine.BACKUP_orgName = CommandLine.Parameters.Domain;
            settingsFromCommandLine.BACKUP_nCopies = CommandLine.Parameters.NCopies;
            settingsFromCommandLine.BACKUP_lastCopy = !ibiExists ? -1 : int.Parse(SingleTaskManager.ibi.IniReadValue("BACKUP", "LastCopy", "-1"));
            settingsFromCommandLine.BACKUP_backupType = CommandLine.Parameters.BackupType;
            settingsFromCommandLine.BACKUP_firstExecution = !ibiExists ? DateTime.MinValue : Utils.ParseDate(SingleTaskManager.ibi, "BACKUP", "FirstExecution");
            // The cycle number copies the last copy number read above, so this assignment must
            // stay after BACKUP_lastCopy is set.
            settingsFromCommandLine.BACKUP_cycleNumber = !ibiExists ? 0 : settingsFromCommandLine.BACKUP_lastCopy;

            _FilterAndExtensions_Commandline(ref settingsFromCommandLine);

            settingsFromCommandLine.ITERATION_currentIndex = !ibiExists ? 0 : int.Parse(SingleTaskManager.ibi.IniReadValue("ITERATION", "CurrentIndex", "0"));

            // A new job takes its backup ID from GetIbiPath and returns without reading
            // iterations; when the file exists, BACKUP_idBackup is not assigned here.
            if (!ibiExists)
            {
                settingsFromCommandLine.BACKUP_idBackup = iterationIbiFile;
                return settingsFromCommandLine;
            }

            _Iterations_IbiFile(SingleTaskManager.ibi, ref settingsFromCommandLine);

            return settingsFromCommandLine;
        }

        #region IbiIterations

        private void _Iterations_IbiFile(IniFile ibiFile, ref JobIbiFile settingsFromCommandLine)
        {
            // Replaces any existing list, then reads sections named '0', '1', '2' and so on,
            // stopping at the first one without a BackupType value, so a gap in the numbering
            // hides every later section.
            settingsFromCommandLine.iterations = new List<IterationJobIbiFile>();
            int nIteration = 0;
            while (ibiFile.IniReadValue(nIteration.ToString(), "BackupType", "") != "")
            {
                settingsFromCommandLine.iterations.Add(_GetIteration(ibiFile, nIteration));
                nIteration++;
            }
        }
        /// <summary>
        /// Missing counters read as 0, but an unknown BackupType name makes Enum.Parse throw
        /// ArgumentException; the caller only reaches here for sections whose BackupType is
        /// non-empty.
        /// </summary>
        private IterationJobIbiFile _GetIteration(IniFile ibiFile, int nIteration)
        {
            return new IterationJobIbiFile()
            {
                path = ibiFile.IniReadValue(nIteration.ToString(), "Path", ""),
                dateTime = Utils.ParseDate(ibiFile, nIteration.ToString(), "DateTime"),
                backupType = (Dorletia.OnedriveModule.BackupType)Enum.Parse(typeof(Dorletia.OnedriveModule.BackupType), ibiFile.IniReadValue(nIteration.ToString(), "BackupType", "")),

                nFiles_Done_iteration = long.Parse(ibiFile.IniReadValue(nIteration.ToString(), "LastBackupItems", "0")),
                nBytes_Done_iteration = long.Parse(ibiFile.IniReadValue(nIteration.ToString(), "LastBackupSize", "0")),
                nFiles_Tot_iterationFolder = long.Parse(ibiFile.IniReadValue(nIteration.ToString(), "BackupItems", "0")),
                nBytes_Tot_iterationFolder = long.Parse(ibiFile.IniReadValue(nIteration.ToString(), "BackupSize", "0")),
            };
        }
        
        #endregion

        /// <summary>
        /// For user and shared-mailbox restores, createPST and the overwrite policy are set first;
        /// the overwrite policy is assigned again after the filter call for every command, and that
        /// later value is the one kept.
        /// </summary>
        public JobIbiFile Get_Restore_Settings_CommandLine()
        {
            JobIbiFile settingsFromCommandLine = new JobIbiFile(null);


            switch (varglobal.command)
            {
                case Command365.RESTOREUSER:
                case Command365.RESTORESHARED:

                    settingsFromCommandLine.SETTINGS_createPST = CommandLine.Parameters.FileFormat == ExchangeFileFormat.PST;
                    settingsFromCommandLine.RESTORE_overwritePolicy = CommandLine.Parameters.Overwrite;

                    break;
            }

            settingsFromCommandLine.BACKUP_orgName = CommandLine.Parameters.Domain;
            _FilterAndExtensions_Commandline(ref settingsFromCommandLine);
            settingsFromCommandLine.RESTORE_rebuildFullCopy = CommandLine.Parameters.RebuildFullCopy;
            // An explicit OverwritePolicy wins; when it is NotSpecified, the Overwrite parameter
            // is used.
            settingsFromCommandLine.RESTORE_overwritePolicy = CommandLine.Parameters.OverwritePolicy != OverwritePolicy.NotSpecified
                                                                ? CommandLine.Parameters.OverwritePolicy
                                                                : CommandLine.Parameters.Overwrite;

            PathManager.GetIbiPath(out var iterationIbiFile, out var ibi_temp_path, out bool ibiExists);
            SingleTaskManager.ibi = new IniFile(ibi_temp_path, true);

            settingsFromCommandLine.BACKUP_idBackup = iterationIbiFile;
            string ncopyFolder;
            // Copy 0 is the full copy in folder 'FULL'. Other copies are zero-padded to three
            // digits, so 7 gives '007' and the path OrgPath\007_<backup id>, while 1234 stays
            // '1234'.
            if (CommandLine.Parameters.NCopy == 0)
            {
                ncopyFolder = "FULL";
                settingsFromCommandLine.RESTORE_index = 0;
            }
            else
            {
                ncopyFolder = CommandLine.Parameters.NCopy.ToString().PadLeft(3, '0');
                settingsFromCommandLine.RESTORE_index = CommandLine.Parameters.NCopy;
            }
            settingsFromCommandLine.RESTORE_iterationPath = System.IO.Path.Combine(CommandLine.Parameters.OrgPath, ncopyFolder + "_" + iterationIbiFile);

            // Iterations are read whatever ibiExists says.
            _Iterations_IbiFile(SingleTaskManager.ibi, ref settingsFromCommandLine);

            return settingsFromCommandLine;
        }
        /// <summary>
        /// Same as Get_Restore_Settings_CommandLine, except that RESTORE_index is the copy number
        /// in every case and the iteration sections are not read, so iterations stays as the
        /// constructor left it.
        /// </summary>
        public JobIbiFile Get_Restore_Settings_CommandLine_new()
        {
            JobIbiFile settingsFromCommandLine = new JobIbiFile(null);


            switch (varglobal.command)
            {
                case Command365.RESTOREUSER:
                case Command365.RESTORESHARED:

                    settingsFromCommandLine.SETTINGS_createPST = CommandLine.Parameters.FileFormat == ExchangeFileFormat.PST;
                    settingsFromCommandLine.RESTORE_overwritePolicy = CommandLine.Parameters.Overwrite;

                    break;
            }

            settingsFromCommandLine.BACKUP_orgName = CommandLine.Parameters.Domain;
            _FilterAndExtensions_Commandline(ref settingsFromCommandLine);
            settingsFromCommandLine.RESTORE_rebuildFullCopy = CommandLine.Parameters.RebuildFullCopy;
            settingsFromCommandLine.RESTORE_overwritePolicy = CommandLine.Parameters.OverwritePolicy != OverwritePolicy.NotSpecified
                                                                ? CommandLine.Parameters.OverwritePolicy
                                                                : CommandLine.Parameters.Overwrite;

            PathManager.GetIbiPath(out var iterationIbiFile, out var ibi_temp_path, out bool ibiExists);
            SingleTaskManager.ibi = new IniFile(ibi_temp_path, true);

            settingsFromCommandLine.BACKUP_idBackup = iterationIbiFile;
            settingsFromCommandLine.RESTORE_index = CommandLine.Parameters.NCopy;
            string ncopyFolder = CommandLine.Parameters.NCopy == 0 ? "FULL" : CommandLine.Parameters.NCopy.ToString().PadLeft(3, '0');

            settingsFromCommandLine.RESTORE_iterationPath = System.IO.Path.Combine(CommandLine.Parameters.OrgPath, ncopyFolder + "_" + iterationIbiFile);

            return settingsFromCommandLine;
        }

        /// <summary>
        /// OneDrive, SharePoint and Teams commands get extension, file-size and excluded-path
        /// filters. Every other command is handled as Exchange and gets the PST switch and the
        /// per-folder include switches, each logged as an important entry with 'Si' or 'No'.
        /// </summary>
        private void _FilterAndExtensions_Commandline(ref JobIbiFile settings)
        {
            if (new List<Command365>() { Command365.BACKUPONEDRIVE, Command365.RESTOREONEDRIVE, Command365.BACKUPSHAREPOINT, Command365.RESTORESHAREPOINT, Command365.BACKUPTEAMS, Command365.RESTORETEAMS }.Contains(varglobal.command))
            {
                // ToList copies the extensions, so later changes to the settings list leave the
                // command-line parameters untouched.
                settings.SETTINGS_extensions = CommandLine.Parameters.Extensions.ToList();
                settings.SETTINGS_extensionsFilterAction = CommandLine.Parameters.ExtensionsFilterAction;
                settings.SETTINGS_useFileSizeFilter = CommandLine.Parameters.UseFileSizeFilter;
                settings.SETTINGS_fileSizeFilterAction = CommandLine.Parameters.FileSizeFilterAction;
                settings.SETTINGS_fileSizeFilterCompare = CommandLine.Parameters.FileSizeFilterCompare;
                settings.SETTINGS_fileSize = CommandLine.Parameters.FileSize;
                settings.SETTINGS_excludedPaths = CommandLine.Parameters.ExcludedPaths;
            }
            else
            {
                settings.SETTINGS_createPST = CommandLine.Parameters.FileFormat == ExchangeFileFormat.PST;
                settings.includeArchive = CommandLine.Parameters.IncludeArchive;
                settings.includePublicFolders = CommandLine.Parameters.IncludePFolders;
                settings.includeCalendar = CommandLine.Parameters.IncludeCalendar;
                settings.includeContacts = CommandLine.Parameters.IncludeContacts;
                settings.includeDeletedItems = CommandLine.Parameters.IncludeDeletedItems;
                settings.includeDrafts = CommandLine.Parameters.IncludeDrafts;
                settings.includeInbox = CommandLine.Parameters.IncludeInbox;
                settings.includeJunkeMails = CommandLine.Parameters.IncludeJunkeMails;
                settings.includeOutbox = CommandLine.Parameters.IncludeOutbox;
                settings.includeSentItems = CommandLine.Parameters.IncludeSentItems;
                settings.includeTasks = CommandLine.Parameters.IncludeTasks;

                SingleTaskManager.WriteLog(this.clientName, LogType.IMPORTANT, "Include public folders? " + (CommandLine.Parameters.IncludePFolders ? "Si" : "No"));
                SingleTaskManager.WriteLog(this.clientName, LogType.IMPORTANT, "Include archive? " + (CommandLine.Parameters.IncludeArchive ? "Si" : "No"));
                SingleTaskManager.WriteLog(this.clientName, LogType.IMPORTANT, "Include Calendar? " + (CommandLine.Parameters.IncludeCalendar ? "Si" : "No"));
                SingleTaskManager.WriteLog(this.clientName, LogType.IMPORTANT, "Include Contacts? " + (CommandLine.Parameters.IncludeContacts ? "Si" : "No"));
                SingleTaskManager.WriteLog(this.clientName, LogType.IMPORTANT, "Include Deleted Items? " + (CommandLine.Parameters.IncludeDeletedItems ? "Si" : "No"));
                SingleTaskManager.WriteLog(this.clientName, LogType.IMPORTANT, "Include Drafts? " + (CommandLine.Parameters.IncludeDrafts ? "Si" : "No"));
                SingleTaskManager.WriteLog(this.clientName, LogType.IMPORTANT, "Include Inbox? " + (CommandLine.Parameters.IncludeInbox ? "Si" : "No"));
                SingleTaskManager.WriteLog(this.clientName, LogType.IMPORTANT, "Include Junke Mails? " + (CommandLine.Parameters.IncludeJunkeMails ? "Si" : "No"));
                SingleTaskManager.WriteLog(this.clientName, LogType.IMPORTANT, "Include Outbox? " + (CommandLine.Parameters.IncludeOutbox ? "Si" : "No"));
                SingleTaskManager.WriteLog(this.clientName, LogType.IMPORTANT, "Include Sent Items? " + (CommandLine.Parameters.IncludeSentItems ? "Si" : "No"));
                SingleTaskManager.WriteLog(this.clientName, LogType.IMPORTANT, "Include Tasks? " + (CommandLine.Parameters.IncludeTasks ? "Si" : "No"));
            }

            

        }



        /// <summary>
        /// Team names are stored in a section named by the team ID under the key 'Name'; an unknown
        /// ID gives an empty string.
        /// </summary>
        public string GetTeamNameFromTeamID(IniFile ibiFile, string teamID)
        {
            return ibiFile.IniReadValue(teamID, "Name", "");
        }

        /// <summary>
        /// Channel names sit in the section named after the team name, keyed by channel ID; an
        /// unknown pair gives an empty string.
        /// </summary>
        public string GetChannelNameFromChannelID(IniFile ibiFile, string teamName, string channelID)
        {
            return ibiFile.IniReadValue(teamName, channelID, "");
        }
    }
}
