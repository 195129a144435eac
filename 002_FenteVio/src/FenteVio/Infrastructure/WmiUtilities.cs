namespace FenteVio.Infrastructure
{
    using System;
    using System.Linq;
    using System.Management;

    /// <summary>WMI helpers over a virtual machine's settings.</summary>
    public static class WmiUtilities
    {
        /// <summary>The virtual hard disk allocations (Msvm_StorageAllocationSettingData) of the VM with these settings.</summary>
        public static ManagementObject[] GetVhdSettingsFromVirtualMachineSettings(ManagementObject virtualMachineSettings)
        {
            string prefix = "Microsoft:" + virtualMachineSettings["VirtualSystemIdentifier"] + @"\";
            string query = "SELECT * FROM Msvm_StorageAllocationSettingData WHERE ResourceSubType='Microsoft:Hyper-V:Virtual Hard Disk'";
            using ManagementObjectSearcher searcher = new(virtualMachineSettings.Scope, new ObjectQuery(query));
            return searcher.Get().Cast<ManagementObject>()
                .Where(o => ((string)o["InstanceID"]).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }
    }
}
