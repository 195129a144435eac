// Stand-in for System.Management's ObjectQuery, EnumerationOptions, ManagementObjectSearcher and ManagementObjectCollection:
// a WQL subset (SELECT * FROM Class [WHERE Prop = 'value' [AND ...]]) answered by a fake Hyper-V host.
namespace System.Management
{
    using System.Collections;
    using System.Collections.Generic;
    using HyperV.FakeHost;

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; private set; }
    }

    public class EnumerationOptions
    {
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ManagementScope _scope;
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _scope = scope;
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(new Host(_scope.Server).Query(_scope, _query.QueryString));
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            _items = items;
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
