// Stand-in for FenteVio.Infrastructure.Win32_Process (WMI Win32_Process.Create on a host), over the fake Hyper-V host.
namespace FenteVio.Infrastructure
{
    using System.Management;
    using HyperV.FakeHost;

    public class Win32_Process
    {
        private readonly ManagementScope _scope;

        public Win32_Process(ManagementScope scope)
        {
            _scope = scope;
        }

        /// <summary>Starts a command on the host; returns the WMI return value (0 = started).</summary>
        public uint Create(string commandLine, string currentDirectory, ManagementBaseObject processStartupInformation)
        {
            return new Host(_scope.Server).CreateProcess(commandLine);
        }
    }
}
