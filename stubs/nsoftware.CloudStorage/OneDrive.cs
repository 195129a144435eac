// Stand-in for the nsoftware Cloud Storage OneDrive component: a user's OneDrive drive through Microsoft Graph v1.0.
using System.Net.Http;

namespace nsoftware.CloudStorage
{
    public class OneDrive : CloudStorageComponent<OneDriveResource>
    {
        /// <summary>Id of the drive the items are in.</summary>
        public string Drive { get; set; } = "";

        protected override string DriveUrl => "/drives/" + Drive;

        /// <summary>Lists the drives of the user set with Config("UserId=..."); fails when the user or the token is not valid.</summary>
        public void ListDrives()
        {
            string user = Config("UserId");
            Call(HttpMethod.Get, user != "" ? $"/users/{System.Uri.EscapeDataString(user)}/drives" : "/me/drives");
        }
    }

    public enum OneDriveResourceTypes
    {
        otFile,
        otFolder
    }

    public class OneDriveResource : CloudStorageResource
    {
        public OneDriveResourceTypes Type => IsFile ? OneDriveResourceTypes.otFile : OneDriveResourceTypes.otFolder;
    }
}
