namespace FenteVio.Tests
{
    using System.IO;
    using System.Linq;
    using Xunit;

    public class RctBackupTest
    {
        [Fact]
        public void IncrementalBackupCopiesTheVmThenOnlyTheChangedBlocks()
        {
            using var lab = new HyperVLab(withFixedDisk: true);

            var first = lab.RunBackup("I", 3);

            Assert.Equal("O", first["STATUS/Result"]);
            Assert.Equal("0", first["ExitCode"]);
            var full = lab.CopyFolder(0);
            Assert.Equal(File.ReadAllBytes(lab.ConfigFile), File.ReadAllBytes(Path.Combine(full, "Virtual Machines", Path.GetFileName(lab.ConfigFile))));
            Assert.Equal(File.ReadAllBytes(lab.DiskFile), File.ReadAllBytes(Path.Combine(full, "Virtual Hard Disks", "disk0.vhd")));
            Assert.Equal(File.ReadAllBytes(lab.FixedDiskFile), File.ReadAllBytes(Path.Combine(full, "Virtual Hard Disks", "disk1.vhd")));
            var cycle = HyperVLab.ReadIni(lab.CycleFile);
            Assert.Equal("0", cycle["BACKUP/LastCopy"]);
            Assert.True(cycle["0/RefPointId"].Length >= 32);

            var changedA = lab.ChangeDisk(1 << 20, 64 << 10);
            var changedB = lab.ChangeDisk(5 << 20, 128 << 10);
            var changedFixed = lab.ChangeDisk(2 << 20, 64 << 10, lab.FixedDiskFile);
            var second = lab.RunBackup("I", 3);

            Assert.Equal("O", second["STATUS/Result"]);
            var disks = Path.Combine(lab.CopyFolder(1), "Virtual Hard Disks");
            var ictms = Directory.GetFiles(disks, "*.ictm").ToLookup(f => HyperVLab.ReadIni(f)["DISK/Path"]);
            var changes = HyperVLab.ReadIni(ictms[lab.DiskFile].Single());
            Assert.Equal("2", changes["DISK/TotalChanges"]);
            Assert.Equal(new[] { "1048576", "65536", "5242880", "131072" }, new[] { changes["0/of"], changes["0/sz"], changes["1/of"], changes["1/sz"] });
            Assert.Equal(changedA.Concat(changedB), File.ReadAllBytes(Path.ChangeExtension(ictms[lab.DiskFile].Single(), ".ibct")));
            changes = HyperVLab.ReadIni(ictms[lab.FixedDiskFile].Single());
            Assert.Equal(new[] { "1", "0", "2097152", "65536" }, new[] { changes["DISK/TotalChanges"], changes["DISK/BlockSize"], changes["0/of"], changes["0/sz"] });
            Assert.Equal(changedFixed, File.ReadAllBytes(Path.ChangeExtension(ictms[lab.FixedDiskFile].Single(), ".ibct")));
            cycle = HyperVLab.ReadIni(lab.CycleFile);
            Assert.Equal("1", cycle["BACKUP/LastCopy"]);
            Assert.NotEqual(cycle["0/RefPointId"], cycle["1/RefPointId"]);
        }
    }
}
