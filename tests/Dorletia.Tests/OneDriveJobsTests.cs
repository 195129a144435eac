using Dorletia.OnedriveModule;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Dorletia.Tests
{
    public class OneDriveJobsTests
    {
        const string Anna = "anna@" + M365Lab.Domain, Bob = "bob@" + M365Lab.Domain;
        static readonly byte[] Song = Enumerable.Range(0, 256).Select(i => (byte)(255 - i)).ToArray();

        static M365Lab _Lab()
        {
            var lab = new M365Lab();
            lab.AddUser("u-anna", Anna, "Anna");
            lab.AddUser("u-bob", Bob, "Bob");
            lab.WriteFile("drives/d-u-anna/root/Docs/Plans/a.txt", "plan A");
            lab.WriteFile("drives/d-u-anna/root/Docs/b.pdf", "b pdf");
            lab.WriteFile("drives/d-u-anna/root/top.txt", "top");
            lab.WriteFile("drives/d-u-bob/root/Music/Live/c.mp3", "");
            File.WriteAllBytes(Path.Combine(lab.Tenant, "drives/d-u-bob/root/Music/Live/c.mp3"), Song);
            // Older than any run, as the files of a drive are
            foreach (string file in Directory.GetFiles(Path.Combine(lab.Tenant, "drives"), "*", SearchOption.AllDirectories))
                File.SetLastWriteTime(file, new DateTime(2024, 1, 1));
            return lab.Start();
        }

        static ResultValue _Backup(M365Lab lab, CommandLineParameters parameters)
        {
            parameters.ItemGuid = "job1";
            return lab.RunInProcess(Command365.BACKUPONEDRIVE, parameters, () => new OneDriveFunctions().Backup());
        }

        [Fact]
        public void BackupCopiesEveryFileThenOnlyWhatChanged()
        {
            using (var lab = _Lab())
            {
                string dest = Path.Combine(lab.Root, "backup"), org = Path.Combine(dest, M365Lab.Domain);
                var full = new CommandLineParameters { DestinationPath = dest, Accounts = Anna + "|ghost@" + M365Lab.Domain + "|" + Bob };
                Assert.Equal(ResultValue.OK, _Backup(lab, full));
                Assert.True(File.Exists(Path.Combine(org, "job1.ibi")));
                Assert.Equal(4, varglobal.dbManager.GetNFiles(0, DateTime.MinValue));
                Assert.Equal(4, varglobal.dbManager.GetNFiles(0, new DateTime(DateTime.Now.Year - 1, 12, 31)));
                Assert.Equal("plan A", File.ReadAllText(Path.Combine(org, "FULL_job1", Anna, "Docs", "Plans", "a.txt")));
                Assert.Equal(Song, File.ReadAllBytes(Path.Combine(org, "FULL_job1", Bob, "Music", "Live", "c.mp3")));
                Assert.StartsWith("1|3|3|14|14|", lab.Status("PROCESSEDACCOUNTS", Anna));
                Assert.Contains("ghost@contoso.onmicrosoft.com not found", File.ReadAllText(lab.LogPath));

                // All users this time: the next iteration folder holds only what changed
                lab.WriteFile("drives/d-u-anna/root/Docs/b.pdf", "b pdf v2");
                lab.WriteFile("drives/d-u-bob/root/new.txt", "new");
                Assert.Equal(ResultValue.OK, _Backup(lab, new CommandLineParameters { DestinationPath = dest, BackupType = BackupType.I }));
                Assert.Equal("b pdf v2", File.ReadAllText(Path.Combine(org, "001_job1", Anna, "Docs", "b.pdf")));
                Assert.Equal("new", File.ReadAllText(Path.Combine(org, "001_job1", Bob, "new.txt")));
                Assert.False(File.Exists(Path.Combine(org, "001_job1", Anna, "top.txt")));
                Assert.Equal(2, varglobal.dbManager.GetNFiles(1, DateTime.MinValue));
                Assert.Equal(4, varglobal.dbManager.GetNFiles(0, DateTime.MinValue));
            }
        }

        static ResultValue _Restore(M365Lab lab, CommandLineParameters parameters)
        {
            parameters.ItemGuid = "job1";
            parameters.OrgPath = Path.Combine(lab.Root, "backup", M365Lab.Domain);
            return lab.RunInProcess(Command365.RESTOREONEDRIVE, parameters, () => new OneDriveFunctions().Restore());
        }

        [Fact]
        public void RestorePutsTheFilesBackIntoTheDrive()
        {
            using (var lab = _Lab())
            {
                string annaRoot = Path.Combine(lab.Tenant, "drives", "d-u-anna", "root"), dest = Path.Combine(lab.Root, "backup");
                Assert.Equal(ResultValue.OK, _Backup(lab, new CommandLineParameters { DestinationPath = dest, Accounts = Anna + "|" + Bob }));
                lab.WriteFile("drives/d-u-anna/root/Docs/b.pdf", "b pdf v2");
                Assert.Equal(ResultValue.OK, _Backup(lab, new CommandLineParameters { DestinationPath = dest, Accounts = Anna, BackupType = BackupType.I }));
                Directory.Delete(Path.Combine(annaRoot, "Docs"), true);
                lab.WriteFile("drives/d-u-anna/root/top.txt", "top, edited");

                // The second copy rebuilt as a full one: each file as last backed up
                Assert.Equal(ResultValue.OK, _Restore(lab, new CommandLineParameters { Accounts = Anna, NCopy = 1, RebuildFullCopy = true }));
                Assert.Equal("plan A", File.ReadAllText(Path.Combine(annaRoot, "Docs", "Plans", "a.txt")));
                Assert.Equal("b pdf v2", File.ReadAllText(Path.Combine(annaRoot, "Docs", "b.pdf")));
                Assert.Equal("top", File.ReadAllText(Path.Combine(annaRoot, "top.txt")));

                Assert.Equal(ResultValue.OK, _Restore(lab, new CommandLineParameters { Accounts = Anna + "|" + Bob, DestinationPath = "Restored" }));
                Assert.Equal("b pdf", File.ReadAllText(Path.Combine(annaRoot, "Restored", "Docs", "b.pdf")));
                Assert.Equal(Song, File.ReadAllBytes(Path.Combine(lab.Tenant, "drives", "d-u-bob", "root", "Restored", "Music", "Live", "c.mp3")));
            }
        }

        [Fact]
        public void BackupFiltersLeaveOutWhatTheyName()
        {
            using (var lab = _Lab())
            {
                string user = Path.Combine(lab.Root, "backup", M365Lab.Domain, "FULL_job1", Anna);
                lab.WriteFile("drives/d-u-anna/root/Docs/big.txt", "more than ten bytes");
                Assert.Equal(ResultValue.OK, _Backup(lab, new CommandLineParameters
                {
                    DestinationPath = Path.Combine(lab.Root, "backup"), Accounts = Anna,
                    Extensions = new[] { "pdf" }, ExtensionsFilterAction = ExtensionsFilterAction.ExcludeSpecifiedExtensions,
                    UseFileSizeFilter = true, FileSizeFilterAction = FileSizeFilterAction.ExcludeFilesWhoseSizeIs,
                    FileSizeFilterCompare = FileSizeFilterCompare.Greater, FileSize = 10,
                    ExcludedPaths = new[] { "Docs/Plans" }
                }));
                Assert.Equal("top", File.ReadAllText(Path.Combine(user, "top.txt")));
                Assert.False(File.Exists(Path.Combine(user, "Docs", "b.pdf")));
                Assert.False(File.Exists(Path.Combine(user, "Docs", "big.txt")));
                Assert.False(Directory.Exists(Path.Combine(user, "Docs", "Plans")));
            }
        }

        [Fact]
        public void RestoreKeepsOrReplacesAnExistingFileAsThePolicySays()
        {
            using (var lab = _Lab())
            {
                string top = Path.Combine(lab.Tenant, "drives", "d-u-anna", "root", "top.txt");
                string plan = Path.Combine(lab.Tenant, "drives", "d-u-anna", "root", "Docs", "Plans", "a.txt");
                Assert.Equal(ResultValue.OK, _Backup(lab, new CommandLineParameters { DestinationPath = Path.Combine(lab.Root, "backup"), Accounts = Anna }));
                File.WriteAllText(top, "top, edited");
                File.WriteAllText(plan, "plan B");
                File.SetLastWriteTime(plan, new DateTime(2020, 1, 1));

                Assert.Equal(ResultValue.OK, _Restore(lab, new CommandLineParameters { Accounts = Anna, Overwrite = OverwritePolicy.NO_OVERWRITE }));
                Assert.Equal("top, edited", File.ReadAllText(top));
                Assert.Equal("plan B", File.ReadAllText(plan));

                Assert.Equal(ResultValue.OK, _Restore(lab, new CommandLineParameters { Accounts = Anna, OverwritePolicy = OverwritePolicy.KeepMostRecentCopy }));
                Assert.Equal("top, edited", File.ReadAllText(top));
                Assert.Equal("plan A", File.ReadAllText(plan));

                Assert.Equal(ResultValue.OK, _Restore(lab, new CommandLineParameters { Accounts = Anna, OverwritePolicy = OverwritePolicy.AlwaysOverwrite }));
                Assert.Equal("top", File.ReadAllText(top));
            }
        }
    }
}
