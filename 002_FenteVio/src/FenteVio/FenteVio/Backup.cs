/*
 * Backs up Hyper-V virtual machines, either into numbered copy folders under a destination path
 * (RCTBackup) or into a share on another Hyper-V host where a replica machine is registered
 * (Replica). Both reset shared static state, then read the per-VM ibhv file to pick a copy number
 * and a base reference point. They shadow-copy the VM's volumes through VSS, reach them via links
 * in varglobal.tempFolder, copy the configuration files and snapshot the VM. Disks are then copied
 * whole (CopyFull), as changed ranges (CopyDiff) or by patching an earlier copy (PatchCopy), the
 * snapshot becomes a reference point or is deleted, and CommitBackup or DiscardBackup records the
 * outcome; a timer running CheckForAbort can stop copies midway.
 */
namespace FenteVio
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Linq;
    using System.Management;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Threading;
    using IperiusVDL.Vhd;
    using IperiusVDL.Vhdx;
    using FenteVio.Infrastructure;
    using RCTHyperV;
    using System.Security.AccessControl;
    using System.Globalization;
    using System.Threading.Tasks;

    /// <summary>
    /// Every member is static, so RCTBackup and Replica share one set of fields with each other and
    /// with varglobal. Each run resets part of that state through CleanVarglobal and
    /// CleanStaticVars before its try block, and sets copyNumber, overwrite and lastRefPointId
    /// itself during its folder phase. Two runs at once in one process would overwrite each other's
    /// state.
    /// </summary>
    public class Backup
    {
        /// <summary>
        /// Per-VM ibhv file named IBCT_&lt;vmId&gt;.ibhv, kept in the backup (or backup-set) folder
        /// or in the replica share. Its BACKUP section holds LastCopy, BackupType, NumOfCopies and,
        /// for replicas, ReplicaCreated. Each copy number has its own section ("0", "1", ...),
        /// where SnapshotId, DateTime and BackupType are written and RefPointId is read.
        /// CommitBackup and DiscardBackup use the instance the current run opened, so it must be
        /// set before either is called.
        /// </summary>
        private static IniFile RCTini;

        /// <summary>
        /// bkpsets.ibhv in the VM's main folder, opened only when varglobal.useBackupSets is on. It
        /// records which set the next run writes to (CurrentSet), whether that set finished
        /// (CurrentSetCompleted), the configured set count and how many sets have been completed so
        /// far.
        /// </summary>
        private static IniFile BkpSetsIni;

        #region Global vars in transparent services

        /// <summary>
        /// Flag to check if overwrite of last backup will be done
        /// </summary>
        private static bool overwrite = false;
        /// <summary>
        /// Flag to check if vss has been done
        /// </summary>
        private static bool vssDone = false;
        /// <summary>
        /// Flag to check if snapshot has been done
        /// </summary>
        private static bool snapDone = false;
        /// <summary>
        /// Flag to check if snapshot has been converted in reference point
        /// </summary>
        private static bool snapConverted = false;

        /// <summary>
        /// Flag for restarting backup cycle
        /// </summary>
        private static bool restartCycle = false;

        /// Local image management service
        private static ManagementObject imageManagementService;
        /// Snapshot management service
        private static ManagementObject snapshotService;

        /// Snapshot object
        private static ManagementObject snap;

        /// <summary>
        /// Reference Point ID
        /// </summary>
        private static string lastRefPointId = "";

        /// <summary>
        /// Flag to check if the backup folder has been just created
        /// </summary>
        private static bool mainBackupFolderCreated = false;

        /// <summary>
        /// Flag to check if the BackupSet folder has been just created
        /// </summary>
        private static bool bkpSetFolderCreated = false;

        /// MAIN BACKUP FOLDER
        private static string mainBackupFolder;
        /// CURRENT BACKUP FOLDER
        private static string bkpFolder;
        /// COPY NUMBER - Relative Position of Backup
        private static int copyNumber;

        /// NUMBER OF COPIES TO MAINTAIN
        private static int numberOfCopies;

        /// <summary>
        /// Abort timer for external file check
        /// </summary>
        private static Timer abortTimer;

        /// <summary>
        /// Flag to check if abort is called
        /// </summary>
        private static bool backupAborted = false;

        /// <summary>
        /// Milliseconds used both as the first delay and as the period of abortTimer, so the abort
        /// file is first checked 5 seconds after a run starts and then every 5 seconds after that.
        /// </summary>
        private static int abortTimerInterval = 5000;

        /// <summary>
        /// Cancelled by CheckForAbort; its token goes to every Task.Run copy and to the
        /// CustomFileCopier methods that accept one, so one cancel reaches all pending copies of
        /// the run.
        /// </summary>
        private static CancellationTokenSource abortTokenSource = new();

        /// Maximum number of incremental iterations for the replica
        private static int ReplicaMaxIncrementalNumber;

        /// Replica backup type
        private static string BackupType;

        /// <summary>
        /// Abort timer for external file check
        /// </summary>
        public static void CheckForAbort(object state)
        {
            // Runs on a thread-pool thread from abortTimer, so it sets backupAborted and cancels
            // the token while the backup thread is still working. It looks for a file named
            // abort.txt in the folder of the running assembly; the file is not deleted here, so
            // every later tick repeats these steps while the file remains.
            if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "abort.txt")))
            {
                // Set abort property and cancel token
                backupAborted = true;
                // Once the token is cancelled, a Task.Run that has not started yet ends as
                // cancelled and its Wait throws AggregateException, which lands in the
                // AggregateException handler of RCTBackup or Replica. The byte-copy loops in
                // CopyDiff and PatchCopy do not use the token; they poll backupAborted instead and
                // throw TaskCanceledException.
                abortTokenSource.Cancel();

                // The catch blocks and CommitBackup write status and Risultato too, so which
                // values remain depends on where the run is when the abort takes effect; an abort
                // noticed only after the last copy can still end in CommitBackup with success
                // values.
                varglobal.Risultato = "A";
                varglobal.status = "F";

                Utility.log("Abort called by the user. Now will exit from the backup.");
            }
        }

        #endregion

        /// <summary>
        /// Entry point for a backup into a folder. backupType is compared with "F", "D" and "I",
        /// NofCopies must parse as an integer, and the disk and configuration paths come from
        /// section vmSection of the list ini at listIniPath. The run ends either in CommitBackup or
        /// in one of the two catch blocks, which report errors through varglobal and the status ini
        /// instead of rethrowing. finally releases the VSS snapshot set once one exists.
        /// </summary>
        internal static void RCTBackup(string user, string pass, string server, string nomedominio, string vmId, string vmName, string vmSection,
            string destinationPath, string NofCopies, string backupType, string networkUser, string networkPass, string IMPusername, string IMPpassword,
            string listIniPath)
        {
            // Receives the VSS snapshot set id from CreateSnapshotSet; finally passes it to
            // DeleteSnapshots only when vssDone is set, which happens right after that call
            // returns.
            Guid guid = new();
            // Stays null until CreateVssBackupComponents fills it; finally checks for null, so a
            // failure before that point skips the VSS cleanup entirely.
            FenteVio.VSS.IVssBackupComponents backupComponent = null;
            // Becomes true only after the existing copy folder has been renamed to its temp name.
            // The general catch uses it, together with mainBackupFolderCreated, to decide whether
            // DiscardBackup must remove the new folder and move the old copy back.
            bool oldCopyMoved = false;

            // Both resets run before the try block. VolumeVss is filled with Dictionary.Add, which
            // throws on a repeated key, so volumes left over from an earlier run would break the
            // link step if the collections were not renewed here.
            CleanVarglobal();
            CleanStaticVars();

            try
            {
                Utility.log("---------------------------------------------------------------------");
                Utility.log(string.Format("Backup of virtual machine {0} ({1}) has started.", vmId, vmName));

                Utility.log("Destination path: " + destinationPath);
                Utility.log("Number of Copies: " + NofCopies);
                Utility.log("Backup type: " + backupType);

                // status is set to "C" for the duration of the run and written at once with a
                // fresh LastWrite. LastWrite is a UTC time in yyyyMMddHHmmss form (fourteen
                // digits) and is rewritten at almost every step below, including inside each
                // buffer loop.
                varglobal.status = "C";
                varglobal.ini.IniWriteValue("STATUS", "Status", varglobal.status);
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                varglobal.ini.IniWriteValue("BACKUP", "BackupType", backupType);

                // Timer to call the Abort function every 5 seconds
                abortTimer = new Timer(new TimerCallback(CheckForAbort), null, abortTimerInterval, abortTimerInterval);

                ConnectionOptions ConnOptions = null;

                // int.Parse throws on a non-numeric value, which ends the run in the general catch
                // before any folder, VSS or snapshot work has begun.
                numberOfCopies = int.Parse(NofCopies);

                // WMI namespace of the Hyper-V virtualization v2 provider on the given server.
                // Credentials are attached only when user is non-empty; otherwise the scope
                // connects with the identity the process runs under.
                string wmiNameSpace = string.Format(@"\\{0}\root\virtualization\v2", server);
                if (!string.IsNullOrEmpty(user))
                {
                    ConnOptions = new ConnectionOptions();
                    ConnOptions.Username = user;
                    ConnOptions.Password = pass;
                    // "ntlmdomain:" with nothing after the colon selects NTLM authentication for
                    // this connection.
                    ConnOptions.Authority = "ntlmdomain:";
                }

                ManagementScope Scope = new ManagementScope(wmiNameSpace);
                if (ConnOptions != null)
                {
                    Scope = new ManagementScope(wmiNameSpace, ConnOptions);
                }

                string networkToken = "";

                // Impersonation for the destination is set up only when both the network user and
                // password are non-empty; IMPusername and IMPpassword are passed along with that
                // pair.
                if (networkUser != "" && networkPass != "")
                {
                    Utility.log("Network credentials passed to Iperius. Connection will be created for destination path: " + destinationPath);
                    NetworkUtility.getNetworkImpersonationRights(destinationPath, IMPusername, IMPpassword, networkUser, networkPass, out networkToken);
                }

                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                // copyNumber and overwrite are set again here because they are static and
                // CleanStaticVars does not reset them. curSet 1 and maxset 2 are only defaults
                // that the backup-set branch below may replace.
                copyNumber = 0;
                int numberOfCopiesFromConfigFile = 0;
                overwrite = false;
                int curSet = 1;
                int maxset = 2;

                // Trailing backslashes are removed before the VM name is appended. Trace:
                // \\server\share\ becomes \\server\share, and for a VM named VM1 mainBackupFolder
                // becomes \\server\share\VM1.
                destinationPath = destinationPath.TrimEnd(@"\".ToCharArray());
                mainBackupFolder = Path.Combine(destinationPath, vmName);
                // mainBackupFolderCreated records that this run created the VM folder, which makes
                // the general catch call DiscardBackup on failure. Finding an existing folder
                // leaves the flag as it was.
                if (!Directory.Exists(mainBackupFolder))
                {
                    Utility.log("Creating backup directory...");
                    Directory.CreateDirectory(mainBackupFolder);
                    Utility.log("Backup directory created successfully: " + mainBackupFolder);
                    mainBackupFolderCreated = true;
                }
                else
                {
                    Utility.log("Backup directory found: " + mainBackupFolder);
                }

                // With backup sets, the VM folder holds one subfolder per set, and bkpsets.ibhv
                // decides which set this run uses. mainBackupFolder is redirected into that
                // subfolder at the end of this block, so everything below, the ibhv file included,
                // lives per set.
                if (varglobal.useBackupSets)
                {
                    // Check if Backup Sets Ini file exists
                    var bkpSetsIniFile = Path.Combine(mainBackupFolder, "bkpsets.ibhv");

                    if (File.Exists(bkpSetsIniFile))
                    {
                        BkpSetsIni = new IniFile(bkpSetsIniFile, true);
                        Utility.log("BkpSets file found: " + bkpSetsIniFile);

                        // The stored NumOfSets only feeds the log line comparing it with
                        // varglobal.nOfBackupSets; an unparsable value becomes 9999 and merely
                        // makes that comparison differ.
                        if (!int.TryParse(BkpSetsIni.IniReadValue("BACKUP", "NumOfSets"), out maxset))
                        {
                            Utility.log("Error in parsing number of total backup sets from config file");
                            maxset = 9999;
                        }

                        // An unparsable CurrentSet falls back to set 1, so the run then writes
                        // into the first set.
                        if (!int.TryParse(BkpSetsIni.IniReadValue("BACKUP", "CurrentSet"), out curSet))
                        {
                            Utility.log("Error in parsing current backup set number from config file");
                            curSet = 1;
                        }

                        // NOS changed from last execution
                        if (maxset != varglobal.nOfBackupSets)
                        {
                            // A changed set count is only logged. NumOfSets is overwritten with
                            // the configured count below, and the rotation uses
                            // varglobal.nOfBackupSets, not the stored value.
                            Utility.log(String.Format("Number of sets changed in backup settings. Backup sets number changed from {0} to {1}", maxset, varglobal.nOfBackupSets));
                        }

                        int nOfCompletedSets = 0;
                        // A missing or unparsable SetsCompleted counts as 0, because TryParse
                        // leaves its out value at 0 when it fails.
                        int.TryParse(BkpSetsIni.IniReadValue("BACKUP", "SetsCompleted"), out nOfCompletedSets);

                        // Only the exact string "true" advances the set. Trace with 3 sets
                        // configured: CurrentSet 3 completed gives curSet 4, which exceeds 3, so
                        // curSet returns to 1; CurrentSet 2 not completed keeps curSet at 2 and
                        // this run writes into set 2 again.
                        if (BkpSetsIni.IniReadValue("BACKUP", "CurrentSetCompleted") == "true")
                        {
                            // Last backup is fully completed. If there aren't enough between number of set configured and number
                            // of sets recorded in bkpsets file, next backup will go in the new set, otherwise start from the beginning
                            curSet++;
                            if (curSet > varglobal.nOfBackupSets)
                            {
                                curSet = 1;
                            }

                            // SetsCompleted counts every finished set seen at the start of a run;
                            // it keeps growing across rotations and is not reset when curSet wraps
                            // back to 1.
                            nOfCompletedSets++;

                        }

                        // The rotation state is saved before any backup work, so a run that fails
                        // later still leaves CurrentSet at the set it used and CurrentSetCompleted
                        // at "false".
                        BkpSetsIni.IniWriteValue("BACKUP", "CurrentSet", curSet.ToString());
                        BkpSetsIni.IniWriteValue("BACKUP", "CurrentSetCompleted", "false");
                        BkpSetsIni.IniWriteValue("BACKUP", "NumOfSets", varglobal.nOfBackupSets.ToString());
                        BkpSetsIni.IniWriteValue("BACKUP", "LastExecution", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        BkpSetsIni.IniWriteValue("BACKUP", "SetsCompleted", nOfCompletedSets.ToString());
                    }
                    else
                    {
                        // First run with backup sets: the file is created with set 1 and zero
                        // completed sets, and curSet keeps its default of 1.
                        BkpSetsIni = new IniFile(bkpSetsIniFile, true);
                        BkpSetsIni.IniWriteValue("BACKUP", "VmId", vmId);
                        BkpSetsIni.IniWriteValue("BACKUP", "VmName", vmName);
                        BkpSetsIni.IniWriteValue("BACKUP", "NumOfSets", varglobal.nOfBackupSets.ToString());
                        BkpSetsIni.IniWriteValue("BACKUP", "CurrentSet", "1");
                        BkpSetsIni.IniWriteValue("BACKUP", "CurrentSetCompleted", "false");
                        BkpSetsIni.IniWriteValue("BACKUP", "BackupType", backupType);
                        BkpSetsIni.IniWriteValue("BACKUP", "FirstExecution", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        BkpSetsIni.IniWriteValue("BACKUP", "SetsCompleted", "0");
                    }

                    // Set Backup Folder with current backup set number
                    string bkpSetFolder = Utility.GetBackupSetFolderName(mainBackupFolder, curSet);
                    if (!Directory.Exists(bkpSetFolder))
                    {
                        Utility.log("Creating backup set directory...");
                        Directory.CreateDirectory(bkpSetFolder);
                        Utility.log("Backup directory created successfully: " + bkpSetFolder);
                        bkpSetFolderCreated = true;
                    }
                    else
                    {
                        Utility.log("Backup Set directory found: " + bkpSetFolder);
                    }

                    // From here on mainBackupFolder names the set folder, not the VM folder;
                    // CommitBackup, DiscardBackup and the VM result line all receive this set
                    // folder path.
                    mainBackupFolder = bkpSetFolder;
                }


                // Check if Ibhv config file exists
                var iniaFile = Path.Combine(mainBackupFolder, "IBCT_" + vmId + ".ibhv");
                // The ibhv file keeps the per-copy history of this VM under the current (set)
                // folder; its name embeds vmId, so each VM has its own file even when several
                // share one destination.
                if (File.Exists(iniaFile))
                {
                    RCTini = new IniFile(iniaFile, true);
                    Utility.log("Ibhv file found: " + iniaFile);

                    // The stored copy count is kept only to know how many numbered sections to
                    // clear if the cycle starts over below; an unparsable value makes that
                    // clearing cover sections 0 to 49.
                    if (!int.TryParse(RCTini.IniReadValue("BACKUP", "NumOfCopies"), out numberOfCopiesFromConfigFile))
                    {
                        numberOfCopiesFromConfigFile = 50;
                    }

                    // Number of Copies Changed in backup settings.
                    RCTini.IniWriteValue("BACKUP", "NumOfCopies", numberOfCopies.ToString());
                }
                else
                {
                    // New file: LastCopy is written empty, so the TryParse below fails and this
                    // first run starts at copy 0. FirstExecution and CycleNumber are written here
                    // but not read anywhere in this class.
                    RCTini = new IniFile(iniaFile, true);
                    RCTini.IniWriteValue("BACKUP", "VmId", vmId);
                    RCTini.IniWriteValue("BACKUP", "VmName", vmName);
                    RCTini.IniWriteValue("BACKUP", "NumOfCopies", numberOfCopies.ToString());
                    RCTini.IniWriteValue("BACKUP", "LastCopy", "");
                    RCTini.IniWriteValue("BACKUP", "BackupType", backupType);
                    RCTini.IniWriteValue("BACKUP", "FirstExecution", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    RCTini.IniWriteValue("BACKUP", "CycleNumber", "0");
                }

                // lastBackupType is the type stored in the BACKUP section; comparing it with the
                // requested type decides whether this run continues the existing cycle.
                var lastCopy = RCTini.IniReadValue("BACKUP", "LastCopy");
                var lastBackupType = RCTini.IniReadValue("BACKUP", "BackupType");
                // A cycle continues only when LastCopy parses as a number and the stored type
                // equals backupType; on success TryParse has already put LastCopy into copyNumber.
                // Incremental trace: LastCopy "2" gives copyNumber 3 and the base reference point
                // from section "2", so each incremental compares against the copy just before it.
                if (int.TryParse(lastCopy, out copyNumber) && lastBackupType == backupType)
                {
                    // This cycle has started before. Increment copyNumber and get last reference point id               

                    if (backupType == "I")
                    {
                        // Increment copynumber to use for further work
                        copyNumber++;

                        // Incremental backups will always be based on the last one saved
                        lastRefPointId = RCTini.IniReadValue(lastCopy, "RefPointId");
                    }
                    else if (backupType == "D")
                    {
                        // Differential copies always read RefPointId from section "0", so every
                        // differential in a cycle holds the changes since the copy-0 full backup;
                        // further down, only copy 0 of a differential cycle has its snapshot
                        // converted to a reference point.
                        copyNumber++;

                        // Differential backups will always be based on the first one saved
                        lastRefPointId = RCTini.IniReadValue("0", "RefPointId");
                    }
                    else if (backupType == "F")
                    {
                        // Increment copynumber to use for further work
                        copyNumber++;

                        // Full backups will always be made when copynumber is zero
                        lastRefPointId = RCTini.IniReadValue(copyNumber.ToString(), "RefPointId");
                    }
                }
                else
                {
                    // First backup ever for this vm. Remove all previous info 
                    copyNumber = 0;
                    // Starting over: no base reference point, and the clearing loop below handles
                    // the numbered sections left by the old cycle.
                    lastRefPointId = "";

                    // numberOfCopiesFromConfigFile is still 0 when the ibhv file was just created,
                    // so for a new VM this loop does nothing. For an existing file it covers
                    // sections 0 up to the stored NumOfCopies minus one, or 0 to 49 when that
                    // value did not parse, writing each with a null key and value.
                    for (int i = 0; i < numberOfCopiesFromConfigFile; i++)
                    {
                        RCTini.IniWriteValue(i.ToString(), null, null);
                    }
                }

                // A full run increments copyNumber and reads RefPointId from the section of that
                // new number, i.e. the point saved when that same slot was last written; PatchCopy
                // later patches that slot's disk files with the changes since then. A change of
                // backup type sets overwrite, so the slot's old folder is moved aside if it
                // exists.
                if (backupType == "F")
                {
                    if (lastBackupType != backupType)
                    {
                        // Backup Type has changed from the previous configured for the VM
                        overwrite = true;
                    }

                    // Rollover for full backups. Trace with numberOfCopies 3: copies run 0, 1, 2,
                    // 3, and the run after copy 3 gets copyNumber 4, which exceeds 3, so it
                    // returns to 0 and reads the point saved with copy 0. With numberOfCopies 1
                    // the second clause catches copyNumber 1, so every run after the first uses
                    // copy 0.
                    if (copyNumber > numberOfCopies || (copyNumber == 1 && numberOfCopies == 1))
                    {
                        // When Full Backup and "Number of Copies to maintain" is 1
                        // there is risk that the overwrite phases to fail because it checks if the copyNumber is not
                        // the one that will be created and the Reference Point is referred to the last backup created.

                        copyNumber = 0;
                        lastRefPointId = RCTini.IniReadValue(copyNumber.ToString(), "RefPointId");

                        // We have to recreate the cycle
                        restartCycle = true;
                    }
                }
                else // Differential or incremental
                {
                    // Check that the reference point under the last copy is not null or empty and have a length of
                    // 32 characters as a reference point should have.
                    // If not, something went wrong during the last copy, so we overwrite.
                    // This ways it will not compromise the diff/inc cycle.
                    // Conversely last backup succeded and it exists, so we proceed this time with taking a new copy.
                    // This isn't applied for the Full backups, because when Number of Copies is 1 the copyNumber
                    // will always be 0 and if this check is applied, it will always overwrite each backup.

                    if (copyNumber > numberOfCopies || lastRefPointId.Length < 32)
                    {
                        // When need to restart cycle we have to overwrite the old copies
                        copyNumber = 0;
                        lastRefPointId = "";
                        overwrite = true;
                    }
                }

                // Set Backup Folder with Copy Number
                bkpFolder = Utility.GetBackupFolderName(mainBackupFolder, vmId, copyNumber);
                // Three cases for the copy folder: missing, it is created empty; present with
                // overwrite, it is renamed to the temp name and recreated empty; present without
                // overwrite, it is emptied for differential/incremental but left untouched for
                // full, so PatchCopy can patch its disk files in place.
                if (!Directory.Exists(bkpFolder))
                {
                    Directory.CreateDirectory(bkpFolder);
                }
                else
                {
                    if (overwrite)
                    {
                        // When trying to overwrite the copy number folder
                        // rename it as temporary with "-" and current date time
                        if (Directory.Exists(Utility.GetTempBackupFolderName(mainBackupFolder, vmId, copyNumber)))
                        {
                            // A temp folder left by an earlier run must be removed first, because
                            // Directory.Move throws when its destination already exists. The
                            // two-second sleeps keep each CurrentOperation value (DELTEMP, then
                            // DELTEMP_OK) in the status ini for at least that long.
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            varglobal.ini.IniWriteValue("BACKUP", "CurrentOperation", "DELTEMP");
                            Thread.Sleep(2000);
                            Directory.Delete(Utility.GetTempBackupFolderName(mainBackupFolder, vmId, copyNumber), true);
                            varglobal.ini.IniWriteValue("BACKUP", "CurrentOperation", "DELTEMP_OK");
                            Thread.Sleep(2000);
                        }

                        // The old copy survives under its temp name until CommitBackup deletes it
                        // on success or DiscardBackup moves it back on failure; oldCopyMoved marks
                        // that this rename took place.
                        Directory.Move(bkpFolder, Utility.GetTempBackupFolderName(mainBackupFolder, vmId, copyNumber));
                        oldCopyMoved = true;
                        Directory.CreateDirectory(bkpFolder);
                    }
                    else
                    {
                        // If backup type is Differential or Incremental, must be sure that the last backup is removed,
                        // because if last backup wasn't succeded, for sure doesn't have the Reference Point id, and if we don't remove it
                        // the Reference Point will be added correctly only if Backup type if Full.
                        if (backupType != "F")
                        {
                            // Differential/incremental copy folders are always rebuilt empty, so
                            // CopyDiff's FileMode.CreateNew for the .ibct file and the plain Copy
                            // of configuration files never meet files left by an earlier attempt.
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            varglobal.ini.IniWriteValue("BACKUP", "CurrentOperation", "DELTEMP");
                            Thread.Sleep(2000);
                            Directory.Delete(bkpFolder, true);
                            varglobal.ini.IniWriteValue("BACKUP", "CurrentOperation", "DELTEMP_OK");
                            Thread.Sleep(2000);
                            Directory.CreateDirectory(bkpFolder);
                        }
                    }
                }

                // These three values are the outcome of the folder phase: the stored LastCopy, the
                // copy number this run writes, and the base reference point, where an empty value
                // means there is no change-tracking base.
                Utility.log("LastCopy: " + lastCopy);
                Utility.log("CopyNumber: " + copyNumber.ToString());
                Utility.log("LastRefPointID: " + lastRefPointId);
                // END BACKUP FOLDER PHASE

                imageManagementService = GenericWmi.GetImageManagementService(Scope);
                // Both WMI services come from the VM's own scope: imageManagementService is used
                // by CopyDiff and PatchCopy for disk settings and changed ranges, snapshotService
                // for creating, converting and deleting the VM snapshot.
                snapshotService = RCTHyperV.VmSnapshot.GetVirtualMachineSnapshotService(Scope);


                // The list ini is reopened on every run from listIniPath; section vmSection gives
                // FileConfig and DiskNames as pipe-separated path lists and Snapshots as a count.
                varglobal.listIni = new IniFile(listIniPath, true);

                //DiskVhdPath
                var cfgFiles = varglobal.listIni.IniReadValue(vmSection, "FileConfig");
                var diskFiles = varglobal.listIni.IniReadValue(vmSection, "DiskNames");

                // ***************
                //  Snapshot Control
                // ***************
                var snaps = varglobal.listIni.IniReadValue(vmSection, "Snapshots");
                int nsnapshots;
                    
                // Snapshots decides whether the run may go on: an empty or unparsable value counts
                // as none, while a positive count throws before any VSS work, so finally has
                // nothing to release. An unparsable value is not logged.
                if(string.IsNullOrEmpty(snaps))
                {
                    nsnapshots = 0;
                }
                else
                {
                    if (int.TryParse(snaps, out nsnapshots))
                    {
                        if (nsnapshots > 0)
                        {
                            Utility.log("Snapshots found for the selected virtual machine. Backup will be terminated as the virtual machine can't have snapshots for this kind of backup.");
                            throw new Exception("Snapshots found for selected virtual machine: " + vmName);
                        }
                        else
                        {
                            Utility.log("No snapshots found on the selected vm. Backup can proceed to next phase.");
                        }
                    }
                }

                // Common List of volumes
                if (!string.IsNullOrEmpty(diskFiles))
                {
                    // Trace: C:\VMs\a.vhdx|D:\b.vhdx| loses its trailing pipe and splits into two
                    // paths, whose roots C:\ and D:\ are added to VOL_LIST. Roots are upper-cased
                    // so c:\ and C:\ share one entry; the same list also receives the
                    // configuration file roots below.
                    varglobal.vmVhdFiles = diskFiles.TrimEnd('|').Split('|');
                    for (int i = 0; i < varglobal.vmVhdFiles.Count(); i++)
                    {
                        var vol = Path.GetPathRoot(varglobal.vmVhdFiles[i]);
                        if (!string.IsNullOrEmpty(vol))
                        {
                            vol = vol.ToUpper();
                        }

                        if (!varglobal.VOL_LIST.Contains(vol))
                        {
                            varglobal.VOL_LIST.Add(vol);
                        }
                    }
                }


                // Common List of volumes

                if (!string.IsNullOrEmpty(cfgFiles))
                {
                    // vmConfigFiles stays null when FileConfig is empty; the loop that maps
                    // configuration files onto the shadow copy iterates over it, so FileConfig
                    // must list at least one file.
                    varglobal.vmConfigFiles = cfgFiles.TrimEnd('|').Split('|');
                    for (int i = 0; i < varglobal.vmConfigFiles.Count(); i++)
                    {
                        var vol = Path.GetPathRoot(varglobal.vmConfigFiles[i]);
                        if (!string.IsNullOrEmpty(vol))
                        {
                            vol = vol.ToUpper();
                        }

                        if (!varglobal.VOL_LIST.Contains(vol))
                        {
                            varglobal.VOL_LIST.Add(vol);
                        }
                    }
                }


                // One VSS volume entry per distinct root in VOL_LIST; the link loop reads each
                // entry's SnapshotProperties after CreateSnapshotSet has run.
                var volSet = new List<FenteVio.VSS.HVCloneVolume>();

                for (int i = 0; i < varglobal.VOL_LIST.Count; i++)
                {
                    volSet.Add(new FenteVio.VSS.HVCloneVolume
                    {
                        Path = varglobal.VOL_LIST[i],
                    });
                }

                // An empty volume list is only logged; the run still goes on to the VSS steps.
                if (volSet.Count == 0)
                {
                    Utility.log("No volumes found to snapshot. Please check path of configuration and virtual hard disk files.");
                }

                Utility.log("Creating VSS Shadow Copy components...");
                varglobal.ini.IniWriteValue("BACKUP", "CurrentOperation", "VSS");
                Thread.Sleep(2000);

                // The size of nint tells a 32-bit process (4 bytes) from a 64-bit one, and the
                // matching native creation function is called.
                if (Marshal.SizeOf(typeof(nint)) == 4)
                {
                    Utility.log("Creating VSS Shadow Copy components...");
                    FenteVio.VSS.NativeMethods.CreateVssBackupComponents(out backupComponent);
                }
                else
                {
                    Utility.log("Creating 64 bit VSS Shadow Copy components...");
                    FenteVio.VSS.NativeMethods.CreateVssBackupComponents64(out backupComponent);
                }

                // Requests a snapshot set of type VSS_BT_COPY over all listed volumes and keeps
                // its id for DeleteSnapshots in finally.
                guid = FenteVio.VSS.Functions.CreateSnapshotSet(volSet, backupComponent, FenteVio.VSS.Functions.VSS_BACKUP_TYPE.VSS_BT_COPY);

                Utility.log("VSS Snapshot Set created successfully.");
                // vssDone is what makes finally delete the links and the snapshot set; an
                // exception inside CreateSnapshotSet leaves it false.
                vssDone = true;
                
                // After that, need to create mklink pointing to snapshots such as instead to read from the volumes, the program reads the snapshot
                // until the backup is done

                int cnt = 0;
                // For each shadowed volume a directory link is made in varglobal.tempFolder, named
                // after the volume's GUID text and pointing at the snapshot device. Trace: an
                // original volume name \\?\Volume{abc}\ becomes abc after the prefix, trailing
                // backslash and closing brace are removed. vol and volSet[cnt] are the same
                // element; cnt only indexes it.
                foreach (FenteVio.VSS.HVCloneVolume vol in volSet)
                {
                    // Need to remove "\\"+"?\Volume{" from the path and then build JunctionPath for virtual hard disk file
                    var cleanPath = volSet[cnt].SnapshotProperties.OriginalVolumeName.Replace("\\\\?\\Volume{", "").TrimEnd('\\').TrimEnd('}');

                    // Each link path is recorded before the link exists, so finally deletes
                    // whatever is at that path even if MKLink fails for this volume.
                    varglobal.mklinkPathList.Add(Path.Combine(varglobal.tempFolder, cleanPath));

                    // A directory left at that path by an earlier run is deleted so the link can
                    // be created in its place.
                    if (Directory.Exists(Path.Combine(varglobal.tempFolder, cleanPath)))
                    {
                        Directory.Delete(Path.Combine(varglobal.tempFolder, cleanPath), true);
                    }

                    Utility.log(string.Format("Creating link for: {0} - {1}", varglobal.tempFolder.TrimEnd(@"\".ToCharArray()) + @"\" + cleanPath, vol.SnapshotProperties.SnapshotDeviceObject));
                    Utility.MKLink(Path.Combine(varglobal.tempFolder, cleanPath), volSet[cnt].SnapshotProperties.SnapshotDeviceObject, Utility.SYMBOLIC_LINK_FLAG.Directory);
                    // VolumeVss maps the upper-cased root, e.g. C:\, to its link path, and the
                    // configuration loop below looks roots up in it. Add cannot meet a repeated
                    // key here, because VOL_LIST only holds distinct roots.
                    varglobal.VolumeVss.Add(volSet[cnt].Path, Path.Combine(varglobal.tempFolder, cleanPath));
                    cnt++;
                }

                foreach (string cfg in varglobal.vmConfigFiles)
                {
                    // For configuration it would be better to use overwrite copy. Because anyway the expected result is to keep and overwrite both in differential and incremental
                    var vol = Path.GetPathRoot(cfg);
                    // Rewrites each configuration path so it is read from the shadow copy. Trace:
                    // C:\VMs\x.vmcx has root C:\, trimmed to C: (2 characters), leaving
                    // \VMs\x.vmcx, which Path.Join appends to the link path; Path.Combine would
                    // drop the link path because that remainder starts with a backslash. Disk
                    // paths in vmVhdFiles are not mapped and are read as listed.
                    varglobal.vmConfig_vssPaths.Add(Path.Join(varglobal.VolumeVss[vol.ToUpper()], cfg.Substring(vol.TrimEnd(@"\".ToCharArray()).Length)));
                }

                // Differential/incremental: the copy folder was rebuilt empty above, so the
                // configuration subfolder is new and files are copied with Copy. Full runs take
                // the other branch and use CopyOverwrite, because a kept copy folder may already
                // hold these files.
                if (backupType != "F")
                {
                    #region Snapshot
                    // CONFIG INI - First of all copy initialization file (is small)
                    var vhdCfgMainBackupFolder = Path.Combine(bkpFolder, "Virtual Machines");
                    Utility.log("Creating backup configuration subdirectory: " + vhdCfgMainBackupFolder);
                    Directory.CreateDirectory(vhdCfgMainBackupFolder);
                    Utility.log("Subdirectory created successfully.");
                    foreach (string file in varglobal.vmConfig_vssPaths)
                    {
                        if (File.Exists(file))
                        {
                            Utility.log(String.Format(
                                "Starting copy of file: \"{0}\" to file \"{1}\"",
                                file,
                                (vhdCfgMainBackupFolder + @"\" + Path.GetFileName(file))));

                            var copier = new CustomFileCopier(
                                file,
                                Path.Combine(vhdCfgMainBackupFolder, Path.GetFileName(file)));
                            // Task.Run(...).Wait blocks until the copy finishes; its exceptions,
                            // cancellation included, arrive wrapped in AggregateException and so
                            // reach the AggregateException handler rather than the general one.
                            Task.Run(() => copier.Copy(abortTokenSource.Token), abortTokenSource.Token).Wait();

                            // Every copied file increments ProcessedFiles and is added to
                            // ProcessedFilesList; CommitBackup later writes that list into the
                            // VM's section of the status ini.
                            varglobal.ProcessedFiles++;
                            varglobal.ProcessedFilesList.Add(vhdCfgMainBackupFolder + @"\" + Path.GetFileName(file));
                            varglobal.ini.IniWriteValue("BACKUP", "ProcessedFiles", varglobal.ProcessedFiles.ToString());
                        }
                        else
                        {
                            // A missing configuration file is only logged, and the run continues
                            // with the remaining files.
                            Utility.log("Configuration file not found: " + file);
                        }
                    }
                    #endregion Snapshot
                }
                else
                {
                    var vhdCfgMainBackupFolder = Path.Combine(bkpFolder, "Virtual Machines");
                    if (!Directory.Exists(vhdCfgMainBackupFolder))
                    {
                        Utility.log("Creating backup configuration subdirectory: " + vhdCfgMainBackupFolder);
                        Directory.CreateDirectory(vhdCfgMainBackupFolder);
                        Utility.log("Subdirectory created successfully.");
                    }

                    foreach (string file in varglobal.vmConfig_vssPaths)
                    {
                        if (File.Exists(file))
                        {
                            Utility.log(String.Format(
                                "Starting copy of file: \"{0}\" to file \"{1}\"",
                                file,
                                (vhdCfgMainBackupFolder + @"\" + Path.GetFileName(file))));

                            var copier = new CustomFileCopier(
                                file,
                                Path.Combine(vhdCfgMainBackupFolder, Path.GetFileName(file)));
                            Task.Run(() => copier.CopyOverwrite(abortTokenSource.Token), abortTokenSource.Token).Wait();

                            varglobal.ProcessedFiles++;
                            varglobal.ProcessedFilesList.Add(vhdCfgMainBackupFolder + @"\" + Path.GetFileName(file));
                            varglobal.ini.IniWriteValue("BACKUP", "ProcessedFiles", varglobal.ProcessedFiles.ToString());
                        }
                        else
                        {
                            Utility.log("Configuration file not found: " + file);
                        }
                    }
                }

                // The base reference point is loaded for any later copy or any full run, but only
                // when lastRefPointId is non-empty. A full run without one goes to CopyFull below,
                // and a differential/incremental copy 0 needs none.
                if (copyNumber > 0 || backupType == "F")
                {
                    // In this case the process of getting reference point has to be made
                    // For differentail or incremental is intended to get a non empty reference point id.
                    // For full backup on the other hand, it is needed if we are not at the first execution 
                    // (that means copyNumber has to be > 0).
                    // when copyNumber is 0, this is the very first backup and a full one should be made

                    // RETRIEVE REF_POINT PROPERTIES AND PROCESS
                    if (!string.IsNullOrEmpty(lastRefPointId))
                    {
                        Utility.log("Retrieving ReferencePoint - Id: " + lastRefPointId);
                        // A stored id that no longer matches a reference point on the VM stops the
                        // run with an exception, before any VM snapshot is taken.
                        var refPoint = RCTHyperV.ReferencePoint.GetReferecencePointById(vmId, lastRefPointId, Scope);

                        if (refPoint == null)
                        {
                            Utility.log("Last ReferencePoint Id " + lastRefPointId + " was not found.");
                            throw new Exception("Rerefence Point not found: " + lastRefPointId);
                        }

                        Utility.log("Reference Point has been found");

                        // Get last list of rct and disks from the last refPoint
                        var lastRctIdsList = (string[])refPoint["ResilientChangeTrackingIdentifiers"];
                        // The reference point carries disk identifiers and RCT identifiers as two
                        // arrays; GetMatchingRctId picks, for each disk path, the RCT id belonging
                        // to that disk.
                        var lastDiskIdsList = (string[])refPoint["VirtualDiskIdentifiers"];
                        int n = 0;

                        // vmVhdRctIds is filled in the same order as vmVhdFiles, so CopyDiff and
                        // PatchCopy can use index i of both; any disk without a matching RCT id
                        // stops the run.
                        varglobal.vmVhdRctIds = new string[varglobal.vmVhdFiles.Length];
                        foreach (string vhd in varglobal.vmVhdFiles)
                        {
                            Utility.log("Getting RCT file for virtual hard disk: " + vhd);
                            var rctId = SubFunctions.GetMatchingRctId(lastDiskIdsList, lastRctIdsList, vhd, Scope);
                            if (string.IsNullOrEmpty(rctId))
                            {
                                Utility.log("RCT file not found for virtual hard disk: " + vhd);
                                throw new Exception("RCT not found for vhd " + vhd);
                            }

                            Utility.log("RCT file retrieved successfully.");

                            varglobal.vmVhdRctIds[n] = rctId;
                            n++;
                        }
                    }
                }

                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                varglobal.ini.IniWriteValue("BACKUP", "CurrentOperation", "SNAP");
                Thread.Sleep(2000);
                // CREATE SNAPSHOT OF VM

                snap = RCTHyperV.VmSnapshot.CreateSnapshot(snapshotService, vmId,
                    RCTHyperV.VmSnapshot.ConsistencyLevel.ApplicationConsistent);

                // CreateSnapshot returns null on failure: an application-consistent snapshot is
                // tried first, and a crash-consistent one only when that fails. If both fail, the
                // SNAP_ERR branch below throws.
                if (snap == null)
                {
                    Utility.log("Error in taking Application Consistent snapshot. Trying to create Crash Consistent snapshot of the vm.");
                    snap = RCTHyperV.VmSnapshot.CreateSnapshot(snapshotService, vmId,
                        RCTHyperV.VmSnapshot.ConsistencyLevel.CrashConsistent);
                }

                // Generate vhd main folder
                var vhdMainBackupFolder = Path.Combine(bkpFolder, "Virtual Hard Disks");
                // The disk subfolder may already exist in a full copy folder kept from an earlier
                // cycle; it is then reused as it is.
                if (!Directory.Exists(vhdMainBackupFolder))
                {
                    Utility.log("Creating backup disks subdirectory: " + vhdMainBackupFolder);
                    Directory.CreateDirectory(vhdMainBackupFolder);
                    Utility.log("Subdirectory created successfully.");
                }
                else
                {
                    Utility.log("Disks subdirectory already exists: " + vhdMainBackupFolder);
                }

                if (snap != null)
                {
                    Utility.log("Snapshot created successfully for the virtual machine.");
                    // snapDone lets the general catch delete this snapshot if the run fails before
                    // it has been converted to a reference point.
                    snapDone = true;

                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    varglobal.ini.IniWriteValue("BACKUP", "CurrentOperation", "SNAP_OK");
                    Thread.Sleep(2000);
                    // The snapshot id and a UTC time are stored in this copy's section before any
                    // disk is copied; DiscardBackup clears that section again if the run fails.
                    string snapId = (string)snap["InstanceID"];
                    RCTini.IniWriteValue(copyNumber.ToString(), "SnapshotId", snapId);
                    RCTini.IniWriteValue(copyNumber.ToString(), "DateTime", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                    // Copy method choice: a differential/incremental copy 0 is a full copy, later
                    // ones use CopyDiff (the same for D and I). A full run with a base reference
                    // point patches the existing copy instead; if PatchCopy returns false,
                    // CopyFull overwrites the disk files.
                    if (backupType != "F")
                    {
                        if (copyNumber == 0)
                        {
                            // FIRST BACKUP - FULL

                            CopyFull(vhdMainBackupFolder);
                        }
                        else
                        {
                            // DIFFERENTIAL BACKUP                          

                            CopyDiff(vhdMainBackupFolder, vmId);
                        }
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(lastRefPointId))
                        {
                            // FIRST BACKUP - FULL

                            CopyFull(vhdMainBackupFolder);
                        }
                        else
                        {
                            // OVERWRITE BACKUP - FULL

                            if (!PatchCopy(vhdMainBackupFolder, vmId))
                            {
                                // VHDX IS NOT SUPPORTED FOR PATCH SO MAKE FULL COPY ANYWAY
                                CopyFull(vhdMainBackupFolder);
                            }
                            else
                            {
                                Utility.log("All disks have been patched successfully.");
                            }
                        }
                    }


                    //FINALIZE BACKUP: DELETE SNAPSHOT
                    if (copyNumber == 0 || backupType == "I" || backupType == "F")
                    {

                        // The snapshot becomes a reference point for copy 0, every incremental and
                        // every full run. A later differential deletes its snapshot instead, which
                        // keeps section "0" as the only point differentials compare against.
                        // ConvertToRefPoint receives RCTini and the copy number.
                        if (SubFunctions.ConvertToRefPoint(snapshotService, ref snap, RCTini, copyNumber, backupType))
                        {
                            Utility.log("Snapshot converted successfully to reference point.");
                            snapConverted = true;
                        }
                        else
                        {
                            Utility.log("Error in converting snapshot to reference point. Snapshot will be deleted.");

                            // After a failed conversion the snapshot is deleted and the run fails
                            // either way; only the message tells whether the snapshot is gone or
                            // still on the VM.
                            if (SubFunctions.DeleteSnapshot(snapshotService, ref snap, vmId))
                            {
                                throw new Exception("Error in converting snapshot to reference point. Snapshot has been deleted successfully.");
                            }
                            else
                            {
                                throw new Exception("Error in converting snapshot to reference point. Pending snapshot on the vm.");
                            }
                        }
                    }
                    else
                    {
                        // A differential past copy 0 fails the run if its snapshot cannot be
                        // deleted.
                        if (!SubFunctions.DeleteSnapshot(snapshotService, ref snap, vmId))
                        {
                            throw new Exception("Error in deleting snapshot. Pending snapshot on the vm.");
                        }
                    }
                }
                else
                {
                    // SNAP_ERR is written before throwing so the status ini shows that the
                    // snapshot step is where the run failed.
                    varglobal.ini.IniWriteValue("BACKUP", "CurrentOperation", "SNAP_ERR");
                    Utility.log("Error while creating snapshot for the VM. Backup failed.");
                    throw new Exception("Error in creating snapshot.");
                }

                // Reached only when the copies and the snapshot handling succeeded; CommitBackup
                // stores this copyNumber as LastCopy, which the next run increments.
                CommitBackup(mainBackupFolder, vmId, vmName, backupType, copyNumber);
            }
            catch (AggregateException agex)
            {
                // Covers failures surfacing through Task.Run(...).Wait, such as a copy error or a
                // cancellation after an abort. This handler records the errors only; it does not
                // delete the VM snapshot or call DiscardBackup.
                varglobal.status = "F";
                varglobal.Risultato = "E";
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                int inum = 0;
                // The first inner exception also goes to section THREAD_ERROR with ErrorID
                // HvpAggError; HRESULT is written as an empty string when it is 0.
                if (agex.InnerException != null)
                {
                    varglobal.Error = agex.InnerException.Message;
                    varglobal.ErrorID = "HvpAggError";

                    Utility.log("EXC-" + agex.InnerException.Message);
                    Utility.log("EXC-" + agex.InnerException.StackTrace);
                    Utility.log("EXC-" + agex.InnerException.Source);

                    varglobal.ini.IniWriteValue("THREAD_ERROR", "HRESULT", agex.InnerException.HResult == 0 ? "" : agex.InnerException.HResult.ToString());
                    varglobal.ini.IniWriteValue("THREAD_ERROR", "DATE", System.DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    varglobal.ini.IniWriteValue("THREAD_ERROR", "MESSAGE", agex.InnerException.Message);
                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                }

                // Each inner exception gets its own section, THREAD_ERROR_0, THREAD_ERROR_1 and so
                // on; varglobal.Error ends up holding the message of the last one.
                foreach (Exception ex in agex.InnerExceptions)
                {
                    varglobal.Error = ex.Message;

                    Utility.log(inum.ToString() + "-" + ex.Message);
                    Utility.log(inum.ToString() + "-" + ex.StackTrace);
                    Utility.log(inum.ToString() + "-" + ex.Source);

                    varglobal.ini.IniWriteValue("THREAD_ERROR_" + inum.ToString(), "HRESULT", ex.HResult == 0 ? "" : ex.HResult.ToString());
                    varglobal.ini.IniWriteValue("THREAD_ERROR_" + inum.ToString(), "DATE", System.DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    varglobal.ini.IniWriteValue("THREAD_ERROR_" + inum.ToString(), "MESSAGE", ex.Message);
                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    inum++;
                }
            }
            catch (Exception ex)
            {
                // Every other failure. Line breaks in the message are replaced by spaces so it
                // fits one log line; the handler then undoes what this run created.
                varglobal.ErrorID = "HvpError";
                varglobal.Error = ex.Message;

                Utility.log(varglobal.ErrorID + ": " + Regex.Replace(varglobal.Error, @"\r\n?|\n", " "));
                Utility.log("ErrorSource: " + ex.Source);
                Utility.log("ErrorStackTrace: " + ex.StackTrace);
                Utility.log("ErrorCode: " + ex.HResult.ToString());

                // Something went wrong, clean up everything
                varglobal.status = "F";
                varglobal.Risultato = "E";

                // Only a snapshot that exists and was not turned into a reference point is
                // deleted; a converted one is kept as the base for later runs.
                if (snapDone && !snapConverted)
                {
                    SubFunctions.DeleteSnapshot(snapshotService, ref snap, vmId);
                }

                // DiscardBackup runs when this run created the VM folder or moved the old copy
                // aside; otherwise the new copy folder is left as it is here.
                if (mainBackupFolderCreated || oldCopyMoved)
                {
                    DiscardBackup(mainBackupFolder, vmId, vmName, backupType, copyNumber, bkpFolder, ex.Message);
                }

                // After an abort the current copy folder is deleted as well; a failure there is
                // only logged, with line breaks flattened.
                if (backupAborted)
                {
                    // Remove the entire backup folder
                    try
                    {
                        Directory.Delete(bkpFolder, true);
                    }
                    catch (Exception dex)
                    {
                        Utility.log("Error in deleting backup folder " + mainBackupFolder + " after backup was aborted. - " + Regex.Replace(dex.Message, @"\r\n?|\n", " "));
                    }
                }
            }
            finally
            {
                // Regardless of success, now we can clean up by deleting the snapshots
                // and releasing the backup components

                if (backupComponent != null)
                {
                    // VSS cleanup runs only when the component exists and the snapshot set was
                    // created. Links go first, then BackupComplete, then the snapshot set is
                    // deleted and the COM object released.
                    if (vssDone)
                    {
                        Utility.log("Deleting VSS junction points...");
                        // need to remove the junction points in the inverse logic of their creation
                        foreach (string vssPath in varglobal.mklinkPathList)
                        {
                            if (Directory.Exists(vssPath))
                            {
                                Directory.Delete(vssPath, true);
                            }
                        }
                        Utility.log("All VSS junction points deleted successfully.");

                        Utility.log("Completing backup...");
                        // BackupComplete is run through CallAsyncMethod, with the component's own
                        // method passed as the delegate.
                        FenteVio.VSS.Functions.CallAsyncMethod(new FenteVio.VSS.Functions.VssAsyncMethod(backupComponent.BackupComplete));

                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                        Utility.log("Deleting snapshots and releasing backup components...");
                        long deleted;
                        Guid nondeletedSnapshotID;
                        // Deletes the snapshots of the set identified by guid, the id returned by
                        // CreateSnapshotSet earlier in this run.
                        backupComponent.DeleteSnapshots(guid, 2, true, out deleted, out nondeletedSnapshotID);
                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        // ReleaseComObject is called only when the component is a COM wrapper.
                        if (Marshal.IsComObject(backupComponent)) Marshal.ReleaseComObject(backupComponent);
                        Utility.log("Snapshots deleted successfully.");
                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    }
                }
            }
        }


        /// <summary>
        /// Renews the per-run collections shared through varglobal and clears the file arrays and
        /// counters of the current VM. varglobal.ProcessedSize and vmVhdRctIds are not touched
        /// here.
        /// </summary>
        private static void CleanVarglobal()
        {
            varglobal.VolumeVss = new Dictionary<string, string>();
            varglobal.mklinkPathList = new List<String>();
            varglobal.vmVhd_vssPaths = new List<String>();
            varglobal.vmConfig_vssPaths = new List<String>();
            varglobal.vmVhdFiles = null;
            varglobal.vmConfigFiles = null;
            varglobal.VOL_LIST = new List<string>();
            varglobal.CurrentVmProcessedSize = 0;
            varglobal.ProcessedFilesList = new List<string>();
            varglobal.ProcessedFiles = 0;
        }

        /// <summary>
        /// Resets the snapshot reference and the three progress flags that decide cleanup in catch
        /// and finally, plus numberOfCopies.
        /// </summary>
        private static void CleanStaticVars()
        {
            snap = null;
            vssDone = false;
            snapDone = false;
            snapConverted = false;
            numberOfCopies = 0;
        }



        /// <summary>
        /// Records a successful run: LastCopy is written first, then the old copy kept under its
        /// temp name is deleted when overwrite is set, then the copy's BackupType and the VM result
        /// line are written and status and Risultato are set.
        /// </summary>
        private static void CommitBackup(string mainBackupFolder, string vmId, string vmName, string backupType, int copyNumber)
        {
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            // The next run reads this value as the copy to continue from; writing 3, for example,
            // makes the next run of the same type use copy 4.
            RCTini.IniWriteValue("BACKUP", "LastCopy", copyNumber.ToString());


            // Backup completed - Now remove TEMP folder (if any)
            if (overwrite)
            {
                Utility.log("Deleting temporary old folder...");
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                varglobal.ini.IniWriteValue("BACKUP", "CurrentOperation", "DELTEMP");
                // A temp folder that cannot be deleted does not fail the run: ErrorID and Error
                // are set and logged, yet status and Risultato still receive the success values at
                // the end.
                try
                {
                    var tempBkpFolder = Utility.GetTempBackupFolderName(mainBackupFolder, vmId, copyNumber);
                    if (Directory.Exists(tempBkpFolder))
                    {
                        Directory.Delete(tempBkpFolder, true);
                        Utility.log("Temporary folder deleted successfully.");
                        varglobal.ini.IniWriteValue("BACKUP", "CurrentOperation", "DELTEMP_OK");
                        Thread.Sleep(2000);
                    }
                }
                catch (Exception exTemp)
                {
                    varglobal.ErrorID = "HvpCommitError";
                    varglobal.Error = exTemp.Message;
                    Utility.log(varglobal.ErrorID + ": " + Regex.Replace(varglobal.Error, @"\r\n?|\n", " "));
                    Utility.log("ErrorSource: " + exTemp.Source);
                    Utility.log("ErrorStackTrace: " + exTemp.StackTrace);
                    Utility.log("ErrorCode: " + exTemp.HResult.ToString());
                    // SKIP ERROR IN TEMP FOLDER DELETION
                }
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            }

            RCTini.IniWriteValue(copyNumber.ToString(), "BackupType", backupType);
            // The VM result line has five pipe-separated fields: name, backup type, bytes
            // processed for this VM, backup folder and OK. DiscardBackup writes the same fields
            // with ERR plus the error message.
            varglobal.ini.IniWriteValue("VM", vmId,
                string.Join("|", vmName, backupType, varglobal.CurrentVmProcessedSize, mainBackupFolder, "OK"));
            // The processed file list is stored pipe-separated under a section named by vmId.
            varglobal.ini.IniWriteValue(vmId, "ProcessedFiles", string.Join("|", varglobal.ProcessedFilesList));

            varglobal.status = "F";
            varglobal.Risultato = "O";
        }

        /// <summary>
        /// Undoes a failed run: clears this copy's section in RCTini, deletes the copy folder and,
        /// when overwrite is set, moves the temp copy back to its original name. Any cleanup error
        /// is logged and appended to the reported message, and the ERR result line is written
        /// either way.
        /// </summary>
        private static void DiscardBackup(string mainBackupFolder, string vmId, string vmName, string backupType, int copyNumber, string bkpFolder, string errorMessage)
        {
            try
            {
                // Remove current DateTime restore key to partially failed backup attempt
                if (RCTini != null)
                {
                    // The section is written with a null key and value, the same way the restart
                    // loop treats the sections of an old cycle.
                    RCTini.IniWriteValue(copyNumber.ToString(), null, null);
                }

                // Remove current backup directory
                varglobal.ini.IniWriteValue("BACKUP", "CurrentOperation", "DELTEMP");
                // A failure here skips the move back below, since both steps share one try; the
                // old copy then stays under its temp name.
                Directory.Delete(bkpFolder, true);
                Utility.log("Temporary folder deleted successfully.");
                varglobal.ini.IniWriteValue("BACKUP", "CurrentOperation", "DELTEMP_OK");
                Thread.Sleep(2000);

                // Move back the XXXX-temp dir to the orginal name
                if (overwrite && Directory.Exists(Utility.GetTempBackupFolderName(mainBackupFolder, vmId, copyNumber)))
                {
                    // Restoring the old copy needs bkpFolder to be gone, which the delete above
                    // ensures.
                    Directory.Move(Utility.GetTempBackupFolderName(mainBackupFolder, vmId, copyNumber), bkpFolder);
                }
            }
            catch (Exception exDis)
            {
                varglobal.ErrorID = "HvpDiscardError";
                varglobal.Error = exDis.Message;
                // errorMessage is this method's own copy of the argument; the added text only
                // reaches the ERR line written below.
                errorMessage = errorMessage + ";" + exDis.Message;

                Utility.log(varglobal.ErrorID + ": " + Regex.Replace(varglobal.Error, @"\r\n?|\n", " "));
                Utility.log("ErrorSource: " + exDis.Source);
                Utility.log("ErrorStackTrace: " + exDis.StackTrace);
                Utility.log("ErrorCode: " + exDis.HResult.ToString());
            }

            // Write error in INI
            varglobal.ini.IniWriteValue("VM", vmId,
                string.Join("|", vmName, backupType, varglobal.CurrentVmProcessedSize,
                    mainBackupFolder, "ERR", errorMessage));
        }

        /// <summary>
        /// Copies every disk in vmVhdFiles whole into the disk subfolder, overwriting files of the
        /// same name, each followed by its .rct and .mrt side files when they exist next to the
        /// disk.
        /// </summary>
        private static void CopyFull(string vhdMainBackupFolder)
        {
            varglobal.ini.IniWriteValue("BACKUP", "CurrentOperation", "COPY");
            Thread.Sleep(2000);
            
            Utility.log("Starting full copy process...");
            foreach (string vhd in varglobal.vmVhdFiles)
            {
                Utility.log("Copying file: " + vhd + " - Destination: " + vhdMainBackupFolder + @"\" + Path.GetFileName(vhd));
                var copier = new CustomFileCopier(
                    vhd,
                    Path.Combine(vhdMainBackupFolder, Path.GetFileName(vhd)));
                // Each copy is waited for before the next starts, so files are copied one at a
                // time; a token already cancelled when Task.Run is called makes Wait throw.
                Task.Run(() => copier.CopyOverwrite(abortTokenSource.Token), abortTokenSource.Token).Wait();
                varglobal.ProcessedFiles++;
                varglobal.ProcessedFilesList.Add(vhdMainBackupFolder + @"\" + Path.GetFileName(vhd));
                varglobal.ini.IniWriteValue("BACKUP", "ProcessedFiles", varglobal.ProcessedFiles.ToString());

                Utility.log("File copied successfully.");

                // Copy also changes file
                if (File.Exists(vhd + ".rct"))
                {
                    Utility.log("Copying file: " + vhd + ".rct - Destination: " + vhdMainBackupFolder + @"\" + Path.GetFileName(vhd) + ".rct");
                    copier = new CustomFileCopier(
                        vhd + ".rct",
                        Path.Combine(vhdMainBackupFolder, Path.GetFileName(vhd) + ".rct"));
                    Task.Run(() => copier.CopyOverwrite(abortTokenSource.Token), abortTokenSource.Token).Wait();
                    varglobal.ProcessedFiles++;
                    varglobal.ProcessedFilesList.Add(vhdMainBackupFolder + @"\" + Path.GetFileName(vhd) + ".rct");
                    varglobal.ini.IniWriteValue("BACKUP", "ProcessedFiles", varglobal.ProcessedFiles.ToString());
                    Utility.log("File copied successfully.");
                }
                if (File.Exists(vhd + ".mrt"))
                {
                    Utility.log("Copying file: " + vhd + ".mrt - Destination: " + vhdMainBackupFolder + @"\" + Path.GetFileName(vhd) + ".mrt");
                    copier = new CustomFileCopier(
                        vhd + ".mrt",
                        Path.Combine(vhdMainBackupFolder, Path.GetFileName(vhd) + ".mrt"));
                    // The .mrt file is copied by a direct call rather than through Task.Run and
                    // without the token, so its exceptions arrive unwrapped and reach the general
                    // handler.
                    copier.CopyOverwrite();
                    varglobal.ProcessedFiles++;
                    varglobal.ProcessedFilesList.Add(vhdMainBackupFolder + @"\" + Path.GetFileName(vhd) + ".mrt");
                    varglobal.ini.IniWriteValue("BACKUP", "ProcessedFiles", varglobal.ProcessedFiles.ToString());
                    Utility.log("File copied successfully.");
                }
            }

            Utility.log("Full copy process ended successfully.");
        }

        /// <summary>
        /// Writes only what changed since the base reference point. For each disk it copies the
        /// .rct/.mrt side files, writes &lt;VirtualDiskId&gt;.ictm with the disk settings and one
        /// section per changed range, and writes &lt;VirtualDiskId&gt;.ibct with the changed bytes
        /// back to back. It needs vmVhdRctIds filled by the reference-point step, index for index
        /// with vmVhdFiles.
        /// </summary>
        private static void CopyDiff(string vhdMainBackupFolder, string vmId)
        {
            varglobal.ini.IniWriteValue("BACKUP", "CurrentOperation", "COPY_INC");
            Thread.Sleep(2000);

            Utility.log("Starting diff copy process...");

            for (int i = 0; i < varglobal.vmVhdFiles.Length; i++)
            {
                // The side files are copied whole, overwriting any earlier copy, before the
                // changed ranges are read.
                if (File.Exists(varglobal.vmVhdFiles[i] + ".rct"))
                {
                    var destPath = Path.Combine(vhdMainBackupFolder, Path.GetFileName(varglobal.vmVhdFiles[i]) + ".rct");
                    Utility.log("Copying file: " + varglobal.vmVhdFiles[i] + ".rct - Destination: " + destPath);
                    var copier = new CustomFileCopier(
                        varglobal.vmVhdFiles[i] + ".rct",
                        destPath);
                    Task.Run(() => copier.CopyOverwrite(abortTokenSource.Token), abortTokenSource.Token).Wait();
                    varglobal.ProcessedFiles++;
                    varglobal.ProcessedFilesList.Add(destPath);
                    varglobal.ini.IniWriteValue("BACKUP", "ProcessedFiles", varglobal.ProcessedFiles.ToString());

                    Utility.log("File copied successfully.");
                }

                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                if (File.Exists(varglobal.vmVhdFiles[i] + ".mrt"))
                {
                    var destPath = Path.Combine(vhdMainBackupFolder, Path.GetFileName(varglobal.vmVhdFiles[i]) + ".mrt");
                    Utility.log("Copying file: " + varglobal.vmVhdFiles[i] + ".mrt - Destination: " + destPath);
                    var copier = new CustomFileCopier(
                        varglobal.vmVhdFiles[i] + ".mrt",
                        destPath);
                    copier.CopyOverwrite();
                    varglobal.ProcessedFiles++;
                    varglobal.ProcessedFilesList.Add(destPath);
                    varglobal.ini.IniWriteValue("BACKUP", "ProcessedFiles", varglobal.ProcessedFiles.ToString());

                    Utility.log("File copied successfully.");
                }

                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                Utility.log("Getting Virtual Hard Disk setting data for disk: " + varglobal.vmVhdFiles[i]);
                var virtualDiskId = "";
                // Cerco VirtualHardDiskSettingData
                VirtualHardDiskSettingData vhdSetting =
                    RCTHyperV.VmImage.GetVirtualHardDiskSettingData(imageManagementService, varglobal.vmVhdFiles[i]);

                // Without setting data the disk id is unknown, so the run stops with an exception.
                if (vhdSetting != null)
                {
                    Utility.log("Virtual Hard Disk setting data retrieved successfully.");

                    // The disk id names both output files of this disk, so every disk in one copy
                    // folder gets its own .ictm and .ibct pair.
                    virtualDiskId = vhdSetting.VirtualDiskId;
                }
                else
                {
                    Utility.log("Virtual Hard Disk setting data not found for disk: " + varglobal.vmVhdFiles[i]);
                    throw new Exception("Virtual Hard Disk setting data not found for disk: " + varglobal.vmVhdFiles[i]);
                }


                // Write INI with Virtual Hard Disk Setting Data
                IniFile idFile = new IniFile(
                    Path.Combine(vhdMainBackupFolder, virtualDiskId + ".ictm"), true);
                // The .ictm header records the virtual disk's id, size, block size, path, type and
                // file name.
                idFile.IniWriteValue("DISK", "VirtualDiskId", vhdSetting.VirtualDiskId);
                idFile.IniWriteValue("DISK", "MaxInternalSize", vhdSetting.MaxInternalSize.ToString());
                idFile.IniWriteValue("DISK", "BlockSize", vhdSetting.BlockSize.ToString());
                idFile.IniWriteValue("DISK", "Path", vhdSetting.Path);
                idFile.IniWriteValue("DISK", "DiskType", vhdSetting.DiskType.ToString());
                idFile.IniWriteValue("DISK", "DiskName", Path.GetFileName(varglobal.vmVhdFiles[i]));

                // Cerco RCT
                RCTHyperV.DiskChanges diffs = new RCTHyperV.DiskChanges();
                Utility.log("Getting Virtual Hard Disk changes for disk: " + varglobal.vmVhdFiles[i]);
                // Asks for the changes since this disk's RCT id over the whole virtual size, from
                // offset 0 to MaxInternalSize; the result holds parallel arrays of offsets and
                // lengths.
                RCTHyperV.VmImage.GetVirtualDiskChanges(vmId, imageManagementService, varglobal.vmVhdFiles[i],
                    varglobal.vmVhdRctIds[i],
                    null, 0, vhdSetting.MaxInternalSize, out diffs);
                Utility.log("Virtual Hard Disk changes retrieved successfully.");

                // TotalChanges is the number of changed ranges, not a byte count; the byte total
                // is summed just below.
                var totChanges = diffs.ChangedByteLengths.Length;
                UInt64 sizeTotChanges = 0;
                idFile.IniWriteValue("DISK", "TotalChanges", totChanges.ToString());
                // The range count and byte total are also exposed in the status ini, under a
                // section named DISK_ followed by the full disk path.
                varglobal.ini.IniWriteValue("DISK_" + varglobal.vmVhdFiles[i], "TotalChanges", totChanges.ToString());


                // Sum up the changed blocks, then copy them one by one in a new file.
                int nCh = diffs.ChangedByteLengths.Length;

                // sizeTotChanges is the denominator of the progress percentage. Trace: ranges of
                // 8192 and 4096 bytes give 12288.
                for (int n = 0; n < diffs.ChangedByteLengths.Length; n++)
                {
                    sizeTotChanges = sizeTotChanges + diffs.ChangedByteLengths[n];
                }
                varglobal.ini.IniWriteValue("DISK_" + varglobal.vmVhdFiles[i], "ChangesTotalSize", sizeTotChanges.ToString());

                Utility.log("Writing Virtual Hard Disk changes for disk: " + varglobal.vmVhdFiles[i]);
                // Only a .vhd extension (any case) opens the disk as VHD; every other extension is
                // opened as VHDX. Both branches then run the same range loop.
                if (Path.GetExtension(varglobal.vmVhdFiles[i]).ToUpper() == ".VHD")
                {
                    using IperiusVDL.Vhd.Disk vhdOpen = new(varglobal.vmVhdFiles[i], FileAccess.Read);
                    using FileStream fsCopying = new(Path.Combine(vhdMainBackupFolder, virtualDiskId + ".ibct"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);

                    // FileMode.CreateNew throws if the .ibct file already exists, which the
                    // emptied copy folder avoids; FileShare.None keeps the file locked while it is
                    // written.
                    varglobal.ini.IniWriteValue("BACKUP", "CurrentFile", vhdMainBackupFolder + @"\" + virtualDiskId + ".ibct");

                    long totalCopied = 0;

                    // Trace of the layout: ranges (offset 4096, 8192 bytes) and (offset 1048576,
                    // 4096 bytes) give a 12288-byte .ibct whose first 8192 bytes belong at 4096
                    // and next 4096 at 1048576; .ictm sections "0" and "1" hold of and sz for each
                    // range.
                    for (int d = 0; d < nCh; d++)
                    {
                        // Set Position variables
                        UInt64 partialCopied = 0;
                        // Reading starts at the range's offset in Content and stops at offset plus
                        // length.
                        vhdOpen.Content.Position = (long)diffs.ChangedByteOffsets[d];
                        long myEndingPosition = (long)(diffs.ChangedByteOffsets[d] + diffs.ChangedByteLengths[d]);

                        // Write block information on IniFile
                        varglobal.ini.IniWriteValue("BACKUP", "CurrentSubOperation", "WriteConfig");
                        // of and sz are written before the range's data, one section per range
                        // index.
                        idFile.IniWriteValue(d.ToString(), "of", diffs.ChangedByteOffsets[d].ToString());
                        idFile.IniWriteValue(d.ToString(), "sz", diffs.ChangedByteLengths[d].ToString());

                        varglobal.ini.IniWriteValue("BACKUP", "CurrentSubOperation", "WriteBuffer");
                        // The loop ends once Read has advanced Position to the end of the range.
                        while (vhdOpen.Content.Position < myEndingPosition)
                        {
                            // Checked once per buffer, so an abort stops the copy within one
                            // buffer; the TaskCanceledException is not wrapped and reaches the
                            // general handler.
                            if (backupAborted)
                            {
                                throw new TaskCanceledException("Backup aborted by user.");
                            }

                            // A fresh buffer of DiffCopyBufferSize bytes is allocated for every
                            // read.
                            byte[] buffer = new byte[varglobal.DiffCopyBufferSize];
                            int byteGot = 0;

                            // Reads the smaller of the buffer size and what remains of the range,
                            // so no read crosses into the next range. Trace with a 1 MiB buffer
                            // and a 2.5 MiB range: reads of 1 MiB, 1 MiB, then 0.5 MiB.
                            int byteToGet = (int)Math.Min((ulong)buffer.Length, diffs.ChangedByteLengths[d] - partialCopied);
                            byteGot = vhdOpen.Content.Read(buffer, 0, byteToGet);

                            // Only byteGot bytes are written, so a short read still writes correct
                            // data and the loop repeats for the rest of the range.
                            fsCopying.Write(buffer, 0, byteGot);

                            totalCopied = totalCopied + byteGot;
                            partialCopied += (UInt64)byteGot;
                            // ProcessedSize accumulates across VMs, CurrentVmProcessedSize only
                            // for this VM; the latter goes into the VM result line.
                            varglobal.ProcessedSize += byteGot;
                            varglobal.CurrentVmProcessedSize += byteGot;

                            // Progress is the whole-number percent of this disk's changed bytes: 3
                            // MiB of 12 MiB gives 25. It starts again for each disk, because
                            // totalCopied is declared per disk.
                            double percent = (totalCopied * 100d) / sizeTotChanges;
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            varglobal.ini.IniWriteValue("BACKUP", "Progress", ((int)percent).ToString());
                        }
                    }
                }
                else // Assume .VHDX
                {
                    using IperiusVDL.Vhdx.Disk vhdOpen = new(varglobal.vmVhdFiles[i], FileAccess.Read);
                    using FileStream fsCopying = new(Path.Combine(vhdMainBackupFolder, virtualDiskId + ".ibct"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);

                    // Same steps as the VHD branch, with the disk opened through the VHDX reader
                    // instead.
                    varglobal.ini.IniWriteValue("BACKUP", "CurrentFile", vhdMainBackupFolder + @"\" + virtualDiskId + ".ibct");

                    long totalCopied = 0;

                    for (int d = 0; d < nCh; d++)
                    {
                        // Set Position variables
                        UInt64 partialCopied = 0;
                        vhdOpen.Content.Position = (long)diffs.ChangedByteOffsets[d];
                        long myEndingPosition = (long)(diffs.ChangedByteOffsets[d] + diffs.ChangedByteLengths[d]);

                        // Write block information on IniFile
                        varglobal.ini.IniWriteValue("BACKUP", "CurrentSubOperation", "WriteConfig");
                        idFile.IniWriteValue(d.ToString(), "of", diffs.ChangedByteOffsets[d].ToString());
                        idFile.IniWriteValue(d.ToString(), "sz", diffs.ChangedByteLengths[d].ToString());

                        varglobal.ini.IniWriteValue("BACKUP", "CurrentSubOperation", "WriteBuffer");
                        while (vhdOpen.Content.Position < myEndingPosition)
                        {
                            if (backupAborted)
                            {
                                throw new TaskCanceledException("Backup aborted by user.");
                            }

                            byte[] buffer = new byte[varglobal.DiffCopyBufferSize];
                            int byteGot = 0;

                            int byteToGet = (int)Math.Min((ulong)buffer.Length, diffs.ChangedByteLengths[d] - partialCopied);
                            byteGot = vhdOpen.Content.Read(buffer, 0, byteToGet);
                            fsCopying.Write(buffer, 0, byteGot);

                            totalCopied = totalCopied + byteGot;
                            partialCopied += (UInt64)byteGot;
                            varglobal.ProcessedSize += byteGot;
                            varglobal.CurrentVmProcessedSize += byteGot;

                            double percent = (totalCopied * 100d) / sizeTotChanges;
                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                            varglobal.ini.IniWriteValue("BACKUP", "Progress", ((int)percent).ToString());
                        }

                    }
                }

                Utility.log("Virtual Hard Disk changes written successfully to file: " +
                    vhdMainBackupFolder + @"\" + virtualDiskId + ".ibct");
                // The .ibct file counts as one processed file per disk.
                varglobal.ProcessedFiles++;
                varglobal.ProcessedFilesList.Add(vhdMainBackupFolder + @"\" + virtualDiskId + ".ibct");
                varglobal.ini.IniWriteValue("BACKUP", "ProcessedFiles", varglobal.ProcessedFiles.ToString());
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
            }

            Utility.log("Diff copy process ended successfully.");
        }

        /// <summary>
        /// Brings an existing full copy up to date in place: for each disk the ranges changed since
        /// the base reference point are read from the live disk and written at the same offsets
        /// into the disk file of the same name in the copy folder. Any exception returns false,
        /// making the caller run CopyFull; a disk may then already be partly patched, and CopyFull
        /// overwrites it whole.
        /// </summary>
        private static bool PatchCopy(string vhdMainBackupFolder, string vmId)
        {
            Utility.log("Starting Patch copy process...");
            // PATCH
            try
            {
                varglobal.ini.IniWriteValue("BACKUP", "CurrentOperation", "COPY_INC");
                Thread.Sleep(2000);

                for (int i = 0; i < varglobal.vmVhdFiles.Length; i++)
                {
                    // Copy changes file
                    if (File.Exists(varglobal.vmVhdFiles[i] + ".rct"))
                    {
                        var destPath = Path.Combine(vhdMainBackupFolder, Path.GetFileName(varglobal.vmVhdFiles[i]) + ".rct");
                        Utility.log("Copying file: " + varglobal.vmVhdFiles[i] + ".rct - Destination: " + destPath);
                        var copier = new CustomFileCopier(
                            varglobal.vmVhdFiles[i] + ".rct",
                            destPath);
                        // Side files are replaced whole rather than patched.
                        Task.Run(() => copier.CopyOverwrite(abortTokenSource.Token), abortTokenSource.Token).Wait();
                        varglobal.ProcessedFiles++;
                        varglobal.ProcessedFilesList.Add(destPath);
                        varglobal.ini.IniWriteValue("BACKUP", "ProcessedFiles", varglobal.ProcessedFiles.ToString());
                    }

                    // Copy mrt file for vhdx
                    if (File.Exists(varglobal.vmVhdFiles[i] + ".mrt"))
                    {
                        var destPath = Path.Combine(vhdMainBackupFolder, Path.GetFileName(varglobal.vmVhdFiles[i]) + ".mrt");
                        Utility.log("Copying file: " + varglobal.vmVhdFiles[i] + ".mrt - Destination: " + destPath);
                        var copier = new CustomFileCopier(
                            varglobal.vmVhdFiles[i] + ".mrt",
                            destPath);
                        Task.Run(() => copier.CopyOverwrite(abortTokenSource.Token), abortTokenSource.Token).Wait();
                        varglobal.ProcessedFiles++;
                        varglobal.ProcessedFilesList.Add(destPath);
                        varglobal.ini.IniWriteValue("BACKUP", "ProcessedFiles", varglobal.ProcessedFiles.ToString());
                    }

                    var virtualDiskId = "";

                    // Cerco VirtualHardDiskSettingData
                    Utility.log("Getting Virtual Hard Disk setting data for file: " + varglobal.vmVhdFiles[i]);
                    VirtualHardDiskSettingData vhdSetting =
                        RCTHyperV.VmImage.GetVirtualHardDiskSettingData(imageManagementService, varglobal.vmVhdFiles[i]);

                    if (vhdSetting != null)
                    {
                        virtualDiskId = vhdSetting.VirtualDiskId;
                    }
                    else
                    {
                        // Missing setting data throws, and the catch of this method turns that
                        // into a false return.
                        throw new Exception("Virtual Hard Disk setting data not found for disk: " + varglobal.vmVhdFiles[i]);
                    }

                    Utility.log("Virtual Hard Disk setting data retrieved successfully for disk: " + varglobal.vmVhdFiles[i]);

                    // Write INI with Virtual Hard Disk Setting Data
                    IniFile idFile = new IniFile(
                        Path.Combine(vhdMainBackupFolder, virtualDiskId + ".ictm"), true);
                    // The .ictm file is written here too, recording which ranges were patched into
                    // the copy.
                    idFile.IniWriteValue("DISK", "VirtualDiskId", vhdSetting.VirtualDiskId);
                    idFile.IniWriteValue("DISK", "MaxInternalSize", vhdSetting.MaxInternalSize.ToString());
                    idFile.IniWriteValue("DISK", "BlockSize", vhdSetting.BlockSize.ToString());
                    idFile.IniWriteValue("DISK", "Path", vhdSetting.Path);
                    idFile.IniWriteValue("DISK", "DiskType", vhdSetting.DiskType.ToString());
                    idFile.IniWriteValue("DISK", "DiskName", Path.GetFileName(varglobal.vmVhdFiles[i]));

                    // Cerco RCT
                    RCTHyperV.DiskChanges diffs = new RCTHyperV.DiskChanges();
                    Utility.log("Getting Virtual Hard Disk changes for disk: " + varglobal.vmVhdFiles[i]);
                    RCTHyperV.VmImage.GetVirtualDiskChanges(vmId, imageManagementService, varglobal.vmVhdFiles[i], varglobal.vmVhdRctIds[i],
                        null, 0, vhdSetting.MaxInternalSize, out diffs);
                    Utility.log("Virtual Hard Disk changes retrieved successfully.");


                    // TotalChanges goes to the .ictm file only; unlike CopyDiff, no DISK_ section
                    // is written to the status ini.
                    var totChanges = diffs.ChangedByteLengths.Length;
                    UInt64 sizeTotChanges = 0;
                    idFile.IniWriteValue("DISK", "TotalChanges", totChanges.ToString());


                    // Sum up the changed blocks, then patch them one by one in the backup copy.
                    int nCh = diffs.ChangedByteLengths.Length;

                    for (int n = 0; n < diffs.ChangedByteLengths.Length; n++)
                    {
                        sizeTotChanges = sizeTotChanges + diffs.ChangedByteLengths[n];
                    }

                    // Same extension test as CopyDiff: .VHD uses the VHD reader, every other
                    // extension the VHDX reader.
                    if (Path.GetExtension(varglobal.vmVhdFiles[i].ToUpper()) == ".VHD")
                    {
                        using IperiusVDL.Vhd.Disk vhdOpen = new(varglobal.vmVhdFiles[i], FileAccess.Read);
                        using IperiusVDL.Vhd.Disk vhdCopying = new(Path.Combine(vhdMainBackupFolder, Path.GetFileName(varglobal.vmVhdFiles[i])), FileAccess.ReadWrite);

                        // The live disk is opened read-only and the backup copy read-write through
                        // the same reader type, so one offset addresses the same place in both
                        // Content streams.
                        Utility.log("Patching file: " + vhdMainBackupFolder + @"\" + virtualDiskId + ".vhdx");
                        varglobal.ini.IniWriteValue("BACKUP", "CurrentFile", vhdMainBackupFolder + @"\" + virtualDiskId + ".vhdx");

                        long totalPatched = 0;

                        for (int d = 0; d < nCh; d++)
                        {
                            // Set Position variables
                            UInt64 partialPatched = 0;
                            vhdOpen.Content.Position = (long)diffs.ChangedByteOffsets[d];
                            // Both streams are set to the same offset, so each range overwrites
                            // exactly the bytes it replaces in the copy.
                            vhdCopying.Content.Position = (long)diffs.ChangedByteOffsets[d];
                            long myEndingPosition = (long)(diffs.ChangedByteOffsets[d] + diffs.ChangedByteLengths[d]);

                            // Write block information on IniFile
                            idFile.IniWriteValue(d.ToString(), "of", diffs.ChangedByteOffsets[d].ToString());
                            idFile.IniWriteValue(d.ToString(), "sz", diffs.ChangedByteLengths[d].ToString());

                            // Patch object
                            while (vhdOpen.Content.Position < myEndingPosition)
                            {
                                // The abort exception raised here is caught by this method's own
                                // catch, so an abort returns false and the caller moves on to
                                // CopyFull.
                                if (backupAborted)
                                {
                                    throw new TaskCanceledException("Backup aborted by user.");
                                }

                                byte[] buffer = new byte[varglobal.DiffCopyBufferSize];
                                int byteGot = 0;

                                // Same bounded read as CopyDiff: at most one buffer, never past
                                // the end of the range.
                                int byteToGet = (int)Math.Min((ulong)buffer.Length, diffs.ChangedByteLengths[d] - partialPatched);
                                byteGot = vhdOpen.Content.Read(buffer, 0, byteToGet);
                                vhdCopying.Content.Write(buffer, 0, byteGot);

                                totalPatched = totalPatched + byteGot;
                                partialPatched += (UInt64)byteGot;
                                varglobal.ProcessedSize += byteGot;
                                varglobal.CurrentVmProcessedSize += byteGot;

                                // Percent as in CopyDiff, based on totalPatched against this
                                // disk's changed bytes.
                                double percent = (totalPatched * 100d) / sizeTotChanges;
                                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                                varglobal.ini.IniWriteValue("BACKUP", "Progress", ((int)percent).ToString());
                            }

                        }
                        Utility.log(vhdMainBackupFolder + @"\" + virtualDiskId + ".vhd file patched successfully.");
                    }
                    else
                    {
                        using IperiusVDL.Vhdx.Disk vhdOpen = new(varglobal.vmVhdFiles[i], FileAccess.Read);
                        using IperiusVDL.Vhdx.Disk vhdCopying = new(Path.Combine(vhdMainBackupFolder, Path.GetFileName(varglobal.vmVhdFiles[i])), FileAccess.ReadWrite);

                        Utility.log("Patching file: " + vhdMainBackupFolder + @"\" + virtualDiskId + ".vhdx");
                        varglobal.ini.IniWriteValue("BACKUP", "CurrentFile", vhdMainBackupFolder + @"\" + virtualDiskId + ".vhdx");

                        long totalPatched = 0;

                        for (int d = 0; d < nCh; d++)
                        {
                            // Set Position variables
                            UInt64 partialPatched = 0;
                            vhdOpen.Content.Position = (long)diffs.ChangedByteOffsets[d];
                            vhdCopying.Content.Position = (long)diffs.ChangedByteOffsets[d];
                            long myEndingPosition = (long)(diffs.ChangedByteOffsets[d] + diffs.ChangedByteLengths[d]);

                            // Write block information on IniFile
                            idFile.IniWriteValue(d.ToString(), "of", diffs.ChangedByteOffsets[d].ToString());
                            idFile.IniWriteValue(d.ToString(), "sz", diffs.ChangedByteLengths[d].ToString());

                            // Patch object
                            while (vhdOpen.Content.Position < myEndingPosition)
                            {
                                if (backupAborted)
                                {
                                    throw new TaskCanceledException("Backup aborted by user.");
                                }

                                byte[] buffer = new byte[varglobal.DiffCopyBufferSize];
                                int byteGot = 0;

                                int byteToGet = (int)Math.Min((ulong)buffer.Length, diffs.ChangedByteLengths[d] - partialPatched);
                                byteGot = vhdOpen.Content.Read(buffer, 0, byteToGet);
                                vhdCopying.Content.Write(buffer, 0, byteGot);

                                totalPatched = totalPatched + byteGot;
                                partialPatched += (UInt64)byteGot;
                                varglobal.ProcessedSize += byteGot;
                                varglobal.CurrentVmProcessedSize += byteGot;

                                double percent = (totalPatched * 100d) / sizeTotChanges;
                                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                                varglobal.ini.IniWriteValue("BACKUP", "Progress", ((int)percent).ToString());

                            }

                        }
                        Utility.log(vhdMainBackupFolder + @"\" + virtualDiskId + ".vhdx file patched successfully.");
                    }
                    // The patched disk file counts once as processed.
                    varglobal.ProcessedFiles++;
                    varglobal.ProcessedFilesList.Add(vhdMainBackupFolder + @"\" + Path.GetFileName(varglobal.vmVhdFiles[i]));
                    varglobal.ini.IniWriteValue("BACKUP", "ProcessedFiles", varglobal.ProcessedFiles.ToString());
                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                }

                Utility.log("Patch copy process ended successfully.");
                // Reached only when every disk was patched.
                return true;
            }
            catch (Exception vex)
            {
                // Every failure lands here, including missing setting data, a missing copy file
                // and the abort exception.
                Utility.log("Error in patching .vhdx file. Full copy will be made.");
                Utility.log("ErrorMessage: " + vex.Message);
                Utility.log("ErrorSource: " + vex.Source);
                Utility.log("ErrorStackTrace: " + vex.StackTrace);
                Utility.log("ErrorCode: " + vex.HResult.ToString());

                return false;
            }
        }

        /// <summary>
        /// Scope for the CIMV2 namespace on a server, authenticated with the given user over NTLM;
        /// Replica uses it on the remote host for shares and process creation.
        /// </summary>
        private static ManagementScope GetCIMV2ManagementScope(string user, string pass, string server)
        {
            string wmiNameSpaceCimv2 = string.Format(@"\\{0}\root\CIMV2", server);
            ConnectionOptions ConnOptionsCimv2 = new ConnectionOptions();
            ConnOptionsCimv2.Username = user;
            ConnOptionsCimv2.Password = pass;
            ConnOptionsCimv2.Authority = "ntlmdomain:";
            return new ManagementScope(wmiNameSpaceCimv2, ConnOptionsCimv2);
        }
        /// <summary>
        /// Same CIMV2 namespace without credentials, so the process identity is used.
        /// </summary>
        private static ManagementScope GetCIMV2ManagementScope(string server)
        {
            string wmiNameSpaceCimv2 = string.Format(@"\\{0}\root\CIMV2", server);
            return new ManagementScope(wmiNameSpaceCimv2);
        }

        /// <summary>
        /// Hyper-V v2 scope with explicit credentials; Replica uses it for the remote host.
        /// </summary>
        private static ManagementScope GetHyperVManagementScope(string user, string pass, string server)
        {
            string wmiNameSpace = string.Format(@"\\{0}\root\virtualization\v2", server);
            ConnectionOptions ConnOptions = new ConnectionOptions();
            ConnOptions.Username = user;
            ConnOptions.Password = pass;
            ConnOptions.Authority = "ntlmdomain:";
            return new ManagementScope(wmiNameSpace, ConnOptions);
        }

        /// <summary>
        /// Hyper-V v2 scope without credentials; Replica uses it for the source host named by
        /// server.
        /// </summary>
        private static ManagementScope GetHyperVManagementScope(string server)
        {
            string wmiNameSpace = string.Format(@"\\{0}\root\virtualization\v2", server);
            return new ManagementScope(wmiNameSpace);
        }



        /// <summary>
        /// Replicates the VM to a remote Hyper-V host. It finds the source VM settings, prepares a
        /// folder and a temporary share on the remote host, and copies configuration and disks into
        /// that share much as RCTBackup does, with every copy in one folder. It registers a replica
        /// VM there on the first successful copy and deletes the share after CommitBackup.
        /// </summary>
        internal static void Replica(string user, string pass, string server, string remoteUser, string remotePassword, string remoteServer,
                string nomedominio, string vmId, string vmName, string vmSection,
            string _replicaMaxIncrementalNumber, string replicaName, string networkUser, string networkPass, string IMPusername, string IMPpassword,
            string listIniPath)
        {

            //VMName non Sempre
            Guid guid = new Guid();
            // guid is reused: first as the share name, then overwritten with the VSS snapshot set
            // id that finally deletes.
            FenteVio.VSS.IVssBackupComponents backupComponent = null;
            // Stays empty if the remote host settings cannot be read, and the share creation below
            // is then given an empty path.
            string destinationPath = "";

            CleanVarglobal();
            CleanStaticVars();

            try
            {
                Utility.log("------------------------------------------------------------------------------------------");
                Utility.log(string.Format("Backup of virtual machine {0} ({1}) has started.", vmId, vmName));
                Utility.log("Destination host: " + remoteServer);
                Utility.log("ReplicaType/MaxIncrementalIterations : " + _replicaMaxIncrementalNumber);

                varglobal.status = "C";
                varglobal.ini.IniWriteValue("STATUS", "Status", varglobal.status);
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                varglobal.ini.IniWriteValue("BACKUP", "MaxIncrementalIterations", _replicaMaxIncrementalNumber);

                // Timer to call the Abort function every 5 seconds
                abortTimer = new Timer(new TimerCallback(CheckForAbort), null, abortTimerInterval, abortTimerInterval);

                // The replica mode comes from the iteration count: 0 gives "FI", 1 gives "F" and
                // anything above 1 gives "I". A negative count matches no branch and leaves
                // BackupType with its previous value; a non-numeric one throws.
                ReplicaMaxIncrementalNumber = int.Parse(_replicaMaxIncrementalNumber);
                if (ReplicaMaxIncrementalNumber == 0)
                {
                    BackupType = "FI";
                }
                else if (ReplicaMaxIncrementalNumber == 1)
                {
                    BackupType = "F";
                }
                else if (ReplicaMaxIncrementalNumber > 1)
                {
                    BackupType = "I";
                }

                varglobal.ini.IniWriteValue("BACKUP", "ReplicaType", BackupType);


                // Need source scope for getting remote host data paths
                ManagementScope SourceScope = GetHyperVManagementScope(server);

                // Need destination scope for CreateVm method
                ManagementScope Scope = GetHyperVManagementScope(remoteUser, remotePassword, remoteServer);

                // Need local cimv2 to create the remote snapshotted folder
                ManagementScope ScopeCimV2 = GetCIMV2ManagementScope(remoteUser, remotePassword, remoteServer);


                // vsms talks to the remote host: it reads the remote default paths and later
                // creates the replica VM there.
                VirtualSystemManagementServiceV2 vsms = new Infrastructure.VirtualSystemManagementServiceV2(Scope);

                string defaultExternalDataRoot = "";

                int snaptype = 1;
                string query = "";
                // Backslashes and single quotes in vmId are escaped so the id stays inside the
                // quoted WQL string literal.
                string wqlVmId = vmId.Replace("\\", "\\\\").Replace("'", "\\'");
                if (snaptype == 0)
                {
                    query = String.Format("SELECT * FROM Msvm_VirtualSystemSettingData WHERE SettingType = 3 AND VirtualSystemIdentifier='{0}'", wqlVmId);
                }
                else
                {
                    // Selects the source VM's settings object whose VirtualSystemType is the
                    // realized system type.
                    query = String.Format("SELECT * FROM Msvm_VirtualSystemSettingData WHERE VirtualSystemIdentifier='{0}'  AND VirtualSystemType='Microsoft:Hyper-V:System:Realized' ", wqlVmId);
                }
                ObjectQuery vsSettingDataQuery = new ObjectQuery(query);
                ManagementObjectSearcher vsManagementObjectSearcher =
                    new ManagementObjectSearcher(SourceScope, vsSettingDataQuery);

                // If several objects match, the last one is kept; each is also written to the
                // console in DTD 2.0 text form.
                ManagementObjectCollection VMCollection = vsManagementObjectSearcher.Get();
                ManagementObject vmSettings = null;

                // For validating replication
                foreach (ManagementObject vm in VMCollection)
                {
                    vmSettings = vm;
                    System.Console.WriteLine(vm.GetText(TextFormat.WmiDtd20));
                }

                // Without source settings no replica VM can be defined, so the run stops here.
                if (vmSettings == null)
                {
                    throw new Exception("VM configuration not found.");
                }

                // Get remote default paths
                try
                {
                    // Remote default paths decide where the replica lives: under
                    // DefaultExternalDataRoot\<replicaName>, or, when that is empty, under
                    // Hyper-V\<replicaName> inside varglobal.defaultPublicDocumentsFolder. Any
                    // error here is logged and the run continues.
                    ManagementObject hostDataObj = vsms.GetHostSettingData();
                    if (hostDataObj != null)
                    {
                        defaultExternalDataRoot = hostDataObj["DefaultExternalDataRoot"] != null ?
                            (string)hostDataObj["DefaultExternalDataRoot"] : "";

                        var defaultVirtualHardDiskPath = hostDataObj["DefaultVirtualHardDiskPath"] != null ?
                            (string)hostDataObj["DefaultVirtualHardDiskPath"] : "";

                        if (string.IsNullOrEmpty(defaultExternalDataRoot))
                        {
                            // In this branch the folder is not created by this method.
                            var publicDocsFolder = Path.Combine(varglobal.defaultPublicDocumentsFolder, "Hyper-V");
                            destinationPath = Path.Combine(publicDocsFolder, replicaName);
                            Utility.log("Default restore folder: " + publicDocsFolder);
                        }
                        else
                        {
                            destinationPath = Path.Combine(defaultExternalDataRoot, replicaName);

                            Win32_Process win32Process = new Win32_Process(ScopeCimV2);
                            // The folder is created on the remote host by running cmd md through
                            // Win32_Process; quotes are removed from the path so it stays one
                            // quoted argument.
                            win32Process.Create("cmd.exe /c md \"" + destinationPath.Replace("\"", "") + "\"", null, null);
                        }
                    }
                }
                catch (Exception gex)
                {
                    Utility.log("Error in getting Hyper-V default paths.");
                    Utility.log("ErrorMessage: " + Regex.Replace(gex.Message, @"\r\n?|\n", " "));
                    Utility.log("ErrorSource: " + gex.Source);
                    Utility.log("ErrorStackTrace: " + gex.StackTrace);
                }


                // CREA SHARE SU HOST REMOTO
                //

                guid = System.Guid.NewGuid();
                // A fresh GUID string is the share name, so each run exposes the replica folder
                // under a new name.
                String shareName = guid.ToString();

                Win32Share win32Share = new Win32Share(ScopeCimV2);

                try
                {
                    // A false return is turned into an exception only to reach the empty catch; a
                    // failed creation is not fatal and the run continues with this share name.
                    if (!win32Share.Create(destinationPath, shareName, Win32Share.Type.DiskDrive, (uint)0, "", ""))
                    {
                        throw new Exception("");
                    }
                }
                catch (Exception)
                {
                    // Non è un errore se non l'ha creata.. magari è già stata creata
                }


                ShareSecurity ss = new ShareSecurity(remoteServer, shareName, remoteUser, remotePassword);
                ss.GetShareProperties();
                ss.GetShareSecurityDescriptorProperties();

                // Adds an AccessAllowed entry with FullControl for remoteUser to the share's
                // security, after the two property reads above.
                ss.AddAccessControlEntry(AceType.AccessAllowed, FileSystemRights.FullControl, "", remoteUser);

                string networkToken = "";

                if (remoteUser != "" && remotePassword != "")
                {
                    Utility.log("Network credentials passed to Iperius. Connection will be created for path: " + shareName);
                    // Impersonation for the share is set up with the remote credentials when both
                    // are given.
                    NetworkUtility.getNetworkImpersonationRights(String.Format(@"\\{0}\{1}", remoteServer, shareName), IMPusername, IMPpassword, remoteUser, remotePassword, out networkToken);
                }

                // The UNC path \\remoteServer\shareName is the destination for everything below.
                var uncPath = string.Format(@"\\{0}\{1}", remoteServer, shareName);
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                // END SHARE CREATION



                // Start Backup Folder Phase

                bool replicaCreation = true;
                // Like RCTBackup, these statics are set again here; replicaCreation (just above)
                // starts true, so a first run with no ibhv file registers the replica VM, while an
                // existing file may clear it below.
                copyNumber = 0;
                int numberOfCopiesFromConfigFile = 0;
                overwrite = false;

                // for network hosts
                uncPath = uncPath.TrimEnd(@"\".ToCharArray());
                // The share root itself is the backup folder: no per-VM subfolder and no backup
                // sets.
                mainBackupFolder = uncPath;

                if (!Directory.Exists(mainBackupFolder))
                {
                    Utility.log("Creating backup directory...");
                    Directory.CreateDirectory(mainBackupFolder);
                    Utility.log("Backup directory created successfully: " + mainBackupFolder);
                    // As in RCTBackup, creating the folder here makes a later failure call
                    // DiscardBackup.
                    mainBackupFolderCreated = true;
                }
                else
                {
                    Utility.log("Backup directory found: " + mainBackupFolder);
                }


                // Check if Ibhv config file exists
                var iniaFile = Path.Combine(mainBackupFolder, "IBCT_" + vmId + ".ibhv");
                // For an existing file, replicaCreation stays true only when ReplicaCreated parses
                // as false and LastCopy is empty. Trace: ReplicaCreated "false" with LastCopy ""
                // gives true; ReplicaCreated "true" gives false; a missing or unparsable
                // ReplicaCreated also gives false, because TryParse fails.
                if (File.Exists(iniaFile))
                {
                    RCTini = new IniFile(iniaFile, true);
                    Utility.log("Ibhv file found: " + iniaFile);

                    if (!int.TryParse(RCTini.IniReadValue("BACKUP", "NumOfCopies"), out numberOfCopiesFromConfigFile))
                    {
                        // An unparsable NumOfCopies makes a restart clear only section 0.
                        numberOfCopiesFromConfigFile = 1;
                    }
                    // Configs written before ReplicaCreated was set hold false: a copy made since means the replica exists
                    replicaCreation = bool.TryParse(RCTini.IniReadValue("BACKUP", "ReplicaCreated"), out bool replicaCreated) && !replicaCreated
                        && string.IsNullOrEmpty(RCTini.IniReadValue("BACKUP", "LastCopy"));

                    // Number of Copies Changed in backup settings.
                    RCTini.IniWriteValue("BACKUP", "NumOfCopies", ReplicaMaxIncrementalNumber.ToString());
                }
                else
                {
                    RCTini = new IniFile(iniaFile, true);
                    RCTini.IniWriteValue("BACKUP", "VmId", vmId);
                    RCTini.IniWriteValue("BACKUP", "VmName", vmName);
                    RCTini.IniWriteValue("BACKUP", "NumOfCopies", ReplicaMaxIncrementalNumber.ToString());
                    RCTini.IniWriteValue("BACKUP", "LastCopy", "");
                    RCTini.IniWriteValue("BACKUP", "BackupType", BackupType);
                    RCTini.IniWriteValue("BACKUP", "FirstExecution", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    RCTini.IniWriteValue("BACKUP", "CycleNumber", "0");
                    // ReplicaCreated becomes "true" only after CreateVm succeeds.
                    RCTini.IniWriteValue("BACKUP", "ReplicaCreated", "false");
                }

                var lastCopy = RCTini.IniReadValue("BACKUP", "LastCopy");
                var lastBackupType = RCTini.IniReadValue("BACKUP", "BackupType");
                // Same continuation test as in RCTBackup, compared against the derived BackupType.
                if (int.TryParse(lastCopy, out copyNumber) && lastBackupType == BackupType)
                {
                    // This cycle has started before. Increment copyNumber and get last reference point id

                    if (BackupType == "I")
                    {
                        copyNumber++;

                        // Incremental backups will always be based on the last one saved
                        lastRefPointId = RCTini.IniReadValue(lastCopy, "RefPointId");
                    }
                    else if (BackupType == "FI")
                    {
                        // FI continues like I: copyNumber goes up and the base is the point saved
                        // with the previous copy.
                        copyNumber++;

                        // Incremental backups will always be based on the last one saved
                        lastRefPointId = RCTini.IniReadValue(lastCopy, "RefPointId");
                    }
                    else if (BackupType == "F")
                    {
                        // F reads no base reference point here; the rollover below loads it from
                        // section "0".
                        copyNumber++;
                    }
                }
                else
                {
                    // First backup ever for this vm. Remove all previous info 
                    copyNumber = 0;
                    lastRefPointId = "";

                    for (int i = 0; i < numberOfCopiesFromConfigFile; i++)
                    {
                        RCTini.IniWriteValue(i.ToString(), null, null);
                    }
                }



                if (BackupType == "F")
                {
                    if (lastBackupType != BackupType)
                    {
                        // Backup Type has changed from the previous configured for the VM
                        overwrite = true;
                    }

                    // F always has ReplicaMaxIncrementalNumber 1, so copyNumber 1 always returns
                    // to 0. Trace: LastCopy "0" gives 1, which matches the second clause, so every
                    // full replica run uses copy 0 and reads its base from section "0".
                    if (copyNumber > ReplicaMaxIncrementalNumber || (copyNumber == 1 && ReplicaMaxIncrementalNumber == 1))
                    {
                        copyNumber = 0;
                        lastRefPointId = RCTini.IniReadValue(copyNumber.ToString(), "RefPointId");

                        // We have to recreate the cycle
                        restartCycle = true;
                    }
                }
                else // Differential or incremental
                {
                    // Check that the reference point under the last copy is not null or empty and have a length of
                    // 32 characters as a reference point should have.
                    // If not, something went wrong during the last copy, so we overwrite.
                    // This ways it will not compromise the diff/inc cycle.
                    // Conversely last backup succeded and it exists, so we proceed this time with taking a new copy.
                    // This isn't applied for the Full backups, because when Number of Copies is 1 the copyNumber
                    // will always be 0 and if this check is applied, it will always overwrite each backup.

                    if ((ReplicaMaxIncrementalNumber > 0 && copyNumber > ReplicaMaxIncrementalNumber) || lastRefPointId.Length < 32)
                    {
                        // When need to restart cycle we have to overwrite the old copies
                        copyNumber = 0;
                        lastRefPointId = "";
                        overwrite = true;
                    }
                }

                // Set Backup Folder with Copy Number
                bkpFolder = uncPath;

                Utility.log("LastCopy: " + lastCopy);
                Utility.log("CopyNumber: " + copyNumber.ToString());
                Utility.log("LastRefPointID: " + lastRefPointId);
                // END BACKUP FOLDER PHASE
                // --------------------------------------------

                imageManagementService = GenericWmi.GetImageManagementService(SourceScope);
                // Disks, snapshots and reference points belong to the source host, so these
                // services use SourceScope.
                snapshotService = RCTHyperV.VmSnapshot.GetVirtualMachineSnapshotService(SourceScope);


                VirtualSystemManagementServiceV2 vsms2 =
                    new FenteVio.Infrastructure.VirtualSystemManagementServiceV2(SourceScope);



                // From here to the VM snapshot the steps match RCTBackup: list ini, snapshot count
                // check, volume list, VSS set and links in varglobal.tempFolder.
                varglobal.listIni = new IniFile(listIniPath, true);

                //DiskVhdPath
                var cfgFiles = varglobal.listIni.IniReadValue(vmSection, "FileConfig");
                var diskFiles = varglobal.listIni.IniReadValue(vmSection, "DiskNames");

                // ***************
                //  Snapshot Control
                // ***************
                var snaps = varglobal.listIni.IniReadValue(vmSection, "Snapshots");
                int nsnapshots;

                if (string.IsNullOrEmpty(snaps))
                {
                    nsnapshots = 0;
                }
                else
                {

                    if (int.TryParse(snaps, out nsnapshots))
                    {
                        if (nsnapshots > 0)
                        {
                            Utility.log("Snapshots found for the selected virtual machine. Backup will be terminated as the virtual machine can't have snapshots for this kind of backup.");
                            throw new Exception("Snapshots found for selected virtual machine: " + vmName);
                        }
                        else
                        {
                            Utility.log("No snapshots found on the selected vm. Backup can proceed to next phase.");
                        }
                    }
                }

                // Common List of volumes
                if (!string.IsNullOrEmpty(diskFiles))
                {
                    varglobal.vmVhdFiles = diskFiles.TrimEnd('|').Split('|');
                    for (int i = 0; i < varglobal.vmVhdFiles.Count(); i++)
                    {
                        var vol = Path.GetPathRoot(varglobal.vmVhdFiles[i]);
                        if (!string.IsNullOrEmpty(vol))
                        {
                            vol = vol.ToUpper();
                        }

                        if (!varglobal.VOL_LIST.Contains(vol))
                        {
                            varglobal.VOL_LIST.Add(vol);
                        }
                    }
                }

                if (!string.IsNullOrEmpty(cfgFiles))
                {
                    varglobal.vmConfigFiles = cfgFiles.TrimEnd('|').Split('|');
                    for (int i = 0; i < varglobal.vmConfigFiles.Count(); i++)
                    {
                        var vol = Path.GetPathRoot(varglobal.vmConfigFiles[i]);
                        if (!string.IsNullOrEmpty(vol))
                        {
                            vol = vol.ToUpper();
                        }

                        if (!varglobal.VOL_LIST.Contains(vol))
                        {
                            varglobal.VOL_LIST.Add(vol);
                        }
                    }
                }


                var volSet = new List<FenteVio.VSS.HVCloneVolume>();

                for (int i = 0; i < varglobal.VOL_LIST.Count; i++)
                {
                    volSet.Add(new FenteVio.VSS.HVCloneVolume
                    {
                        Path = varglobal.VOL_LIST[i],
                    });
                }

                if (volSet.Count == 0)
                {
                    Utility.log("No volumes found to snapshot. Please check path of configuration and virtual hard disk files.");
                }

                Utility.log("Creating VSS Shadow Copy components...");
                varglobal.ini.IniWriteValue("BACKUP", "CurrentOperation", "VSS");
                Thread.Sleep(2000);


                if (Marshal.SizeOf(typeof(nint)) == 4)
                {
                    Utility.log("Creating VSS Shadow Copy components...");
                    FenteVio.VSS.NativeMethods.CreateVssBackupComponents(out backupComponent);
                }
                else
                {
                    Utility.log("Creating 64 bit VSS Shadow Copy components...");
                    FenteVio.VSS.NativeMethods.CreateVssBackupComponents64(out backupComponent);
                }


                // guid now holds the snapshot set id instead of the share name; finally uses this
                // value.
                guid = FenteVio.VSS.Functions.CreateSnapshotSet(volSet, backupComponent, FenteVio.VSS.Functions.VSS_BACKUP_TYPE.VSS_BT_COPY);


                Utility.log("VSS Snapshot Set created successfully.");
                vssDone = true;

                // After that, need to create mklink pointing to snapshots such as instead to read from the volumes, the program reads the snapshot
                // until the backup is done

                int cnt = 0;
                foreach (FenteVio.VSS.HVCloneVolume vol in volSet)
                {
                    // Need to remove "\\"+"?\Volume{" from the path and then build JunctionPath for virtual hard disk file
                    var cleanPath = volSet[cnt].SnapshotProperties.OriginalVolumeName.Replace("\\\\?\\Volume{", "").TrimEnd('\\').TrimEnd('}');

                    varglobal.mklinkPathList.Add(Path.Combine(varglobal.tempFolder, cleanPath));

                    if (Directory.Exists(Path.Combine(varglobal.tempFolder, cleanPath)))
                    {
                        Directory.Delete(Path.Combine(varglobal.tempFolder, cleanPath), true);
                    }

                    Utility.log(string.Format("Creating link for: {0} - {1}", varglobal.tempFolder.TrimEnd(@"\".ToCharArray()) + @"\" + cleanPath, vol.SnapshotProperties.SnapshotDeviceObject));
                    Utility.MKLink(Path.Combine(varglobal.tempFolder, cleanPath), volSet[cnt].SnapshotProperties.SnapshotDeviceObject, Utility.SYMBOLIC_LINK_FLAG.Directory);
                    varglobal.VolumeVss.Add(volSet[cnt].Path, Path.Combine(varglobal.tempFolder, cleanPath));
                    cnt++;
                }


                foreach (string cfg in varglobal.vmConfigFiles)
                {
                    // For configuration it would be better to use overwrite copy. Because anyway the expected result is to keep and overwrite both in differential and incremental
                    var vol = Path.GetPathRoot(cfg);
                    // Same mapping onto the shadow copy links as in RCTBackup, with Path.Join
                    // appending the rooted remainder to the link path.
                    varglobal.vmConfig_vssPaths.Add(Path.Join(varglobal.VolumeVss[vol.ToUpper()], cfg.Substring(vol.TrimEnd(@"\".ToCharArray()).Length)));
                }


                // Both branches use CopyOverwrite here, since the shared folder may already hold
                // the configuration files from an earlier copy.
                if (BackupType != "F")
                {
                    #region Snapshot
                    // CONFIG INI - First of all copy initialization file (is small)
                    var vhdCfgMainBackupFolder = Path.Combine(bkpFolder, "Virtual Machines");
                    Utility.log("Creating backup configuration subdirectory: " + vhdCfgMainBackupFolder);

                    if (!Directory.Exists(vhdCfgMainBackupFolder))
                    {
                        Directory.CreateDirectory(vhdCfgMainBackupFolder);
                    }

                    Utility.log("Subdirectory created successfully.");
                    foreach (string file in varglobal.vmConfig_vssPaths)
                    {
                        if (File.Exists(file))
                        {
                            Utility.log(String.Format(
                                "Starting copy of file: \"{0}\" to file \"{1}\"",
                                file,
                                (vhdCfgMainBackupFolder + @"\" + Path.GetFileName(file))));


                            var copier = new CustomFileCopier(
                                file,
                                Path.Combine(vhdCfgMainBackupFolder, Path.GetFileName(file)));
                            // Exceptions from the waited task arrive as AggregateException, as in
                            // RCTBackup.
                            Task.Run(() => copier.CopyOverwrite(abortTokenSource.Token), abortTokenSource.Token).Wait();

                            varglobal.ProcessedFiles++;
                            varglobal.ProcessedFilesList.Add(vhdCfgMainBackupFolder + @"\" + Path.GetFileName(file));
                            varglobal.ini.IniWriteValue("BACKUP", "ProcessedFiles", varglobal.ProcessedFiles.ToString());
                        }
                        else
                        {
                            Utility.log("Configuration file not found: " + file);
                        }
                    }

                    #endregion Snapshot
                }
                else
                {
                    var vhdCfgMainBackupFolder = Path.Combine(bkpFolder, "Virtual Machines");
                    if (!Directory.Exists(vhdCfgMainBackupFolder))
                    {
                        Utility.log("Creating backup configuration subdirectory: " + vhdCfgMainBackupFolder);
                        Directory.CreateDirectory(vhdCfgMainBackupFolder);
                        Utility.log("Subdirectory created successfully.");
                    }

                    foreach (string file in varglobal.vmConfig_vssPaths)
                    {
                        if (File.Exists(file))
                        {
                            Utility.log(String.Format(
                                "Starting copy of file: \"{0}\" to file \"{1}\"",
                                file,
                                (vhdCfgMainBackupFolder + @"\" + Path.GetFileName(file))));

                            var copier = new CustomFileCopier(
                                file,
                                Path.Combine(vhdCfgMainBackupFolder, Path.GetFileName(file)));
                            Task.Run(() => copier.CopyOverwrite(abortTokenSource.Token), abortTokenSource.Token).Wait();

                            varglobal.ProcessedFiles++;
                            varglobal.ProcessedFilesList.Add(vhdCfgMainBackupFolder + @"\" + Path.GetFileName(file));
                            varglobal.ini.IniWriteValue("BACKUP", "ProcessedFiles", varglobal.ProcessedFiles.ToString());
                        }
                        else
                        {
                            Utility.log("Configuration file not found: " + file);
                        }
                    }
                }


                if (copyNumber > 0 || BackupType == "F")
                {
                    // In this case the process of getting reference point has to be made
                    // For differentail or incremental is intended to get a non empty reference point id.
                    // For full backup on the other hand, it is needed if we are not at the first execution 
                    // (that means copyNumber has to be > 0).
                    // when copyNumber is 0, this is the very first backup and a full one should be made

                    // RETRIEVE REF_POINT PROPERTIES AND PROCESS
                    if (!string.IsNullOrEmpty(lastRefPointId))
                    {
                        Utility.log("Retrieving ReferencePoint - Id: " + lastRefPointId);
                        // The reference point is looked up on the source host.
                        var refPoint = RCTHyperV.ReferencePoint.GetReferecencePointById(vmId, lastRefPointId, SourceScope);

                        if (refPoint == null)
                        {
                            Utility.log("Last ReferencePoint Id " + lastRefPointId + " was not found.");
                            throw new Exception("Rerefence Point not found: " + lastRefPointId);
                        }

                        Utility.log("Reference Point has been found");

                        // Get last list of rct and disks from the last refPoint
                        var lastRctIdsList = (string[])refPoint["ResilientChangeTrackingIdentifiers"];
                        var lastDiskIdsList = (string[])refPoint["VirtualDiskIdentifiers"];
                        int n = 0;

                        varglobal.vmVhdRctIds = new string[varglobal.vmVhdFiles.Length];
                        foreach (string vhd in varglobal.vmVhdFiles)
                        {
                            Utility.log("Getting RCT file for virtual hard disk: " + vhd);
                            var rctId = SubFunctions.GetMatchingRctId(lastDiskIdsList, lastRctIdsList, vhd, SourceScope);
                            if (string.IsNullOrEmpty(rctId))
                            {
                                Utility.log("RCT file not found for virtual hard disk: " + vhd);
                                throw new Exception("RCT not found for vhd " + vhd);
                            }

                            Utility.log("RCT file retrieved successfully.");

                            varglobal.vmVhdRctIds[n] = rctId;
                            n++;
                        }
                    }
                }

                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                varglobal.ini.IniWriteValue("BACKUP", "CurrentOperation", "SNAP");
                Thread.Sleep(2000);
                // CREATE SNAPSHOT OF VM

                snap = RCTHyperV.VmSnapshot.CreateSnapshot(snapshotService, vmId,
                    RCTHyperV.VmSnapshot.ConsistencyLevel.ApplicationConsistent);

                if (snap == null)
                {
                    Utility.log("Error in taking Application Consistent snapshot. Trying to create Crash Consistent snapshot of the vm.");
                    snap = RCTHyperV.VmSnapshot.CreateSnapshot(snapshotService, vmId,
                        RCTHyperV.VmSnapshot.ConsistencyLevel.CrashConsistent);
                }

                // Generate vhd main folder
                var vhdMainBackupFolder = Path.Combine(bkpFolder, "Virtual Hard Disks");
                if (!Directory.Exists(vhdMainBackupFolder))
                {
                    Utility.log("Creating backup disks subdirectory: " + vhdMainBackupFolder);
                    Directory.CreateDirectory(vhdMainBackupFolder);
                    Utility.log("Subdirectory created successfully.");
                }
                else
                {
                    Utility.log("Disks subdirectory already exists: " + vhdMainBackupFolder);
                }

                if (snap != null)
                {
                    Utility.log("Snapshot created successfully for the virtual machine.");
                    snapDone = true;


                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    varglobal.ini.IniWriteValue("BACKUP", "CurrentOperation", "SNAP_OK");
                    Thread.Sleep(2000);
                    string snapId = (string)snap["InstanceID"];
                    RCTini.IniWriteValue(copyNumber.ToString(), "SnapshotId", snapId);
                    RCTini.IniWriteValue(copyNumber.ToString(), "DateTime", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                    // Replica copy choice: without a base point the disks are copied whole; with
                    // one, PatchCopy updates the disk files already in the share and falls back to
                    // CopyFull. Full mode always copies whole.
                    if (BackupType != "F")
                    {
                        if (string.IsNullOrEmpty(lastRefPointId))
                        {
                            // FIRST BACKUP - FULL

                            CopyFull(vhdMainBackupFolder);

                        }
                        else
                        {
                            // OVERWRITE BACKUP - FULL
                            if (!PatchCopy(vhdMainBackupFolder, vmId))
                            {
                                // VHDX IS NOT SUPPORTED FOR PATCH SO MAKE FULL COPY ANYWAY
                                CopyFull(vhdMainBackupFolder);
                            }
                            else
                            {
                                Utility.log("All disks have been patched successfully.");
                            }
                        }

                    }
                    else // Full
                    {
                        CopyFull(vhdMainBackupFolder);
                    }

                    // The replica VM is registered only while replicaCreation is true, and only
                    // after the disks are in place in the share.
                    if (replicaCreation)
                    {

                        ManagementPath vsms_MPath = new ManagementPath();
                        vsms_MPath.Server = remoteServer;
                        vsms_MPath.NamespacePath = @"\\.\root\virtualization\v2";
                        vsms_MPath.ClassName = "Msvm_VirtualSystemSettingData";


                        ManagementPath sasd_MPath = new ManagementPath();
                        sasd_MPath.Server = remoteServer;
                        sasd_MPath.NamespacePath = @"\\.\root\virtualization\v2";
                        sasd_MPath.ClassName = "Msvm_StorageAllocationSettingData";

                        using (ManagementClass sasdClass = new ManagementClass(sasd_MPath))
                        using (ManagementClass vsdClass = new ManagementClass(vsms_MPath))
                        {
                            // vsdClass gets the remote scope before the instance is created, so
                            // the new settings object belongs to the remote connection.
                            vsdClass.Scope = Scope;
                            // The new settings instance takes each of its properties from the
                            // source VM settings; the name and data roots are then pointed at the
                            // replica folder.
                            ManagementObject vsd = vsdClass.CreateInstance();
                            ManagementObject[] settingsSource = WmiUtilities.GetVhdSettingsFromVirtualMachineSettings(vmSettings);
                            ManagementObject[] settingsTarget = new ManagementObject[settingsSource.Length];

                            for (int i = 0; i < settingsTarget.Length; i++)
                            {
                                settingsTarget[i] = sasdClass.CreateInstance();
                                foreach (PropertyData pd in settingsTarget[i].Properties)
                                {
                                    settingsTarget[i][pd.Name] = settingsSource[i][pd.Name];
                                }
                            }

                            foreach (PropertyData pd in vsd.Properties)
                                vsd[pd.Name] = vmSettings[pd.Name];

                            // ElementName is the replica's name; configuration, snapshot and swap
                            // data all go under destinationPath on the remote host.
                            vsd["ElementName"] = replicaName;
                            vsd["ConfigurationDataRoot"] = destinationPath;
                            vsd["SnapshotDataRoot"] = destinationPath;
                            vsd["SwapFileDataRoot"] = destinationPath;

                            vsd["VirtualSystemSubtype"] = "Microsoft:Hyper-V:SubType:2";

                            try
                            {
                                vsms.CreateVm(remoteServer, vsd);
                                // Set only after CreateVm returns, so a failed registration is
                                // attempted again on a later run while LastCopy is still empty.
                                RCTini.IniWriteValue("BACKUP", "ReplicaCreated", "true");
                            }
                            catch (Exception)
                            {
                                throw;
                            }
                        }
                    }

                    //FINALIZE BACKUP: DELETE SNAPSHOT
                    if (copyNumber == 0 || BackupType == "I" || BackupType == "FI")
                    {

                        if (SubFunctions.ConvertToRefPoint(snapshotService, ref snap, RCTini, copyNumber, BackupType))
                        {
                            Utility.log("Snapshot converted successfully to reference point.");
                            snapConverted = true;
                        }
                        else
                        {
                            Utility.log("Error in converting snapshot to reference point. Snapshot will be deleted.");

                            if (SubFunctions.DeleteSnapshot(snapshotService, ref snap, vmId))
                            {
                                throw new Exception("Error in converting snapshot to reference point. Snapshot has been deleted successfully.");
                            }
                            else
                            {
                                throw new Exception("Error in converting snapshot to reference point. Pending snapshot on the vm.");
                            }
                        }
                    }
                    else
                    {
                        if (!SubFunctions.DeleteSnapshot(snapshotService, ref snap, vmId))
                        {
                            throw new Exception("Error in deleting snapshot. Pending snapshot on the vm.");
                        }
                    }
                }
                else
                {
                    varglobal.ini.IniWriteValue("BACKUP", "CurrentOperation", "SNAP_ERR");
                    Utility.log("Error while creating snapshot for the VM. Backup failed.");
                    throw new Exception("Error in creating snapshot.");

                }

                // Committed before the share is removed; a share deletion error afterwards still
                // sends the run to the general handler, which sets Risultato to "E".
                CommitBackup(mainBackupFolder, vmId, vmName, BackupType, copyNumber);

                // DELETE SHARE
                ObjectQuery oq = new ObjectQuery(string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0} WHERE NAME='{1}'", "WIN32_Share", shareName));
                // The temporary share is looked up by name through CIMV2 on the remote host and
                // removed with its Delete method; a return value of 0 is success and is recorded
                // as True under SHAREDEL.
                using (ManagementObjectSearcher moSearch = new ManagementObjectSearcher(ScopeCimV2, oq))
                {
                    using (ManagementObjectCollection moList = moSearch.Get())
                    {
                        if (moList != null || moList.Count != 0)
                        {
                            foreach (ManagementObject queryObj in moList)
                            {
                                Utility.log("Delete hs for share : " + shareName);
                                uint shareDeleted = (uint)queryObj.InvokeMethod("Delete", null, null)["ReturnValue"];
                                if (shareDeleted == 0)
                                {
                                    Utility.log("Hs deleted successfully");
                                    varglobal.ini.IniWriteValue("SHAREDEL", shareName, "True");
                                }
                                else
                                {
                                    varglobal.ini.IniWriteValue("SHAREDEL", shareName, "False");
                                    varglobal.Risultato = "E";
                                    // Any other return value is recorded as False and thrown,
                                    // ending the run in the general handler.
                                    throw new Exception("Error " + shareDeleted.ToString() + " while deleting share named: " + shareName);
                                }
                            }
                        }
                    }
                }
            }
            catch (AggregateException agex)
            {
                // Same error recording as the AggregateException handler in RCTBackup.
                varglobal.status = "F";
                varglobal.Risultato = "E";
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                int inum = 0;
                if (agex.InnerException != null)
                {
                    varglobal.Error = agex.InnerException.Message;
                    varglobal.ErrorID = "HvpAggError";

                    Utility.log("EXC-" + agex.InnerException.Message);
                    Utility.log("EXC-" + agex.InnerException.StackTrace);
                    Utility.log("EXC-" + agex.InnerException.Source);

                    varglobal.ini.IniWriteValue("THREAD_ERROR", "HRESULT", agex.InnerException.HResult == 0 ? "" : agex.InnerException.HResult.ToString());
                    varglobal.ini.IniWriteValue("THREAD_ERROR", "DATE", System.DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    varglobal.ini.IniWriteValue("THREAD_ERROR", "MESSAGE", agex.InnerException.Message);
                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                }

                foreach (Exception ex in agex.InnerExceptions)
                {
                    varglobal.Error = ex.Message;

                    Utility.log(inum.ToString() + "-" + ex.Message);
                    Utility.log(inum.ToString() + "-" + ex.StackTrace);
                    Utility.log(inum.ToString() + "-" + ex.Source);

                    varglobal.ini.IniWriteValue("THREAD_ERROR_" + inum.ToString(), "HRESULT", ex.HResult == 0 ? "" : ex.HResult.ToString());
                    varglobal.ini.IniWriteValue("THREAD_ERROR_" + inum.ToString(), "DATE", System.DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    varglobal.ini.IniWriteValue("THREAD_ERROR_" + inum.ToString(), "MESSAGE", ex.Message);
                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    inum++;
                }
            }

            catch (Exception ex)
            {
                varglobal.ErrorID = "HvpError";
                varglobal.Error = ex.Message;

                Utility.log(varglobal.ErrorID + ": " + Regex.Replace(varglobal.Error, @"\r\n?|\n", " "));
                Utility.log("ErrorSource: " + ex.Source);
                Utility.log("ErrorStackTrace: " + ex.StackTrace);
                Utility.log("ErrorCode: " + ex.HResult.ToString());

                // Something went wrong, clean up everything
                varglobal.status = "F";
                varglobal.Risultato = "E";

                if (snapDone && !snapConverted)
                {
                    SubFunctions.DeleteSnapshot(snapshotService, ref snap, vmId);
                }

                // Unlike RCTBackup, only a newly created folder triggers DiscardBackup; bkpFolder
                // is the share root here, so DiscardBackup deletes the share path.
                if (mainBackupFolderCreated)
                {
                    DiscardBackup(mainBackupFolder, vmId, vmName, BackupType, copyNumber, bkpFolder, ex.Message);
                }

                if (backupAborted)
                {
                    // Remove the entire backup folder
                    try
                    {
                        // On abort the share path is deleted as well; errors are only logged.
                        Directory.Delete(bkpFolder, true);
                    }
                    catch (Exception dex)
                    {
                        Utility.log("Error in deleting backup folder " + mainBackupFolder + " after backup was aborted. - " + Regex.Replace(dex.Message, @"\r\n?|\n", " "));
                    }
                }
            }
            finally
            {
                // Regardless of success, now we can clean up by deleting the snapshots
                // and releasing the backup components

                if (backupComponent != null)
                {
                    // Same VSS cleanup as in RCTBackup: links, BackupComplete, snapshot set
                    // deletion and COM release.
                    if (vssDone)
                    {
                        Utility.log("Deleting VSS junction points...");
                        // need to remove the junction points in the inverse logic of their creation
                        foreach (string vssPath in varglobal.mklinkPathList)
                        {
                            if (Directory.Exists(vssPath))
                            {
                                Directory.Delete(vssPath, true);
                            }
                        }
                        Utility.log("All VSS junction points deleted successfully.");

                        Utility.log("Completing backup...");
                        FenteVio.VSS.Functions.CallAsyncMethod(new FenteVio.VSS.Functions.VssAsyncMethod(backupComponent.BackupComplete));

                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

                        Utility.log("Deleting snapshots and releasing backup components...");
                        long deleted;
                        Guid nondeletedSnapshotID;
                        backupComponent.DeleteSnapshots(guid, 2, true, out deleted, out nondeletedSnapshotID);
                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                        if (Marshal.IsComObject(backupComponent)) Marshal.ReleaseComObject(backupComponent);
                        Utility.log("Snapshots deleted successfully.");
                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                    }
                }
            }
        }
    }
}
