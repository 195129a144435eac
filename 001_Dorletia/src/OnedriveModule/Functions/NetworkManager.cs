/*
 * Wraps file operations on a network share so that each one runs directly first and, if it throws,
 * authenticates with the command-line network credentials and runs once more. Creating files and
 * folders, reading bytes, deleting, downloading and collecting resources go through the Helper
 * built in the constructor. Resource lookup, child listing and existence checks reuse the base
 * platform manager. A failed authentication gives a different result per operation: null, an empty
 * list, false, or an exception for deletes and existence checks. The retry call has no guard, so
 * an error on the second attempt reaches the caller.
 */
using Dorletia.OnedriveModule;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorletia.OnedriveModule
{
    public class NetworkManager : APlatformManager
    {
        /// <summary>
        /// Built from the client name and true in the constructor, and used by every file-level
        /// operation below.
        /// </summary>
        Helper helper;
        #region constructors
        public NetworkManager(string clientName) : base(clientName)
        {
            helper = new Helper(clientName, true);
        }
        #endregion
        #region _private_methods
        /// <summary>
        /// Logs the authentication step, then asks the global login manager to authenticate the
        /// given network path with the username and password from the command-line parameters, and
        /// returns its answer.
        /// </summary>
        public static bool Auth(string networkPath)
        {
            SingleTaskManager.WriteLog("NetworkManager", LogType.STEP, Messages.Step_Authentication);
            return varglobal.loginManager.NetworkAuthentication(CommandLine.Parameters.NETusername, CommandLine.Parameters.NETpassword, networkPath); // checks authentication
        }
        protected override string _CreateFile(string path, FileFolderEntityType type, byte[] bytes, FileFolderEntity parent)
        {
            try { return helper._CreateFile(path, bytes); }
            catch (Exception) { }
            // The target does not exist yet, so authentication is done against its parent folder
            // rather than the path being created.
            if (Auth(PathManager.GetParent(path))) // check authentication
            {
                return helper._CreateFile(path, bytes);
            }
            return null;
        }
        protected override (bool, FileFolderEntity) _CreateFolder(string path, FileFolderEntityType type, FileFolderEntity parent)
        {
            try { return helper._CreateFolder(path); }
            catch (Exception) { }
            if (Auth(PathManager.GetParent(path))) // check authentication
            {
                return helper._CreateFolder(path);
            }
            return (false, null);
        }
        protected override bool _Download(FileFolderEntity sourceRes, string destinationPath)
        {
            // Any exception from the first attempt, not only an access error, leads to an
            // authentication attempt and one retry.
            try { helper.Download(sourceRes.path, destinationPath); return true; }
            catch (Exception) { }
            if (Auth(sourceRes.path)) // check authentication
            {
                helper.Download(sourceRes.path, destinationPath);
                return true;
            }
            return false;
        }
        protected override void _DeleteFile(FileFolderEntity res)
        {
            // Unlike the create and read methods, deletion reports a failed authentication by
            // throwing, so it is not silently skipped.
            try { helper._DeleteFile(res.path); }
            catch (Exception) {
                if (Auth(res.path)) // check authentication
                {
                    helper._DeleteFile(res.path);
                }
                else
                {
                    throw new Exception(Messages.NetworkAuthentication_Failed(res.path));
                }
            }
        }
        protected override void _DeleteFolder(FileFolderEntity res)
        {
            try { helper._DeleteFolder(res.path); }
            catch (Exception) {
                if (Auth(res.path)) // check authentication
                {
                    helper._DeleteFolder(res.path);
                }
                else
                {
                    throw new Exception(Messages.NetworkAuthentication_Failed(res.path));
                }
            }
        }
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
            // When the first lookup throws and authentication then fails, null is returned instead
            // of the exception.
            try { return base.GetResource(path, type); }
            catch (Exception) { }
            if (!Auth(path)) // check authentication
            {
                return null;
            }
            return base.GetResource(path, type);
        }
        public override List<FileFolderEntity> GetChildren(FileFolderEntity res, bool checkInUtils, Action<FileFolderEntity> processFileFunc)
        {
            try
            { return base.GetChildren(res, checkInUtils, processFileFunc); }
            catch (Exception) { }
            if (Auth(res.path)) // check authentication
            {
                return base.GetChildren(res, checkInUtils, processFileFunc);
            }
            // An empty list, not null, is returned when authentication fails, so callers can
            // iterate the result without a check.
            return new List<FileFolderEntity>();
        }
        public override Outcome Exists(string path, FileFolderEntityType type)
        {
            try
            { return base.Exists(path, type); }
            catch { }
            // Here a failed authentication throws an exception with the authentication-failed
            // message for the path instead of returning an Outcome.
            if (Auth(path)) // check authentication
            {
                return base.Exists(path, type);
            }
            throw new Exception(Messages.NetworkAuthentication_Failed(path));
        }
        public override byte[] GetBytes(string filePath)
        {
            try { return helper.GetBytes(filePath); }
            catch (Exception) { }
            if (Auth(filePath)) // check authentication
            {
                return helper.GetBytes(filePath);
            }
            return null;
        }
        protected override List<FileFolderEntity> _CollectResources(FileFolderEntity res, Action<FileFolderEntity> processFileFunc)
        {
            try
            { return helper.CollectResources(res.path, processFileFunc); }
            catch (Exception) { }
            if (Auth(res.path))
            {
                return helper.CollectResources(res.path, processFileFunc);
            }
            return new List<FileFolderEntity>();
        }
        protected override FileFolderEntity GetRoot(string path)
        {
            // Builds a UNC-style root from the first two folder names of the path: if they are
            // "srv" and "data", the root is \\srv\data; with fewer names, Take stops early and the
            // root is shorter.
            string name = @"\\" + string.Join(@"\", PathManager.GetFoldersNames(path).Take(2));
            // The root is a local folder entity stamped with the current time.
            return FileFolderEntity.GetLocalFolder(name, DateTime.Now);
        }

        #endregion
    }
}
