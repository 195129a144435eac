using Dorletia.OnedriveModule.Model;
using Dorletia.OnedriveModule.Managers;
using Dorletia.OnedriveModule.Registers;
using Microsoft.Graph.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Dorletia.OnedriveModule
{
    /// <summary>
    /// Base of the OneDrive, SharePoint and Teams job managers (through <c>BackupManager</c> and <c>RestoreManager</c>).
    /// The subclass lists its items and turns each one into a <c>FileFolderPair</c> (source -> destination); the base
    /// filters the pairs (<c>ApplySettings</c>), keeps the queue and the queue of failed pairs, spreads them over
    /// <c>CommandLine.Parameters.NumThreads</c> workers (<c>M365Timer</c>), gives each worker its own platform clients
    /// and creates the pairs (<c>CreatePair</c>: folder, download, upload, Teams sections).
    /// </summary>
    public abstract class JobManager : NamedClass
    {
        protected JobIbiFile settings;
        protected bool isBackup;

        protected ConcurrentQueue<FileFolderPair> queue = new ConcurrentQueue<FileFolderPair>();
        protected ConcurrentQueue<FileFolderPair> failed = new ConcurrentQueue<FileFolderPair>();

        /// <summary>Result of the pairs: OK until a pair fails for good.</summary>
        protected ResultValue partialResult = ResultValue.OK;

        // One worker a thread index, and the platform clients of each worker (key: nTask|S or D|platform)
        private ConcurrentDictionary<int, M365Timer> consumeQueueTimers = new ConcurrentDictionary<int, M365Timer>();
        private ConcurrentDictionary<string, APlatformManager> platformClients = new ConcurrentDictionary<string, APlatformManager>();

        // Parent folders whose children were listed from the server for the overwrite policy
        private ConcurrentDictionary<string, Lazy<bool>> listedParents = new ConcurrentDictionary<string, Lazy<bool>>();
        private int aborted = 0;

        protected JobManager(JobIbiFile settings, bool isBackup, string clientName) : base(clientName)
        {
            this.settings = settings;
            this.isBackup = isBackup;
        }

        #region To implement in the subclasses
        protected abstract ResultValue FillQueueTask();
        protected abstract void ExploreList(APlatformManager manager, List<FileFolderEntity> list);
        protected abstract bool ConsumeQueue_Timer(int nTask, string clientName);
        protected abstract FileFolderPair _GetPair(FileFolderEntity sourceRes);
        protected abstract string _GetCurrentItemPath();

        /// <summary>The folder of the current item under the iteration folder (e.g. the mail of the account).</summary>
        protected virtual string _GetFolderNameAfterIterationPath()
        {
            string itemPath = _GetCurrentItemPath() ?? "";
            string iterationPath = settings.ITERATION_iterationFolderPath ?? "";
            if (iterationPath != "" && itemPath.StartsWith(iterationPath))
            {
                itemPath = itemPath.Substring(iterationPath.Length);
            }
            return itemPath.Trim('\\', '/');
        }
        #endregion

        protected int _NThreads
        {
            get { return Math.Max(1, CommandLine.Parameters.NumThreads); }
        }

        /** ENTRY POINT **/
        public ResultValue StartJob()
        {
            ResultValue result = ResultValue.Error;
            SingleTaskManager.WriteLog(clientName, LogType.IMPORTANT, isBackup ? Messages.Backup_Start(clientName) : Messages.Restore_Start(clientName));
            try
            {
                partialResult = ResultValue.OK;
                // The resources cache is by path: another account or site has the same paths
                Utils.Clear();
                StatusIniFile.InitProgress(_GetCurrentItemPath());

                ResultValue fillResult = FillQueueTask();

                // Every item is known: the percentage can be written; then the workers finish the queue
                StatusIniFile.StartProgress();
                ConsumeQueue(true);

                if (Utils.CheckAbort(settings, this))
                {
                    result = ResultValue.Aborted;
                }
                else if (fillResult == ResultValue.Error || fillResult == ResultValue.Aborted)
                {
                    result = fillResult;
                }
                else
                {
                    result = Utils.GetAverageResult(fillResult, partialResult);
                }
            }
            catch (Exception ex)
            {
                SingleTaskManager.WriteLog(clientName, ex);
                result = ResultValue.Error;
            }
            finally
            {
                // No worker may outlive the job: the next job changes the current account/site/team
                Utils.WaitAllTimers(consumeQueueTimers.Values);
                SingleTaskManager.WriteLog(clientName, LogType.IMPORTANT, StatusIniFile.Feedback());
                SingleTaskManager.WriteLog(clientName, LogType.IMPORTANT, (isBackup ? Messages.Backup_End(clientName) : Messages.Restore_End(clientName)) + " " + result);
            }
            return result;
        }

        #region Settings
        /// <summary>
        /// True when the pair is to be processed: its paths are not under an excluded path (/exclpaths:), and a file
        /// passes the extension filter (/exts: /extact:) and the size filter (/fsfuse: /fsfact: /fsfcomp: /fs:).
        /// </summary>
        protected virtual bool ApplySettings(FileFolderPair pair)
        {
            if (pair == null || pair.source == null || pair.destination == null)
            {
                return false;
            }

            if (_IsInExcludedPath(pair))
            {
                SingleTaskManager.WriteLog(clientName, LogType.INFO, $"Excluded path: {pair.source.path}");
                return false;
            }

            // Folders, Teams sections and chats are not filtered by extension or size
            FileFolderEntityType type = pair.source.type;
            if (type != FileFolderEntityType.FN_File && type != FileFolderEntityType.OD_File && type != FileFolderEntityType.SP_File)
            {
                return true;
            }

            string name = PathManager.GetFoldersNames(pair.source.path.IsNullOrEmpty() ? pair.destination.path ?? "" : pair.source.path).LastOrDefault() ?? "";
            if (!_PassesExtensionFilter(name))
            {
                SingleTaskManager.WriteLog(clientName, LogType.INFO, $"Excluded by extension: {pair.source.path}");
                return false;
            }
            if (!_PassesSizeFilter(pair.source.size))
            {
                SingleTaskManager.WriteLog(clientName, LogType.INFO, $"Excluded by size ({pair.source.size} bytes): {pair.source.path}");
                return false;
            }
            return true;
        }

        private bool _PassesExtensionFilter(string fileName)
        {
            if (settings.SETTINGS_extensions.IsNullOrEmpty())
            {
                return true;
            }

            bool listed = PathManager.HasExtension(fileName, settings.SETTINGS_extensions);

            switch (settings.SETTINGS_extensionsFilterAction)
            {
                case ExtensionsFilterAction.ExcludeSpecifiedExtensions:
                    return !listed;
                case ExtensionsFilterAction.IncludeOnlySpecifiedExtensions:
                    return listed;
                default:
                    return true;    // no action given: no filter
            }
        }

        private bool _PassesSizeFilter(long size)
        {
            if (!settings.SETTINGS_useFileSizeFilter)
            {
                return true;
            }

            long limit = settings.SETTINGS_fileSize;
            bool matches;
            switch (settings.SETTINGS_fileSizeFilterCompare)
            {
                case FileSizeFilterCompare.Less: matches = size < limit; break;
                case FileSizeFilterCompare.LessOrEqual: matches = size <= limit; break;
                case FileSizeFilterCompare.Equal: matches = size == limit; break;
                case FileSizeFilterCompare.GreaterOrEqual: matches = size >= limit; break;
                case FileSizeFilterCompare.Greater: matches = size > limit; break;
                default: return true;   // no comparison given: no filter
            }

            switch (settings.SETTINGS_fileSizeFilterAction)
            {
                case FileSizeFilterAction.ExcludeFilesWhoseSizeIs:
                    return !matches;
                case FileSizeFilterAction.OnlyIncludeFilesWhoseSizeIs:
                    return matches;
                default:
                    return true;
            }
        }

        /// <summary>
        /// An excluded path matches whole folder names of the remote side of the pair (the source of a backup, the
        /// destination of a restore), wherever they are: "Documents/Private" excludes "Documents/Private" and all
        /// below it, also when the path starts with the site, the library or a restore folder. No case, / or \.
        /// </summary>
        private bool _IsInExcludedPath(FileFolderPair pair)
        {
            if (settings.SETTINGS_excludedPaths.IsNullOrEmpty())
            {
                return false;
            }

            FileFolderEntity remote = pair.source.IsRemote() || !pair.destination.IsRemote() ? pair.source : pair.destination;
            string path = "/" + _NormalizePath(remote.path) + "/";

            foreach (string excludedPath in settings.SETTINGS_excludedPaths)
            {
                string excluded = _NormalizePath(excludedPath);
                if (excluded != "" && path.Contains("/" + excluded + "/"))
                {
                    return true;
                }
            }
            return false;
        }

        private static string _NormalizePath(string path)
        {
            return (path ?? "").Replace('\\', '/').Trim().Trim('/').ToLowerInvariant();
        }
        #endregion

        #region Queue
        /// <summary>
        /// Starts idle workers on the queue (one for each pending pair, up to NumThreads; all of them with
        /// <paramref name="startAllWorkers"/>). With <paramref name="consumeAll"/> it waits until both queues are empty.
        /// </summary>
        protected void ConsumeQueue(bool consumeAll = false, bool startAllWorkers = false)
        {
            int pendingBefore = int.MaxValue;
            while (true)
            {
                if (!queue.IsEmpty || !failed.IsEmpty)
                {
                    for (int i = 0; i < _NThreads; i++)
                    {
                        consumeQueueTimers.TryGetValue(i, out M365Timer timer);
                        if (timer == null || timer.IsReady())
                        {
                            _StartConsumeTimer(i);
                        }

                        if (!startAllWorkers && queue.Count + failed.Count <= i + 1)
                        {
                            break;
                        }
                    }
                }

                if (!consumeAll)
                {
                    return;
                }

                Utils.WaitAllTimers(consumeQueueTimers.Values);

                // A pair can be queued again while the workers stop: go on while the queues get shorter
                int pending = queue.Count + failed.Count;
                if (pending == 0 || pending >= pendingBefore || Utils.CheckAbort(settings, this))
                {
                    return;
                }
                pendingBefore = pending;
            }
        }

        private void _StartConsumeTimer(int nTask)
        {
            string workerName = $"{clientName} - Consume thread n.{nTask}";
            if (consumeQueueTimers.TryGetValue(nTask, out M365Timer timer) && timer != null)
            {
                timer.Start();
                return;
            }
            consumeQueueTimers[nTask] = new M365Timer(() => ConsumeQueue_Timer(nTask, workerName), workerName);
        }

        /// <summary>Empties both queues and forgets the platform clients of the workers.</summary>
        public void Clear()
        {
            queue = new ConcurrentQueue<FileFolderPair>();
            failed = new ConcurrentQueue<FileFolderPair>();
            platformClients.Clear();
            listedParents.Clear();
        }

        /// <summary>Empties both queues and stops the workers (once).</summary>
        public void Abort()
        {
            queue = new ConcurrentQueue<FileFolderPair>();
            failed = new ConcurrentQueue<FileFolderPair>();
            if (Interlocked.Exchange(ref aborted, 1) == 1)
            {
                return;
            }
            foreach (var kvp in consumeQueueTimers)
            {
                kvp.Value?.Stop();
            }
        }
        #endregion

        #region Platform clients
        /// <summary>The source and destination clients of worker <paramref name="nTask"/> for this pair (null when one cannot be created).</summary>
        protected (APlatformManager source, APlatformManager destination) _GetPlatformManagers(int nTask, FileFolderPair pair)
        {
            APlatformManager source = _GetWorkerClient(nTask, pair.source, false);
            APlatformManager destination = _GetWorkerClient(nTask, pair.destination, true);

            if (source == null || destination == null)
            {
                // The worker drops the pair: count it as failed
                string reason = $"No {(source == null ? "source" : "destination")} client for {(source == null ? pair.source.type : pair.destination.type)}";
                SingleTaskManager.WriteLog(clientName, LogType.ERROR, reason + ": " + pair.source.path);
                StatusIniFile.AddFailedFile(pair.source.path, reason);
                if (pair.source.IsAFile())
                {
                    StatusIniFile.WriteProgress(false, false, false, pair.source.size);
                }
                partialResult = ResultValue.SomeWarnings;
            }
            return (source, destination);
        }

        private APlatformManager _GetWorkerClient(int nTask, FileFolderEntity res, bool isDestination)
        {
            PlatformType? platform = _GetPlatform(res.path, res.type, isDestination);
            if (platform == null)
            {
                return null;
            }

            string key = $"{nTask}|{(isDestination ? "D" : "S")}|{platform}";
            platformClients.TryGetValue(key, out APlatformManager manager);
            _GetPlatformManager(ref manager, nTask, res.path, res.type, isDestination,
                $"{clientName} - {(isDestination ? "Destination" : "Source")} {platform} client n.{nTask}");
            if (manager != null)
            {
                platformClients[key] = manager;
            }
            return manager;
        }

        /// <summary>
        /// Makes <paramref name="manager"/> a client of the platform of the entity, keeping it when it is one already:
        /// FN -> LocalDeviceManager or NetworkManager (UNC path), OD -> OneDriveManager of the current account,
        /// SP -> SharePointManager; Teams sections and chats: Graph as source, SharePoint (posts) or OneDrive (chats)
        /// as restore destination. It stays null when the client cannot be created.
        /// </summary>
        protected void _GetPlatformManager(ref APlatformManager manager, int nTask, string path, FileFolderEntityType type, bool isDestination, string clientName)
        {
            PlatformType? platform = _GetPlatform(path, type, isDestination);
            switch (platform)
            {
                case PlatformType.FileFolder:
                    if (!(manager is LocalDeviceManager))
                    {
                        manager = new LocalDeviceManager(clientName);
                    }
                    return;

                case PlatformType.Network:
                    if (!(manager is NetworkManager))
                    {
                        manager = new NetworkManager(clientName);
                    }
                    return;

                case PlatformType.Onedrive:
                    if (!(manager is OneDriveManager))
                    {
                        User account = StatusIniFile.PROGRESS_CurrentAccount;
                        string driveID = StatusIniFile.PROGRESS_CurrentDrive?.Id ?? account?.Drive?.Id;
                        manager = account == null || driveID.IsNullOrEmpty() ? null
                            : varglobal.loginManager.GetOneDriveManager(nTask, clientName, account, driveID, null);
                    }
                    return;

                case PlatformType.SharePoint:
                    if (!(manager is SharePointManager))
                    {
                        manager = varglobal.loginManager.GetSharePointManager(nTask, clientName, null, null);
                    }
                    return;

                case PlatformType.MicrosoftTeams:
                    if (!(manager is GraphManager))
                    {
                        manager = GraphManager.GetInstance(null);
                    }
                    return;

                default:
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, $"No platform client for {type} ({path})");
                    manager = null;
                    return;
            }
        }

        private static PlatformType? _GetPlatform(string path, FileFolderEntityType type, bool isDestination)
        {
            switch (type)
            {
                case FileFolderEntityType.FN_File:
                case FileFolderEntityType.FN_Folder:
                    return PathManager.IsNetworkPath(path ?? "") ? PlatformType.Network : PlatformType.FileFolder;

                case FileFolderEntityType.OD_Root:
                case FileFolderEntityType.OD_File:
                case FileFolderEntityType.OD_Folder:
                    return PlatformType.Onedrive;

                case FileFolderEntityType.SP_Root:
                case FileFolderEntityType.SP_Site:
                case FileFolderEntityType.SP_Library:
                case FileFolderEntityType.SP_File:
                case FileFolderEntityType.SP_Folder:
                    return PlatformType.SharePoint;

                // Posts are read from Graph and restored as a page in the channel's SharePoint folder
                case FileFolderEntityType.MT_PostSection:
                    return isDestination ? PlatformType.SharePoint : PlatformType.MicrosoftTeams;

                // Chats are read from Graph and restored as a page in the user's OneDrive
                case FileFolderEntityType.MT_UserChat:
                    return isDestination ? PlatformType.Onedrive : PlatformType.MicrosoftTeams;

                default:
                    return null;
            }
        }
        #endregion

        #region Create pair
        /// <summary>
        /// The parent folder of <paramref name="path"/> on the platform, created when missing (null when it cannot be).
        /// </summary>
        protected FileFolderEntity _GetOrCreateParent(APlatformManager destination, string path, DateTime date)
        {
            string parentPath = PathManager.GetParent(path);
            FileFolderEntityType parentType = FileFolderEntityTypeManager.GetParentType(parentPath, destination.GetPlatformType());

            if (parentType == FileFolderEntityType.FN_Folder)
            {
                if (Directory.Exists(PathManager.Check(parentPath)))
                {
                    return FileFolderEntity.GetLocalFolder(parentPath, date);
                }
            }
            else
            {
                FileFolderEntity known = Utils.Get(parentPath, parentType);
                if (known != null)
                {
                    return known;
                }
            }

            (bool created, FileFolderEntity parent) = destination.CreateFolder(parentPath, parentType, null);
            return created ? parent : null;
        }

        /// <summary>
        /// Creates the destination of the pair: a folder; a file downloaded to a local/network path or uploaded
        /// from it under the overwrite policy; the .ini of a Teams posts section or chat (backup); the HTML page of
        /// restored posts or chat messages. The job DB rows are written by the caller (BackupManager).
        /// </summary>
        protected bool CreatePair(APlatformManager source, APlatformManager destination, FileFolderPair pair)
        {
            if (Utils.CheckAbort(settings, this))
            {
                return false;
            }

            FileFolderEntity sourceRes = pair.source;
            FileFolderEntity destinationRes = pair.destination;

            if (!sourceRes.IsAFile())
            {
                (bool created, FileFolderEntity folder) = destination.CreateFolder(destinationRes.path, destinationRes.type, pair.parent);
                return created;
            }

            if (pair.parent == null)
            {
                pair.parent = _GetOrCreateParent(destination, destinationRes.path, sourceRes.date);
                if (pair.parent == null)
                {
                    return false;
                }
            }

            bool isTeamsSource = sourceRes.type == FileFolderEntityType.MT_PostSection || sourceRes.type == FileFolderEntityType.MT_UserChat;
            if (isTeamsSource && !destinationRes.IsRemote())
            {
                return _WriteTeamsIni(source as GraphManager, pair);
            }

            if (!destinationRes.IsRemote())
            {
                return _DownloadFile(source, destination, pair);
            }

            return _UploadFile(source, destination, pair);
        }

        private bool _DownloadFile(APlatformManager source, APlatformManager destination, FileFolderPair pair)
        {
            bool keep;
            if (!_ApplyOverwritePolicy(destination, pair, pair.destination.type, out keep))
            {
                return false;
            }
            if (keep)
            {
                return true;
            }

            if (!source.Download(pair.source, pair.destination.path))
            {
                return false;
            }

            // The copy keeps the date of the item, so the overwrite policy can compare it later
            try
            {
                if (pair.source.date != default(DateTime))
                {
                    File.SetLastWriteTime(PathManager.Check(pair.destination.path), pair.source.date);
                }
            }
            catch (Exception) { }
            return true;
        }

        private bool _UploadFile(APlatformManager source, APlatformManager destination, FileFolderPair pair)
        {
            FileFolderEntity destinationRes = pair.destination;
            byte[] bytes;
            FileFolderEntityType fileType;

            switch (destinationRes.type)
            {
                case FileFolderEntityType.MT_PostSection:
                    bytes = Encoding.UTF8.GetBytes(DataConverter.ChannelMessages_To_HTML(destinationRes.message_replies ?? new Dictionary<ChatMessage, List<ChatMessage>>()));
                    fileType = FileFolderEntityType.SP_File;
                    break;

                case FileFolderEntityType.MT_UserChat:
                    List<ChatMessage> messages = destinationRes.message_replies?.Keys.ToList() ?? new List<ChatMessage>();
                    bytes = Encoding.UTF8.GetBytes(DataConverter.ChatMessages_To_HTML(messages, destinationRes.chat?.Topic ?? ""));
                    fileType = FileFolderEntityType.OD_File;
                    break;

                default:
                    bytes = source.GetBytes(pair.source.path);
                    fileType = destinationRes.type;
                    break;
            }

            if (bytes == null)
            {
                return false;
            }

            bool keep;
            if (!_ApplyOverwritePolicy(destination, pair, fileType, out keep))
            {
                return false;
            }
            if (keep)
            {
                return true;
            }

            return destination.CreateFile(destinationRes.path, fileType, bytes, pair.parent);
        }

        /// <summary>The overwrite policy of the job: a backup always writes the new copy; NotSpecified takes /overwrite:.</summary>
        private OverwritePolicy _GetOverwritePolicy()
        {
            if (isBackup)
            {
                return OverwritePolicy.AlwaysOverwrite;
            }
            OverwritePolicy policy = settings.RESTORE_overwritePolicy;
            return policy == OverwritePolicy.NotSpecified ? CommandLine.Parameters.Overwrite : policy;
        }

        /// <summary>
        /// Applies the overwrite policy to the item already at the destination of the pair.
        /// <paramref name="keep"/> is true when the existing item stays (NO_OVERWRITE, or KeepMostRecentCopy with an
        /// existing item not older than the source); otherwise an existing item is removed so the new one is written.
        /// Returns false when the destination could not be checked or cleared.
        /// </summary>
        private bool _ApplyOverwritePolicy(APlatformManager destination, FileFolderPair pair, FileFolderEntityType fileType, out bool keep)
        {
            keep = false;
            string path = pair.destination.path;
            OverwritePolicy policy = _GetOverwritePolicy();
            bool keepExisting = policy == OverwritePolicy.NO_OVERWRITE;
            bool keepNewer = policy == OverwritePolicy.KeepMostRecentCopy;

            if (!pair.destination.IsRemote())
            {
                string localPath = PathManager.Check(path);
                if (!File.Exists(localPath))
                {
                    return true;
                }
                if (keepExisting || (keepNewer && File.GetLastWriteTime(localPath) >= pair.source.date))
                {
                    keep = true;
                    return true;
                }
                return destination.DeleteFile(FileFolderEntity.GetLocalFile(path, 0, DateTime.Now), false);
            }

            // Remote: the children of the parent are read from the server once (the other workers wait for it),
            // then the cache is up to date
            if (pair.parent != null)
            {
                FileFolderEntity parent = pair.parent;
                bool listed = listedParents.GetOrAdd(parent.path ?? "", _ => new Lazy<bool>(() =>
                {
                    destination.GetChildren(parent, false, null);
                    return true;
                })).Value;
            }
            FileFolderEntity existing = Utils.Get(path, fileType);
            if (existing == null)
            {
                return true;
            }
            if (keepExisting || (keepNewer && existing.date >= pair.source.date))
            {
                SingleTaskManager.WriteLog(clientName, LogType.INFO, $"{path} already exists: kept ({policy})");
                keep = true;
                return true;
            }
            return destination.DeleteFile(existing, false);
        }

        /// <summary>Writes a Teams posts section (Posts.ini) or a chat (&lt;topic&gt;.ini) of a backup.</summary>
        private bool _WriteTeamsIni(GraphManager graph, FileFolderPair pair)
        {
            FileFolderEntity sourceRes = pair.source;
            string path = PathManager.Check(pair.destination.path);
            IniFile ini = new IniFile(path, loadFromPath: false);
            ini.TouchSection = null;    // a data file: no LastWrite keys
            try
            {
                if (sourceRes.type == FileFolderEntityType.MT_PostSection)
                {
                    _WriteTeamAndChannelInfo(ini, graph, sourceRes);

                    Dictionary<ChatMessage, List<ChatMessage>> posts = sourceRes.message_replies ?? new Dictionary<ChatMessage, List<ChatMessage>>();
                    ini.IniWriteValue("Posts", "PostsIDs", string.Join("|", posts.Keys.Select(m => m.Id)));
                    foreach (KeyValuePair<ChatMessage, List<ChatMessage>> post in posts)
                    {
                        List<ChatMessage> replies = post.Value ?? new List<ChatMessage>();
                        DataConverter.Message_To_IniFileSection(ini, post.Key.Id, post.Key);
                        ini.IniWriteValue(post.Key.Id, "Replies", string.Join("|", replies.Select(r => r.Id)));
                        foreach (ChatMessage reply in replies)
                        {
                            DataConverter.Message_To_IniFileSection(ini, reply.Id, reply);
                        }
                    }
                }
                else
                {
                    List<ChatMessage> messages = sourceRes.message_replies?.Keys.ToList() ?? new List<ChatMessage>();
                    ini.IniWriteValue("Chat", "ID", sourceRes.chat?.Id);
                    ini.IniWriteValue("Chat", "Name", sourceRes.chat?.Topic);
                    ini.IniWriteValue("Chat", "UserID", sourceRes.ids.FirstOrDefault());
                    ini.IniWriteValue("Chat", "Members", string.Join("|", (sourceRes.members ?? new List<ConversationMember>()).Select(m => m.DisplayName)));
                    ini.IniWriteValue("Chat", "NMessages", messages.Count.ToString());
                    for (int i = 0; i < messages.Count; i++)
                    {
                        DataConverter.Message_To_IniFileSection(ini, $"MESSAGE_{i}", messages[i]);
                    }
                }
                ini.Flush();
            }
            finally
            {
                ini.Dispose();
            }
            return File.Exists(path);
        }

        /// <summary>TEAM_INFO and CHANNEL_INFO of Posts.ini (read back to recreate a deleted team or channel).</summary>
        private void _WriteTeamAndChannelInfo(IniFile ini, GraphManager graph, FileFolderEntity postsSection)
        {
            Team team = StatusIniFile.PROGRESS_CurrentTeam;
            Channel channel = StatusIniFile.PROGRESS_CurrentChannel;
            if (graph == null || team == null || channel == null || postsSection.ids.FirstOrDefault() != team.Id)
            {
                SingleTaskManager.WriteLog(clientName, LogType.WARNING, $"No team/channel information written in {postsSection.path}");
                return;
            }
            try
            {
                DataConverter.Team_To_PostsIniFileSection(ini, team, graph);
                DataConverter.Channel_To_PostsIniFileSection(ini, team.Id, channel, graph);
            }
            catch (Exception ex)
            {
                SingleTaskManager.WriteLog(clientName, LogType.WARNING, $"Team/channel information of {postsSection.path} not complete: {ex.singleLineMessage()}");
            }
        }

        /// <summary>
        /// Counts the created (or failed) pair in the progress of the status file. A pair that fails again in its
        /// retry was counted as failed already: it only lowers the result of the job.
        /// </summary>
        protected void _WriteProgress(int nTask, FileFolderPair pair)
        {
            long size = pair.source.size != 0 ? pair.source.size : pair.destination.size;
            if (!pair.done && pair.wasFailed)
            {
                partialResult = ResultValue.SomeWarnings;
                SingleTaskManager.WriteLog(clientName, LogType.WARNING, $"Thread n.{nTask} - {pair.source.path} -> {pair.destination.path} failed (retry included).");
                return;
            }
            StatusIniFile.WriteProgress(false, pair.done, pair.wasFailed, size);
        }
        #endregion
    }
}
