namespace FenteVio.Infrastructure
{
    using System;
    using System.Management;

    /// <summary>Win32_Share of a host.</summary>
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

        /// <summary>Shares the folder at path under the name (Win32_Share.Create); true if the share was created.</summary>
        public bool Create(string path, string name, Type type, uint maximumAllowed, string description, string password)
        {
            using ManagementClass shareClass = new(_scope, new ManagementPath("Win32_Share"), null);
            ManagementBaseObject inParams = shareClass.GetMethodParameters("Create");
            inParams["Path"] = path;
            inParams["Name"] = name;
            inParams["Type"] = (uint)type;
            inParams["MaximumAllowed"] = maximumAllowed;
            inParams["Description"] = description;
            inParams["Password"] = password;
            ManagementBaseObject outParams = shareClass.InvokeMethod("Create", inParams, null);
            return Convert.ToUInt32(outParams["ReturnValue"]) == 0;
        }
    }
}
