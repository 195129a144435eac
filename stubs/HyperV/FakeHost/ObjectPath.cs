// Part of the Hyper-V stand-in: the text form of WMI object paths, \\server\namespace:Class.Key="value".
namespace HyperV.FakeHost
{
    using System.Text.RegularExpressions;

    internal class ObjectPath
    {
        internal string Server;
        internal string NamespacePath;
        internal string ClassName;
        internal string KeyName;
        internal string KeyValue;

        internal static string Format(string server, string namespacePath, string className, string keyName, string keyValue)
        {
            var path = @"\\" + server + @"\" + namespacePath + ":" + className;
            return keyName == null ? path : path + "." + keyName + "=\"" + keyValue.Replace(@"\", @"\\").Replace("\"", "\\\"") + "\"";
        }

        internal static ObjectPath Parse(string path)
        {
            var m = Regex.Match(path, @"^\\\\([^\\]*)\\([^:]*):(\w+)(?:\.(\w+)=""((?:[^""\\]|\\.)*)"")?$");
            if (!m.Success)
            {
                throw new System.ArgumentException("Invalid object path: " + path);
            }
            return new ObjectPath
            {
                Server = m.Groups[1].Value,
                NamespacePath = m.Groups[2].Value,
                ClassName = m.Groups[3].Value,
                KeyName = m.Groups[4].Success ? m.Groups[4].Value : null,
                KeyValue = m.Groups[5].Success ? Regex.Replace(m.Groups[5].Value, @"\\(.)", "$1") : null,
            };
        }
    }
}
