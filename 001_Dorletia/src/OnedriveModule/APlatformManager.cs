/*
 * Supplies the shared retry, logging and lookup logic that concrete cloud-storage managers build
 * on. Subclasses provide the raw operations (the underscore-prefixed abstract methods, GetRoot and
 * the platform identity), and the public methods here wrap them in loops bounded by
 * varglobal.maxAttempts that stop early when varglobal.ABORT is set. Lookups ask the Utils store
 * first; on a miss, CollectResources lists levels downward from the nearest known ancestor, and
 * Utils is then queried again. Most caught exceptions go through CatchError, which logs per
 * operation, records failed paths in StatusIniFile and may rewrite the caller's attempt counter to
 * retry, wait, restart or stop. Throttling delays come from retryAfterSeconds, which
 * _setRetryAfter and _getRetryAfter read from log text or exception headers.
 */
using Dorletia.OnedriveModule.Managers;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.IO;

namespace Dorletia.OnedriveModule
{
    /// <summary>
    /// CatchError and CollectResources test the runtime type against OneDriveManager,
    /// SharePointManager and GraphManager, so platform-specific recovery only happens for those
    /// subclasses.
    /// </summary>
    public abstract class APlatformManager : NamedClass
    {
        protected ProgressEntity progress;
        /// <summary>
        /// Seconds to wait on a throttling error that is not marked "Busy". The default is 10;
        /// _setRetryAfter overwrites it with a parsed value, or with 15 when parsing fails.
        /// _getRetryAfter also returns it as its fallback.
        /// </summary>
        protected int retryAfterSeconds = 10;
        protected Mutex _lockResource = new Mutex();

        /// <summary>
        /// The name goes to the base class; the clientName used by every log call in this class is
        /// not declared here.
        /// </summary>
        public APlatformManager(string clientName) : base(clientName)
        {
        }


        #region Abstract / _Methods
        /// <summary>
        /// A non-null return is the only success signal CreateFile checks. A null return makes
        /// CreateFile fail at once, with no further attempt.
        /// </summary>
        protected abstract string _CreateFile(string path, FileFolderEntityType type, byte[] bytes, FileFolderEntity parent);
        /// <summary>
        /// Used by CreateFolder as the starting ancestor when the caller knows no closer existing
        /// folder.
        /// </summary>
        protected abstract FileFolderEntity GetRoot(string path);
        /// <summary>
        /// The returned flag is passed straight back by CreateFolder's direct-parent branch. A null
        /// entity makes the ancestor walk abort.
        /// </summary>
        protected abstract (bool, FileFolderEntity) _CreateFolder(string path, FileFolderEntityType type, FileFolderEntity parent);
        protected abstract void _DeleteFile(FileFolderEntity res);
        protected abstract void _DeleteFolder(FileFolderEntity res);
        /// <summary>
        /// A false return makes Download try again without calling CatchError.
        /// </summary>
        protected abstract bool _Download(FileFolderEntity sourceRes, string destinationPath);
        public abstract string GetName();
        public abstract PlatformType GetPlatformType();
        /// <summary>
        /// GetChildren returns this list directly when checkInUtils is false. CollectResource calls
        /// it only for its effect and discards the list.
        /// </summary>
        protected abstract List<FileFolderEntity> _CollectResources(
            FileFolderEntity res, Action<FileFolderEntity> processFileFunc);

        #endregion Abstract / _Methods


        #region Create Methods

