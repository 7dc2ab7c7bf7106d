// Stand-in for the TIA Portal Openness API: the portal, its process and the project.
// The running portal is the state file StandinState names; see Core.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Siemens.Engineering.HW;

namespace Siemens.Engineering
{
    public enum TiaPortalMode { WithUserInterface, WithoutUserInterface }
    public enum TiaPortalAccessLevel { None, Published, Modify, Full }

    public partial class TiaPortal : EngineeringObject, IDisposable
    {
        internal string StateFile;

        public TiaPortal() { }
        /// <summary>
        /// The real constructor starts a TIA Portal instance, with or without its user interface.
        /// This one always throws, so a portal can only be reached through GetProcesses and Attach.
        /// </summary>
        public TiaPortal(TiaPortalMode mode) { throw new EngineeringException("The stand-in portal cannot be started; write a state file and point TIA_STANDIN at it."); }

        public ProjectComposition Projects { get { return Composition<ProjectComposition>("Projects"); } }
        public Multiuser.LocalSessionComposition LocalSessions { get { return Composition<Multiuser.LocalSessionComposition>("LocalSessions"); } }

        // One process while the state file exists, none otherwise.
        public static IList<TiaPortalProcess> GetProcesses()
        {
            string file = StandinState.FileName;
            // The real method lists every TIA Portal process running on the machine. Here the list
            // holds at most one process, and its attributes are copied from the state file as it
            // reads at this call.
            if (!File.Exists(file)) return new List<TiaPortalProcess>();
            return new List<TiaPortalProcess> { new TiaPortalProcess(StandinState.Load(file)) };
        }

        // Disposing the attached portal writes the state back, as a real portal keeps its changes.
        public void Dispose()
        {
            if (StateFile != null) StandinState.Save(this, StateFile);
            StateFile = null;
        }
    }

    public class TiaPortalProcess : EngineeringObject
    {
        readonly TiaPortal seen;

        public TiaPortalProcess() { }
        internal TiaPortalProcess(TiaPortal state)
        {
            seen = state;
            foreach (var kv in state.Attributes) Attributes[kv.Key] = kv.Value;
        }

        public int Id { get { return Get<int>("Id"); } }
        public FileInfo Path { get { var p = Get<string>("Path"); return p == null ? null : new FileInfo(p); } }
        public FileInfo ProjectPath
        {
            get
            {
                var project = seen == null ? null : seen.Projects.FirstOrDefault();
                return project == null ? null : project.Path;
            }
        }
        public TiaPortalMode Mode { get { return Get<TiaPortalMode>("Mode"); } }
        public DateTime AcquisitionTime { get { return Get<DateTime>("AcquisitionTime"); } }
        public IEnumerable<TiaPortalSession> AttachedSessions { get { return seen == null ? new List<TiaPortalSession>() : seen.Group("AttachedSessions").OfType<TiaPortalSession>(); } }
        public IEnumerable<TiaPortalProduct> InstalledSoftware { get { return seen == null ? new List<TiaPortalProduct>() : seen.Group("InstalledSoftware").OfType<TiaPortalProduct>(); } }

        public TiaPortal Attach()
        {
            // The real Attach connects to the process it is called on. This one reads whatever
            // file StandinState names at the time of the call, not the snapshot this process was
            // built from, and each call gives a new, separate portal object.
            var portal = StandinState.Load(StandinState.FileName);
            portal.StateFile = StandinState.FileName;
            return portal;
        }
    }

    public class TiaPortalSession : EngineeringObject
    {
        public Guid Id { get { return Get<Guid>("Id"); } }
        public int ProcessId { get { return Get<int>("ProcessId"); } }
        public FileInfo ProcessPath { get { var p = Get<string>("ProcessPath"); return p == null ? null : new FileInfo(p); } }
        public Version Version { get { var v = Get<string>("Version"); return v == null ? null : new Version(v); } }
        public TiaPortalAccessLevel AccessLevel { get { return Get<TiaPortalAccessLevel>("AccessLevel"); } }
        public bool TrustAuthority { get { return Get<bool>("TrustAuthority"); } }
        public DateTime AttachTime { get { return Get<DateTime>("AttachTime"); } }
        public bool IsActive { get { return Get<bool>("IsActive"); } }
    }

    public class TiaPortalProduct : EngineeringObject
    {
        public string Version { get { return Get<string>("Version"); } }
        public IEnumerable<TiaPortalProduct> Options { get { return Group("Options").OfType<TiaPortalProduct>(); } }
    }

    public class ProjectComposition : EngineeringComposition<Project> { }

