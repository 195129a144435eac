using System.Collections.Generic;

namespace Dorletia
{
    /// <summary>
    /// .ini file whose map names the keys that another writer owns (for the status file, [STATUS] action):
    /// IniFileStream keeps on the file what it does not write itself.
    /// </summary>
    public class IniFile_wMap : IniFile
    {
        public IniFile_wMap(string path, int attempts, Dictionary<string, List<string>> map) : base(path)
        {
        }
    }
}
