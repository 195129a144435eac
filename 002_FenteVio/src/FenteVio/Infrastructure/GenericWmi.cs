namespace FenteVio.Infrastructure
{
    using System.Linq;
    using System.Management;

    /// <summary>WMI helpers over the Hyper-V namespace (root\virtualization\v2).</summary>
    public static class GenericWmi
    {
        /// <summary>The host's Msvm_ImageManagementService.</summary>
        public static ManagementObject GetImageManagementService(ManagementScope scope)
        {
            using ManagementObjectSearcher searcher = new(scope, new ObjectQuery("SELECT * FROM Msvm_ImageManagementService"));
            return searcher.Get().Cast<ManagementObject>().FirstOrDefault();
        }
    }
}
