using System.Linq;
using Siemens.Engineering.SW;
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
    }
}
