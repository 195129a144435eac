namespace FenteVio.Infrastructure
{
    using System;
    using System.Linq;
    using System.Management;

    /// <summary>The host's Msvm_VirtualSystemManagementService.</summary>
    public class VirtualSystemManagementServiceV2
    {
        private readonly ManagementScope _scope;

        public VirtualSystemManagementServiceV2(ManagementScope scope)
        {
            _scope = scope;
        }

        /// <summary>The host's Msvm_VirtualSystemManagementServiceSettingData (default paths).</summary>
        public ManagementObject GetHostSettingData()
        {
            return First("Msvm_VirtualSystemManagementServiceSettingData");
        }

        /// <summary>Defines a VM on the host from its system settings (DefineSystem).</summary>
        public void CreateVm(string server, ManagementObject systemSettings)
        {
            ManagementObject service = First("Msvm_VirtualSystemManagementService");
            ManagementBaseObject inParams = service.GetMethodParameters("DefineSystem");
            inParams["SystemSettings"] = systemSettings.GetText(TextFormat.WmiDtd20);
            ManagementBaseObject outParams = service.InvokeMethod("DefineSystem", inParams, null);
            uint returnValue = Convert.ToUInt32(outParams["ReturnValue"]);
            // 4096: the VM is being defined by a job
            if (returnValue != 0 && returnValue != 4096)
            {
                throw new InvalidOperationException("DefineSystem failed with return value " + returnValue);
            }
        }

        private ManagementObject First(string className)
        {
            using ManagementObjectSearcher searcher = new(_scope, new ObjectQuery("SELECT * FROM " + className));
            return searcher.Get().Cast<ManagementObject>().FirstOrDefault();
        }
    }
}
