namespace FenteVio.Infrastructure
{
    using System;
    using System.Linq;
    using System.Management;
    using System.Security.AccessControl;

    /// <summary>The access list of a share, through its Win32_LogicalShareSecuritySetting.</summary>
    public class ShareSecurity
    {
        private readonly ManagementScope _scope;
        private readonly string _shareName;
        private ManagementObject _securitySetting;
        private ManagementBaseObject _descriptor;

        public ShareSecurity(string server, string shareName, string user, string password)
        {
            ConnectionOptions options = string.IsNullOrEmpty(user) ? null : new ConnectionOptions { Username = user, Password = password };
            _scope = new ManagementScope(@"\\" + server + @"\root\CIMV2", options);
            _shareName = shareName;
        }

        /// <summary>Finds the share's security setting; fails if the host has no such share.</summary>
        public void GetShareProperties()
        {
            string query = "SELECT * FROM Win32_LogicalShareSecuritySetting WHERE Name='" + _shareName.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
            using ManagementObjectSearcher searcher = new(_scope, new ObjectQuery(query));
            _securitySetting = searcher.Get().Cast<ManagementObject>().FirstOrDefault()
                ?? throw new InvalidOperationException("Share not found: " + _shareName);
        }

        /// <summary>Reads the share's security descriptor (GetSecurityDescriptor).</summary>
        public void GetShareSecurityDescriptorProperties()
        {
            _descriptor = (ManagementBaseObject)Invoke("GetSecurityDescriptor", null)["Descriptor"];
        }

        /// <summary>Adds an access entry for domain\user to the share's access list (SetSecurityDescriptor).</summary>
        public void AddAccessControlEntry(AceType aceType, FileSystemRights rights, string domain, string user)
        {
            ManagementObject trustee = NewInstance("Win32_Trustee");
            trustee["Domain"] = domain;
            trustee["Name"] = user;
            ManagementObject ace = NewInstance("Win32_ACE");
            ace["AccessMask"] = (uint)rights;
            ace["AceType"] = (uint)aceType;
            ace["Trustee"] = trustee;
            ManagementBaseObject[] dacl = (ManagementBaseObject[])_descriptor["DACL"] ?? new ManagementBaseObject[0];
            _descriptor["DACL"] = dacl.Append(ace).ToArray();

            ManagementBaseObject inParams = _securitySetting.GetMethodParameters("SetSecurityDescriptor");
            inParams["Descriptor"] = _descriptor;
            Invoke("SetSecurityDescriptor", inParams);
        }

        private ManagementObject NewInstance(string className)
        {
            using ManagementClass wmiClass = new(_scope, new ManagementPath(className), null);
            return wmiClass.CreateInstance();
        }

        private ManagementBaseObject Invoke(string method, ManagementBaseObject inParams)
        {
            ManagementBaseObject outParams = _securitySetting.InvokeMethod(method, inParams, null);
            uint returnValue = Convert.ToUInt32(outParams["ReturnValue"]);
            if (returnValue != 0)
            {
                throw new InvalidOperationException(method + " of share " + _shareName + " failed with return value " + returnValue);
            }
            return outParams;
        }
    }
}
