// Stand-in for the RCTHyperV library's VmImage (Msvm_ImageManagementService), over the fake Hyper-V host.
namespace RCTHyperV
{
    using System.Management;
    using HyperV.FakeHost;

    public static class VmImage
    {
        /// <summary>The settings of the virtual hard disk at the path, or null if there is none.</summary>
        public static VirtualHardDiskSettingData GetVirtualHardDiskSettingData(ManagementObject imageManagementService, string path)
        {
            return Host.GetVirtualHardDiskSettingData(path);
        }

        /// <summary>The ranges of the disk changed since the change tracking id limitId, within byteOffset..byteOffset+byteLength.</summary>
        public static void GetVirtualDiskChanges(string vmId, ManagementObject imageManagementService, string path, string limitId,
            string targetSnapshotId, ulong byteOffset, ulong byteLength, out DiskChanges changes)
        {
            changes = new Host(imageManagementService.Scope.Server).GetVirtualDiskChanges(path, limitId, byteOffset, byteLength);
        }
    }
}
