// Part of the Hyper-V stand-in: a fake Hyper-V host. Each host is a folder <root>/<server>/ holding host.json
// (HostData); <root> is $HYPERV_STUB_ROOT, or HyperVHosts beside the program; the server "." is "localhost".
// Every operation reads host.json and writes it back, so checkpoints, reference points, defined VMs and shares
// persist from one run (process) to the next. Reference points keep a hash of each block of each disk's
// virtual content, so that GetVirtualDiskChanges reports the ranges really changed since.
namespace HyperV.FakeHost
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Security.Cryptography;
    using System.Text.Json;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;
    using RCTHyperV;

    internal class Host
    {
        internal const int TrackBlockSize = 64 * 1024;
        private const int HashSize = 8;
        private const string VhdSubType = "Microsoft:Hyper-V:Virtual Hard Disk";
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true, PropertyNameCaseInsensitive = true };

        private static readonly Dictionary<string, string[]> Schemas = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Msvm_VirtualSystemSettingData"] = new[] { "InstanceID", "ElementName", "VirtualSystemIdentifier", "VirtualSystemType", "VirtualSystemSubtype", "ConfigurationDataRoot", "SnapshotDataRoot", "SwapFileDataRoot" },
            ["Msvm_StorageAllocationSettingData"] = new[] { "InstanceID", "ResourceSubType", "HostResource" },
            ["Win32_ACE"] = new[] { "AccessMask", "AceType", "Trustee" },
            ["Win32_Trustee"] = new[] { "Domain", "Name" },
        };

        private readonly string _server;
        private readonly string _file;

        internal Host(string server)
        {
            _server = server;
            var root = Environment.GetEnvironmentVariable("HYPERV_STUB_ROOT");
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(AppContext.BaseDirectory, "HyperVHosts");
            }
            _file = Path.Combine(root, server == "." || server == "" ? "localhost" : server.ToLowerInvariant(), "host.json");
            if (!File.Exists(_file))
            {
                throw new IOException("The RPC server is unavailable: no fake Hyper-V host " + server + " (" + _file + ")");
            }
        }

        private HostData Load()
        {
            return JsonSerializer.Deserialize<HostData>(File.ReadAllText(_file), JsonOptions);
        }

        private void Save(HostData data)
        {
            File.WriteAllText(_file, JsonSerializer.Serialize(data, JsonOptions));
        }

        #region Classes and queries

        private static List<ManagementObject> Instances(HostData data, ManagementScope scope, string className)
        {
            var list = new List<ManagementObject>();
            ManagementObject Add(string canonicalName, string keyName)
            {
                var o = new ManagementObject(scope, canonicalName, keyName);
                if (Schemas.TryGetValue(canonicalName, out var schema))
                {
                    foreach (var name in schema) { o[name] = null; }
                }
                list.Add(o);
                return o;
            }

            switch (className.ToLowerInvariant())
            {
                case "msvm_computersystem":
                    foreach (var vm in data.Vms)
                    {
                        var o = Add("Msvm_ComputerSystem", "Name");
                        o["Name"] = vm.Id;
                        o["ElementName"] = vm.Name;
                    }
                    break;
                case "msvm_virtualsystemsettingdata":
                    foreach (var vm in data.Vms)
                    {
                        var o = Add("Msvm_VirtualSystemSettingData", "InstanceID");
                        o["InstanceID"] = "Microsoft:" + vm.Id;
                        o["ElementName"] = vm.Name;
                        o["VirtualSystemIdentifier"] = vm.Id;
                        o["VirtualSystemType"] = "Microsoft:Hyper-V:System:Realized";
                        o["VirtualSystemSubtype"] = vm.VirtualSystemSubtype;
                        o["ConfigurationDataRoot"] = vm.ConfigurationDataRoot ?? Path.GetDirectoryName(vm.ConfigFiles.FirstOrDefault() ?? "");
                        o["SnapshotDataRoot"] = vm.SnapshotDataRoot;
                        o["SwapFileDataRoot"] = vm.SwapFileDataRoot;
                    }
                    foreach (var snapshot in data.Snapshots)
                    {
                        var o = Add("Msvm_VirtualSystemSettingData", "InstanceID");
                        o["InstanceID"] = snapshot.InstanceId;
                        o["VirtualSystemIdentifier"] = snapshot.VmId;
                        o["VirtualSystemType"] = "Microsoft:Hyper-V:Snapshot:Recovery";
                    }
                    break;
                case "msvm_storageallocationsettingdata":
                    foreach (var vm in data.Vms)
                    {
                        for (int i = 0; i < vm.Disks.Count; i++)
                        {
                            var o = Add("Msvm_StorageAllocationSettingData", "InstanceID");
                            o["InstanceID"] = DiskInstanceId(vm.Id, i);
                            o["ResourceSubType"] = VhdSubType;
                            o["HostResource"] = new[] { vm.Disks[i] };
                        }
                    }
                    break;
                case "msvm_virtualsystemreferencepoint":
                    foreach (var point in data.ReferencePoints)
                    {
                        var o = Add("Msvm_VirtualSystemReferencePoint", "InstanceID");
                        o["InstanceID"] = point.InstanceId;
                        o["VirtualSystemIdentifier"] = point.VmId;
                        o["ConsistencyLevel"] = (ushort)point.ConsistencyLevel;
                        o["ResilientChangeTrackingIdentifiers"] = point.Disks.Select(d => d.RctId).ToArray();
                        o["VirtualDiskIdentifiers"] = point.Disks.Select(d => d.DiskInstanceId).ToArray();
                    }
                    break;
                case "msvm_imagemanagementservice":
                case "msvm_virtualsystemsnapshotservice":
                case "msvm_virtualsystemmanagementservice":
                    Add(Canonical(className), "Name")["Name"] = Canonical(className);
                    break;
                case "msvm_virtualsystemmanagementservicesettingdata":
                    var settings = Add("Msvm_VirtualSystemManagementServiceSettingData", "InstanceID");
                    settings["InstanceID"] = "Microsoft:HostSettings";
                    settings["DefaultExternalDataRoot"] = data.DefaultExternalDataRoot;
                    settings["DefaultVirtualHardDiskPath"] = data.DefaultVirtualHardDiskPath;
                    break;
                case "win32_share":
                    foreach (var share in data.Shares)
                    {
                        var o = Add("Win32_Share", "Name");
                        o["Name"] = share.Name;
                        o["Path"] = share.Path;
                        o["Description"] = share.Description;
                        o["Type"] = 0u;
                    }
                    break;
                case "msvm_concretejob":
                    foreach (var job in data.Jobs)
                    {
                        var o = Add("Msvm_ConcreteJob", "InstanceID");
                        o["InstanceID"] = job.InstanceId;
                        o["JobState"] = (ushort)7;
                        o["ErrorDescription"] = null;
                    }
                    break;
                case "win32_logicalsharesecuritysetting":
                    foreach (var share in data.Shares)
                    {
                        Add("Win32_LogicalShareSecuritySetting", "Name")["Name"] = share.Name;
                    }
                    break;
            }
            return list;
        }

        private static string Canonical(string className)
        {
            return new[] { "Msvm_ImageManagementService", "Msvm_VirtualSystemSnapshotService", "Msvm_VirtualSystemManagementService" }
                .First(n => string.Equals(n, className, StringComparison.OrdinalIgnoreCase));
        }

        private static string DiskInstanceId(string vmId, int index)
        {
            return "Microsoft:" + vmId + @"\Disk" + index + @"\D";
        }

        /// <summary>SELECT * FROM Class [WHERE Prop = 'text' | number [AND ...]], string comparisons ignoring case.</summary>
        internal List<ManagementObject> Query(ManagementScope scope, string wql)
        {
            var m = Regex.Match(wql, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(.*?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success)
            {
                throw new ArgumentException("Unsupported query: " + wql);
            }
            var conditions = Regex.Matches(m.Groups[2].Value, @"(\w+)\s*=\s*(?:'((?:[^'\\]|\\.)*)'|(\d+))")
                .Select(c => new { Name = c.Groups[1].Value, Value = c.Groups[2].Success ? Regex.Replace(c.Groups[2].Value, @"\\(.)", "$1") : c.Groups[3].Value })
                .ToList();
            return Instances(Load(), scope, m.Groups[1].Value)
                .Where(o => conditions.All(c => string.Equals(Convert.ToString(o[c.Name]), c.Value, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        internal ManagementObject GetInstance(ManagementScope scope, string className, string keyName, string keyValue)
        {
            return Instances(Load(), scope, className).FirstOrDefault(o => string.Equals((string)o[keyName], keyValue, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Not found: " + className + "." + keyName + "=" + keyValue);
        }

        /// <summary>The elements of relatedClass that a job affected (Msvm_AffectedJobElement): the element its method made.</summary>
        internal List<ManagementObject> GetRelated(ManagementObject source, string relatedClass, string relationshipClass)
        {
            if (!string.Equals(source.ClassName, "Msvm_ConcreteJob", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(relationshipClass, "Msvm_AffectedJobElement", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("Association not supported by the fake host: " + source.ClassName + " " + relationshipClass);
            }
            var jobId = (string)source["InstanceID"];
            return Load().Jobs.Where(j => j.InstanceId == jobId && string.Equals(ObjectPath.Parse(j.AffectedElement).ClassName, relatedClass, StringComparison.OrdinalIgnoreCase))
                .Select(j => new ManagementObject(j.AffectedElement))
                .ToList();
        }

        internal ManagementObject CreateInstance(ManagementScope scope, string className)
        {
            var o = new ManagementObject(scope, className, "InstanceID");
            foreach (var name in Schemas[className])
            {
                o[name] = null;
            }
            return o;
        }

        #endregion

        #region Methods

        internal ManagementBaseObject Invoke(ManagementObject target, string method, ManagementBaseObject inParameters)
        {
            var result = new ManagementBaseObject("__PARAMETERS");
            uint returnValue;
            string job = null;
            switch (target.ClassName.ToLowerInvariant() + "." + method.ToLowerInvariant())
            {
                case "msvm_virtualsystemsnapshotservice.destroysnapshot":
                    returnValue = DestroySnapshot(ObjectPath.Parse((string)inParameters["AffectedSnapshot"]).KeyValue);
                    break;
                case "msvm_virtualsystemsnapshotservice.converttoreferencepoint":
                    // As on a Hyper-V host, the conversion goes on as a job; the reference point is the job's affected element
                    var pointId = ConvertToReferencePoint(ObjectPath.Parse((string)inParameters["AffectedSnapshot"]).KeyValue);
                    returnValue = pointId == null ? 32768u : 4096u;
                    if (pointId != null)
                    {
                        job = AddJob(target.Scope, ObjectPath.Format(_server, target.Scope.NamespacePath, "Msvm_VirtualSystemReferencePoint", "InstanceID", pointId));
                    }
                    break;
                case "msvm_virtualsystemmanagementservice.definesystem":
                    // The VM is defined by a job, as on a Hyper-V host
                    var vmId = DefineSystem((string)inParameters["SystemSettings"]);
                    job = AddJob(target.Scope, ObjectPath.Format(_server, target.Scope.NamespacePath, "Msvm_ComputerSystem", "Name", vmId));
                    returnValue = 4096;
                    break;
                case "win32_process.create":
                    returnValue = CreateProcess((string)inParameters["CommandLine"]);
                    break;
                case "win32_share.create":
                    returnValue = CreateShare((string)inParameters["Path"], (string)inParameters["Name"], (string)inParameters["Description"]);
                    break;
                case "win32_share.delete":
                    returnValue = DeleteShare((string)target["Name"]);
                    break;
                case "win32_logicalsharesecuritysetting.getsecuritydescriptor":
                    result["Descriptor"] = GetShareDescriptor((string)target["Name"]);
                    returnValue = 0;
                    break;
                case "win32_logicalsharesecuritysetting.setsecuritydescriptor":
                    returnValue = SetShareDescriptor((string)target["Name"], (ManagementBaseObject)inParameters["Descriptor"]);
                    break;
                default:
                    throw new NotSupportedException("Method not supported by the fake host: " + target.ClassName + "." + method);
            }
            result["ReturnValue"] = returnValue;
            result["Job"] = job;
            return result;
        }

        /// <summary>A completed job of a method that made the element at affectedElement; the job's object path.</summary>
        private string AddJob(ManagementScope scope, string affectedElement)
        {
            var data = Load();
            var job = new JobData { InstanceId = Guid.NewGuid().ToString().ToUpperInvariant(), AffectedElement = affectedElement };
            data.Jobs.Add(job);
            Save(data);
            return ObjectPath.Format(_server, scope.NamespacePath, "Msvm_ConcreteJob", "InstanceID", job.InstanceId);
        }

        /// <summary>Takes a checkpoint of the VM: the instance id of its snapshot settings, or null if there is no such VM.</summary>
        internal string CreateSnapshot(string vmId, int consistencyLevel)
        {
            var data = Load();
            var vm = data.Vms.FirstOrDefault(v => string.Equals(v.Id, vmId, StringComparison.OrdinalIgnoreCase));
            if (vm == null)
            {
                return null;
            }
            var snapshot = new CheckpointData { InstanceId = "Microsoft:" + Guid.NewGuid().ToString().ToUpperInvariant(), VmId = vm.Id, ConsistencyLevel = consistencyLevel };
            for (int i = 0; i < vm.Disks.Count; i++)
            {
                snapshot.Disks.Add(new DiskTrack { Path = vm.Disks[i], DiskInstanceId = DiskInstanceId(vm.Id, i), BlockHashes = HashBlocks(vm.Disks[i], out long length), Length = length });
            }
            data.Snapshots.Add(snapshot);
            Save(data);
            return snapshot.InstanceId;
        }

        private uint DestroySnapshot(string snapshotId)
        {
            var data = Load();
            if (data.Snapshots.RemoveAll(s => s.InstanceId == snapshotId) == 0)
            {
                return 32768;
            }
            Save(data);
            return 0;
        }

        /// <summary>Turns a checkpoint into a reference point with a new change tracking id per disk.</summary>
        private string ConvertToReferencePoint(string snapshotId)
        {
            var data = Load();
            var snapshot = data.Snapshots.FirstOrDefault(s => s.InstanceId == snapshotId);
            if (snapshot == null)
            {
                return null;
            }
            data.Snapshots.Remove(snapshot);
            snapshot.InstanceId = "Microsoft:" + Guid.NewGuid().ToString().ToUpperInvariant();
            foreach (var disk in snapshot.Disks)
            {
                disk.RctId = "rctX:" + Guid.NewGuid().ToString().ToUpperInvariant();
            }
            data.ReferencePoints.Add(snapshot);
            Save(data);
            return snapshot.InstanceId;
        }

        /// <summary>
        /// Defines a new VM from its settings, an embedded instance as text (INSTANCE / PROPERTY / VALUE); the VM
        /// keeps the given identifier unless the host has it already. Returns the VM's identifier.
        /// </summary>
        private string DefineSystem(string systemSettings)
        {
            var instance = XElement.Parse(systemSettings);
            string Setting(string name) => (string)instance.Elements("PROPERTY").FirstOrDefault(p => (string)p.Attribute("NAME") == name)?.Element("VALUE");
            var data = Load();
            var id = Setting("VirtualSystemIdentifier");
            if (string.IsNullOrEmpty(id) || data.Vms.Any(v => string.Equals(v.Id, id, StringComparison.OrdinalIgnoreCase)))
            {
                id = Guid.NewGuid().ToString().ToUpperInvariant();
            }
            data.Vms.Add(new VmData
            {
                Id = id,
                Name = Setting("ElementName"),
                ConfigurationDataRoot = Setting("ConfigurationDataRoot"),
                SnapshotDataRoot = Setting("SnapshotDataRoot"),
                SwapFileDataRoot = Setting("SwapFileDataRoot"),
                VirtualSystemSubtype = Setting("VirtualSystemSubtype"),
            });
            Save(data);
            return id;
        }

        /// <summary>Runs a command on the host: only "cmd.exe /c md path" (make a folder) is known.</summary>
        private uint CreateProcess(string commandLine)
        {
            var m = Regex.Match(commandLine, @"^cmd(?:\.exe)?\s+/c\s+md\s+""?([^""]+)""?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                return 9;
            }
            Directory.CreateDirectory(m.Groups[1].Value);
            return 0;
        }

        /// <summary>
        /// Shares a folder of the host. The share is reached as \\server\name: on Linux such a path is a relative
        /// file name, so the share is also a symbolic link of that name in the current directory.
        /// </summary>
        private uint CreateShare(string path, string name, string description)
        {
            var data = Load();
            if (!Directory.Exists(path))
            {
                return 24;
            }
            if (data.Shares.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                return 22;
            }
            data.Shares.Add(new ShareData { Name = name, Path = path, Description = description });
            Directory.CreateSymbolicLink(UncLink(name), path);
            Save(data);
            return 0;
        }

        /// <summary>The share's security descriptor: its access entries as the DACL, Win32_ACE objects with their Win32_Trustee.</summary>
        private ManagementBaseObject GetShareDescriptor(string name)
        {
            var descriptor = new ManagementBaseObject("Win32_SecurityDescriptor");
            descriptor["DACL"] = Share(Load(), name).AccessControlEntries.Select(e =>
            {
                var trustee = new ManagementBaseObject("Win32_Trustee");
                trustee["Domain"] = e.Domain;
                trustee["Name"] = e.Name;
                var ace = new ManagementBaseObject("Win32_ACE");
                ace["AccessMask"] = e.AccessMask;
                ace["AceType"] = e.AceType;
                ace["Trustee"] = trustee;
                return ace;
            }).ToArray();
            return descriptor;
        }

        /// <summary>Replaces the share's access entries with the DACL of the descriptor.</summary>
        private uint SetShareDescriptor(string name, ManagementBaseObject descriptor)
        {
            var data = Load();
            Share(data, name).AccessControlEntries = ((ManagementBaseObject[])descriptor["DACL"] ?? new ManagementBaseObject[0]).Select(ace => new AceData
            {
                AccessMask = Convert.ToUInt32(ace["AccessMask"]),
                AceType = Convert.ToUInt32(ace["AceType"]),
                Domain = (string)((ManagementBaseObject)ace["Trustee"])["Domain"],
                Name = (string)((ManagementBaseObject)ace["Trustee"])["Name"],
            }).ToList();
            Save(data);
            return 0;
        }

        private static ShareData Share(HostData data, string name)
        {
            return data.Shares.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Share not found: " + name);
        }

        private uint DeleteShare(string name)
        {
            var data = Load();
            if (data.Shares.RemoveAll(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) == 0)
            {
                return 2310;
            }
            if (Directory.Exists(UncLink(name)))
            {
                Directory.Delete(UncLink(name));
            }
            Save(data);
            return 0;
        }

        private string UncLink(string shareName)
        {
            return Path.GetFullPath(@"\\" + _server + @"\" + shareName);
        }

        #endregion

        #region Disks

        internal static VirtualHardDiskSettingData GetVirtualHardDiskSettingData(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            if (string.Equals(Path.GetExtension(path), ".vhdx", StringComparison.OrdinalIgnoreCase))
            {
                using var vhdx = new IperiusVDL.Vhdx.Disk(path, FileAccess.Read);
                return new VirtualHardDiskSettingData
                {
                    Path = path,
                    VirtualDiskId = vhdx.VirtualDiskId.ToString().ToUpperInvariant(),
                    MaxInternalSize = (ulong)vhdx.VirtualSize,
                    BlockSize = vhdx.BlockSize,
                    DiskType = vhdx.LeaveBlocksAllocated ? VirtualHardDiskType.Fixed : VirtualHardDiskType.Dynamic,
                };
            }
            using var vhd = new DiscUtils.Vhd.DiskImageFile(path, FileAccess.Read, false);
            return new VirtualHardDiskSettingData
            {
                Path = path,
                VirtualDiskId = vhd.UniqueId.ToString().ToUpperInvariant(),
                MaxInternalSize = (ulong)vhd.Information.CurrentSize,
                BlockSize = vhd.Information.DiskType == DiscUtils.Vhd.FileType.Fixed ? 0 : (uint)vhd.Information.DynamicBlockSize,
                DiskType = (VirtualHardDiskType)(int)vhd.Information.DiskType,
            };
        }

        /// <summary>The ranges of the disk's virtual content changed since the reference point that holds the change tracking id.</summary>
        internal DiskChanges GetVirtualDiskChanges(string path, string limitId, ulong byteOffset, ulong byteLength)
        {
            var track = Load().ReferencePoints.SelectMany(p => p.Disks).FirstOrDefault(d => d.RctId == limitId)
                ?? throw new InvalidOperationException("Change tracking id not found: " + limitId);
            if (track.Path != path)
            {
                throw new InvalidOperationException("Change tracking id " + limitId + " belongs to " + track.Path + ", not " + path);
            }

            var before = Convert.FromBase64String(track.BlockHashes);
            var now = Convert.FromBase64String(HashBlocks(path, out long length));
            var offsets = new List<ulong>();
            var lengths = new List<ulong>();
            ulong end = Math.Min(byteOffset + byteLength, (ulong)length);
            for (ulong start = byteOffset / TrackBlockSize * TrackBlockSize; start < end; start += TrackBlockSize)
            {
                int h = (int)(start / TrackBlockSize) * HashSize;
                if (h + HashSize <= before.Length && before.AsSpan(h, HashSize).SequenceEqual(now.AsSpan(h, HashSize)))
                {
                    continue;
                }
                ulong from = Math.Max(start, byteOffset);
                ulong size = Math.Min(start + TrackBlockSize, end) - from;
                if (offsets.Count > 0 && offsets[^1] + lengths[^1] == from)
                {
                    lengths[^1] += size;
                }
                else
                {
                    offsets.Add(from);
                    lengths.Add(size);
                }
            }
            return new DiskChanges { ChangedByteOffsets = offsets.ToArray(), ChangedByteLengths = lengths.ToArray(), ProcessedByteLength = byteLength };
        }

        private static string HashBlocks(string path, out long length)
        {
            IDisposable disk = null;
            Stream content;
            if (string.Equals(Path.GetExtension(path), ".vhd", StringComparison.OrdinalIgnoreCase))
            {
                var vhd = new IperiusVDL.Vhd.Disk(path, FileAccess.Read);
                disk = vhd;
                content = vhd.Content;
            }
            else
            {
                var vhdx = new IperiusVDL.Vhdx.Disk(path, FileAccess.Read);
                disk = vhdx;
                content = vhdx.Content;
            }
            using (disk)
            {
                length = content.Length;
                var hashes = new byte[(length + TrackBlockSize - 1) / TrackBlockSize * HashSize];
                var block = new byte[TrackBlockSize];
                content.Position = 0;
                for (int i = 0; content.Position < length; i++)
                {
                    int n = content.ReadAtLeast(block, (int)Math.Min(TrackBlockSize, length - content.Position));
                    SHA256.HashData(block.AsSpan(0, n)).AsSpan(0, HashSize).CopyTo(hashes.AsSpan(i * HashSize));
                }
                return Convert.ToBase64String(hashes);
            }
        }

        #endregion
    }
}
