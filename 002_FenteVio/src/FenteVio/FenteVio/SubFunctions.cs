namespace FenteVio
{
    using System;
    using System.Management;
    using System.Threading;

    /// <summary>
    /// Hyper-V steps of a backup on top of WMI: match a disk to its change tracking id, turn the backup's
    /// snapshot into a reference point, delete the snapshot.
    /// </summary>
    internal class SubFunctions
    {
        /// WMI return value of a method that goes on as a job
        private const uint JobStarted = 4096;

        /// <summary>
        /// The change tracking id of the disk at vhdPath in a reference point: rctIds[i] where virtualDiskIds[i] is the
        /// instance id of the disk's storage allocation (Msvm_StorageAllocationSettingData); "" if none is.
        /// </summary>
        internal static string GetMatchingRctId(string[] virtualDiskIds, string[] rctIds, string vhdPath, ManagementScope scope)
        {
            if (virtualDiskIds == null || rctIds == null)
            {
                return "";
            }

            for (int i = 0; i < virtualDiskIds.Length && i < rctIds.Length; i++)
            {
                string query = string.Format("SELECT * FROM Msvm_StorageAllocationSettingData WHERE InstanceID='{0}'",
                    virtualDiskIds[i].Replace("\\", "\\\\").Replace("'", "\\'"));
                using ManagementObjectSearcher searcher = new(scope, new ObjectQuery(query));
                using ManagementObjectCollection disks = searcher.Get();
                foreach (ManagementObject disk in disks)
                {
                    var hostResource = (string[])disk["HostResource"];
                    if (hostResource != null && hostResource.Length > 0 && string.Equals(hostResource[0], vhdPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return rctIds[i];
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Turns the snapshot into a reference point (the snapshot is gone then, and snap becomes null) and writes
        /// its id as RefPointId of the copy in the backup's ini file.
        /// </summary>
        internal static bool ConvertToRefPoint(ManagementObject snapshotService, ref ManagementObject snap, IniFile rctIni, int copyNumber, string backupType)
        {
            try
            {
                ManagementBaseObject inParams = snapshotService.GetMethodParameters("ConvertToReferencePoint");
                inParams["AffectedSnapshot"] = snap.Path.Path;
                ManagementBaseObject outParams = snapshotService.InvokeMethod("ConvertToReferencePoint", inParams, null);
                if (!Succeeded(outParams))
                {
                    Utility.log("ConvertToReferencePoint failed with return value " + outParams["ReturnValue"]);
                    return false;
                }
                snap = null;

                ManagementObject refPoint = GetResultingRefPoint(outParams);
                string refPointId = (string)refPoint["InstanceID"];
                rctIni.IniWriteValue(copyNumber.ToString(), "RefPointId", refPointId);
                Utility.log(string.Format("Reference point {0} created for copy {1} (backup type {2}).", refPointId, copyNumber, backupType));
                return true;
            }
            catch (Exception ex)
            {
                Utility.log("Error in converting snapshot to reference point: " + ex.Message);
                return false;
            }
        }

        /// <summary>Deletes the snapshot of the VM (snap becomes null); true if there is no snapshot left.</summary>
        internal static bool DeleteSnapshot(ManagementObject snapshotService, ref ManagementObject snap, string vmId)
        {
            if (snap == null)
            {
                return true;
            }

            try
            {
                ManagementBaseObject inParams = snapshotService.GetMethodParameters("DestroySnapshot");
                inParams["AffectedSnapshot"] = snap.Path.Path;
                ManagementBaseObject outParams = snapshotService.InvokeMethod("DestroySnapshot", inParams, null);
                if (!Succeeded(outParams))
                {
                    Utility.log(string.Format("DestroySnapshot of virtual machine {0} failed with return value {1}", vmId, outParams["ReturnValue"]));
                    return false;
                }
                snap = null;
                Utility.log("Snapshot of virtual machine " + vmId + " deleted.");
                return true;
            }
            catch (Exception ex)
            {
                Utility.log("Error in deleting snapshot of virtual machine " + vmId + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>The reference point from the output, or the one affected by the job when the method went on as one.</summary>
        private static ManagementObject GetResultingRefPoint(ManagementBaseObject outParams)
        {
            string path = (string)outParams["ResultingReferencePoint"];
            if (!string.IsNullOrEmpty(path))
            {
                return new ManagementObject(path);
            }

            ManagementObject job = new((string)outParams["Job"]);
            foreach (ManagementObject related in job.GetRelated("Msvm_VirtualSystemReferencePoint", "Msvm_AffectedJobElement", null, null, null, null, false, null))
            {
                return related;
            }
            return null;
        }

        /// <summary>True if the method succeeded, after waiting for its job when it goes on as one.</summary>
        private static bool Succeeded(ManagementBaseObject outParams)
        {
            uint returnValue = Convert.ToUInt32(outParams["ReturnValue"]);
            if (returnValue != JobStarted)
            {
                return returnValue == 0;
            }

            // Job states: 3 starting, 4 running, 7 completed
            ManagementObject job = new((string)outParams["Job"]);
            ushort state;
            while ((state = Convert.ToUInt16(job["JobState"])) == 3 || state == 4)
            {
                Thread.Sleep(500);
                job.Get();
            }
            if (state != 7)
            {
                Utility.log("Job failed: " + job["ErrorDescription"]);
            }
            return state == 7;
        }
    }
}
