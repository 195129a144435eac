using Dorletia.OnedriveModule;
using System;
using System.Collections.Generic;

namespace Dorletia
{
    /// <summary>
    /// The members of APlatformManager that a GraphManager does not serve: files move through the platform managers.
    /// </summary>
    public partial class GraphManager : APlatformManager
    {
        protected override string _CreateFile(string path, FileFolderEntityType type, byte[] bytes, FileFolderEntity parent) => throw new NotSupportedException();
        protected override FileFolderEntity GetRoot(string path) => throw new NotSupportedException();
        protected override (bool, FileFolderEntity) _CreateFolder(string path, FileFolderEntityType type, FileFolderEntity parent) => throw new NotSupportedException();
        protected override void _DeleteFile(FileFolderEntity res) => throw new NotSupportedException();
        protected override void _DeleteFolder(FileFolderEntity res) => throw new NotSupportedException();
        protected override bool _Download(FileFolderEntity sourceRes, string destinationPath) => throw new NotSupportedException();
        public override PlatformType GetPlatformType() => PlatformType.SharePoint;
        protected override List<FileFolderEntity> _CollectResources(FileFolderEntity res, Action<FileFolderEntity> action) => throw new NotSupportedException();
    }
}
