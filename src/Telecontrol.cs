using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Blocks.Interface;
using Siemens.Engineering.SW.Tags;

namespace Tia.Core
{
    /// <summary>
    /// Telecontrol datapoints on CP masters: WDC, DNP3, IEC and ST7 protocols.
    ///
    /// Datapoints are listed, created, updated and deleted through the object model under a CP, and exported and
    /// imported as CSV.
    /// </summary>
    public static class Telecontrol
    {
        /// <summary>Every datapoint on one CP, or on every CP of a device. Read-only.</summary>
        public static object ListPoints(TiaSession session, string deviceName, string itemName)
        {
            var device = Hardware.FindDevice(session, deviceName);
            var cps = new List<object>();
            foreach (var cp in Managers(device, itemName))
            {
                // The row for each CP is built from its own composition. A device with several CPs
                // yields one entry each.
                var points = (from point in cp.Value.TelecontrolDataPoints select (object)Row(point)).ToList();
                cps.Add(new Dictionary<string, object>
                {
                    ["item"] = cp.Key,
                    ["telecontrolActive"] = Active(cp.Value),
                    ["protocol"] = Protocol(cp.Value)?.ToString(),
                    ["count"] = points.Count,
                    ["points"] = points,
                });
            }

            return new Dictionary<string, object>
            {
                ["device"] = device.Name,
                ["cps"] = cps,
            };
        }

        /// <summary>
        /// Create a datapoint, optionally bound to a PLC tag or a DB member, or set attributes on an existing one.
        /// Default is a dry run.
        /// </summary>
        public static object SetPoint(TiaSession session, string deviceName, string itemName, string name, string tag,
            List<string> sets, bool apply)
        {
            // Name lookups ignore case, so "Pump" and "pump" address the same datapoint.
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException("--name is required (the datapoint name).");

            var device = Hardware.FindDevice(session, deviceName);
            var cp = Single(device, itemName);
            var existing = Find(cp.Value, name);

            var report = new Dictionary<string, object>
            {
                ["device"] = device.Name,
                ["item"] = cp.Key,
                ["point"] = name,
                ["action"] = existing == null ? "create" : "update",
                ["applied"] = apply,
            };

            // Resolved up front, so a bad --tag or an unknown --set fails as a dry run does instead of after the Create.
            System.Type cls = null;
            IEngineeringObject bound = null;
            if (existing == null)
            {
                // The class and tag are resolved only when creating. An update never needs them.
                cls = PointType(cp);
                report["class"] = cls.Name;
                if (tag != null)
                {
                    var plc = PlcOf(device);
                    bound = ResolveTag(plc, tag);
                    report["tag"] = tag;
                    report["tagKind"] = bound is PlcTag ? "plc tag" : "db member";
                }
            }
            else if (tag != null)
                throw new InvalidOperationException(
                    "--tag only applies when creating: point '" + name + "' already exists. Delete it first to rebind.");

            var assignments = ParseSets(sets);
            // An attribute given twice shows its last value, the one the ordered assignments leave.
            report["set"] = assignments.GroupBy(p => p.Key).ToDictionary(g => g.Key, g => (object)g.Last().Value);

            // A dry run has already resolved the CP, the protocol class, the tag and the --set
            // syntax. The attribute values themselves are only checked once applied.
            if (!apply) return report;

            var point = existing;
            if (point == null)
            {
                // Create is generic in the datapoint class, so the class is picked from the CP's protocol and the call
                // is made reflectively.
                var create = typeof(TelecontrolDataPointComposition).GetMethod("Create")
                    .MakeGenericMethod(cls);
                try { point = (TelecontrolDataPoint)create.Invoke(cp.Value.TelecontrolDataPoints, new object[] { bound }); }
                catch (TargetInvocationException ex) { throw ex.InnerException; }
                // The name is set after the datapoint is created.
                point.Name = name;
            }

            // Assignments run in the given order with no rollback. If one fails, the earlier ones
            // stay set, and a point created above remains.
            foreach (var kv in assignments)
            {
                // ReadCycle may be given by its member name; it is passed on as its number.
                DataPointReadCycle cycle;
                // Enum.TryParse with ignoreCase also accepts numeric text, so "3" is passed on as
                // "3". Text that does not parse goes through unchanged.
                var given = kv.Key == "ReadCycle" && Enum.TryParse(kv.Value, true, out cycle) ? ((int)cycle).ToString() : kv.Value;
                // The attribute's current value is passed to Hardware.Coerce alongside the text.
                point.SetAttribute(kv.Key, Hardware.Coerce(given, Hardware.TryGet(point, kv.Key)));
            }
            // The point is read back from the composition under its name now, which a --set may
            // have changed, so the report shows what was stored.
            report["now"] = Row(Find(cp.Value, point.Name));
            return report;
        }

