// Stand-in for the RCTHyperV library's disk type (Msvm_VirtualHardDiskSettingData.Type).
namespace RCTHyperV
{
    public enum VirtualHardDiskType
    {
        Unknown = 0,
        Fixed = 2,
        Dynamic = 3,
        Differencing = 4,
    }
}
