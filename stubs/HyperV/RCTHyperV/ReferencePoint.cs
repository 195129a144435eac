// Stand-in for the RCTHyperV library's ReferencePoint (Msvm_VirtualSystemReferencePoint), over the fake Hyper-V host.
namespace RCTHyperV
{
    using System.Linq;
    using System.Management;

    public static class ReferencePoint
    {
        /// <summary>The VM's reference point with this instance id, or null.</summary>
        public static ManagementObject GetReferecencePointById(string vmId, string refPointId, ManagementScope scope)
        {
            var query = string.Format("SELECT * FROM Msvm_VirtualSystemReferencePoint WHERE InstanceID='{0}' AND VirtualSystemIdentifier='{1}'",
                refPointId.Replace("\\", "\\\\").Replace("'", "\\'"), vmId.Replace("\\", "\\\\").Replace("'", "\\'"));
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
            return searcher.Get().Cast<ManagementObject>().FirstOrDefault();
        }
    }
}
