// Stand-in for System.Management's ConnectionOptions, ManagementScope, ManagementPath and ObjectGetOptions (the real package
// throws PlatformNotSupportedException on Linux). A scope names a fake Hyper-V host by its server name.
namespace System.Management
{
    using HyperV.FakeHost;

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Authority { get; set; }
    }

    public class ObjectGetOptions
    {
    }

    public class ManagementScope
    {
        public ManagementScope(string path) : this(path, null)
        {
        }

        public ManagementScope(string path, ConnectionOptions options)
        {
            // \\server\root\namespace
            var parts = path.TrimStart('\\').Split('\\', 2);
            Server = parts[0];
            NamespacePath = parts.Length > 1 ? parts[1] : "";
            Options = options;
        }

        internal string Server { get; private set; }
        internal string NamespacePath { get; private set; }
        internal ConnectionOptions Options { get; private set; }
    }

    public class ManagementPath
    {
        public ManagementPath()
        {
        }

        /// <summary>A class path (the class name alone, on the scope it is used with) or an object path.</summary>
        public ManagementPath(string path)
        {
            ClassName = path.Contains(':') ? ObjectPath.Parse(path).ClassName : path;
            Path = path;
        }

        public string Server { get; set; }
        public string NamespacePath { get; set; }
        public string ClassName { get; set; }

        /// <summary>Object path: \\server\namespace:Class.Key="value" (Class alone for a class path).</summary>
        public string Path { get; internal set; }
    }
}
