/*
 * Runs backup and restore jobs by walking a tree of files and folders, turning each accepted item
 * into a source/destination pair and draining those pairs through a shared work queue.
 * BackupManager walks a platform's tree, filters items by date and by copies found in earlier
 * iteration folders, copies them, and records each copied file in the database under the current
 * iteration index. RestoreManager walks a stored iteration folder, or rebuilds a full copy from
 * database records, and writes items back. In both, ProcessFile enqueues a pair and calls
 * ConsumeQueue at once. Pairs that fail from the main queue are retried once from the failed
 * queue.
 */
using Dorletia.OnedriveModule.Registers;
using Dorletia.OnedriveModule.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

#pragma warning disable

namespace Dorletia.OnedriveModule
{
    /// <summary>
    /// Backup side: the destination client is chosen once from the iteration folder path, and every
    /// pair's parent folder is created through it.
    /// </summary>
    public abstract class BackupManager : JobManager
    {
        protected APlatformManager destination;

        /// <summary>
        /// The backup ID is written to the status file as soon as the job is built, before any item
        /// is explored.
        /// </summary>
        public BackupManager(JobIbiFile settings, string clientName) : base(settings, true, clientName)
        {
            if (PathManager.IsNetworkPath(settings.ITERATION_iterationFolderPath))
            {
                destination = new NetworkManager("Network destination client");
            }
            else
            {
                destination = new LocalDeviceManager("LocalDevice destination client");
            }
            StatusIniFile.WriteStatus("STATUS", "ID", this.settings.BACKUP_idBackup);
        }

        /// <summary>
        /// Walks the tree breadth first using the list as a work queue: files are handled at once
        /// and folders are replaced by their children appended at the end. An empty list returns
        /// without work, and the caller's list is emptied.
        /// </summary>
        protected override void ExploreList(APlatformManager manager, List<FileFolderEntity> list)
        {
            while (list.Any())
            {
                var file = list.First();
                list.RemoveAt(0);

                if (file.IsAFile())
                {
                    ProcessFile(file);
                }
                else
                {
                    list.AddRange(manager.GetChildren(file, false, ProcessFile));
                }
            }
        }

        /// <summary>
        /// Runs once per file: a pair is built, filtered, given its destination parent and queued.
        /// The queue is then consumed right away, so copying interleaves with exploration.
        /// </summary>
        protected void ProcessFile(FileFolderEntity file)
        {
            MemoryGuard.Check();
            var pair = _GetPair(file);
            if (pair == null || !ApplySettings(pair))
            {
                return;
            }

            // The parent is resolved with the source date before queuing so the copy can be placed
            // under an existing or newly created folder.
            pair.parent = _GetOrCreateParent(destination, pair.destination.path, pair.source.date);
            queue.Enqueue(pair);
            // Progress counts the file's size at the moment it is queued, before it is copied.
            StatusIniFile.WriteProgress(true, false, false, file.size);
            ConsumeQueue(false, false);
        }

