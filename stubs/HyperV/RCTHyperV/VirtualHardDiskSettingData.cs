// Stand-in for the RCTHyperV library's VirtualHardDiskSettingData (the Msvm_VirtualHardDiskSettingData
// returned by Msvm_ImageManagementService.GetVirtualHardDiskSettingData), as FenteVio's Backup.cs reads it.
namespace RCTHyperV
{
    public class VirtualHardDiskSettingData
    {
        public string VirtualDiskId { get; set; }
        public ulong MaxInternalSize { get; set; }
        public uint BlockSize { get; set; }
        public string Path { get; set; }
        public VirtualHardDiskType DiskType { get; set; }
    }
}
