// Stand-in for Windows WMI (System.Management) with Hyper-V's virtualization provider, so that
// VPScmd runs off Windows. These are only the types and members VPScmd calls; the host behind
// them lives in Host.cs and HyperV.cs.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// Imitates the System.Management client types over the instances that Host stores. Queries,
    /// GetRelated and GetRelationships load the stored list and wrap what they find as
    /// ManagementObjects, and InvokeMethod passes the call to HyperV.Invoke. An object made from a
    /// path reads its properties on first use or on Get.
    /// </summary>
    public enum TextFormat { Mof = 0, CimDtd20 = 1, WmiDtd20 = 2 }

    public class ConnectionOptions { }
    public class ObjectGetOptions { }
    public class InvokeMethodOptions { }

    public class ManagementScope
    {
        public ManagementScope(string path) : this(path, null) { }
        public ManagementScope(string path, ConnectionOptions options) { }
        // Every server and namespace reaches the one state of Host.
        public void Connect() { }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query) { QueryString = query; }
        public string QueryString { get; }
    }

    public class ManagementPath
    {
        public ManagementPath() { }
        public ManagementPath(string path) { Path = path; }
        public string Path { get; set; }
        public string NamespacePath
        {
            get
            {
                string path = Path.StartsWith(@"\\") ? Path.Substring(Path.IndexOf('\\', 2) + 1) : Path;
                return path.Contains(":") ? path.Substring(0, path.IndexOf(':')) : "";
            }
        }
        public override string ToString() { return Path; }
    }

    public class PropertyData
    {
        internal string Type;   // CIM type: string, boolean, uint8..uint64, sint8..sint64, datetime, ref, object
        internal bool IsArray;
        internal object value;
        internal PropertyData(string name, string type, bool isArray, object value)
        {
            Name = name; Type = type; IsArray = isArray; this.value = value;
        }
        public string Name { get; }
        public object Value { get { return value; } set { this.value = Host.Convert(value, Type, ref IsArray); } }
    }

    public class PropertyDataCollection : IEnumerable
    {
        internal readonly List<PropertyData> list = new List<PropertyData>();
        internal PropertyData Find(string name)
        {
            return list.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }
        public IEnumerator GetEnumerator() { return list.GetEnumerator(); }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal string ClassName;
        internal PropertyDataCollection props = new PropertyDataCollection();

        internal ManagementBaseObject(string className) { ClassName = className; }

        public virtual PropertyDataCollection Properties { get { return props; } }

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
            set { SetPropertyValue(propertyName, value); }
        }

        public object GetPropertyValue(string propertyName)
        {
            if (string.Equals(propertyName, "__CLASS", StringComparison.OrdinalIgnoreCase)) return ClassName;
            if (string.Equals(propertyName, "__PATH", StringComparison.OrdinalIgnoreCase)) return (this as ManagementObject)?.Path.Path;
            PropertyData property = Properties.Find(propertyName);
            // A property the instance lacks reads as null here, whereas System.Management throws a
            // ManagementException.
            return property == null ? null : property.Value;
        }

        public void SetPropertyValue(string propertyName, object propertyValue)
        {
            PropertyData property = Properties.Find(propertyName);
            if (property == null)
            {
                // A property that the instance lacks is added with the type of its value.
                property = new PropertyData(propertyName, Host.TypeOf(propertyValue), propertyValue is Array, null);
                props.list.Add(property);
            }
            property.Value = propertyValue;
        }

        /// <summary>CIM-XML of the instance; both DTD 2.0 formats give the same text here.</summary>
        public string GetText(TextFormat format)
        {
            return Host.ToXml(this).ToString(Xml.Linq.SaveOptions.DisableFormatting);
        }

        public virtual void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private ManagementPath path;
        private bool bound;

        internal ManagementObject(ManagementBaseObject stored) : base(stored.ClassName)
        {
            props = Host.Copy(stored).props;
            path = new ManagementPath(Host.PathOf(stored));
            bound = true;
        }

        /// <summary>A new instance of the class, not stored, as CreateInstance gives.</summary>
        internal ManagementObject(string className, ManagementPath path) : base(className)
        {
            this.path = path;
            bound = true;
        }

        public ManagementObject(string path) : this(null, new ManagementPath(path), null) { }

        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(null)
        {
            this.path = path;
        }

        public ManagementPath Path { get { return path; } }

        public override PropertyDataCollection Properties
        {
            get
            {
                if (!bound) Get();
                return props;
            }
        }

        /// <summary>Binds to the stored instance that the path names, reading it anew.</summary>
        public void Get()
        {
            ManagementBaseObject stored = Host.Find(Host.Load(), path.Path);
            if (stored == null) throw new ArgumentException("Not found: " + path.Path);
            ClassName = stored.ClassName;
            props = Host.Copy(stored).props;
            bound = true;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // The parameters start empty and take any name that is set into them; in
            // System.Management they hold the method's declared in-parameters, and an unknown name
            // throws.
            return new ManagementBaseObject("__PARAMETERS");
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            return HyperV.Invoke(this, methodName, inParameters);
        }

        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            List<ManagementBaseObject> all = Host.Load();
            return new ManagementObjectCollection(Host.Associations(all, path.Path, null)
                .SelectMany(a => Host.Refs(a).Where(r => !Host.SamePath(r, path.Path)))
                .Select(r => Host.Find(all, r))
                .Where(o => o != null && (relatedClass == null || Host.IsClass(o, relatedClass))));
        }

        public ManagementObjectCollection GetRelationships(string relationshipClass)
        {
            return new ManagementObjectCollection(Host.Associations(Host.Load(), path.Path, relationshipClass));
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) : base(null, new ManagementPath(path), null) { }
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(scope, path, options) { }

        public ManagementScope Scope { get; set; }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectSearcher(Scope, new ObjectQuery("select * from " + Path.Path)).Get();
        }

        public ManagementObject CreateInstance()
        {
            return new ManagementObject(Path.Path, new ManagementPath());
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ObjectQuery query;
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { this.query = query; }
        public ManagementObjectCollection Get() { return new ManagementObjectCollection(Host.Query(Host.Load(), query.QueryString)); }
        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;
        internal ManagementObjectCollection(IEnumerable<ManagementBaseObject> stored)
        {
            objects = stored.Select(o => new ManagementObject(o)).ToList();
        }
        public int Count { get { return objects.Count; } }
        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(objects); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly List<ManagementObject> objects;
            private int index = -1;
            internal ManagementObjectEnumerator(List<ManagementObject> objects) { this.objects = objects; }
            public ManagementBaseObject Current { get { return objects[index]; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return ++index < objects.Count; }
            public void Reset() { index = -1; }
            public void Dispose() { }
        }
    }
}
