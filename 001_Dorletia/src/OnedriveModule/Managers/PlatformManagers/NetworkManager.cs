/*
 * Runs file and folder operations on a network path. Before each call it authenticates against
 * that path, then passes the work to a Helper, or to the base class for lookups, existence checks
 * and child listings. Authentication uses the network user name and password from the command-line
 * parameters and is repeated on every operation. When it fails, reads and creates return null,
 * false or an empty list, and downloads and collection do nothing. Deletes and existence checks
 * throw instead.
 */
using System;
using System.Collections.Generic;

namespace Dorletia.OnedriveModule.Managers.PlatformManagers
{
    internal class NetworkManager : APlatformManager
    {
        private Helper helper;

        public NetworkManager()
        {
            this.helper = new Helper(true);
        }

        /// <summary>
        /// Logs an authentication step, then returns the login result for this specific path;
        /// nothing here remembers an earlier success, so each operation pays for a fresh login.
        /// </summary>
        public static bool Auth(string networkPath)
        {
            Utils.WriteLog(LogType.STEP, "Network", Messages.Step_Authentication);
            return Managers.LoginManager.NetworkAuthentication(CommandLine.Parameters.NETusername, CommandLine.Parameters.NETpassword, networkPath);
        }


        #region write/create
        protected override string _CreateFile(string path, FileFolderEntityType type, byte[] bytes)
        {
            if (Auth(path))
                return this.helper._CreateFile(path, bytes);

            return null;
        }

        protected override bool _CreateFolder(string path,  FileFolderEntityType type)
        {
            if (!Auth(path))
                return false;
            return this.helper._CreateFolder(path);
        }
        #endregion


        #region download
        protected override void _Download(FileFolderEntity sourceRes, string destinationPath)
        {
            if (Auth(sourceRes.path))
                this.helper.Download(sourceRes.path, destinationPath);
        }
        #endregion


        #region delete
        /// <summary>
        /// Unlike the read paths, a failed login raises an exception naming the path, so the caller
        /// learns the delete did not happen; folder deletion does the same.
        /// </summary>
        protected override void _DeleteFile(FileFolderEntity res)
        {
            if (!Auth(res.path))
                throw new Exception(Messages.NetworkAuthentication_Failed(res.path));

            this.helper._DeleteFile(res.path);
        }

        protected override void _DeleteFolder(FileFolderEntity res)
        {
            if (!Auth(res.path))
                throw new Exception(Messages.NetworkAuthentication_Failed(res.path));

            this.helper._DeleteFolder(res.path);
        }
        #endregion



        #region get data
        public override string GetName()
        {
            return "Network";
        }

        public override PlatformType GetPlatformType()
        {
            return PlatformType.Network;
        }

        public override FileFolderEntity GetResource(string path, FileFolderEntityType type)
        {
            if (!Auth(path))
                return null;

            return base.GetResource(path, type);
        }

        public override List<FileFolderEntity> GetChildren(FileFolderEntity res)
        {
            if(!Auth(res.path))
                return new List<FileFolderEntity>();

            return base.GetChildren(res);
        }

        /// <summary>
        /// A failed login throws here rather than yielding an Outcome value, so callers must handle
        /// an exception as well as the three outcomes.
        /// </summary>
        public override Outcome Exists(string path, FileFolderEntityType type)
        {
            if (!Auth(path))
                throw new Exception(Messages.NetworkAuthentication_Failed(path));

            return base.Exists(path, type);
        }

        public override byte[] GetBytes(string filePath)
        {
            if (!Auth(filePath))
                return null;

            return this.helper.GetBytes(filePath);
        }

        
        protected override void _CollectResources(FileFolderEntity res)
        {
            if (!Auth(res.path))
                return;

            this.helper.CollectResources(res.path);
        }
        #endregion


    }
}
