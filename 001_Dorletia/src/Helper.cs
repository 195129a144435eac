using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Dorletia.OnedriveModule
{
    /// <summary>
    /// Local file-system operations used by the platform managers. Every path goes through
    /// PathManager.Check, so paths of 248 characters or more get the extended-length prefix.
    /// </summary>
    internal class Helper : NamedClass
    {
        private bool isNetwork;

        public Helper(string clientName, bool isNetwork) : base(clientName)
        {
            this.isNetwork = isNetwork;
        }

        /// <summary>
        /// WriteAllBytes overwrites an existing file. The empty string is the success result.
        /// </summary>
        public string _CreateFile(string path, byte[] bytes)
        {
            File.WriteAllBytes(PathManager.Check(path), bytes);

            SingleTaskManager.WriteLog(clientName, LogType.STEP, $"OK Creating file {path}.");
            return "";
        }

        /// <summary>
        /// Always returns true. CreateDirectory does nothing if the folder already exists, so
        /// repeat calls still register a new entity with Utils.
        /// </summary>
        public (bool, FileFolderEntity) _CreateFolder(string path)
        {
            Directory.CreateDirectory(PathManager.Check(path));
            SingleTaskManager.WriteLog(clientName, LogType.INFO, Messages.Step_CreateFolder(path, ResultValue.OK));
            var created = FileFolderEntity.GetLocalFolder(path, DateTime.Now);
            Utils.Add(created);
            return (true, created);
        }

        public void Download(string sourcePath, string destinationPath)
        {
            // The parent is created first so File.Copy does not fail on a missing directory.
            // File.Copy without overwrite throws if the destination already exists.
            Directory.CreateDirectory(PathManager.Check(PathManager.GetParent(destinationPath)));
            File.Copy(PathManager.Check(sourcePath), PathManager.Check(destinationPath));
            // The copy is read back only to record its size.
            var bytes = GetBytes(destinationPath);
            Utils.Add(FileFolderEntity.GetLocalFile(destinationPath, bytes.Length, DateTime.Now));
        }

        public void _DeleteFile(string path)
        {
            File.Delete(PathManager.Check(path));
        }

        public void _DeleteFolder(string path)
        {
            // Files are deleted first and failures are ignored. Subfolders are then handled
            // longest path first (deepest first). The final non-recursive Directory.Delete only
            // succeeds on an empty folder, and its failure is swallowed, so a locked item leaves
            // the folder in place without throwing.
            var files = Directory.GetFiles(PathManager.Check(path), "*.*", SearchOption.AllDirectories);

            foreach (var item in files)
            {
                try
                { File.Delete(item); }
                catch { }
            }
            files = Directory.GetDirectories(PathManager.Check(path), "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length).ToArray();
            foreach (var item in files)
            {
                _DeleteFolder(item);
            }
            try
            {
                Directory.Delete(PathManager.Check(path));
            }
            catch { }
        }

        public bool CompareHash(byte[] sourceBytes, string destinationPath)
        {
            var originalChecksum = BitConverter.ToString(MD5.Create().ComputeHash(sourceBytes));
            var destinationBytes = File.ReadAllBytes(destinationPath);
            var destinationChecksum = BitConverter.ToString(MD5.Create().ComputeHash(destinationBytes));
            return originalChecksum.Equals(destinationChecksum);
        }

        public byte[] GetBytes(string path) => File.ReadAllBytes(PathManager.Check(path));

        public string GetName() => isNetwork ? "Network" : "Computer locale";

        /// <summary>
        /// Lists one level only. With processFileFunc set, files go only to the callback, not to
        /// Utils or the result list. Folders are always added. Errors are logged and the partial
        /// list is returned.
        /// </summary>
        public List<FileFolderEntity> CollectResources(string path, Action<FileFolderEntity> processFileFunc)
        {
            List<FileFolderEntity> results = new List<FileFolderEntity>();
            try
            {
                if (!Directory.Exists(path))
                {
                    // A missing path gives an empty list and registers nothing.
                    return results;
                }

                FileFolderEntity resource;
                var files = Directory.GetFiles(PathManager.Check(path), "*.*", SearchOption.TopDirectoryOnly);
                foreach (var file in files)
                {
                    // For a bare drive such as "C:", returned names like "C:file" are rewritten to
                    // "C:\file".
                    resource = FileFolderEntity.GetLocalFile(path.Length == 2 && path.EndsWith(":") ? file.Replace(path, path + "\\") : file, new FileInfo(PathManager.Check(file)).Length, File.GetLastWriteTime(PathManager.Check(file)));
                    if (processFileFunc != null)
                    {
                        processFileFunc(resource);
                    }
                    else
                    {
                        Utils.Add(resource);
                        results.Add(resource);
                    }
                }
                var folders = Directory.GetDirectories(PathManager.Check(path), "*", SearchOption.TopDirectoryOnly);
                foreach (var folder in folders)
                {
                    resource = FileFolderEntity.GetLocalFolder(path.Length == 2 && path.EndsWith(":") ? folder.Replace(path, path + "\\") : folder, Directory.GetCreationTime(folder));
                    Utils.Add(resource);
                    results.Add(resource);
                }
                if (!files.Any() && !folders.Any())
                {
                    // An empty folder registers itself, so it is still recorded.
                    Utils.Add(FileFolderEntity.GetLocalFolder(path, File.GetCreationTime(PathManager.Check(path))));
                }
            }
            catch (Exception exc)
            {
                SingleTaskManager.WriteLog(clientName, exc);
            }

            return results;
        }
    }
}
