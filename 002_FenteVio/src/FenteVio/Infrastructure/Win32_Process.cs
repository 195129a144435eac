namespace FenteVio.Infrastructure
{
    using System;
    using System.Management;

    /// <summary>Win32_Process of a host.</summary>
    public class Win32_Process
    {
        private readonly ManagementScope _scope;

        public Win32_Process(ManagementScope scope)
        {
            _scope = scope;
        }

        /// <summary>Starts a command on the host (Win32_Process.Create); returns its return value (0 = started).</summary>
        public uint Create(string commandLine, string currentDirectory, ManagementBaseObject processStartupInformation)
        {
            using ManagementClass processClass = new(_scope, new ManagementPath("Win32_Process"), null);
            ManagementBaseObject inParams = processClass.GetMethodParameters("Create");
            inParams["CommandLine"] = commandLine;
            inParams["CurrentDirectory"] = currentDirectory;
            inParams["ProcessStartupInformation"] = processStartupInformation;
            ManagementBaseObject outParams = processClass.InvokeMethod("Create", inParams, null);
            return Convert.ToUInt32(outParams["ReturnValue"]);
        }
    }
}
