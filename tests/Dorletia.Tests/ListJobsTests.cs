using Dorletia.OnedriveModule;
using System;
using System.Linq;
using Xunit;

namespace Dorletia.Tests
{
    public class ListJobsTests
    {
        [Fact]
        public void ListExchange365WritesTheMailboxesFromMain()
        {
            using (var lab = new M365Lab())
            {
                lab.AddUser("u-anna", "anna@" + M365Lab.Domain, "Anna");
                lab.WriteJson("groups/g-sales.json", "{\"id\":\"g-sales\",\"displayName\":\"Sales\",\"mail\":\"sales@contoso.onmicrosoft.com\",\"memberIds\":[\"u-anna\"]}");
                lab.Start().RunDorletia("LIST");
                Assert.Equal("O", lab.Status("STATUS", "Result"));
                Assert.StartsWith(DateTime.Now.ToString("dd-MM-yyyy "), lab.Status("STATUS", "Start application"));
                Assert.Equal("admin@contoso.onmicrosoft.com,anna@contoso.onmicrosoft.com", lab.Status("LIST", "Mailboxes"));
                Assert.Equal("sales@contoso.onmicrosoft.com", lab.Status("LIST", "GroupMailboxes"));
            }
        }

        [Fact]
        public void ListRunsWhenTheLastArgumentHasAnEmptyValue()
        {
            using (var lab = new M365Lab())
            {
                lab.Start().RunDorletia("LIST", "/certpassword:");
                Assert.Equal("O", lab.Status("STATUS", "Result"));
                Assert.Equal("admin@contoso.onmicrosoft.com", lab.Status("LIST", "Mailboxes"));
            }
        }

        [Fact]
        public void ListUsersWritesEachUserWithItsDrive()
        {
            using (var lab = new M365Lab())
            {
                lab.AddUser("u-anna", "anna@" + M365Lab.Domain, "Anna");
                lab.Start();
                var result = lab.RunInProcess(Command365.LISTUSERS, new CommandLineParameters(), () => new OneDriveFunctions().ListUsers());
                Assert.Equal(ResultValue.OK, result);
                Assert.StartsWith("contoso.onmicrosoft.com|Anna|OneDrive|business|", lab.Status("LIST", "anna@contoso.onmicrosoft.com"));
            }
        }

        [Fact]
        public void ListSitesWritesEverySiteAndSubsiteButPersonalOnes()
        {
            using (var lab = new M365Lab())
            {
                lab.WriteJson("sites/s-hr/site.json", "{\"id\":\"s-hr\",\"name\":\"HR\",\"displayName\":\"HR\"}");
                lab.WriteJson("sites/s-hr-jobs/site.json", "{\"id\":\"s-hr-jobs\",\"name\":\"Jobs\",\"displayName\":\"Jobs\",\"parentId\":\"s-hr\"}");
                lab.WriteJson("sites/s-it/site.json", "{\"id\":\"s-it\",\"name\":\"IT\",\"displayName\":\"IT\"}");
                lab.WriteJson("sites/s-me/site.json", "{\"id\":\"s-me\",\"name\":\"anna\",\"displayName\":\"Anna\",\"webUrl\":\"https://contoso-my.sharepoint.com/personal/anna\"}");
                lab.Start();
                var result = lab.RunInProcess(Command365.LISTSITESSHAREPOINT, new CommandLineParameters(), () => new SharePointFunctions().ListSites());
                Assert.Equal(ResultValue.OK, result);
                string[] sites = Enumerable.Range(0, 4).Select(i => lab.Status("LIST", i.ToString())).ToArray();
                Assert.Equal(new[] { "s-hr-jobs|Jobs|https://contoso.sharepoint.com/sites/HR/Jobs", "s-hr|HR|https://contoso.sharepoint.com/sites/HR",
                    "s-it|IT|https://contoso.sharepoint.com/sites/IT", null }, sites.OrderBy(x => x ?? "~", System.StringComparer.Ordinal));
            }
        }

        [Fact]
        public void ListTeamsWritesEachTeamWithItsChannelsAndTheUsers()
        {
            using (var lab = new M365Lab())
            {
                lab.AddUser("u-anna", "anna@" + M365Lab.Domain, "Anna");
                foreach (string t in new[] { "Sales", "Support" })
                {
                    lab.WriteJson($"teams/t-{t}/team.json", $"{{\"id\":\"t-{t}\",\"displayName\":\"{t}\",\"members\":[{{\"userId\":\"u-anna\"}}]}}");
                    lab.WriteJson($"teams/t-{t}/channels/c-{t}/channel.json", $"{{\"id\":\"c-{t}\",\"displayName\":\"General\"}}");
                }
                lab.WriteJson("teams/t-Sales/channels/c-deals/channel.json", "{\"id\":\"c-deals\",\"displayName\":\"Deals\"}");
                lab.Start();
                var result = lab.RunInProcess(Command365.LISTTEAMS, new CommandLineParameters(), () => new MicrosoftTeamsFunctions().ListTeams());
                Assert.Equal(ResultValue.OK, result);
                Assert.Equal("c-Sales?General|c-deals?Deals", string.Join("|", lab.Status("LISTTEAMS", "t-Sales|Sales").Split('|').OrderBy(c => c, System.StringComparer.Ordinal)));
                Assert.Equal("c-Support?General", lab.Status("LISTTEAMS", "t-Support|Support"));
                Assert.Equal("anna@contoso.onmicrosoft.com|Anna", lab.Status("LISTUSERS", "u-anna"));
            }
        }
    }
}
