using Aspose.Email.Clients.Exchange;
using Dorletia.OnedriveModule;
using Dorletia.OnedriveModule.Registers;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Xunit;

namespace Dorletia.Tests
{
    public class ExchangeJobsTests
    {
        const string Anna = "anna@" + M365Lab.Domain;
        const string Bob = "bob@" + M365Lab.Domain;

        /// <summary>A tenant with two users whose mailboxes hold mail (Inbox, a subfolder, Sent Items), a calendar item,
        /// a contact, a task and an archived mail.</summary>
        static M365Lab NewLab()
        {
            var lab = new M365Lab();
            foreach (string mail in new[] { Anna, Bob })
            {
                lab.AddUser("u-" + mail.Split('@')[0], mail, mail.Split('@')[0]);
                string box = "mailboxes/" + mail + "/";
                lab.WriteFile(box + "Inbox/m1.eml", Mail("Hello " + mail));
                lab.WriteFile(box + "Inbox/m2.eml", Mail("Second " + mail));
                lab.WriteFile(box + "Inbox/Projects/m3.eml", Mail("Project " + mail));
                lab.WriteFile(box + "Sent Items/s1.eml", Mail("Sent " + mail));
                lab.WriteFile(box + "_archive/Inbox/a1.eml", Mail("Archived " + mail));
                lab.WriteFile(box + "Calendar/e1.ics", "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nBEGIN:VEVENT\r\nUID:e1\r\nSUMMARY:Review\r\n" +
                    "DTSTART:20251201T100000Z\r\nDTEND:20251201T110000Z\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");
                lab.WriteFile(box + "Contacts/c1.vcf", "BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Carl Rossi\r\nN:Rossi;Carl;;;\r\n" +
                    "EMAIL;TYPE=INTERNET:carl@example.com\r\nEND:VCARD\r\n");
                lab.WriteFile(box + "Tasks/t1.task", "X-Message-Class: IPM.Task\r\nSubject: Plan\r\nX-Task-Status: InProgress\r\n" +
                    "Content-Type: text/plain\r\n\r\nplan it\r\n");
            }
            return lab;
        }

        static string Mail(string subject) => $"From: x@example.com\r\nTo: {Anna}\r\nSubject: {subject}\r\n\r\nbody\r\n";

        static string Iteration(string dest, string prefix) =>
            Directory.GetDirectories(Path.Combine(dest, M365Lab.Domain), prefix + "_*").Single();

