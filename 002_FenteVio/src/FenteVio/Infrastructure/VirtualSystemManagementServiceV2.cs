namespace FenteVio.Infrastructure
{
    using System;
    using System.Linq;
    using System.Management;
    using System.Threading;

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
            if (returnValue == 4096)
            {
                WaitForJob((string)outParams["Job"]);
            }
        }

        private void WaitForJob(string jobPath)
        {
            using ManagementObject job = new(_scope, new ManagementPath(jobPath), null);
            job.Get();
            ushort state = Convert.ToUInt16(job["JobState"]);
            // 2: New, 3: Starting, 4: Running
            while (state == 2 || state == 3 || state == 4)
            {
                Thread.Sleep(100);
                job.Get();
                state = Convert.ToUInt16(job["JobState"]);
            }
            // 7: Completed
            if (state != 7)
            {
                throw new InvalidOperationException("DefineSystem job failed with state " + state + ": " + job["ErrorDescription"]);
            }
        }

        private ManagementObject First(string className)
        {
            using ManagementObjectSearcher searcher = new(_scope, new ObjectQuery("SELECT * FROM " + className));
            return searcher.Get().Cast<ManagementObject>().FirstOrDefault();
        }
    }
}
