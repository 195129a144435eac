// Stand-in for the RCTHyperV library's DiskChanges: the result of Msvm_ImageManagementService.GetVirtualDiskChanges.
namespace RCTHyperV
{
    public class DiskChanges
    {
        public ulong[] ChangedByteOffsets { get; set; } = new ulong[0];
        public ulong[] ChangedByteLengths { get; set; } = new ulong[0];
        public ulong ProcessedByteLength { get; set; }
    }
}
