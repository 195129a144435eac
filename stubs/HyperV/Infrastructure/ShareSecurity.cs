// Stand-in for FenteVio.Infrastructure.ShareSecurity (a share's security descriptor through WMI
// Win32_LogicalShareSecuritySetting), over the fake Hyper-V host.
namespace FenteVio.Infrastructure
{
    using System;
    using System.Linq;
    using System.Management;
    using System.Security.AccessControl;
    using HyperV.FakeHost;

    public class ShareSecurity
    {
        private readonly string _server;
        private readonly string _shareName;
        private string[] _entries = new string[0];

        public ShareSecurity(string server, string shareName, string user, string password)
        {
            _server = server;
            _shareName = shareName;
        }

        /// <summary>Reads the share (its folder); fails if the host has no such share.</summary>
        public void GetShareProperties()
        {
            Find();
        }

        /// <summary>Reads the share's access control entries.</summary>
        public void GetShareSecurityDescriptorProperties()
        {
            Find();
            _entries = new Host(_server).ShareAccess(_shareName);
        }

        public void AddAccessControlEntry(AceType aceType, FileSystemRights rights, string domain, string user)
        {
            var entry = string.Format("{0}|{1}|{2}", aceType, rights, string.IsNullOrEmpty(domain) ? user : domain + @"\" + user);
            if (!_entries.Contains(entry))
            {
                new Host(_server).AddShareAccess(_shareName, entry);
                _entries = _entries.Append(entry).ToArray();
            }
        }

        private ManagementObject Find()
        {
            var scope = new ManagementScope(@"\\" + _server + @"\root\CIMV2");
            var query = "SELECT * FROM Win32_Share WHERE Name='" + _shareName.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
            return searcher.Get().Cast<ManagementObject>().FirstOrDefault()
                ?? throw new InvalidOperationException("Share not found: \\\\" + _server + "\\" + _shareName);
        }
    }
}
