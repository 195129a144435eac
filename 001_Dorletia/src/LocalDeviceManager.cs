using System;
using System.Collections.Generic;

namespace Dorletia.OnedriveModule
{
    public class LocalDeviceManager : APlatformManager
    {
        private Helper helper;
        public LocalDeviceManager(string clientName) : base(clientName)
        {
            helper = new Helper(clientName, false);
        }

        protected override string _CreateFile(string path, FileFolderEntityType type, byte[] bytes, FileFolderEntity parent) => helper._CreateFile(path, bytes);

        protected override (bool, FileFolderEntity) _CreateFolder(string path, FileFolderEntityType type, FileFolderEntity parent) => helper._CreateFolder(path);

        protected override void _DeleteFile(FileFolderEntity res) => helper._DeleteFile(res.path);

        protected override void _DeleteFolder(FileFolderEntity res) => helper._DeleteFolder(res.path);

        protected override bool _Download(FileFolderEntity sourceRes, string destinationPath)
        {
            helper.Download(sourceRes.path, destinationPath);
            return true;
        }

        public override byte[] GetBytes(string filePath) => helper.GetBytes(filePath);

        public override string GetName() => "Local Device";

        public override PlatformType GetPlatformType() => PlatformType.FileFolder;

        protected override List<FileFolderEntity> _CollectResources(FileFolderEntity res, Action<FileFolderEntity> processFileFunc = null) => helper.CollectResources(res.path, processFileFunc);

        protected override FileFolderEntity GetRoot(string path) => FileFolderEntity.GetLocalFolder((path.StartsWith("/") ? "/" : "") + PathManager.GetFoldersNames(path)[0], DateTime.Now);
    }
}
