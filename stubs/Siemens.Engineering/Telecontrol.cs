// Stand-in for the TIA Portal Openness API: the telecontrol management of a CP with its datapoints
// and their CSV export and import, custom identities of devices and device items
// (Siemens.Engineering.CustomIdentity), the members of a data block's interface, and the names of an
// object's compositions. Not the real API; see Core.cs.
//
// In the state file the CP's DeviceItem holds <Services><TelecontrolManagement
// TelecontrolCommunicationActive="true" ProtocolType="2"> (the protocol by its number: 0 Wdc, 1 St7,
// 2 Dnp3, 3 Iec) with <TelecontrolDataPoints> of TelecontrolDnp3DataPoint etc.; a datapoint names the
// tag it is bound to in Tag. A CustomIdentityProvider holds <Identities><CustomIdentityValue
// Name="key" Value="..."/></Identities>.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Blocks.Interface;
using Siemens.Engineering.SW.Tags;

namespace Siemens.Engineering.HW.Features
{
    public enum ProtocolType { Wdc, St7, Dnp3, Iec }
    public enum DataPointReadCycle { Default, Slow, Medium, Fast }

    /// <summary>The telecontrol side of a CP: whether it is on, its protocol and its datapoints.</summary>
    public class TelecontrolManagement : EngineeringObject
    {
        public TelecontrolDataPointComposition TelecontrolDataPoints { get { return Composition<TelecontrolDataPointComposition>("TelecontrolDataPoints"); } }

        // One line of column names (Class, Name, then every other attribute a datapoint has), then one
        // line per datapoint; ';' separates the cells.
        public void ExportDataPoints(FileInfo path)
        {
            var points = TelecontrolDataPoints.ToList();
            if (points.Count == 0)
                throw new EngineeringTargetInvocationException("Error when calling method 'ExportDataPoints' of type '" + GetType().FullName + "'. There are no datapoints to export.");
            var columns = new List<string> { "Class", "Name" };
            columns.AddRange(points.SelectMany(p => p.Attributes.Keys).Where(k => k != "Name").Distinct());
            var lines = new List<string> { string.Join(";", columns) };
            foreach (var p in points)
                lines.Add(string.Join(";", columns.Select(c => c == "Class" ? p.GetType().Name : p.Attributes.TryGetValue(c, out object v) ? Cell(StandinState.Text(v)) : "")));
            if (path.Directory != null) path.Directory.Create();
            File.WriteAllLines(path.FullName, lines);
        }

        // The file's datapoints replace the CP's; a file without the Class and Name columns or with a
        // class of another protocol is refused before anything is replaced.
        public void ImportDataPoints(FileInfo path)
        {
            string method = "Error when calling method 'ImportDataPoints' of type '" + GetType().FullName + "'. ";
            if (!path.Exists) throw new EngineeringTargetInvocationException(method + "The file '" + path.FullName + "' does not exist.");
            var lines = File.ReadAllLines(path.FullName).Where(l => l.Trim().Length > 0).ToList();
            var columns = lines.Count == 0 ? new List<string>() : lines[0].Split(';').Select(c => c.Trim()).ToList();
            if (!columns.Contains("Class") || !columns.Contains("Name"))
                throw new EngineeringTargetInvocationException(method + "The file '" + path.FullName + "' is not a datapoint export: its first line names no Class and Name columns.");
            var made = new List<TelecontrolDataPoint>();
            foreach (var line in lines.Skip(1))
            {
                var cells = line.Split(';');
                string Cell(string column) { int i = columns.IndexOf(column); return i < cells.Length ? cells[i].Trim() : ""; }
                var type = typeof(TelecontrolDataPoint).Assembly.GetType(typeof(TelecontrolDataPoint).Namespace + "." + Cell("Class"));
                if (type == null || !typeof(TelecontrolDataPoint).IsAssignableFrom(type) || type != TelecontrolDataPointComposition.ClassOf(this))
                    throw new EngineeringTargetInvocationException(method + "'" + Cell("Class") + "' is no datapoint class of this CP's protocol.");
                var point = (TelecontrolDataPoint)Activator.CreateInstance(type);
                for (int i = 0; i < columns.Count && i < cells.Length; i++)
                    if (columns[i] != "Class" && cells[i].Trim().Length > 0) point.Attributes[columns[i]] = StandinState.Infer(cells[i].Trim());
                made.Add(point);
            }
            Group("TelecontrolDataPoints").Clear();
            foreach (var p in made) Add("TelecontrolDataPoints", p);
        }

        static string Cell(string text) { return (text ?? "").Replace(";", ","); }
    }

    /// <summary>The datapoints of a CP. Create is its one method of that name (callers find it by name).</summary>
    public class TelecontrolDataPointComposition : EngineeringComposition, IEnumerable<TelecontrolDataPoint>
    {
        public IEnumerator<TelecontrolDataPoint> GetEnumerator() { return Items.OfType<TelecontrolDataPoint>().ToList().GetEnumerator(); }