        /// <summary>Delete one datapoint by name. Default is a dry run.</summary>
        public static object DeletePoint(TiaSession session, string deviceName, string itemName, string name, bool apply)
        {
            var device = Hardware.FindDevice(session, deviceName);
            var cp = Single(device, itemName);
            var point = Find(cp.Value, name);
            // A missing point fails even as a dry run, so the dry run confirms the name.
            if (point == null)
                throw new InvalidOperationException("Datapoint '" + name + "' not found on '" + cp.Key + "'. " +
                    "list-telecontrol-points shows the names.");

            if (apply) point.Delete();

            return new Dictionary<string, object>
            {
                ["device"] = device.Name,
                ["item"] = cp.Key,
                ["point"] = name,
                ["applied"] = apply,
            };
        }

        /// <summary>
        /// Export the CP's datapoints to CSV. The file is always written fresh.
        /// An empty CP is refused before the call, since ExportDataPoints throws there instead of writing a
        /// header-only file.
        /// </summary>
        public static object Export(TiaSession session, string deviceName, string itemName, string file)
        {
            var device = Hardware.FindDevice(session, deviceName);
            var cp = Single(device, itemName);
            // An empty CP is refused before the output file is deleted, so an earlier CSV at that
            // path survives.
            if (cp.Value.TelecontrolDataPoints.Count == 0)
                throw new InvalidOperationException("'" + cp.Key + "' has no datapoints, and ExportDataPoints throws on " +
                    "an empty CP instead of writing a header-only CSV (measured V21, 2026-09-26).");

            var fi = new FileInfo(file);
            if (fi.Directory != null) fi.Directory.Create();
            // The old file is removed first, so a stale CSV cannot pass for this export.
            if (fi.Exists) fi.Delete();
            cp.Value.ExportDataPoints(fi);

            // FileInfo caches Exists and Length from before the export. Without Refresh it would
            // report the deleted file.
            fi.Refresh();
            return new Dictionary<string, object>
            {
                ["device"] = device.Name,
                ["item"] = cp.Key,
                ["file"] = fi.FullName,
                ["points"] = cp.Value.TelecontrolDataPoints.Count,
                ["bytes"] = fi.Exists ? fi.Length : 0L,
            };
        }

        /// <summary>
        /// Import a telecontrol CSV. The report gives the datapoint count before the import and, once applied, after it.
        /// </summary>
        public static object Import(TiaSession session, string deviceName, string itemName, string file, bool apply)
        {
            var fi = new FileInfo(file);
            // The CSV must exist even for a dry run, since the report reads it.
            if (!fi.Exists) throw new FileNotFoundException("CSV not found: " + fi.FullName);

            var device = Hardware.FindDevice(session, deviceName);
            var cp = Single(device, itemName);

            var res = new Dictionary<string, object>
            {
                ["device"] = device.Name,
                ["item"] = cp.Key,
                ["file"] = fi.FullName,
                ["replacing"] = cp.Value.TelecontrolDataPoints.Count,
                ["csvLines"] = File.ReadAllLines(fi.FullName).Count(l => l.Trim().Length > 0),
                ["applied"] = apply,
            };
            if (!apply) return res;

            cp.Value.ImportDataPoints(fi);
            res["points"] = cp.Value.TelecontrolDataPoints.Count;
            return res;
        }

        // --- plumbing ---------------------------------------------------------------

