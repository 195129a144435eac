namespace FenteVio
{
    /// <summary>
    /// FenteVio's ini files: Dorletia's IniFile, with each write on the file before it returns, since Backup reads
    /// its ini files back, moves and deletes their folders, and never closes them.
    /// </summary>
    internal class IniFile : Dorletia.IniFile
    {
        public IniFile(string path, bool loadFromPath = true) : base(path, loadFromPath)
        {
        }

        public override bool IniWriteValue(string Section, string Key, string Value)
        {
            bool result = base.IniWriteValue(Section, Key, Value);
            Flush();
            return result;
        }
    }
}
