namespace FenteVio.VSS
{
    using System;
    using System.Collections.Generic;

    /// <summary>Volume shadow copies through the VSS backup components.</summary>
    public static class Functions
    {
        public enum VSS_BACKUP_TYPE
        {
            VSS_BT_COPY = 5,
        }

        public delegate void VssAsyncMethod(out IVssAsync async);

        /// <summary>Takes a snapshot set of the volumes and fills in each volume's snapshot properties; returns the set id.</summary>
        public static Guid CreateSnapshotSet(List<HVCloneVolume> volumes, IVssBackupComponents backupComponents, VSS_BACKUP_TYPE backupType)
        {
            backupComponents.StartSnapshotSet(out Guid snapshotSetId);
            List<Guid> snapshotIds = new();
            foreach (HVCloneVolume volume in volumes)
            {
                backupComponents.AddToSnapshotSet(volume.Path, Guid.Empty, out Guid snapshotId);
                snapshotIds.Add(snapshotId);
            }

            CallAsyncMethod(backupComponents.DoSnapshotSet);

            for (int i = 0; i < volumes.Count; i++)
            {
                backupComponents.GetSnapshotProperties(snapshotIds[i], out VssSnapshotProperties properties);
                volumes[i].SnapshotProperties = properties;
            }
            return snapshotSetId;
        }

        /// <summary>Calls an asynchronous VSS method and waits until it is done.</summary>
        public static void CallAsyncMethod(VssAsyncMethod method)
        {
            method(out IVssAsync async);
            async.Wait(uint.MaxValue);
        }
    }
}
