/*
 * Chooses the folder, index, comparison date and delete flag for the next download run and saves
 * them. PrepareForBackup mutates the Settings object given to the constructor. A job that never
 * started gets the FULL folder at index 0, an unfinished previous run clears its table and throws
 * NoCompleteBackupException, a finished cycle restarts at index 0, and otherwise the next numbered
 * folder is chosen. The settings are then written as id.ini next to the database.
 */
using System;
using System.IO;

namespace Dorletia.OnedriveModule
{
    public class SettingsManager
    {
        public Settings settings;
        public DBManager db;
        public string path;

        public SettingsManager(Settings settings, DBManager db)
        {
            this.settings = settings;
            this.db = db;
        }

        public Settings PrepareForBackup(string destinationPath)
        {
            // Stored first because the private folder builders read path.
            path = destinationPath;
            db.CreateTable(PlatformType.LocalDevice);
            if (settings.lastStart == DateTime.MinValue)
            {
                _CreateFirstBackup();
            }
            else
            {
                // A jobResult still at its default value, or Aborted, means the last run did not
                // finish; throwing here also skips writing the .ini file.
                if (settings.jobResult == default(ResultValue) || settings.jobResult == ResultValue.Aborted)
                {
                    db.EmptyTable(PlatformType.Onedrive, settings.currentIndex);
                    throw new NoCompleteBackupException(settings.backupFolderPath);
                }
                else
                {
                    int currentBkpNumber = settings.currentIndex;
                    // With nCopies 3 the indexes run 0 (FULL), 1, 2, 3; when currentIndex is 3,
                    // the next run starts a new cycle at 0 instead of adding a fifth folder.
                    if (currentBkpNumber == settings.nCopies)
                    {
                        _NewCicle(db.GetMinDateOf(PlatformType.LocalDevice, 0));
                    }
                    else
                    {
                        DateTime dateTimeToCompare = DateTime.MinValue;
                        switch (settings.backupType)
                        {
                            case BackupType.F:
                                dateTimeToCompare = DateTime.MinValue;
                                break;
                            case BackupType.U:
                                dateTimeToCompare = db.GetMinDateOf(PlatformType.LocalDevice, currentBkpNumber + 1);
                                break;
                            case BackupType.I:
                                dateTimeToCompare = settings.lastStart;
                                break;
                            case BackupType.D:
                                dateTimeToCompare = db.GetMinDateOf(PlatformType.LocalDevice, 0);
                                break;
                        }
                        _BuildNext(dateTimeToCompare);
                    }
                }
            }

            //Write settings to file
            settings.Write(System.IO.Path.Combine(destinationPath, varglobal.domain, settings.id + ".ini"));
            return settings;
        }

        private void _CreateFirstBackup()
        {
            settings.backupFolderPath = _BuildBackupFolderPath(path, varglobal.domain, 0, settings.id, @"\");
            settings.currentIndex = 0;
            settings.indexToCompare = 0;
        }

        private void _NewCicle(DateTime dateTimeToCompare)
        {
            settings.backupFolderPath = _BuildBackupFolderPath(path, varglobal.domain, 0, settings.id, @"\");
            settings.currentIndex = 0;
            settings.indexToCompare = 0;
            settings.dateToCompare = dateTimeToCompare;
            settings.deleteIfExists = false;
        }

        private void _BuildNext(DateTime dateTimeToCompare)
        {
            settings.backupFolderPath = _BuildBackupFolderPath(path, varglobal.domain, settings.currentIndex + 1, settings.id, @"\");
            settings.dateToCompare = dateTimeToCompare;
            // Every type except U asks for an existing folder at the new index to be deleted
            // first.
            settings.deleteIfExists = settings.backupType != BackupType.U;
            settings.currentIndex = (settings.currentIndex + 1);
        }

        private static string _BuildBackupFolderPath(string destinationPath, string backupFolderName, int index, string backupId, string separator)
        {
            // For example, path D:\Bk, domain dom, index 0 and id 7 give D:\Bk\dom\FULL_7\; the
            // separator is appended after Path.Combine.
            return System.IO.Path.Combine(destinationPath != "" ? destinationPath : "", backupFolderName, _BuildFolderName(index, backupId)) + separator;
        }

        private static string _BuildFolderName(int index, string backupId)
        {
            // Index 0 gives FULL_ plus the id; other indexes are padded to three digits, so 5
            // gives 005_7, while 1234 keeps all four digits.
            return index == 0 ? "FULL_" + backupId : index.ToString().PadLeft(3, '0') + "_" + backupId;
        }

        public Settings GetJob()
        {
            return settings;
        }
    }
}
