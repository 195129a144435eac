// Stand-in for the RCTHyperV library's VmSnapshot (Msvm_VirtualSystemSnapshotService), over the fake Hyper-V host.
namespace RCTHyperV
{
    using System.Linq;
    using System.Management;
    using HyperV.FakeHost;

    public static class VmSnapshot
    {
        public enum ConsistencyLevel
        {
            ApplicationConsistent = 1,
            CrashConsistent = 2,
        }

        public static ManagementObject GetVirtualMachineSnapshotService(ManagementScope scope)
        {
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Msvm_VirtualSystemSnapshotService"));
            return searcher.Get().Cast<ManagementObject>().FirstOrDefault();
        }

        /// <summary>Takes a checkpoint of the VM; returns its snapshot settings (Msvm_VirtualSystemSettingData), or null.</summary>
        public static ManagementObject CreateSnapshot(ManagementObject snapshotService, string vmId, ConsistencyLevel consistencyLevel)
        {
            var host = new Host(snapshotService.Scope.Server);
            var snapshotId = host.CreateSnapshot(vmId, (int)consistencyLevel);
            return snapshotId == null ? null : host.GetInstance(snapshotService.Scope, "Msvm_VirtualSystemSettingData", "InstanceID", snapshotId);
        }
    }
}
