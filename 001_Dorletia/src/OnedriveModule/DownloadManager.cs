/*
 * Copies a user's OneDrive content to a local or network folder as a JobManager job. The
 * constructor picks the destination platform from the path and opens a per-job database.
 * UpdateSettings prepares settings and clears away an earlier backup that was left unfinished. The
 * task from FillQueueTask walks the OneDrive tree breadth-first and filters each item through
 * ApplySettings and IsToLoad. It pushes source/destination pairs onto the shared queue and calls
 * ConsumeQueue as it goes, and CreatePair turns each pair into a folder creation or a file
 * download.
 */
using Dorletia.OnedriveModule.Managers.PlatformManagers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dorletia.OnedriveModule
{
    public class DownloadManager : JobManager
    {
        /// <summary>
        /// Platform that receives the downloaded items: a NetworkManager when the constructor's
        /// path is a network path, otherwise a LocalDeviceManager.
        /// </summary>
        protected APlatformManager destination;

        public DownloadManager(string path, Settings settings) : base(path, settings)
        {
            if (PathManager.IsNetworkPath(path))
            {
                destination = new NetworkManager();
            }
            else
            {
                destination = new LocalDeviceManager();
            }
            // The database lies under the destination folder, per domain and per settings.id: with
            // destinationPath D:\Bk, domain dom and id 7 it is D:\Bk\dom\7.db.
            string fullDatabasePath = System.IO.Path.Combine(destinationPath, varglobal.domain, settings.id + ".db");
            db = new DBManager(fullDatabasePath);
        }

        /// <summary>
        /// Runs before the job: SettingsManager prepares settings against the database and the
        /// destination, and an earlier backup left unfinished is handled here. Returning from
        /// inside the catch skips the deleteIfExists step below.
        /// </summary>
        public override Settings UpdateSettings(Settings settings)
        {
            try
            {
                SettingsManager sm = new SettingsManager(settings, db);
                settings = sm.PrepareForBackup(destinationPath);
            }
            catch (NoCompleteBackupException ex)
            {
                //Warning per mancata chiusura backup
                Utils.WriteLog(LogType.WARNING, "Ixlebex Backup", ex.Message);

                try
                {
                    // If the unfinished backup folder is present it is deleted. The result is OK
                    // whether the folder was deleted or already absent, and Error if its existence
                    // could not be checked. Any other outcome leaves jobResult untouched.
                    Outcome localResult = destination.ExistsFolder(ex.backupFolderPath);
                    switch (localResult)
                    {
                        case Outcome.Positive:
                            destination.Delete(new FileFolderEntity("", ex.backupFolderPath, false, 0, DateTime.Now));
                            settings.jobResult = ResultValue.OK;
                            return settings;
                        case Outcome.Negative:
                            settings.jobResult = ResultValue.OK;
                            return settings;
                        case Outcome.Error:
                            settings.jobResult = ResultValue.Error;
                            return settings;
                        default:
                            return settings;
                    }
                }
                catch (Exception exDelete)
                {
                    // Only an abort becomes a result here. Any other failure is swallowed, and
                    // execution falls through to the deleteIfExists step with the settings that
                    // were passed in, because PrepareForBackup threw before it could assign them.
                    if (exDelete.Message.Contains("ABORTED"))
                    {
                        settings.jobResult = ResultValue.Aborted;
                        return settings;
                    }
                }
            }

            // The existing backup folder is removed only when a job is needed. When Delete reports
            // false, the database table for currentIndex is emptied.
            if (settings.deleteIfExists)
            {
                if (jobNeeded)
                {
                    if (!destination.Delete(FileFolderEntity.GetFolderLocalDevice(settings.backupFolderPath)))
                    {
                        db.EmptyTable(PlatformType.LocalDevice, settings.currentIndex);
                    }
                }
            }
            return settings;
        }

        /// <summary>
        /// Returns an unstarted Task, so the caller has to start it. Failures inside are not
        /// rethrown; the outcome shows only in settings.jobResult and the log.
        /// </summary>
        protected override Task FillQueueTask()
        {
            return new Task(() =>
            {
                //Funzione che effettua il fill della coda
                try
                {
                    // The per-user root folder is created first, and every path built by
                    // _BuildDestination lies beneath it.
                    destination.CreateFolder(System.IO.Path.Combine(settings.backupFolderPath, varglobal.currentUserEmail));
                    // .Result blocks this task until login finishes. A null manager ends the task
                    // without changing jobResult.
                    OneDriveManager source = LoginManager.GetOneDriveManager().Result;
                    if (source == null)
                        return;

                    // Up to maxAttempts full scans. The counters restart at zero on each attempt,
                    // and the break after a complete scan stops further attempts.
                    for (int a = 1; a <= varglobal.maxAttempts; ++a)
                    {
                        try
                        {
                            nDone = 0;
                            nTot = 0;
                            nByteDone = 0;
                            nByteTot = 0;

                            // The breadth-first walk starts from the children of the OneDrive
                            // root, which is addressed as an empty path.
                            Queue<FileFolderEntity> ScanQueue = new Queue<FileFolderEntity>(source.GetChildren(""));
                            while (ScanQueue.Count != 0)
                            {
                                //Controllo se il thread è stato interrotto
                                if (settings.jobResult == ResultValue.Aborted)
                                {
                                    return;
                                }

                                FileFolderEntity it = ScanQueue.Dequeue();
                                if (it.isFile)
                                {
                                    // Files that pass the filters are counted in nTot and nByteTot
                                    // and handed to the consumer at once, so copying overlaps with
                                    // scanning.
                                    if (ApplySettings(it))
                                    {
                                        FileFolderPair pair = new FileFolderPair(it, _BuildDestination(it));
                                        queue.Enqueue(pair);
                                        nTot++;
                                        nByteTot += it.size;
                                        jobNeeded = true;
                                        ConsumeQueue(false);
                                        Utils.CheckAbort();
                                    }
                                }
                                else
                                {
                                    if (settings.jobResult == ResultValue.Aborted)
                                        return;
                                    // Non-empty folders get no pair of their own: CreatePair
                                    // creates each file's parent folder, so only their children
                                    // need pairs.
                                    List<FileFolderEntity> children = source.GetChildren(it.path);
                                    if (children.Any())
                                    {
                                        foreach (FileFolderEntity child in children)
                                            ScanQueue.Enqueue(child);
                                    }
                                    else
                                    {
                                        if (settings.jobResult == ResultValue.Aborted)
                                            return;
                                        //Folder found: apply settings and add to queue

                                        if (ApplySettings(it))
                                        {
                                            // Empty folders are queued so they still appear at the
                                            // destination. They add to neither nTot nor nByteTot.
                                            FileFolderPair pair = new FileFolderPair(it, _BuildDestination(it));
                                            queue.Enqueue(pair);
                                            jobNeeded = true;
                                            ConsumeQueue(false);
                                        }
                                        if (settings.jobResult == ResultValue.Aborted)
                                            return;
                                    }
                                }
                            }
                            break;
                        }
                        catch (Exception ex)
                        {
                            // An abort is recognised only when the upper-cased message is exactly
                            // ABORT. It ends the task at once, with no retry.
                            if (ex.Message.ToUpper() == "ABORT")
                            {
                                settings.jobResult = ResultValue.Aborted;
                                return;
                            }

                            Utils.WriteLog(LogType.ERROR, "Ixlebex Backup", ex.Message + "\n" + ex.StackTrace);
                            // Other errors are logged and retried. Only a failure on the last
                            // attempt sets jobResult to Error.
                            if (a == varglobal.maxAttempts)
                                settings.jobResult = ResultValue.Error;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (ex.Message.ToUpper() == "ABORT")
                    {
                        settings.jobResult = ResultValue.Aborted;
                        return;
                    }
                    // A file-access clash waits one second and is not logged, and jobResult stays
                    // as it was.
                    if (ex.Message.Contains("The process cannot access the file"))
                    {
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        Utils.WriteLog(LogType.ERROR, "Ixlebex Backup", ex.Message + "\n" + ex.StackTrace);
                    }
                }
            });
        }

        /// <summary>
        /// Places a OneDrive item under backupFolderPath and the current user's folder, then turns
        /// forward slashes into backslashes: with folder X:\Bk, user folder U and item Docs/a.txt
        /// the result is X:\Bk\U\Docs\a.txt.
        /// </summary>
        private FileFolderEntity _BuildDestination(FileFolderEntity res)
        {
            string destination = System.IO.Path.Combine(settings.backupFolderPath, varglobal.currentUserEmail, res.path).Replace("/", "\\");
            return new FileFolderEntity(null, destination, res.isFile, 0, DateTime.Now);
        }

        protected override bool ApplySettings(FileFolderEntity res)
        {
            ///La funzione restituisce true se la entità va tenuta, false altrimenti.

            bool retVal = base.ApplySettings(res);

            // The date comparison runs only when settings carry a comparison date. With
            // DateTime.MinValue, every item that passes the base filter is kept.
            if (retVal && settings.dateToCompare != DateTime.MinValue)
            {
                //Date to compare
                retVal = IsToLoad(res);
            }
            return retVal;
        }

        public bool IsToLoad(FileFolderEntity resource)
        {
            //backup type F = Full, never applied!!
            bool dataMaggioreDataCopiaPrecedente = resource.date > settings.dateToCompare;
            // True only on a first run, when both indices are 0 and the path is not in table 0.
            bool isFirstCopyAndNotExismsInDB = settings.currentIndex == 0 && settings.indexToCompare == 0 && !(db.ExistsInTable(PlatformType.LocalDevice, settings.indexToCompare, resource.path));
            bool notExistsInDBToIndexToCompareOfPlatform = !db.ExistsInTable(PlatformType.LocalDevice, settings.indexToCompare, resource.path);
            bool notExistsInAllDB = !db.ExistsInAllTable(PlatformType.LocalDevice, resource.path); //Serve solo per la prima esecuzione, quando currentIndex e indexToCompare devono essere zero

            switch (settings.backupType)
            {
                case BackupType.D: return dataMaggioreDataCopiaPrecedente || notExistsInDBToIndexToCompareOfPlatform || notExistsInAllDB || isFirstCopyAndNotExismsInDB;
                case BackupType.I: return dataMaggioreDataCopiaPrecedente || notExistsInAllDB || isFirstCopyAndNotExismsInDB;
                case BackupType.U: return dataMaggioreDataCopiaPrecedente || notExistsInDBToIndexToCompareOfPlatform;
            }
            return dataMaggioreDataCopiaPrecedente || notExistsInAllDB || isFirstCopyAndNotExismsInDB;
        }

        protected override bool CreatePair(OneDriveManager onedrive, FileFolderPair pair)
        {
            if (!pair.source.isFile)
            {
                return destination.CreateFolder(pair.destination.path);
            }
            else
            {
                string folder = System.IO.Path.GetDirectoryName(pair.destination.path);
                // && short-circuits, so the download is not attempted when the parent folder
                // cannot be created, and that failure fails the pair.
                return destination.CreateFolder(folder) && onedrive.Download(pair.source.path, pair.destination.path);
            }
        }
    }
}