        /// <summary>
        /// The date filter runs only when the base filter accepts the pair and a comparison date is
        /// set; DateTime.MinValue turns it off.
        /// </summary>
        protected override bool ApplySettings(FileFolderPair pair)
        {
            try
            {
                var toApply = base.ApplySettings(pair);
                if (toApply && settings.dateToCompare != DateTime.MinValue)
                {
                    toApply = IsToLoad(pair);
                }
                return toApply;
            }
            finally
            {
                // The finally block stamps a fourteen-digit UTC timestamp even when the filter
                // throws, so the status file shows recent activity.
                StatusIniFile.WriteStatus("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            }
        }

        /// <summary>
        /// Decides whether a pair must be copied. Rules in order: abort gives false; a source newer
        /// than the comparison date gives true; for backup types D and U, absence from the
        /// comparison iteration's folder gives true; otherwise the item must be absent both from
        /// that folder and from every earlier non-empty iteration.
        /// </summary>
        public bool IsToLoad(FileFolderPair pair)
        {
            try
            {
                if (Utils.CheckAbort(settings, this, null, null))
                {
                    return false;
                }

                var isNewer = pair.source.date > settings.dateToCompare;
                if (isNewer)
                {
                    return true;
                }

                // When an abort is detected inside the helper it reports true, so notInIteration
                // becomes false and the item is not loaded.
                var notInIteration = !_JustDownloadedInIteration(pair.destination, settings.indexToCompare);
                if ((settings.BACKUP_backupType == BackupType.D || settings.BACKUP_backupType == BackupType.U) && notInIteration)
                {
                    return true;
                }

                var notDownloaded = !_JustDownloaded(pair.destination);
                if (notInIteration && notDownloaded)
                {
                    return true;
                }

                return false;
            }
            finally
            {
                StatusIniFile.WriteStatus("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            }
        }

        /// <summary>
        /// Drains the main queue first and the failed queue after it. It returns false only when
        /// there was nothing to do or a platform client could not be obtained, and true otherwise,
        /// including after an abort.
        /// </summary>
        protected override bool ConsumeQueue_Timer(int i, string clientName)
        {
            if (queue.Count + failed.Count == 0)
            {
                SingleTaskManager.WriteLog(clientName, LogType.INFO, (string)null);
                return false;
            }

            int nTask = i;
            APlatformManager source = null;
            APlatformManager destination = null;

            while (queue.Count + failed.Count != 0)
            {
                if (Utils.CheckAbort(settings, this, null, null))
                {
                    break;
                }

                MemoryGuard.Check();
                SingleTaskManager.WriteLog(clientName, LogType.INFO, $"queue = {queue.Count}\tfailed = {failed.Count}");

                var fromQueue = queue.Any();
                // The error-collection flag is on only while items from the failed queue, which
                // are second attempts, are processed.
                varglobal.collectErrors = !fromQueue;

                FileFolderPair pair;
                // If another consumer empties the queue between the check and the dequeue,
                // TryDequeue fails and the method ends, leaving the remaining work to that
                // consumer.
                var dequeued = !queue.IsEmpty ? queue.TryDequeue(out pair) : failed.TryDequeue(out pair);
                if (!dequeued)
                {
                    return true;
                }

                (source, destination) = _GetPlatformManagers(nTask, pair);
                if (source == null || destination == null)
                {
                    return false;
                }

                pair.wasFailed = !fromQueue;
                try
                {
                    // The copy runs under a waiting timer named after this consumer. A failed copy
                    // together with a set abort flag ends the method without queuing a retry.
                    pair.done = Utils.CreateWaitingTimer(() => CreatePair(source, destination, pair), $"Consume Thread n.{i}", "Creating pair " + pair.source.path + " -> " + pair.destination.path, clientName, true);
                    if (!pair.done && varglobal.ABORT)
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    SingleTaskManager.WriteLog("BackupManager", LogType.ERROR, ClassExtender.logMessage(ex, 0));
                    StatusIniFile.AddFailedFile(pair.source.path, ClassExtender.singleLineMessage(ex, 0));
                    pair.done = false;
                }

                // Only files update progress, the database and the retry queue; folder pairs are
                // just created.
                if (pair.source.IsAFile())
                {
                    // Post sections with no replies are skipped in progress, though they are still
                    // copied and recorded.
                    if (pair.source.type != FileFolderEntityType.MT_PostSection || pair.source.message_replies.Any())
                    {
                        _WriteProgress(nTask, pair);
                    }

                    if (pair.done)
                    {
                        // The database row ties the source item to its destination path and the
                        // current iteration index. Restore reads these rows back when rebuilding a
                        // full copy.
                        varglobal.dbManager.Insert(pair.source, pair.destination.path, settings.ITERATION_currentIndex);
                        if (Utils.CheckAbort(settings, this, null, null))
                        {
                            break;
                        }
                        // Both paths are recorded with an empty message after a successful copy.
                        StatusIniFile.AddFailedFile(pair.source.path, "");
                        StatusIniFile.AddFailedFile(pair.destination.path, "");
                    }
                    else if (fromQueue)
                    {
                        // Only first attempts are re-queued, so an item that fails again from the
                        // failed queue is dropped.
                        failed.Enqueue(pair);
                    }
                }
            }

            SingleTaskManager.WriteLog(clientName, LogType.INFO, (string)null);
            return true;
        }

        /// <summary>
        /// Maps the resource's path into another iteration by replacing the current iteration
        /// folder name with the one built for index. For example, a path under iteration 3's folder
        /// checked against index 1 is tested under iteration 1's folder. Every occurrence of the
        /// name is replaced, and any exception from the check counts as not present.
        /// </summary>
        private bool _JustDownloadedInIteration(FileFolderEntity resource, int index)
        {
            if (Utils.CheckAbort(settings, this, null, null))
            {
                return true;
            }

            var currentFolderName = PathManager.BuildIterationFolderName(settings.ITERATION_currentIndex, settings.BACKUP_idBackup);
            var otherFolderName = PathManager.BuildIterationFolderName(index, settings.BACKUP_idBackup);
            var otherPath = resource.path.Replace(currentFolderName, otherFolderName);

            try
            {
                if (resource.IsAFile())
                {
                    return File.Exists(PathManager.Check(otherPath));
                }
                return Directory.Exists(PathManager.Check(otherPath));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Searches iterations from the current one down to index 0 and stops at the first that
        /// holds the resource. The start is clamped to the last list entry: with 5 iterations and
        /// current index 7, the search starts at 4.
        /// </summary>
        protected bool _JustDownloaded(FileFolderEntity resource)
        {
            if (Utils.CheckAbort(settings, this, null, null))
            {
                return true;
            }

            var startIndex = Math.Min(settings.iterations.Count - 1, settings.ITERATION_currentIndex);
            if (startIndex < 0)
            {
                startIndex = 0;
            }

            for (int index = startIndex; index >= 0; index--)
            {
                // Iterations with a zero total file count are skipped without touching the file
                // system.
                if (settings.iterations[index].nFiles_Tot_iterationFolder != 0L)
                {
                    if (_JustDownloadedInIteration(resource, index))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Restore side: the source client reads the stored iteration folder, and the destination
    /// client is created lazily on the first accepted pair.
    /// </summary>
    public abstract class RestoreManager : JobManager
    {
        protected APlatformManager source;
        protected string iterationPath;
        private GraphManager graph;
        private APlatformManager destination;

        public RestoreManager(GraphManager graph, JobIbiFile settings, string clientName) : base(settings, false, clientName)
        {
            this.graph = graph;
            iterationPath = settings.RESTORE_iterationPath;

            if (PathManager.IsNetworkPath(iterationPath))
            {
                source = new NetworkManager("Source - Main client");
            }
            else
            {
                source = new LocalDeviceManager("Source - Main client");
            }
            // The backup ID is taken from the iteration path and written into the shared settings,
            // so later database lookups use that backup.
            settings.BACKUP_idBackup = PathManager.GetBackupIDFromIterationPath(iterationPath);
        }

        /// <summary>
        /// Tries the whole fill up to maxAttempts times and starts each attempt from a cleared
        /// state. An exception leads to the next attempt, and only when every attempt throws is
        /// Error returned.
        /// </summary>
        protected override ResultValue FillQueueTask()
        {
            for (int attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
            {
                try
                {
                    if (Utils.CheckAbort(settings, this, null, null))
                    {
                        return ResultValue.Aborted;
                    }

                    partialResult = ResultValue.OK;
                    Clear();

                    // The full-copy rebuild replaces the folder walk entirely and works from
                    // database records instead of the iteration folder.
                    if (settings.RESTORE_rebuildFullCopy)
                    {
                        _GetCompleteFolder();
                        return ResultValue.OK;
                    }

                    var sourceRes = _GetSourceRes();
                    var children = source.GetChildren(sourceRes, false, ProcessFile);
                    ExploreList(source, children);
                    return ResultValue.OK;
                }
                catch (Exception ex)
                {
                    SingleTaskManager.WriteLog("", ex);
                }
            }
            return ResultValue.Error;
        }

        /// <summary>
        /// Rebuilds a complete restore set from database rows stored under the backup ID and the
        /// folder name. Rows are sorted by destination path and grouped by source path, and the
        /// newest row of each group is kept. Files and folders go through ExploreList, while lists
        /// and pages are recreated through the graph client.
        /// </summary>
        private void _GetCompleteFolder()
        {
            var dbItems = varglobal.dbManager.GetAll(settings.BACKUP_idBackup + PathManager.GetSeparator(iterationPath) + _GetFolderNameAfterIterationPath());
            if (!dbItems.Any())
            {
                return;
            }

            var maxDate = dbItems.OrderByDescending(item => item.sourceRes.date).First().sourceRes.date;
            dbItems.RemoveAll(item => item.sourceRes.date > maxDate);
            dbItems = dbItems.OrderBy(item => item.destinationPath).ToList();

            var resources = new List<FileFolderEntity>();
            var listPaths = new List<string>();
            var pagePaths = new List<string>();

            while (dbItems.Any())
            {
                try
                {
                    if (Utils.CheckAbort(settings, this, null, null))
                    {
                        return;
                    }

                    // Picks the group of the first remaining row and keeps its newest version;
                    // types other than those listed are skipped.
                    var selected = dbItems
                        .Where(item => item.sourceRes.path == dbItems.First().sourceRes.path)
                        .OrderByDescending(item => item.sourceRes.date)
                        .First();

                    switch (selected.sourceRes.type)
                    {
                        case FileFolderEntityType.OD_Folder:
                        case FileFolderEntityType.SP_Folder:
                            resources.Add(FileFolderEntity.GetLocalFolder(selected.destinationPath, selected.sourceRes.date));
                            break;
                        case FileFolderEntityType.OD_File:
                        case FileFolderEntityType.SP_File:
                            resources.Add(FileFolderEntity.GetLocalFile(selected.destinationPath, selected.sourceRes.size, selected.sourceRes.date));
                            break;
                        case FileFolderEntityType.SP_List:
                            listPaths.Add(selected.destinationPath);
                            break;
                        case FileFolderEntityType.SP_Page:
                            pagePaths.Add(selected.destinationPath);
                            break;
                        default:
                            Console.WriteLine();
                            break;
                    }

                    // only the newest copy of an item is restored
                    dbItems.RemoveAll(item => item.sourceRes.path == selected.sourceRes.path);
                }
                catch (Exception ex)
                {
                    SingleTaskManager.WriteLog(clientName, ex);
                    // On failure the group of the first row is dropped so the loop still makes
                    // progress instead of retrying the same item forever.
                    string failedPath = dbItems.First().sourceRes.path;
                    dbItems.RemoveAll(item => item.sourceRes.path == failedPath);
                }
            }

            resources.RemoveAll(r => r == null);

            // each list and each page of the site on its own
            foreach (var listPath in listPaths)
            {
                graph.CreateOrEditSiteList(StatusIniFile.PROGRESS_CurrentSite.Id, new[] { listPath }, false);
            }
            foreach (var pagePath in pagePaths)
            {
                graph.CreateOrEditSitePage_fromPaths(StatusIniFile.PROGRESS_CurrentSite.Id, new[] { pagePath });
            }

            // A null manager is used here because, with a full-copy rebuild, folders are never
            // expanded and the manager is not called.
            ExploreList(null, resources);
        }

        /// <summary>
        /// Same breadth-first walk as the backup side, but it also stops when the iteration result
        /// is already Aborted, and folders are expanded only when no full copy is being rebuilt.
        /// </summary>
        protected override void ExploreList(APlatformManager manager, List<FileFolderEntity> list)
        {
            while (list.Any())
            {
                if (Utils.CheckAbort(settings, this, null, null))
                {
                    return;
                }
                if (settings.HEADER_iterationResult == ResultValue.Aborted)
                {
                    return;
                }

                var resource = list.First();
                list.RemoveAt(0);

                if (resource.IsAFile())
                {
                    ProcessFile(resource);
                }
                else
                {
                    if (settings.HEADER_iterationResult == ResultValue.Aborted)
                    {
                        return;
                    }
                    if (!settings.RESTORE_rebuildFullCopy)
                    {
                        var children = manager.GetChildren(resource, false, ProcessFile);
                        if (children.Any())
                        {
                            list.AddRange(children);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the backup side, it resolves the destination client per pair, stored in the field
        /// with task index -1, and drops the pair if no client can be made.
        /// </summary>
        protected void ProcessFile(FileFolderEntity resource)
        {
            var pair = _GetPair(resource);
            if (pair == null || !ApplySettings(pair))
            {
                return;
            }

            _GetPlatformManager(ref destination, -1, pair.destination.path, pair.destination.type, true, "Destination - Main client");
            if (destination == null)
            {
                return;
            }

            pair.parent = _GetOrCreateParent(destination, pair.destination.path, pair.source.date);
            queue.Enqueue(pair);
            StatusIniFile.WriteProgress(true, false, false, resource.size);
            ConsumeQueue(false, false);
        }

        /// <summary>
        /// Same draining rules as the backup consumer, except that nothing is written to the
        /// database and progress is written for every file. The loop is a do-while because
        /// emptiness was checked just before it.
        /// </summary>
        protected override bool ConsumeQueue_Timer(int nTask, string clientName)
        {
            if (queue.Count + failed.Count == 0)
            {
                return false;
            }

            do
            {
                if (Utils.CheckAbort(settings, this, null, null))
                {
                    break;
                }

                var fromQueue = queue.Any();
                varglobal.collectErrors = !fromQueue;

                FileFolderPair pair;
                var dequeued = !queue.IsEmpty ? queue.TryDequeue(out pair) : failed.TryDequeue(out pair);
                if (!dequeued)
                {
                    return true;
                }

                (var source, var destination) = _GetPlatformManagers(nTask, pair);
                if (source == null || destination == null)
                {
                    return false;
                }

                pair.wasFailed = !fromQueue;
                try
                {
                    pair.done = Utils.CreateWaitingTimer(() => CreatePair(source, destination, pair), Utils.GetOrigin(), "Creating pair " + pair.source.path + " -> " + pair.destination.path, clientName, true);
                }
                catch (Exception ex)
                {
                    SingleTaskManager.WriteLog(clientName, ex);
                    pair.done = false;
                }

                if (pair.source.IsAFile())
                {
                    _WriteProgress(nTask, pair);
                    // A first failure is moved to the failed queue for one more attempt, and a
                    // success records both paths with an empty message.
                    if (!pair.done && fromQueue)
                    {
                        failed.Enqueue(pair);
                    }
                    if (pair.done)
                    {
                        StatusIniFile.AddFailedFile(pair.source.path, "");
                        StatusIniFile.AddFailedFile(pair.destination.path, "");
                    }
                }
            } while (queue.Count + failed.Count != 0);

            return true;
        }

        /// <summary>
        /// The restore root is the iteration folder joined with the folder name, dated with the
        /// current local time.
        /// </summary>
        protected FileFolderEntity _GetSourceRes()
        {
            return FileFolderEntity.GetLocalFolder(PathManager.Combine(iterationPath, _GetFolderNameAfterIterationPath()), DateTime.Now);
        }
    }
}