        /// <summary>
        /// Every TelecontrolManagement service below the device or one of its items, keyed by the item's path.
        /// </summary>
        static List<KeyValuePair<string, TelecontrolManagement>> Managers(Device device, string itemName)
        {
            var found = new List<KeyValuePair<string, TelecontrolManagement>>();
            // With --item only that subtree is searched, and keys start with the given item name.
            // Otherwise every top-level item is searched.
            if (itemName != null)
            {
                var root = Hardware.FindItem(device, itemName);
                Collect(root, itemName, found);
            }
            else
            {
                foreach (DeviceItem item in device.DeviceItems) Collect(item, item.Name, found);
            }
            if (found.Count == 0)
                throw new InvalidOperationException("No device item of '" + device.Name + (itemName == null ? "" : "/" + itemName) +
                    "' exposes TelecontrolManagement. It lives on a telecontrol CP (CP 1243-1, CP 1243-7 LTE, CP 1243-8 IRC, " +
                    "CP 1242-7 V2, CP 1542SP-1 IRC, CP 1543-1) at the firmware the Openness help names; " +
                    "list-catalog --like \"6GK7 243\" finds them.");
            return found;
        }

        static void Collect(DeviceItem item, string path, List<KeyValuePair<string, TelecontrolManagement>> into)
        {
            var service = item.GetService<TelecontrolManagement>();
            if (service != null) into.Add(new KeyValuePair<string, TelecontrolManagement>(path, service));
            // The walk continues below an item that has the service, so nested managers are listed
            // too. Keys look like "Rack/Slot/CP".
            foreach (DeviceItem child in item.DeviceItems) Collect(child, path + "/" + child.Name, into);
        }

        static KeyValuePair<string, TelecontrolManagement> Single(Device device, string itemName)
        {
            var all = Managers(device, itemName);
            // Managers already throws when none is found, so all[0] always exists here.
            if (all.Count > 1)
                throw new InvalidOperationException("'" + device.Name + "' has " + all.Count +
                    " telecontrol CPs: " + string.Join(", ", all.Select(a => a.Key)) + ". Pass --item.");
            // A CP whose telecontrol communication is off is refused before any call, and the message names the fix.
            if (Active(all[0].Value) != true)
                throw new InvalidOperationException(
                    "Telecontrol communication is off on '" + all[0].Key + "'. Turn it on first: " +
                    "set-attr --device " + device.Name + " --item \"" + all[0].Key + "\" " +
                    "--name TelecontrolCommunicationActive --value True --apply (" +
                    "with it off, creating a datapoint crashed TIA Portal; the ProtocolType attribute only appears once it " +
                    "is on).");
            return all[0];
        }

        static bool? Active(TelecontrolManagement cp)
        {
            return Hardware.TryGet(cp, "TelecontrolCommunicationActive") as bool?;
        }

        static ProtocolType? Protocol(TelecontrolManagement cp)
        {
            object v = Hardware.TryGet(cp, "ProtocolType");
            // The conversion through Int32 accepts the attribute whether it comes boxed as the
            // enum or as a number.
            return v == null ? (ProtocolType?)null : (ProtocolType)Convert.ToInt32(v);
        }

