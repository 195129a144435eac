// Part of the Hyper-V stand-in: what a fake host keeps in its host.json. The VMs (id, name, configuration
// files, disks) and the host's default paths are written by whoever sets the host up; the stand-in adds
// checkpoints, reference points (with each disk's block hashes), defined VMs, shares and jobs as they happen.
namespace HyperV.FakeHost
{
    using System.Collections.Generic;

    internal class HostData
    {
        public string DefaultExternalDataRoot { get; set; }
        public string DefaultVirtualHardDiskPath { get; set; }
        public List<VmData> Vms { get; set; } = new List<VmData>();
        public List<CheckpointData> Snapshots { get; set; } = new List<CheckpointData>();
        public List<CheckpointData> ReferencePoints { get; set; } = new List<CheckpointData>();
        public List<ShareData> Shares { get; set; } = new List<ShareData>();
        public List<JobData> Jobs { get; set; } = new List<JobData>();
    }

    /// <summary>A method's job (Msvm_ConcreteJob), completed, and the object path of the element it made (Msvm_AffectedJobElement).</summary>
    internal class JobData
    {
        public string InstanceId { get; set; }
        public string AffectedElement { get; set; }
    }

    internal class VmData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<string> ConfigFiles { get; set; } = new List<string>();
        public List<string> Disks { get; set; } = new List<string>();
        public string ConfigurationDataRoot { get; set; }
        public string SnapshotDataRoot { get; set; }
        public string SwapFileDataRoot { get; set; }
        public string VirtualSystemSubtype { get; set; }
    }

    /// <summary>A checkpoint (snapshot) or reference point: the VM's disks as they were when it was taken.</summary>
    internal class CheckpointData
    {
        public string InstanceId { get; set; }
        public string VmId { get; set; }
        public int ConsistencyLevel { get; set; }
        public List<DiskTrack> Disks { get; set; } = new List<DiskTrack>();
    }

    internal class DiskTrack
    {
        public string Path { get; set; }
        public string DiskInstanceId { get; set; }
        public string RctId { get; set; }
        public long Length { get; set; }
        /// <summary>Base64 of 8 bytes of SHA-256 per block of Host.TrackBlockSize bytes of virtual content.</summary>
        public string BlockHashes { get; set; }
    }

    internal class ShareData
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Description { get; set; }
        public List<AceData> AccessControlEntries { get; set; } = new List<AceData>();
    }

    /// <summary>An access entry of a share (Win32_ACE): allow or deny (AceType), the rights, the trustee.</summary>
    internal class AceData
    {
        public uint AceType { get; set; }
        public uint AccessMask { get; set; }
        public string Domain { get; set; }
        public string Name { get; set; }
    }
}
