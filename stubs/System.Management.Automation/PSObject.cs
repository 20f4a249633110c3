// Stand-in for PowerShell's PSObject and its property collection (System.Management.Automation):
// objects that come back from the pwsh process with their properties as note properties.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace System.Management.Automation
{
    public class PSObject
    {
        private readonly object baseObject;
        private readonly string text;

        public PSObject() : this(null) { }

        /// <summary>
        /// A null object is accepted and leaves no base object, where PowerShell's constructor
        /// throws ArgumentNullException.
        /// </summary>
        public PSObject(object obj)
        {
            baseObject = obj;
            // Properties, Members and TypeNames start empty, unlike PowerShell, which shows the
            // base object's .NET properties and type names through them.
            Properties = new PSMemberInfoCollection<PSPropertyInfo>();
            Members = new PSMemberInfoCollection<PSMemberInfo>();
            TypeNames = new Collection<string>();
        }

        internal PSObject(IEnumerable<string> typeNames, string text) : this(null)
        {
            this.text = text;
            foreach (string n in typeNames) TypeNames.Add(n);
        }

        internal void AddProperty(string name, object value)
        {
            var p = new PSNoteProperty(name, value);
            Properties.Add(p);
            Members.Add(p);
        }

        public object BaseObject { get { return baseObject ?? this; } }
        public object ImmediateBaseObject { get { return BaseObject; } }
        public PSMemberInfoCollection<PSPropertyInfo> Properties { get; private set; }
        public PSMemberInfoCollection<PSMemberInfo> Members { get; private set; }
        public Collection<string> TypeNames { get; private set; }

        public static PSObject AsPSObject(object obj)
        {
            return obj as PSObject ?? new PSObject(obj);
        }

        public override string ToString()
        {
            if (baseObject != null) return baseObject.ToString();
            return text ?? string.Empty;
        }
    }

    public abstract class PSMemberInfo
    {
        public string Name { get; protected set; }
        public abstract object Value { get; set; }
        public abstract string TypeNameOfValue { get; }
        public override string ToString() { return Name + "=" + Value; }
    }

    public abstract class PSPropertyInfo : PSMemberInfo
    {
        public bool IsGettable { get { return true; } }
        public bool IsSettable { get { return true; } }
    }

    public class PSNoteProperty : PSPropertyInfo
    {
        private object value;

        public PSNoteProperty(string name, object value)
        {
            Name = name;
            this.value = value;
        }

        public override object Value { get { return value; } set { this.value = value; } }
        public override string TypeNameOfValue { get { return value == null ? "System.Object" : value.GetType().FullName; } }
    }

    /// <summary>Members by name, case-insensitive; a missing name gives null.</summary>
    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSMemberInfo
    {
        private readonly List<T> items = new List<T>();

        public T this[string name]
        {
            get { return items.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public void Add(T member)
        {
            // A member with the same name is replaced, where PowerShell's collection throws
            // because that name already exists.
            items.RemoveAll(m => string.Equals(m.Name, member.Name, StringComparison.OrdinalIgnoreCase));
            items.Add(member);
        }

        public void Remove(string name)
        {
            items.RemoveAll(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
