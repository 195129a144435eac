using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Dorletia.OnedriveModule
{
    /// <summary>
    /// Path helpers that handle backslash (drive and UNC) and "/" separated paths.
    /// </summary>
    public class PathManager
    {
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int GetShortPathName(string lpszLongPath, StringBuilder lpszShortPath, int cchBuffer);

        /// <summary>
        /// Iteration paths end in organization\iteration. For example, "D:\bk\org1\002_a_b" gives
        /// "org1", the name "002_a_b" and the backup ID "a_b".
        /// </summary>
        public static string GetOrganizationNameFromIterationPath(string path)
        {
            var parts = path.Split('\\', '/');
            return parts[parts.Length - 2];
        }

        public static string GetIterationNameFromIterationPath(string path)
        {
            var parts = path.Split('\\', '/');
            return parts.Last();
        }

        public static string GetBackupIDFromIterationPath(string path)
        {
            var parts = GetIterationNameFromIterationPath(path);
            // Only the text before the first underscore is dropped. The rest is rejoined because
            // backup IDs themselves contain underscores (see GUID creation below).
            return string.Join("_", parts.Split('_').Skip(1));
        }

        public static string ExtractOneDrivePathFromLocalPath(string path, string organization) // [backupFolderName] -> souceUserMailAddress -> (subFolder+)FolderToRestore
        {
            var parts = GetFoldersNames(path);
            int index = parts.IndexOf(organization);
            // For example, [bk, org, iter, user, Docs, A] gives "Docs/A". If organization is
            // missing, IndexOf returns -1 and two segments are skipped.
            return string.Join("/", parts.Skip(index + 3));
        }

        public static string ExtractSharePointPathFromLocalPath(string path, string organization, string spSiteName) // [backupFolderName] -> souceUserMailAddress -> (subFolder+)FolderToRestore
        {
            var parts = GetFoldersNames(path);
            int index = parts.IndexOf(organization);

            parts = parts.Skip(index + 2).ToList();

            // The segment after the iteration folder is replaced by the site name. For example,
            // [org, iter, x, Docs] gives "spSiteName/Docs".
            parts[0] = spSiteName;

            return string.Join("/", parts);
        }
        public static bool HasExtension(string path, List<string> extensions)
        {
            // Compares the lowercased text after the last dot, so the list must hold lowercase
            // extensions without the dot. A path with no dot compares as a whole.
            var extension = path.Split('.').Last().ToLower();
            return extensions.Contains(extension);
        }

        public static bool IsNetworkPath(string path)
        {
            // "\\?\UNC\" counts as network, while a plain "\\?\" prefix is local.
            return path.StartsWith(@"\\?\UNC\") || (path.StartsWith(@"\\") && !path.StartsWith(@"\\?\"));
        }

        public static string Check(string path)
        {
            // Paths under 248 characters are returned unchanged. Longer ones get the
            // extended-length prefix, so "\\srv\share\..." becomes "\\?\UNC\srv\share\...".
            if (path.Length < 248)
            {
                return path;
            }

            if (path.StartsWith(@"\\?\UNC\"))
            {
                return path;
            }

            if (path.StartsWith(@"\\?\"))
            {
                return path;
            }

            if (path.StartsWith(@"\\"))
            {
                return path.Replace(@"\\", @"\\?\UNC\");
            }
            return $@"\\?\" + path;
        }

        public static string GetParent(string path)
        {
            var separator = GetSeparator(path);

            // Trailing separators are trimmed first, so "a\b\" gives "a". A path without a
            // separator gives "".
            path = path.TrimEnd(separator[0]);
            if (path.Contains(separator))
            {
                return path.Remove(path.LastIndexOf(separator));
            }
            return "";
        }

        public static string Combine(params string[] paths)
        {
            var separator = GetSeparator(paths[0]);
            return CombineWithSeparator(separator, paths);
        }

        public static string CombineWithSeparator(string separator, params string[] paths)
        {
            // Trims the elements of the caller's array in place. For example, ("C:\x\", "/y/")
            // with "\" gives "C:\x\y", and every "/" or "\" becomes the separator.
            for (int i = 0; i < paths.Count(); i++)
            {
                if (i != 0)
                {
                    paths[i] = paths[i].TrimStart('/').TrimStart('\\');
                }
                paths[i] = paths[i].TrimEnd('/').TrimEnd('\\');
            }

            string path = string.Join(separator, paths);
            path = path.Replace("/", separator).Replace("\\", separator);
            return path;
        }

        public static string GetSeparator(string path)
        {
            // Returns a backslash if one is present, or for a bare drive such as "C:". Otherwise
            // it returns "/".
            if (!path.Contains(@"\"))
            {
                if (path.Length != 2 || !path.EndsWith(":"))
                {
                    return @"/";
                }
            }
            return @"\";
        }

        public static List<string> GetFoldersNames(string path)
        {
            if (path == "")
            {
                return new List<string>();
            }
            var separator = GetSeparator(path);
            if (!path.Contains(separator))
            {
                return new List<string> { path };
            }
            // Empty segments are dropped, so leading or doubled separators yield no "" entries.
            return path.Split(separator[0]).Where(x => !x.IsNullOrEmpty()).ToList();
        }
        /// <summary>
        /// Returns cumulative prefixes. For example, "a\b\c" gives [a, a\b, a\b\c]. For UNC
        /// "\\srv\share\d" the server and share prefixes are skipped, leaving ["\\srv\share\d"].
        /// </summary>
        public static List<string> GetAllPaths(string path, PlatformType platformType)
        {
            var folders = GetFoldersNames(path);
            // A rooted local path (Linux) keeps its leading "/"
            var root = platformType == PlatformType.FileFolder && path.StartsWith("/") ? "/" : "";
            if (folders.Count() == 1)
            {
                return folders.Select(f => root + f).ToList();
            }
            var results = new List<string>();

            var separator = GetSeparator(path);
            string next;
            foreach (var folder in folders)
            {
                if (results.Count() == 0)
                {
                    next = root + folder;
                }
                else
                {
                    next = results.Last() + separator + folder;
                }
                if (platformType == PlatformType.Network && !next.StartsWith(@"\\"))
                {
                    next = @"\\" + next;
                }
                results.Add(next);
            }
            if (path.StartsWith(@"\\") && results.Count > 2)
            {
                results = results.Skip(2).ToList();
            }
            return results;
        }

        public static string BuildIterationFolderPath(string destinationPath, string backupFolderName, int index, string backupId, string separator)
        {
            return Combine(destinationPath != "" ? destinationPath : "", backupFolderName, BuildIterationFolderName(index, backupId));
        }

        /// <summary>
        /// Index 0 gives "FULL_id". Others are zero-padded to three digits, so 7 gives "007_id" and
        /// 1234 stays "1234_id".
        /// </summary>
        public static string BuildIterationFolderName(int index, string backupId)
        {
            if (index == 0)
            {
                return "FULL_" + backupId;
            }
            else
            {
                return index.ToString().PadLeft(3, '0') + "_" + backupId;
            }
        }

        /// <summary>
        /// Resolution order: an explicit ItemGuid first, then a new GUID if no .ibi file exists,
        /// then the first file whose Product matches the command, then the first file. The folder
        /// is created if missing, and network folders go through NetworkManager.
        /// </summary>
        public static void GetIbiPath(out string backupID, out string ibiPath, out bool justExists)
        {
            string folder = CommandLine.Parameters.OrgPath;
            if (folder.IsNullOrEmpty())
            {
                folder = Combine(CommandLine.Parameters.DestinationPath, CommandLine.Parameters.Domain);
            }
            if (!Directory.Exists(Check(folder)) && PathManager.IsNetworkPath(folder))
            {
                new NetworkManager("Network - Destination client").CreateFolder(folder, FileFolderEntityType.FN_Folder, null);
            }
            else if (!Directory.Exists(Check(folder)) && !PathManager.IsNetworkPath(folder))
            {
                Directory.CreateDirectory(Check(folder));
            }

            backupID = CommandLine.Parameters.ItemGuid;
            if (!backupID.IsNullOrEmpty())
            {
                ibiPath = Combine(folder, backupID + ".ibi");
                justExists = File.Exists(ibiPath);
                return;
            }
            var ff = Directory.GetFiles(folder, "*.ibi", SearchOption.TopDirectoryOnly);
            if (!ff.Any())
            {
                // The GUID's dashes become underscores, and the ID keeps those underscores.
                backupID = Guid.NewGuid().ToString().Replace("-", "_");
                ibiPath = Combine(folder, backupID + ".ibi");
                justExists = false;
                return;
            }

            var compareString = varglobal.command == Command365.BACKUPONEDRIVE || varglobal.command == Command365.RESTOREONEDRIVE ? "O" :
                varglobal.command == Command365.BACKUPSHAREPOINT || varglobal.command == Command365.RESTORESHAREPOINT ? "S" :
                varglobal.command == Command365.BACKUPTEAMS || varglobal.command == Command365.RESTORETEAMS ? "T" :
                varglobal.command == Command365.BACKUP || varglobal.command == Command365.SINGLERESTORE || varglobal.command == Command365.MULTIRESTORE ? "E" :
                "";

            foreach (var fn in ff)
            {
                // Commands without a product letter take the first .ibi file.
                if (compareString.IsNullOrEmpty())
                {
                    backupID = Path.GetFileNameWithoutExtension(fn);
                    ibiPath = fn;
                    justExists = true;
                    return;
                }
                var ini = new IniFile(fn);
                if (ini.IniReadValue("BACKUP", "Product", "") == compareString)
                {
                    backupID = Path.GetFileNameWithoutExtension(fn);
                    ibiPath = fn;
                    justExists = true;
                    return;
                }
            }

            ibiPath = ff[0];
            backupID = Path.GetFileNameWithoutExtension(ibiPath);
            justExists = true;
            return;
        }

        public static string GetPSTPath(string pstPathFromDB)
        {
            return pstPathFromDB.Split('|')[0];
        }

        public static string GetPSTInnerParentPath(string pstPathFromDB, bool withRootFolder)
        {
            // With withRootFolder false the "BACKUP\" level is stripped too. For example,
            // "x.pst|BACKUP\Inbox\Sub\m" gives "Inbox\Sub". If the separator is missing, [1]
            // throws.
            var separator = withRootFolder ? ".pst|" : ".pst|BACKUP\\";
            return GetParent(pstPathFromDB.Split(new string[] { separator }, StringSplitOptions.None)[1]);
        }

        public static string GetEMLInnerParentPath(string emlPathFromDB, string email)
        {
            // Takes the part after the mailbox folder and returns its parent.
            return GetParent(emlPathFromDB.Split(new string[] { "\\" + email + "\\", "/" + email + "/" }, StringSplitOptions.None)[1]);
        }

        public static string GetShortPath(string longPath)
        {
            // Non-Windows systems have no short names, so the input is returned as is.
            if (!OperatingSystem.IsWindows())
                return longPath;
            // The buffer holds length+1 characters, since a short name is never longer than the
            // long path.
            var shortPath = new StringBuilder(longPath.Length + 1);
            var result = GetShortPathName(longPath, shortPath, shortPath.Capacity);

            if (result != 0 && result < shortPath.Capacity)
            {
                return shortPath.ToString();
            }

            var errorCode = Marshal.GetLastWin32Error();
            // If the parent is missing, it is created and the lookup retried. On the retry the
            // parent exists, so at most one retry happens before null is returned.
            if (!System.IO.Directory.Exists(PathManager.Check(PathManager.GetParent(longPath))))
            {
                System.IO.Directory.CreateDirectory(PathManager.Check(PathManager.GetParent(longPath)));
                return PathManager.GetShortPath(longPath);
            }
            return null;
        }
    }
}
