using System;
using System.Collections.Generic;
using System.Linq;
using Siemens.Engineering.CrossReference;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Tags;

namespace Tia.Core
{
    // What the PLC program holds, found by name across its folders.
    public static class Inventory
    {
        /// <summary>A PLC tag by name in any tag table of the group or its folders; null when there is none.</summary>
        public static PlcTag FindTag(PlcTagTableGroup group, string name)
        {
            foreach (PlcTagTable table in group.TagTables)
            {
                PlcTag tag = table.Tags.Find(name);
                if (tag != null) return tag;
            }
            foreach (PlcTagTableUserGroup sub in group.Groups)
            {
                PlcTag tag = FindTag(sub, name);
                if (tag != null) return tag;
            }
            return null;
        }

        /// <summary>A symbol of the PLC program: a block, a tag, a tag table or a PLC data type, in that order; null when none.</summary>
        public static object ResolveSymbol(PlcSoftware plc, string name, out string kind)
        {
            string bare = (name ?? "").Trim('"');
            object found;
            if ((found = Ops.FindBlock(plc, bare)) != null) { kind = "block"; return found; }
            if ((found = FindTag(plc.TagTableGroup, bare)) != null) { kind = "tag"; return found; }
            if ((found = Ops.FindTagTable(plc.TagTableGroup, bare)) != null) { kind = "tagTable"; return found; }
            if ((found = Ops.FindType(plc.TypeGroup, bare)) != null) { kind = "type"; return found; }
            kind = null;
            return null;
        }
        /// <summary>
        /// Every object of the PLC program with what it references, from the PLC's cross-reference
        /// service; <paramref name="total"/> is how many objects it lists.
        /// </summary>
        public static IList<SourceObject> AllSources(PlcSoftware plc, out int total)
        {
            CrossReferenceService service = plc.GetService<CrossReferenceService>();
            if (service == null)
                throw new NotSupportedException("PLC '" + plc.Name + "' does not expose CrossReferenceService: its cross references cannot be read.");
            IList<SourceObject> sources = service.GetCrossReferences(CrossReferenceFilter.AllObjects).Sources;
            total = sources.Count;
            return sources;
        }

        /// <summary>
        /// The blocks of the program as rows with name, folder ("A/B", "" at the root) and type.
        /// <paramref name="like"/> filters the names (substring, any case), <paramref name="folder"/>
        /// keeps a folder and its sub-folders; <paramref name="numbers"/> adds each block's number and
        /// <paramref name="consistency"/> whether it is consistent.
        /// </summary>
        public static object Blocks(PlcSoftware plc, string like, string folder, bool numbers, bool consistency)
        {
            var rows = new List<object>();
            CollectBlocks(plc.BlockGroup, "", rows, numbers, consistency);
            string under = string.Join("/", Ops.SplitPath(folder));
            return rows.Cast<Dictionary<string, object>>()
                .Where(r => string.IsNullOrEmpty(like) || ((string)r["name"]).IndexOf(like, StringComparison.OrdinalIgnoreCase) >= 0)
                .Where(r => under.Length == 0 || string.Equals((string)r["folder"], under, StringComparison.OrdinalIgnoreCase)
                    || ((string)r["folder"]).StartsWith(under + "/", StringComparison.OrdinalIgnoreCase))
                .Cast<object>().ToList();
        }

        static void CollectBlocks(PlcBlockGroup group, string path, List<object> into, bool numbers, bool consistency)
        {
            foreach (PlcBlock block in group.Blocks)
            {
                var row = new Dictionary<string, object> { { "name", block.Name }, { "folder", path }, { "type", block.GetType().Name } };
                if (numbers) row["number"] = block.Number;
                if (consistency) row["consistent"] = block.IsConsistent;
                into.Add(row);
            }
            foreach (PlcBlockUserGroup sub in group.Groups)
                CollectBlocks(sub, path.Length == 0 ? sub.Name : path + "/" + sub.Name, into, numbers, consistency);
        }

        /// <summary>What the roots reach over the call edges, the roots included; names in any case.</summary>
        public static HashSet<string> Reach(Dictionary<string, HashSet<string>> edges, List<string> roots)
        {
            var reached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var todo = new Stack<string>(roots);
            while (todo.Count > 0)
            {
                string at = todo.Pop();
                if (!reached.Add(at)) continue;
                HashSet<string> next;
                if (edges.TryGetValue(at, out next))
                    foreach (string to in next) if (!reached.Contains(to)) todo.Push(to);
            }
            return reached;
        }
    }
}
