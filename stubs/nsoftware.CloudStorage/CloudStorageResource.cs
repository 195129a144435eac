// Stand-in for the resource entries (files and folders) that the nsoftware Cloud Storage components list:
// the fields of a Graph driveItem that the callers read.

namespace nsoftware.CloudStorage
{
    public abstract class CloudStorageResource
    {
        public string Id { get; internal set; } = "";
        public string Name { get; internal set; } = "";
        /// <summary>Path from the drive root, starting with "/" (the root itself is "/").</summary>
        public string Path { get; internal set; } = "";
        public string WebURL { get; internal set; } = "";
        public long Size { get; internal set; }
        /// <summary>ISO 8601 date as Graph gives it.</summary>
        public string ModifiedTime { get; internal set; } = "";
        /// <summary>ISO 8601 date as Graph gives it.</summary>
        public string CreatedTime { get; internal set; } = "";

        internal bool IsFile;
    }
}
