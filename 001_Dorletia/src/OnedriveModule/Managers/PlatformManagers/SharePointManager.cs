/*
 * Maps the platform-manager operations (create, delete, download, list) onto a Sharepoint
 * component that covers sites, document libraries, folders and files. The component keeps its
 * target in mutable properties (SiteId, DocumentLibrary, RemoteId, RemotePath and paging markers).
 * Each operation therefore first calls SetIDs to point it at an entity and then issues the call,
 * so calls on one instance must not interleave. An entity's ids list holds the site id first, the
 * library id second and the item's own id last; children are built by appending to it. New and
 * discovered entities are registered with Utils.Add, and handlers wired at construction feed
 * transfer progress and record the server's retry delay.
 */
using Dorletia.OnedriveModule.Managers.SharePointManagers;
using nsoftware.CloudStorage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorletia.OnedriveModule.Managers.PlatformManagers
{
    public class SharePointManager : APlatformManager
    {
        /// <summary>
        /// Its targeting properties hold whatever the most recent SetIDs or ListSites call left in
        /// them.
        /// </summary>
        public Sharepoint sp;

        public SharePointManager(Sharepoint sp, int nTask)
        {
            this.sp = sp;
            this.nTask = nTask;
            // Handlers are attached once here; the progress handler writes to the progress field,
            // which uploads and downloads set only for their own duration.
            _setEvents();
        }

        #region write/create
        protected override string _CreateFile(string path, FileFolderEntityType type, byte[] bytes)
        {
            // The stream is set before any folder creation or lookup below; the upload at the end
            // reads it.
            sp.SetUploadStream(new System.IO.MemoryStream(bytes));

            FileFolderEntity parent = Utils.GetParent(path, PlatformType.SharePoint);

            // When the parent is unknown, the whole parent chain is created, reusing existing
            // levels, and then looked up; if either step fails, null is returned and nothing is
            // uploaded.
            if(parent == null)
            {
                var parentPath = PathManager.GetParent(path);
                var parentType = FileFolderEntityTypeManager.GetParentType(parentPath, GetPlatformType());
                if (!CreateFolder(parentPath, parentType))
                    return null;
                parent = GetResource(parentPath, parentType);
                if (parent == null)
                    return null;
            }

            SetIDs(parent);

            // Only the last path name is passed to the upload; the destination folder comes from
            // the component target set by SetIDs just above.
            string fileName = PathManager.GetFoldersNames(path).Last();

            // progress exists only during the upload, so the OnProgress handler reports against
            // this task and path.
            this.progress = new ProgressEntity(this.nTask, path);
            string id = sp.UploadFile(fileName);
            this.progress = null;

            // Polls up to 60 times at 500 ms (about 30 seconds) until the uploaded item's info is
            // readable, then registers it with the parent's ids plus the new id. If the item never
            // appears, the id is still returned but nothing is registered.
            for (int i = 0; i < 60; i++)
            {
                sp.RemoteId = id;
                sp.GetResourceInfo();

                if (sp.Resources.Any())
                {
                    Utils.Add(FileFolderEntity.GetSharePointFile(new List<string>(parent.ids.Append(id)), path, sp.Resources[0].WebURL, sp.Resources[0].Size, DateTime.Parse(sp.Resources[0].ModifiedTime.ToString())));
                    return id;
                }

                System.Threading.Thread.Sleep(500);
            }

            return id;


        }

        /// <summary>
        /// Walks the path one level at a time. Level 0 must be an existing site, and level 1 must
        /// be an existing document library when a folder is requested. Each deeper level is looked
        /// up and reused, or else created. Once one level has been created, mustCheck is cleared
        /// and lookups stop, since nothing can exist beneath a folder just made. Returns false when
        /// the site or library is missing, or when a conflicting folder never becomes visible;
        /// other creation errors propagate.
        /// </summary>
        protected override bool _CreateFolder(string path, FileFolderEntityType type)
        {
            bool mustCheck = true;

            var paths = PathManager.GetAllPaths(path);
            var foldersNames = PathManager.GetFoldersNames(path);

            FileFolderEntity parent = null;
            FileFolderEntity res = null;

            for (int i = 0; i < foldersNames.Count; i++)
            {
                if (mustCheck && i == 0)
                {
                    parent = GetResource(paths.First(), FileFolderEntityType.SP_Site);
                    if (parent == null)
                    {
                        // A missing site whose name has spaces is retried once with them stripped,
                        // e.g. "My Site/Docs/A" becomes "MySite/Docs/A"; a missing site without
                        // spaces is an error.
                        if (!paths[0].Contains(" "))
                        {
                            Utils.WriteLog(LogType.ERROR, GetName(), Messages.NonExistentSite(foldersNames[0]));
                            return false;
                        }

                        return _CreateFolder(string.Join("/", (new List<string> { paths[0].Replace(" ", "") }).Concat(foldersNames.Skip(1))), type);
                    }

                    continue;
                    
                }
                else if(mustCheck && i == 1 && type == FileFolderEntityType.SP_Folder)
                {
                    // Libraries are never created here; a missing one ends the whole operation.
                    parent = GetResource(paths[1], FileFolderEntityType.SP_Library);
                    if (parent == null)
                    {
                        Utils.WriteLog(LogType.ERROR, GetName(), Messages.NonExistentDocumentLibrary(foldersNames[0], foldersNames[1]));
                        return false;
                    }
                    continue;
                }

                // While lookups are still on, an existing level becomes the parent for the next
                // one and is not recreated.
                if (mustCheck)
                {
                    res = GetResource(paths[i], type);
                    if (res != null)
                    {
                        parent = res;
                        continue;
                    }
                }

                try
                {
                    // The component is pointed at the parent before creating, and the new folder's
                    // ids extend the parent's so it can serve as parent of the next level.
                    SetIDs(parent);
                    string id = sp.CreateFolder(foldersNames[i]);
                    parent = FileFolderEntity.GetSharePointFolder(new List<string>(parent.ids.Append(id)), paths[i], "", DateTime.Now);
                    Utils.WriteLog(LogType.INFO, GetName(), Messages.CreateFolder_Complete(paths[i]));
                    Utils.Add(parent);
                    mustCheck = false;
                }
                catch (Exception ex)
                {
                    // Only a name conflict is recovered from: the folder is then polled by path
                    // once per second for up to 60 tries (about a minute). Any other failure is
                    // rethrown.
                    if (!ex.Message.Contains("nameAlreadyExists"))
                        throw;

                    int attemps = 0;
                    do
                    {
                        parent = GetResource(paths[i], type);
                        if (parent != null)
                            break;

                        System.Threading.Thread.Sleep(1000);
                        attemps++;
                    } while (parent == null && attemps < 60);


                    if (parent == null)
                        return false;


                }
            }          

            return true;
        }
        #endregion


        #region delete
        /// <summary>
        /// An entity without ids is resolved by path first; if it cannot be found there is nothing
        /// to delete and the call returns quietly.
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

        /// <summary>
        /// Same resolution as file deletion, looked up as a folder instead.
        /// </summary>
        protected override void _DeleteFolder(FileFolderEntity res)
        {
            if (res.ids == null || !res.ids.Any())
                res = GetResource(res.path, FileFolderEntityType.SP_Folder);

            if (res == null)
                return;

            SetIDs(res);
            sp.DeleteResource();
        }
        #endregion


        #region download
        protected override void _Download(FileFolderEntity sourceRes, string destinationPath)
        {
            // Overwrite lets an existing local file be replaced; progress is tracked only for the
            // download's duration.
            this.progress = new ProgressEntity(this.nTask, sourceRes.path);
            sp.Overwrite = true;
            sp.LocalFile = PathManager.Check(destinationPath);
            SetIDs(sourceRes);
            sp.DownloadFile();
            this.progress = null;
        }
        #endregion


        #region get data
        protected override void _CollectResources(FileFolderEntity res)
        {
            // Targets the entity before any listing; for the root this only clears the target
            // fields. Files and unlisted types collect nothing.
            SetIDs(res);
            switch (res.type)
            {
                case FileFolderEntityType.SP_Root:
                    foreach (SharePointSite site in ListSites())
                        Utils.Add(FileFolderEntity.GetSite(site.Id, site.Name));
                    break;
                case FileFolderEntityType.SP_Site:
                    _ListLibraries(res);
                    break;
                case FileFolderEntityType.SP_Folder:
                case FileFolderEntityType.SP_Library:
                    _ListResources(res);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Pages through the children of the folder or library set by SetIDs until the resource
        /// marker is empty. Each child's ids are the parent's plus its own, and its path is the
        /// parent path plus "/" and its name. For example, parent ids [s, l] and path "S/L" with
        /// child "a.txt" of id "7" give [s, l, 7] and "S/L/a.txt". Files keep size and modified
        /// time; every other type is registered as a folder with its created time.
        /// </summary>
        private void _ListResources(FileFolderEntity parent)
        {
            do
            {
                sp.ListResources();
                foreach (SharePointResource item in sp.Resources)
                {
                    var ids = parent.ids.Append(item.Id).ToList();
                    var path = parent.path + "/" + item.Name;


                    if (item.Type == SharePointResourceTypes.srtFile)
                        Utils.Add(FileFolderEntity.GetSharePointFile(ids, path, item.WebURL, item.Size, DateTime.Parse(item.ModifiedTime.ToString())));
                    else
                        Utils.Add(FileFolderEntity.GetSharePointFolder(ids, path, item.WebURL, DateTime.Parse(item.CreatedTime.ToString())));
                }

            } while (sp.ResourceMarker != "");

        }

        private void _ListLibraries(FileFolderEntity res)
        {
            do
            {
                // SetIDs is repeated on every page; for a site it resets the site and library
                // fields but leaves the library marker, so the next page continues.
                SetIDs(res);
                sp.ListDocumentLibraries();
                foreach (SharePointDocumentLibrary library in sp.DocumentLibraries)
                {
                    // Library ids are the site ids plus the library id, matching the layout SetIDs
                    // reads for libraries.
                    Utils.Add(FileFolderEntity.GetDocumentLibrary(res.ids.Append(library.Id).ToList(), res.path + "/" + library.Name));
                }

            } while (sp.DocumentLibraryMarker != "");
        }

        /// <summary>
        /// Tries up to three times, clearing the target first so the listing is not scoped to a
        /// site. CatchError receives the counter by reference and may change how many retries
        /// remain. An empty list is returned when the loop ends without success.
        /// </summary>
        public List<SharePointSite> ListSites()
        {
            for (int attempts = 1; attempts <= 3; attempts++)
            {
                try
                {
                    sp.SiteId = "";
                    sp.DocumentLibrary = "";
                    sp.RemoteId = "";
                    sp.ListSites();
                    return sp.Sites.ToList();

                }
                catch (Exception ex)
                {
                    CatchError(ex, ref attempts, MethodName.ListSites, "");
                }
            }

            return new List<SharePointSite>();
        }
        #endregion



        #region utils

        public override string GetName()
        {
            return "Share Point";
        }

        public override PlatformType GetPlatformType()
        {
            return PlatformType.SharePoint;
        }

        /// <summary>
        /// Points the component at an entity, returning true once it is targeted or false after
        /// varglobal.maxAttempts tries. All four targeting fields are cleared first so values from
        /// the previous entity don't carry over. Library, folder and file entities need at least
        /// two ids (site, library), with the item's own id last.
        /// </summary>
        private bool SetIDs(FileFolderEntity res)
        {
            for (int attempts = 1; attempts <= varglobal.maxAttempts; attempts++)
            {
               
                try
                {
                    sp.SiteId = "";
                    sp.DocumentLibrary = "";
                    sp.RemoteId = "";
                    sp.RemotePath = "";

                    if(res.type == FileFolderEntityType.SP_Root)
                        return true;;

                    switch (res.type)
                    {
                        case FileFolderEntityType.SP_Site:
                            sp.SiteId = res.ids[0];
                            sp.DocumentLibrary = "";
                            return true;
                        case FileFolderEntityType.SP_Library:
                            sp.SiteId = res.ids[0];
                            sp.DocumentLibrary = res.ids[1];
                            // Lists the library, pausing 1 s each time, until the listing is empty
                            // or its first item belongs to this library, so the component reflects
                            // the new target.
                            do
                            {
                                sp.RemoteId = "";

                                System.Threading.Thread.Sleep(1000);

                                sp.ListResources();

                            } while (sp.Resources.Any() && sp.Resources[0].DocumentLibraryId != res.ids[1]);

                            // The probe listing left a page marker; clearing it makes the next
                            // ListResources start from the first page.
                            sp.ResourceMarker = "";

                            return true;
                        case FileFolderEntityType.SP_Folder:
                            sp.SiteId = res.ids[0];
                            sp.DocumentLibrary = res.ids[1];
                            sp.RemoteId = res.ids.Last();

                            // Same wait as for libraries but 500 ms apart, matching the first
                            // item's parent id against the folder id.
                            do
                            {
                                sp.RemoteId = res.ids.Last();

                                System.Threading.Thread.Sleep(500);

                                sp.ListResources();
                            } while (sp.Resources.Any() && sp.Resources[0].ParentId != sp.RemoteId);

                            sp.ResourceMarker = "";
                            return true;
                        case FileFolderEntityType.SP_File:
                            sp.SiteId = res.ids[0];
                            sp.DocumentLibrary = res.ids[1];
                            sp.RemoteId = res.ids.Last();

                            // For a file, the item's own info is fetched until the returned id
                            // matches the target, with no pause between tries.
                            do
                            {
                                sp.RemoteId = res.ids.Last();
                                sp.GetResourceInfo();
                            } while (sp.Resources.Any() && sp.Resources[0].Id != sp.RemoteId);

                            return true;
                        // Other types leave the switch without returning, so the loop repeats them
                        // until the attempts run out and false is returned.
                        default:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // A not-found error counts as success, and the target fields set before the
                    // failing call stay in place for the caller.
                    if (ExceptionMessages.CheckMessage(ex.Message.ToLower(), ExceptionMessages.notFound))
                        return true;

                    CatchError(ex, ref attempts, MethodName.GetResources, res.path);
                }
            }

            return false;
        }
        

        public void _setEvents()
        {
            this.sp.OnProgress += (object s, SharepointProgressEventArgs e) =>
            {
                // Forwards transfer counts and percentage to the progress entity of the current
                // upload or download.
                this.progress.Set(e.BytesTransferred, e.TotalBytes, e.PercentDone);
            };

            
            sp.OnLog += (object s, SharepointLogEventArgs e) =>
            {
                // Only throttling messages matter. The first digit run after the key is stored,
                // e.g. "retryAfterSeconds":12 yields 12; a message with no digits leaves the
                // previous value.
                if (!e.Message.Contains("retryAfterSeconds"))
                    return;

                List<string> words = e.Message.Split('"').ToList();
                string num = new string(e.Message.Substring(e.Message.IndexOf("retryAfterSeconds") + "retryAfterSeconds".Length).SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());

                if (Int32.TryParse(num, out int seconds))
                    this.retryAfterSeconds = seconds;
            };
        }
        #endregion

        internal Dictionary<string, string> GetData()
        {
            // Exposes the component's UserID configuration value under the key "userID".
            return new Dictionary<string, string> { { "userID", this.sp.Config("UserID") } };
        }
    }
}