    public partial class Project : EngineeringObject
    {
        public FileInfo Path { get { var p = Get<string>("Path"); return p == null ? null : new FileInfo(p); } }
        public DeviceComposition Devices { get { return Composition<DeviceComposition>("Devices"); } }
        public DeviceUserGroupComposition DeviceGroups { get { return Composition<DeviceUserGroupComposition>("DeviceGroups"); } }
        /// <summary>
        /// As with the PLC system groups, reading this when the state file has none adds a group
        /// named "Ungrouped devices", and the next save writes it out. In the real API the group
        /// always exists, and reading it adds nothing.
        /// </summary>
        public DeviceSystemGroup UngroupedDevicesGroup { get { return Child<DeviceSystemGroup>("UngroupedDevicesGroup") ?? Add("UngroupedDevicesGroup", new DeviceSystemGroup { Name = "Ungrouped devices" }); } }
    }

    /// <summary>
    /// The state file of the stand-in portal: an element per object (its type's name), XML attributes
    /// for its attributes, child elements grouped under the property that holds them.
    /// </summary>
    public static class StandinState
    {
        public static string FileName
        {
            get
            {
                return Environment.GetEnvironmentVariable("TIA_STANDIN") is string named && named.Length > 0 ? named
                    : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "tia-standin.xml");
            }
        }

        static Dictionary<string, Type> types;

        static Type TypeOf(string element)
        {
            if (types == null)
            {
                types = new Dictionary<string, Type>(StringComparer.Ordinal);
                foreach (var t in typeof(EngineeringObject).Assembly.GetTypes().Where(t => typeof(EngineeringObject).IsAssignableFrom(t) && !t.IsAbstract && !t.IsGenericTypeDefinition))
                {
                    types[t.FullName] = t;
                    if (!types.ContainsKey(t.Name)) types[t.Name] = t;
                }
            }
            Type found;
            if (!types.TryGetValue(element, out found))
                throw new EngineeringException("Stand-in state: no type '" + element + "' in the stand-in API.");
            return found;
        }

        public static TiaPortal Load(string file)
        {
            var root = XDocument.Load(file).Root;
            var portal = Read(root) as TiaPortal;
            if (portal == null) throw new EngineeringException("Stand-in state '" + file + "': the root element must be TiaPortal.");
            return portal;
        }

        public static EngineeringObject Read(XElement e)
        {
            var o = (EngineeringObject)Activator.CreateInstance(TypeOf(e.Name.LocalName), true);
            foreach (var a in e.Attributes().Where(a => !a.IsNamespaceDeclaration))
                o.Attributes[a.Name.LocalName] = a.Name.Namespace == Verbatim ? a.Value : Infer(a.Value);
            foreach (var group in e.Elements())
            {
                if (group.Name.LocalName == "Document") { o.Document = group.Value; continue; }
                var list = o.Group(group.Name.LocalName);
                foreach (var child in group.Elements())
                {
                    var c = Read(child);
                    c.Parent = o;
                    list.Add(c);
                }
            }
            return o;
        }

        // Text that must stay text where it reads as a bool or a number ("1234" as a user name) is
        // written in this namespace (text:UserName="1234").
        static readonly XNamespace Verbatim = "urn:tia-standin:text";

        // Plain text in the file becomes a bool or a number where it reads as one.
        internal static object Infer(string text)
        {
            int i;
            if (text == "true") return true;
            if (text == "false") return false;
            if (int.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out i) && i.ToString(System.Globalization.CultureInfo.InvariantCulture) == text) return i;
            return text;
        }

        public static void Save(TiaPortal portal, string file)
        {
            var root = Write(portal);
            root.SetAttributeValue(XNamespace.Xmlns + "text", Verbatim.NamespaceName);
            new XDocument(root).Save(file);
        }

        public static XElement Write(EngineeringObject o)
        {
            var t = o.GetType();
            var e = new XElement(TypeOf(t.Name) == t ? t.Name : t.FullName);
            foreach (var kv in o.Attributes)
                if (kv.Value != null) e.SetAttributeValue(kv.Value is string s && !(Infer(s) is string) ? Verbatim + kv.Key : kv.Key, Text(kv.Value));
            if (o.Document != null) e.Add(new XElement("Document", o.Document));
            foreach (var g in o.Children)
                if (g.Value.Count > 0) e.Add(new XElement(g.Key, g.Value.Select(Write)));
            return e;
        }

        internal static string Text(object v)
        {
            if (v is bool) return (bool)v ? "true" : "false";
            if (v is DateTime) return ((DateTime)v).ToString("o");
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
