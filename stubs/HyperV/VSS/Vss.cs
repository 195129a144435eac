// Stand-in for FenteVio.VSS (the Volume Shadow Copy Service through vssapi.dll COM interop) as FenteVio's
// Backup.cs uses it. A "shadow copy" of a volume is the live volume itself: its snapshot device object is
// the volume root, and its original volume name a \\?\Volume{GUID}\ derived from the root.
namespace FenteVio.VSS
{
    using System;
    using System.Collections.Generic;
    using System.Security.Cryptography;
    using System.Text;

    public interface IVssAsync
    {
    }

    public interface IVssBackupComponents
    {
        void BackupComplete(out IVssAsync async);

        void DeleteSnapshots(Guid sourceObjectId, int sourceObjectType, bool forceDelete, out long deletedSnapshots, out Guid nonDeletedSnapshotId);
    }

    public class VssSnapshotProperties
    {
        public string OriginalVolumeName { get; set; }
        public string SnapshotDeviceObject { get; set; }
    }

    public class HVCloneVolume
    {
        public string Path { get; set; }
        public VssSnapshotProperties SnapshotProperties { get; set; }
    }

    public static class NativeMethods
    {
        public static void CreateVssBackupComponents(out IVssBackupComponents backupComponents)
        {
            backupComponents = new BackupComponents();
        }

        public static void CreateVssBackupComponents64(out IVssBackupComponents backupComponents)
        {
            backupComponents = new BackupComponents();
        }
    }

    public static class Functions
    {
        public enum VSS_BACKUP_TYPE
        {
            VSS_BT_COPY = 5,
        }

        public delegate void VssAsyncMethod(out IVssAsync async);

        /// <summary>Takes a snapshot set of the volumes and fills in each volume's snapshot properties.</summary>
        public static Guid CreateSnapshotSet(List<HVCloneVolume> volumes, IVssBackupComponents backupComponents, VSS_BACKUP_TYPE backupType)
        {
            var set = Guid.NewGuid();
            foreach (var volume in volumes)
            {
                var volumeId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(volume.Path)));
                volume.SnapshotProperties = new VssSnapshotProperties
                {
                    OriginalVolumeName = @"\\?\Volume{" + volumeId + @"}\",
                    SnapshotDeviceObject = volume.Path,
                };
            }
            ((BackupComponents)backupComponents).SnapshotSets[set] = volumes.Count;
            return set;
        }

        public static void CallAsyncMethod(VssAsyncMethod method)
        {
            method(out IVssAsync _);
        }
    }

    internal class BackupComponents : IVssBackupComponents
    {
        internal readonly Dictionary<Guid, int> SnapshotSets = new Dictionary<Guid, int>();

        public void BackupComplete(out IVssAsync async)
        {
            async = null;
        }

        public void DeleteSnapshots(Guid sourceObjectId, int sourceObjectType, bool forceDelete, out long deletedSnapshots, out Guid nonDeletedSnapshotId)
        {
            deletedSnapshots = SnapshotSets.TryGetValue(sourceObjectId, out int count) ? count : 0;
            SnapshotSets.Remove(sourceObjectId);
            nonDeletedSnapshotId = Guid.Empty;
        }
    }
}
