// Stand-in for FenteVio.Infrastructure.Win32Share (WMI Win32_Share.Create on a host), over the fake Hyper-V host.
namespace FenteVio.Infrastructure
{
    using System.Management;
    using HyperV.FakeHost;

    public class Win32Share
    {
        public enum Type : uint
        {
            DiskDrive = 0,
        }

        private readonly ManagementScope _scope;

        public Win32Share(ManagementScope scope)
        {
            _scope = scope;
        }

        /// <summary>Shares the folder at path under the name; true if the share was created.</summary>
        public bool Create(string path, string name, Type type, uint maximumAllowed, string description, string password)
        {
            return new Host(_scope.Server).CreateShare(path, name, description) == 0;
        }
    }
}
