// Stand-in for WMI's objects and results (System.Management): instances, classes and method
// parameters held as named values; instances come from the Hyper-V stand-in module (WmiHost).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    public class PropertyData
    {
        private readonly ManagementBaseObject owner;

        internal PropertyData(ManagementBaseObject owner, string name)
        {
            this.owner = owner;
            Name = name;
        }

        public string Name { get; private set; }
        public object Value { get { return owner.values[Name]; } set { owner.values[Name] = value; } }
        /// <summary>
        /// The test looks at the current value, so an array property that holds null reports false,
        /// unlike WMI, which reads the declared CIM type.
        /// </summary>
        public bool IsArray { get { return Value is Array; } }
    }

    public class PropertyDataCollection : ICollection, IEnumerable
    {
        private readonly ManagementBaseObject owner;
        private readonly bool system;

        internal PropertyDataCollection(ManagementBaseObject owner, bool system)
        {
            this.owner = owner;
            this.system = system;
        }

        private IEnumerable<string> Names
        {
            get { return owner.values.Keys.Where(k => k.StartsWith("__", StringComparison.Ordinal) == system); }
        }

        public virtual PropertyData this[string propertyName]
        {
            get
            {
                // An unknown name is rejected only on an instance; on a class or a parameter
                // object it is added with a null value, unlike WMI, which throws NotFound for any
                // property the class does not define.
                if (!owner.values.ContainsKey(propertyName))
                {
                    if (!owner.open) throw new ManagementException(ManagementStatus.NotFound, "Not found");
                    owner.values[propertyName] = null;
                }
                return new PropertyData(owner, owner.values.Keys.First(k => string.Equals(k, propertyName, StringComparison.OrdinalIgnoreCase)));
            }
        }

        public int Count { get { return Names.Count(); } }
        public bool IsSynchronized { get { return false; } }
        public object SyncRoot { get { return this; } }
        public void CopyTo(Array array, int index) { foreach (PropertyData p in this) array.SetValue(p, index++); }
        public IEnumerator GetEnumerator() { return Names.ToList().Select(n => new PropertyData(owner, n)).GetEnumerator(); }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>True for classes and method parameters: any property name may be set.</summary>
        internal bool open;

        internal ManagementBaseObject(bool open)
        {
            this.open = open;
        }

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
            set { Properties[propertyName].Value = value; }
        }

        public virtual PropertyDataCollection Properties { get { return new PropertyDataCollection(this, false); } }
        public virtual PropertyDataCollection SystemProperties { get { return new PropertyDataCollection(this, true); } }

        public ManagementPath ClassPath
        {
            // Only the class name is filled in, unlike WMI, whose ClassPath also carries the
            // server and namespace.
            get { return new ManagementPath(values.TryGetValue("__CLASS", out object c) ? c as string : null); }
        }

        internal void Load(IDictionary<string, object> source)
        {
            values.Clear();
            foreach (var kv in source) values[kv.Key] = kv.Value;
        }

        public virtual void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private ManagementScope scope;

        public ManagementObject() : this(new ManagementScope(), new ManagementPath(), null) { }
        public ManagementObject(string path) : this(null, new ManagementPath(path), null) { }
        public ManagementObject(ManagementPath path) : this(null, path, null) { }
        public ManagementObject(string path, ObjectGetOptions options) : this(null, new ManagementPath(path), options) { }
        public ManagementObject(ManagementPath path, ObjectGetOptions options) : this(null, path, options) { }

        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(false)
        {
            Path = path ?? new ManagementPath();
            this.scope = scope;
            Options = options ?? new ObjectGetOptions();
        }

        internal ManagementObject(ManagementScope scope, IDictionary<string, object> properties) : this(scope, null, null)
        {
            Load(properties);
            Path = new ManagementPath(values.TryGetValue("__PATH", out object p) ? p as string : null);
        }

        public ManagementPath Path { get; set; }
        public ObjectGetOptions Options { get; set; }

        public ManagementScope Scope
        {
            get { return scope ?? new ManagementScope(string.IsNullOrEmpty(Path.NamespacePath) ? @"root\cimv2" : (string.IsNullOrEmpty(Path.Server) ? "" : @"\\" + Path.Server + @"\") + Path.NamespacePath); }
            set { scope = value; }
        }

        internal string Namespace { get { return string.IsNullOrEmpty(Path.NamespacePath) ? Scope.Namespace : Path.NamespacePath; } }

        /// <summary>The host's __PATH of this instance, looked up by its keys when it was not read yet.</summary>
        internal string HostPath
        {
            get
            {
                if (!values.ContainsKey("__PATH")) Get();
                return values["__PATH"] as string;
            }
        }

        public void Get()
        {
            Load(WmiHost.GetInstance(Namespace, Path.Path).values);
        }

        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            return new ManagementObjectCollection(WmiHost.GetRelated(Scope, Namespace, HostPath, relatedClass, null));
        }

        public ManagementObjectCollection GetRelated(string relatedClass, string relationshipClass, string relationshipQualifier,
            string relatedQualifier, string relatedRole, string thisRole, bool classDefinitionsOnly, EnumerationOptions options)
        {
            // Only the related and relationship classes reach the lookup; the qualifiers, roles,
            // classDefinitionsOnly and options are ignored, unlike WMI, which filters by them.
            return new ManagementObjectCollection(WmiHost.GetRelated(Scope, Namespace, HostPath, relatedClass, relationshipClass));
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // The method name is ignored and an empty object comes back, unlike WMI, which returns
            // the method's declared in-parameters and throws for an unknown method.
            return new ManagementBaseObject(true);
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            return WmiHost.InvokeMethod(Namespace, Path.IsClass ? Path.ClassName : HostPath, methodName, inParameters);
        }

        public override string ToString() { return Path.Path; }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass() : this(null, new ManagementPath(), null) { }
        public ManagementClass(string path) : this(null, new ManagementPath(path), null) { }
        public ManagementClass(ManagementPath path) : this(null, path, null) { }
        public ManagementClass(string path, ObjectGetOptions options) : this(null, new ManagementPath(path), options) { }
        public ManagementClass(ManagementPath path, ObjectGetOptions options) : this(null, path, options) { }

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(scope, path, options)
        {
            open = true;
            values["__CLASS"] = Path.ClassName;
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(WmiHost.GetInstances(Scope, Namespace, Path.ClassName));
        }

        public ManagementObject CreateInstance()
        {
            // The new instance accepts any property name, unlike WMI, whose spawned instance
            // carries only the class's declared properties.
            var instance = new ManagementObject(Scope, new ManagementPath(), null) { open = true };
            instance.values["__CLASS"] = Path.ClassName;
            return instance;
        }
    }

    public class ManagementObjectCollection : ICollection, IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(IEnumerable<ManagementBaseObject> items)
        {
            this.items = items.ToList();
        }

        public int Count { get { return items.Count; } }
        public bool IsSynchronized { get { return false; } }
        public object SyncRoot { get { return this; } }
        public void CopyTo(Array array, int index) { foreach (var o in items) array.SetValue(o, index++); }
        public void CopyTo(ManagementBaseObject[] objectCollection, int index) { CopyTo((Array)objectCollection, index); }
        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(items); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly List<ManagementBaseObject> items;
            private int index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> items) { this.items = items; }

            public ManagementBaseObject Current { get { return items[index]; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return ++index < items.Count; }
            public void Reset() { index = -1; }
            public void Dispose() { }
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher() : this(new ManagementScope(), new ObjectQuery()) { }
        public ManagementObjectSearcher(string queryString) : this(new ManagementScope(), new ObjectQuery(queryString)) { }
        public ManagementObjectSearcher(ObjectQuery query) : this(new ManagementScope(), query) { }
        public ManagementObjectSearcher(string scope, string queryString) : this(new ManagementScope(scope), new ObjectQuery(queryString)) { }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            Scope = scope ?? new ManagementScope();
            Query = query;
        }

        public ManagementScope Scope { get; set; }
        public ObjectQuery Query { get; set; }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(Wql.Run(Scope, Query.QueryString));
        }

        public void Dispose() { }
    }
}