        /// <summary>
        /// Succeeds when the resource already exists or once _CreateFile returns a non-null value.
        /// With no parent given, it first makes sure the whole parent folder chain exists. Each
        /// attempt re-checks ABORT and existence, so a file created by an earlier, half-failed
        /// attempt is detected instead of being uploaded twice.
        /// </summary>
        public bool CreateFile(string path, FileFolderEntityType type, byte[] bytes, FileFolderEntity parent)
        {
            for (int i = 1; i <= varglobal.maxAttempts; i++)
            {
                try
                {
                    if (varglobal.ABORT)
                        return false;

                    // Exists runs its own full retry loop. An Error outcome therefore skips
                    // CatchError and spends one outer attempt with no wait.
                    Outcome resSearch = this.Exists(path, type);
                    if (resSearch == Outcome.Error)
                        continue;

                    // An existing resource counts as success, but it is logged at WARNING level
                    // with an OK result.
                    if (resSearch == Outcome.Positive)
                    {
                        SingleTaskManager.WriteLog(clientName, LogType.WARNING, Messages.Step_CreateFile(path, ResultValue.OK));
                        return true;
                    }

                    // The parent's entity type comes from the parent path and this platform, not
                    // from the child's type.
                    if (parent == null)
                    {
                        string parentPath = PathManager.GetParent(path);
                        FileFolderEntityType parentType = FileFolderEntityTypeManager.GetParentType(parentPath, this.GetPlatformType());

                        // CreateFolder with no relative returns the existing folder, or builds the
                        // missing chain from the root. Its entity replaces the GetResource result
                        // as the parent.
                        parent = this.GetResource(parentPath, parentType);
                        (bool created, parent) = this.CreateFolder(parentPath, parentType, null);

                        // A failed folder chain ends the call immediately; the remaining attempts
                        // are not used.
                        if (!created)
                            return false;
                    }

                    string resultPathTrack = _CreateFile(path, type, bytes, parent);
                    if (resultPathTrack != null)
                    {
                        // Only FN_File results are registered in Utils here: as a local-file
                        // entity whose size is the uploaded byte count and whose timestamp is the
                        // current local time.
                        if (type == FileFolderEntityType.FN_File)
                            Utils.Add(FileFolderEntity.GetLocalFile(path, bytes.Length, DateTime.Now));
                        return true;
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    // An "already exists" error means the resource is in place, so it is reported
                    // as success.
                    if (ExceptionMessages.CheckMessage(ex.Message, ExceptionMessages.alreadyExists))
                    {
                        SingleTaskManager.WriteLog(clientName, LogType.INFO, Messages.Step_CreateFile(path, ResultValue.OK));
                        return true;
                    }

                    // CatchError may change i: it can end the loop, restart the count or repeat
                    // the same attempt.
                    this.CatchError(ex, ref i, MethodName.CreateFile, path);
                }
            }
            // Reached when every attempt is spent or when CatchError pushed i past
            // varglobal.maxAttempts.
            return false;
        }

        /// <summary>
        /// Returns (true, entity) for a folder that already exists or that was created along with
        /// any missing ancestors. When closestRelative sits exactly one level above path, a single
        /// _CreateFolder call is made. Otherwise every ancestor below closestRelative is visited in
        /// turn, found or created recursively. The finally block logs the outcome once per call,
        /// using the created flag and message set on the way out.
        /// </summary>
        public (bool, FileFolderEntity fileFolderEntity) CreateFolder(string path, FileFolderEntityType type, FileFolderEntity closestRelative)
        {
            bool created = false;
            FileFolderEntity createdFolder = null;
            string message = "";

            try
            {
                // This early return still passes through finally, which logs OK with the "just
                // exists" message.
                FileFolderEntity checkFolder = this.GetResource(path, type);
                if (checkFolder != null)
                {
                    created = true;
                    message = $"Folder '{path}' just exists.";
                    return (created, checkFolder);
                }

                // The Running step is logged only when a creation is actually needed.
                SingleTaskManager.WriteLog(this.clientName, LogType.STEP, 
                    Messages.Step_CreateFolder(path, ResultValue.Running));
                
                for (int i = 1; i <= varglobal.maxAttempts; i++)
                {
                    try
                    {
                        // Aborting returns (false, null). The finally block then logs a WARNING
                        // carrying the "ABORT" message.
                        if (varglobal.ABORT)
                        {
                            created = false;
                            createdFolder = null;
                            message = "ABORT";
                            return (created, createdFolder);
                        }

                        /* ===========================
                         * 1) path parent exists
                         * =========================== */
                        if (closestRelative != null && closestRelative.nParts == PathManager.GetFoldersNames(path).Count - 1)
                        {
                            (created, createdFolder) = this._CreateFolder(path, type, closestRelative);
                            // The subclass result is returned as it is, even when it is false, so
                            // a failed direct creation is not retried by this loop.
                            if (created)
                                message = Messages.Step_CreateFolder(path, ResultValue.OK);
                            else 
                                message = Messages.Step_CreateFolder(path, ResultValue.Error, i, "See logs");
                            return (created, createdFolder);
                        }


                        /* ===========================
                         * 2) recursively create folders
                         * =========================== */
                        IEnumerable<string> folders = PathManager.GetAllPaths(path, GetPlatformType());
                        // With no known relative, the walk starts from the platform root for this
                        // path.
                        if (closestRelative == null)
                            closestRelative = GetRoot(path);
                        // Keeps only paths strictly below closestRelative, accepting either
                        // separator. When the relative has an empty path, as a root may, no filter
                        // applies and every path from GetAllPaths is walked.
                        if (!closestRelative.path.IsNullOrEmpty())
                            folders = folders.Where(p => p.StartsWith(closestRelative.path + "/") || p.StartsWith(closestRelative.path + "\\"));

                        // Existing intermediate folders only advance closestRelative. Each missing
                        // level, and always the target path itself, goes to a recursive
                        // CreateFolder call that receives the previous level as its relative, so
                        // the recursion can take the direct-parent branch.
                        foreach (string p in folders)
                        {
                            // The target path is never looked up here. The recursive call checks
                            // it itself with GetResource before creating it.
                            if (p != path)
                            {
                                createdFolder = this.GetResource(p, 
                                    FileFolderEntityTypeManager.GetParentType(p, GetPlatformType()));
                                if (createdFolder != null)
                                {
                                    closestRelative = createdFolder;
                                    continue;
                                }
                            }

                            (created,createdFolder) = this.CreateFolder(p, type, closestRelative);
                            // A level that yields no entity stops the whole walk, because deeper
                            // folders would have no parent to attach to.
                            if (createdFolder != null)
                                closestRelative = createdFolder;
                            else
                            {
                                created = false;
                                createdFolder = null;
                                message = Messages.Step_CreateFolder(path, false, i, $"Impossible to create folder {p}");
                                return (false, null);
                            }
                        }
                        // createdFolder now holds the deepest folder found or created. If the
                        // filtered list was empty, the loop never ran and createdFolder keeps its
                        // earlier value, null on the first attempt.
                        created = true;
                        message = Messages.Step_CreateFolder(path, true);
                        return (created, createdFolder);
                    }
                    catch (Exception ex)
                    {
                        // An "already exists" error is treated as success, returning whatever
                        // GetResource now finds for the path.
                        if (ExceptionMessages.CheckMessage(ex.Message, ExceptionMessages.alreadyExists))
                        {
                            return (true, this.GetResource(path, type));
                        }
                        
                        // The failure state set below is what the finally block logs, as a
                        // WARNING, if the attempts run out.
                        this.CatchError(ex, ref i, MethodName.CreateFolder, path);
                        created = false;
                        createdFolder = null;
                        message = ex.singleLineMessage();
                    }
                }

                return (created, createdFolder);
            }
            finally
            {
                // The finally block runs on every return path, including the early ones. Each
                // recursive call therefore also writes its own OK or WARNING line.
                if (created)
                {
                    SingleTaskManager.WriteLog(this.clientName, LogType.OK, message ?? Messages.Step_CreateFolder(path, true));
                }
                else
                    SingleTaskManager.WriteLog(this.clientName, LogType.WARNING,
                        message ?? Messages.Step_CreateFolder(path, false, varglobal.maxAttempts, "See logs"));
            }
        }
        #endregion

        #region Delete Methods
        /// <param name="search">Before deleting the file, it searches for it. In some cases (DeleteFolder) this check is not needed.
        /// Set false to skip the search</param> <returns></returns>
        public bool DeleteFile(FileFolderEntity res, bool search = true)
        {
            // Abort is checked only here, before the retries start, not on each attempt.
            if (varglobal.ABORT)
                return false;

            SingleTaskManager.WriteLog(clientName, LogType.STEP, Messages.Step_DeleteFile(res.path, ResultValue.Running));

            for (int i = 1; i <= varglobal.maxAttempts; i++)
            {
                try
                {
                    // DeleteFolder passes false for files it has just listed, which saves one
                    // Exists round trip per file.
                    if (search)
                    {
                        Outcome resSearch = this.Exists(res.path, res.type);
                        // An Error outcome from Exists spends one attempt without calling
                        // CatchError or waiting.
                        if (resSearch == Outcome.Error)
                            continue;
                        // A resource that does not exist needs no deletion, and that counts as
                        // success.
                        if (resSearch == Outcome.Negative)
                            return true;
                    }

                    this._DeleteFile(res);
                    SingleTaskManager.WriteLog(clientName, LogType.INFO, Messages.Step_DeleteFile(res.path, true));
                    // The entry is dropped from Utils only after _DeleteFile returns without
                    // throwing, so the store never loses a resource that is still remote.
                    Utils.Remove(res.path, res.type, true, false);
                    return true;
                }
                catch (Exception ex)
                {
                    // The resource was already deleted
                    if (ExceptionMessages.CheckMessage(ex.Message, ExceptionMessages.notFound))
                        return true;
                    // notFound errors never get here; every other error is left to CatchError's
                    // retry rules.
                    this.CatchError(ex, ref i, MethodName.DeleteFile, res.path);
                }
            }
            // Logged only after every attempt failed or CatchError ended the loop early.
            SingleTaskManager.WriteLog(clientName, LogType.ERROR, Messages.Step_DeleteFile(res.path, false, varglobal.maxAttempts, "See logs"));
            return false;
        }

        /// <summary>
        /// Deletes a folder bottom-up. It first walks the whole subtree, deleting files as they are
        /// met and expanding folders in place. It then deletes the collected subfolders, deepest
        /// first, and finally the folder itself. Any exception restarts the attempt with a fresh
        /// listing, so work done by a failed attempt is not repeated.
        /// </summary>
        public bool DeleteFolder(FileFolderEntity res, bool search = true)
        {
            SingleTaskManager.WriteLog(clientName, LogType.STEP, Messages.Step_DeleteFolder(res.path, ResultValue.Running));

            for (int i = 1; i <= varglobal.maxAttempts; i++)
            {
                try
                {
                    if (varglobal.ABORT)
                        return false;

                    if (search)
                    {
                        Outcome resSearch = this.Exists(res.path, res.type);
                        if (resSearch == Outcome.Error)
                            continue;
                        if (resSearch == Outcome.Negative)
                            return true;
                    }

                    // checkInUtils true lists through CollectResources and then reads the children
                    // back from Utils.
                    List<FileFolderEntity> children = GetChildren(res, true, null);

                    bool deletedAll = true;
                    // count is refreshed in the finally block, so the folders' children appended
                    // with AddRange extend the loop while it runs.
                    int count  = children.Count;
                    List<FileFolderEntity> currentChildren = new List<FileFolderEntity>();
                    // Example: children [f1, D1], where D1 holds [f2, D2]. At j=0, f1 is deleted
                    // and removed, giving [D1]. At j=0, D1 expands to [D1, f2, D2]. At j=1, f2 is
                    // deleted, giving [D1, D2]. At j=1, D2 adds nothing. The list ends with only
                    // folders, from every level.
                    for (int j = 0; j < count; j++)
                    {
                        try
                        {
                            FileFolderEntity c = children[j];

                            if (c.IsAFile())
                            {
                                // Removing the file and stepping j back lets the item that shifted
                                // into slot j be examined next. The continue still runs the
                                // finally block.
                                deletedAll = DeleteFile(children[j], false);
                                children.RemoveAt(j);
                                j--;
                                continue;
                            }

                            children.AddRange(this.GetChildren(c, true, null));
                        }
                        finally
                        {
                            count = children.Count;
                            // A UTC "LastWrite" timestamp in yyyyMMddHHmmss format is written to
                            // the status file after each item, even when that item threw.
                            StatusIniFile.WriteStatus("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        }
                    }

                    // Longer paths come first, so "A/B/C" is deleted before "A/B" and no folder is
                    // removed while a listed subfolder of it remains.
                    children = children.OrderByDescending(r => r.path.Length).ToList();
                    count = children.Count();
                    // Each success removes slot j and steps back, so the loop always deletes the
                    // current head. A throw leaves the loop through the outer catch, and the next
                    // attempt re-lists from the start.
                    for (int j = 0; j < count; j++)
                    {
                        try
                        {
                            _DeleteFolder(children[j]);
                            SingleTaskManager.WriteLog(clientName, LogType.INFO, Messages.Step_DeleteFolder(children[j].path, true));
                            Utils.Remove(children[j].path, children[j].type, true, true);
                            children.RemoveAt(j);
                            j--;
                            count = children.Count();
                        }
                        finally
                        {
                            StatusIniFile.WriteStatus("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        }
                    }

                    // The requested folder goes last, once everything listed under it has been
                    // removed.
                    _DeleteFolder(res);
                    SingleTaskManager.WriteLog(clientName, LogType.INFO, Messages.Step_DeleteFolder(res.path, true));
                    Utils.Remove(res.path, res.type, true, true);
                    return true;
                }
                catch (Exception ex)
                {
                    // The resource was already deleted
                    if (ExceptionMessages.CheckMessage(ex.Message, ExceptionMessages.notFound) || ex.HResult == -2147024893)
                    {
                        // A notFound message, or the specific HResult checked above, is taken to
                        // mean the folder is already gone. The folder is logged as deleted and
                        // dropped from Utils.
                        SingleTaskManager.WriteLog(clientName, LogType.INFO, Messages.Step_DeleteFolder(res.path, true));
                        Utils.Remove(res.path, res.type, true, true);
                        return true;
                    }
                    this.CatchError(ex, ref i, MethodName.DeleteFolder, res.path);
                }
            }

            // Unlike DeleteFile, no final error line is logged when the attempts run out.
            return false;
        }
        #endregion // Delete Methods


        /// <summary>
        /// A destination that PathManager.Check would rewrite is sent through _DownloadTooLongPath,
        /// which downloads to a short temporary path first. Other destinations go straight to the
        /// subclass. A false result simply starts the next attempt.
        /// </summary>
        public bool Download(FileFolderEntity sourceRes, string destinationPath)
        {
            for (int i = 1; i <= varglobal.maxAttempts; i++)
            {
                try
                {
                    if (varglobal.ABORT)
                        return false;

                    bool DoIt;
                    if (destinationPath != PathManager.Check(destinationPath))
                        DoIt = this._DownloadTooLongPath(sourceRes, destinationPath);
                    else
                        DoIt = this._Download(sourceRes, destinationPath);

                    if (DoIt)
                        return DoIt;
                }
                catch (Exception ex)
                {
                    this.CatchError(ex, ref i, MethodName.DownloadFile, sourceRes.path);
                    // For the specific HResult, or a "Cannot open/write file" message, the code
                    // first polls for the file in case it was written anyway. Failing that, it
                    // reroutes through the temporary path. The tempFolder guard stops
                    // _DownloadTooLongPath, which itself calls Download, from recursing into
                    // itself.
                    if (ex.HResult == -2147467261 || ex.singleLineMessage().Contains("Cannot open/write file"))
                        if (this._CheckDownloadedLongPath(destinationPath))
                            return true;
                        else if (!destinationPath.StartsWith(varglobal.tempFolder))
                            return this._DownloadTooLongPath(sourceRes, destinationPath);
                    // All other exceptions fall through to the next attempt, after whatever
                    // waiting CatchError has done.
                    continue;
                }
            }

            return false;
        }

        /// <summary>
        /// Downloads to a fresh GUID-named file in varglobal.tempFolder, then copies it to the
        /// Check-adjusted long path and deletes the temporary copy. Returns false if the download
        /// fails or every copy attempt fails.
        /// </summary>
        private bool _DownloadTooLongPath(FileFolderEntity remoteRes, string tooLongLocalPath)
        {
            string shortTempPath = PathManager.Combine(varglobal.tempFolder, Guid.NewGuid().ToString());
            string fixedTooLongPath = PathManager.Check(tooLongLocalPath);

            if (!Directory.Exists(varglobal.tempFolder))
                Directory.CreateDirectory(varglobal.tempFolder);
                
            // Stale copies are removed first, because File.Copy without the overwrite flag throws
            // when the destination already exists.
            if (File.Exists(fixedTooLongPath))
                File.Delete(fixedTooLongPath);
            if (File.Exists(shortTempPath))
                File.Delete(shortTempPath);

            // This goes through the public Download, so the temporary download gets its own full
            // retry loop.
            bool downloaded = this.Download(remoteRes, shortTempPath);
            Utils.Wait(1000);
            if (!downloaded)
                return false;

            for (int i = 1; i <= varglobal.maxAttempts; i++)
            {
                try
                {
                    // The parent directory is created under its adjusted path before copying.
                    // CreateDirectory does nothing if it already exists.
                    Directory.CreateDirectory(PathManager.Check(PathManager.GetParent(tooLongLocalPath)));
                    File.Copy(shortTempPath, fixedTooLongPath);
                    Utils.Wait(500);
                    File.Delete(shortTempPath);
                    return true;
                }
                catch (Exception ex)
                {
                    this.CatchError(ex, ref i, MethodName.DownloadFile, remoteRes.path);
                    // Returns false at the last attempt. If CatchError pushed i past the limit,
                    // the loop ends and the final return is reached instead.
                    if (i == varglobal.maxAttempts)
                        return false;
                    continue;
                }
            }

            return false;
        }

        /// <summary>
        /// Polls up to 10 times, 2 seconds apart (about 20 seconds at most), for the file under
        /// either its adjusted or its raw path. It returns false early on abort.
        /// </summary>
        private bool _CheckDownloadedLongPath(string longPath)
        {
            for (int i = 0; i < 10; i++)
            {
                if (varglobal.ABORT)
                    return false;

                if (File.Exists(PathManager.Check(longPath)))
                    return true;
                if (File.Exists(longPath))
                    return true;
                Utils.Wait(2000);
            }
            return false;
        }

        /// <summary>
        /// Answers by listing the parent folder into Utils and then checking Utils for the path.
        /// The cast maps true to the Outcome with value 1 and false to value 0. Error means abort
        /// or exhausted attempts, which callers such as CreateFile treat as "try again".
        /// </summary>
        public virtual Outcome Exists(string path, FileFolderEntityType type)
        {
            SingleTaskManager.WriteLog(clientName, LogType.INFO, Messages.Step_SearchResource(path, type,ResultValue.Running));

            for (int i = 1; i <= varglobal.maxAttempts; i++)
            {
                try
                {
                    if (varglobal.ABORT)
                        return Outcome.Error;

                    string pathParent = PathManager.GetParent(path);
                    FileFolderEntityType parentType = FileFolderEntityTypeManager.GetParentType(pathParent, GetPlatformType());

                    CollectResources(pathParent, parentType, collectInParentIfPathNotExists: true, processFileFunc: null);
                    return (Outcome)(Utils.Exists(path, type)?1:0);
                }
                catch (Exception ex)
                {
                    // The log category is picked from the enum name: any type whose name ends in
                    // "File" is logged as a file search.
                    this.CatchError(ex, ref i, (type.ToString().EndsWith("File")? MethodName.SearchFile:MethodName.SearchFolder), path);
                    continue;
                }
            }
            return Outcome.Error;
        }

        /// <summary>
        /// With checkInUtils false, the subclass lists res directly and Utils is bypassed. With
        /// true, the listing is collected into Utils and the children are read back from there.
        /// Abort or exhausted attempts give an empty list, so callers cannot tell "no children"
        /// apart from failure. The work runs inside Utils.CreateWaitingTimer_List under the given
        /// label.
        /// </summary>
        public virtual List<FileFolderEntity> GetChildren(FileFolderEntity res, bool checkInUtils, Action<FileFolderEntity> processFileFunc)
        {
            var result = Utils.CreateWaitingTimer_List<FileFolderEntity>(
                () =>
                {
                    for (int i = 1; i <= varglobal.maxAttempts; i++)
                    {
                        try
                        {
                            if (varglobal.ABORT)
                                return new List<FileFolderEntity>();

                            if (!checkInUtils)
                                return _CollectResources(res, processFileFunc);

                            CollectResources(res.path, res.type, collectInParentIfPathNotExists: true, processFileFunc: processFileFunc);
                            List<FileFolderEntity> children = Utils.GetChildren(res.path, res.type);
                            return children;
                        }
                        catch (Exception ex)
                        {
                            this.CatchError(ex, ref i, MethodName.GetResources, res == null? "" : res.path);
                        }
                    }

                    SingleTaskManager.WriteLog(clientName, LogType.WARNING,
                        $"Impossible to retrieve children of \"{res.path}\" ({res.type})");
                    return new List<FileFolderEntity>();
                }, 
                Utils.GetOrigin(), "Retriving items from " + res.path, "BackupManager", false);
            return result.ToList();
        }

        /// <summary>
        /// Answers from Utils when possible. Otherwise it lists the parent folder and queries Utils
        /// again, so a null after that means the resource is absent from its parent's listing.
        /// Abort and exhausted attempts also return null.
        /// </summary>
        public virtual FileFolderEntity GetResource(string path, FileFolderEntityType type)
        {
            SingleTaskManager.WriteLog(clientName, LogType.STEP, Messages.Step_GetResource(path, ResultValue.Running));

            for (int i = 1; i <= varglobal.maxAttempts; i++)
            {
                try
                {
                    if (varglobal.ABORT)
                        return null;

                    FileFolderEntity res = Utils.Get(path, type);
                    if (res != null)
                        return res;

                    string pathParent = PathManager.GetParent(path);
                    FileFolderEntityType parentType = FileFolderEntityTypeManager.GetParentType(pathParent, GetPlatformType());

                    CollectResources(pathParent, parentType, false, null);
                    return Utils.Get(path, type);
                }
                catch (Exception ex)
                {
                    this.CatchError(ex, ref i, (type.ToString().EndsWith("File") ? MethodName.SearchFile : MethodName.SearchFolder), path);
                    continue;
                }
            }
            return null;
        }


        /// <summary>
        /// Goes through GetResource, so an unknown parent can trigger a remote listing, unlike
        /// _GetParentEntityFromPath.
        /// </summary>
        public FileFolderEntity GetParent(string childPath, FileFolderEntityType childType)
        {
            string parentPath = PathManager.GetParent(childPath);
            FileFolderEntityType partentType = FileFolderEntityTypeManager.GetParentType(parentPath, this.GetPlatformType());
            FileFolderEntity parent = this.GetResource(parentPath, partentType);
            return parent;
        }


        /// <summary>
        /// The base version has no content to return and gives an empty array. Subclasses can
        /// override it.
        /// </summary>
        public virtual Byte[] GetBytes(string path)
            => Array.Empty<Byte>();
    


        #region Collect Resources Structure
        /// <summary>
        /// Reads only from Utils and never lists remotely, so it returns null for a parent that has
        /// not been collected yet.
        /// </summary>
        protected FileFolderEntity _GetParentEntityFromPath(string path, FileFolderEntityType type)
        {
            string pathParent = PathManager.GetParent(path);

            FileFolderEntityType parentType = FileFolderEntityTypeManager.GetParentType(pathParent, this.GetPlatformType());
            FileFolderEntity parent = Utils.Get(pathParent, parentType);

            return parent;
        }

        /// <summary>
        /// Fills Utils with the listing for path, skipping work already done. Files are never
        /// listed. The root counts as done once it has any children in Utils, and any other path
        /// counts as done once it is in Utils. For non-FN_Folder types missing from Utils, it walks
        /// the path's ancestors and lists each missing level from the closest known one.
        /// </summary>
        public void CollectResources(string path, FileFolderEntityType type, bool collectInParentIfPathNotExists, Action<FileFolderEntity> processFileFunc)
        {
            if (varglobal.ABORT)
                return;

            /** Check if "path" was retrieved **/
            if (type.IsAFile())     // is a file, do not retrieve
                return;
            if (path == "" && Utils.GetChildren("", FileFolderEntityType.FN_Folder).Count > 0)       //The root was already retrieved
                return;
            if (path != "" && Utils.Exists(path, type)) //The folder has been retrieved
                return;

            FileFolderEntity res = Utils.Get(path, type);
            if (res == null && type != FileFolderEntityType.FN_Folder)
            {
                // Find the closest parent of the file, then retrieve to this point
                IEnumerable<string> paths = PathManager.GetAllPaths(path, GetPlatformType());

                // The walk starts from the OneDrive root for OneDriveManager and from the
                // SharePoint root for any other subclass.
                FileFolderEntity closest = this is OneDriveManager ? FileFolderEntity.GetOneDriveRoot() : FileFolderEntity.GetSharePointRoot();
                // Example "A/B/C" with only A known: closest becomes A. B is missing, so A is
                // listed and B is read back. C is missing, so B is listed and C is read back. The
                // final listing then covers the deepest known level.
                foreach (string p in paths)
                {
                    res = Utils.Get(p, FileFolderEntityTypeManager.GetParentType(p, this.GetPlatformType()));
                    if (res != null)
                        closest = res;
                    else
                    {
                        CollectResource(closest, processFileFunc);
                        res = Utils.Get(p, FileFolderEntityTypeManager.GetParentType(p, GetPlatformType()));
                        // A level still missing after its parent was listed cannot be reached, so
                        // the walk stops quietly.
                        if (res == null)
                            return;
                        closest = res;
                    }
                }
                CollectResource(closest, processFileFunc);
                return;
            }

            // An FN_Folder missing from Utils gets a local folder entity built at the path and the
            // current time, only so that it can be listed.
            if (res == null && type == FileFolderEntityType.FN_Folder)
                res = FileFolderEntity.GetLocalFolder(path, DateTime.Now);

            CollectResource(res, processFileFunc);
        }

        /// <summary>
        /// Retries _CollectResources until it completes without throwing, stopping on abort or on a
        /// "not found" error. The returned list is discarded here.
        /// </summary>
        private void CollectResource(
            FileFolderEntity res, Action<FileFolderEntity> processFileFunc)
        {
            for (int i = 1; i <= varglobal.maxAttempts; i++)
            {
                try
                {
                    if (varglobal.ABORT)
                        break;

                    SingleTaskManager.WriteLog(clientName, LogType.STEP, Messages.Step_GetItems(res.path == "" ? "root" : res.path, ResultValue.Running));
                    _CollectResources(res, processFileFunc);
                }
                catch (Exception ex)
                {
                    // The message is lowercased before the notFound check, unlike the other
                    // CheckMessage calls in this class.
                    if (ExceptionMessages.CheckMessage(ex.Message.ToLower(), ExceptionMessages.notFound))
                        break;

                    CatchError(ex, ref i, MethodName.GetResources, res.path);
                    // This parse failure gets 2 extra seconds of waiting on top of anything
                    // CatchError did.
                    if (ex.logMessage().Contains("Unable to parse the response error from the received data"))
                    {
                        Utils.Wait(2000);
                    }
                    continue;
                }
                break;
            }
        }
        #endregion // Collect Resources Structure


        #region Error Handling
        /// <summary>
        /// Callers run "for (i = 1; i &lt;= maxAttempts; i++)" and pass i by ref, so setting
        /// attempt to maxAttempts+1 ends their loop, setting it to 1 makes the next pass attempt 2,
        /// and decrementing it repeats the same attempt. Messages that match no case leave attempt
        /// unchanged, and the caller retries at once.
        /// </summary>
        public void CatchError(Exception ex, ref int attempt, MethodName method, string path)
        {

            string briefMessage = ex.logMessage();
            // Library messages are normalised so that later substring checks match regardless of
            // the namespace prefix.
            briefMessage = briefMessage.Replace("nsoftware.CloudStorage", "CloudStorage"); //The dlls were updated and some messages change

            // With collectErrors on, a failure in the last attempt is recorded as a failed path.
            if (attempt == varglobal.maxAttempts && varglobal.collectErrors) //In the last attempt the backup fails
                StatusIniFile.AddFailedFile(path, ex.singleLineMessage());

            switch (method)
            {
                case MethodName.Authentication:
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, Messages.Authentication_Failed(attempt, briefMessage));
                    break;
                case MethodName.CreateFile:
                case MethodName.DownloadFile:
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, Messages.Step_CreateFile(path, ResultValue.Error, null, null, attempt, briefMessage));
                    // Create and download failures are recorded as failed paths on every attempt,
                    // not only the last.
                    StatusIniFile.AddFailedFile(path, ex.singleLineMessage());
                    break;
                case MethodName.CreateFolder:
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, Messages.Step_CreateFolder(path, ResultValue.Error, attempt, briefMessage));
                    break;
                case MethodName.SearchFile:
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, Messages.Step_SearchFile(path, ResultValue.Error, attempt, briefMessage));
                    break;
                case MethodName.SearchFolder:
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, Messages.Step_SearchFolder(path, ResultValue.Error, attempt, briefMessage));
                    break;
                case MethodName.DeleteFile:
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, Messages.Step_DeleteFile(path, ResultValue.Error, attempt, briefMessage));
                    break;
                case MethodName.DeleteFolder:
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, Messages.Step_DeleteFolder(path, ResultValue.Error, attempt, briefMessage));
                    break;
                case MethodName.GetChildren:
                case MethodName.GetResources:
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, Messages.Step_GetItems(path, ResultValue.Error, attempt, briefMessage));
                    break;
                case MethodName.CheckSpace:
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, Messages.CheckSpace_Failed(attempt, briefMessage));
                    break;
                case MethodName.ListSites:
                    SingleTaskManager.WriteLog(clientName, LogType.ERROR, briefMessage);
                    break;
                default:
                    break;
            }
            

            // Authentication failures rebuild the client on any attempt. Timeouts, or messages
            // containing the given numeric code, rebuild it only on attempt 2.
            if (ExceptionMessages.CheckMessage(briefMessage, ExceptionMessages.failedAuth)
                || ((briefMessage.Contains("Timeout") || briefMessage.Contains("-2146233079")) && attempt == 2))  //Recreate Drive
            {
                if (this is OneDriveManager)
                {

                    // A new OneDrive client is requested for the current account and drive. Only
                    // on success is the old client disposed and replaced, and its events
                    // re-attached.
                    var onedrive = varglobal.loginManager.GetNewOneDrive(StatusIniFile.PROGRESS_CurrentAccount, StatusIniFile.PROGRESS_CurrentDrive.Id);
                    if (onedrive != null)
                    {
                        (this as OneDriveManager).onedrive.Dispose();
                        (this as OneDriveManager).onedrive = onedrive;
                        (this as OneDriveManager)._setEvents();
                        // Resetting to 1 gives the fresh client the remaining attempts starting
                        // from attempt 2.
                        attempt = 1;
                        StatusIniFile.AddFailedFile(path, "");
                    }
                    else
                    {
                        StatusIniFile.WriteStatus("ERRORS_REASONS", path, "It was not possible to recreate an instance of  " + this.GetName());
                        // With no replacement client, retrying is pointless, so the caller's loop
                        // is ended.
                        attempt = varglobal.maxAttempts + 1;
                    }
                    return;
                }

                if (this is SharePointManager)
                {
                    // The account id is read with a null-conditional, so a missing current account
                    // passes null.
                    var sp = varglobal.loginManager.GetNewSharePoint(StatusIniFile.PROGRESS_CurrentAccount?.Id);
                    if (sp != null)
                    {
                        (this as SharePointManager).sp.Dispose();
                        (this as SharePointManager).sp = sp;
                        (this as SharePointManager)._setEvents();
                        attempt = 1;
                        StatusIniFile.AddFailedFile(path, "");
                    }
                    else
                    {
                        attempt = varglobal.maxAttempts + 1;
                        StatusIniFile.WriteStatus("ERRORS_REASONS", path, "It was not possible to recreate an instance of  " + this.GetName());
                    }
                    return;
                }

                // The Graph client is rebuilt from a certificate-based token sent as a Bearer
                // header. attempt is left unchanged, so the caller simply continues counting.
                if (this is GraphManager)
                {
                    var newToken = varglobal.loginManager.GetTokenWithCertificate(forGraph: true);
                    var newHttpClient = new System.Net.Http.HttpClient();
                    newHttpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + newToken);
                    (this as GraphManager).graph = new Microsoft.Graph.GraphServiceClient(newHttpClient);
                    return;
                }
            }


            // Throttling handling: it stops on the last attempt, waits a fixed 15 seconds for
            // "Busy" messages, and otherwise waits retryAfterSeconds.
            if (ExceptionMessages.CheckMessage(briefMessage, ExceptionMessages.concurrentOperation))
            {
                if (attempt == varglobal.maxAttempts)        //Do not wait in the last attempt
                {
                    attempt = varglobal.maxAttempts + 1;
                    StatusIniFile.AddFailedFile(path, "Throttling - Limit of attempts reached");
                    return;
                }
                else if (briefMessage.Contains("Busy"))
                {
                    SingleTaskManager.WriteLog(clientName, LogType.WARNING, @"Throttling : I wait 15 seconds ...");
                    Utils.Wait(15 * 1000);
                    return;
                }
                else
                {
                    int secondsToWait = this.retryAfterSeconds;
                    SingleTaskManager.WriteLog(clientName, LogType.WARNING, $@"Throttling : I wait {secondsToWait} seconds ...");
                    // Logs progress once per second, for example "Throttling : 3/10" with the
                    // default of 10.
                    for (int seconds = 1; seconds <= secondsToWait; seconds++)
                    {
                        SingleTaskManager.WriteLog(clientName, LogType.INFO, $@"Throttling : {seconds}/{secondsToWait}");
                        Utils.Wait(1000);
                    }
                    return;
                }
            }


            // Lost connectivity waits 5 seconds per attempt. On the last attempt it stops and
            // records "No connection", but only for non-empty paths.
            if (ExceptionMessages.CheckMessage(briefMessage, ExceptionMessages.noConnection))
            {
                if (attempt == varglobal.maxAttempts)       //Do not wait in the last attempt
                {
                    attempt = varglobal.maxAttempts + 1;
                    if (!path.IsNullOrEmpty())
                        StatusIniFile.AddFailedFile(path, "No connection");
                    return;
                }
                Utils.Wait(5000);
                return;
            }


            // A local write failure will not go away by retrying, so the loop is ended.
            if (briefMessage.Contains("Cannot write file"))
            {
                attempt = varglobal.maxAttempts + 1;        // No Retry
                return;
            }

            // Caps "could not be found" errors at two tries, with a one-second wait after the
            // first.
            if (briefMessage.Contains("The resource could not be found"))
            {
                if (attempt == 2)       //No 3 attempts
                {
                    attempt = varglobal.maxAttempts + 1;
                    return;
                }
                Utils.Wait(1000);
                return;
            }

            // Throwing from inside the caller's catch block leaves its retry loop entirely, so the
            // abort reaches the caller's caller.
            if (briefMessage.Contains("ABORT"))
            {
                StatusIniFile.AddFailedFile(path, "Abort");
                throw new Exception("ABORT");
            }

            // Memory pressure does not use up an attempt: the counter is stepped back after a
            // 10-second wait.
            if (ex.IsOutOfMemory())
            {
                SingleTaskManager.WriteLog(clientName, LogType.WARNING, "There are too many elements in the queue. I am waiting for it to empty out a bit, I wait 10 seconds");
                Utils.Wait(10000);
                attempt -= 1;     //Retry an attempt
                return;
            }

            // Both the message text and the HResult must match. The global INSUFFICIENT_SPACE flag
            // is then set, and retries stop.
            if (briefMessage.Contains_OR(new[] {
                    "in System.IO.__Error.WinIOError(Int32 errorCode, String maybeFullPath)",
                    "There is not enough space on the disk"})
                    && ex.HResult == -2147024784)
            {
                varglobal.INSUFFICIENT_SPACE = true;
                attempt = varglobal.maxAttempts + 1;     //No retry
                return;
            }


            // Credential-package and malware errors are final, so no retry is made.
            if (briefMessage.Contains_OR(new[] {
                    "Could not acquire security credentials: The requested security package does not exist",
                    "malwareDetected"}))
            {
                attempt = varglobal.maxAttempts + 1;     //No retry
                return;
            }

        }
        #endregion


        #region Throttling Handling
        /// <summary>
        /// Example: "{\"retryAfterSeconds\":30}" splits into ["retryAfterSeconds", "30"] and yields
        /// 30. "Retry-After: 5" yields ["Retry-After", "5"] and 5. When both keys occur,
        /// retryAfterSeconds wins. Text with neither key leaves the current value unchanged.
        /// </summary>
        protected void _setRetryAfter(string strFromLog)
        {
            if (!strFromLog.Contains("retryAfterSeconds") && !strFromLog.Contains("Retry-After"))
                return;

            try
            {
                List<string> split =
                    strFromLog
                        .Split(new[] { "{", "}", "\"", ":", "," }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim())
                        .ToList();

                int retryAfterIndex = split.IndexOf(strFromLog.Contains("retryAfterSeconds") ? "retryAfterSeconds" : "Retry-After");
                string strRetryAfter = split[retryAfterIndex + 1];
                this.retryAfterSeconds = int.Parse(strRetryAfter);
            }
            catch (Exception)
            {
                SingleTaskManager.WriteLog(clientName, LogType.WARNING, "Error reading 'Retry-After' or 'retryAfterSeconds'");
                // Any split or parse failure falls back to 15 seconds, not to the previous value.
                this.retryAfterSeconds = 15;
            }
        }
  
        /// <summary>
        /// Microsoft Graph throws an exception that contains the header value using
        /// messages like "Retry-After: 5" or "Retry-After: 2025-09-02T17:27:51Z" somewhere.
        /// <para>
        /// This method extracts the header value and try to returns the value
        /// in seconds.
        /// Otherwise, it returns the default value of this.retryAfterSeconds.
        /// </para>
        /// </summary>
        protected int _getRetryAfter(Exception ex)
        {
            int defaultValue = this.retryAfterSeconds;
            if (ex is null)
                return defaultValue;

            // A non-negative integer is taken as seconds. Otherwise the value is parsed as a date
            // in UTC, and the delay is its distance from now, rounded up: 4.2 seconds ahead gives
            // 5, and a past date gives 0.
            static int? TryParseRetryAfter(System.Collections.Generic.IEnumerable<string> values)
            {
                string first = values?.FirstOrDefault()?.Trim();
                if (string.IsNullOrEmpty(first))
                    return null;

                // Can be in format "Retry-After: 5"
                if (int.TryParse(first, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int delta))
                    if (delta >= 0)
                        return delta; // seconds

                // Can be in format "Retry-After: 2015-10-21T01:59:59Z" or RFC-850 (server-specific)
                if (DateTimeOffset.TryParse(
                        first,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                        out var dto))
                {
                    var delay = dto - DateTimeOffset.UtcNow;
                    int secs = (int)Math.Ceiling(delay.TotalSeconds);
                    return secs >= 0 ? secs : 0; // if it's in the past or now return 0
                }

                return null; // format not recognized
            }

            // Depth-first search over the exception tree. The first ApiException with a parsable
            // Retry-After header wins, and the result is returned without being stored in
            // retryAfterSeconds.
            var stack = new Stack<Exception>();
            stack.Push(ex);

            while (stack.Count > 0)
            {
                var current = stack.Pop();

                if (current is Microsoft.Kiota.Abstractions.ApiException api &&
                    api.ResponseHeaders != null &&
                    api.ResponseHeaders.TryGetValue("Retry-After", out var values))
                {
                    var secs = TryParseRetryAfter(values);
                    if (secs.HasValue)
                        return secs.Value;
                }

                // AggregateException: explore child exceptions
                if (current is AggregateException agg)
                {
                    // Flatten unwraps nested AggregateExceptions. Because InnerException is pushed
                    // after these, it is popped and examined first.
                    foreach (var inner in agg.Flatten().InnerExceptions)
                        if (inner is not null)
                            stack.Push(inner);
                }

                // Standard InnerException
                if (current.InnerException is not null)
                    stack.Push(current.InnerException);
            }

            // No exception in the tree carried a usable header.
            return defaultValue;
        }
        #endregion
    }
}
