// Stand-in for the nsoftware Cloud Storage SharePoint component: the sites, document libraries (Graph drives) and
// items of SharePoint through Microsoft Graph v1.0.
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace nsoftware.CloudStorage
{
    public class SharePoint : CloudStorageComponent<SharePointResource>
    {
        public string SiteId { get; set; } = "";
        /// <summary>Id of the document library (the Graph drive) the items are in.</summary>
        public string DocumentLibrary { get; set; } = "";
        /// <summary>Next page of ListDocumentLibraries ("" = no more pages).</summary>
        public string DocumentLibraryMarker { get; set; } = "";
        public List<SharePointDocumentLibrary> DocumentLibraries { get; } = new List<SharePointDocumentLibrary>();

        protected override string DriveUrl => "/drives/" + DocumentLibrary;

        /// <summary>Lists the sites of the tenant; fails when the token is not valid.</summary>
        public void ListSites()
        {
            Call(HttpMethod.Get, "/sites");
        }

        /// <summary>Lists one page of the document libraries of SiteId into DocumentLibraries.</summary>
        public void ListDocumentLibraries()
        {
            JsonElement page = Call(HttpMethod.Get, DocumentLibraryMarker != "" ? DocumentLibraryMarker : $"/sites/{System.Uri.EscapeDataString(SiteId)}/drives").RootElement;
            DocumentLibraries.Clear();
            DocumentLibraries.AddRange(page.GetProperty("value").EnumerateArray()
                .Select(d => new SharePointDocumentLibrary { Id = Str(d, "id"), Name = Str(d, "name") }));
            DocumentLibraryMarker = NextLink(page);
        }
    }

    public enum SharePointResourceTypes
    {
        rtFile,
        rtFolder
    }

    public class SharePointResource : CloudStorageResource
    {
        public SharePointResourceTypes Type => IsFile ? SharePointResourceTypes.rtFile : SharePointResourceTypes.rtFolder;
    }

    public class SharePointDocumentLibrary
    {
        public string Id { get; internal set; } = "";
        public string Name { get; internal set; } = "";
    }

    public class SharePointSite
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string URL { get; set; } = "";
    }
}
