using Dorletia;
using System.IO;
using Xunit;

namespace Dorletia.Tests
{
    public class IniFileTests
    {
        [Fact]
        public void WritesReadBackAfterReopenAndDeletesKeysAndSections()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ini");
            using (var ini = new IniFile(path))
            {
                ini.WriteValues("STATUS", "Result", "O", "STATUS", "Error", "x", "LIST", "Mailboxes", "a@b.c");
                ini.IniWriteValue("STATUS", "Result", "E");      // last write wins
                ini.IniWriteValue("STATUS", "Error", null);       // null deletes the key
                ini.IniWriteValue("LIST", null, null);            // null key deletes the section
                ini.Flush();
            }
            using (var ini = new IniFile(path))
            {
                Assert.Equal("E", ini.IniReadValue("STATUS", "Result", ""));
                Assert.Equal("none", ini.IniReadValue("STATUS", "Error", "none"));
                Assert.False(ini.ContainsSection("LIST"));
            }
            using (var ini = new IniFile(path, loadFromPath: false))
                Assert.Equal("", ini.IniReadValue("STATUS", "Result", ""));
        }
    }
}
