using Dorletia.OnedriveModule;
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
                lab.Start().RunDorletia("LIST");
                Assert.Equal("O", lab.Status("STATUS", "Result"));
                Assert.Equal("admin@contoso.onmicrosoft.com,anna@contoso.onmicrosoft.com", lab.Status("LIST", "Mailboxes"));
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
    }
}
