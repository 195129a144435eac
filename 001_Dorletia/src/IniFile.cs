using System.IO;

namespace Dorletia
{
    /// <summary>
    /// The .ini file of the program, over IniFileStream.
    /// </summary>
    public class IniFile : IniFileStream
    {
        /// <param name="loadFromPath">false: the file starts empty.</param>
        /// <param name="overwrite">writes replace the values already on the file (always so for IniFileStream).</param>
        public IniFile(string path, bool loadFromPath = true, bool overwrite = false) : base(path)
        {
            if (!loadFromPath && File.Exists(path))
                File.Delete(path);
        }
    }
}