        static List<(string email, int type, int i, string eml, string pst)> Rows(string dest)
        {
            string db = Directory.GetFiles(Path.Combine(dest, M365Lab.Domain), "*.db").Single();
            var rows = new List<(string, int, int, string, string)>();
            using (var conn = new SQLiteConnection("Data Source=" + db))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("SELECT email, type, i, eml_path, pst_path FROM Exchange365", conn))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        rows.Add((r.GetString(0), r.GetInt32(1), r.GetInt32(2), r.GetString(3), r.GetString(4)));
            }
            return rows;
        }

        static string[] Files(string dir, string pattern = "*") =>
            Directory.Exists(dir) ? Directory.GetFiles(dir, pattern, SearchOption.AllDirectories) : new string[0];

        [Fact]
        public void BackupExchange365EmlFromMainFullThenIncremental()
        {
            using (var lab = NewLab())
            {
                string dest = Path.Combine(lab.Root, "backup");
                lab.Start().RunDorletia("BACKUP", "/accounts:" + Anna + "," + Bob, "/folder:" + dest);

                Assert.Equal("O", lab.Status("STATUS", "Result"));
                string full = Path.Combine(Iteration(dest, "FULL"), Anna);
                Assert.Equal(2, Directory.GetFiles(Path.Combine(full, "Inbox"), "*.msg").Length);
                Assert.Single(Files(Path.Combine(full, "Inbox", "Projects"), "*.msg"));
                Assert.Contains("Subject: Sent " + Anna, File.ReadAllText(Files(Path.Combine(full, "Sent Items"), "*.msg").Single()));
                Assert.Single(Files(Path.Combine(full, "Calendar"), "*.ics"));
                Assert.Single(Files(Path.Combine(full, "Contacts"), "*.vcf"));
                Assert.Single(Files(Path.Combine(full, "Tasks"), "*.msg"));
                Assert.Empty(Files(full).Where(f => f.Contains("Archive")));
                Assert.Equal(7, Rows(dest).Count(r => r.email == Bob && r.i == 0));
                Assert.Equal("True|7", lab.Status("MAILBOXES", Anna));
                Assert.Equal("7", lab.Status("TOTAL_ITEMS", Bob));

                lab.WriteFile("mailboxes/" + Anna + "/Inbox/m4.eml", Mail("New " + Anna));
                lab.RunDorletia("BACKUP", "/accounts:" + Anna + "," + Bob, "/folder:" + dest, "/bkptype:I");

                Assert.Equal("O", lab.Status("STATUS", "Result"));
                string next = Iteration(dest, "001");
                Assert.Contains("Subject: New " + Anna, File.ReadAllText(Files(next, "*.msg").Single()));
                Assert.Equal(1, Rows(dest).Count(r => r.i == 1));
                Assert.Equal("True|1", lab.Status("MAILBOXES", Anna));
            }
        }

        [Fact]
        public void BackupToPstWritesOneFilePerMailboxWithoutTheExcludedFolders()
        {
            using (var lab = NewLab())
            {
                string dest = Path.Combine(lab.Root, "backup"), accounts = Path.Combine(lab.Root, "accounts.ini");
                File.WriteAllText(accounts, "[LIST]\r\nMailboxes=" + Anna + "\r\n", System.Text.Encoding.Unicode); // as the console writes it
                lab.Start().RunDorletia("BACKUP", "/accounts:" + accounts, "/folder:" + dest, "/fileformat:PST",
                    "/includecalendar:no", "/includesentitems:no", "/includearchive:yes");

                Assert.Equal("O", lab.Status("STATUS", "Result"));
                string pst = Path.Combine(Iteration(dest, "FULL"), Anna + ".pst");
                Assert.True(File.Exists(pst));
                var rows = Rows(dest);
                Assert.All(rows, r => Assert.StartsWith(pst + "|BACKUP\\", r.pst));
                Assert.Equal(new[] { "ArchiveMailbox", "Contacts", "Inbox", "Inbox", "Inbox", "Tasks" },
                    rows.Select(r => r.pst.Split('|')[1].Split('\\')[1]).OrderBy(n => n, StringComparer.Ordinal));
                Assert.StartsWith("True|6|", lab.Status("MAILBOXES", Anna));
            }
        }

        [Fact]
        public void BackupOnPremisesReadsTheMailboxesWithTheUsersPasswordAndGoesOnPastFailures()
        {
            using (var lab = NewLab())
            {
                lab.WriteFile("mailboxes/" + Anna + "/Calendar/broken.ics", "BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nDTSTART:never\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");
                string dest = Path.Combine(lab.Root, "backup");
                lab.RunDorletia("BACKUP", "/accounts:" + Anna + ",ghost@" + M365Lab.Domain + "," + Bob, "/folder:" + dest,
                    "/isexchange365:no", "/servername:mail", "/password:secret");

                Assert.Equal("O", lab.Status("STATUS", "Result"));
                Assert.Equal(7, Files(Path.Combine(Iteration(dest, "FULL"), Bob)).Length);
                Assert.Equal(7, Files(Path.Combine(Iteration(dest, "FULL"), Anna)).Length);
                Assert.Equal(14, Rows(dest).Count);
                Assert.Equal("True|7", lab.Status("MAILBOXES", Bob));
                string status = File.ReadAllText(lab.StatusPath);
                Assert.Contains("[MAILBOXES_ERRORS_REASONS_IN_DOWNLOAD]", status);
                Assert.Contains(Anna + " - Calendar\\", status);
            }
        }

        [Fact]
        public void RestoreExchangePutsTheItemsBackFromEmlAndPst()
        {
            using (var lab = NewLab())
            {
                string eml = Path.Combine(lab.Root, "eml"), pst = Path.Combine(lab.Root, "pst");
                lab.Start().RunDorletia("BACKUP", "/accounts:" + Anna, "/folder:" + eml);
                lab.RunDorletia("BACKUP", "/accounts:" + Anna, "/folder:" + pst, "/fileformat:PST");
                lab.WriteFile("mailboxes/" + Anna + "/Inbox/m4.eml", Mail("New " + Anna));
                lab.RunDorletia("BACKUP", "/accounts:" + Anna, "/folder:" + eml, "/bkptype:I");

                string org = Path.Combine(eml, M365Lab.Domain);
                lab.RunDorletia("RESTOREEXCHANGE", "/accounts:" + Anna, "/orgpath:" + org, "/ncopy:1", "/destpath:OnlyCopy1");
                lab.RunDorletia("RESTOREEXCHANGE", "/accounts:" + Anna, "/orgpath:" + org, "/ncopy:1", "/rfc:yes", "/destpath:FromEml");
                lab.RunDorletia("RESTOREEXCHANGE", "/accounts:" + Anna, "/orgpath:" + Path.Combine(pst, M365Lab.Domain), "/ncopy:0",
                    "/fileformat:PST", "/destpath:FromPst");

                Assert.Equal("O", lab.Status("STATUS", "Result"));
                string box = Path.Combine(lab.Tenant, "mailboxes", Anna);
                Assert.Contains("Subject: New " + Anna, File.ReadAllText(Files(Path.Combine(box, "OnlyCopy1"), "*.eml").Single()));
                foreach (string root in new[] { "FromEml", "FromPst" })
                {
                    Assert.Equal(root == "FromEml" ? 3 : 2, Directory.GetFiles(Path.Combine(box, root, "Inbox"), "*.eml").Length);
                    Assert.Contains("Subject: Project " + Anna, File.ReadAllText(Files(Path.Combine(box, root, "Inbox", "Projects")).Single()));
                    Assert.Single(Files(Path.Combine(box, root, "Sent Items")));
                }
                // calendar items, contacts and tasks go back to the mailbox's own folders (the stand-in marks what it
                // writes without a licence)
                Assert.Equal(2, Files(Path.Combine(box, "Calendar"), "*.ics").Count(f => File.ReadAllText(f).Contains("Aspose.Email Evaluation")));
                Assert.Equal(2, Files(Path.Combine(box, "Contacts"), "*.vcf").Length);
                Assert.Equal(3, Files(Path.Combine(box, "Tasks"), "*.task").Length);
                Assert.Equal("True|7", lab.Status("MAILBOXES", Anna));
            }
        }

        [Fact]
        public void ListOnPremisesTakesTheEwsFallbackBehindTheLicence()
        {
            using (var lab = NewLab())
            {
                Aspose.Email.License.licensed = true;
                try
                {
                    var parameters = new CommandLineParameters { IsExchange365 = false, ServerName = "mail", Password = "secret" };
                    var result = lab.RunInProcess(Command365.LIST, parameters,
                        () => new ExchangeOnPremisesFunctions().List(M365Lab.Admin, "secret", "mail", M365Lab.Domain));

                    Assert.Equal(ResultValue.OK, result);
                    Assert.Equal(Anna + "," + Bob, lab.Status("LIST", "Mailboxes"));
                    Assert.Equal("False", lab.Status("CONNECTION", "Powershell"));
                    Assert.Equal("15", lab.Status("SERVER", "MajorBuildNumber"));
                }
                finally
                {
                    Aspose.Email.License.licensed = false;
                }
            }
        }

        [Fact]
        public void ItemTypeAndPathsFollowTheExchangeFolder()
        {
            string iteration = Path.Combine("/backup", M365Lab.Domain, "FULL_1");
            var mail = Exchange365DBItem.BeforeDownload(Anna, "uri-1", "Inbox\\Projects", "", iteration, ExchangeFolderType.Mail, "IPF.Note", 0, DateTime.Now);
            Assert.Equal(FileFolderEntityType.EX_Note, mail.type);
            Assert.Equal(Path.Combine(iteration, Anna, "Inbox", "Projects", Utility.HashMD5("uri-1") + ".msg"), mail.eml_path);

            var calendar = Exchange365DBItem.BeforeDownload(Anna, "uri-2", "Calendar", "", iteration, ExchangeFolderType.Default, "IPF.Appointment", 0, DateTime.Now);
            Assert.Equal((FileFolderEntityType.EX_Appointment, ".ics"), (calendar.type, Path.GetExtension(calendar.eml_path)));
            var contact = Exchange365DBItem.BeforeDownload(Anna, "uri-3", "Custom", "", iteration, ExchangeFolderType.Contacts, "IPF.Contact", 0, DateTime.Now);
            Assert.Equal((FileFolderEntityType.EX_Contact, ".vcf"), (contact.type, Path.GetExtension(contact.eml_path)));

            string pstFile = Path.Combine(iteration, Anna + ".pst");
            var inPst = Exchange365DBItem.BeforeDownload(Anna, "uri-4", "Tasks", pstFile, iteration, ExchangeFolderType.Tasks, "IPF.Task", 0, DateTime.Now);
            Assert.Equal((FileFolderEntityType.EX_Task, "", pstFile + "|BACKUP\\Tasks\\" + Utility.HashMD5("uri-4")), (inPst.type, inPst.eml_path, inPst.pst_path));

            // read back from the DB: the Exchange folder the restore rebuilds, from the EML tree and from the PST
            var fromEml = new Exchange365DBItem(Anna, "uri-1", "", null, mail.eml_path, "", "", mail.type, 0, DateTime.Now);
            var fromPst = new Exchange365DBItem(Anna, "uri-4", inPst.pst_path, "id", "", "", "", inPst.type, 0, DateTime.Now);
            Assert.Equal(("Inbox\\Projects", "Tasks"), (fromEml.exchange_parentPath, fromPst.exchange_parentPath));
            Assert.Equal("Inbox\\Projects", fromEml.GetCompleteExchangePath().GetParent());
        }
    }
}
