namespace FenteVio.Tests
{
    using System.IO;
    using System.Linq;
    using Xunit;

    /// <summary>The copy rules of RCTBackup that the incremental test does not reach.</summary>
    public class CopyRulesTests
    {
        [Fact]
        public void DifferentialCopyHoldsEveryChangeSinceTheFullCopy()
        {
            using var lab = new HyperVLab();
            lab.RunBackup("D", 3);
            lab.ChangeDisk(1 << 20, 64 << 10);
            lab.RunBackup("D", 3);
            lab.ChangeDisk(8 << 20, 64 << 10);

            var third = lab.RunBackup("D", 3);

            Assert.Equal("O", third["STATUS/Result"]);
            var changes = HyperVLab.ReadIni(Directory.GetFiles(Path.Combine(lab.CopyFolder(2), "Virtual Hard Disks"), "*.ictm").Single());
            Assert.Equal(new[] { "2", "1048576", "8388608" }, new[] { changes["DISK/TotalChanges"], changes["0/of"], changes["1/of"] });
            var cycle = HyperVLab.ReadIni(lab.CycleFile);
            Assert.Equal("2", cycle["BACKUP/LastCopy"]);
            Assert.False(cycle.ContainsKey("1/RefPointId") || cycle.ContainsKey("2/RefPointId"));
        }

        [Fact]
        public void FullBackupOfOneCopyPatchesThatCopyInPlace()
        {
            using var lab = new HyperVLab();
            lab.RunBackup("F", 1);
            lab.ChangeDisk(2 << 20, 64 << 10);

            var second = lab.RunBackup("F", 1);

            Assert.Equal("O", second["STATUS/Result"]);
            var disks = Path.Combine(lab.CopyFolder(0), "Virtual Hard Disks");
            var changes = HyperVLab.ReadIni(Directory.GetFiles(disks, "*.ictm").Single());
            Assert.Equal(new[] { "1", "2097152" }, new[] { changes["DISK/TotalChanges"], changes["0/of"] });
            Assert.Equal(HyperVLab.ReadDisk(lab.DiskFile), HyperVLab.ReadDisk(Path.Combine(disks, "disk0.vhd")));
            Assert.False(Directory.Exists(lab.CopyFolder(1)));
        }

        [Fact]
        public void FailedRunOverTheOldestCopyKeepsThatCopy()
        {
            using var lab = new HyperVLab();
            lab.RunBackup("I", 1);
            lab.RunBackup("I", 1);
            lab.WriteListIni(1);

            var third = lab.RunBackup("I", 1);

            Assert.Equal("E", third["STATUS/Result"]);
            Assert.Equal(File.ReadAllBytes(lab.DiskFile), File.ReadAllBytes(Path.Combine(lab.CopyFolder(0), "Virtual Hard Disks", "disk0.vhd")));
        }

        [Fact]
        public void VmWithSnapshotsEndsWithTheError()
        {
            using var lab = new HyperVLab();
            lab.WriteListIni(1);

            var status = lab.RunBackup("I", 3);

            Assert.Equal(new[] { "F", "E", "HvpError", "1" }, new[] { status["STATUS/Status"], status["STATUS/Result"], status["STATUS/ErrorID"], status["ExitCode"] });
            Assert.StartsWith("Snapshots found", status["STATUS/Error"]);
        }
    }
}
