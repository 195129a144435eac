using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using nsoftware.CloudStorage;

namespace Dorletia.OnedriveModule
{
    /// <summary>
    /// Client of a user's OneDrive (nsoftware OneDrive component), the twin of SharePointManager.
    /// Paths are relative to the drive root ("" is the root, "Folder/File.txt" an item); ids[0] of an entity is the item id.
    /// </summary>
    public class OneDriveManager : APlatformManager
    {
        private int nTask;
        private OneDrive _oneDrive;
        public OneDrive onedrive
        {
            get
            {
                try
                {
                    if (!_lockResource.WaitOne())
                    {
                        System.Console.WriteLine();
                    }
                    return _oneDrive;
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
                _oneDrive = value;
                _lockResource.ReleaseMutex();
            }
        }

        public OneDriveManager(OneDrive od, int nTask, string clientName) : base(clientName)
        {
            this.onedrive = od;
            this.nTask = nTask;
            _setEvents();
        }

        protected override string _CreateFile(string path, FileFolderEntityType type, byte[] bytes, FileFolderEntity parent)
        {
            onedrive.SetUploadStream(new MemoryStream(bytes));
            SetIDs(parent);
            string fileName = PathManager.GetFoldersNames(path).Last();

            progress = new ProgressEntity(nTask, path);
            string id = Utils.CreateWaitingTimer(() => onedrive.UploadFile(fileName), Utils.GetOrigin(), $"Creating file {path}.", clientName);
            progress = null;

            for (int secs = 0; secs < 60; secs++)
            {
                onedrive.RemoteId = id;
                onedrive.RemotePath = "";
                onedrive.GetResourceInfo();
                if (onedrive.Resources.Any())
                {
                    Utils.Add(_ToEntity(onedrive.Resources[0], path));
                    return id;
                }
                Utils.Wait(500);
            }
            return id;
        }

        protected override (bool, FileFolderEntity) _CreateFolder(string path, FileFolderEntityType type, FileFolderEntity parent)
        {
            // create the folder in its parent
            if (parent != null)
            {
                try
                {
                    SetIDs(parent);
                    string id = onedrive.CreateFolder(PathManager.GetFoldersNames(path).Last());
                    SingleTaskManager.WriteLog(clientName, LogType.INFO, Messages.Step_CreateFolder(path, true));
                    parent = FileFolderEntity.GetOneDriveFolder(id, path, "", DateTime.Now);
                    Utils.Add(parent);
                    return (true, parent);
                }
                catch (Exception e)
                {
                    if (!e.Message.Contains("nameAlreadyExists"))
                        throw;
                    // The cache may know the parent without its children: read them from the server
                    _ListResources(parent, null);
                    parent = Utils.Get(path, FileFolderEntityType.OD_Folder);
                    return (parent != null, parent);
                }
            }

            // the path has more than one missing folder: walk it from the root
            List<string> pathList = PathManager.GetAllPaths(path, GetPlatformType());
            parent = FileFolderEntity.GetOneDriveRoot();
            FileFolderEntity res = parent;
            bool searching = true;
            foreach (string newPath in pathList)
            {
                if (searching)
                {
                    res = GetResource(newPath, FileFolderEntityType.OD_Folder);
                    if (res != null)
                    {
                        parent = res;
                        continue;
                    }
                }
                (bool created, FileFolderEntity entity) tup = _CreateFolder(newPath, FileFolderEntityType.OD_Folder, parent);
                if (!tup.created)
                    return (false, null);
                searching = false;
                parent = res = tup.entity;
            }
            return (true, res);
        }

        protected override void _DeleteFile(FileFolderEntity res)
        {
            if (res.ids.LastOrDefault().IsNullOrEmpty())
                res = GetResource(res.path, FileFolderEntityType.OD_File);
            if (res == null)
                return;
            SetIDs(res);
            onedrive.DeleteResource();
        }

        protected override void _DeleteFolder(FileFolderEntity res)
        {
            if (res.ids.LastOrDefault().IsNullOrEmpty())
                res = GetResource(res.path, FileFolderEntityType.OD_Folder);
            if (res == null)
                return;
            SetIDs(res);
            onedrive.DeleteResource();
        }

        protected override bool _Download(FileFolderEntity sourceRes, string destinationPath)
        {
            destinationPath = PathManager.Check(destinationPath);

            progress = new ProgressEntity(nTask, sourceRes.path);

            for (int attempt = 0; attempt < varglobal.maxAttempts; attempt++)
            {
                onedrive.Overwrite = true;
                for (int i = 0; i <= 20; i++)
                {
                    try
                    {
                        if (File.Exists(destinationPath))
                            File.Delete(destinationPath);
                        onedrive.LocalFile = destinationPath;
                        SetIDs(sourceRes);
                        Utils.CreateWaitingTimer_void(() => onedrive.DownloadFile(), Utils.GetOrigin(), Messages.Step_Download(sourceRes.path), clientName, true);
                    }
                    catch (Exception e)
                    {
                        if (e.logMessage().Contains("Timeout") || e.logMessage().Contains("-2146233079"))
                        {
                            onedrive.Timeout += 30;
                            if (i == 20)
                                throw;
                            continue;
                        }
                        else if (e.logMessage().Contains("InvalidAuthenticationToken"))
                        {
                            OneDrive odTmp = varglobal.loginManager.GetNewOneDrive(StatusIniFile.PROGRESS_CurrentAccount, onedrive.Drive, null);
                            if (odTmp == null)
                            {
                                progress = null;
                                return false;
                            }
                            onedrive.Dispose();
                            onedrive = odTmp;
                            _setEvents();
                            continue;
                        }
                        else if (!e.Message.Contains("Busy performing other action") && !e.logMessage().Contains("parse"))
                        {
                            throw;
                        }
                    }

                    for (int secs = 1; secs <= 10; secs++)
                    {
                        if (File.Exists(destinationPath))
                        {
                            progress.Set(sourceRes.size, sourceRes.size, 100);
                            progress = null;
                            return true;
                        }
                        Utils.Wait(1000);
                    }
                }
            }
            progress = null;
            return false;
        }

        protected override List<FileFolderEntity> _CollectResources(FileFolderEntity res, Action<FileFolderEntity> processFileFunc)
        {
            switch (res.type)
            {
                case FileFolderEntityType.OD_Root:
                case FileFolderEntityType.OD_Folder:
                    return _ListResources(res, processFileFunc);
                default:
                    return new List<FileFolderEntity>();
            }
        }

        private List<FileFolderEntity> _ListResources(FileFolderEntity parent, Action<FileFolderEntity> processFileFunc)
        {
            List<FileFolderEntity> listFilesAndFolders = new List<FileFolderEntity>();
            SetIDs(parent);
            string marker = "";
            do
            {
                for (int i = 1; i <= varglobal.maxAttempts * 2; i++)
                {
                    try
                    {
                        onedrive.ResourceMarker = marker;
                        Utils.CreateWaitingTimer_void(() => onedrive.ListResources(), Utils.GetOrigin(), "Listing OneDrive resources", clientName);
                        marker = onedrive.ResourceMarker;
                    }
                    catch (Exception e)
                    {
                        if (!e.logMessage().Contains("Unable to parse the response error from the received data") && !e.logMessage().Contains("Busy"))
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
                foreach (OneDriveResource r in onedrive.Resources)
                {
                    bool isFile = r.Type == OneDriveResourceTypes.otFile;
                    string name = Utility.RemoveSpecialCharacters(r.Name, "_", !isFile);
                    string path = parent.path.IsNullOrEmpty() ? name : parent.path + "/" + name;
                    FileFolderEntity child = _ToEntity(r, path);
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
            } while (onedrive.ResourceMarker != "");

            return listFilesAndFolders.DistinctBy(item => item.path).ToList();
        }

        private static FileFolderEntity _ToEntity(OneDriveResource r, string path)
        {
            return r.Type == OneDriveResourceTypes.otFile
                ? FileFolderEntity.GetOneDriveFile(r.Id, path, r.WebURL, r.Size, _ParseDate(r.ModifiedTime))
                : FileFolderEntity.GetOneDriveFolder(r.Id, path, r.WebURL, _ParseDate(r.CreatedTime));
        }

        private static DateTime _ParseDate(string date)
        {
            return DateTime.TryParse(date, out DateTime result) ? result : DateTime.Now;
        }

        public override string GetName()
        {
            return "One Drive";
        }

        public override PlatformType GetPlatformType()
        {
            return PlatformType.Onedrive;
        }

        /// <summary>
        /// Points the component at the entity: the root, or an item by id (by path from the root when it has no id).
        /// </summary>
        private void SetIDs(FileFolderEntity res)
        {
            string id = res.type == FileFolderEntityType.OD_Root ? null : res.ids.LastOrDefault();
            if (!id.IsNullOrEmpty())
            {
                onedrive.RemoteId = id;
                onedrive.RemotePath = "";
            }
            else
            {
                onedrive.RemoteId = "";
                onedrive.RemotePath = res.type == FileFolderEntityType.OD_Root ? "" : "/" + (res.path ?? "").Replace("\\", "/").Trim('/');
            }
        }

        public void _setEvents()
        {
            onedrive.OnProgress += (s, e) =>
            {
                if (progress != null)
                    progress.Set(e.BytesTransferred, e.TotalBytes, e.PercentDone);
            };
            onedrive.OnHeader += (s, e) => _setRetryAfter(e.Field + ":" + e.Value);
            onedrive.OnLog += (s, e) => _setRetryAfter(e.Message);
        }

        protected override FileFolderEntity GetRoot(string path)
        {
            return FileFolderEntity.GetOneDriveRoot();
        }
    }
}
