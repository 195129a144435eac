// Stand-in for System.Management's ManagementBaseObject, ManagementObject, ManagementClass, PropertyData,
// PropertyDataCollection, TextFormat and InvokeMethodOptions: property bags whose values, methods and
// classes come from a fake Hyper-V host (FakeHost/Host.cs).
namespace System.Management
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using HyperV.FakeHost;

    public enum TextFormat
    {
        WmiDtd20 = 2,
    }

    public class InvokeMethodOptions
    {
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; private set; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> _items;

        internal PropertyDataCollection(IEnumerable<PropertyData> items)
        {
            _items = items.ToList();
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject(string className)
        {
            ClassName = className;
        }

        internal string ClassName { get; set; }

        public virtual object this[string propertyName]
        {
            get { return Values.TryGetValue(propertyName, out var value) ? value : null; }
            set { Values[propertyName] = value; }
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(Values.Select(v => new PropertyData(v.Key, v.Value))); }
        }

        /// <summary>The instance as DTD 2.0 XML (INSTANCE / PROPERTY / PROPERTY.ARRAY elements).</summary>
        public string GetText(TextFormat format)
        {
            var instance = new XElement("INSTANCE", new XAttribute("CLASSNAME", ClassName));
            foreach (var value in Values)
            {
                if (value.Value is Array array)
                {
                    instance.Add(new XElement("PROPERTY.ARRAY", new XAttribute("NAME", value.Key), new XAttribute("TYPE", "string"),
                        new XElement("VALUE.ARRAY", array.Cast<object>().Select(v => new XElement("VALUE", v)))));
                }
                else
                {
                    instance.Add(new XElement("PROPERTY", new XAttribute("NAME", value.Key), new XAttribute("TYPE", "string"),
                        value.Value == null ? null : new XElement("VALUE", value.Value)));
                }
            }
            return instance.ToString(SaveOptions.DisableFormatting);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private bool _bound;

        /// <summary>Binds to the instance at an object path; its properties are read on first use.</summary>
        public ManagementObject(string path) : base(ObjectPath.Parse(path).ClassName)
        {
            var parsed = ObjectPath.Parse(path);
            Scope = new ManagementScope(@"\\" + parsed.Server + @"\" + parsed.NamespacePath);
            KeyName = parsed.KeyName;
            KeyValue = parsed.KeyValue;
        }

        /// <summary>Binds to the instance at an object path, on the scope's host.</summary>
        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : this(path.Path)
        {
            Scope = scope;
        }

        internal ManagementObject(ManagementScope scope, string className, string keyName) : base(className)
        {
            Scope = scope;
            KeyName = keyName;
            _bound = true;
        }

        internal string KeyName { get; set; }
        internal string KeyValue { get; set; }

        public ManagementScope Scope { get; set; }

        public ManagementPath Path
        {
            get
            {
                var key = KeyName == null ? null : (string)(this[KeyName] ?? KeyValue);
                return new ManagementPath
                {
                    Server = Scope.Server,
                    NamespacePath = Scope.NamespacePath,
                    ClassName = ClassName,
                    Path = ObjectPath.Format(Scope.Server, Scope.NamespacePath, ClassName, KeyName, key),
                };
            }
        }

        public override object this[string propertyName]
        {
            get
            {
                if (!_bound)
                {
                    Get();
                }
                return base[propertyName];
            }
            set { base[propertyName] = value; }
        }

        /// <summary>Reads the instance's properties again from the host.</summary>
        public void Get()
        {
            var current = new Host(Scope.Server).GetInstance(Scope, ClassName, KeyName, KeyValue);
            Values.Clear();
            foreach (var value in current.Values)
            {
                Values[value.Key] = value.Value;
            }
            _bound = true;
        }

        /// <summary>The instances of relatedClass associated with this one through relationshipClass (a job's Msvm_AffectedJobElement).</summary>
        public ManagementObjectCollection GetRelated(string relatedClass, string relationshipClass, string relationshipQualifier, string relatedQualifier,
            string relatedRole, string thisRole, bool classDefinitionsOnly, EnumerationOptions options)
        {
            return new ManagementObjectCollection(new Host(Scope.Server).GetRelated(this, relatedClass, relationshipClass));
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject("__PARAMETERS");
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            return new Host(Scope.Server).Invoke(this, methodName, inParameters);
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementPath path)
            : base(new ManagementScope(@"\\" + path.Server + @"\" + path.NamespacePath.TrimStart('\\', '.')), path.ClassName, null)
        {
        }

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(scope, path.ClassName, null)
        {
        }

        /// <summary>A new, unsaved instance of the class, with the class's properties set to null.</summary>
        public ManagementObject CreateInstance()
        {
            return new Host(Scope.Server).CreateInstance(Scope, ClassName);
        }
    }
}
