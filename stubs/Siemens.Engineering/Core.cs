// Stand-in for the TIA Portal Openness API (Siemens.Engineering.dll), which only exists on a
// Windows machine with TIA Portal installed. It is not the real API: one generic engineering
// object (attributes, children grouped under the property that holds them, services as children)
// and one generic composition carry every type, and the "running portal" is a plain XML state file
// (see StandinState) so that what one tia run changes, the next run sees.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Siemens.Engineering
{
    public interface IEngineeringServiceProvider
    {
        T GetService<T>() where T : class;
    }

    public interface IEngineeringObject : IEngineeringServiceProvider
    {
        IEngineeringObject Parent { get; }
        object GetAttribute(string name);
        void SetAttribute(string name, object value);
        IList<EngineeringAttributeInfo> GetAttributeInfos();
    }

    public interface IEngineeringInstance : IEngineeringObject { }

    public interface IEngineeringService { }

    public interface IEngineeringComposition : IEnumerable
    {
        int Count { get; }
    }

    public class EngineeringAttributeInfo
    {
        public string Name { get; internal set; }
        public EngineeringAttributeAccessMode AccessMode { get; internal set; }
        public override string ToString() { return Name; }
    }

    [Flags]
    public enum ExportOptions { None = 0, WithDefaults = 1, WithReadOnly = 2 }

    [Flags]
    public enum ImportOptions { None = 0, Override = 1 }

    [Flags]
    public enum EngineeringAttributeAccessMode { None = 0, Read = 1, Write = 2 }

    public class EngineeringException : Exception
    {
        public EngineeringException(string message) : base(message) { }
        public EngineeringException(string message, Exception inner) : base(message, inner) { }
    }

    public class EngineeringNotSupportedException : EngineeringException
    {
        public EngineeringNotSupportedException(string message) : base(message) { }
    }

    public class EngineeringTargetInvocationException : EngineeringException
    {
        public EngineeringTargetInvocationException(string message) : base(message) { }
    }

    /// <summary>The one base every stand-in object derives from.</summary>
    public class EngineeringObject : IEngineeringInstance, IEngineeringService
    {
        internal readonly Dictionary<string, object> Attributes = new Dictionary<string, object>(StringComparer.Ordinal);
        // Children grouped under the name of the property that holds them, in document order.
        internal readonly Dictionary<string, List<EngineeringObject>> Children = new Dictionary<string, List<EngineeringObject>>(StringComparer.Ordinal);
        // The document an object was seeded or imported with; Export writes it back.
        internal string Document;

        public IEngineeringObject Parent { get; internal set; }

        public virtual string Name { get { return Get<string>("Name"); } set { Attributes["Name"] = value; } }

        public object GetAttribute(string name)
        {
            object value;
            if (name == null || !Attributes.TryGetValue(name, out value))
                throw new EngineeringNotSupportedException("Attribute '" + name + "' is not supported by type '" + GetType().Name + "'.");
            return value;
        }

        public void SetAttribute(string name, object value)
        {
            if (name == null || !Attributes.ContainsKey(name))
                throw new EngineeringNotSupportedException("Attribute '" + name + "' is not supported by type '" + GetType().Name + "'.");
            Attributes[name] = value;
        }

        public IList<EngineeringAttributeInfo> GetAttributeInfos()
        {
            return Attributes.Keys.Select(k => new EngineeringAttributeInfo { Name = k, AccessMode = EngineeringAttributeAccessMode.Read | EngineeringAttributeAccessMode.Write }).ToList();
        }

        // A service is a child like any other: the first child of type T, in any group.
        public T GetService<T>() where T : class
        {
            return Children.Values.SelectMany(g => g).OfType<T>().FirstOrDefault();
        }

        public void Delete()
        {
            var owner = Parent as EngineeringObject;
            if (owner == null) return;
            foreach (var g in owner.Children.Values) g.Remove(this);
        }

        public override string ToString() { return Name ?? GetType().Name; }

        /// <summary>
        /// Writes the document the object was seeded or imported with; an object without one writes a
        /// minimal SimaticML document (its root object element and AttributeList).
        /// </summary>
        public void Export(FileInfo path, ExportOptions options)
        {
            if (path.Exists) throw new EngineeringTargetInvocationException("Error when calling method 'Export' of type '" + GetType().FullName + "'. The file '" + path.FullName + "' already exists.");
            if (path.Directory != null) path.Directory.Create();
            File.WriteAllText(path.FullName, Document ?? SimaticML(this).ToString());
        }

        /// <summary>The SimaticML element name of a type: its full name without "Siemens.Engineering.".</summary>
        internal static string XmlName(Type t)
        {
            return t.FullName.StartsWith("Siemens.Engineering.") ? t.FullName.Substring("Siemens.Engineering.".Length) : t.FullName;
        }

        internal static XDocument SimaticML(EngineeringObject o)
        {
            return new XDocument(new XElement("Document",
                new XElement("Engineering", new XAttribute("version", "V21")),
                new XElement(XmlName(o.GetType()), new XAttribute("ID", "0"),
                    new XElement("AttributeList", o.Attributes.Where(a => a.Value != null).Select(a => new XElement(a.Key, StandinState.Text(a.Value)))))));
        }

        // --- helpers for the typed one-line wrappers ---

        internal T Get<T>(string name)
        {
            object v;
            if (!Attributes.TryGetValue(name, out v) || v == null) return default(T);
            return (T)Convert(v, typeof(T));
        }

        internal void Set(string name, object value) { Attributes[name] = value; }

        internal List<EngineeringObject> Group(string name)
        {
            List<EngineeringObject> g;
            if (!Children.TryGetValue(name, out g)) Children[name] = g = new List<EngineeringObject>();
            return g;
        }

        internal T Child<T>(string group) where T : EngineeringObject
        {
            return Group(group).OfType<T>().FirstOrDefault();
        }

        internal C Composition<C>(string group) where C : EngineeringComposition, new()
        {
            var c = new C();
            c.Owner = this;
            c.GroupName = group;
            return c;
        }

        internal T Add<T>(string group, T child) where T : EngineeringObject
        {
            child.Parent = this;
            Group(group).Add(child);
            return child;
        }

        internal static object Convert(object v, Type t)
        {
            if (v == null || t.IsInstanceOfType(v)) return v;
            var u = Nullable.GetUnderlyingType(t) ?? t;
            var s = v as string ?? System.Convert.ToString(v, CultureInfo.InvariantCulture);
            if (u == typeof(string)) return s;
            if (u.IsEnum) return Enum.Parse(u, s, true);
            if (u == typeof(TimeSpan)) return TimeSpan.Parse(s, CultureInfo.InvariantCulture);
            if (u == typeof(DateTime)) return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (u == typeof(Guid)) return Guid.Parse(s);
            return System.Convert.ChangeType(s, u, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The one composition: the children of one group of its owner.</summary>
    public class EngineeringComposition : IEngineeringComposition
    {
        internal EngineeringObject Owner;
        internal string GroupName;
        internal List<EngineeringObject> Items { get { return Owner.Group(GroupName); } }
        public int Count { get { return Items.Count; } }
        public IEngineeringObject Parent { get { return Owner; } }
        IEnumerator IEnumerable.GetEnumerator() { return Items.ToList().GetEnumerator(); }
    }

    public class EngineeringComposition<T> : EngineeringComposition, IEnumerable<T> where T : EngineeringObject, new()
    {
        public T this[int index] { get { return Items.OfType<T>().ElementAt(index); } }
        public IEnumerator<T> GetEnumerator() { return Items.OfType<T>().ToList().GetEnumerator(); }

        public T Find(string name)
        {
            return Items.OfType<T>().FirstOrDefault(x => x.Name == name);
        }

        /// <summary>
        /// Reads the root object element of a SimaticML document and its Name, creates the object (or
        /// replaces a same-named one with Override) and keeps the document for its next export.
        /// </summary>
        public IList<T> Import(FileInfo path, ImportOptions options)
        {
            string method = "Error when calling method 'Import' of type '" + GetType().FullName + "'. ";
            XDocument doc;
            try { doc = XDocument.Load(path.FullName, LoadOptions.SetLineInfo); }
            catch (XmlException ex) { throw new EngineeringTargetInvocationException(method + ex.Message + " at line number " + ex.LineNumber + " at line position " + ex.LinePosition); }
            XElement root = doc.Root == null ? null : doc.Root.Elements().FirstOrDefault(e => e.Name.LocalName != "Engineering" && e.Name.LocalName != "DocumentInfo");
            if (root == null) throw new EngineeringTargetInvocationException(method + "The document holds no object.");
            Type type = typeof(T).Assembly.GetType("Siemens.Engineering." + root.Name.LocalName) ?? typeof(T);
            if (!typeof(T).IsAssignableFrom(type))
                throw new EngineeringTargetInvocationException(method + "'" + root.Name.LocalName + "' cannot be imported here.");
            string name = (string)root.Element("AttributeList")?.Element("Name");
            if (string.IsNullOrEmpty(name)) throw new EngineeringTargetInvocationException(method + "The object has no Name.");
            T existing = Find(name);
            if (existing != null)
            {
                if ((options & ImportOptions.Override) == 0)
                    throw new EngineeringTargetInvocationException(method + "An object named '" + name + "' already exists.");
                existing.Delete();
            }
            var made = (T)Activator.CreateInstance(type, true);
            foreach (var a in root.Element("AttributeList").Elements().Where(e => !e.HasElements))
                made.Attributes[a.Name.LocalName] = StandinState.Infer(a.Value);
            made.Document = File.ReadAllText(path.FullName);
            return new List<T> { Owner.Add(GroupName, made) };
        }

        public T Create(string name)
        {
            var made = new T();
            made.Name = name;
            return Owner.Add(GroupName, made);
        }
    }
}
