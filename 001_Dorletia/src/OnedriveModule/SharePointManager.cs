/*
 * Implements the platform operations of APlatformManager for SharePoint on top of a single
 * nsoftware CloudStorage SharePoint component: creating files and folders, deleting, downloading,
 * and walking the hierarchy of root, sites, document libraries, and folders and files. Every
 * operation first calls SetIDs to point the shared component at the target entity through SiteId,
 * DocumentLibrary, RemoteId and RemotePath, and only then calls the component, so this
 * set-then-call order must be kept. Entities found or created are registered with Utils.Add.
 * Upload and download progress flows through the progress field, which the OnProgress handler from
 * _setEvents reads. Transient failures are handled by fixed-count retry loops with waits rather
 * than by failing at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using nsoftware.CloudStorage;
using static Dorletia.OnedriveModule.ExceptionMessages;
using static Dorletia.OnedriveModule.PathManager;
using static Dorletia.OnedriveModule.StatusIniFile;
using static Dorletia.OnedriveModule.Utils;
using static Dorletia.Utility;
using Dorletia.OnedriveModule.Model;
using System.Runtime.InteropServices;
using System.Threading;

namespace Dorletia.OnedriveModule
{
    /// <summary>
    /// Entity paths have the form site/library/folders/name. Other code relies on this: it skips
    /// two segments to get a library-relative path, and it treats one- and two-segment paths as a
    /// site and a library.
    /// </summary>
    public class SharePointManager : APlatformManager
    {
        /// <summary>
        /// Task number put into every ProgressEntity created here, so progress reports carry the
        /// task they belong to.
        /// </summary>
        private int nTask;
        private SharePoint _sharePoint;
        /// <summary>
        /// Reads and writes of the component reference go through the _lockResource mutex. The
        /// getter releases it in finally, after the return value is taken. The lock covers only
        /// getting or swapping the reference, not the sequences of property sets and calls made on
        /// the component afterwards.
        /// </summary>
        public SharePoint sp
        {
            get
            {
                try
                {
                    if (!_lockResource.WaitOne())
                    {
                        System.Console.WriteLine();
                    }
                    return _sharePoint;
                }
                finally
                {
                    _lockResource.ReleaseMutex();
                }
            }
            set
            {
                if (!_lockResource.WaitOne())
                {
                    System.Console.WriteLine();
                
                }
                _sharePoint = value;
                _lockResource.ReleaseMutex(); 
            }
        }

        /// <summary>
        /// Assigns through the property so the mutex is used. _setEvents must come after the
        /// assignment because it subscribes to events on sp.
        /// </summary>
        public SharePointManager(SharePoint sp, int nTask, string clientName) : base(clientName)
        {
            this.sp = sp;
            this.nTask = nTask;
            _setEvents();
        }

        /// <summary>
        /// Uploads bytes as a new file under parent. It then polls GetResourceInfo up to 60 times,
        /// 500 ms apart (about 30 s), until the new id resolves to metadata, and registers the
        /// file. The id is returned even if polling never sees the file.
        /// </summary>
        protected override string _CreateFile(string path, FileFolderEntityType type, byte[] bytes, FileFolderEntity parent)
        {
            string fileName;
            try
            {
                // The upload stream must be set before UploadFile. SetIDs then aims RemoteId at
                // the parent folder, or clears it for a library, which sets where the file lands.
                sp.SetUploadStream(new MemoryStream(bytes));
                SetIDs(parent);
                // The uploaded name is the last path segment. For example, "Site/Lib/A/b.txt"
                // gives "b.txt".
                fileName = PathManager.GetFoldersNames(path).Last();

                // Setting progress lets the OnProgress handler report this upload. It is cleared
                // as soon as the upload call returns.
                progress = new ProgressEntity(nTask, path);
                string id = Utils.CreateWaitingTimer(() => sp.UploadFile(fileName), Utils.GetOrigin(), $"Creating file {path}.", clientName);
                progress = null;

                for (int secs = 0; secs < 60; secs++)
                {
                    sp.RemoteId = id;
                    sp.GetResourceInfo();
                    if (sp.Resources.Any())
                    {
                        Utils.Add(FileFolderEntity.GetSharePointFile(sp.SiteId, sp.DocumentLibrary, id, path, sp.Resources[0].WebURL, sp.Resources[0].Size, DateTime.Parse(sp.Resources[0].ModifiedTime)));
                        return id;
                    }
                    Utils.Wait(500);
                }
                return id;
            }
            catch(Exception e)
            {
                // When the upload error mentions "Base 64", the code still checks whether the file
                // exists remotely. It looks the file up by library-relative path:
                // "Site/Lib/A/b.txt" skips site and library and becomes "/A/b.txt".
                if(e.singleLineMessage().Contains("Base 64"))
                {
                    string fileRemotePath = "/"+string.Join("/",PathManager.GetFoldersNames(path).Skip(2));

                    for (int secs = 0; secs < 60; secs++)
                    {
                        // RemoteId is cleared so the component resolves the item by RemotePath
                        // instead of by id.
                        sp.RemoteId = "";
                        sp.RemotePath = fileRemotePath;
                        try
                        {
                            sp.GetResourceInfo();
                            if (sp.Resources.Any())
                            {
                                Utils.Add(FileFolderEntity.GetSharePointFile(sp.SiteId, sp.DocumentLibrary, sp.Resources[0].Id, path, sp.Resources[0].WebURL, sp.Resources[0].Size, DateTime.Parse(sp.Resources[0].ModifiedTime)));
                                return sp.Resources[0].Id;
                            }
                        }
                        catch (Exception ex)
                        {
                            // On itemNotFound, it lists the parent folder's children and matches
                            // on Path. If nothing matches, it waits 1 s and tries again. Any other
                            // lookup error is rethrown.
                            if (ex.Message.Contains("itemNotFound"))
                            {

                                sp.RemoteId = parent.ids.Last();
                                sp.RemotePath = "";
                                sp.ListResources();

                                SharePointResource res = sp.Resources.FirstOrDefault(r => r.Path == fileRemotePath);

                                if (res != null)
                                {
                                    Utils.Add(FileFolderEntity.GetSharePointFile(sp.SiteId, sp.DocumentLibrary, res.Id, path, res.WebURL, res.Size, DateTime.Parse(res.ModifiedTime)));
                                    return res.Id;
                                }
                                else
                                    Utils.Wait(1000);
                            }
                            else
                                throw;
                        }
                    }
                }
                // Reached for any error other than "Base 64", or after 60 lookups fail to find the
                // file.
                throw;
            }
        }

        /// <summary>
        /// With a parent, it creates one folder under that parent and treats nameAlreadyExists as
        /// success by returning the existing folder. Without a parent, it walks every prefix of
        /// path, creating the missing ones in order.
        /// </summary>
        protected override (bool, FileFolderEntity) _CreateFolder(string path, FileFolderEntityType type, FileFolderEntity parent)
        {
            //crea folder in path
            if (parent != null)
            {
                try
                {
                    
                    SetIDs(parent);
                    string id = sp.CreateFolder(path.GetPartsFromEnd(1));
                    SingleTaskManager.WriteLog(clientName, LogType.INFO, Messages.Step_CreateFolder(path, true));
                    // The new folder's WebURL is left empty, and its time comes from the local
                    // clock instead of the server.
                    parent = FileFolderEntity.GetSharePointFolder(sp.SiteId, sp.DocumentLibrary, id, path, "", DateTime.Now);
                    Utils.Add(parent);
                    return (true,parent);
                }
                catch (Exception e)
                {
                    if(!e.Message.Contains("nameAlreadyExists"))
                        throw;
                    else
                    {
                        // A lookup that still returns null makes the result (false, null).
                        parent = GetResource(path, type);
                        return (parent != null,parent);
                    }
                }
            }
            else //caso in cui path abbia più prefissi non esistenti 
            {
                // t stays true while prefixes still exist remotely. After the first folder is
                // created, deeper prefixes cannot exist yet, so lookups are skipped and each level
                // is created directly.
                bool t = true;
                List<string> pathList = PathManager.GetAllPaths(path, GetPlatformType());
                parent = FileFolderEntity.GetSharePointRoot();
                FileFolderEntity res = null;
                foreach (string newPath in pathList)
                {
                    if(t)
                    {
                        res = GetResource(newPath, type);
                        if (res != null)
                        {
                            parent = res;
                            continue;
                        }
                        //SITO NON ESISTENTE , impossibile quindi creare .doclib-siti
                        if(newPath.Split('/').Length == 1)
                        {
                            SingleTaskManager.WriteLog(clientName, LogType.ERROR, Messages.NonExistentSite(newPath));
                            return (false,null);
                        }
                        //DOCLIB NON ESISTENTE SUL SITO ESISTENTE
                        //impossibile quindi creare i folder del doclib-sito
                        else if (newPath.Split('/').Length == 2)
                        {
                            SingleTaskManager.WriteLog(clientName, LogType.ERROR, Messages.NonExistentDocumentLibrary(newPath.GetPartsFromStart(1), newPath.GetPartsFromEnd(1)));
                            return (false,null);
                        }
                    }
                    //crea se non esiste
                    (bool created, FileFolderEntity ent) tup = _CreateFolder(newPath, type, parent);
                    res = tup.ent;
                    if (!tup.created)
                        return (false,null);
                    else
                    {
                        t = false;
                        parent = tup.ent;
                    }
                }
                // Returns the deepest entity found or created. If pathList is empty, the result is
                // (true, null).
                return (true,res);
            }
        }

        /// <summary>
        /// An entity without ids is first resolved by path. If it no longer exists remotely, the
        /// delete is skipped without error.
        /// </summary>
        protected override void _DeleteFile(FileFolderEntity res)
        {
            if (res.ids == null || !res.ids.Any())
                res = GetResource(res.path, FileFolderEntityType.SP_File);
            if (res == null)
                return;
            SetIDs(res);
            sp.DeleteResource();
        }

        protected override void _DeleteFolder(FileFolderEntity res)
        {
            if (res.ids == null || !res.ids.Any())
                res = GetResource(res.path, FileFolderEntityType.SP_Folder);
            if (res == null)
                return;
            SetIDs(res);
            sp.DeleteResource();
        }

        /// <summary>
        /// The outer loop runs varglobal.maxAttempts times, each allowing up to 21 tries. Success
        /// is judged by the local file appearing, not by the download call returning. The method
        /// returns false when every try is used up or a new login fails.
        /// </summary>
        protected override bool _Download(FileFolderEntity sourceRes, string destinationPath)
        {
            //progressbar
            destinationPath = PathManager.Check(destinationPath);

            progress = new ProgressEntity(nTask, sourceRes.path);

            for (int attempt = 0; attempt < varglobal.maxAttempts; attempt++)
            {
                sp.Overwrite = true;
                for (int i = 0; i <= 20; i++)
                {
                    try
                    {
                        // The old local copy is removed so the existence check below can only see
                        // the file from this try.
                        if (File.Exists(destinationPath))
                            File.Delete(destinationPath);
                        sp.LocalFile = destinationPath;
                        SetIDs(sourceRes);
                        Utils.CreateWaitingTimer_void(() => sp.DownloadFile(), Utils.GetOrigin(), Messages.Step_Download(sourceRes.path), clientName,true);
                    }
                    catch (Exception e)
                    {
                        // Timeout-type errors, matched by text or by the numeric code in the
                        // message, raise the component Timeout by 30 on each occurrence. The error
                        // is rethrown on the 21st try (i == 20).
                        if (e.logMessage().Contains("Timeout") || e.logMessage().Contains("-2146233079"))
                        {
                            sp.Timeout += 30;
                            if (i == 20)
                                throw;
                            continue;
                        }
                        else if (e.logMessage().Contains("InvalidAuthenticationToken"))
                        {
                            // For an expired token, a fresh component comes from the login
                            // manager. The old one is disposed and replaced through the locked
                            // setter. The handlers are registered again because they were attached
                            // to the old instance.
                            SharePoint spTmp = varglobal.loginManager.GetNewSharePoint();
                            if (spTmp == null)
                            {
                                progress = null;
                                return false;
                            }
                            sp.Dispose();
                            sp = spTmp;
                            _setEvents();
                            continue;
                        }
                        else if (!e.logMessage().Contains("Base 64")&&!e.Message.Contains("Busy performing other action") && !e.logMessage().Contains("parse"))
                        {
                            throw;
                        }
                    }

                    // Checks for the file 10 times, 1 s apart. If it appears, progress is set to
                    // complete and the method returns true. Otherwise the next inner try begins.
                    for (int secs = 1; secs <= 10; secs++)
                    {
                        if (File.Exists(destinationPath))
                        {
                            progress.Set(sourceRes.size, sourceRes.size, 100);
                            progress = null;
                            return true;
                        }
                        Console.WriteLine($"{i} - {secs} - WAITING CREATION OF {destinationPath}");
                        Utils.Wait(1000);
                    }
                    
                }
            }
            progress = null;
            return false;
        }

        /// <summary>
        /// Dispatches on entity type. Root yields the configured sites, a site yields its
        /// libraries, and a library or folder yields its children. Any other type yields an empty
        /// list.
        /// </summary>
        protected override List<FileFolderEntity> _CollectResources(FileFolderEntity res, Action<FileFolderEntity> processFileFunc)
        {
            List<FileFolderEntity> listFilesAndFolders = new List<FileFolderEntity>();
            if (res.type == FileFolderEntityType.SP_Root)
            {
                FileFolderEntity parentRoot;
                List<SharePointSite> l = ListSites();
                foreach (SharePointSite s in l)
                {
                    parentRoot = FileFolderEntity.GetSite(s.Id, s.Name);
                    Utils.Add(parentRoot);
                    listFilesAndFolders.Add(parentRoot);
                }
                return listFilesAndFolders;
            }
            switch (res.type)
            {
                case FileFolderEntityType.SP_Site:
                    return _ListLibraries(res);
                case FileFolderEntityType.SP_Folder:
                case FileFolderEntityType.SP_Library:
                    return _ListResources(res, processFileFunc);
                default:
                    return new List<FileFolderEntity>();
            }

        }

        /// <summary>
        /// Pages through the children of parent using ResourceMarker. Each page is retried up to 2
        /// × maxAttempts times, 2 s apart, on parse or "Busy" errors. If retries run out, it logs a
        /// warning and returns what was gathered so far. When processFileFunc is given, files go to
        /// it and stay out of the result.
        /// </summary>
        private List<FileFolderEntity> _ListResources(FileFolderEntity parent, Action<FileFolderEntity> processFileFunc)
        {
            List<FileFolderEntity> listFilesAndFolders = new List<FileFolderEntity>();
            SetIDs(parent);
            FileFolderEntity child;
            List<string> ids;
            string path;
            string marker = "";
            do
            {
                for(int i = 1; i <= varglobal.maxAttempts * 2; i++)
                {
                    try
                    {
                        // The marker is empty for the first page. After each call it is read back,
                        // so the next request continues from there, and an empty marker ends the
                        // outer loop.
                        sp.ResourceMarker = marker;
                        Utils.CreateWaitingTimer_void(() => sp.ListResources(), Utils.GetOrigin(), "Listing SharePoint resources", clientName);
                        marker = sp.ResourceMarker;
                    }
                    catch (Exception e)
                    {
                        if (!e.logMessage().Contains("Unable to parse the response error from the received data")&&!e.logMessage().Contains("Busy"))
                            throw;
                        if (i == varglobal.maxAttempts * 2)
                        {
                            SingleTaskManager.WriteLog(clientName, LogType.WARNING, $"Impossible to retrieve children of \"{parent.path}\" ({parent.type})");
                            return listFilesAndFolders.DistinctBy(item => item.path).ToList();
                        }
                        Utils.Wait(2000);
                        continue;
                    }
                    break;
                }
                string parentPath = string.Join("/",PathManager.GetFoldersNames(parent.path).Skip(2));
                foreach (SharePointResource r in sp.Resources)
                {
                    if(r.Name == "Documento.docx")
                        System.Console.WriteLine();
                    ids = parent.ids.Append(r.Id).ToList();
                    // The child path is the parent path plus the name, with special characters
                    // replaced by "_". Different names can map to one path, so the final
                    // DistinctBy keeps the first entity for each path.
                    path = parent.path + "/" + RemoveSpecialCharacters(r.Name, "_",true);
                    // Files carry size and modified time. Folders carry their created time.
                    child = r.Type == SharePointResourceTypes.rtFile ? FileFolderEntity.GetSharePointFile(sp.SiteId, sp.DocumentLibrary, r.Id, path, r.WebURL, r.Size, DateTime.Parse(r.ModifiedTime)) : FileFolderEntity.GetSharePointFolder(sp.SiteId, sp.DocumentLibrary, r.Id, path, r.WebURL, DateTime.Parse(r.CreatedTime));
                    if (processFileFunc != null && child.IsAFile())
                    {
                        processFileFunc(child);
                    }
                    else
                    {
                        Utils.Add(child);
                        listFilesAndFolders.Add(child);
                    }
                }
            } while (sp.ResourceMarker != "");

            return listFilesAndFolders.DistinctBy(item => item.path).ToList();
        }

        /// <summary>
        /// Lists the document libraries of a site until DocumentLibraryMarker is empty. Each
        /// library becomes an entity holding the site id and library id, with its path set to the
        /// site path plus the cleaned library name.
        /// </summary>
        private List<FileFolderEntity> _ListLibraries(FileFolderEntity res)
        {
            List<FileFolderEntity> listFilesAndFolders = new List<FileFolderEntity>();
            SetIDs(res);
            do
            {
                sp.ListDocumentLibraries();
                FileFolderEntity d;
                foreach (SharePointDocumentLibrary dl in sp.DocumentLibraries)
                {
                    d = FileFolderEntity.GetDocumentLibrary(sp.SiteId, dl.Id, res.path + "/" +  RemoveSpecialCharacters(dl.Name, "_",true));
                    Utils.Add(d);
                    listFilesAndFolders.Add(d);
                }
            } while (sp.DocumentLibraryMarker != "");

            return listFilesAndFolders;
        }

        /// <summary>
        /// Sites are not queried from the server. They are built from StatusIniFile.LIST_tripletes.
        /// There are up to three tries, and CatchError receives the loop counter by reference, so
        /// it can change how many remain. If every try fails, an empty list is returned.
        /// </summary>
        public List<SharePointSite> ListSites()
        {
            for (int i = 1; i <= 3; i++)
            {
                try
                {
                    return StatusIniFile.LIST_tripletes.Select(t => t.spSite()).ToList();
                }
                catch (Exception e)
                {
                    CatchError(e, ref i, MethodName.ListSites, "");
                    continue;
                }
            }
            return new List<SharePointSite>();
        }

        public override string GetName()
        {
            return "Share Point";
        }

        public override PlatformType GetPlatformType()
        {
            return PlatformType.SharePoint;
        }

        /// <summary>
        /// Init of ids of SharePoint 
        /// </summary>
        /// <param name="res"></param>
        private bool SetIDs(FileFolderEntity res)
        {
            // Root clears all addressing, a site sets SiteId, a library adds DocumentLibrary, and
            // a folder or file also sets RemoteId to the last id. RemotePath is always cleared so
            // the item is addressed by id. ids[0] is taken as the site and ids[1] as the library.
            for (int i = 1; i <= varglobal.maxAttempts; i++)
            {
                try
                {
                    switch (res.type)
                    {
                        case FileFolderEntityType.SP_Root:
                            sp.SiteId = "";
                            sp.DocumentLibrary = "";
                            sp.RemoteId = "";
                            sp.RemotePath = "";
                            Utils.Wait(1000);
                            return true;
                        case FileFolderEntityType.SP_Site:
                            sp.SiteId = res.ids[0];
                            sp.DocumentLibrary = "";
                            sp.RemoteId = "";
                            sp.RemotePath = "";
                            Utils.Wait(1000);
                            return true;
                        case FileFolderEntityType.SP_Library:
                            sp.SiteId = res.ids[0];
                            sp.DocumentLibrary = res.ids[1];
                            sp.RemoteId = "";
                            sp.RemotePath = "";
                            // Reads the properties back up to 10 times, 1 s apart, until they
                            // match what was set. It returns true whether or not they match.
                            for (int c = 1; c <= 10; c++)
                            {
                                if (sp.SiteId == res.ids[0] && sp.DocumentLibrary == res.ids[1] && sp.RemoteId == "" && sp.RemotePath == "")
                                    break;
                                Utils.Wait(1000);
                            }
                            return true;
                        case FileFolderEntityType.SP_Folder:
                            sp.SiteId = res.ids[0];
                            sp.DocumentLibrary = res.ids[1];
                            sp.RemoteId = res.ids.Last();
                            sp.RemotePath = "";
                            for (int c = 1; c <= 10; c++)
                            {
                                if (sp.SiteId == res.ids[0] && sp.DocumentLibrary == res.ids[1] && sp.RemoteId == res.ids.Last() && sp.RemotePath == "")
                                    break;
                                Utils.Wait(1000);
                            }
                            return true;
                        case FileFolderEntityType.SP_File:
                            sp.SiteId = res.ids[0];
                            sp.DocumentLibrary = res.ids[1];
                            sp.RemoteId = res.ids.Last();
                            sp.RemotePath = "";
                            for (int c = 1; c <= 10; c++)
                            {
                                if (sp.SiteId == res.ids[0] && sp.DocumentLibrary == res.ids[1] && sp.RemoteId == res.ids.Last() && sp.RemotePath == "")
                                    break;
                                Utils.Wait(1000);
                            }
                            return true;
                    }
                    // Entity types not covered by the switch land here. The loop runs out and the
                    // method returns false.
                    continue;
                }
                catch (Exception e)
                {
                    // A not-found error counts as success, so callers go on and meet the missing
                    // item at their next call.
                    if (ExceptionMessages.CheckMessage(e.Message.ToLower(), ExceptionMessages.notFound))
                        return true;
                    CatchError(e, ref i, MethodName.GetResources, res.path);
                }
            }
            return false;
        }

        /// <summary>
        /// Each call adds another set of handlers, so it is called once per component instance.
        /// Header fields, formatted as "Field:Value", and log messages are both passed as text to
        /// _setRetryAfter.
        /// </summary>
        public void _setEvents()
        {
            sp.OnProgress += (s, e) =>
            {
                if (progress != null)
                    progress.Set(e.BytesTransferred, e.TotalBytes, e.PercentDone);
            };
            sp.OnHeader += (s, e) => _setRetryAfter(e.Field + ":" + e.Value);
            sp.OnLog += (s, e) => _setRetryAfter(e.Message);
        }

        internal Dictionary<string, string> GetData()
        {
            // Exposes the component's "UserID" configuration value under the key "userID".
            return new Dictionary<string, string>() { { "userID", sp.Config("UserID") } };
        }

        protected override FileFolderEntity GetRoot(string path)
        {
            // Every path resolves to the same SharePoint root entity.
            return FileFolderEntity.GetSharePointRoot();
        }
    }
}
