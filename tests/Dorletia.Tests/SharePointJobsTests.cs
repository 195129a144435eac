using Dorletia.OnedriveModule;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Xunit;

namespace Dorletia.Tests
{
    public class SharePointJobsTests
    {
        /// <summary>
        /// The site HR: a document library with a file and a file in a subfolder, two lists with columns and an item, two
        /// pages with a text web part, and the group of the site.
        /// </summary>
        static string AddHrSite(M365Lab lab)
        {
            lab.WriteJson("sites/s-hr/site.json", "{\"id\":\"s-hr\",\"name\":\"HR\",\"displayName\":\"HR\"}");
            lab.WriteJson("drives/d-hr/drive.json", "{\"id\":\"d-hr\",\"name\":\"Documents\",\"driveType\":\"documentLibrary\",\"siteId\":\"s-hr\"}");
            lab.WriteFile("drives/d-hr/root/Policy.txt", "holidays: 25 days");
            lab.WriteFile("drives/d-hr/root/Forms/Leave.txt", "leave form v1");
            lab.WriteJson("sites/s-hr/lists/l-staff/list.json", "{\"id\":\"l-staff\",\"name\":\"Staff\",\"displayName\":\"Staff\",\"list\":{\"template\":\"genericList\",\"hidden\":false}}");
            lab.WriteJson("sites/s-hr/lists/l-staff/columns/c-title.json", "{\"id\":\"c-title\",\"name\":\"Title\",\"displayName\":\"Title\",\"text\":{}}");
            lab.WriteJson("sites/s-hr/lists/l-staff/columns/c-role.json", "{\"id\":\"c-role\",\"name\":\"Role\",\"displayName\":\"Role\",\"text\":{}}");
            lab.WriteJson("sites/s-hr/lists/l-staff/items/1.json", "{\"id\":\"1\",\"lastModifiedDateTime\":\"2026-01-02T10:00:00Z\",\"fields\":{\"Title\":\"Niccolò\",\"Role\":\"Lead\"}}");
            lab.WriteJson("sites/s-hr/pages/p-home.json", "{\"id\":\"p-home\",\"name\":\"Home.aspx\",\"title\":\"Home\",\"lastModifiedDateTime\":\"2026-01-03T10:00:00Z\"," +
                "\"webParts\":[{\"id\":\"w-1\",\"@odata.type\":\"#microsoft.graph.textWebPart\",\"innerHtml\":\"<p>Welcome</p>\"}]}");
            lab.WriteJson("sites/s-hr/lists/l-rooms/list.json", "{\"id\":\"l-rooms\",\"name\":\"Rooms\",\"displayName\":\"Rooms\",\"list\":{\"template\":\"genericList\",\"hidden\":false}}");
            lab.WriteJson("sites/s-hr/lists/l-rooms/columns/c-title.json", "{\"id\":\"c-title\",\"name\":\"Title\",\"displayName\":\"Title\",\"text\":{}}");
            lab.WriteJson("sites/s-hr/lists/l-rooms/items/1.json", "{\"id\":\"1\",\"lastModifiedDateTime\":\"2026-01-02T10:00:00Z\",\"fields\":{\"Title\":\"Room 1\"}}");
            lab.WriteJson("sites/s-hr/pages/p-about.json", "{\"id\":\"p-about\",\"name\":\"About.aspx\",\"title\":\"About\",\"lastModifiedDateTime\":\"2026-01-03T10:00:00Z\"," +
                "\"webParts\":[{\"id\":\"w-2\",\"@odata.type\":\"#microsoft.graph.textWebPart\",\"innerHtml\":\"<p>About us</p>\"}]}");
            lab.WriteJson("groups/g-hr.json", "{\"id\":\"g-hr\",\"displayName\":\"HR\",\"description\":\"Human resources\",\"memberIds\":[\"u-admin\"]}");
            return Path.Combine(lab.Tenant, "drives", "d-hr", "root");
        }

