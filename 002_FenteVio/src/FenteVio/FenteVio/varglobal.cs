namespace FenteVio
{
    using System.Collections.Generic;

    /// <summary>
    /// FenteVio's globals: the status and list ini files, the job's result, and the state of the VM being backed up.
    /// </summary>
    internal static class varglobal
    {
        /// Status ini file (/statusfilename)
        internal static IniFile ini;
        /// List ini file with a section per VM (FileConfig, DiskNames, Snapshots)
        internal static IniFile listIni;

        /// "C" while running, "F" at the end
        internal static string status = "";
        /// "O" ok, "E" error, "A" aborted
        internal static string Risultato = "";
        internal static string Error = "";
        internal static string ErrorID = "";

        /// Folder of the links to the volume snapshots
        internal static string tempFolder;
        /// Folder under which a replica goes when the remote host has no default external data root
        internal static string defaultPublicDocumentsFolder;

        internal static bool useBackupSets;
        internal static int nOfBackupSets;

        /// Buffer of the differential copy and of the patch, in bytes (must be > 0)
        internal static int DiffCopyBufferSize;

        internal static int ProcessedFiles;
        internal static List<string> ProcessedFilesList = new List<string>();
        internal static long ProcessedSize;
        internal static long CurrentVmProcessedSize;

        /// Files of the VM being backed up, from the list ini
        internal static string[] vmVhdFiles;
        internal static string[] vmConfigFiles;
        /// Change tracking id of each disk at the last reference point
        internal static string[] vmVhdRctIds;

        /// Volume roots of the VM's files, and the link to each volume's snapshot
        internal static List<string> VOL_LIST = new List<string>();
        internal static Dictionary<string, string> VolumeVss = new Dictionary<string, string>();
        internal static List<string> mklinkPathList = new List<string>();
        internal static List<string> vmVhd_vssPaths = new List<string>();
        internal static List<string> vmConfig_vssPaths = new List<string>();
    }
}
