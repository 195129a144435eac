namespace FenteVio.Tests
{
    using System.IO;
    using System.Linq;
    using System.Text.Json;
    using Xunit;

    public class ReplicaTest
    {
        [Fact]
        public void ReplicaDefinesTheReplicaVmThenPatchesTheChangedBlocks()
        {
            using var lab = new HyperVLab();
            var dataRoot = Path.Combine(lab.Hosts, "host2", "Hyper-V");
            lab.WriteHost("host2", new { DefaultExternalDataRoot = dataRoot });
            var replica = Path.Combine(dataRoot, "vm1-replica");

            var first = lab.RunReplica("host2", "vm1-replica", "2");

            Assert.Equal("O", first["STATUS/Result"]);
            Assert.Equal(File.ReadAllBytes(lab.ConfigFile), File.ReadAllBytes(Path.Combine(replica, "Virtual Machines", Path.GetFileName(lab.ConfigFile))));
            Assert.Equal(File.ReadAllBytes(lab.DiskFile), File.ReadAllBytes(Path.Combine(replica, "Virtual Hard Disks", "disk0.vhd")));
            using (var host = JsonDocument.Parse(File.ReadAllText(lab.HostFile("host2"))))
            {
                Assert.Equal("vm1-replica", host.RootElement.GetProperty("Vms").EnumerateArray().Single().GetProperty("Name").GetString());
                Assert.Equal(0, host.RootElement.GetProperty("Shares").GetArrayLength());
            }

            var changed = lab.ChangeDisk(3 << 20, 64 << 10);
            var second = lab.RunReplica("host2", "vm1-replica", "2");

            Assert.Equal("O", second["STATUS/Result"]);
            var changes = HyperVLab.ReadIni(Directory.GetFiles(Path.Combine(replica, "Virtual Hard Disks"), "*.ictm").Single());
            Assert.Equal(new[] { "1", "3145728", "65536" }, new[] { changes["DISK/TotalChanges"], changes["0/of"], changes["0/sz"] });
            Assert.Equal(HyperVLab.ReadDisk(lab.DiskFile), HyperVLab.ReadDisk(Path.Combine(replica, "Virtual Hard Disks", "disk0.vhd")));
            Assert.Empty(Directory.GetFileSystemEntries(lab.WorkFolder));
        }

        [Fact]
        public void ReplicaVmIsDefinedByTheRunAfterAFailedFirstRun()
        {
            using var lab = new HyperVLab();
            lab.WriteHost("host2", new { DefaultExternalDataRoot = Path.Combine(lab.Hosts, "host2", "Hyper-V") });
            lab.WriteListIni(1);
            Assert.Equal("E", lab.RunReplica("host2", "vm1-replica", "2")["STATUS/Result"]);
            lab.WriteListIni(0);

            var second = lab.RunReplica("host2", "vm1-replica", "2");

            Assert.Equal("O", second["STATUS/Result"]);
            using var host = JsonDocument.Parse(File.ReadAllText(lab.HostFile("host2")));
            Assert.Equal("vm1-replica", host.RootElement.GetProperty("Vms").EnumerateArray().Single().GetProperty("Name").GetString());
        }
    }
}
