// Stand-in for FenteVio.Infrastructure.GenericWmi (WMI helpers), over the fake Hyper-V host.
namespace FenteVio.Infrastructure
{
    using System.Linq;
    using System.Management;

    public static class GenericWmi
    {
        public static ManagementObject GetImageManagementService(ManagementScope scope)
        {
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Msvm_ImageManagementService"));
            return searcher.Get().Cast<ManagementObject>().FirstOrDefault();
        }
    }
}
