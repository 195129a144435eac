// Stand-in for FenteVio.Infrastructure.WmiUtilities (WMI helpers), over the fake Hyper-V host.
namespace FenteVio.Infrastructure
{
    using System;
    using System.Linq;
    using System.Management;

    public static class WmiUtilities
    {
        /// <summary>The virtual hard disk allocations (Msvm_StorageAllocationSettingData) of the VM with these settings.</summary>
        public static ManagementObject[] GetVhdSettingsFromVirtualMachineSettings(ManagementObject virtualMachineSettings)
        {
            var prefix = "Microsoft:" + virtualMachineSettings["VirtualSystemIdentifier"] + @"\";
            var query = "SELECT * FROM Msvm_StorageAllocationSettingData WHERE ResourceSubType='Microsoft:Hyper-V:Virtual Hard Disk'";
            using var searcher = new ManagementObjectSearcher(virtualMachineSettings.Scope, new ObjectQuery(query));
            return searcher.Get().Cast<ManagementObject>()
                .Where(o => ((string)o["InstanceID"]).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }
    }
}
