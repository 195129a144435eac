using System;
using System.IO;

namespace Dorletia
{
    /// <summary>
    /// Base of the .ini files: the path of the file, the warning log and the time of the last write.
    /// </summary>
    public abstract class AIniFile : IDisposable
    {
        public string path;

        /// <summary>Warning log of the ini file (empty: no log).</summary>
        public string hw;

        public DateTime lastWrite = DateTime.MinValue;

        public int lastWin32WriteError;

        protected readonly bool useMutex;

        protected AIniFile(string iniPath, bool useMutex)
        {
            path = iniPath;
            this.useMutex = useMutex;
        }

        /// <summary>Returns the path with the long-path prefix where Windows needs it.</summary>
        protected string _checkPathTooLong(string filePath)
        {
            if (OperatingSystem.IsWindows() && filePath.Length >= 260 && !filePath.StartsWith(@"\\?\"))
                return filePath.StartsWith(@"\\") ? @"\\?\UNC\" + filePath.Substring(2) : @"\\?\" + filePath;
            return filePath;
        }

        public abstract bool IniWriteValue(string Section, string Key, string Value);

        public abstract string IniReadValue(string Section, string Key, string DefaultValue = "");

        public abstract void Dispose();
    }
}
