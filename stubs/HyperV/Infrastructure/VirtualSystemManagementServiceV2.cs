// Stand-in for FenteVio.Infrastructure.VirtualSystemManagementServiceV2 (Msvm_VirtualSystemManagementService),
// over the fake Hyper-V host.
namespace FenteVio.Infrastructure
{
    using System.Linq;
    using System.Management;
    using HyperV.FakeHost;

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
            using var searcher = new ManagementObjectSearcher(_scope, new ObjectQuery("SELECT * FROM Msvm_VirtualSystemManagementServiceSettingData"));
            return searcher.Get().Cast<ManagementObject>().FirstOrDefault();
        }

        /// <summary>Defines a VM on the host from its system settings (DefineSystem).</summary>
        public void CreateVm(string server, ManagementObject systemSettings)
        {
            new Host(_scope.Server).DefineSystem(systemSettings);
        }
    }
}
