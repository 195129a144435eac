/*
 * Wraps each platform's file operations (create, delete, download, listing) in retry loops with
 * abort checks and logging, and keeps a shared entry store, reached through Utils, in step with
 * the remote side. Existence checks and lookups first fill that store by listing the parent folder
 * through CollectResources, then answer from the store. Subclasses supply the underscore-prefixed
 * abstract operations. Exceptions that are not handled inline go to CatchError, which logs them
 * and may renew the client login, wait out throttling, or push the attempt counter past
 * varglobal.maxAttempts to end the caller's loop. CreateFile relies on CreateFolder and
 * GetResource for the parent, and DeleteFolder gathers all descendants through GetChildren before
 * deleting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Dorletia.OnedriveModule.Registers;

namespace Dorletia.OnedriveModule.Managers.PlatformManagers;

/// <summary>
/// Each public operation runs its own for loop over attempts, and CatchError receives the loop
/// counter by reference. It can therefore repeat an attempt (attempt--) or end the loop early
/// (attempt set above the maximum).
/// </summary>
public abstract class APlatformManager
{
    protected ProgressEntity progress;

    protected int nTask;
    /// <summary>
    /// Seconds that CatchError sleeps after a concurrent-operation error. With the default of 30 it
    /// sleeps 30000 ms.
    /// </summary>
    protected int retryAfterSeconds = 30;
    /// <summary>
    /// Returns an id for the created item, or null. CreateFile treats null as a failed attempt and
    /// loops again without sleeping.
    /// </summary>
    protected abstract string _CreateFile(string path, FileFolderEntityType type, byte[] bytes);
    protected abstract bool _CreateFolder(string path, FileFolderEntityType type);
    protected abstract void _DeleteFile(FileFolderEntity res);
    protected abstract void _DeleteFolder(FileFolderEntity res);
    protected abstract void _Download(FileFolderEntity sourceRes, string destinationPath);
    public abstract string GetName();
    public abstract PlatformType GetPlatformType();
    protected abstract void _CollectResources(FileFolderEntity res);

    #region Public

    /// <summary>
    /// Returns true when the item is created and also when it already exists, logging a warning in
    /// that case. It returns false when the parent folder cannot be created or resolved, or when
    /// every attempt fails.
    /// </summary>
    public bool CreateFile(string path, FileFolderEntityType type, byte[] bytes)
    {
        Utils.CheckAbort();
        Utils.WriteLog(LogType.STEP, GetName(), Messages.Step_CreateFile(path));
        for (var attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
            try
            {
                // Error means Exists used up its own retries. This loop sleeps one second and
                // spends one of its own attempts before trying again.
                var outcome = Exists(path, type);
                if (outcome == Outcome.Error)
                {
                    Thread.Sleep(1000);
                    continue;
                }

                if (outcome == Outcome.Positive)
                {
                    Utils.WriteLog(LogType.WARNING, GetName(), Messages.CreateFile_Failed(path, Messages.File_AlreadyExists(path)));
                    return true;
                }

                // The parent folder must exist and be resolvable to an entity before the platform
                // call, so it is created on demand first.
                var parentPath = PathManager.GetParent(path);
                var parentType = FileFolderEntityTypeManager.GetParentType(parentPath, GetPlatformType());
                var createFolder = CreateFolder(parentPath, parentType);
                if (!createFolder)
                    return false;

                var parentRes = GetResource(parentPath, parentType);
                if (parentRes == null)
                    return false;

                var ids = parentRes.ids;

                var id = _CreateFile(path, type, bytes);
                if (id != null)
                {
                    Utils.WriteLog(LogType.INFO, GetName(), Messages.CreateFile_Complete(path));
                    ids = ids.Append(id).ToList();
                    // Only files are added to the local store, using the byte count and the
                    // current time. Folders created this way are not added here.
                    if (type == FileFolderEntityType.FN_File)
                        Utils.Add(FileFolderEntity.GetLocalFile(path, bytes.Length, DateTime.Now));
                    return true;
                }
            }
            catch (Exception e)
            {
                // An "already exists" error counts as success, for example when the item appeared
                // between the existence check and the create call.
                if (ExceptionMessages.CheckMessage(e.Message, ExceptionMessages.alreadyExists)) return true;
                CatchError(e, ref attempt, MethodName.CreateFile, path);
            }

        return false;
    }

    /// <summary>
    /// Existence is checked once, before the loop, and Error returns false without retrying. Inside
    /// the loop only exceptions cause a retry: a false result from _CreateFolder is returned as it
    /// is.
    /// </summary>
    public bool CreateFolder(string path, FileFolderEntityType type)
    {
        Utils.CheckAbort();
        var outcome = Exists(path, type);
        if (outcome == Outcome.Error) return false;
        if (outcome == Outcome.Positive) return true;

        Utils.WriteLog(LogType.STEP, GetName(), Messages.Step_CreateFolder(path));
        for (var attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
            try
            {
                return _CreateFolder(path, type);
            }
            catch (Exception e)
            {
                if (ExceptionMessages.CheckMessage(e.Message, ExceptionMessages.alreadyExists)) return true;
                CatchError(e, ref attempt, MethodName.CreateFolder, path);
            }

        return false;
    }

    #region Delete

    /// <summary>
    /// Deleting is idempotent: an entry that is missing remotely, or a not-found exception, both
    /// count as success.
    /// </summary>
    public bool DeleteFile(FileFolderEntity res)
    {
        Utils.CheckAbort();
        Utils.WriteLog(LogType.STEP, GetName(), Messages.Step_DeleteFile(res.path));
        for (var attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
            try
            {
                var outcome = Exists(res.path, res.type);
                if (outcome == Outcome.Error)
                {
                    // search error: retry.
                    Thread.Sleep(1000);
                    continue;
                }

                if (outcome == Outcome.Negative)
                    return true; // the file doesn't exist.

                _DeleteFile(res);
                Utils.WriteLog(LogType.INFO, GetName(), Messages.DeleteFile_Complete(res.path));
                // The entry is removed from the store only after the remote delete returned
                // without throwing.
                Utils.Remove(res.path, res.type, true, false);
                return true;
            }
            catch (Exception e)
            {
                if (ExceptionMessages.CheckMessage(e.Message, ExceptionMessages.notFound))
                    return true; // the file doesn't exist.
                CatchError(e, ref attempt, MethodName.DeleteFile, res.path);
            }

        return false;
    }

    /// <summary>
    /// Deletes the folder's whole subtree from the bottom up, then the folder itself, keeping the
    /// store in step after each removal.
    /// </summary>
    public bool DeleteFolder(FileFolderEntity res)
    {
        Utils.CheckAbort();
        Utils.WriteLog(LogType.STEP, GetName(), Messages.Step_DeleteFolder(res.path));
        for (var attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
            try
            {
                var outcome = Exists(res.path, res.type);
                if (outcome == Outcome.Error)
                {
                    // search error: retry.
                    Thread.Sleep(1000);
                    continue;
                }

                if (outcome == Outcome.Negative)
                    return true; // the folder doesn't exist

                // eliminazione ricorsiva tramite database
                var resList = GetChildren(res);

                // aggiunta figli di sottocartelle
                var nfolders = resList.Count;
                // nfolders is refreshed after each AddRange, so subfolders appended during the
                // loop are expanded as well. Example: A holds folder B and file f, so the list is
                // [B, f]. At i=0, B adds g, giving [B, f, g] and nfolders 3, and the loop then
                // also visits g.
                for (var i = 0; i < nfolders; i++)
                {
                    var r = resList[i];
                    if (!r.IsAFile())
                    {
                        resList.AddRange(GetChildren(r));
                        nfolders = resList.Count;
                    }
                }

                // ordinamento in base alla profondità di ciascun figlio.
                resList = resList.OrderByDescending(r => r.path.Length).ToList();

                // eliminazione ricorsiva
                var n = resList.Count();
                // Sorting by descending path length puts each child before its parent, because a
                // child's path is its parent's path plus a suffix. Each branch removes the item
                // and steps i back, so index 0 is always the next item to delete. The result of
                // DeleteFile is not checked, and the item is dropped from the list either way.
                for (var i = 0; i < n; i++)
                    if (resList[i].IsAFile())
                    {
                        DeleteFile(resList[i]);
                        resList.RemoveAt(i);
                        i--;
                        n = resList.Count();
                    }
                    else
                    {
                        _DeleteFolder(resList[i]);
                        Utils.WriteLog(LogType.INFO, GetName(), Messages.DeleteFolder_Complete(resList[i].path));
                        Utils.Remove(resList[i].path, resList[i].type, true, true);
                        resList.RemoveAt(i);
                        i--;
                        n = resList.Count();
                    }

                while (resList.Any())
                    Thread.Sleep(500);

                // The folder itself is deleted last, once everything under it has been processed.
                _DeleteFolder(res);
                Utils.WriteLog(LogType.INFO, GetName(), Messages.DeleteFolder_Complete(res.path));
                Utils.Remove(res.path, res.type, true, true);
                return true;
            }
            catch (Exception e)
            {
                // A not-found message, or this specific HResult, is treated as the folder already
                // being gone.
                if (ExceptionMessages.CheckMessage(e.Message, ExceptionMessages.notFound) ||
                    e.HResult == -2147024893)
                    return true; // the file doesn't exist.
                CatchError(e, ref attempt, MethodName.DeleteFolder, res.path);
            }

        return false;
    }

    #endregion

    #region Download

    /// <summary>
    /// On this HResult, or on an "open/write file" message, it first waits for the file to appear
    /// in case it was written despite the error. If the file does not appear, it falls back to
    /// downloading through the temp folder.
    /// </summary>
    public bool Download(FileFolderEntity sourceRes, string destinationPath)
    {
        Utils.CheckAbort();
        Utils.WriteLog(LogType.STEP, GetName(), Messages.Step_Download(sourceRes.path));
        for (var attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
            try
            {
                _Download(sourceRes, destinationPath);
                Utils.WriteLog(LogType.INFO, GetName(), Messages.DownloadFile_Complete(sourceRes.path));
                return true;
            }
            catch (Exception e)
            {
                var msg = Utils.GetCompleteExceptionMessage(e);
                if (e.HResult == -2147467261 || msg.Contains("Cannot open/write file"))
                {
                    if (_CheckDownloadedLongPath(destinationPath))
                    {
                        Utils.WriteLog(LogType.INFO, GetName(), Messages.DownloadFile_Complete(sourceRes.path));
                        return true;
                    }

                    // When the destination is already under the temp folder, the fallback is
                    // skipped. This stops _DownloadTooLongPath, which itself calls Download with a
                    // temp path, from recursing.
                    if (!destinationPath.StartsWith(varglobal.tempFolder))
                        return _DownloadTooLongPath(sourceRes, destinationPath);
                }

                CatchError(e, ref attempt, MethodName.DownloadFile, sourceRes.path);
            }

        return false;
    }

    /// <summary>
    /// Downloads into varglobal.tempFolder under the last '/' segment of the remote path, then
    /// copies the file to the checked long path and deletes the temp copy. Example:
    /// "docs/a/report.pdf" goes first to tempFolder/report.pdf.
    /// </summary>
    private bool _DownloadTooLongPath(FileFolderEntity remoteRes, string tooLongLocalPath)
    {
        // scarica in una cartella temporanea locale se esiste la cartella per il ripristino
        var localFilePath = PathManager.Combine(varglobal.tempFolder, remoteRes.path.Split('/').Last());
        tooLongLocalPath = PathManager.Check(tooLongLocalPath);

        if (!Directory.Exists(varglobal.tempFolder)) Directory.CreateDirectory(varglobal.tempFolder);

        // The temp download goes through the normal retrying Download. If it fails, no copy is
        // attempted.
        var dwnRes = Download(remoteRes, localFilePath);
        Thread.Sleep(1000);
        if (!dwnRes) return false;

        for (var attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
            try
            {
                Directory.CreateDirectory(PathManager.GetParent(tooLongLocalPath));
                // File.Copy without overwrite throws when the target already exists, and that
                // exception is retried through CatchError like any other.
                File.Copy(localFilePath, tooLongLocalPath);
                Thread.Sleep(1000);
                File.Delete(localFilePath);
                return true;
            }
            catch (Exception e)
            {
                CatchError(e, ref attempt, MethodName.DownloadFile, remoteRes.path);
                // Returns false once the last attempt has failed. If CatchError moved attempt past
                // the maximum, the loop condition ends the loop instead.
                if (attempt == varglobal.maxAttempts)
                    return false;
            }

        return false;
    }
    
    /// <summary>
    /// Polls up to 10 times at 2-second intervals, so it waits about 20 seconds at most. Each time
    /// it checks both the PathManager.Check form of the path and the raw path.
    /// </summary>
    private bool _CheckDownloadedLongPath(string longPath)
    {
        for (var i = 0; i < 10; i++)
        {
            if (File.Exists(PathManager.Check(longPath))) return true;
            if (File.Exists(longPath)) return true;
            Thread.Sleep(2000);
        }

        return false;
    }

    #endregion

    #region Search

    /// <summary>
    /// Lists the parent folder into the store, then answers from the store. Error is returned only
    /// when every attempt threw, so a Negative result means the listing succeeded and the entry is
    /// absent.
    /// </summary>
    public virtual Outcome Exists(string path, FileFolderEntityType type)
    {
        Utils.CheckAbort();
        Utils.WriteLog(LogType.INFO, GetName(), Messages.Step_SearchFile(path));
        for (var attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
            try
            {
                var parentPath = PathManager.GetParent(path);
                var parentType = FileFolderEntityTypeManager.GetParentType(parentPath, GetPlatformType());
                CollectResources(parentPath, parentType, true);
                var outcome = Utils.Exists(path, type, true)
                    ? Outcome.Positive
                    : Outcome.Negative;
                return outcome;
            }
            catch (Exception e)
            {
                // nameof(File) is "File", so types whose names end in File are logged as a file
                // search and all other types as a folder search.
                CatchError(e, ref attempt, type.ToString().EndsWith(nameof(File)) ? MethodName.SearchFile : MethodName.SearchFolder, path);
            }

        return Outcome.Error;
    }

    /// <summary>
    /// Lists the folder itself, then reads its children from the store. When all attempts fail it
    /// returns an empty list, so a caller such as DeleteFolder carries on as if there were no
    /// children.
    /// </summary>
    public virtual List<FileFolderEntity> GetChildren(FileFolderEntity res)
    {
        for (var attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
            try
            {
                CollectResources(res.path, res.type, true);
                var children = Utils.GetChildren(res.path, res.type);
                return children;
            }
            catch (Exception e)
            {
                // res.path at the top of the try throws when res is null. The guard here lets that
                // failure be logged rather than throwing again.
                CatchError(e, ref attempt, MethodName.GetResources, res == null ? "" : res.path);
            }

        return new List<FileFolderEntity>();
    }

    /// <summary>
    /// Reads the store first and lists the parent only on a miss. It can still return null when the
    /// entry is absent after listing, and that null is not retried.
    /// </summary>
    public virtual FileFolderEntity GetResource(string path, FileFolderEntityType type)
    {
        Utils.WriteLog(LogType.STEP, GetName(), Messages.Step_GetResource(path));

        for (var attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
            try
            {
                var res = Utils.Get(path, type);
                if (res != null)
                    return res;
                // donwload parent row
                var parentPath = PathManager.GetParent(path);
                var parentType = FileFolderEntityTypeManager.GetParentType(parentPath, GetPlatformType());
                CollectResources(parentPath, parentType, false);
                return Utils.Get(path, type);
            }
            catch (Exception e)
            {
                CatchError(e, ref attempt, MethodName.GetResource, path);
            }

        return null;
    }

    #endregion

    /// <summary>
    /// Unlike _GetParentEntityFromPath, this goes through GetResource and so may trigger a remote
    /// listing.
    /// </summary>
    public FileFolderEntity GetParent(string childPath, FileFolderEntityType childType)
    {
        var pPath = PathManager.GetParent(childPath);
        var pType = FileFolderEntityTypeManager.GetParentType(pPath, GetPlatformType());
        var parentRes = GetResource(pPath, pType);

        return parentRes;
    }

    public virtual byte[] GetBytes(string path)
    {
        // The base class has no byte content to offer and returns an empty array. GetBytes is
        // virtual.
        return new byte[] { };
    }
    #endregion

    #region Common

    /// <summary>
    ///     Get the parent entity to this path.
    /// </summary>
    protected FileFolderEntity _GetParentEntityFromPath(string path, FileFolderEntityType type)
    {
        var ppath = PathManager.GetParent(path);
        var ptype = FileFolderEntityTypeManager.GetParentType(ppath, GetPlatformType());
        return Utils.Get(ppath, ptype);
    }

    /// <summary>
    /// Listing is skipped for file types, for a root that already has children in the store, and
    /// for a non-root path the store reports with these flags. An empty root is therefore listed
    /// again on each call.
    /// </summary>
    public void CollectResources(string path, FileFolderEntityType type, bool collectInParentIfPathNotExists)
    {
        Utils.CheckAbort();

        if (FileFolderEntityTypeManager.IsAFile(type)) return;

        // not collect if root already collected
        if (path == "" && Utils.GetChildren("", FileFolderEntityType.FN_Folder).Count > 0) return;
        // not collect if path already collected
        if (path != "" && Utils.Exists(path, type, false, true)) return;

        var res = Utils.Get(path, type);
        // For a missing entry that is not FN_Folder, it walks the paths from GetAllPaths in the
        // order returned. Each path found in the store becomes the next parent. Each missing path
        // triggers a listing of the last known parent and a second lookup, and the walk stops
        // silently if the path is still missing.
        if (res == null && type != FileFolderEntityType.FN_Folder)
        {
            // se la row non esiste nel progresso, cerca tutta la gerarchia di cartelle da OneDrive.
            var allPaths = PathManager.GetAllPaths(path);
            // Any manager other than OneDriveManager, GraphManager included, starts the walk from
            // the SharePoint root.
            var parentRes = this is OneDriveManager
                ? FileFolderEntity.GetOneDriveRoot()
                : FileFolderEntity.GetSharePointRoot();

            foreach (var p in allPaths)
            {
                res = Utils.Get(p, FileFolderEntityTypeManager.GetParentType(p, GetPlatformType()));
                if (res != null)
                {
                    parentRes = res;
                    continue;
                }

                CollectResource(parentRes);
                res = Utils.Get(p, FileFolderEntityTypeManager.GetParentType(p, GetPlatformType()));
                if (res == null) return;
                parentRes = res;
            }

            // After the walk, the deepest entity that was resolved is listed.
            CollectResource(parentRes);
            return;
        }

        // A missing FN_Folder entry is replaced by a local folder entity built for the path, only
        // so that it can be listed.
        if (res == null && type == FileFolderEntityType.FN_Folder)
            res = FileFolderEntity.GetLocalFolder(path, DateTime.Now);
        CollectResource(res);
    }

    /// <summary>
    /// Stops after one successful listing or on a not-found error (the message is lowercased
    /// first). Other errors go to CatchError and are retried.
    /// </summary>
    private void CollectResource(FileFolderEntity res)
    {
        for (var attempt = 1; attempt <= varglobal.maxAttempts; attempt++)
            try
            {
                Utils.WriteLog(LogType.STEP, GetName(), Messages.Step_GetFilesAndEmptyFolders(res.path == "" ? "root" : res.path));
                _CollectResources(res);
                break;
            }
            catch (Exception e)
            {
                if (ExceptionMessages.CheckMessage(e.Message.ToLower(), ExceptionMessages.notFound))
                    break;

                CatchError(e, ref attempt, MethodName.GetResources, res.path);
                continue;
            }
    }

    /// <summary>
    /// Logs the failure under the given method, then applies recovery based on the complete
    /// exception message. Checks run in order: authentication, throttling, connection, the two
    /// fatal messages, then ABORT.
    /// </summary>
    public void CatchError(Exception ex, ref int attempt, MethodName method, string path)
    {
        var errorMsg = Utils.GetCompleteExceptionMessage(ex);
        // The library namespace prefix is shortened in logged and recorded messages.
        errorMsg = errorMsg.Replace("nsoftware.CloudStorage", "CloudStorage");

        // The error is recorded only on the final attempt, and only when varglobal.collectErrors
        // is set.
        if (attempt == varglobal.maxAttempts && varglobal.collectErrors)
            StatusIniFile.AddFileError(path, errorMsg);

        switch (method)
        {
            case MethodName.Authentication:
                Utils.WriteLog(LogType.ERROR, GetName(), Messages.Authentication_Failed(attempt, errorMsg));
                break;

            case MethodName.CreateFile:
                Utils.WriteLog(LogType.ERROR, GetName(), Messages.CreateFile_Failed(attempt, path, errorMsg));
                break;

            case MethodName.CreateFolder:
                Utils.WriteLog(LogType.ERROR, GetName(), Messages.CreateFolder_Failed(attempt, path, errorMsg));
                break;

            case MethodName.DownloadFile:
                Utils.WriteLog(LogType.ERROR, GetName(), Messages.DownloadFile_Failed(attempt, path, errorMsg));
                break;

            case MethodName.SearchFile:
                Utils.WriteLog(LogType.ERROR, GetName(), Messages.SearchFile_Failed(attempt, path, errorMsg));
                break;

            case MethodName.SearchFolder:
                Utils.WriteLog(LogType.ERROR, GetName(), Messages.SearchFolder_Failed(attempt, path, errorMsg));
                break;

            case MethodName.DeleteFile:
                Utils.WriteLog(LogType.ERROR, GetName(), Messages.DeleteFile_Failed(attempt, path, errorMsg));
                break;

            case MethodName.DeleteFolder:
                Utils.WriteLog(LogType.ERROR, GetName(), Messages.DeleteFolder_Failed(attempt, path, errorMsg));
                break;

            case MethodName.GetResource:
                Utils.WriteLog(LogType.ERROR, GetName(), Messages.SearchResource_Failed(attempt, path, errorMsg));
                break;

            case MethodName.GetResources:
                Utils.WriteLog(LogType.ERROR, GetName(), Messages.GetResources_Failed(attempt, path, errorMsg));
                break;

            case MethodName.GetChildren:
                Utils.WriteLog(LogType.ERROR, GetName(), Messages.GetResources_Failed(attempt, path, errorMsg));
                break;

            case MethodName.CheckSpace:
                Utils.WriteLog(LogType.ERROR, GetName(), Messages.CheckSpace_Failed(attempt, errorMsg));
                break;

            case MethodName.ListSites:
                Utils.WriteLog(LogType.ERROR, GetName(), errorMsg);
                break;
        }

        // On an authentication failure, the OneDrive or SharePoint client is rebuilt for the
        // current account and its events are re-attached. The attempt still counts.
        if (ExceptionMessages.CheckMessage(errorMsg, ExceptionMessages.failedAuth))
            if (this is OneDriveManager)
            {
                var od = LoginManager.GetNewOneDrive(StatusIniFile.PROGRESS_CurrentAccount, StatusIniFile.PROGRESS_CurrentDrive.Id);
                if (od != null)
                {
                    ((OneDriveManager)this).onedrive = od;
                    ((OneDriveManager)this)._setEvents();
                    return;
                }

                // When a new client cannot be obtained, attempt is set past the maximum so the
                // caller's loop ends after its increment.
                attempt = varglobal.maxAttempts + 1;
                return;
            }
            else if (this is SharePointManager)
            {
                var sp = LoginManager.GetNewSharePoint(StatusIniFile.PROGRESS_CurrentAccount?.Id);
                if (sp != null)
                {
                    ((SharePointManager)this).sp = sp;
                    ((SharePointManager)this)._setEvents();
                    return;
                }

                attempt = varglobal.maxAttempts + 1;
                return;
            }
            else if (this is GraphManager)
            {
                // The Graph client is rebuilt with a new certificate token in its bearer header,
                // whatever that call returns. The attempt still counts.
                var token = LoginManager.GetTokenWithCertificate(true);
                ((GraphManager)this).httpClient = new HttpClient();
                ((GraphManager)this).httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
                ((GraphManager)this).graph = new Microsoft.Graph.GraphServiceClient(((GraphManager)this).httpClient);
                return;
            }

        if (ExceptionMessages.CheckMessage(errorMsg, ExceptionMessages.concurrentOperation))
        {
            Utils.WriteLog(LogType.WARNING, GetName(), $"Throttling : I wait {retryAfterSeconds} seconds ...");
            Thread.Sleep(1000 * retryAfterSeconds);
            // Decrementing attempt means a throttled try does not use up an attempt, so retries
            // continue for as long as throttling errors keep arriving.
            attempt--;
            return;
        }

        if (ExceptionMessages.CheckMessage(errorMsg, ExceptionMessages.noConnection))
        {
            // Connection errors only pause for 5 seconds, and the attempt still counts.
            Thread.Sleep(5000);
            return;
        }

        if (errorMsg.Contains("Cannot write file"))
        {
            // A "Cannot write file" error ends retries immediately.
            attempt = varglobal.maxAttempts + 1;
            return;
        }

        if (errorMsg.Contains("The resource could not be found"))
        {
            // A "resource could not be found" error also ends retries immediately.
            attempt = varglobal.maxAttempts + 1;
            return;
        }

        // Throwing from inside the caller's catch block takes the abort out of the retry loop and
        // the calling method.
        if (errorMsg.Contains("ABORT"))
            throw new Exception("ABORT");
    }
    #endregion
}
