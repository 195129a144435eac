namespace FenteVio.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.Json;
    using Xunit;

    /// <summary>
    /// A fake Hyper-V host (the stand-in's data folder) in a temporary folder, with one VM: a configuration file,
    /// a 16 MiB dynamic VHD and, if asked for, a 4 MiB fixed VHD; and FenteVio started against it as its own
    /// process, as a backup console starts it.
    /// </summary>
    internal sealed class HyperVLab : IDisposable
    {
        internal const string VmId = "5C1E7A2B-0D3F-4E4A-9B1C-2A3B4C5D6E7F";

        internal readonly string Root;
        internal readonly string Hosts;
        internal readonly string ConfigFile;
        internal readonly string DiskFile;
        internal readonly string FixedDiskFile;
        private readonly string[] _disks;
        internal readonly string ListIni;
        internal readonly string Destination;
        internal readonly string WorkFolder;

        internal HyperVLab(bool withFixedDisk = false)
        {
            Root = Path.Combine(Path.GetTempPath(), "fentevio-" + Guid.NewGuid().ToString("N"));
            Hosts = Path.Combine(Root, "hosts");
            Destination = Path.Combine(Root, "dest");
            WorkFolder = Path.Combine(Root, "work");
            ListIni = Path.Combine(Root, "list.ini");
            var vmFolder = Path.Combine(Root, "vms", "vm1");
            ConfigFile = Path.Combine(vmFolder, "Virtual Machines", VmId + ".vmcx");
            DiskFile = Path.Combine(vmFolder, "Virtual Hard Disks", "disk0.vhd");
            FixedDiskFile = Path.Combine(vmFolder, "Virtual Hard Disks", "disk1.vhd");
            _disks = withFixedDisk ? new[] { DiskFile, FixedDiskFile } : new[] { DiskFile };
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            Directory.CreateDirectory(Path.GetDirectoryName(DiskFile));
            Directory.CreateDirectory(Destination);
            Directory.CreateDirectory(WorkFolder);
            Directory.CreateDirectory(Path.Combine(Root, "tmp"));

            File.WriteAllText(ConfigFile, "<configuration><name>vm1</name></configuration>");
            using (var file = File.Create(DiskFile))
            using (var disk = DiscUtils.Vhd.Disk.InitializeDynamic(file, DiscUtils.Streams.Ownership.None, 16 << 20))
            {
                var data = new byte[3 << 20];
                new Random(1).NextBytes(data);
                disk.Content.Write(data, 0, data.Length);
            }
            if (withFixedDisk)
            {
                using var file = File.Create(FixedDiskFile);
                using var disk = DiscUtils.Vhd.Disk.InitializeFixed(file, DiscUtils.Streams.Ownership.None, 4 << 20);
            }

            WriteHost("localhost", new { Vms = new[] { new { Id = VmId, Name = "vm1", ConfigFiles = new[] { ConfigFile }, Disks = _disks } } });
            WriteListIni(0);
        }

        internal void WriteHost(string name, object hostData)
        {
            Directory.CreateDirectory(Path.Combine(Hosts, name));
            File.WriteAllText(HostFile(name), JsonSerializer.Serialize(hostData));
        }

        internal string HostFile(string name)
        {
            return Path.Combine(Hosts, name, "host.json");
        }

        /// <summary>The list ini of the VM (UTF-16, as the caller's list command writes it).</summary>
        internal void WriteListIni(int snapshots)
        {
            File.WriteAllText(ListIni, "[VM1]\r\nFileConfig=" + ConfigFile + "|\r\nDiskNames=" + string.Join("|", _disks) + "|\r\nSnapshots=" + snapshots + "\r\n", Encoding.Unicode);
        }

        /// <summary>Writes new random bytes into the VM's disk (the dynamic one unless named) at a virtual offset; returns them.</summary>
        internal byte[] ChangeDisk(long offset, int length, string path = null)
        {
            var data = new byte[length];
            new Random((int)(offset >> 10) + length).NextBytes(data);
            using var disk = new DiscUtils.Vhd.Disk(path ?? DiskFile, FileAccess.ReadWrite);
            disk.Content.Position = offset;
            disk.Content.Write(data, 0, length);
            return data;
        }

        /// <summary>The virtual content of a VHD.</summary>
        internal static byte[] ReadDisk(string path)
        {
            using var disk = new DiscUtils.Vhd.Disk(path, FileAccess.Read);
            var content = new byte[disk.Content.Length];
            disk.Content.Position = 0;
            disk.Content.ReadExactly(content);
            return content;
        }

        internal string CopyFolder(int copyNumber)
        {
            return Path.Combine(Destination, "vm1", (copyNumber == 0 ? "FULL" : copyNumber.ToString("000")) + "_" + VmId);
        }

        internal string CycleFile
        {
            get { return Path.Combine(Destination, "vm1", "IBCT_" + VmId + ".ibhv"); }
        }

        internal Dictionary<string, string> RunBackup(string backupType, int copies)
        {
            return Run("/command:RCTBACKUP", "/vmid:" + VmId, "/vmname:vm1", "/vmsection:VM1", "/destpath:" + Destination,
                "/ncopies:" + copies, "/bkptype:" + backupType, "/listfile:" + ListIni);
        }

        internal Dictionary<string, string> RunReplica(string remoteServer, string replicaName, string maxIncremental)
        {
            return Run("/command:REPLICA", "/vmid:" + VmId, "/vmname:vm1", "/vmsection:VM1", "/remoteserver:" + remoteServer,
                "/replicaname:" + replicaName, "/maxinc:" + maxIncremental, "/listfile:" + ListIni);
        }

        /// <summary>Runs FenteVio with these arguments and its own status, log and temp folder; returns the status ini.</summary>
        internal Dictionary<string, string> Run(params string[] arguments)
        {
            var status = Path.Combine(Root, "status.ini");
            File.Delete(status);

            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = WorkFolder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FenteVio.dll"));
            start.ArgumentList.Add("/statusfilename:" + status);
            start.ArgumentList.Add("/logfilename:" + Path.Combine(Root, "fentevio.log"));
            start.ArgumentList.Add("/tempfolder:" + Path.Combine(Root, "tmp"));
            foreach (var argument in arguments)
            {
                start.ArgumentList.Add(argument);
            }
            start.Environment["HYPERV_STUB_ROOT"] = Hosts;

            using var process = Process.Start(start);
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(180000))
            {
                process.Kill(true);
                throw new TimeoutException("FenteVio did not end: " + output.Result + error.Result);
            }
            Assert.True(File.Exists(status), "No status file. " + output.Result + error.Result);
            var values = ReadIni(status);
            values["ExitCode"] = process.ExitCode.ToString();
            return values;
        }

        /// <summary>An ini file's values as "SECTION/Key".</summary>
        internal static Dictionary<string, string> ReadIni(string path)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (line.Contains('='))
                {
                    values[section + "/" + line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
                }
            }
            return values;
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
