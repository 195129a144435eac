// Stand-in for the Volume Shadow Copy Service's COM surface (vssapi.dll: IVssBackupComponents, IVssAsync,
// CreateVssBackupComponents, the snapshot properties) as FenteVio's FenteVio.VSS.Functions and Backup.cs call it.
// A "shadow copy" of a volume is the live volume itself: its snapshot device object is the volume root, and its
// original volume name a \\?\Volume{GUID}\ derived from the root. Every asynchronous operation is done at once.
namespace FenteVio.VSS
{
    using System;
    using System.Collections.Generic;
    using System.Security.Cryptography;
    using System.Text;

    public interface IVssAsync
    {
        void Wait(uint milliseconds);
    }

    public interface IVssBackupComponents
    {
        void StartSnapshotSet(out Guid snapshotSetId);

        void AddToSnapshotSet(string volumeName, Guid providerId, out Guid snapshotId);

        void DoSnapshotSet(out IVssAsync async);

        void GetSnapshotProperties(Guid snapshotId, out VssSnapshotProperties properties);

        void BackupComplete(out IVssAsync async);

        void DeleteSnapshots(Guid sourceObjectId, int sourceObjectType, bool forceDelete, out long deletedSnapshots, out Guid nonDeletedSnapshotId);
    }

    public class VssSnapshotProperties
    {
        public string OriginalVolumeName { get; set; }
        public string SnapshotDeviceObject { get; set; }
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

    internal class Done : IVssAsync
    {
        public void Wait(uint milliseconds)
        {
        }
    }

    internal class BackupComponents : IVssBackupComponents
    {
        private readonly Dictionary<Guid, int> _snapshotSets = new Dictionary<Guid, int>();
        private readonly Dictionary<Guid, string> _volumes = new Dictionary<Guid, string>();
        private Guid _snapshotSet;

        public void StartSnapshotSet(out Guid snapshotSetId)
        {
            _snapshotSet = snapshotSetId = Guid.NewGuid();
            _snapshotSets[_snapshotSet] = 0;
        }

        public void AddToSnapshotSet(string volumeName, Guid providerId, out Guid snapshotId)
        {
            snapshotId = Guid.NewGuid();
            _volumes[snapshotId] = volumeName;
            _snapshotSets[_snapshotSet]++;
        }

        public void DoSnapshotSet(out IVssAsync async)
        {
            async = new Done();
        }

        public void GetSnapshotProperties(Guid snapshotId, out VssSnapshotProperties properties)
        {
            var volume = _volumes[snapshotId];
            properties = new VssSnapshotProperties
            {
                OriginalVolumeName = @"\\?\Volume{" + new Guid(MD5.HashData(Encoding.UTF8.GetBytes(volume))) + @"}\",
                SnapshotDeviceObject = volume,
            };
        }

        public void BackupComplete(out IVssAsync async)
        {
            async = new Done();
        }

        public void DeleteSnapshots(Guid sourceObjectId, int sourceObjectType, bool forceDelete, out long deletedSnapshots, out Guid nonDeletedSnapshotId)
        {
            deletedSnapshots = _snapshotSets.TryGetValue(sourceObjectId, out int count) ? count : 0;
            _snapshotSets.Remove(sourceObjectId);
            nonDeletedSnapshotId = Guid.Empty;
        }
    }
}
