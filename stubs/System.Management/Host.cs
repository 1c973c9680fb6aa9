// Stand-in for Windows WMI with Hyper-V's virtualization provider: the host's state. It is not a
// rebuild of Hyper-V; it keeps the instances that VPScmd's calls read and change, in one XML file
// named by HYPERV_STANDIN (default hyperv-standin.xml in the working directory), read at each call
// and written after each change. A missing file is a fresh host.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    internal static class Host
    {
        static string StateFile
        {
            get { return Environment.GetEnvironmentVariable("HYPERV_STANDIN") ?? "hyperv-standin.xml"; }
        }

        internal static List<ManagementBaseObject> Load()
        {
            if (!File.Exists(StateFile))
            {
                // The fresh host is written at once, so that its generated names hold.
                Save(FreshHost());
            }
            return XDocument.Load(StateFile).Root.Elements("INSTANCE").Select(FromXml).ToList();
        }

        internal static void Save(List<ManagementBaseObject> all)
        {
            new XDocument(new XElement("HYPERV", all.Select(ToXml))).Save(StateFile);
        }

        /// <summary>An instance of the class with the given name and value pairs; the CIM type
        /// follows each value (a null is a string).</summary>
        internal static ManagementBaseObject New(string className, params object[] pairs)
        {
            ManagementBaseObject o = new ManagementBaseObject(className);
            for (int i = 0; i < pairs.Length; i += 2)
            {
                o.SetPropertyValue((string)pairs[i], pairs[i + 1]);
            }
            return o;
        }

        internal static string NewId() { return Guid.NewGuid().ToString().ToUpperInvariant(); }

        static List<ManagementBaseObject> FreshHost()
        {
            List<ManagementBaseObject> all = new List<ManagementBaseObject>
            {
                New("Msvm_ComputerSystem", "Name", Environment.MachineName, "ElementName", Environment.MachineName,
                    "Description", "Microsoft Hosting Computer System", "EnabledState", (ushort)2),
                New("Msvm_VirtualSystemManagementService", "Name", "vmms"),
                New("Msvm_VirtualSwitchManagementService", "Name", "nvspwmi"),
                New("Msvm_ImageManagementService", "Name", "vhdsvc"),
                New("Msvm_VirtualSwitch", "Name", NewId(), "ElementName", "x"),
            };
            string[][] pools =
            {
                new[] { "10", "Microsoft Synthetic Ethernet Port", "Msvm_SyntheticEthernetPortSettingData" },
                new[] { "22", "Microsoft Synthetic Disk Drive", "Msvm_ResourceAllocationSettingData" },
                new[] { "21", "Microsoft Virtual Hard Disk", "Msvm_ResourceAllocationSettingData" },
                new[] { "16", "Microsoft Synthetic DVD Drive", "Msvm_ResourceAllocationSettingData" },
                new[] { "21", "Microsoft Virtual CD/DVD Disk", "Msvm_ResourceAllocationSettingData" },
            };
            foreach (string[] pool in pools)
            {
                ushort type = ushort.Parse(pool[0]);
                ManagementBaseObject resourcePool = New("Msvm_ResourcePool", "InstanceID", "Microsoft:Pool\\" + pool[1],
                    "ResourceType", type, "ResourceSubType", pool[1], "Primordial", true);
                ManagementBaseObject capabilities = New("Msvm_AllocationCapabilities", "InstanceID", "Microsoft:Capabilities\\" + pool[1],
                    "ResourceType", type, "ResourceSubType", pool[1]);
                ManagementBaseObject setting = New(pool[2], "InstanceID", "Microsoft:Definition\\" + pool[1] + "\\Default",
                    "ElementName", pool[1], "ResourceType", type, "ResourceSubType", pool[1],
                    "Address", null, "Parent", null, "Connection", new string[0]);
                if (type == 10)
                {
                    setting.SetPropertyValue("StaticMacAddress", false);
                    setting.SetPropertyValue("VirtualSystemIdentifiers", new string[0]);
                }
                all.Add(resourcePool);
                all.Add(capabilities);
                all.Add(setting);
                all.Add(Association("Msvm_ElementCapabilities", "ManagedElement", resourcePool, "Capabilities", capabilities));
                ManagementBaseObject defines = Association("Msvm_SettingsDefineCapabilities", "GroupComponent", capabilities, "PartComponent", setting);
                defines.SetPropertyValue("ValueRole", (ushort)0);
                all.Add(defines);
            }
            return all;
        }

        /// <summary>An association whose two references point at the two instances.</summary>
        internal static ManagementBaseObject Association(string className, string role1, ManagementBaseObject end1, string role2, ManagementBaseObject end2)
        {
            ManagementBaseObject o = new ManagementBaseObject(className);
            o.props.list.Add(new PropertyData(role1, "ref", false, PathOf(end1)));
            o.props.list.Add(new PropertyData(role2, "ref", false, PathOf(end2)));
            return o;
        }

        // ---- paths ----

        static string Key(ManagementBaseObject o)
        {
            foreach (string key in new[] { "InstanceID", "DeviceID", "Name" })
            {
                if (o.props.Find(key) != null) return key;
            }
            throw new InvalidOperationException(o.ClassName + " has no key");
        }

        static string Escape(object value) { return value.ToString().Replace("\\", "\\\\").Replace("\"", "\\\""); }

        /// <summary>The __PATH: \\HOST\root\virtualization:Class.Key="value", or the references of an
        /// association in name order.</summary>
        internal static string PathOf(ManagementBaseObject o)
        {
            // Paths in this stub always name the local machine and root\virtualization, whatever
            // the scope, and use the first of InstanceID, DeviceID and Name as the single key.
            // Real WMI paths name the server and namespace where the instance lives and list every
            // key property that its class defines.
            IEnumerable<PropertyData> keys = o.props.list.Where(p => p.Type == "ref").OrderBy(p => p.Name, StringComparer.Ordinal).ToList();
            if (!keys.Any()) keys = new[] { o.props.Find(Key(o)) };
            return @"\\" + Environment.MachineName + @"\root\virtualization:" + o.ClassName + "."
                + string.Join(",", keys.Select(k => k.Name + "=\"" + Escape(k.Value) + "\""));
        }

        static string Relative(string path)
        {
            return path.StartsWith(@"\\") || path.StartsWith("root", StringComparison.OrdinalIgnoreCase) ? path.Substring(path.IndexOf(':') + 1) : path;
        }

        internal static bool SamePath(string a, string b)
        {
            return a != null && b != null && string.Equals(Relative(a), Relative(b), StringComparison.OrdinalIgnoreCase);
        }

        internal static ManagementBaseObject Find(List<ManagementBaseObject> all, string path)
        {
            return path == null ? null : all.FirstOrDefault(o => SamePath(PathOf(o), path));
        }

        internal static bool IsClass(ManagementBaseObject o, string className)
        {
            return string.Equals(o.ClassName, className, StringComparison.OrdinalIgnoreCase);
        }

        internal static IEnumerable<string> Refs(ManagementBaseObject o)
        {
            return o.props.list.Where(p => p.Type == "ref").Select(p => (string)p.Value);
        }

        /// <summary>The associations (of the class, when given) that point at the path.</summary>
        internal static IEnumerable<ManagementBaseObject> Associations(List<ManagementBaseObject> all, string path, string className)
        {
            return all.Where(o => (className == null || IsClass(o, className)) && Refs(o).Any(r => SamePath(r, path))).ToList();
        }

        // ---- WQL: select * from Class [where p = 'v' | p like 'pat' | p = 21 [and ...]] ----

        static readonly Regex Select = new Regex(@"^\s*select\s+\*\s+from\s+(\w+)(?:\s+where\s+(.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// LIKE here supports only % and _. A [ or ^ is matched literally, unlike WQL, where [ ]
        /// denotes a set of characters.
        /// </summary>
        static readonly Regex Condition = new Regex(@"(\w+)\s*(=|like)\s*(?:'((?:[^'\\]|\\.)*)'|([^\s']+))", RegexOptions.IgnoreCase);

        /// <summary>
        /// This stub accepts only "select * from Class" with = or like conditions; any other form
        /// throws ArgumentException, while WMI also accepts property lists and other operators.
        /// Every condition found is applied as AND, so a query joined with OR is narrowed here,
        /// whereas WMI would widen it. Values are compared as text and without regard to case, so p
        /// = 21 matches a stored "21".
        /// </summary>
        internal static List<ManagementBaseObject> Query(List<ManagementBaseObject> all, string wql)
        {
            Match select = Select.Match(wql);
            if (!select.Success) throw new ArgumentException("Invalid query: " + wql);
            IEnumerable<ManagementBaseObject> found = all.Where(o => IsClass(o, select.Groups[1].Value));
            foreach (Match condition in Condition.Matches(select.Groups[2].Value))
            {
                string name = condition.Groups[1].Value;
                string literal = condition.Groups[3].Success ? Regex.Replace(condition.Groups[3].Value, @"\\(.)", "$1") : condition.Groups[4].Value;
                string pattern = condition.Groups[2].Value.ToLowerInvariant() == "like"
                    ? "^" + string.Concat(literal.Select(c => c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()))) + "$"
                    : "^" + Regex.Escape(literal) + "$";
                found = found.Where(o =>
                {
                    PropertyData property = o.props.Find(name);
                    return property != null && property.Value != null
                        && Regex.IsMatch(Text(property.Value), pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                }).ToList();
            }
            return found.ToList();
        }

        // ---- values and CIM-XML ----

        static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>
        {
            { "string", typeof(string) }, { "datetime", typeof(string) }, { "ref", typeof(string) },
            { "boolean", typeof(bool) }, { "uint8", typeof(byte) }, { "uint16", typeof(ushort) },
            { "uint32", typeof(uint) }, { "uint64", typeof(ulong) }, { "sint16", typeof(short) },
            { "sint32", typeof(int) }, { "sint64", typeof(long) }, { "object", typeof(object) },
        };

        internal static string TypeOf(object value)
        {
            Type type = value is Array ? value.GetType().GetElementType() : value?.GetType();
            if (type == null || type == typeof(Guid)) return "string";
            if (typeof(ManagementBaseObject).IsAssignableFrom(type)) return "object";
            return Types.FirstOrDefault(t => t.Value == type).Key ?? "string";
        }

        /// <summary>Converts a value to the CIM type of the property that it is set on.</summary>
        internal static object Convert(object value, string type, ref bool isArray)
        {
            if (value == null) return null;
            if (Types[type] == typeof(object))
            {
                isArray = value is Array;
                return value;
            }
            if (value is Array array)
            {
                isArray = true;
                Array converted = Array.CreateInstance(Types[type], array.Length);
                for (int i = 0; i < array.Length; i++) converted.SetValue(Scalar(array.GetValue(i), type), i);
                return converted;
            }
            return Scalar(value, type);
        }

        static object Scalar(object value, string type)
        {
            if (value == null || Types[type] == typeof(object)) return value;
            if (Types[type] == typeof(string)) return value is ManagementObject o ? o.Path.Path : Text(value);
            return System.Convert.ChangeType(value is string s && Types[type] == typeof(bool) ? s.ToLowerInvariant() : value, Types[type], CultureInfo.InvariantCulture);
        }

        internal static string Text(object value)
        {
            return value is bool b ? (b ? "true" : "false") : System.Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static ManagementBaseObject Copy(ManagementBaseObject o)
        {
            ManagementBaseObject copy = new ManagementBaseObject(o.ClassName);
            copy.props.list.AddRange(o.props.list.Select(p => new PropertyData(p.Name, p.Type, p.IsArray, p.value is Array a ? a.Clone() : p.value)));
            return copy;
        }

        internal static XElement ToXml(ManagementBaseObject o)
        {
            PropertyDataCollection properties = o.Properties;
            return new XElement("INSTANCE", new XAttribute("CLASSNAME", o.ClassName),
                properties.list.Select(p => new XElement(p.IsArray ? "PROPERTY.ARRAY" : "PROPERTY",
                    new XAttribute("NAME", p.Name), new XAttribute("TYPE", p.Type),
                    p.value == null ? null
                    : p.IsArray ? new XElement("VALUE.ARRAY", ((Array)p.value).Cast<object>().Select(v => new XElement("VALUE", Text(v))))
                    : (object)new XElement("VALUE", Text(p.value)))));
        }

        internal static ManagementBaseObject FromXml(XElement instance)
        {
            ManagementBaseObject o = new ManagementBaseObject((string)instance.Attribute("CLASSNAME"));
            foreach (XElement p in instance.Elements().Where(e => e.Name.LocalName.StartsWith("PROPERTY")))
            {
                string type = (string)p.Attribute("TYPE") ?? "string";
                bool isArray = p.Name.LocalName == "PROPERTY.ARRAY";
                object value = isArray
                    ? p.Element("VALUE.ARRAY")?.Elements("VALUE").Select(v => v.Value).ToArray()
                    : (object)p.Element("VALUE")?.Value;
                o.props.list.Add(new PropertyData((string)p.Attribute("NAME"), type, isArray, Convert(value, type, ref isArray)));
            }
            return o;
        }
    }
}