        /// <summary>A datapoint of the CP's protocol class, bound to a PLC tag or a DB member (or to nothing).</summary>
        public T Create<T>(IEngineeringObject tag) where T : TelecontrolDataPoint, new()
        {
            string method = "Error when calling method 'Create' of type '" + GetType().FullName + "'. ";
            var cp = (TelecontrolManagement)Owner;
            if (!cp.Get<bool>("TelecontrolCommunicationActive"))
                throw new EngineeringTargetInvocationException(method + "Telecontrol communication is off on this CP.");
            if (ClassOf(cp) != typeof(T))
                throw new EngineeringTargetInvocationException(method + typeof(T).Name + " is not a datapoint of this CP's protocol.");
            var made = new T();
            int n = 1;
            while (Items.Any(p => p.Name == "Datapoint_" + n)) n++;
            made.Name = "Datapoint_" + n;
            made.Set("Index", Items.Count);
            made.Set("ReadCycle", (int)DataPointReadCycle.Default);
            if (tag != null) made.Set("Tag", TagName(tag));
            return Owner.Add(GroupName, made);
        }

        internal static Type ClassOf(TelecontrolManagement cp)
        {
            if (!cp.Attributes.ContainsKey("ProtocolType")) return null;
            switch ((ProtocolType)System.Convert.ToInt32(cp.GetAttribute("ProtocolType")))
            {
                case ProtocolType.Wdc: return typeof(TelecontrolWdcDataPoint);
                case ProtocolType.St7: return typeof(TelecontrolSt7DataPoint);
                case ProtocolType.Dnp3: return typeof(TelecontrolDnp3DataPoint);
                case ProtocolType.Iec: return typeof(TelecontrolIecDataPoint);
            }
            return null;
        }

        // A PLC tag by its name, a DB member as "DB.member".
        static string TagName(IEngineeringObject tag)
        {
            var parts = new List<string>();
            for (IEngineeringObject at = tag; at != null; at = at.Parent)
            {
                if (at is Member m) parts.Insert(0, m.Name);
                else if (at is PlcTag t) { parts.Insert(0, t.Name); break; }
                else if (at is DataBlock db) { parts.Insert(0, db.Name); break; }
            }
            return string.Join(".", parts);
        }
    }

    public class TelecontrolDataPoint : EngineeringObject { }
    public class TelecontrolWdcDataPoint : TelecontrolDataPoint { }
    public class TelecontrolSt7DataPoint : TelecontrolDataPoint { }
    public class TelecontrolDnp3DataPoint : TelecontrolDataPoint { }
    public class TelecontrolIecDataPoint : TelecontrolDataPoint { }
}

namespace Siemens.Engineering.CustomIdentity
{
    public class CustomIdentityNotFoundException : EngineeringException
    {
        public CustomIdentityNotFoundException(string message) : base(message) { }
    }

    /// <summary>One custom identity of a device or device item: a key (Name) and its value.</summary>
    public class CustomIdentityValue : EngineeringObject
    {
        internal string Value { get { return Get<string>("Value"); } set { Set("Value", value); } }
    }

    /// <summary>The custom identities of the device or device item it is a service of.</summary>
    public class CustomIdentityProvider : EngineeringObject
    {
        CustomIdentityValue Entry(string key) { return Group("Identities").OfType<CustomIdentityValue>().FirstOrDefault(e => e.Name == key); }

        public string Get(string key)
        {
            var entry = Entry(key);
            if (entry == null) throw new CustomIdentityNotFoundException("The custom identity '" + key + "' is not set.");
            return entry.Value;
        }

        public void Set(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) throw new EngineeringTargetInvocationException("Error when calling method 'Set' of type '" + GetType().FullName + "'. The key is empty.");
            var entry = Entry(key) ?? Add("Identities", new CustomIdentityValue { Name = key });
            entry.Value = value ?? "";
        }

        public void Remove(string key)
        {
            var entry = Entry(key);
            if (entry == null) throw new CustomIdentityNotFoundException("The custom identity '" + key + "' is not set.");
            entry.Delete();
        }
    }
}

namespace Siemens.Engineering.SW.Blocks.Interface
{
    public class MemberComposition : EngineeringComposition<Member> { }

    /// <summary>A member of a block interface; a struct's members are its Members.</summary>
    public class Member : EngineeringObject
    {
        public MemberComposition Members { get { return Composition<MemberComposition>("Members"); } }
    }

    public partial class PlcBlockInterface
    {
        /// <summary>The members the state file gives the interface, else the top-level members of its block's document.</summary>
        public MemberComposition Members
        {
            get
            {
                if (Group("Members").Count > 0) return Composition<MemberComposition>("Members");
                var holder = new EngineeringObject { Parent = Parent };
                XElement root = Standin.RootObject((Parent as EngineeringObject)?.Document);
                foreach (XElement m in root?.Descendants().Where(e => e.Name.LocalName == "Member" && e.Parent?.Name.LocalName == "Section") ?? Enumerable.Empty<XElement>())
                    holder.Add("Members", new Member { Name = (string)m.Attribute("Name") });
                return holder.Composition<MemberComposition>("Members");
            }
        }
    }
}

namespace Siemens.Engineering
{
    public class EngineeringCompositionInfo
    {
        public string Name { get; internal set; }
        public override string ToString() { return Name; }
    }

    public static class EngineeringCompositionInfos
    {
        /// <summary>The names of the compositions (child groups) an object holds.</summary>
        public static IList<EngineeringCompositionInfo> GetCompositionInfos(this IEngineeringObject owner)
        {
            var o = owner as EngineeringObject;
            if (o == null) return new List<EngineeringCompositionInfo>();
            return o.Children.Where(g => g.Value.Count > 0).Select(g => new EngineeringCompositionInfo { Name = g.Key }).ToList();
        }
    }
}
