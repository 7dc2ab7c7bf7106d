using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;

namespace Tia.Core
{
    /// <summary>
    /// Resolves the datatype a LAD/FBD operand refers to, by exporting the DB, UDT or FB that
    /// declares it and walking the member declarations in that export.
    ///
    /// A root whose type is already known is walked from that type. Otherwise the first path
    /// element names a DB or a tag, which is looked up in the project once and kept.
    /// </summary>
    public sealed class LadTypes
    {
        private readonly PlcSoftware _plc;
        private readonly string _dir;
        private readonly Dictionary<string, XDocument> _docs = new Dictionary<string, XDocument>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, object> _roots = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Errors = new List<string>();
        public LadTypes(PlcSoftware plc, string outDir) { _plc = plc; _dir = Path.GetFullPath(Path.Combine(outDir, "ladtypes")); }

        /// The datatype of a LAD/FBD operand, or null when it cannot be resolved. A file is
        /// exported once per block and kept. A reference that cannot be resolved returns null
        /// rather than throwing, and the failure is recorded in Errors.
        public string Resolve(string rootType, string[] path)
        {
            try
            {
                if (rootType != null) return MemberIn(rootType, path, 0);
                if (path.Length == 0) return null;

                bool whole = path.Length == 1;
                // A one-element path may only be a tag, while a longer one tries a data block
                // first. The "\0" prefix keeps both lookups of the same name in separate cache
                // entries. A null result is cached too, so a missing name is looked up only once.
                string key = (whole ? "\0" : "") + path[0];
                if (!_roots.TryGetValue(key, out object root))
                    _roots[key] = root = whole
                        ? Inventory.FindTag(_plc.TagTableGroup, path[0])
                        : (object)(Ops.FindBlock(_plc, path[0]) as DataBlock) ?? Inventory.FindTag(_plc.TagTableGroup, path[0]);

                if (root is DataBlock db)
                {
                    var doc = Load("db:" + db.Name, file => Ops.ExportFresh(db, file, ExportOptions.WithDefaults));
                    // path[0] is the data block name, so its members are matched from index 1.
                    return Walk(DbPath.Roots(doc), path, 1);
                }
                if (!(root is PlcTag t)) return null;
                // A single path element is the tag itself; otherwise its members are walked from its datatype.
                return path.Length == 1 ? t.DataTypeName : MemberIn(t.DataTypeName, path, 1);
            }
            catch (Exception e) { Errors.Add(rootType + "/" + string.Join(".", path) + ": " + e.Message); return null; }
        }

        /// Follows member names down a type declaration. A type that LadConverter.IecMemberType
        /// resolves needs no document. Otherwise the quoted type name is looked up as a UDT, then
        /// as an FB whose Input, Output, InOut and Static sections are searched.
        private string MemberIn(string type, string[] path, int from)
        {
            if (from >= path.Length) return type;
            string scalar = LadConverter.IecMemberType(type, path[from]);
            // An IEC member type ends the path, so any name left after it makes the operand
            // unresolvable.
            if (scalar != null) return from == path.Length - 1 ? scalar : null;
            if (type == null || !type.StartsWith("\"")) return null;

            // For example, the type "\"Motor\"" is looked up as Motor.
            string name = type.Trim('"');
            PlcType udt = Ops.FindType(_plc.TypeGroup, name);
            if (udt != null)
            {
                XDocument u = Load("udt:" + name, file => Ops.ExportFresh(udt, file, ExportOptions.WithDefaults));
                return Walk(Section(u, "None"), path, from);
            }

            if (Ops.FindBlock(_plc, name) is FB fb)
            {
                XDocument f = Load("fb:" + name, file => Ops.ExportFresh(fb, file, ExportOptions.WithDefaults));
                IEnumerable<XElement> all =
                    Section(f, "Input").Concat(Section(f, "Output")).Concat(Section(f, "InOut")).Concat(Section(f, "Static"));
                return Walk(all, path, from);
            }

            return null; // an interface with no definition in this project
        }

        /// Walks path[from..] down from the root member named path[from]. When a name below is not
        /// a child of the current member, the rest of the path is resolved against that member's
        /// datatype.
        private string Walk(IEnumerable<XElement> roots, string[] path, int from)
        {
            XElement cur = roots.FirstOrDefault(m => string.Equals((string)m.Attribute("Name"), path[from], StringComparison.OrdinalIgnoreCase));
            for (int i = from + 1; cur != null && i < path.Length; i++)
            {
                XElement child = DbPath.Child(cur, path[i]);
                // A member not declared inline, such as one typed by a UDT or FB, has no child
                // elements, so the walk continues in that type's own export.
                if (child == null) return MemberIn((string)cur.Attribute("Datatype"), path, i);
                cur = child;
            }
            return cur == null ? null : (string)cur.Attribute("Datatype");
        }

        /// The Member elements of the first Section with the given name.
        private static IEnumerable<XElement> Section(XDocument doc, string name)
        {
            // Only the first matching Section is used, even if the export contains more than one.
            return doc.Descendants().Where(e => e.Name.LocalName == "Section" && (string)e.Attribute("Name") == name)
                .Take(1).SelectMany(s => s.Elements().Where(e => e.Name.LocalName == "Member"));
        }

        private XDocument Load(string key, Action<string> export)
        {
            if (_docs.TryGetValue(key, out var doc)) return doc;
            Directory.CreateDirectory(_dir);
            // The key's ':' and any other invalid file name characters become '_', so "db:Motor"
            // is written as "db_Motor.xml".
            string file = Path.Combine(_dir, string.Join("_", key.Split(Path.GetInvalidFileNameChars())) + ".xml");
            export(file);
            // The document is cached only after the export and load succeed. A failed export
            // throws before this point, so it is tried again on the next call.
            return _docs[key] = XDocument.Load(file);
        }
    }
}
