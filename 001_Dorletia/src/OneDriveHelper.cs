/*
 * Wraps an nsoftware OneDrive component and turns the resources it returns into FileFolderEntity
 * values. Each method picks its target by setting the component's RemotePath and RemoteId before
 * the call. GetId resolves a path through GetResource, and Convert maps a returned resource to an
 * entity.
 */
using nsoftware.CloudStorage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace Dorletia.OnedriveModule
{
    public class OneDriveHelper
    {
        OneDrive onedrive;
        private Dictionary<string, string> path_id = new Dictionary<string, string>();

        public OneDriveHelper(OneDrive onedrive)
        {

            this.onedrive = onedrive;
        }
        public List<OneDriveResource> GetChildren(string id)
        {
            // RemotePath is cleared so the listing targets the item by RemoteId alone.
            // ListResources is called again while ResourceMarker is non-empty, so the loop ends
            // only when no further page marker is reported.
            onedrive.RemotePath = "";
            onedrive.RemoteId = id;

            do
            {
                onedrive.ListResources();
            } while (onedrive.ResourceMarker != "");

            return onedrive.Resources.ToList();

        }
        public OneDriveResource GetResource(string path)
        {
            // A leading slash is added, so "Docs/a.txt" and "/Docs/a.txt" query the same remote
            // path.
            if (!path.StartsWith("/"))
            {
                path = "/" + path;
            }

            OneDriveResource od = null;
            onedrive.RemotePath = path;
            onedrive.RemoteId = "";            

            // Any exception from GetResourceInfo, such as for a missing path, leaves od null,
            // which GetId passes on as null.
            try
            {
                onedrive.GetResourceInfo();
                od = onedrive.Resources[0];
            }
            catch (Exception)
            {
                
            }
            // Both selectors are cleared so the next call does not start from this path.
            onedrive.RemotePath = "";
            onedrive.RemoteId = "";
            return od;

        }

        public string GetId(string path)
        {
            if (path_id.ContainsKey("/"+path))
            {
                return path_id["/" + path];
            }
            // An empty path gives an empty id without a remote lookup.
            if (path == "")
            {
                return "";
            }

                var od = GetResource(path);
            if (od == null)
            {
                return null;
            }
            return od.Id;
        }
        public FileFolderEntity Convert(OneDriveResource res)
        {
           // Files use their modified time and folders their created time. RoundtripKind keeps the
           // kind that a "Z" or offset suffix sets.
           var datestring= res.Type == OneDriveResourceTypes.otFile ? res.ModifiedTime : res.CreatedTime ;
            var datetime = DateTime.Parse(datestring, null, DateTimeStyles.RoundtripKind);
            // Remove(0, 1) drops the first character of the path, so "/Docs/a.txt" becomes
            // "Docs/a.txt".
            return res.Type == OneDriveResourceTypes.otFile
                ? FileFolderEntity.GetOneDriveFile(res.Id, res.Path.Remove(0, 1), res.WebURL, res.Size, datetime)
                : FileFolderEntity.GetOneDriveFolder(res.Id, res.Path.Remove(0, 1), res.WebURL, datetime);
         
        }

    }
}