        static ResultValue Backup(M365Lab lab, string dest, BackupType type = BackupType.F)
        {
            return lab.RunInProcess(Command365.BACKUPSHAREPOINT,
                new CommandLineParameters { DestinationPath = dest, Sites = new[] { "s-hr" }, ItemGuid = "job1", BackupType = type, NCopies = 3 },
                () => new SharePointFunctions().Backup());
        }

        [Fact]
        public void BackupSharePointSavesLibrariesListsPagesRowsAndIbi()
        {
            using (var lab = new M365Lab())
            {
                string docs = AddHrSite(lab);
                string dest = Path.Combine(lab.Start().Root, "dest");
                Assert.Equal(ResultValue.OK, Backup(lab, dest));

                string org = Path.Combine(dest, M365Lab.Domain), site = Path.Combine(org, "FULL_job1", "HR");
                Assert.Equal(File.ReadAllBytes(Path.Combine(docs, "Policy.txt")), File.ReadAllBytes(Path.Combine(site, "Documents", "Policy.txt")));
                Assert.Equal(File.ReadAllBytes(Path.Combine(docs, "Forms", "Leave.txt")), File.ReadAllBytes(Path.Combine(site, "Documents", "Forms", "Leave.txt")));
                JObject list = JObject.Parse(File.ReadAllText(Path.Combine(site, "Lists", "l-staff.json")));
                Assert.Equal("Niccolò", (string)list["Items"][0]["Fields"]["AdditionalData"]["Title"]);
                Assert.Equal("Lead", (string)list["Items"][0]["Fields"]["AdditionalData"]["Role"]);
                Assert.Contains(list["Columns"], c => (string)c["Name"] == "Role");
                JObject page = JObject.Parse(File.ReadAllText(Path.Combine(site, "Pages", "p-home.json")));
                Assert.Equal("<p>Welcome</p>", (string)page["WebParts"][0]["InnerHtml"]);

                var rows = new List<string>();
                using (var db = new SQLiteConnection("Data Source=" + Path.Combine(org, "job1.db")))
                {
                    db.Open();
                    using (var reader = new SQLiteCommand("SELECT type, sourcePath FROM FileFolder WHERE i = 0", db).ExecuteReader())
                        while (reader.Read())
                            rows.Add((FileFolderEntityType)reader.GetInt32(0) + " " + reader.GetString(1));
                }
                Assert.Equal(new[] { "SP_File HR/Documents/Forms/Leave.txt", "SP_File HR/Documents/Policy.txt", "SP_List HR/Rooms", "SP_List HR/Staff", "SP_Page HR/About.aspx", "SP_Page HR/Home.aspx" }, rows.OrderBy(r => r));

                using (var ibi = new IniFile(Path.Combine(org, "job1.ibi")))
                {
                    Assert.Equal("s-hr", ibi.IniReadValue("SITES", "HR"));
                    Assert.Equal("HR|s-hr", ibi.IniReadValue("SITES", "s-hr"));
                    Assert.Equal("HR", ibi.IniReadValue("s-hr", "Name"));
                    Assert.Equal("Human resources", ibi.IniReadValue("s-hr", "Description"));
                }
            }
        }

