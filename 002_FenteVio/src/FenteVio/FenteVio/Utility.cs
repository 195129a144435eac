namespace FenteVio
{
    using System.IO;

    /// <summary>
    /// FenteVio's helpers: the names of the backup folders and the links to the volume snapshots.
    /// The log is Dorletia's (Utility.log), which this class passes on, since FenteVio's Utility hides Dorletia's.
    /// </summary>
    internal class Utility
    {
        internal enum SYMBOLIC_LINK_FLAG
        {
            File = 0,
            Directory = 1,
        }

        internal static void log(string message)
        {
            global::Dorletia.Utility.log(message);
        }

        /// <summary>Folder of copy N of a VM: FULL_vmId for copy 0, then 001_vmId, 002_vmId, ...</summary>
        internal static string GetBackupFolderName(string mainFolder, string vmId, int copyNumber)
        {
            return Path.Combine(mainFolder, (copyNumber == 0 ? "FULL" : copyNumber.ToString("000")) + "_" + vmId);
        }

        /// <summary>Where a copy's old folder waits while the copy is made again (deleted at commit, moved back on failure).</summary>
        internal static string GetTempBackupFolderName(string mainFolder, string vmId, int copyNumber)
        {
            return GetBackupFolderName(mainFolder, vmId, copyNumber) + "-temp";
        }

        /// <summary>Folder of backup set N: SET_001, SET_002, ...</summary>
        internal static string GetBackupSetFolderName(string mainFolder, int setNumber)
        {
            return Path.Combine(mainFolder, "SET_" + setNumber.ToString("000"));
        }

        /// <summary>Makes a symbolic link to a file or folder.</summary>
        internal static bool MKLink(string link, string target, SYMBOLIC_LINK_FLAG flag)
        {
            if (flag == SYMBOLIC_LINK_FLAG.Directory)
            {
                Directory.CreateSymbolicLink(link, target);
            }
            else
            {
                File.CreateSymbolicLink(link, target);
            }
            return true;
        }
    }
}
