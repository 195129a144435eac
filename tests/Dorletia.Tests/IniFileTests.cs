using Dorletia;
using Dorletia.OnedriveModule;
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

        [Fact]
        public void StatusFileDropsAFileErrorOnceItIsCleared()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ini");
            StatusIniFile.status = new IniFile_wMap(path, 5, null);
            StatusIniFile.STATUS_Command = Command365.BACKUPONEDRIVE;
            StatusIniFile.PROGRESS_CurrentAccount = new Microsoft.Graph.Models.User { Mail = "errors@contoso.onmicrosoft.com" };
            StatusIniFile.AddFailedFile("/a.txt", "locked");
            StatusIniFile.AddFailedFile("/b.txt", "locked");
            StatusIniFile.WriteFile();
            StatusIniFile.AddFailedFile("/a.txt", "");   // the retry went through
            StatusIniFile.WriteFile();
            StatusIniFile.status.Flush();
            using (var ini = new IniFile(path))
            {
                Assert.Equal("/b.txt|locked", ini.IniReadValue("FILE_ERRORS_errors@contoso.onmicrosoft.com", "0", ""));
                Assert.Equal("none", ini.IniReadValue("FILE_ERRORS_errors@contoso.onmicrosoft.com", "1", "none"));
            }
            StatusIniFile.AddFailedFile("/b.txt", "");   // no error of this test in the next jobs' status files
            StatusIniFile.status.Dispose();
            StatusIniFile.status = null;
        }
    }
}
