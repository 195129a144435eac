using System.IO;

namespace Dorletia
{
    /// <summary>
    /// The .ini file of the program, over IniFileStream.
    /// </summary>
    public class IniFile : IniFileStream
    {
        /// <param name="loadFromPath">false: the file starts empty.</param>
        /// <param name="overwrite">true: an existing file is replaced.</param>
        public IniFile(string path, bool loadFromPath = true, bool overwrite = false) : base(path)
        {
            if ((overwrite || !loadFromPath) && File.Exists(path))
                File.Delete(path);
        }
    }
}
