using Siemens.Engineering;
using System;
using System.Collections.Generic;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;
using Siemens.Engineering.SW.WatchAndForceTables;

namespace Tia.Core {
    /// <summary>show: opens an object's editor in the portal itself, the same way a double-click does.</summary>
    public static class Editor {
        /// <summary>Returns what was shown and its kind. An error when there is nothing with that name, or when what there is has no editor.</summary>
        public static object Show(TiaSession session, Func<PlcSoftware> getPlc, string name) {
            // Resolve sets kind through its out parameter, and that value is what the answer
            // reports.
            string kind; IShowable target = Resolve(session, getPlc, name, out kind);
            // Getting null here means no kind matched and there was no PLC error to report
            // instead.
            if (target == null) throw new InvalidOperationException("Nothing named '" + name + "' to show: looked at blocks, PLC data types, tag tables, watch/force tables and devices.");
            target.ShowInEditor();
            return new Dictionary<string, object> { ["shown"] = name, ["kind"] = kind };
        }

        // The name is looked up where an operator names things: a block, a PLC data type, a tag table, a watch/force table, then a device.
        static IShowable Resolve(TiaSession session, Func<PlcSoftware> getPlc, string name, out string kind) {
            // A failure to get the PLC is kept rather than thrown, so a device can still be found
            // without one. It is raised only if the device lookup also fails, because it then
            // explains the miss better.
            PlcSoftware plc = null; InvalidOperationException whyNoPlc = null;
            try { plc = getPlc(); } catch (InvalidOperationException ex) { whyNoPlc = ex; }
            if (plc != null) {
                PlcBlock block = Ops.FindBlock(plc, name);
                if (block != null) { kind = "block"; return block; }
                PlcType type = Ops.FindType(plc.TypeGroup, name);
                // A data type that is not IShowable throws NotSupportedException here instead of
                // falling through to the later kinds.
                if (type != null) { kind = "type"; return RequireShowable(type); }
                PlcTagTable table = Ops.FindTagTable(plc.TagTableGroup, name);
                if (table != null) { kind = "tagTable"; return table; }
                IShowable tool = FindWatchOrForce(plc.WatchAndForceTableGroup, name, out kind);
                if (tool != null) return tool;
            }
            // Only InvalidOperationException counts as "not found". NotSupportedException from
            // RequireShowable goes out to the caller.
            try { kind = "device"; return RequireShowable(Hardware.FindDevice(session, name)); }
            catch (InvalidOperationException) { if (whyNoPlc != null) throw whyNoPlc; kind = null; return null; }
        }

        static IShowable RequireShowable(object target) {
            var s = target as IShowable;
            if (s == null) throw new NotSupportedException(target.GetType().Name + " does not support ShowInEditor in this Openness version.");
            return s;
        }

        /// <summary>
        /// At each level watch tables are checked before force tables, and both before any
        /// subgroup. Depth-first, the first match wins.
        /// </summary>
        static IShowable FindWatchOrForce(PlcWatchAndForceTableGroup group, string name, out string kind) {
            PlcWatchTable watch = group.WatchTables.Find(name);
            if (watch != null) { kind = "watchTable"; return watch; }
            PlcForceTable force = group.ForceTables.Find(name);
            if (force != null) { kind = "forceTable"; return force; }
            foreach (PlcWatchAndForceTableUserGroup sub in group.Groups) {
                IShowable found = FindWatchOrForce(sub, name, out kind);
                if (found != null) return found;
            }
            kind = null; return null;
        }
    }
}
