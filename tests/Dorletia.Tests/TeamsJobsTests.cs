using Dorletia.OnedriveModule;
using Dorletia.OnedriveModule.Registers;
using Microsoft.Graph.Models;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Dorletia.Tests
{
    public class TeamsJobsTests
    {
        const string Anna = "anna@" + M365Lab.Domain, Bob = "bob@" + M365Lab.Domain;

        /// <summary>
        /// Two teams (Sales: General with a post, a reply and an attachment, and Deals; Support: General), their sites
        /// with the channels' files, and two users in a chat (Anna's message has a file of her OneDrive).
        /// </summary>
        static M365Lab TwoTeams()
        {
            var lab = new M365Lab();
            lab.AddUser("u-anna", Anna, "Anna");
            lab.AddUser("u-bob", Bob, "Bob");
            foreach (string team in new[] { "Sales", "Support" })
            {
                string t = "t-" + team.ToLower(), s = "s-" + team.ToLower(), d = "b-" + team.ToLower();
                lab.WriteJson($"teams/{t}/team.json", $"{{\"id\":\"{t}\",\"displayName\":\"{team}\",\"description\":\"{team} team\",\"siteId\":\"{s}\"," +
                    "\"members\":[{\"userId\":\"u-anna\",\"roles\":[\"owner\"]},{\"userId\":\"u-bob\",\"roles\":[]}]}");
                lab.WriteJson($"sites/{s}/site.json", $"{{\"id\":\"{s}\",\"name\":\"{team}\",\"displayName\":\"{team}\"}}");
                lab.WriteJson($"drives/{d}/drive.json", $"{{\"id\":\"{d}\",\"name\":\"Documents\",\"driveType\":\"documentLibrary\",\"siteId\":\"{s}\"}}");
                lab.WriteJson($"teams/{t}/channels/{t}-gen/channel.json", $"{{\"id\":\"{t}-gen\",\"displayName\":\"General\",\"description\":\"\"}}");
                lab.WriteFile($"drives/{d}/root/General/{team} plan.txt", $"plan of {team}\n");
            }
            lab.WriteJson("teams/t-sales/channels/t-sales-deals/channel.json", "{\"id\":\"t-sales-deals\",\"displayName\":\"Deals\",\"description\":\"deals\"}");
            lab.WriteFile("drives/b-sales/root/Deals/Q1/offer.bin", "offer \u00e8 1");
            lab.WriteJson("teams/t-sales/channels/t-sales-gen/messages/m1.json", Message("m1", "u-anna", "Anna", "Kick-off", "<p>Welcome to Sales</p>",
                "2024-03-01T10:00:00Z", "[{\"id\":\"a1\",\"contentType\":\"reference\",\"name\":\"Sales plan.txt\"," +
                "\"contentUrl\":\"https://contoso.sharepoint.com/sites/Sales/Shared Documents/General/Sales plan.txt\"}]",
                ",\"replies\":[" + Message("r1", "u-bob", "Bob", null, "<p>Thanks Anna</p>", "2024-03-01T11:00:00Z", "[]", "") + "]"));
            lab.WriteJson("teams/t-support/channels/t-support-gen/messages/m2.json", Message("m2", "u-bob", "Bob", "Rota", "<p>Support rota</p>", "2024-03-02T09:00:00Z", "[]", ""));
            lab.WriteJson("chats/c-lunch/chat.json", "{\"id\":\"c-lunch\",\"topic\":\"Lunch\",\"chatType\":\"group\",\"lastUpdatedDateTime\":\"2024-03-03T12:00:00Z\"," +
                "\"members\":[{\"userId\":\"u-anna\"},{\"userId\":\"u-bob\"}]}");
            lab.WriteFile("drives/d-u-anna/root/Microsoft Teams Chat Files/menu.txt", "pizza 8\n");
            lab.WriteJson("chats/c-lunch/messages/cm1.json", Message("cm1", "u-anna", "Anna", null, "<p>Pizza?</p>", "2024-03-03T11:00:00Z",
                "[{\"id\":\"a2\",\"contentType\":\"reference\",\"name\":\"menu.txt\",\"contentUrl\":" +
                "\"https://contoso-my.sharepoint.com/personal/anna_contoso_onmicrosoft_com/Documents/Microsoft Teams Chat Files/menu.txt\"}]", ""));
            lab.WriteJson("chats/c-lunch/messages/cm2.json", Message("cm2", "u-bob", "Bob", null, "<p>Yes</p>", "2024-03-03T12:00:00Z", "[]", ""));
            return lab;
        }

        static string Message(string id, string userId, string name, string subject, string body, string date, string attachments, string more)
            => $"{{\"id\":\"{id}\",\"from\":{{\"user\":{{\"id\":\"{userId}\",\"displayName\":\"{name}\"}}}},\"subject\":{(subject == null ? "null" : "\"" + subject + "\"")}," +
               $"\"body\":{{\"contentType\":\"html\",\"content\":\"{body}\"}},\"createdDateTime\":\"{date}\",\"lastModifiedDateTime\":\"{date}\",\"attachments\":{attachments}{more}}}";

        static ResultValue Backup(M365Lab lab, string dest)
            => lab.RunInProcess(Command365.BACKUPTEAMS, new CommandLineParameters
            {
                DestinationPath = dest, Accounts = Anna + "|" + Bob, Teams = new[] { "Sales?General?Deals", "Nowhere", "t-support?t-support-gen" }, ItemGuid = "job1"
            }, () => new MicrosoftTeamsFunctions().Backup());

        static string Read(string path) => File.ReadAllText(path);

        [Fact]
        public void BackupTeamsSavesPostsFilesMembersAndChats()
        {
            using (var lab = TwoTeams().Start())
            {
                string dest = Path.Combine(lab.Root, "dest");
                Assert.Equal(ResultValue.OK, Backup(lab, dest));
                Assert.DoesNotContain("[FILE_ERRORS_", Read(lab.StatusPath));

                string org = Path.Combine(dest, M365Lab.Domain), iteration = Path.Combine(org, "FULL_job1");
                string sales = Path.Combine(iteration, "Teams", "Sales");
                Assert.Equal(Read(Path.Combine(lab.Tenant, "drives/b-sales/root/General/Sales plan.txt")), Read(Path.Combine(sales, "General/Files/Sales plan.txt")));
                Assert.Equal(File.ReadAllBytes(Path.Combine(lab.Tenant, "drives/b-sales/root/Deals/Q1/offer.bin")), File.ReadAllBytes(Path.Combine(sales, "Deals/Files/Q1/offer.bin")));
                Assert.Equal("pizza 8\n", Read(Path.Combine(iteration, "Users", Anna, "Attachments/menu.txt")));

                using (var posts = new IniFile(Path.Combine(sales, "General/Posts.ini")))
                {
                    Assert.Equal("m1", posts.IniReadValue("Posts", "PostsIDs"));
                    Assert.Equal("m1?r1", posts.IniReadValue("m1", "Replies"));
                    Assert.Equal("<p>Thanks Anna</p>", posts.IniReadValue("m1?r1", "Body"));
                    Assert.Equal("Sales/Documents/General/Sales plan.txt", posts.IniReadValue("a1", "Name"));
                    string owner = posts.IniReadValue("TEAM_INFO", "MembersIDs").Split('|').Single(m => posts.IniReadValue(m, "UserID") == "u-anna");
                    Assert.Equal("owner", posts.IniReadValue(owner, "Roles"));
                    Assert.Equal("General", posts.IniReadValue("CHANNEL_INFO", "Name"));
                }
                Assert.Contains("Support rota", Read(Path.Combine(iteration, "Teams/Support/General/Posts.ini")));
                using (var chat = new IniFile(Path.Combine(iteration, "Users", Bob, "Lunch.ini")))
                    Assert.Equal(new[] { "2", "<p>Pizza?</p>", "<p>Yes</p>" },
                        new[] { chat.IniReadValue("Chat", "NMessages"), chat.IniReadValue("MESSAGE_0", "Body"), chat.IniReadValue("MESSAGE_1", "Body") });

                // One DB row for each channel file and posts section; the .ibi names the teams and channels
                string teams = Path.Combine(iteration, "Teams");
                var rows = varglobal.dbManager.GetAllFromIteration(teams).Select(r => Path.GetRelativePath(teams, r.destinationPath)).OrderBy(p => p, StringComparer.Ordinal);
                Assert.Equal(new[] { "Sales/Deals/Files/Q1/offer.bin", "Sales/Deals/Posts.ini", "Sales/General/Files/Sales plan.txt",
                    "Sales/General/Posts.ini", "Support/General/Files/Support plan.txt", "Support/General/Posts.ini" }, rows);
                using (var ibi = new IniFile(Path.Combine(org, "job1.ibi")))
                    Assert.Equal(new[] { "T", "t-sales", "t-sales-deals", "Support", "4" }, new[] { ibi.IniReadValue("BACKUP", "Product"),
                        ibi.IniReadValue("Sales", "ID"), ibi.IniReadValue("Sales", "Deals"), ibi.IniReadValue("t-support", "Name"), ibi.IniReadValue("0", "BackupItems") });
                Assert.Contains("The team 'Nowhere' was not found.", Read(lab.LogPath));
            }
        }

        [Fact]
        public void BackupTeamsKeepsEachOneOnOneChat()
        {
            using (var lab = TwoTeams())
            {
                lab.AddUser("u-carl", "carl@" + M365Lab.Domain, "Carl");
                foreach (string other in new[] { "anna", "carl" })
                {
                    lab.WriteJson($"chats/c-{other}/chat.json", $"{{\"id\":\"c-{other}\",\"topic\":null,\"chatType\":\"oneOnOne\",\"lastUpdatedDateTime\":\"2024-03-04T12:00:00Z\"," +
                        $"\"members\":[{{\"userId\":\"u-bob\"}},{{\"userId\":\"u-{other}\"}}]}}");
                    lab.WriteJson($"chats/c-{other}/messages/m-{other}.json", Message("m-" + other, "u-" + other, other, null, $"<p>Hi from {other}</p>", "2024-03-04T12:00:00Z", "[]", ""));
                }
                lab.Start();
                string dest = Path.Combine(lab.Root, "dest");
                Assert.Equal(ResultValue.OK, Backup(lab, dest));

                string chats = string.Concat(Directory.GetFiles(Path.Combine(dest, M365Lab.Domain, "FULL_job1", "Users", Bob), "*.ini").Select(Read));
                Assert.Contains("<p>Hi from anna</p>", chats);
                Assert.Contains("<p>Hi from carl</p>", chats);
            }
        }

        [Fact]
        public void RestoreTeamsBringsBackPostsAndFilesAndRecreatesDeletedTeamAndChannel()
        {
            using (var lab = TwoTeams().Start())
            {
                string dest = Path.Combine(lab.Root, "dest");
                Assert.Equal(ResultValue.OK, Backup(lab, dest));
                // Since the backup: a file of Sales/General is gone, the channel Sales/Deals and the team Support are deleted
                File.Delete(Path.Combine(lab.Tenant, "drives/b-sales/root/General/Sales plan.txt"));
                foreach (string gone in new[] { "teams/t-sales/channels/t-sales-deals", "drives/b-sales/root/Deals", "teams/t-support", "sites/s-support", "drives/b-support" })
                    Directory.Delete(Path.Combine(lab.Tenant, gone), true);

                ResultValue result = lab.RunInProcess(Command365.RESTORETEAMS, new CommandLineParameters
                {
                    OrgPath = Path.Combine(dest, M365Lab.Domain), Accounts = Anna, Teams = new[] { "t-sales?General?t-sales-deals", "Nowhere", "t-support?t-support-gen" }
                }, () => new MicrosoftTeamsFunctions().Restore());
                Assert.Equal(ResultValue.OK, result);

                string salesLibrary = Path.Combine(lab.Tenant, "drives/b-sales/root");
                Assert.Equal("plan of Sales\n", Read(Path.Combine(salesLibrary, "General/Sales plan.txt")));
                string page = Read(Directory.GetFiles(Path.Combine(salesLibrary, "General"), "RESTORE Posts Sales - General *.html").Single());
                Assert.Contains("<h1>Sales - General</h1>", page);
                Assert.True(page.IndexOf("Welcome to Sales") < page.IndexOf("Thanks Anna") && page.Contains("Sales plan.txt</p>"), page);

                // The deleted channel is created again (through the delegated sign-in), with its files
                Assert.Contains("\"Deals\"", string.Concat(Directory.GetFiles(Path.Combine(lab.Tenant, "teams/t-sales/channels"), "channel.json", SearchOption.AllDirectories).Select(Read)));
                Assert.Equal("offer \u00e8 1", Read(Path.Combine(salesLibrary, "Deals/Q1/offer.bin")));

                // The deleted team is created again with its members; its General channel gets the files and the posts
                string support = Directory.GetFiles(Path.Combine(lab.Tenant, "teams"), "team.json", SearchOption.AllDirectories).Select(Read).Single(t => t.Contains("\"Support\""));
                Assert.Contains("u-bob", support);
                string supportLibrary = Directory.GetFiles(Path.Combine(lab.Tenant, "drives"), "Support plan.txt", SearchOption.AllDirectories).Single();
                Assert.Contains("Support rota", Read(Directory.GetFiles(Path.GetDirectoryName(supportLibrary), "RESTORE Posts Support - General *.html").Single()));

                // Anna's chat comes back as a page in her OneDrive
                Assert.Contains("<p>Pizza?</p>", Read(Directory.GetFiles(Path.Combine(lab.Tenant, "drives/d-u-anna/root"), "RESTORE Chat Anna - Lunch *.html", SearchOption.AllDirectories).Single()));
            }
        }

        [Fact]
        public void RestoreTeamsBringsBackAPostThatNoUserSent()
        {
            using (var lab = TwoTeams())
            {
                lab.WriteJson("teams/t-sales/channels/t-sales-gen/messages/m3.json", "{\"id\":\"m3\",\"from\":{\"application\":{\"id\":\"app1\",\"displayName\":\"Build bot\"}}," +
                    "\"body\":{\"contentType\":\"html\",\"content\":\"<p>Build passed</p>\"},\"createdDateTime\":\"2024-03-01T12:00:00Z\",\"lastModifiedDateTime\":\"2024-03-01T12:00:00Z\",\"attachments\":[]}");
                lab.Start();
                string dest = Path.Combine(lab.Root, "dest");
                Assert.Equal(ResultValue.OK, Backup(lab, dest));

                Assert.Equal(ResultValue.OK, lab.RunInProcess(Command365.RESTORETEAMS, new CommandLineParameters
                {
                    OrgPath = Path.Combine(dest, M365Lab.Domain), Accounts = Anna, Teams = new[] { "t-sales?General" }
                }, () => new MicrosoftTeamsFunctions().Restore()));
                string page = Read(Directory.GetFiles(Path.Combine(lab.Tenant, "drives/b-sales/root/General"), "RESTORE Posts Sales - General *.html").Single());
                Assert.Contains("Build passed", page);
            }
        }

        [Fact]
        public void MessagesAreNormalizedForTheIniAndTheRestorePage()
        {
            ChatMessage Graph(string id, string body, params ChatMessageAttachment[] attachments)
                => new ChatMessage { Id = id, Body = new ItemBody { Content = body }, CreatedDateTime = DateTimeOffset.Parse("2024-03-01T10:00:00Z"), Attachments = attachments.ToList() };
            ChatMessageAttachment Link(string url) => new ChatMessageAttachment { Id = "a", ContentType = "reference", ContentUrl = url };
            var card = new ChatMessageAttachment { Id = "c", ContentType = "application/vnd.microsoft.card.adaptive", Content = "{}" };

            // A reply: id "post?reply", the <attachment> tag and blank lines out of the body, a channel file named from its site, cards dropped
            ChatMessage reply = DataConverter.Message_To_NormalizedMessage(Graph("r1", "<p>Hi</p>\n\n<attachment id=\"a\"></attachment>",
                Link("https://contoso.sharepoint.com/sites/Sales/Shared Documents/General/a%20b.txt"), card), "m1");
            Assert.Equal(new[] { "m1?r1", "<p>Hi</p>", "Sales/Documents/General/a b.txt" }, new[] { reply.Id, reply.Body.Content, reply.Attachments.Single().Name });
            Assert.Equal(reply.CreatedDateTime, reply.LastModifiedDateTime);

            // A chat file is named from the owner's OneDrive; a message with neither text nor files is left out
            ChatMessage chat = DataConverter.Message_To_NormalizedMessage(Graph("c1", "",
                Link("https://contoso-my.sharepoint.com/personal/anna_contoso_com/Documents/Microsoft Teams Chat Files/menu.txt")), null, true);
            Assert.Equal("Microsoft Teams Chat Files/menu.txt", chat.Attachments.Single().Name);
            Assert.Null(DataConverter.Message_To_NormalizedMessage(Graph("s1", "", card)));
        }
    }
}