        [Fact]
        public void RestoreSharePointRebuildsFromTheIterationsAndReportsAGoneSite()
        {
            using (var lab = new M365Lab())
            {
                string docs = AddHrSite(lab);
                string dest = Path.Combine(lab.Start().Root, "dest"), org = Path.Combine(dest, M365Lab.Domain);
                Assert.Equal(ResultValue.OK, Backup(lab, dest, BackupType.I));

                // the incremental copy holds only what changed: the file and the list, not the other file and the page
                File.WriteAllText(Path.Combine(docs, "Policy.txt"), "holidays: 30 days");
                lab.WriteJson("sites/s-hr/lists/l-staff/items/1.json", "{\"id\":\"1\",\"lastModifiedDateTime\":\"" + System.DateTime.UtcNow.AddDays(1).ToString("o") + "\",\"fields\":{\"Title\":\"Niccolò\",\"Role\":\"Boss\"}}");
                Assert.Equal(ResultValue.OK, Backup(lab, dest, BackupType.I));
                Assert.Equal(new[] { "Documents/Policy.txt", "Lists/l-staff.json" },
                    Directory.GetFiles(Path.Combine(org, "001_job1", "HR"), "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(Path.Combine(org, "001_job1", "HR"), f)).OrderBy(f => f));

                File.Delete(Path.Combine(docs, "Policy.txt"));
                File.WriteAllText(Path.Combine(docs, "Forms", "Leave.txt"), "leave form v2");
                lab.WriteJson("sites/s-hr/lists/l-staff/items/1.json", "{\"id\":\"1\",\"fields\":{\"Title\":\"Niccolò\",\"Role\":\"Intern\"}}");
                Directory.Delete(Path.Combine(lab.Tenant, "sites", "s-hr", "lists", "l-rooms"), true);
                Directory.Delete(Path.Combine(lab.Tenant, "sites", "s-hr", "pages"), true);

                var result = lab.RunInProcess(Command365.RESTORESHAREPOINT,
                    new CommandLineParameters { OrgPath = org, Sites = new[] { "s-gone", "s-hr" }, RebuildFullCopy = true, NCopy = 1 },
                    () => new SharePointFunctions().Restore());

                Assert.Equal(ResultValue.OK, result);
                Assert.Contains("Site does not exist", varglobal.Error);
                Assert.Equal("holidays: 30 days", File.ReadAllText(Path.Combine(docs, "Policy.txt")));
                Assert.Equal("leave form v1", File.ReadAllText(Path.Combine(docs, "Forms", "Leave.txt")));

                // Staff updated in place from the incremental copy, Rooms created again from the full one
                string lists = Path.Combine(lab.Tenant, "sites", "s-hr", "lists");
                Assert.Equal("Boss", (string)JObject.Parse(File.ReadAllText(Path.Combine(lists, "l-staff", "items", "1.json")))["fields"]["Role"]);
                string rooms = Assert.Single(Directory.GetDirectories(lists), d => Path.GetFileName(d) != "l-staff");
                Assert.Equal("Rooms", (string)JObject.Parse(File.ReadAllText(Path.Combine(rooms, "list.json")))["displayName"]);
                Assert.Equal("Room 1", (string)JObject.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(rooms, "items")))))["fields"]["Title"]);

                var pages = Directory.GetFiles(Path.Combine(lab.Tenant, "sites", "s-hr", "pages")).Select(f => JObject.Parse(File.ReadAllText(f)))
                    .ToDictionary(p => (string)p["name"], p => (string)Assert.Single(p["webParts"])["innerHtml"]);
                Assert.Equal(new Dictionary<string, string> { { "About.aspx", "<p>About us</p>" }, { "Home.aspx", "<p>Welcome</p>" } }, pages);
            }
        }

        [Fact]
        public void TestRunsTheSmokeTestAndSavesListsAndPagesFromMain()
        {
            using (var lab = new M365Lab())
            {
                AddHrSite(lab);
                lab.Start().RunDorletia("TEST");
                Assert.Equal("O", lab.Status("STATUS", "Result"));

                // the smoke test's list (column, item edited) and page (title edited), in the first site
                string lists = Path.Combine(lab.Tenant, "sites", "s-hr", "lists");
                string smokeList = Directory.GetDirectories(lists).Single(d => !Path.GetFileName(d).StartsWith("l-"));
                Assert.Contains("\"Smoke item updated\"", File.ReadAllText(Directory.GetFiles(Path.Combine(smokeList, "items")).Single()));
                Assert.Contains(Directory.GetFiles(Path.Combine(lab.Tenant, "sites", "s-hr", "pages")), p => File.ReadAllText(p).Contains("\"Test Page Updated\""));

                string saved = Path.Combine(lab.Root, "SharePoint Test 2026", "HR");
                Assert.Contains("\"Lead\"", File.ReadAllText(Path.Combine(saved, "Lists", "l-staff.json")));
                Assert.Contains("<p>Welcome</p>", File.ReadAllText(Path.Combine(saved, "Pages", "p-home.json")));
                Assert.True(File.Exists(Path.Combine(saved, "Lists", Path.GetFileName(smokeList) + ".json")));
            }
        }
    }
}
