/*
 * Restores backed-up content from a local or network iteration folder to OneDrive as a JobManager
 * job. The constructor picks the source platform from iterationPath, rewrites settings.id from
 * that path and opens the matching database. The task from FillQueueTask either rebuilds a full
 * copy from database records up to the chosen iteration or scans only that iteration's folder. In
 * both cases it enqueues pairs and calls ConsumeQueue while scanning. BuildDestination maps each
 * item to a OneDrive path, and CreatePair creates folders or uploads file bytes, applying the
 * overwrite policy when a file already exists.
 */
using Dorletia.OnedriveModule.Managers.PlatformManagers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dorletia.OnedriveModule
{
    public class UploadManager : JobManager
    {
        /// <summary>
        /// Platform that the restored items are read from.
        /// </summary>
        protected APlatformManager source;
        /// <summary>
        /// Folder of the iteration being restored. Both the full rebuild and the single-iteration
        /// scan start from it.
        /// </summary>
        private string iterationPath;

        public UploadManager(string iterationPath, string destinationPath, Settings settings) : base(destinationPath, settings)
        {
            //destinationPath usato solo in restore single remote
            this.iterationPath = iterationPath;
            if (PathManager.IsNetworkPath(iterationPath))
            {
                source = new NetworkManager();
            }
            else
            {
                source = new LocalDeviceManager();
            }

            // settings.id is replaced by the ID derived from iterationPath before it names the
            // database file.
            settings.id = PathManager.GetBackupIDFromIterationPath(iterationPath);

            // Example: OrgPath C:\Org and id 7 give C:\Org\7.db.
            string fullDatabasePath = CommandLine.Parameters.OrgPath + @"\" + settings.id + ".db";
            db = new DBManager(fullDatabasePath);
        }

        /// <summary>
        /// Returns an unstarted Task that the caller must start. rebuildFullCopy selects the
        /// database-driven rebuild; otherwise only the iteration folder is scanned.
        /// </summary>
        protected override Task FillQueueTask()
        {
            return new Task(() =>
            {
                try
                {
                    if (settings.rebuildFullCopy)
                    {
                        _GetCompleteFolder();

                    }
                    else
                    {
                        _GetOnlyIteration();

                    }
                }
                catch (Exception ex) {
                    // A message containing ABORT marks the job Aborted. Other errors are logged
                    // and mark it Error.
                    if (ex.Message.Contains("ABORT")) {
                        settings.jobResult = ResultValue.Aborted;
                    }
                    else
                    {
                        Utils.WriteLog(LogType.ERROR, "Ixlebex Backup", ex.Message + "\n" + ex.StackTrace);
                        settings.jobResult = ResultValue.Error;
                    }
                }
            });
        }

        private void _GetCompleteFolder()
        {
            // Keeps only LocalDevice records whose destination path contains the id followed by
            // the user folder.
            List<DBItem> dbItems = new List<DBItem>(
                                        db.GetAll(PlatformType.LocalDevice)
                                            .Where(item => item.destinationPath.Contains(settings.id + "\\" + varglobal.currentUserEmail))
                                    );
            // The newest record date under iterationPath, in plain or \\?\UNC\ form, is the
            // cut-off for the rebuild. If no record lies under the iteration, First throws and
            // FillQueueTask ends with Error.
            DateTime maxDate = dbItems.
                                Where(item => item.destinationPath.StartsWith(iterationPath) || item.destinationPath.StartsWith(iterationPath.Replace(@"\\", @"\\?\UNC\"))).
                                OrderByDescending(item => item.dateTime).First().dateTime;
            // Records newer than the cut-off are dropped. Sorting by path lets the loop below
            // treat the head item's path as the next group.
            dbItems = dbItems.Where(item => item.dateTime <= maxDate).OrderBy(item => item.destinationPath).ToList();

            List<FileFolderEntity> results = new List<FileFolderEntity>();

            while (dbItems.Any())
            {
                try
                {
                    // For the path at the head of the list, the latest record wins: a file
                    // recorded at t1 and t3, with a cut-off between them, is restored from its t1
                    // record.
                    DBItem selected = dbItems.Where(item => item.destinationPath == dbItems.First().destinationPath).OrderByDescending(item => item.dateTime).First();

                    results.Add(
                        selected.isFile ?
                        FileFolderEntity.GetFileLocalDevice(selected.destinationPath) :
                        FileFolderEntity.GetFolderLocalDevice(selected.destinationPath)
                    );
                    // Removing every record of the handled path is what makes the loop advance.
                    // The catch does the same, so a failing path cannot stall it.
                    dbItems.RemoveAll(item => item.destinationPath == selected.destinationPath);
                }
                catch (Exception ex)
                {
                    Utils.WriteLog(LogType.ERROR, "Restore", ex.Message + "\n" + ex.Message);
                    string failedPath = dbItems.First().destinationPath;
                    dbItems.RemoveAll(item => item.destinationPath == failedPath);
                }
            }
            results.RemoveAll(r => r == null);
            // nTot counts every collected item, files and folders, before ApplySettings filters
            // the files. nByteTot sums only the files that pass.
            nTot = results.Count;

            foreach (FileFolderEntity res in results)
            {
                if (res.isFile)
                {
                    if (ApplySettings(res))
                    {
                        queue.Enqueue(new FileFolderPair(res, BuildDestination(res, true)));
                        ConsumeQueue(false);
                        nByteTot += res.size;
                        jobNeeded = true;
                    }
                }
                else
                {
                    // Folders bypass ApplySettings and are always queued, so the folder tree is
                    // recreated even when its files are filtered out.
                    queue.Enqueue(new FileFolderPair(res, BuildDestination(res, true)));
                    jobNeeded = true;
                    ConsumeQueue(false);
                }
            }
        }

        protected void _GetOnlyIteration()
        {
            // Up to maxAttempts scans, with the counters reset at the start of each. A non-abort
            // error is logged and the next attempt begins. An abort sets Aborted and stops, and a
            // complete scan breaks out.
            for (int a = 1; a <= varglobal.maxAttempts; ++a)
            {
                try
                {
                    nDone = 0;
                    nTot = 0;
                    nByteDone = 0;
                    nByteTot = 0;

                    List<FileFolderEntity> toCheck = source.GetChildren(iterationPath + @"\" + varglobal.currentUserEmail);

                    int Icount = toCheck.Count;
                    // toCheck grows as folders are expanded and Icount is refreshed, so this index
                    // loop walks the whole iteration breadth-first.
                    for (int I = 0; I < Icount; ++I)
                    {
                        FileFolderEntity res = toCheck.ElementAt(I);
                        if (res.isFile)
                        {
                            //E' un file
                            if (ApplySettings(res))
                            {
                                queue.Enqueue(new FileFolderPair(res, BuildDestination(res, false)));
                                nTot++;
                                nByteTot += res.size;
                                jobNeeded = true;
                                ConsumeQueue(false);
                            }
                        }
                        else
                        {   //è una cartella
                            var children = source.GetChildren(res.path);

                            if (children.Any())
                            {
                                toCheck = toCheck.Concat(children).ToList();
                                Icount = toCheck.Count;
                            }
                            else
                            {
                                // Only empty folders get their own pair; folders with content are
                                // covered by their children.
                                queue.Enqueue(new FileFolderPair(res, BuildDestination(res, false)));
                                nTot++;
                                jobNeeded = true;
                                ConsumeQueue(false);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("ABORT")) {
                        settings.jobResult = ResultValue.Aborted;
                        break;
                    }
                    Utils.WriteLog(LogType.ERROR, "Ixlebex Backup", ex.Message + "\n" + ex.StackTrace);
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Maps a stored item to a OneDrive path through PathManager.GetFromPath and prefixes
        /// destinationPath when it is set. For a full rebuild, the part returned by the second
        /// GetFromPath call is replaced with FULL_ plus settings.id. Backslashes become forward
        /// slashes at the end.
        /// </summary>
        private FileFolderEntity BuildDestination(FileFolderEntity res, bool transformInFull)
        {
            string domain = varglobal.domain;
            string destination = PathManager.GetFromPath(res.path, domain, false, false, false, false, true);

            if (destinationPath != "")
            {
                destination = destinationPath + "/" + destination;
            }


            if (transformInFull)
            {
                string postIterationPath = PathManager.GetFromPath(res.path, domain, false, false, true, false, false);
                destination = destination.Replace(postIterationPath, "FULL_" + settings.id);
            }
            return new FileFolderEntity("", destination.Replace(@"\", @"/"), res.isFile, 0, DateTime.Now);
        }

        protected override bool CreatePair(OneDriveManager onedrive, FileFolderPair pair)
        {
            if (!pair.source.isFile)
            {
                //is a folder
                return onedrive.CreateFolder(pair.destination.path);
            }
            else
            {
                FileFolderEntity destinationResource = onedrive.GetResource(pair.destination.path);
                byte[] bytes = source.GetBytes(pair.source.path);

                // A source file that cannot be read fails the pair.
                if (bytes == null)
                    return false;

                if (destinationResource == null)
                {
                    return onedrive.CreateFile(pair.destination.path, bytes);
                }
                else
                {
                    // For an existing remote file, a non-default overwritePolicy with a source
                    // that is not newer counts as success without an upload. Otherwise the remote
                    // file is deleted and recreated, and the upload is skipped if Delete fails.
                    // Example: with a non-default policy and equal dates the result is true and
                    // nothing is sent.
                    return (settings.overwritePolicy != default(OverwritePolicy) && !(pair.source.date > destinationResource.date))
                        || (onedrive.Delete(pair.destination)
                        && onedrive.CreateFile(pair.destination.path, bytes));
                }
            }
        }

        protected override bool ApplySettings(FileFolderEntity res)
        {
            return base.ApplySettings(res);
        }

        /// <summary>
        /// Restore needs no settings preparation, so the settings come back unchanged.
        /// </summary>
        public override Settings UpdateSettings(Settings settings) { return settings; }
    }
}