        static TelecontrolDataPoint Find(TelecontrolManagement cp, string name)
        {
            // The first case-insensitive match wins if names differ only by case.
            return cp.TelecontrolDataPoints.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        static Dictionary<string, object> Row(TelecontrolDataPoint point)
        {
            var d = Safety.Attributes(point);
            d["class"] = point.GetType().Name;
            // ReadCycle is printed by its member name.
            object cycle;
            // A missing or null ReadCycle is left as read. Any other value is converted to a byte
            // and shown as its enum member name.
            if (d.TryGetValue("ReadCycle", out cycle) && cycle != null)
                d["ReadCycle"] = ((DataPointReadCycle)Convert.ToByte(cycle)).ToString();
            return d;
        }

        /// <summary>
        /// The protocol picks the datapoint class.
        /// </summary>
        static System.Type PointType(KeyValuePair<string, TelecontrolManagement> cp)
        {
            // A null or unlisted protocol falls through to the exception below.
            switch (Protocol(cp.Value))
            {
                case ProtocolType.Wdc:  return typeof(TelecontrolWdcDataPoint);
                case ProtocolType.St7:  return typeof(TelecontrolSt7DataPoint);
                case ProtocolType.Dnp3: return typeof(TelecontrolDnp3DataPoint);
                case ProtocolType.Iec:  return typeof(TelecontrolIecDataPoint);
            }
            throw new InvalidOperationException("'" + cp.Key + "' reports no ProtocolType, so the datapoint class cannot be chosen. " +
                "list-attrs --device ... --item \"" + cp.Key + "\" --like Protocol.");
        }

        /// <summary>Attribute=Value pairs.</summary>
        static List<KeyValuePair<string, string>> ParseSets(List<string> sets)
        {
            var found = new List<KeyValuePair<string, string>>();
            foreach (string set in sets ?? new List<string>())
            {
                var at = set.IndexOf('=');
                // An index of 0 or less means no '=' or an empty attribute name. The value may be
                // empty. Only the first '=' splits, so "A=b=c" gives A and "b=c".
                if (at <= 0) throw new ArgumentException("--set '" + set + "' is not Attribute=Value.");
                found.Add(new KeyValuePair<string, string>(set.Substring(0, at).Trim(), set.Substring(at + 1).Trim()));
            }
            return found;
        }

        static PlcSoftware PlcOf(Device device)
        {
            var plc = PlcIn(device.DeviceItems);
            if (plc == null) throw new InvalidOperationException("'" + device.Name + "' carries no PLC software, so --tag has nothing to bind.");
            return plc;
        }

        static PlcSoftware PlcIn(DeviceItemComposition items)
        {
            foreach (DeviceItem item in items)
            {
                // An item's own PLC software wins, and its children are searched only if it has
                // none. The first PLC in item order is returned.
                var plc = item.GetService<SoftwareContainer>()?.Software as PlcSoftware ?? PlcIn(item.DeviceItems);
                if (plc != null) return plc;
            }
            return null;
        }

        /// <summary>
        /// A PLC tag by name, or a data block member as "DataBlock.member"; nested members are reached through their
        /// Members composition.
        /// </summary>
        static IEngineeringObject ResolveTag(PlcSoftware plc, string spec)
        {
            // Quotes are dropped so that "\"DB\".\"m\"" and DB.m are the same spec.
            var clean = spec.Replace("\"", "");
            var tag = Inventory.FindTag(plc.TagTableGroup, clean);
            // A PLC tag whose name equals the whole spec takes precedence over a DB path.
            if (tag != null) return tag;

            var parts = clean.Split('.');
            // A spec without a dot that is not a tag gets no DB lookup and fails below.
            var db = parts.Length > 1 ? Ops.FindBlock(plc, parts[0]) as DataBlock : null;
            if (db == null)
                throw new InvalidOperationException("--tag '" + spec + "' is neither a PLC tag nor a \"DB.member\" path of '" + plc.Name + "'.");

            Member member = null;
            IEnumerable<Member> scope = db.Interface.Members;
            // parts[0] is the DB, so members start at index 1. A member whose name contains a dot
            // cannot be reached.
            for (int i = 1; i < parts.Length; i++)
            {
                member = scope.FirstOrDefault(m => String.Equals(m.Name, parts[i], StringComparison.OrdinalIgnoreCase));
                if (member == null)
                    throw new InvalidOperationException("--tag '" + spec + "': member '" + parts[i] + "' not found in DB '" + db.Name + "'.");
                if (i == parts.Length - 1) break;

                // Struct members are reached through their Members composition.
                var owner = (IEngineeringObject)member;
                var comps = owner.GetCompositionInfos().Select(c => c.Name).ToList();
                // The scope stays null when there is no Members composition or it is not an
                // IEnumerable of Member.
                scope = comps.Contains("Members") ? owner.GetComposition("Members") as System.Collections.Generic.IEnumerable<Member> : null;
                if (scope == null)
                    throw new InvalidOperationException("--tag '" + spec + "': '" + member.Name +
                        "' exposes no child members through Openness (compositions: " +
                        (comps.Count == 0 ? "none" : string.Join(", ", comps)) + "), so only a top-level \"DB.member\" can be bound.");
            }
            return member;
        }
    }
}
