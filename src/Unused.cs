/*
 * Finds candidates for deletion in a TIA Portal PLC program. Blocks, tag tables and UDTs are
 * exported to XML under the output folder. An Analysis object loads each document, then builds a
 * call graph and a set of used member paths. It reports blocks not reached from the OBs, tags no
 * block references, and DB or UDT members no block names. Run drives the export and calls Analyze,
 * which also accepts documents exported elsewhere. Every document must be loaded before the report
 * is built, because edges and UDT lookups only resolve against names already loaded. Blocks that
 * cannot be exported enter as stubs, so they stay in the call graph.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Siemens.Engineering;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;

namespace Tia.Core
{
    /// <summary>What an engineer would have to check by hand before deleting an unused tag, a tag table or a DB member.
    ///
    /// Reachable is not enough: HMI, OPC UA, the web server, other PLCs and SCADA read tags without a line of SCL
    /// referencing them, and none of that is in the PLC's block XML. `unusedTags` and `unusedMembers` count a reference
    /// from any block, reached or not, `unreachableBlocks` gives the exact list, and `caveats` says so when indirect
    /// addressing makes the result incomplete.</summary>
    public static class Unused
    {
        /// <summary>
        /// Matched against the Name of Part and Instruction elements in Scan. A match only adds the
        /// block to `indirect` and so to a caveat, since the XML does not say what such an
        /// instruction touches. The pattern is anchored at the start, so any longer name beginning
        /// with one of these also matches.
        /// </summary>
        static readonly Regex Indirect = new Regex(@"^(PEEK|POKE|Serialize|Deserialize|MOVE_BLK_VARIANT|VariantGet|VariantPut|U?BLKMOV|READ_DBL|WRIT_DBL|U?FILL_BLK)",
            RegexOptions.IgnoreCase);
        static readonly Regex TagAddress = new Regex(@"^%([IEQAM])([BWDX]?)(\d+)(?:\.(\d))?", RegexOptions.IgnoreCase);
        /// <summary>
        /// Maps the Area attribute of an absolute Address element to the letter Overlaps compares.
        /// AddAbsolute drops any access whose area is not in this map.
        /// </summary>
        static readonly Dictionary<string, char> Areas = new Dictionary<string, char>
        {
            { "Input", 'I' }, { "PeripheryInput", 'I' }, { "Output", 'Q' }, { "PeripheryOutput", 'Q' }, { "Memory", 'M' }
        };

        /// <summary>Export the PLC's program to `outDir/unused` and count what nothing uses.</summary>
        public static Dictionary<string, object> Run(PlcSoftware plc, string outDir)
        {
            var dir = Path.Combine(outDir, "unused");

            // Each export appends its parsed document together with its folder path inside the PLC
            // program. Failures go to `skipped` instead of stopping the run.
            var docs = new List<(string Folder, XDocument Xml)>();
            var skipped = new List<string>();
            // Blocks, tag tables and UDTs are all collected before Analyze runs, since the
            // analysis resolves names across all three.
            ExportBlocks(plc.BlockGroup, "", Path.Combine(dir, "blocks"), docs, skipped);
            ExportTables(plc.TagTableGroup, "", Path.Combine(dir, "tags"), docs, skipped);
            ExportTypes(plc.TypeGroup, "", Path.Combine(dir, "types"), docs, skipped);

            var report = Analyze(docs);
            // The `skipped` key and its caveat appear only when an export failed or a block was
            // know-how protected.
            if (skipped.Count > 0)
            {
                report["skipped"] = skipped;
                ((List<string>)report["caveats"]).Add("`skipped` objects were not analysed: a skipped block hides what it calls and names, a skipped tag table or UDT is not listed");
            }
            report["xmlDir"] = Path.GetFullPath(dir);
            return report;
        }

        /// <summary>
        /// Builds the folder path shown in the report: Sub("", "Motors") is "Motors", and
        /// Sub("Motors", "Pumps") is "Motors/Pumps".
        /// </summary>
        static string Sub(string folder, string name)
        {
            return folder.Length == 0 ? name : folder + "/" + name;
        }

        /// <summary>
        /// Walks the block folder tree depth first and adds one document per block, so every block
        /// name is known to the call graph.
        /// </summary>
        static void ExportBlocks(PlcBlockGroup group, string folder, string dir, List<(string, XDocument)> into, List<string> skipped)
        {
            foreach (var b in group.Blocks)
            {
                // Any block that is not an OB, FB, FC or instance DB is labelled GlobalDB. The
                // label only decides the element name of a stub.
                var kind = b is OB ? "OB" : b is FB ? "FB" : b is FC ? "FC" : b is InstanceDB ? "InstanceDB" : "GlobalDB";
                // Instance DBs are not exported. The stub carries only the name and
                // InstanceOfName, which is all Load uses to map member reads onto the FB's
                // interface. No `skipped` entry is made for them.
                if (b is InstanceDB idb) { into.Add((folder, Stub(kind, b.Name, idb.InstanceOfName))); continue; }
                // A know-how protected block gets a stub so its name stays in the graph, but calls
                // made from inside it are not seen.
                if (b.IsKnowHowProtected) { skipped.Add(b.Name + ": know-how protected"); into.Add((folder, Stub(kind, b.Name, null))); continue; }
                // A failed export or load also falls back to a stub, so the block can still be a
                // call target and can still be listed as unreachable.
                try
                {
                    var path = Ops.ExportPath(dir, b.Name);
                    b.Export(new FileInfo(path), ExportOptions.WithDefaults);
                    into.Add((folder, XDocument.Load(path)));
                }
                catch (Exception e) { skipped.Add(b.Name + ": " + e.Message); into.Add((folder, Stub(kind, b.Name, null))); }
            }
            foreach (var g in group.Groups) ExportBlocks(g, Sub(folder, g.Name), dir, into, skipped);
        }

        /// <summary>
        /// Unlike a block, a tag table that fails to export leaves only its `skipped` entry: its
        /// tags are neither listed nor counted.
        /// </summary>
        static void ExportTables(PlcTagTableGroup group, string folder, string dir, List<(string, XDocument)> into, List<string> skipped)
        {
            foreach (var t in group.TagTables)
            {
                try
                {
                    var path = Ops.ExportPath(dir, t.Name);
                    t.Export(new FileInfo(path), ExportOptions.WithDefaults);
                    into.Add((folder, XDocument.Load(path)));
                }
                catch (Exception e) { skipped.Add("tag table " + t.Name + ": " + e.Message); }
            }
            foreach (var g in group.Groups) ExportTables(g, Sub(folder, g.Name), dir, into, skipped);
        }

        static void ExportTypes(PlcTypeGroup group, string folder, string dir, List<(string, XDocument)> into, List<string> skipped)
        {
            foreach (var t in group.Types)
            {
                // Only PlcStruct types are exported; other type kinds are passed over without a
                // `skipped` entry.
                if (!(t is PlcStruct)) continue;
                try
                {
                    var path = Ops.ExportPath(dir, t.Name);
                    t.Export(new FileInfo(path), ExportOptions.WithDefaults);
                    into.Add((folder, XDocument.Load(path)));
                }
                catch (Exception e) { skipped.Add("UDT " + t.Name + ": " + e.Message); }
            }
            foreach (var g in group.Groups) ExportTypes(g, Sub(folder, g.Name), dir, into, skipped);
        }

        /// <summary>
        /// Builds the smallest document Load accepts: Document, then SW.Blocks.&lt;kind&gt;,
        /// holding only the name and, for an instance DB, its FB. With no Interface and no
        /// ObjectList, such a block contributes no members and no calls.
        /// </summary>
        static XDocument Stub(string kind, string name, string instanceOf)
        {
            var attrs = new XElement("AttributeList", new XElement("Name", name));
            if (instanceOf != null) attrs.Add(new XElement("InstanceOfName", instanceOf));
            return new XDocument(new XElement("Document", new XElement("SW.Blocks." + kind, attrs)));
        }

        /// <summary>What reads what in a set of TIA Portal block XML exports.
        /// Entries are `(folder, document)` pairs; the folder is the path inside the PLC program and is folded into
        /// `unusedBlocks` and `unusedUdts` so the listing shows where to delete.</summary>
        public static Dictionary<string, object> Analyze(IEnumerable<(string Folder, XDocument Xml)> sources)
        {
            // Every source is loaded before Report, because Scan, Edge and UdtOf look names up in
            // what Load collected. A null folder counts as the top level.
            var a = new Analysis();
            foreach (var s in sources) a.Load(s.Folder ?? "", s.Xml);
            return a.Report();
        }

        /// <summary>
        /// Gives the bit width of an absolute access from its data type name, case-insensitively.
        /// Any type not listed, such as DInt, Real or Time, counts as 32 bits.
        /// </summary>
        static int Width(string type)
        {
            switch (type.ToLowerInvariant())
            {
                case "bool": return 1;
                case "byte": case "char": case "sint": case "usint": return 8;
                case "word": case "int": case "uint": case "wchar": case "date": case "s5time": return 16;
                case "lword": case "lint": case "ulint": case "lreal": case "ltime": return 64;
                default: return 32;
            }
        }

        /// <summary>
        /// Tests whether a tag's address and an absolute access share any bit, comparing half-open
        /// bit ranges; an unparsable or null address never overlaps. For example, %IW10 starts at
        /// bit 10*8=80 with width 16, covering bits 80 to 95. A Bool access at BitOffset 84 has
        /// start 84 and width 1. Since 80 &lt; 85 and 84 &lt; 96, they overlap.
        /// </summary>
        static bool Overlaps(string address, Absolute x)
        {
            var m = TagAddress.Match(address ?? ""); if (!m.Success) return false;
            var area = char.ToUpperInvariant(m.Groups[1].Value[0]);
            if ((area == 'E' ? 'I' : area == 'A' ? 'Q' : area) != x.Area) return false;
            var bit = m.Groups[4].Success;
            var start = int.Parse(m.Groups[3].Value) * 8 + (bit ? int.Parse(m.Groups[4].Value) : 0);
            var size = m.Groups[2].Value.ToUpperInvariant();
            // With a bit number the width is 1. Without one, B, W and D give 8, 16 and 32 bits,
            // and X or no size gives 1.
            var width = bit ? 1 : size == "B" ? 8 : size == "W" ? 16 : size == "D" ? 32 : 1;
            return start < x.Start + x.Width && x.Start < start + width;                    // span, not equality: %IW10 covers %I10.4
        }

        /// <summary>
        /// Reads one child of the item's AttributeList as text. It returns null when either the
        /// list or the child is absent.
        /// </summary>
        static string Attr(XElement item, string name)
        {
            var list = item.Element("AttributeList");
            return list == null ? null : (string)list.Element(name);
        }

        /// <summary>
        /// Returns every Section under the Interface's child elements, matched by local name so
        /// their XML namespace does not matter. A stub yields nothing.
        /// </summary>
        static IEnumerable<XElement> Sections(XElement item)
        {
            var list = item.Element("AttributeList");
            var iface = list == null ? null : list.Element("Interface");
            return iface == null ? Enumerable.Empty<XElement>()
                : iface.Elements().SelectMany(s => s.Elements().Where(e => e.Name.LocalName == "Section"));
        }

        /// <summary>
        /// Turns Member elements into a Node tree, recursing into the nested Members of structs. A
        /// null parent, as for a missing Static section, gives an empty list. A missing Datatype
        /// becomes an empty string.
        /// </summary>
        static List<Node> Members(XElement parent)
        {
            return parent == null ? new List<Node>()
                : parent.Elements().Where(e => e.Name.LocalName == "Member")
                    .Select(m => new Node { Name = (string)m.Attribute("Name"), Type = (string)m.Attribute("Datatype") ?? "", Kids = Members(m) })
                    .ToList();
        }

        static XElement Child(XElement e, string name)
        {
            return e.Elements().FirstOrDefault(c => c.Name.LocalName == name);
        }

        /// <summary>
        /// Returns the Component names in document order, which form an access path such as DB
        /// name, member, submember.
        /// </summary>
        static List<string> Comps(XElement holder)
        {
            return holder.Elements().Where(c => c.Name.LocalName == "Component").Select(c => (string)c.Attribute("Name")).ToList();
        }

        /// <summary>
        /// Node is one interface member with its nested members. Tag is one tag table entry.
        /// Absolute is one address access, with its start bit and width.
        /// </summary>
        sealed class Node { public string Name; public string Type; public List<Node> Kids; }
        sealed class Tag { public string Table; public string Address; public string Type; }
        sealed class Absolute { public string Block; public string Text; public char Area; public int Start; public int Width; }

        /// <summary>The analysing half, over blocks, tag tables and UDTs already read into XDocuments.</summary>
        sealed class Analysis
        {
            readonly Dictionary<string, string> kinds = Ci<string>();              // block name -> OB | FB | FC | DB | iDB
            readonly Dictionary<string, string> blockFolder = Ci<string>();        // block name -> folder
            readonly Dictionary<string, string> instanceOf = Ci<string>();         // instance DB -> its FB
            readonly Dictionary<string, string> udtFolder = Ci<string>();
            readonly Dictionary<string, string> tableFolder = Ci<string>();
            readonly Dictionary<string, XElement> logic = Ci<XElement>();          // FB and FC, to be walked
            readonly Dictionary<string, List<Node>> locals = Ci<List<Node>>();     // name of scope -> members
            readonly Dictionary<string, List<Node>> dbs = Ci<List<Node>>();        // global DB -> its Static members
            readonly Dictionary<string, List<Node>> udts = Ci<List<Node>>();
            /// <summary>
            /// Keyed by tag name across all tables, so a name that appears in two tables keeps the
            /// entry loaded last.
            /// </summary>
            readonly Dictionary<string, Tag> tags = Ci<Tag>();                     // tag name -> table, address, type
            readonly Dictionary<string, HashSet<string>> edges = Ci<HashSet<string>>(); // block -> blocks it calls
            /// <summary>
            /// Holds the keys of everything referenced: "TAG|name", "DB|db|path" and
            /// "UDT|udt|path", where path joins member names with dots, as in
            /// "DB|Data|Motor.Speed". Unlisted looks up the same keys.
            /// </summary>
            readonly HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            readonly Dictionary<string, int> whole = Ci<int>();                    // UDTs read or passed whole -> count
            /// <summary>
            /// Collects absolute accesses from all blocks. A tag overlapping any of them is
            /// reported as unproven rather than unused.
            /// </summary>
            readonly List<Absolute> absolute = new List<Absolute>();
            /// <summary>
            /// Holds the blocks that use an instruction matched by Indirect, sorted for the caveat
            /// text.
            /// </summary>
            readonly SortedSet<string> indirect = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

            static Dictionary<string, T> Ci<T>()
            {
                return new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Classifies one document by the local name of the root's first child that starts with
            /// "SW.", then files it into the maps. A document with no such child is ignored.
            /// </summary>
            public void Load(string folder, XDocument xml)
            {
                var item = xml.Root == null ? null
                    : xml.Root.Elements().FirstOrDefault(e => e.Name.LocalName.StartsWith("SW.", StringComparison.Ordinal));
                if (item == null) return;
                var name = Attr(item, "Name");
                var kind = item.Name.LocalName;

                if (kind == "SW.Tags.PlcTagTable")
                {
                    tableFolder[name] = folder;
                    foreach (var t in item.Descendants().Where(e => e.Name.LocalName == "SW.Tags.PlcTag"))
                        tags[Attr(t, "Name")] = new Tag { Table = name, Address = Attr(t, "LogicalAddress"), Type = Attr(t, "DataTypeName") };
                    return;
                }
                if (kind == "SW.Types.PlcStruct")
                {
                    udts[name] = Members(Sections(item).FirstOrDefault());
                    udtFolder[name] = folder;
                    return;
                }
                // Any other SW. kind is ignored.
                if (!kind.StartsWith("SW.Blocks.", StringComparison.Ordinal)) return;
                kind = kind.Substring("SW.Blocks.".Length);
                // Kinds become OB, FB, FC, iDB or DB. Any block kind ending in DB other than
                // InstanceDB counts as a global DB.
                kinds[name] = kind == "InstanceDB" ? "iDB" : kind.EndsWith("DB", StringComparison.Ordinal) ? "DB" : kind;
                blockFolder[name] = folder;
                // Global DBs keep only their Static section. OBs, FBs and FCs fall to the last
                // branch: they are scanned, and their whole interface becomes one local scope.
                if (kind == "InstanceDB") instanceOf[name] = Attr(item, "InstanceOfName") ?? "";
                else if (kinds[name] == "DB") dbs[name] = Members(Sections(item).FirstOrDefault(s => (string)s.Attribute("Name") == "Static"));
                else
                {
                    logic[name] = item;
                    locals[name] = Sections(item).SelectMany(s => Members(s)).ToList();  // Static, Input, Output, InOut all in one scope
                }
            }

            /// <summary>
            /// Scanning adds to `edges`, `used`, `whole` and `absolute`. A second call would add
            /// the same uses again and double the counts in `whole`.
            /// </summary>
            public Dictionary<string, object> Report()
            {
                // What gets called. DBs, UDTs and tags are read, never called, so they are terminal.
                foreach (var f in logic) Scan(f.Key, f.Value);

                // Every OB is a root; sorting the names keeps the output stable.
                var roots = kinds.Where(k => k.Value == "OB").Select(k => k.Key).OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
                // The set returned for these edges and roots is taken as the reached blocks, and
                // its Count goes into `counts`.
                var reached = Inventory.Reach(edges, roots);
                // DBs and instance DBs are judged here too, because Use records an access to them
                // as an edge from the accessing block.
                var unreachableBlocks = kinds.Where(k => k.Value != "OB" && !reached.Contains(k.Key)).OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(k => (object)new Dictionary<string, object> { { "name", k.Key }, { "type", k.Value }, { "folder", blockFolder[k.Key] } }).ToList();

                var unproven = new List<object>();
                var unusedTags = new List<object>();
                // Takes the tags with no "TAG|" key, grouped by table and sorted by table name,
                // then by tag name.
                foreach (var group in tags.Where(t => !used.Contains("TAG|" + t.Key)).GroupBy(t => t.Value.Table).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                {
                    var gone = new List<string>();
                    foreach (var t in group.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        // A tag whose address overlaps any absolute access may be read that way.
                        // It goes to `unproven`, with the first overlapping access as the reason,
                        // instead of being listed.
                        var cover = absolute.FirstOrDefault(x => Overlaps(t.Value.Address, x));
                        if (cover == null) gone.Add(t.Key);
                        else unproven.Add(new Dictionary<string, object> { { "tag", t.Key }, { "table", group.Key }, { "why", "absolute access " + cover.Text + " in " + cover.Block } });
                    }
                    // A table appears only when at least one of its tags is unused and not covered
                    // by an absolute access.
                    if (gone.Count > 0) unusedTags.Add(new Dictionary<string, object>
                    {
                        { "table", group.Key }, { "folder", tableFolder[group.Key] }, { "tags", gone }
                    });
                }

                var unusedMembers = new List<object>();
                // Each DB and UDT yields a row only if some member path is unused.
                foreach (var d in dbs.OrderBy(d => d.Key, StringComparer.OrdinalIgnoreCase)) Row(unusedMembers, "DB", d.Key, blockFolder[d.Key], d.Value);
                foreach (var d in udts.OrderBy(d => d.Key, StringComparer.OrdinalIgnoreCase)) Row(unusedMembers, "UDT", d.Key, udtFolder[d.Key], d.Value);

                var caveats = new List<string> {
                    "HMI, OPC UA, web server and other PLCs use tags, DBs and DB members without a trace in the PLC's block XML: an item only they use still shows here",
                    "a reference from any block counts, reached or not: trim unreachableBlocks first and run again"
                };
                if (indirect.Count > 0) caveats.Add("indirect access (PEEK/POKE, Variant, Serialize, block moves) in " + string.Join(", ", indirect)
                    + ": the XML does not say which tags or members it touches");
                if (whole.Count > 0) caveats.Add("`wholeUses` = UDT instances read or passed whole: members the receiving block names through a parameter of the same UDT count, a whole read by a system block, a Variant or the HMI does not");

                return new Dictionary<string, object> {
                    { "roots", roots },
                    { "counts", new Dictionary<string, object> { { "blocks", kinds.Count }, { "reached", reached.Count }, { "tags", tags.Count }, { "globalDbs", dbs.Count }, { "udts", udts.Count } } },
                    { "unreachableBlocks", unreachableBlocks },
                    { "unusedTags", unusedTags },
                    { "unusedMembers", unusedMembers },
                    { "unproven", unproven },
                    { "caveats", caveats }
                };
            }

            /// <summary>
            /// Visits every element under the block's ObjectList, nested ones included, and
            /// dispatches on its local name. Calls become edges, symbolic accesses and instance
            /// references go to Use, and address accesses are recorded as absolute.
            /// </summary>
            void Scan(string block, XElement item)
            {
                var code = item.Element("ObjectList");
                if (code == null) return;
                foreach (var n in code.Descendants())
                {
                    var name = n.Name.LocalName;
                    // The Name of a CallInfo is the called block; Edge drops any name that is not
                    // a loaded block.
                    if (name == "CallInfo") { Edge(block, (string)n.Attribute("Name")); continue; }
                    if (name == "Instance") { Use(block, (string)n.Attribute("Scope"), Comps(n)); continue; }
                    if (name == "Access")
                    {
                        var symbol = Child(n, "Symbol");
                        if (symbol != null) Use(block, (string)n.Attribute("Scope"), Comps(symbol));
                        else if (Child(n, "Address") != null) AddAbsolute(block, Child(n, "Address"));
                        continue;
                    }
                    // Indirect access: only noted, what it touches is not in the XML
                    if ((name == "Part" || name == "Instruction") && Indirect.IsMatch((string)n.Attribute("Name") ?? "")) indirect.Add(block);
                }
            }

            /// <summary>
            /// Marks what a component path names. Local paths walk the block's own interface;
            /// global paths start at a DB, an instance DB or a tag. An empty path marks nothing.
            /// </summary>
            void Use(string block, string scope, List<string> comps)
            {
                if (comps.Count == 0) return;
                // Local members are not reported, so owner is null and Walk marks only the UDT
                // members it enters.
                if (scope == "LocalVariable") Walk(null, locals[block], comps, 0);
                else if (scope == "GlobalVariable")
                {
                    var root = comps[0];
                    Edge(block, root);                                              // a call read without the # is a block too
                    List<Node> db;
                    // For example, "Data".Motor.Speed gives comps [Data, Motor, Speed], and Walk
                    // starts at index 1 over the Static members of Data.
                    if (dbs.TryGetValue(root, out db)) Walk("DB|" + root + "|", db, comps, 1);
                    else
                    {
                        // An instance DB has no members of its own here. The path is followed
                        // through its FB's interface, or through a UDT when the name in instanceOf
                        // is a UDT. A global root that is a tag marks that tag, and enters its UDT
                        // when it has one.
                        string fb;
                        // An instance DB of an FB reads as that FB's members, so a UDT member
                        // read through it marks the UDT's members.
                        if (instanceOf.TryGetValue(root, out fb)) { if (udts.ContainsKey(fb)) Enter(fb, comps, 1); else if (locals.ContainsKey(fb)) Walk(null, locals[fb], comps, 1); }
                        else if (tags.TryGetValue(root, out var tag)) { used.Add("TAG|" + root); var udt = UdtOf(tag.Type); if (udt != null) Enter(udt, comps, 1); }
                    }
                }
            }

            // Follows the components down, marking what they name.
            void Walk(string owner, List<Node> nodes, IList<string> comps, int i)
            {
                // prefix builds the dotted path under owner, first Motor, then Motor.Speed.
                var prefix = "";
                for (; i < comps.Count; i++)
                {
                    // For example, take DB Data with struct Motor {Speed, On}, read as
                    // "Data".Motor. Motor is marked, the loop ends with prefix "Motor.", and
                    // MarkAll then marks Motor.Speed and Motor.On.
                    var n = nodes.FirstOrDefault(x => string.Equals(x.Name, comps[i], StringComparison.OrdinalIgnoreCase));
                    if (n == null) return;                                          // not a member: a block variable or some other UDT instance
                    prefix += n.Name;
                    if (owner != null) used.Add(owner + prefix);
                    var udt = UdtOf(n.Type);
                    if (udt != null) { Enter(udt, comps, i + 1); return; }          // what is inside belongs to that UDT
                    prefix += ".";
                    nodes = n.Kids;
                }
                // Named down to a struct: everything in it counts
                MarkAll(owner, prefix, nodes);
            }

            /// <summary>
            /// With components left, walks the UDT's members under its own "UDT|" owner. With none
            /// left, the instance is used whole, which only raises its count in `whole` and marks
            /// no member.
            /// </summary>
            void Enter(string udt, IList<string> comps, int i)
            {
                if (i < comps.Count) Walk("UDT|" + udt + "|", udts[udt], comps, i);
                else { int c; whole[udt] = whole.TryGetValue(udt, out c) ? c + 1 : 1; }
            }

            /// <summary>
            /// Marks every member below prefix. A UDT-typed member counts as a whole use of that
            /// UDT; the UDT's own members are not marked.
            /// </summary>
            void MarkAll(string owner, string prefix, List<Node> nodes)
            {
                foreach (var n in nodes)
                {
                    if (owner != null) used.Add(owner + prefix + n.Name);
                    var udt = UdtOf(n.Type);
                    if (udt != null) Enter(udt, new string[0], 0); else MarkAll(owner, prefix + n.Name + ".", n.Kids);
                }
            }

            /// <summary>
            /// Adds one report row listing the unused member paths of a DB or UDT. `wholeUses` is
            /// attached only to UDT rows, and only when that UDT was used whole.
            /// </summary>
            void Row(List<object> into, string kind, string name, string folder, List<Node> members)
            {
                var gone = new List<string>();
                Unlisted(kind + "|" + name + "|", "", members, gone);
                if (gone.Count == 0) return;
                var row = new Dictionary<string, object> { { "kind", kind }, { "name", name }, { "folder", folder }, { "members", gone } };
                int w;
                if (kind == "UDT" && whole.TryGetValue(name, out w)) row["wholeUses"] = w;
                into.Add(row);
            }

            /// <summary>
            /// Lists the highest unused path. An unused member is listed without its children; a
            /// used one is searched below. For example, if Motor is used and Motor.Speed is not,
            /// the result is "Motor.Speed".
            /// </summary>
            void Unlisted(string owner, string prefix, List<Node> nodes, List<string> into)
            {
                foreach (var n in nodes)
                {
                    var path = prefix + n.Name;
                    if (!used.Contains(owner + path)) into.Add(path);
                    else Unlisted(owner, path + ".", n.Kids, into);
                }
            }

            void Edge(string from, string to)
            {
                // Empty names, self calls and names that are not loaded blocks are ignored, so
                // tags and locals never become edges. This lookup needs every block to be loaded
                // first.
                if (string.IsNullOrEmpty(to) || string.Equals(from, to, StringComparison.OrdinalIgnoreCase) || !kinds.ContainsKey(to)) return;
                HashSet<string> set; if (!edges.TryGetValue(from, out set)) edges[from] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                set.Add(to);
            }

            /// <summary>
            /// Records an address access only when its Area maps to I, Q or M and its BitOffset
            /// parses. Text shows byte and bit: BitOffset 84 of type Bool gives "%I10.4 (Bool)".
            /// </summary>
            void AddAbsolute(string block, XElement addr)
            {
                char area; int offset;
                if (!Areas.TryGetValue((string)addr.Attribute("Area") ?? "", out area) || !int.TryParse((string)addr.Attribute("BitOffset"), out offset)) return;
                var type = (string)addr.Attribute("Type") ?? "";
                absolute.Add(new Absolute { Block = block, Area = area, Start = offset, Width = Width(type),
                    Text = "%" + area + (offset / 8) + "." + (offset % 8) + " (" + type + ")" });
            }

            /// <summary>
            /// Returns a known UDT's name when the type string ends in a quoted name: "Motor" and
            /// Array[0..3] of "Motor" both give Motor. A quoted name that was not loaded as a UDT
            /// gives null.
            /// </summary>
            string UdtOf(string type)
            {
                var m = Regex.Match(type ?? "", "\"([^\"]+)\"\\s*$");
                return m.Success && udts.ContainsKey(m.Groups[1].Value) ? m.Groups[1].Value : null;
            }
        }
    }
}
