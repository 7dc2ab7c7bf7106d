/*
 * Reads and edits WinCC Unified HMI software through the Openness API for a command-line tool. It
 * covers screens and their items, dynamizations and mapping-table entries, runtime settings, tags,
 * generic object compositions, export, import, validation, and moving a whole screen as a
 * dictionary article. Each public verb resolves the one HmiSoftware with Target, finds its object
 * and builds a result dictionary that echoes the request. Verbs that change the project write only
 * when apply is true, so a call without apply is a dry run. Writes pass through Assign, which
 * walks dotted paths with Descend, converts text with Coerce and sends event paths to their
 * handlers. ExportScreen and ImportScreen share one article layout, built by Capture and replayed
 * by ScreenImport.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security;
using Newtonsoft.Json.Linq;
using Siemens.Engineering;
using Siemens.Engineering.HmiUnified;
using Siemens.Engineering.HmiUnified.Common;
using Siemens.Engineering.HmiUnified.Cpm;
using Siemens.Engineering.HmiUnified.HmiAlarm;
using Siemens.Engineering.HmiUnified.HmiConnections;
using Siemens.Engineering.HmiUnified.HmiLogging;
using Siemens.Engineering.HmiUnified.HmiTags;
using Siemens.Engineering.HmiUnified.Scripts;
using Siemens.Engineering.HmiUnified.UI.Base;
using Siemens.Engineering.HmiUnified.UI.Dynamization;
using Siemens.Engineering.HmiUnified.UI.Dynamization.Flashing;
using Siemens.Engineering.HmiUnified.UI.Dynamization.Script;
using Siemens.Engineering.HmiUnified.UI.Dynamization.Tag;
using Siemens.Engineering.HmiUnified.UI.Screens;
using Siemens.Engineering.HmiUnified.UI.ScreenGroup;
using Siemens.Engineering.HmiUnified.UI.Shapes;

namespace Tia.Core
{
    /// <summary>WinCC Unified (V21) HMI engineering through Openness.</summary>
    // Refused on purpose, measured 2026-09-05: Create<MappingTableEntrySimple>()
    // kills the whole TIA Portal instance, with ConditionType None as well as
    // with Expression, and so does creating any entry while the mapping table's
    // ConditionType is still None. ValueConverter.MappingTable.ConditionType is
    // chosen first (Range, Bitmask, Singlebit, Expression); then its Entries
    // take new rows.
    public static class Unified
    {
        // ---------- dynamizations ----------

        private static readonly string[] DynKindNames = { "expression", "flashing", "resourcelist", "script", "tag", "tagparameter" };

        /// <summary>
        /// Maps a --kind word, case-insensitively, to the dynamization type that the generic
        /// Create&lt;T&gt; is closed over. A null kind becomes an empty string and falls to the
        /// default, so a missing or unknown kind throws with the names from DynKindNames.
        /// SetDynamization also uses this mapping to check that a requested kind fits the type
        /// already present.
        /// </summary>
        private static Type DynType(string kind)
        {
            switch ((kind ?? "").ToLowerInvariant())
            {
                case "tag": return typeof(TagDynamization);
                case "expression": return typeof(ExpressionDynamization);
                case "resourcelist": return typeof(ResourceListDynamization);
                case "tagparameter": return typeof(TagParameterDynamization);
                case "flashing": return typeof(FlashingDynamization);
                case "script": return typeof(ScriptDynamization);
                default: throw new ArgumentException("--kind takes one of: " + string.Join(", ", DynKindNames) + ". Got '" + kind + "'.");
            }
        }

        /// <summary>
        /// Maps a word to the entry type that AddMappingEntry creates through the generic
        /// Create&lt;T&gt;, and only "range" has one. "simple" throws before any Portal call. Every
        /// other word, null included, returns null so the caller can report the full list.
        /// singlebit and multibit never reach this method because the caller sends them to the bit
        /// overload first.
        /// </summary>
        private static Type EntryType(string kind)
        {
            switch ((kind ?? "").ToLowerInvariant())
            {
                case "range": return typeof(MappingTableEntryRange);
                case "simple": throw new InvalidOperationException(
                    "--kind simple is refused on purpose: Create<MappingTableEntrySimple>() kills the whole TIA Portal instance (measured 2026-09-05, with ConditionType None and Expression). The verb reads a simple entry that already exists; it does not create one.");
                default: return null;
            }
        }

        // The screen itself without --item, else the named item on it.
        private static object DynOwner(TiaSession session, string deviceName, string screenName, string itemName, out string device, out string screen)
        {
            // Resolves the device's software first, then the screen by bare name or group path.
            // The out values carry the resolved names back for the result echo, so they are set
            // before the item lookup that may throw.
            var target = Target(session, deviceName);
            var found = FindScreen(target.Value, screenName);
            device = target.Key;
            screen = found.Name;
            // Without --item the screen itself is the owner, so screen-level dynamizations go
            // through the same code as item ones.
            if (itemName == null) return found;
            var item = found.ScreenItems.Find(itemName);
            if (item == null) throw new InvalidOperationException(
                "Item '" + itemName + "' not found in screen '" + found.Name + "'. Items: " + string.Join(", ", found.ScreenItems.Select(i => i.Name)) + ".");
            return item;
        }

        // A property named Interface.<entry>[.<entry>...] lives on the item's
        // Interface entries: the owner becomes the entry, the property its Value.
        private static object InterfaceOwner(object owner, ref string property)
        {
            // Only a property spelled with the "Interface." prefix, on an owner that has a
            // non-null Interface member, is redirected. Anything else returns the owner unchanged
            // and leaves property as given.
            if (property == null || !property.StartsWith("Interface.", StringComparison.Ordinal) || Property(owner, "Interface") == null) return owner;
            string member = "Interface";
            // Walks one entry per dotted segment. The first is looked up in the owner's Interface
            // composition and each later one in the previous entry's Properties, through a
            // Find(string) located by reflection. Example: "Interface.Motor.Speed" finds Motor in
            // Interface, then Speed in Motor's Properties, and the caller then works on Speed's
            // Value.
            foreach (var entry in property.Substring("Interface.".Length).Split('.'))
            {
                object composition = Property(owner, member);
                object found = composition.GetType().GetMethod("Find", new[] { typeof(string) }).Invoke(composition, new object[] { entry });
                if (found == null) throw new InvalidOperationException(
                    "Interface entry '" + entry + "' not found in '" + property + "'. set-unified-item --item <I> lists the Interface entries.");
                owner = found;
                member = "Properties";
            }
            // The caller's property is rewritten through ref, so later lookups, messages and the
            // result echo name "Value" rather than the dotted path.
            property = "Value";
            return owner;
        }

        private static DynamizationBaseComposition DynamizationsOf(object owner)
        {
            // Read by reflection, so a screen, an item or an interface entry can all be passed.
            // The as-cast turns a missing or differently typed member into the error below.
            var dynamizations = Property(owner, "Dynamizations") as DynamizationBaseComposition;
            if (dynamizations == null) throw new InvalidOperationException("'" + owner.GetType().Name + "' carries no Dynamizations composition.");
            return dynamizations;
        }

        private static DynamizationBase FindDynamization(DynamizationBaseComposition composition, string property)
        {
            // A Find that throws EngineeringException or ArgumentException for a name it does not
            // accept is treated like one that finds nothing, so callers only test for null.
            try { return composition.Find(property); }
            catch (EngineeringException) { return null; }
            catch (ArgumentException) { return null; }
        }

        private static object MappingTableOf(DynamizationBase dynamization)
        {
            // Only dynamizations with a ValueConverter property get past the first step. For the
            // others Property returns null and the whole chain yields null, which EntriesOf and
            // AddMappingEntry read as "no mapping table".
            object converter = Property(dynamization, "ValueConverter");
            return converter == null ? null : Property(converter, "MappingTable");
        }

        private static MappingTableEntryBaseComposition EntriesOf(DynamizationBase dynamization)
        {
            object table = MappingTableOf(dynamization);
            return table == null ? null : Property(table, "Entries") as MappingTableEntryBaseComposition;
        }

        private static List<object> EntryRows(MappingTableEntryBaseComposition entries)
        {
            // A null composition yields an empty list, so callers can serialize the result without
            // checking first.
            var rows = new List<object>();
            if (entries == null) return rows;
            int index = 0;
            foreach (MappingTableEntryBase entry in entries)
            {
                var row = Attributes(entry, 0);
                // The index is the position in enumeration order. It is the same number
                // SetMappingEntry and DeleteMappingEntry pass to the composition's indexer, so a
                // row printed here can be addressed directly.
                row["index"] = index++;
                row["kind"] = entry.GetType().Name;
                rows.Add(row);
            }
            return rows;
        }

        private static Dictionary<string, object> DynRow(DynamizationBase dynamization)
        {
            // Depth 1 expands one level of nested attribute objects into dictionaries; objects
            // nested deeper appear as their text.
            var row = Attributes(dynamization, 1);
            // PropertyName is read through Try, so a dynamization that fails to report it still
            // yields a row, with null in that field.
            row["property"] = Try(() => dynamization.PropertyName);
            row["kind"] = dynamization.GetType().Name;
            var entries = EntriesOf(dynamization);
            // mappingEntries is added only when a mapping table exists. Its absence in the output
            // therefore means there is no table, not that the table is empty.
            if (entries != null) row["mappingEntries"] = EntryRows(entries);
            return row;
        }

        public static object ListDynamizations(TiaSession session, string deviceName, string screenName, string itemName)
        {
            string device, screen;
            // The owner is either the screen or the named item. The result lists the owner's
            // dynamizations and, for a screen, also the items that carry any.
            object owner = DynOwner(session, deviceName, screenName, itemName, out device, out screen);
            var result = new Dictionary<string, object>
            {
                { "device", device },
                { "screen", screen },
                { "item", itemName },
                { "dynamizations", DynamizationsOf(owner).Cast<DynamizationBase>().Select(d => (object)DynRow(d)).ToList() },
            };
            if (itemName == null)
            {
                var items = new List<object>();
                // Counts each item through Try. An item type without a Dynamizations composition
                // makes DynamizationsOf throw, gets null and is left out, and items with zero
                // dynamizations are left out too.
                foreach (var item in ((HmiScreen)owner).ScreenItems)
                {
                    object count = Try(() => DynamizationsOf(item).Count);
                    if (count != null && !count.Equals(0)) items.Add(new Dictionary<string, object> { { "item", item.Name }, { "count", count } });
                }
                result["items"] = items;
            }
            return result;
        }

        public static object SetDynamization(TiaSession session, string deviceName, string screenName, string itemName, string property, string kind,
            IEnumerable<string> sets, bool apply)
        {
            string device, screen;
            object owner = DynOwner(session, deviceName, screenName, itemName, out device, out screen);
            // Interface.<entry> properties are redirected before the lookup, so the rest of the
            // method works on the entry's Value like any other property.
            owner = InterfaceOwner(owner, ref property);
            var dynamizations = DynamizationsOf(owner);
            var existing = FindDynamization(dynamizations, property);
            // Each --set becomes a name/value pair. A name may be a dotted path such as
            // ValueConverter.MappingTable.ConditionType, which Assign walks with Descend.
            var attributes = Pairs(sets);
            var result = new Dictionary<string, object>
            {
                { "device", device },
                { "screen", screen },
                { "item", itemName },
                { "property", property },
                { "exists", existing != null },
                { "kinds", existing == null && kind == null ? DynKindNames.ToList() : null },
                { "applied", apply },
            };
            // There is nothing to act on yet, so the result lists the kinds that can be created.
            // The call never writes here, whatever apply says.
            if (existing == null && kind == null)
            {
                result["note"] = "Property '" + property + "' has no dynamization yet: --kind creates one.";
                result["applied"] = false;
                return result;
            }
            // An existing dynamization with no --set is a read: its row is shown and applied is
            // forced to false.
            if (existing != null && attributes.Count == 0)
            {
                result["dynamization"] = DynRow(existing);
                result["applied"] = false;
                return result;
            }
            // For an existing dynamization its runtime type wins over --kind; a new one takes the
            // type that kind names.
            Type type = existing != null ? existing.GetType() : DynType(kind);
            result["kind"] = type.Name;
            result["set"] = attributes.Select(p => p.Key + "=" + p.Value).ToList();
            // A --kind given for an existing dynamization must name its type or a base of it,
            // which IsAssignableFrom checks. Otherwise the call refuses rather than change the
            // type in place.
            if (existing != null && kind != null && !DynType(kind).IsAssignableFrom(type)) throw new InvalidOperationException(
                "Property '" + property + "' already has a " + type.Name + ": delete-dynamization first, the kind is fixed at creation.");
            // In a dry run an existing dynamization shows each pair's current value next to the
            // new text, while a new one shows only kind and set. Values are not converted on this
            // path, so a value of the wrong form only fails with apply.
            if (!apply)
            {
                if (existing != null) result["changes"] = attributes.Select(p => (object)new Dictionary<string, object>
                    {
                        { "name", p.Key },
                        { "from", Try(() => Attribute(existing, p.Key)) },
                        { "to", p.Value },
                    }).ToList();
                return result;
            }
            var dynamization = existing;
            if (dynamization == null)
            {
                // Create<T>(string) is reached by reflection because the type is only known at run
                // time. The first generic method definition named Create is closed over the chosen
                // type and invoked with the property name.
                var create = typeof(DynamizationBaseComposition).GetMethods().First(m => m.Name == "Create" && m.IsGenericMethodDefinition);
                dynamization = (DynamizationBase)create.MakeGenericMethod(type).Invoke(dynamizations, new object[] { property });
                result["created"] = type.Name;
            }
            // Pairs are written in --set order after creation. When one throws, the dynamization
            // stays created and the pairs before it stay written.
            foreach (var pair in attributes) Assign(dynamization, pair.Key, pair.Value);
            result["dynamization"] = DynRow(dynamization);
            return result;
        }

        public static object DeleteDynamization(TiaSession session, string deviceName, string screenName, string itemName, string property, bool apply)
        {
            string device, screen;
            // Owner resolution is the same as in SetDynamization, Interface redirection included,
            // so deletion accepts the same --property spelling.
            object owner = DynOwner(session, deviceName, screenName, itemName, out device, out screen);
            owner = InterfaceOwner(owner, ref property);
            var dynamization = FindDynamization(DynamizationsOf(owner), property);
            var result = new Dictionary<string, object>
            {
                { "device", device },
                { "screen", screen },
                { "item", itemName },
                { "property", property },
                { "exists", dynamization != null },
                { "kind", dynamization == null ? null : dynamization.GetType().Name },
                { "applied", apply },
            };
            // The result is built before this check but is never returned when nothing is found. A
            // missing dynamization is therefore an error even on a dry run.
            if (dynamization == null) throw new InvalidOperationException("Property '" + property + "' has no dynamization to delete.");
            if (apply)
            {
                // Without apply the result only reports the kind that is there and nothing is
                // removed.
                dynamization.Delete();
                result["deleted"] = true;
            }
            return result;
        }

        public static object AddMappingEntry(TiaSession session, string deviceName, string screenName, string itemName, string property, string kind,
            IEnumerable<string> sets, bool apply)
        {
            string device, screen;
            object owner = DynOwner(session, deviceName, screenName, itemName, out device, out screen);
            // Keeps the property as the caller spelled it, before InterfaceOwner rewrites it to
            // Value, so the hint below repeats the --property the user should pass.
            string asked = property;
            owner = InterfaceOwner(owner, ref property);
            var dynamization = FindDynamization(DynamizationsOf(owner), property);
            if (dynamization == null) throw new InvalidOperationException("Property '" + property + "' has no dynamization: set-dynamization --kind creates one first.");
            var entries = EntriesOf(dynamization);
            if (entries == null) throw new InvalidOperationException(
                dynamization.GetType().Name + " carries no ValueConverter.MappingTable: only the kinds that convert a value (tag, expression) have a mapping table.");
            // ConditionType is read off the mapping table through Attribute, which returns an enum
            // as its text. Try maps a failed read to null, and Convert.ToString turns that null
            // into an empty string.
            string condition = Convert.ToString(Try(() => Attribute(MappingTableOf(dynamization), "ConditionType")));
            // An empty or None condition is refused before any Create call reaches the Portal. The
            // message tells the user to choose the condition first through set-dynamization.
            if (string.IsNullOrEmpty(condition) || condition.Equals("None", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(
                "The mapping table has ConditionType '" + (string.IsNullOrEmpty(condition) ? "?" : condition) +
                "': creating an entry now kills the whole TIA Portal instance. Choose the condition first, with set-dynamization --property " + asked +
                " --set ValueConverter.MappingTable.ConditionType=Range|Bitmask|Singlebit|Expression.");
            var attributes = Pairs(sets);
            // singlebit and multibit select the non-generic Create(BitDynamizationType) overload.
            // Any other kind leaves bits null and goes through EntryType.
            BitDynamizationType? bits =
                kind != null && kind.Equals("singlebit", StringComparison.OrdinalIgnoreCase) ? BitDynamizationType.SingleBit
                : kind != null && kind.Equals("multibit", StringComparison.OrdinalIgnoreCase) ? BitDynamizationType.MultiBit
                : (BitDynamizationType?)null;
            Type entryType = null;
            if (!bits.HasValue)
            {
                // EntryType returns the range type, throws for simple, or returns null for
                // anything else. That null becomes this argument error listing all four accepted
                // kinds.
                entryType = EntryType(kind);
                if (entryType == null) throw new ArgumentException("--kind takes one of: simple, range, singlebit, multibit. Got '" + kind + "'.");
            }
            var result = new Dictionary<string, object>
            {
                { "device", device },
                { "screen", screen },
                { "item", itemName },
                { "property", property },
                { "kind", kind },
                { "conditionType", condition },
                { "entriesBefore", entries.Count },
                { "set", attributes.Select(p => p.Key + "=" + p.Value).ToList() },
                { "applied", apply },
            };
            // The dry run stops here. The kind and condition are checked, but no entry exists yet
            // and no value has been converted.
            if (!apply) return result;
            var created = new List<MappingTableEntryBase>();
            // The bit overload returns a collection rather than one entry. Every entry in it is
            // collected, and each one then gets all the --set pairs.
            if (bits.HasValue) created.AddRange(((IEnumerable)entries.Create(bits.Value)).Cast<MappingTableEntryBase>());
            else
            {
                // Range entries go through the parameterless generic Create<T>(), closed over
                // MappingTableEntryRange by reflection.
                var create = typeof(MappingTableEntryBaseComposition).GetMethods().First(m => m.Name == "Create" && m.IsGenericMethodDefinition);
                created.Add((MappingTableEntryBase)create.MakeGenericMethod(entryType).Invoke(entries, null));
            }
            foreach (var entry in created)
                foreach (var pair in attributes) Assign(entry, pair.Key, pair.Value);
            // A single created entry is reported by its type name; several are reported as a list
            // of names.
            result["created"] = created.Count == 1 ? (object)created[0].GetType().Name : created.Select(e => (object)e.GetType().Name).ToList();
            return result;
        }

        public static object SetMappingEntry(TiaSession session, string deviceName, string screenName, string itemName, string property, int index,
            IEnumerable<string> sets, bool apply)
        {
            MappingTableEntryBaseComposition entries;
            // EntryTarget resolves the owner, the dynamization and the entries composition, and
            // checks the index range, so the indexer below gets a valid position.
            var result = EntryTarget(session, deviceName, screenName, itemName, property, index, out entries);
            var entry = entries[index];
            var attributes = Pairs(sets);
            result["kind"] = entry.GetType().Name;
            // applied is true only when something was written. A call with no --set is a read even
            // with apply.
            result["applied"] = apply && attributes.Count != 0;
            if (attributes.Count == 0)
            {
                // With no pairs, the entry's attributes are returned at depth 0, with nested
                // objects as text.
                result["entry"] = Attributes(entry, 0);
                return result;
            }
            result["changes"] = attributes.Select(p => (object)new Dictionary<string, object>
                {
                    { "name", p.Key },
                    { "from", Try(() => Attribute(entry, p.Key)) },
                    { "to", p.Value },
                }).ToList();
            // Without apply nothing is converted or written, so the changes list is the whole dry
            // run. With apply each pair is written in order.
            if (apply)
                foreach (var pair in attributes) Assign(entry, pair.Key, pair.Value);
            return result;
        }

        private static Dictionary<string, object> EntryTarget(TiaSession session, string deviceName, string screenName, string itemName, string property, int index,
            out MappingTableEntryBaseComposition entries)
        {
            string device, screen;
            object owner = DynOwner(session, deviceName, screenName, itemName, out device, out screen);
            owner = InterfaceOwner(owner, ref property);
            var dynamization = FindDynamization(DynamizationsOf(owner), property);
            if (dynamization == null) throw new InvalidOperationException("Property '" + property + "' has no dynamization.");
            entries = EntriesOf(dynamization);
            // A dynamization without a mapping table counts as zero entries, so every index fails
            // the same way. Valid indexes run from 0 to Count-1, the numbers EntryRows prints.
            if (entries == null || index < 0 || index >= entries.Count) throw new InvalidOperationException(
                "Entry index " + index + " is out of range: the table has " + (entries == null ? 0 : entries.Count) + " entries (list-dynamizations numbers them).");
            return new Dictionary<string, object>
            {
                { "device", device },
                { "screen", screen },
                { "item", itemName },
                { "property", property },
                { "index", index },
            };
        }

        public static object DeleteMappingEntry(TiaSession session, string deviceName, string screenName, string itemName, string property, int index, bool apply)
        {
            MappingTableEntryBaseComposition entries;
            var result = EntryTarget(session, deviceName, screenName, itemName, property, index, out entries);
            var entry = entries[index];
            result["kind"] = entry.GetType().Name;
            // Counted before the delete, so the output shows the table size the index referred to.
            result["entriesBefore"] = entries.Count;
            result["applied"] = apply;
            if (apply) entry.Delete();
            return result;
        }

        internal static IEnumerable<KeyValuePair<string, HmiScreen>> AllScreens(HmiSoftware sw)
        {
            // Top-level screens come first, keyed by their plain name; grouped screens follow,
            // keyed by their slash path. Example: screen Main in group Line1 inside group Area
            // yields the key "Area/Line1/Main".
            foreach (var s in sw.Screens) { yield return new KeyValuePair<string, HmiScreen>(s.Name, s); }
            foreach (var g in sw.ScreenGroups) foreach (var s in GroupTree(g, g.Name + "/")) { yield return s; }
        }

        private static IEnumerable<KeyValuePair<string, HmiScreen>> GroupTree(HmiScreenGroup g, string prefix)
        {
            foreach (var s in g.Screens) { yield return new KeyValuePair<string, HmiScreen>(prefix + s.Name, s); }
            // Depth-first: a group's own screens come before those of its subgroups, and each
            // subgroup adds its name and a slash to the prefix.
            foreach (var sub in g.Groups) foreach (var s in GroupTree(sub, prefix + sub.Name + "/")) { yield return s; }
        }

        internal static HmiScreen AnyScreen(HmiSoftware sw, string name)
        {
            // A top-level screen found by Find wins. Otherwise the first screen in AllScreens
            // order whose path key or bare name matches exactly is taken, so a bare name shared by
            // screens in two groups resolves to whichever comes first.
            return sw.Screens.Find(name)
                ?? AllScreens(sw).Where(p => p.Key == name || p.Value.Name == name).Select(p => p.Value).FirstOrDefault();
        }

        internal static HmiScreenComposition GroupScreens(HmiSoftware sw, string group)
        {
            // A null or empty group means the software's top-level Screens.
            if (string.IsNullOrEmpty(group)) return sw.Screens;
            HmiScreenGroup g = null;
            foreach (var segment in group.Split('/'))
            {
                HmiScreenGroupComposition parent = g == null ? sw.ScreenGroups : g.Groups;
                // Each segment is found or created, so groups that do not exist yet are made on
                // the way. Example: "Area/Line1" finds or creates Area under ScreenGroups, then
                // Line1 under Area's Groups, and returns Line1's Screens.
                g = parent.Find(segment) ?? parent.Create(segment);
            }
            return g.Screens;
        }

        private static HmiScreen FindScreen(HmiSoftware sw, string name)
        {
            // The lookup accepts a bare name or a group path. The not-found message lists every
            // screen by its path.
            if (name == null) throw new ArgumentException("--screen is required (unified-info lists the screens).");
            var screen = AnyScreen(sw, name);
            if (screen == null) throw new InvalidOperationException(
                "Screen '" + name + "' not found in '" + sw.Name + "'. Screens: " + string.Join(", ", AllScreens(sw).Select(s => s.Key)) + ".");
            return screen;
        }

        // ---------- screens and items ----------

        public static object CreateScreen(TiaSession session, string deviceName, string name, string group, bool apply)
        {
            var target = Target(session, deviceName);
            var result = new Dictionary<string, object>
            {
                { "device", target.Key },
                { "hmi", target.Value.Name },
                { "screen", name },
                { "group", group },
                { "exists", AnyScreen(target.Value, name) != null },
                { "applied", apply },
            };
            if (!apply) return result;
            // Existence is checked again at apply time across all groups, not only in the target
            // group, so a name used anywhere in the software is refused.
            if (AnyScreen(target.Value, name) != null) throw new InvalidOperationException("Screen '" + name + "' already exists.");
            // GroupScreens may create missing groups; this line runs only with apply.
            var screen = GroupScreens(target.Value, group).Create(name);
            result["created"] = screen.Name;
            return result;
        }

        public static object DeleteScreen(TiaSession session, string deviceName, string name, bool apply)
        {
            var target = Target(session, deviceName);
            // The item names are read through Try, so a screen whose items cannot be listed is
            // still reported, with null in that field.
            var screen = FindScreen(target.Value, name);
            var result = new Dictionary<string, object>
            {
                { "device", target.Key },
                { "screen", screen.Name },
                { "items", Try(() => screen.ScreenItems.Select(i => i.Name).ToList()) },
                { "applied", apply },
            };
            if (apply) screen.Delete();
            return result;
        }

        public static object DeleteItem(TiaSession session, string deviceName, string screenName, string itemName, bool apply)
        {
            var target = Target(session, deviceName);
            var screen = FindScreen(target.Value, screenName);
            var item = screen.ScreenItems.Find(itemName);
            if (item == null) throw new InvalidOperationException(
                "Item '" + itemName + "' not found in screen '" + screen.Name + "'. Items: " + string.Join(", ", screen.ScreenItems.Select(i => i.Name)) + ".");
            var result = new Dictionary<string, object>
            {
                { "device", target.Key },
                { "screen", screen.Name },
                { "item", item.Name },
                { "kind", item.GetType().Name },
                { "applied", apply },
            };
            // Without apply only the item's name and type are reported.
            if (apply) item.Delete();
            return result;
        }

        public static object ListItems(TiaSession session, string deviceName, string screenName)
        {
            var target = Target(session, deviceName);
            var screen = FindScreen(target.Value, screenName);
            // Geometry is read through Attribute and Try. An item type lacking Left, Top, Width or
            // Height reports null for that field instead of failing the whole list.
            return new Dictionary<string, object>
            {
                { "device", target.Key },
                { "screen", screen.Name },
                { "items", screen.ScreenItems.Select(i => new Dictionary<string, object>
                    {
                        { "item", i.Name },
                        { "kind", i.GetType().Name },
                        { "left", Try(() => Attribute(i, "Left")) },
                        { "top", Try(() => Attribute(i, "Top")) },
                        { "width", Try(() => Attribute(i, "Width")) },
                        { "height", Try(() => Attribute(i, "Height")) },
                        { "visible", Try(() => i.Visible) },
                    }).ToList() },
            };
        }

        public static object AddItem(TiaSession session, string deviceName, string screenName, string kind, string name, string containedType,
            IEnumerable<string> sets, bool apply)
        {
            var target = Target(session, deviceName);
            var screen = FindScreen(target.Value, screenName);
            // Without --kind the call only lists the creatable item type names; nothing else is
            // checked.
            if (kind == null)
                return new Dictionary<string, object>
                {
                    { "device", target.Key },
                    { "screen", screen.Name },
                    { "kinds", Kinds() },
                    { "note", "--kind takes any of these (the Hmi prefix is optional)." },
                };
            // KindType accepts the type name with or without its Hmi prefix, case-insensitively.
            // It throws for an unknown name before anything is written.
            var type = KindType(kind);
            var attributes = Pairs(sets);
            var result = new Dictionary<string, object>
            {
                { "device", target.Key },
                { "screen", screen.Name },
                { "item", name },
                { "kind", type.Name },
                { "type", containedType },
                { "exists", screen.ScreenItems.Find(name) != null },
                { "set", attributes.Select(p => p.Key + "=" + p.Value).ToList() },
                { "applied", apply },
            };
            if (!apply) return result;
            // Duplicate names are refused only at apply time; the dry run reports exists instead.
            if (screen.ScreenItems.Find(name) != null) throw new InvalidOperationException("Item '" + name + "' already exists in screen '" + screen.Name + "'.");
            // CreateItem picks the Create overload from whether a contained type is given. The
            // --set pairs are then written onto the new item, so a failing pair leaves the item
            // created with the earlier pairs set.
            var created = (HmiScreenItemBase)CreateItem(screen.ScreenItems, type, name, containedType);
            foreach (var pair in attributes) Assign(created, pair.Key, pair.Value);
            result["created"] = created.Name;
            return result;
        }

        // A contained type given as a GUID names a custom control: its package
        // carries the name the composition creates it with. A faceplate takes
        // its type after creation, through ContainedType.
        internal static object CreateItem(HmiScreenItemBaseComposition items, Type type, string name, string containedType)
        {
            // A value starting with a brace is taken as a GUID and replaced by the control name
            // from its package. A faceplate container keeps the raw text.
            if (containedType != null && containedType.StartsWith("{") && type.Name != "HmiFaceplateContainer")
                containedType = ControlName(items.Parent, containedType);
            bool faceplate = containedType != null && type.Name == "HmiFaceplateContainer";
            // Arity chooses between the generic Create(name) and Create(name, containedType). A
            // faceplate, or an item without a contained type, uses the one-parameter form; a
            // custom control with a type uses the two-parameter form.
            int arity = containedType == null || faceplate ? 1 : 2;
            var create = typeof(HmiScreenItemBaseComposition).GetMethods()
                .First(m => m.Name == "Create" && m.IsGenericMethodDefinition && m.GetParameters().Length == arity);
            var created = (IEngineeringObject)create.MakeGenericMethod(type).Invoke(items,
                arity == 1 ? new object[] { name } : new object[] { name, containedType });
            if (faceplate) created.SetAttribute("ContainedType", containedType);
            return created;
        }

        // The control name in the manifest of the custom control package, looked
        // up in the project's UserFiles and then in the installation's folder;
        // the GUID itself when no package names it.
        private static string ControlName(IEngineeringObject owner, string guid)
        {
            var folders = new List<string>();
            // Climbs Parent links from the owner of the item composition up to the Project, whose
            // folder holds UserFiles/CustomControls. A chain that reaches no Project adds no
            // project folder.
            for (var node = owner; node != null; node = ((IEngineeringInstance)node).Parent)
                if (node is Project)
                {
                    folders.Add(Path.Combine(((Project)node).Path.DirectoryName, "UserFiles", "CustomControls"));
                    break;
                }
            // Then walks up from the folder of the loaded engineering assembly to the first
            // ancestor that has Data/Hmi/CustomControls. The project folder stays first in the
            // search order.
            for (string dir = Path.GetDirectoryName(typeof(Project).Assembly.Location); dir != null; dir = Path.GetDirectoryName(dir))
                if (Directory.Exists(Path.Combine(dir, "Data", "Hmi", "CustomControls")))
                {
                    folders.Add(Path.Combine(dir, "Data", "Hmi", "CustomControls"));
                    break;
                }
            foreach (var folder in folders)
            {
                // The package file name is the GUID text upper-cased with braces kept, plus .zip.
                string package = Path.Combine(folder, guid.ToUpperInvariant() + ".zip");
                if (!File.Exists(package)) continue;
                using (var archive = ZipFile.OpenRead(package))
                {
                    var manifest = archive.GetEntry("manifest.json");
                    // A package without manifest.json moves on to the next folder. A manifest
                    // without control.identity.name returns the GUID at once, without searching
                    // further.
                    if (manifest == null) continue;
                    using (var reader = new StreamReader(manifest.Open()))
                        return (string)JObject.Parse(reader.ReadToEnd()).SelectToken("control.identity.name") ?? guid;
                }
            }
            return guid;
        }

        public static object SetItem(TiaSession session, string deviceName, string screenName, string itemName, IEnumerable<string> sets, string part, bool apply)
        {
            var target = Target(session, deviceName);
            var screen = FindScreen(target.Value, screenName);
            var item = screen.ScreenItems.Find(itemName);
            if (item == null) throw new InvalidOperationException(
                "Item '" + itemName + "' not found in screen '" + screen.Name + "'. Items: " + string.Join(", ", screen.ScreenItems.Select(i => i.Name)) + ".");
            var attributes = Pairs(sets);
            var result = new Dictionary<string, object>
            {
                { "device", target.Key },
                { "screen", screen.Name },
                { "item", item.Name },
                { "kind", item.GetType().Name },
                { "applied", apply },
            };
            // With no --set this is a read of the item or one of its parts, never a write.
            if (attributes.Count == 0)
            {
                object shown = item;
                if (!string.IsNullOrEmpty(part))
                {
                    string leaf;
                    // Descend walks every segment but the last, so the dummy ".Name" leaf makes it
                    // walk the whole part path and return the part object itself. Example: part
                    // "Header" yields the item's Header object, and the leaf is discarded.
                    shown = Descend(item, part + ".Name", out leaf);
                    result["part"] = part;
                    result["kind"] = shown.GetType().Name;
                }
                result["attributes"] = Attributes(shown, 1);
                result["compositions"] = Compositions(shown);
                // Event handlers are listed only for the item itself, not for a part.
                if (ReferenceEquals(shown, item)) result["events"] = EventsOf(item);
                result["applied"] = false;
                return result;
            }
            var changes = new List<object>();
            foreach (var pair in attributes)
            {
                // Event paths read the handler's script code, and other names read the attribute
                // value through Try, so a failed attribute read shows null as from.
                object from = IsEvent(pair.Key) ? EventScript(item, pair.Key) : Try(() => Attribute(item, pair.Key));
                changes.Add(new Dictionary<string, object>
                {
                    { "name", pair.Key },
                    { "from", from },
                    { "to", pair.Value },
                });
                // With apply false, Assign still converts the value, so a value that does not fit
                // the attribute's type throws during the dry run. Event paths are skipped entirely
                // when not writing.
                Assign(item, pair.Key, pair.Value, apply);
            }
            result["changes"] = changes;
            return result;
        }

        // ---------- runtime settings ----------

        public static object SetSetting(TiaSession session, string deviceName, string name, string value, string ownerName, bool apply)
        {
            var target = Target(session, deviceName);
            // The candidate owners are the runtime settings object plus the settings objects it
            // holds, each with a display key from Owners.
            var owners = Owners(target.Value.RuntimeSettings);
            if (ownerName != null)
            {
                // --owner matches those keys case-insensitively and narrows the search; every
                // matching key is kept.
                var picked = owners.Where(o => string.Equals(o.Key, ownerName, StringComparison.OrdinalIgnoreCase)).ToList();
                if (picked.Count == 0) throw new InvalidOperationException(
                    "No settings owner named '" + ownerName + "'. Owners here: " + string.Join(", ", owners.Select(o => o.Key).ToArray()) + ".");
                owners = picked;
            }
            // Without --name, every owner's attributes at depth 0 are listed and nothing is
            // written.
            if (name == null)
                return new Dictionary<string, object>
                {
                    { "device", target.Key },
                    { "settings", owners.Select(o => (object)new Dictionary<string, object>
                        {
                            { "owner", o.Key },
                            { "attributes", Attributes(o.Value) },
                        }).ToList() },
                };
            var holders = new List<KeyValuePair<string, object>>();
            // Holders are the owners on which the name reads without throwing. Attribute falls
            // back to a bare property, so a plain .NET property counts too.
            foreach (var owner in owners)
            {
                try { Attribute(owner.Value, name); }
                catch { continue; }
                holders.Add(owner);
            }
            // The same name on two owners is refused unless --owner narrowed the list. When
            // --owner keeps several holders, the first in list order is used.
            if (holders.Count > 1 && ownerName == null) throw new InvalidOperationException(
                "Setting '" + name + "' exists in more than one owner: " + string.Join(", ", holders.Select(o => o.Key).ToArray()) + ". Pick one with --owner.");
            foreach (var owner in holders)
            {
                object current;
                // The value is read again for the result. A holder whose second read fails is
                // skipped, and the first one that succeeds returns.
                try { current = Attribute(owner.Value, name); }
                catch { continue; }
                var result = new Dictionary<string, object>
                {
                    { "device", target.Key },
                    { "owner", owner.Key },
                    { "name", name },
                    { "from", current },
                    { "to", value },
                    { "applied", apply && value != null },
                };
                // Without a value the call is a read. With a value and no apply, Assign only
                // converts it and writes nothing.
                if (value != null) Assign(owner.Value, name, value, apply);
                return result;
            }
            // Reached when no owner holds the name, the case of an empty holder list included.
            throw new InvalidOperationException("No runtime setting named '" + name + "'. Run without --name to see what each settings object exposes.");
        }

        // The runtime settings object and the settings objects it holds, single
        // ones by property name and listed ones by language (or index).
        private static List<KeyValuePair<string, object>> Owners(object settings)
        {
            // The settings object itself is always the first entry, keyed RuntimeSettings. A null
            // settings object yields just that entry.
            var owners = new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("RuntimeSettings", settings) };
            if (settings == null) return owners;
            foreach (var p in settings.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // Indexers are skipped, and so is Parent, which would lead out of the settings
                // tree.
                if (p.GetIndexParameters().Length != 0 || p.Name == "Parent") continue;
                object value = null;
                // A getter that throws leaves value null and the property is ignored.
                try { value = p.GetValue(settings, null); } catch { }
                if (value is IEngineeringObject)
                {
                    owners.Add(new KeyValuePair<string, object>(p.Name, value));
                    continue;
                }
                var list = value as IEnumerable;
                // Strings are enumerable but are no settings lists, so they are excluded.
                if (list == null || value is string) continue;
                int index = 0;
                try
                {
                    foreach (var member in list)
                    {
                        if (!(member is IEngineeringObject)) continue;
                        string language = null;
                        try { language = Convert.ToString(Attribute(member, "Language")); } catch { }
                        // A member without a Language attribute, or with an empty one, is keyed by
                        // its position among the engineering members of that list. Example: a list
                        // property Items whose members carry no Language gives Items[0], Items[1].
                        if (string.IsNullOrEmpty(language)) language = index.ToString();
                        owners.Add(new KeyValuePair<string, object>(p.Name + "[" + language + "]", member));
                        index++;
                    }
                }
                catch { }
            }
            return owners;
        }

        // ---------- objects: the compositions the software and its plant views
        // carry. Each names its count plus whether it can create one, and --kind
        // takes any of these (the Hmi prefix is optional) or a path into a
        // nested composition. ------

        private static object Composition(HmiSoftware sw, string kind)
        {
            // Walks --kind split on slashes. Empty segments are skipped, so a leading or doubled
            // slash does no harm.
            object current = null;
            var path = new List<string>();
            foreach (var segment in kind.Split('/'))
            {
                if (segment.Length == 0) continue;
                object next;
                // The first segment is a property of one of the roots, the software before the
                // plant views provider. Later segments are members of a composition, found by
                // Lookup, or properties of a plain object. Example:
                // PlantViews/<view>/PlantViewNodes resolves PlantViews on a root, the view inside
                // it, then that view's PlantViewNodes property.
                if (current == null) next = Roots(sw).Select(r => PropertyNamed(r, segment)).FirstOrDefault(v => v != null);
                else if (IsComposition(current)) next = Lookup(current, segment);
                else next = PropertyNamed(current, segment);
                // Options lists what the current step offers: the root kinds, the member names of
                // a composition, or the composition-valued properties of an object.
                if (next == null) throw new InvalidOperationException(
                    "'" + segment + "' not found" + (path.Count == 0 ? "" : " under '" + string.Join("/", path) + "'") +
                    ". Options: " + string.Join(", ", Options(sw, current)) + ".");
                current = next;
                path.Add(segment);
            }
            // The path must end on a composition. An empty --kind leaves current null and fails
            // here as well.
            if (current == null || !IsComposition(current)) throw new InvalidOperationException(
                "'" + kind + "' is not a composition" + (current == null ? "" : " (it is a " + current.GetType().Name + ")") +
                ": --kind has to end on one. Options: " + string.Join(", ", Options(sw, current)) + ".");
            return current;
        }

        // The roots an object kind can be a property of: the software itself,
        // then the plant views provider found on it or on one of its parents.
        private static List<object> Roots(HmiSoftware sw, List<string> visited)
        {
            // The software is always a root, and at most one provider is added after it.
            var roots = new List<object> { sw };
            object here = sw;
            // Climbs at most 20 Parent steps. Each visited type name is recorded for the lookedIn
            // list that ListObjects shows.
            for (int i = 0; i < 20 && here != null; i++)
            {
                visited.Add(here.GetType().Name);
                // GetService is tried on each level through Try, so a level that is no service
                // provider, or whose call fails, just moves on to its parent.
                object provider = Try(() => ((IEngineeringServiceProvider)here).GetService<PlantViewsProvider>());
                if (provider != null) { roots.Add(provider); visited.Add("+PlantViewsProvider"); break; }
                here = Try(() => ((IEngineeringInstance)here).Parent);
            }
            return roots;
        }
        private static List<object> Roots(HmiSoftware sw) { return Roots(sw, new List<string>()); }

        private static object PropertyNamed(object owner, string name)
        {
            // Names are compared after Norm, and a property whose name carries an Hmi prefix
            // matches too. Example: "plant_views" matches PlantViews or HmiPlantViews. The first
            // match with a non-null value wins.
            string normal = Norm(name);
            foreach (var p in owner.GetType().GetProperties())
            {
                if (Norm(p.Name) != normal && Norm(p.Name) != "hmi" + normal) continue;
                object value = Try(() => p.GetValue(owner, null));
                if (value != null) return value;
            }
            return null;
        }

        private static List<string> Options(HmiSoftware sw, object cur)
        {
            if (cur == null) return ObjectKinds(sw).Select(k => (string)k["kind"]).ToList();
            // Members with neither a Name nor a PropertyName are left out of the option list.
            if (IsComposition(cur)) return Members(cur).Select(NameOf).Where(x => x != null).ToList();
            return cur.GetType().GetProperties()
                .Where(p => { object v = Try(() => p.GetValue(cur, null)); return v != null && IsComposition(v); })
                .Select(p => p.Name).ToList();
        }

        /// <summary>
        /// Drops dashes and underscores and lower-cases the rest, so "Alarm-Classes" and
        /// "alarm_classes" both become "alarmclasses".
        /// </summary>
        private static string Norm(string s) { return s.Replace("-", "").Replace("_", "").ToLowerInvariant(); }
        private static MethodInfo Finder(object comp) { return comp.GetType().GetMethod("Find", new[] { typeof(string) }); }
        /// <summary>
        /// Counts as a composition: any enumerable that is not a string and has a Count property.
        /// The object verbs use this test everywhere.
        /// </summary>
        private static bool IsComposition(object value)
        {
            return value is IEnumerable && !(value is string) && value.GetType().GetProperty("Count") != null;
        }

        private static List<Dictionary<string, object>> ObjectKinds(HmiSoftware sw)
        {
            return ObjectKinds(sw, new List<string>());
        }

        private static List<Dictionary<string, object>> ObjectKinds(HmiSoftware sw, List<string> visited)
        {
            var kinds = new List<Dictionary<string, object>>();
            // Every composition-valued property of each root becomes a kind. canAdd is true only
            // where the composition has Create(string), the overload AddObject uses without
            // --type.
            foreach (var root in Roots(sw, visited))
                foreach (var p in root.GetType().GetProperties())
                {
                    object value = Try(() => p.GetValue(root, null));
                    if (value == null || !IsComposition(value)) continue;
                    kinds.Add(new Dictionary<string, object>
                    {
                        { "kind", p.Name },
                        { "count", Try(() => value.GetType().GetProperty("Count").GetValue(value, null)) },
                        { "canAdd", value.GetType().GetMethod("Create", new[] { typeof(string) }) != null },
                    });
                }
            return kinds;
        }

        private static List<object> Members(object comp)
        {
            var items = new List<object>();
            // Materializes the composition so it can be searched and listed more than once.
            foreach (var item in (IEnumerable)comp) items.Add(item);
            return items;
        }

        private static string NameOf(object item)
        {
            // Name is tried first, then PropertyName, which dynamizations are keyed by. An object
            // with neither, or with a non-string value, gives null.
            foreach (var property in new[] { "Name", "PropertyName" })
            {
                var p = item.GetType().GetProperty(property);
                var value = p == null ? null : Try(() => p.GetValue(item, null)) as string;
                if (value != null) return value;
            }
            return null;
        }

        private static object Lookup(object comp, string name)
        {
            // A composition's own Find(string) is preferred and matched the way the Portal
            // implements it. Without one, the members are scanned for a case-insensitive name
            // match through NameOf.
            var finder = Finder(comp);
            if (finder != null) return finder.Invoke(comp, new object[] { name });
            return Members(comp).FirstOrDefault(o => string.Equals(NameOf(o), name, StringComparison.OrdinalIgnoreCase));
        }

        private static object MemberOf(object comp, string kind, string name)
        {
            if (name == null) throw new ArgumentException("--name is required (list-unified-objects --kind " + kind + " lists what is there).");
            var member = Lookup(comp, name);
            if (member == null) throw new InvalidOperationException(
                "'" + name + "' not found in " + kind + ". Names: " + string.Join(", ", Members(comp).Select(NameOf)) + ".");
            return member;
        }

        public static object ListObjects(TiaSession session, string deviceName, string kind)
        {
            var target = Target(session, deviceName);
            // Without --kind this lists every root composition with its count and canAdd, plus the
            // types climbed while looking for the plant views provider.
            if (kind == null)
            {
                var visited = new List<string>();
                var visible = ObjectKinds(target.Value, visited);
                return new Dictionary<string, object>
                {
                    { "device", target.Key },
                    { "kinds", visible },
                    { "lookedIn", visited },
                    { "note", "--kind takes any of these (the Hmi prefix is optional); canAdd false means the composition has no Create(name). " +
                        "A kind can also be a path into a nested composition -- PlantViews/<view>/PlantViewNodes/<node>/PlantViewNodes." },
                };
            }
            var composition = Composition(target.Value, kind);
            // Screens are listed across all groups through AllScreens, not only the top-level
            // composition, and each group path is cut from its key. Example: key "Area/Main" gives
            // group "Area", and a top-level screen gets an empty group.
            if (composition is HmiScreenComposition)
                return new Dictionary<string, object>
                {
                    { "device", target.Key },
                    { "kind", kind },
                    { "objects", AllScreens(target.Value).Select(s => new Dictionary<string, object>
                        {
                            { "name", s.Value.Name },
                            { "type", s.Value.GetType().Name },
                            { "group", s.Key.Contains("/") ? s.Key.Substring(0, s.Key.LastIndexOf('/')) : "" },
                        }).ToList() },
                };
            return new Dictionary<string, object>
            {
                { "device", target.Key },
                { "kind", kind },
                { "objects", Members(composition).Select(o => (object)new Dictionary<string, object>
                    {
                        { "name", NameOf(o) },
                        { "type", o.GetType().Name },
                    }).ToList() },
            };
        }

        public static object AddObject(TiaSession session, string deviceName, string kind, string name, string type,
            IEnumerable<string> sets, bool apply)
        {
            var target = Target(session, deviceName);
            object composition = Composition(target.Value, kind);
            // Both overloads are looked up first. --type needs Create(name, type) and its absence
            // needs Create(name), and the error says which of the two exists.
            var create = composition.GetType().GetMethod("Create", new[] { typeof(string) });
            var createWith = composition.GetType().GetMethod("Create", new[] { typeof(string), typeof(string) });
            if (type != null && createWith == null) throw new InvalidOperationException(
                "'" + kind + "' has no Create(name, type): --type is for the composition that creates the object together with a second one — PlantViewNodes creates the node already carrying a plant object of the type named here.");
            if (type == null && create == null) throw new InvalidOperationException(
                "'" + kind + "' has no Create(name): the composition is " +
                (createWith == null ? "read-only (list-unified-objects shows canAdd for each kind)." : "only creates with a type — pass --type."));
            if (name == null) throw new ArgumentException("--name is required.");
            var attributes = Pairs(sets);
            var result = new Dictionary<string, object>
            {
                { "device", target.Key },
                { "kind", kind },
                { "name", name },
                { "exists", Lookup(composition, name) != null },
                { "set", attributes.Select(p => p.Key + "=" + p.Value).ToList() },
                { "applied", apply },
            };
            if (type != null) result["type"] = type;
            if (!apply) return result;
            if (Lookup(composition, name) != null) throw new InvalidOperationException("'" + name + "' already exists in " + kind + ".");
            // The new object is whatever the chosen Create returns. The --set pairs are written
            // onto it, and its name is read back through NameOf.
            object created = type == null ? create.Invoke(composition, new object[] { name }) : createWith.Invoke(composition, new object[] { name, type });
            foreach (var pair in attributes) Assign(created, pair.Key, pair.Value);
            result["created"] = NameOf(created);
            return result;
        }

        public static object SetObject(TiaSession session, string deviceName, string kind, string name,
            IEnumerable<string> sets, bool apply)
        {
            var target = Target(session, deviceName);
            object composition = Composition(target.Value, kind);
            // MemberOf requires --name and, when the name is not found, throws with the names
            // present.
            object item = MemberOf(composition, kind, name);
            var attributes = Pairs(sets);
            var result = new Dictionary<string, object>
            {
                { "device", target.Key },
                { "kind", kind },
                { "name", NameOf(item) },
                { "type", item.GetType().Name },
                { "applied", apply },
            };
            if (attributes.Count == 0)
            {
                // Depth 2 expands two levels of nested attribute objects for reading.
                result["attributes"] = Attributes(item, 2);
                result["applied"] = false;
                return result;
            }
            var changes = new List<object>();
            foreach (var pair in attributes)
            {
                changes.Add(new Dictionary<string, object>
                {
                    { "name", pair.Key },
                    { "from", Try(() => Attribute(item, pair.Key)) },
                    { "to", pair.Value },
                });
                // Without apply, Assign still converts each value so a bad one throws; with apply
                // each pair is written in order.
                Assign(item, pair.Key, pair.Value, apply);
            }
            result["changes"] = changes;
            if (apply)
            {
                // The object is worth reading back only after the write went through.
                object fresh = Try(() => MemberOf(Composition(target.Value, kind), kind, NameOf(item))) ?? item;
                // Re-resolves the object through a fresh composition lookup by its current name,
                // falling back to the same instance. A value counts as kept when its invariant
                // text equals the written text, ignoring case. Writing "true" to a bool reads back
                // "True" and matches, while "#ff0000" written to a color reads back "#FFFF0000"
                // and is flagged with readBack.
                int changed = 0;
                foreach (Dictionary<string, object> change in changes)
                {
                    object landed = Try(() => Attribute(fresh, (string)change["name"]));
                    if (!string.Equals(Convert.ToString(landed, CultureInfo.InvariantCulture), (string)change["to"], StringComparison.OrdinalIgnoreCase))
                    {
                        change["readBack"] = landed;   // show what the Portal kept instead
                        changed++;
                    }
                }
                if (changed > 0) result["warning"] = changed + " value(s) read back different from what was written: the Portal normalized or ignored them (readBack in changes).";
            }
            return result;
        }

        public static object DeleteObject(TiaSession session, string deviceName, string kind, string name, bool apply)
        {
            var target = Target(session, deviceName);
            object composition = Composition(target.Value, kind);
            object item = MemberOf(composition, kind, name);
            // Delete() is found by reflection, so an object type without a parameterless Delete is
            // refused before anything happens.
            var remove = item.GetType().GetMethod("Delete", Type.EmptyTypes);
            if (remove == null) throw new InvalidOperationException(
                item.GetType().Name + " has no Delete(): a " + kind + " object is not removable through Openness.");
            var result = new Dictionary<string, object>
            {
                { "device", target.Key },
                { "kind", kind },
                { "name", NameOf(item) },
                { "type", item.GetType().Name },
                { "applied", apply },
            };
            if (apply) remove.Invoke(item, null);
            return result;
        }

        private static List<KeyValuePair<string, string>> Pairs(IEnumerable<string> sets)
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (var arg in sets ?? Enumerable.Empty<string>())
            {
                // Splits at the first equals sign, so the value may itself contain one: "Text=a=b"
                // gives Text and "a=b". An empty name such as "=x", or text with no sign, throws;
                // null sets give an empty list.
                int eq = arg.IndexOf('=');
                if (eq <= 0) throw new ArgumentException("--set takes Attribute=Value, got '" + arg + "'.");
                list.Add(new KeyValuePair<string, string>(arg.Substring(0, eq), arg.Substring(eq + 1)));
            }
            return list;
        }

        private static object Attribute(object obj, string name)
        {
            // An event path returns the handler's script code instead of an attribute.
            if (IsEvent(name)) return EventScript(obj, name);
            string leaf;
            // Descend walks every dotted segment but the last, to the object that holds the leaf.
            var target = Descend(obj, name, out leaf);
            object raw;
            try { raw = target.GetAttribute(leaf); }
            catch
            {
                // A nested member that is no attribute but a property:
                // NodeSizeAndPosition.Width (ICollidable), the part compositions
                // like ToolBar.Layout.FillDirection. Read back by name, status
                // bar items like Caption included.
                raw = Property(target, leaf);
                if (raw == null) throw;
            }
            var mlt = raw as MultilingualText;
            // Normalizes the value for output. Multilingual text becomes its first item's text and
            // a Color becomes #AARRGGBB. Null, strings and primitives stay as they are, and
            // anything else, enums included, becomes its ToString.
            return mlt != null ? MultiText(mlt) : (raw is Color ? ColorText((Color)raw) : raw == null || raw is string || raw.GetType().IsPrimitive ? raw : raw.ToString());
        }

        // A bare property after the Openness attributes: Bounds, Canvas,
        // NodeSizeAndPosition — served as what they are, a geometry or an
        // interface, so a part is never written over a scalar. Null when the
        // type carries no such property.
        private static object Property(object obj, string name)
        {
            // Public property by exact name. A getter that throws counts as null, the same as a
            // missing property.
            var p = obj.GetType().GetProperty(name);
            return p == null ? null : Try(() => p.GetValue(obj, null));
        }

        private static void Assign(object obj, string name, string value, bool write = true)
        {
            // Event paths go to the handler; in a dry run they are not touched at all.
            if (IsEvent(name))
            {
                if (write) AssignEvent(obj, name, value);
                return;
            }
            string leaf;
            var target = Descend(obj, name, out leaf);
            // The value's own type, for multilingual text and for an old value
            // that is no scalar.
            object before = null;
            // The old value is read only to learn its type. An attribute read that fails falls
            // back to a bare property of that name.
            try { before = target.GetAttribute(leaf); } catch { }
            if (before == null) before = Property(target, leaf);
            // With a null old value the type is unknown and the text passes unconverted.
            // Multilingual text is not checked in a dry run because any string can be written into
            // it.
            if (!write)
            {
                // Dry run: exercise the conversion without the write, so a bad
                // value is refused here and not after the stem was changed.
                if (!(before is MultilingualText)) Coerce(Markup(before as string, value), before == null ? null : before.GetType());
                return;
            }
            // Multilingual text is written per language item and returns here; everything else
            // goes through SetAttribute, converted to the old value's type. Example: an Int32
            // Width with "120" is written as the integer 120. A string whose old value starts with
            // <body gets its text wrapped by Markup.
            if (WriteText(before as MultilingualText, leaf, value)) return;
            target.SetAttribute(leaf, Coerce(Markup(before as string, value), before == null ? null : before.GetType()));
        }

        private static string MultiText(MultilingualText text)
        {
            // Only the first language item's text is returned, and a read failure gives null.
            try { return text.Items.Count == 0 ? null : text.Items[0].Text; }
            catch { return null; }
        }

        // Multilingual text is written through its Items: the value goes into
        // every language item there is.
        private static bool WriteText(MultilingualText text, string leaf, string value)
        {
            // Returns false for anything that is not multilingual, so Assign takes its plain path.
            if (text == null) return false;
            if (text.Items.Count == 0) throw new InvalidOperationException(
                "'" + leaf + "' is a MultilingualText with no language item: the project has no editing language to write into.");
            // Each language item is marked up against its own current text, so a plain-text item
            // stays plain while an XHTML one is wrapped.
            foreach (var item in text.Items) item.Text = Markup(item.Text, value);
            return true;
        }

        // Content of a multilingual text: translatable text is XHTML, and the
        // GUI writes it as a body. A value already marked up passes through
        // untouched, so a caption keeps its page break and bold flag.
        private static string Markup(string current, string value)
        {
            // With a null old value or a null new value there is nothing to compare, and the value
            // passes as given.
            if (current == null || value == null) return value;
            if (!current.StartsWith("<body", StringComparison.OrdinalIgnoreCase)) return value;
            if (value.StartsWith("<")) return value;
            // Example: with the old value "<body><p>Start</p></body>", the value "A & B" becomes
            // "<body><p>A &amp; B</p></body>". A value that already starts with "<" is written as
            // given.
            return "<body><p>" + SecurityElement.Escape(value) + "</p></body>";
        }

        // The text converted to the leaf's type: a color, an enum member or a primitive.
        internal static object Coerce(string value, Type type)
        {
            // A null type, which happens when the old value was null, and the string type both get
            // the text unchanged.
            if (type == null || type == typeof(string)) return value;
            if (type == typeof(Color)) return ParseColor(value);
            // Enum names are matched case-insensitively, and Enum.Parse also accepts a numeric
            // string. The error lists the valid names.
            if (type.IsEnum)
            {
                try { return Enum.Parse(type, value, true); }
                catch (ArgumentException) { throw new ArgumentException("'" + value + "' is not a value of " + type.Name + ". Valid: " + string.Join(", ", Enum.GetNames(type)) + "."); }
            }
            // A type the primitives are not convertible to (a part of an
            // attribute object, say) goes through untouched, so the Portal's
            // own check reports it.
            try { return Convert.ChangeType(value, type, CultureInfo.InvariantCulture); }
            catch (InvalidCastException) { return value; }
            catch (FormatException) { throw new ArgumentException("'" + value + "' is not a valid " + type.Name + "."); }
            catch (OverflowException) { throw new ArgumentException("'" + value + "' does not fit in " + type.Name + "."); }
        }

        // "#AARRGGBB", "#RRGGBB", or a known color name ("Red", "White", ...).
        internal static Color ParseColor(string value)
        {
            // Trims the text and drops one leading #, so the # is optional. The rest is read as a
            // number only when it is exactly 6 or 8 hex digits; otherwise the text is tried as a
            // known color name.
            var text = (value ?? "").Trim();
            string hex = text.StartsWith("#", StringComparison.Ordinal) ? text.Substring(1) : text;
            uint argb;
            if ((hex.Length == 6 || hex.Length == 8) && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out argb))
            {
                // Six digits carry no alpha, so full opacity is ORed in. Example: "#FF0000" parses
                // to 0x00FF0000 and becomes 0xFFFF0000, which is opaque red, and ColorText writes
                // it back as "#FFFF0000".
                if (hex.Length == 6) argb |= 0xFF000000u;
                return Color.FromArgb((int)argb);
            }
            // FromName returns a color for any text, but only a known name passes; any other text
            // is refused here.
            var named = Color.FromName(text);
            if (named.IsKnownColor) return named;
            throw new ArgumentException("'" + value + "' is not a color: use #AARRGGBB, #RRGGBB or a known name (Red, White, Transparent).");
        }

        internal static string ColorText(Color color)
        {
            // Always eight upper-case hex digits, alpha first, so reads and written colors compare
            // as text.
            return "#" + color.ToArgb().ToString("X8", CultureInfo.InvariantCulture);
        }

        // The object's own attributes, nested parts included: a screen item's
        // interesting members (Bounds, Margin, Header, Events) are attribute
        // objects the plain attribute info names as objects without values.
        private static Dictionary<string, object> Attributes(object obj) { return Attributes(obj, 0); }

        /// <summary>
        /// Only engineering objects have attributes; anything else yields an empty dictionary.
        /// </summary>
        private static Dictionary<string, object> Attributes(object obj, int depth)
        {
            var values = new Dictionary<string, object>();
            var engObj = obj as IEngineeringObject;
            if (engObj == null) return values;
            foreach (var info in engObj.GetAttributeInfos())
            {
                object raw;
                try { raw = engObj.GetAttribute(info.Name); }
                catch { continue; }   // write-only or not settable at this level
                var mlt = raw as MultilingualText;
                if (mlt != null) { values[info.Name] = MultiText(mlt); continue; }
                var nested = raw as IEngineeringObject;
                // Nested attribute objects recurse while depth is above zero, one level less each
                // time. At zero they appear as text, like any other non-primitive value.
                if (nested != null && depth > 0) values[info.Name] = Attributes(nested, depth - 1);
                else values[info.Name] = raw is Color ? ColorText((Color)raw) : raw == null || raw is string || raw.GetType().IsPrimitive ? raw : raw.ToString();
            }
            return values;
        }

        // The object itself for an attribute on it; for a dotted path the
        // nested part the path descends into, leaf name returned separately
        // (a multilingual text has no dotted path: it is a list of language items).
        private static IEngineeringObject Descend(object obj, string path, out string leaf)
        {
            // Each segment but the last is read as an attribute, then as a bare property. A
            // segment ending in [key] selects one member of the composition it names. Example:
            // "TrendAreas[0].BottomTimeAxes[0].PointCount" gives leaf PointCount, takes member 0
            // of TrendAreas, then member 0 of that area's BottomTimeAxes.
            var parts = path.Split('.');
            leaf = parts[parts.Length - 1];
            // The cast throws for an owner that is not an engineering object. A path with one
            // segment returns the owner itself, with the whole path as leaf.
            var engObj = (IEngineeringObject)obj;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                string name = parts[i];
                string key = null;
                int open = name.IndexOf('[');
                // A bracket counts only after at least one character and only when it closes the
                // segment. Otherwise the segment is looked up by its full text.
                if (open > 0 && name.EndsWith("]")) { key = name.Substring(open + 1, name.Length - open - 2); name = name.Substring(0, open); }
                object part = null;
                try { part = engObj.GetAttribute(name); }
                catch { }
                if (part == null) part = Property(engObj, name);
                if (key != null) part = Pick(part, name, key);
                var nested = part as IEngineeringObject;
                if (nested == null) throw new InvalidOperationException(
                    "'" + parts[i] + "' in '" + path + "' does not carry a nested object: an attribute whose value is a part " +
                    "(Caption, Legend, StatusBar, ToolBar...) is descended into by name, and a composition (TrendAreas, BottomTimeAxes...) by name or index between brackets — TrendAreas[0].BottomTimeAxes[0].PointCount. Run without --set to see what this item exposes.");
                engObj = nested;
            }
            return engObj;
        }

        // One member of a composition by name (any attribute its item carries)
        // or by index: HmiCurve curves, an HmiTrendArea's HmiAxis axes.
        private static object Pick(object composition, string name, string key)
        {
            var collection = composition as IEnumerable;
            if (collection == null) throw new InvalidOperationException("'" + name + "' is not a composition: brackets only select inside one.");
            var items = collection.Cast<object>().ToList();
            int index;
            // A key that parses as an integer is always taken as an index, never as a name, so a
            // member whose name is all digits can only be reached by position.
            if (int.TryParse(key, out index))
            {
                if (index < 0 || index >= items.Count) throw new InvalidOperationException(
                    "'" + name + "' has " + items.Count + " item(s); index " + index + " is out of range.");
                return items[index];
            }
            // Names are compared case-insensitively through NameOf, so a dynamization is matched
            // by its PropertyName.
            var hit = items.FirstOrDefault(o => string.Equals(NameOf(o), key, StringComparison.OrdinalIgnoreCase));
            if (hit == null) throw new InvalidOperationException(
                "'" + key + "' not found in '" + name + "'. Keys: " + string.Join(", ", items.Select((o, i) => NameOf(o) ?? i.ToString(CultureInfo.InvariantCulture))) + ".");
            return hit;
        }

        // The members of an item that are compositions: Header.Bounds only
        // shows up through Header, which is read or written like an attribute.
        private static Dictionary<string, object> Compositions(object obj)
        {
            var found = new Dictionary<string, object>();
            foreach (var p in obj.GetType().GetProperties())
            {
                // Properties are chosen by their type name ending in Composition, not by
                // IsComposition. Each one is shown as its members' names, with the index for an
                // unnamed member.
                if (!p.PropertyType.Name.EndsWith("Composition") || p.GetIndexParameters().Length != 0) continue;
                var value = Try(() => p.GetValue(obj, null)) as IEnumerable;
                if (value == null) continue;
                found[p.Name] = value.Cast<object>().Select((o, i) => NameOf(o) ?? i.ToString(CultureInfo.InvariantCulture)).ToList();
            }
            return found;
        }

        // ---------- tags ----------

        // The device's WinCC Unified software: the one HmiSoftware the device
        // carries. An unambiguous single-HMI project needs no --device.
        public static KeyValuePair<string, HmiSoftware> Target(TiaSession session, string deviceName)
        {
            // Keeps only the HMI targets whose software is Unified, keyed as Hmi.Targets keys
            // them, which the results report as the device.
            var targets = Hmi.Targets(session, deviceName)
                .Where(t => t.Value is HmiSoftware)
                .Select(t => new KeyValuePair<string, HmiSoftware>(t.Key, (HmiSoftware)t.Value)).ToList();
            if (targets.Count == 0) throw new InvalidOperationException(deviceName == null
                ? "No WinCC Unified device in the project (list-hmi shows which family each HMI is)."
                : "Device '" + deviceName + "' has no WinCC Unified software.");
            // Several Unified devices require --device. With a device name given, the first
            // matching target is returned.
            if (targets.Count > 1 && deviceName == null) throw new InvalidOperationException(
                "More than one Unified device: " + string.Join(", ", targets.Select(h => h.Key)) + ". Use --device.");
            return targets[0];
        }

        public static object Info(TiaSession session, string deviceName)
        {
            var target = Target(session, deviceName);
            var sw = target.Value;
            // Each section is read through Try, so one that fails shows null rather than failing
            // the whole report. Text and graphic lists are read by name through
            // OpennessCompatibility instead of typed properties.
            return new Dictionary<string, object>
            {
                { "device", target.Key },
                { "hmi", sw.Name },
                { "screens", Try(() => AllScreens(sw).Select(s => new Dictionary<string, object>
                    {
                        { "screen", s.Key },
                        { "items", s.Value.ScreenItems.Count },
                    }).ToList()) },
                { "screenGroups", Try(() => sw.ScreenGroups.Select(g => g.Name).ToList()) },
                { "tagTables", Try(() => sw.TagTables.Select(t => new Dictionary<string, object>
                    {
                        { "table", t.Name },
                        { "tagCount", t.Tags.Count },
                    }).ToList()) },
                { "connections", Try(() => sw.Connections.Select(c => c.Name).ToList()) },
                { "discreteAlarms", Try(() => sw.DiscreteAlarms.Count) },
                { "analogAlarms", Try(() => sw.AnalogAlarms.Count) },
                { "alarmClasses", Try(() => sw.AlarmClasses.Select(a => a.Name).ToList()) },
                { "scripts", Try(() => sw.Scripts.Select(s => s.Name).ToList()) },
                { "textLists", Try(() => ((IEnumerable)OpennessCompatibility.Read(sw, "HmiTextLists")).Cast<object>().Select(t => OpennessCompatibility.Read(t, "Name")).ToList()) },
                { "graphicLists", Try(() => ((IEnumerable)OpennessCompatibility.Read(sw, "HmiGraphicLists")).Cast<object>().Select(t => OpennessCompatibility.Read(t, "Name")).ToList()) },
                { "dataLogs", Try(() => sw.DataLogs.Select(l => l.Name).ToList()) },
                { "alarmLogs", Try(() => sw.AlarmLogs.Select(l => l.Name).ToList()) },
                { "plantObjectTags", Try(() => sw.PlantObjectTags.Count) },
                { "runtimeSettings", Try(() => Attributes(sw.RuntimeSettings)) },
            };
        }

        public static object ListTags(TiaSession session, string deviceName, string tableName)
        {
            var target = Target(session, deviceName);
            // Without --table every table is listed; a given name matches case-insensitively.
            var tables = target.Value.TagTables.Where(t => tableName == null || t.Name.Equals(tableName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (tables.Count == 0) throw new InvalidOperationException("Tag table '" + tableName + "' not found in '" + target.Value.Name + "'.");
            // One entry per table. Each tag field is read through Try, so an unreadable property
            // shows null.
            return tables.Select(t => new Dictionary<string, object>
            {
                { "device", target.Key },
                { "table", t.Name },
                { "tags", t.Tags.Select(tag => new Dictionary<string, object>
                    {
                        { "tag", tag.Name },
                        { "dataType", Try(() => tag.DataType) },
                        { "connection", Try(() => tag.Connection) },
                        { "plcTag", Try(() => tag.PlcTag) },
                        { "address", Try(() => tag.Address) },
                        { "acquisitionCycle", Try(() => tag.AcquisitionCycle) },
                    }).ToList() },
            }).ToList();
        }

        public static object AddTag(TiaSession session, string deviceName, string tableName, string name, string type, string connection, string address,
            bool apply, string plcTag = null)
        {
            var target = Target(session, deviceName);
            var table = FindTable(target.Value, tableName);
            // Only the options that were given become pairs. They are written with Assign after
            // the tag exists, each converted to the type of the attribute's current value.
            var attributes = new List<KeyValuePair<string, string>>();
            if (connection != null) attributes.Add(new KeyValuePair<string, string>("Connection", connection));
            if (plcTag != null) attributes.Add(new KeyValuePair<string, string>("PlcTag", plcTag));
            if (type != null) attributes.Add(new KeyValuePair<string, string>("DataType", type));
            if (address != null) attributes.Add(new KeyValuePair<string, string>("Address", address));
            var result = new Dictionary<string, object>
            {
                { "device", target.Key },
                { "table", table.Name },
                { "tag", name },
                { "exists", table.Tags.Find(name) != null },
                { "set", attributes.Select(w => w.Key + "=" + w.Value).ToList() },
                { "applied", apply },
            };
            if (!apply) return result;
            if (table.Tags.Find(name) != null) throw new InvalidOperationException("Tag '" + name + "' already exists in '" + table.Name + "'.");
            // The tag is created with only a name. A pair that fails to write throws and leaves
            // the tag created, with the earlier pairs set.
            var tag = table.Tags.Create(name);
            foreach (var pair in attributes) Assign(tag, pair.Key, pair.Value);
            result["created"] = tag.Name;
            return result;
        }

        public static object DeleteTag(TiaSession session, string deviceName, string tableName, string name, bool apply)
        {
            var target = Target(session, deviceName);
            var table = FindTable(target.Value, tableName);
            var tag = table.Tags.Find(name);
            if (tag == null) throw new InvalidOperationException("Tag '" + name + "' not found in '" + table.Name + "'.");
            var result = new Dictionary<string, object>
            {
                { "device", target.Key },
                { "table", table.Name },
                { "tag", tag.Name },
                { "dataType", Try(() => tag.DataType) },
                { "applied", apply },
            };
            if (apply) tag.Delete();
            return result;
        }

        private static HmiTagTable FindTable(HmiSoftware sw, string name)
        {
            // The table is looked up exactly through the composition's Find, unlike ListTags,
            // which matches case-insensitively.
            if (name == null) throw new ArgumentException("--table is required (unified-info lists the tables).");
            var table = sw.TagTables.Find(name);
            if (table == null) throw new InvalidOperationException(
                "Tag table '" + name + "' not found in '" + sw.Name + "'. Tables: " + string.Join(", ", sw.TagTables.Select(t => t.Name)) + ".");
            return table;
        }

        // The program's events reachable through an attribute: "EventType" for
        // a parameterless handler, "PropertyEventHandlers.<Property>.<EventType>"
        // for a value changed handler — the same path the get/set verbs take.
        private static readonly Dictionary<string, string> EventKinds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Events", "EventHandlers" }, { "PropertyEvents", "PropertyEventHandlers" },
        };

        private static bool IsEvent(string name)
        {
            // Only the text before the first dot is checked against EventKinds,
            // case-insensitively. "Events.X" and "propertyevents.A.B" are event paths; a bare
            // "Events" with no dot is not.
            int dot = name.IndexOf('.');
            return dot > 0 && EventKinds.ContainsKey(name.Substring(0, dot));
        }

        // The event composition an item carries under an Events* member.
        private static object EventComposition(object item, string prefix)
        {
            string kind;
            // Maps the prefix to the item's property name, EventHandlers or PropertyEventHandlers.
            // An unknown prefix, or a type without that property, gives null.
            if (!EventKinds.TryGetValue(prefix, out kind)) return null;
            var member = item.GetType().GetProperty(kind);
            return member == null ? null : member.GetValue(item, null);
        }

        // The handler a path names, Events.<EventType> or
        // PropertyEvents.<Property>.<EventType>; created when create is set.
        private static IEngineeringObject EventHandlerAt(object item, string path, bool create)
        {
            var names = path.Split('.');
            var composition = EventComposition(item, names[0]);
            if (composition == null) throw new InvalidOperationException(
                "'" + names[0] + "' is not an event composition of " + item.GetType().Name + ": this item carries none.");
            // The composition's Find decides how many segments follow the prefix: one per
            // parameter, each converted by Coerce to the parameter's type, so an event type given
            // by name becomes its enum value. Example: a Find with two parameters requires
            // PropertyEvents.<Property>.<EventType>.
            var finder = composition.GetType().GetMethod("Find");
            var parameters = finder.GetParameters();
            if (names.Length - 1 != parameters.Length) throw new ArgumentException(
                "'" + path + "' needs " + parameters.Length + " segment(s) after '" + names[0] + "': " +
                string.Join(".", parameters.Select(p => p.Name).ToArray()) + ".");
            var keys = parameters.Select((p, i) => Coerce(names[i + 1], p.ParameterType)).ToArray();
            var handler = (IEngineeringObject)finder.Invoke(composition, keys);
            // Create is called with the same keys, and only when asked; AssignEvent asks for a
            // non-empty script.
            if (handler == null && create)
                handler = (IEngineeringObject)composition.GetType().GetMethod("Create").Invoke(composition, keys);
            return handler;
        }

        private static object EventScript(object item, string path)
        {
            var handler = EventHandlerAt(item, path, false);
            // A missing handler reads as null. The script code sits on the handler's Script part,
            // reached through Attribute's dotted path.
            return handler == null ? null : Try(() => Attribute(handler, "Script.ScriptCode"));
        }

        // An empty Script attribute (a string leaf, so Assign cannot clear it)
        // removes the whole handler; anything else is its ScriptCode.
        private static void AssignEvent(object item, string path, string value)
        {
            var handler = EventHandlerAt(item, path, value.Length > 0);
            // Deleting a handler that does not exist does nothing.
            if (value.Length == 0) { if (handler != null) handler.GetType().GetMethod("Delete").Invoke(handler, null); return; }
            // The value becomes the handler's ScriptCode through the normal attribute path.
            Assign(handler, "Script.ScriptCode", value);
        }

        // Every handler of the item with its event name (PropertyName for a
        // value changed one) and raising event type.
        private static List<object> EventsOf(object item)
        {
            var events = new List<object>();
            // Each handler's set key is the same path SetItem and ImportScreen accept, so a listed
            // handler can be written back as given. A value-changed handler gives
            // PropertyEvents.<Property>.<EventType>, a plain one Events.<EventType>.
            foreach (var kind in EventKinds)
            {
                // An item without one of the event compositions is skipped for that kind.
                var compositions = Try(() => EventComposition(item, kind.Key)) as IEnumerable;
                if (compositions == null) continue;
                foreach (IEngineeringObject handler in compositions)
                {
                    var property = Try(() => handler.GetAttribute("PropertyName"));
                    var type = Try(() => handler.GetAttribute("EventType"));
                    events.Add(new Dictionary<string, object>
                    {
                        { "set", kind.Key + "." + (property != null ? property + "." : "") + type },
                        { "script", Try(() => Attribute(handler, "Script.ScriptCode")) },
                        { "async", Try(() => Attribute(handler, "Script.Async")) },
                        { "globalDefinition", Try(() => Attribute(handler, "Script.GlobalDefinitionAreaScriptCode")) },
                    });
                }
            }
            return events;
        }

        private static List<string> Kinds()
        {
            // Names ending in Base are dropped, and the rest are sorted ordinally for a stable
            // list.
            return ItemTypes().Select(t => t.Name)
                .Where(n => !n.EndsWith("Base", StringComparison.Ordinal)).OrderBy(n => n, StringComparer.Ordinal).ToList();
        }

        private static IEnumerable<Type> ItemTypes()
        {
            // Every public concrete type in the screen item assembly that derives from
            // HmiScreenItemBase, found by reflection over that assembly.
            return typeof(HmiScreenItemBase).Assembly.GetTypes().Where(t => t.IsPublic && !t.IsAbstract && typeof(HmiScreenItemBase).IsAssignableFrom(t));
        }

        private static Type KindType(string kind)
        {
            // Example: "FaceplateContainer" and "hmifaceplatecontainer" both match
            // HmiFaceplateContainer.
            var type = ItemTypes().FirstOrDefault(t => t.Name.Equals(kind, StringComparison.OrdinalIgnoreCase) || t.Name.Equals("Hmi" + kind, StringComparison.OrdinalIgnoreCase));
            if (type == null) throw new InvalidOperationException("Unknown screen item kind '" + kind + "'. Run add-unified-item without --kind to see the list.");
            return type;
        }

        /// <summary>
        /// Any exception becomes null, so in results null means either absent or unreadable.
        /// </summary>
        private static object Try(Func<object> read) { try { return read(); } catch { return null; } }

        // ---------- export / import ----------

        // A composition exports to a directory through IChromDataExchangeExport
        // or, failing that, through an Export method found by name, without a
        // name (the whole composition) or with one (a single object); which one
        // worked is reported.
        public static object Export(TiaSession session, string deviceName, string kind, string name, string outDir)
        {
            var target = Target(session, deviceName);
            var composition = Composition(target.Value, kind);
            // The output directory is created, if missing, before the composition's export support
            // is checked.
            var directory = Directory.CreateDirectory(outDir).FullName;
            var info = new DirectoryInfo(directory);
            string via;
            IEnumerable<FileInfo> files;
            // The typed interface is preferred. Otherwise Export(DirectoryInfo) or
            // Export(DirectoryInfo, string) is looked up by exact signature, depending on whether
            // --name is given.
            if (composition is Siemens.Engineering.HmiUnified.Common.IChromDataExchangeExport standard)
            {
                via = "IChromDataExchangeExport";
                files = name == null ? standard.Export(info) : standard.Export(info, name);
            }
            else
            {
                var method = composition.GetType().GetMethod("Export", name == null
                    ? new[] { typeof(DirectoryInfo) } : new[] { typeof(DirectoryInfo), typeof(string) });
                if (method == null) throw new InvalidOperationException(
                    "'" + kind + "' does not export to a directory: " + composition.GetType().Name + " has no Export(directory" +
                    (name == null ? "" : ", name") + "). In V21 the compositions that do are the tags of a table, the script modules and the text and graphic lists.");
                via = "reflection";
                files = (IEnumerable<FileInfo>)method.Invoke(composition, name == null ? new object[] { info } : new object[] { info, name });
            }
            return new Dictionary<string, object>
            {
                { "device", target.Key },
                { "kind", kind },
                { "name", name },
                { "dir", directory },
                { "via", via },
                { "files", (files ?? Enumerable.Empty<FileInfo>()).Select(f => f.FullName).ToList() },
            };
        }

        public static object Import(TiaSession session, string deviceName, string kind, string dir, string name, bool apply)
        {
            var target = Target(session, deviceName);
            var composition = Composition(target.Value, kind);
            var directory = new DirectoryInfo(Path.GetFullPath(dir));
            if (!directory.Exists) throw new ArgumentException("Directory '" + dir + "' does not exist.");
            // Both Import overloads are looked up, and --name picks the one with a name parameter.
            // When the chosen one is missing, the error tells the user to switch between
            // whole-directory and single-object import.
            var whole = composition.GetType().GetMethod("Import", new[] { typeof(DirectoryInfo) });
            var one = composition.GetType().GetMethod("Import", new[] { typeof(DirectoryInfo), typeof(string) });
            var method = name == null ? whole : one;
            if (method == null) throw new InvalidOperationException(name == null
                ? "'" + kind + "' only imports one object at a time: --name is required (" + composition.GetType().Name + " has no Import(directory) overload)."
                : "'" + kind + "' imports the whole directory, not one object: drop --name.");
            var result = new Dictionary<string, object>
            {
                { "device", target.Key },
                { "kind", kind },
                { "name", name },
                { "dir", directory.FullName },
                { "files", directory.GetFiles().Select(f => f.Name).ToList() },
                { "applied", apply },
            };
            // ok holds whatever the Import method returns. The file list shows only the
            // directory's top level and is filled on dry runs too.
            if (apply) result["ok"] = method.Invoke(composition, name == null ? new object[] { directory } : new object[] { directory, name });
            return result;
        }

        // ---------- validation ----------

        // Every object of the composition (or the named one) that can validate
        // itself, through IValidator or a Validate method found by name; each
        // result lists its property with the errors and warnings as text.
        public static object Validate(TiaSession session, string deviceName, string kind, string name)
        {
            var target = Target(session, deviceName);
            var composition = Composition(target.Value, kind);
            // With --name only that member is validated, otherwise every member of the
            // composition.
            var objects = name != null ? new List<object> { MemberOf(composition, kind, name) } : Members(composition);
            var results = new List<object>();
            var via = new List<string>();
            int checkedCount = 0;
            int findings = 0;
            foreach (var obj in objects)
            {
                IEnumerable found;
                // IValidator is preferred, otherwise a parameterless Validate found by reflection.
                // Objects offering neither are skipped and not counted in checked.
                var validator = obj as IValidator;
                if (validator != null)
                {
                    found = validator.Validate();
                    via.Add("IValidator");
                }
                else
                {
                    var method = obj.GetType().GetMethod("Validate", Type.EmptyTypes);
                    if (method == null) continue;
                    found = (IEnumerable)method.Invoke(obj, null);
                    via.Add("reflection");
                }
                checkedCount++;
                foreach (var finding in found ?? Enumerable.Empty<object>())
                {
                    // A typed HmiValidationResult is read directly. Any other result object is
                    // read by property name through PropertyNamed, which matches loosely as
                    // elsewhere.
                    var typed = finding as HmiValidationResult;
                    results.Add(new Dictionary<string, object>
                    {
                        { "object", NameOf(obj) },
                        { "property", typed != null ? typed.PropertyName : (string)PropertyNamed(finding, "PropertyName") },
                        { "errors", Texts(typed != null ? typed.Errors : PropertyNamed(finding, "Errors")) },
                        { "warnings", Texts(typed != null ? typed.Warnings : PropertyNamed(finding, "Warnings")) },
                    });
                    findings++;
                }
            }
            return new Dictionary<string, object>
            {
                { "device", target.Key },
                { "kind", kind },
                { "name", name },
                { "checked", checkedCount },
                { "findings", findings },
                { "via", via.Distinct().ToList() },
                { "results", results },
            };
        }

        private static List<string> Texts(object value)
        {
            // A single string becomes one text and an enumerable becomes the ToString of each
            // non-null member. Any other non-null value becomes its own ToString, and null gives
            // an empty list.
            var texts = new List<string>();
            var single = value as string;
            if (single != null)
            {
                texts.Add(single);
                return texts;
            }
            var many = value as IEnumerable;
            if (many == null)
            {
                if (value != null) texts.Add(value.ToString());
                return texts;
            }
            foreach (var item in many) if (item != null) texts.Add(item.ToString());
            return texts;
        }

        // ---------- whole-screen move: export/import ----------

        // The screen's attributes, the definitions of its dynamizations, its
        // scripts and its whole item tree, with everything that does not travel
        // named in notCaptured: links to objects outside the screen, reads that
        // failed and nesting deeper than eight levels.
        public static Dictionary<string, object> ExportScreen(TiaSession session, string deviceName, string screenName)
        {
            var target = Target(session, deviceName);
            var screen = FindScreen(target.Value, screenName);
            var lost = new List<object>();
            // format and version come from UnifiedScreenFile, the same helper ImportScreen passes
            // the document to for its check.
            var article = new Dictionary<string, object>
            {
                { "format", UnifiedScreenFile.Format }, { "version", UnifiedScreenFile.Version },
                { "device", target.Key }, { "screen", screen.Name },
            };
            // A screen in a group carries its group path, which the import takes without --group.
            string key = AllScreens(target.Value).First(p => p.Value == screen).Key;
            // The group is the key minus its last segment: "Area/Line1/Main" gives "Area/Line1".
            if (key.Contains("/")) article["group"] = key.Substring(0, key.LastIndexOf('/'));
            // The screen's own captured sections go at the article's top level, beside format and
            // items, so ImportScreen can apply the whole article to the new screen.
            foreach (var captured in Capture(screen, screen.Name, lost, 0)) article[captured.Key] = captured.Value;
            // Each item is captured at depth 0 with its name as path, and that path prefixes every
            // lost entry beneath it.
            article["items"] = screen.ScreenItems.Select(i => (object)CaptureMember(i, i.Name, lost, 0)).ToList();
            article["notCaptured"] = lost;
            return article;
        }

        private static Dictionary<string, object> CaptureMember(IEngineeringObject obj, string path, List<object> lost, int depth)
        {
            // A named member keeps the name it can be matched back with: the
            // PropertyName where it has one, else its Name.
            var node = new Dictionary<string, object> { { "kind", obj.GetType().Name } };
            // A PropertyName wins over Name, so a dynamization is recorded by the property it
            // drives.
            string property = Property(obj, "PropertyName") as string;
            string name = NameOf(obj);
            if (property != null) node["property"] = property;
            else if (!string.IsNullOrEmpty(name)) node["name"] = name;
            foreach (var captured in Capture(obj, path, lost, depth)) node[captured.Key] = captured.Value;
            return node;
        }

        private static Dictionary<string, object> Capture(IEngineeringObject obj, string path, List<object> lost, int depth)
        {
            var node = new Dictionary<string, object>();
            // Depth grows by one per part or composition member. Past 8 nothing below is read, and
            // one lost entry marks the path.
            if (depth > 8) { lost.Add(Lost(path, null, "nested deeper than 8 levels: not followed")); return node; }

            var attributes = new Dictionary<string, object>();
            var parts = new Dictionary<string, object>();
            foreach (var info in obj.GetAttributeInfos())
            {
                // Name and PropertyName are the member's key, carried by CaptureMember.
                if (info.Name == "Name" || info.Name == "PropertyName") continue;
                // Writability decides what travels. A read-only scalar is left out silently, while
                // a writable attribute that fails to read is recorded as lost.
                bool writable = (info.AccessMode & EngineeringAttributeAccessMode.Write) != 0;
                object raw;
                try { raw = obj.GetAttribute(info.Name); }
                catch (Exception ex) { if (writable) lost.Add(Lost(path, info.Name, "read failed: " + Unwrap(ex))); continue; }
                var mlt = raw as MultilingualText;
                if (mlt != null) { attributes[info.Name] = MultiText(mlt); continue; }
                var nested = raw as IEngineeringObject;
                // A nested object of a type in a UI namespace is part of the screen and is
                // captured recursively. A writable one from elsewhere is a reference to an outside
                // object and is logged instead, while a read-only outside object is still captured
                // as a part.
                if (nested != null)
                {
                    bool inside = (nested.GetType().Namespace ?? "").StartsWith("Siemens.Engineering.HmiUnified.UI", StringComparison.Ordinal);
                    if (writable && !inside)
                    {
                        // A settable attribute that is no part of the screen
                        // points at an outside object: the reference is not carried.
                        lost.Add(Lost(path, info.Name, "link to " + nested.GetType().Name + " '" + NameOf(nested) + "': an object reference, not a value"));
                        continue;
                    }
                    var part = Capture(nested, path + "." + info.Name, lost, depth + 1);
                    // Parts that captured nothing are dropped.
                    if (part.Count > 0) parts[info.Name] = part;
                    continue;
                }
                // Only writable scalars are kept, in the text form that Plain gives them.
                if (writable) attributes[info.Name] = Plain(raw);
            }
            // The widget type of a custom widget is not readable, so the item
            // does not reimport from the article alone.
            if (obj is HmiCustomWidgetContainer) lost.Add(Lost(path, "ContainedType",
                "the widget type is not readable through the API (V21), so this item does not reimport; keep the generating document (process-gen equipment CSV) as the source"));
            if (attributes.Count > 0) node["attributes"] = attributes;
            if (parts.Count > 0) node["parts"] = parts;

            // The event compositions travel as events; the dynamizations are
            // kept apart, so the import adds them last.
            var compositions = new Dictionary<string, object>();
            List<object> dynamizations = null;
            foreach (var info in obj.GetType().GetProperties())
            {
                // Compositions are found by property type name. ScreenItems is skipped because
                // ExportScreen captures items separately.
                if (!(info.PropertyType.Name.EndsWith("Composition") && info.GetIndexParameters().Length == 0) || info.Name == "ScreenItems") continue;
                // ContainsValue matches the property names EventHandlers and
                // PropertyEventHandlers, which EventsOf captures as events.
                if (EventKinds.ContainsValue(info.Name)) continue;
                var items = Try(() => info.GetValue(obj, null)) as IEnumerable;
                if (items == null) continue;
                var members = new List<object>();
                int index = 0;
                foreach (var member in items)
                {
                    var mo = member as IEngineeringObject;
                    if (mo != null)
                    {
                        // The key in the path: the PropertyName, else the Name,
                        // else the index in the composition.
                        object key = Property(mo, "PropertyName") ?? NameOf(mo) ?? index.ToString(CultureInfo.InvariantCulture);
                        // Example: a dynamization on Text under item Button1 gets the path
                        // Button1.Dynamizations[Text]. An unnamed member is keyed by its position,
                        // counting every member, including any that is not an engineering object.
                        members.Add(CaptureMember(mo, path + "." + info.Name + "[" + (key == null ? null : key.ToString()) + "]", lost, depth + 1));
                    }
                    index++;
                }
                if (members.Count == 0) continue;
                // Members stay in enumeration order; the import uses that order to match unnamed
                // members by index and to create points.
                if (info.Name == "Dynamizations") dynamizations = members; else compositions[info.Name] = members;
            }
            if (compositions.Count > 0) node["compositions"] = compositions;

            var events = EventsOf(obj);
            if (events.Count > 0) node["events"] = events;
            if (dynamizations != null) node["dynamizations"] = dynamizations;
            return node;
        }

        // An attribute value as a scalar the article carries: primitives travel
        // as they are, the rest (enums, text kinds, styles) as their text, the
        // colors through the text the Portal itself reads back.
        private static object Plain(object raw)
        {
            // An enum travels as its name and a double as a number. A Color travels as
            // "#AARRGGBB", and other values as their invariant text.
            if (raw == null || raw is string || raw.GetType().IsPrimitive) return raw;
            return raw is Color ? ColorText((Color)raw) : Convert.ToString(raw, CultureInfo.InvariantCulture);
        }

        private static Dictionary<string, object> Lost(string path, string attribute, string reason)
        {
            // attribute is null for entries about a whole object rather than one of its values.
            return new Dictionary<string, object> { { "path", path }, { "attribute", attribute }, { "reason", reason } };
        }

        private static string Unwrap(Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            // Reflection calls wrap the Portal's exception in TargetInvocationException. Every
            // such wrapper is peeled, so the message is the inner one.
            return ex.Message;
        }

        public static object ImportScreen(TiaSession session, string deviceName, Dictionary<string, object> doc,
            string screenName, string groupName, int replaced, bool apply)
        {
            // The document is checked before the device is resolved or anything is read from the
            // project.
            UnifiedScreenFile.Check(doc);
            var target = Target(session, deviceName);
            // --screen renames the screen; without it the exported name is kept. --group likewise
            // overrides the group recorded in the article.
            string name = screenName ?? doc["screen"] as string;
            object group;
            string into = groupName ?? (doc.TryGetValue("group", out group) ? group as string : null);
            bool exists = AnyScreen(target.Value, name) != null;
            var items = UnifiedScreenFile.Items(doc);
            // replaced and refused come with the document.
            var result = new Dictionary<string, object>
            {
                { "device", target.Key },
                { "screen", name },
                { "from", doc["screen"] },
                { "exists", exists },
                { "replaced", replaced },
                { "items", items.Select(i => (object)(i["kind"] + " " + i["name"])).ToList() },
                { "refused", UnifiedScreenFile.Refusals(doc) },
                { "applied", apply },
            };
            // An existing name never merges: the dry run notes the refusal, and apply throws
            // before anything is created.
            if (exists)
            {
                if (apply) throw new InvalidOperationException("Screen '" + name + "' already exists: the import creates a new screen, it does not merge. Pass --screen with a new name.");
                result["note"] = "Screen '" + name + "' already exists: --apply will refuse. Pass --screen.";
                return result;
            }
            if (!apply) return result;

            // The screen is created in the group, creating missing groups on the way, and then the
            // items in article order.
            var screen = GroupScreens(target.Value, into).Create(name);
            var import = new ScreenImport();
            foreach (var node in items)
            {
                string key = node["name"] as string;
                try
                {
                    var kind = KindType(node["kind"] as string);
                    // The contained type is needed at creation.
                    string contained = Scalar(node, "ContainedType");
                    // An item whose creation or application throws becomes one lost entry under
                    // its name, and the import moves on. Failures inside Apply are mostly recorded
                    // per attribute instead.
                    var created = (IEngineeringObject)CreateItem(screen.ScreenItems, kind, key, contained);
                    import.Apply(created, node, key);
                    import.Created++;
                }
                catch (Exception ex) { import.Lost.Add(Lost(key, null, "item not created: " + Unwrap(ex))); }
            }
            import.Apply(screen, doc, name);
            // clean is true only when this import recorded no lost entry. The export's own
            // notCaptured list does not count toward it.
            result["created"] = import.Created;
            result["notCaptured"] = import.Lost;
            result["clean"] = import.Lost.Count == 0;
            return result;
        }

        private static string Scalar(Dictionary<string, object> node, string attribute)
        {
            // Returns an attribute's value from the node's attributes section when it is a
            // non-empty string, else null. It is used to get ContainedType before the item exists.
            object attributes, value;
            var values = node.TryGetValue("attributes", out attributes) ? attributes as Dictionary<string, object> : null;
            return values != null && values.TryGetValue(attribute, out value) && value is string s && s.Length > 0 ? s : null;
        }

        private static string Text(object value)
        {
            // Converts any value to its invariant text, keeping null as null, for comparing
            // article values with current ones.
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private sealed class ScreenImport
        {
            /// <summary>
            /// Counts the items created, incremented by ImportScreen after each successful Apply.
            /// </summary>
            public int Created;
            /// <summary>
            /// Collects every lost entry of one import, from items, attributes, parts, compositions
            /// and events alike.
            /// </summary>
            public readonly List<object> Lost = new List<object>();
            /// <summary>
            /// Filled on first use with a map from simple type name to the first public concrete
            /// type of that name in the screen item assembly.
            /// </summary>
            private Dictionary<string, Type> _types;

            public void Apply(IEngineeringObject obj, Dictionary<string, object> node, string path)
            {
                // The order matters: attributes, parts, compositions, a second Width/Height write
                // for point shapes, events, and dynamizations last.
                foreach (var attribute in Section(node, "attributes")) SetValue(obj, path, attribute.Key, attribute.Value);
                foreach (var item in Section(node, "parts"))
                {
                    object part = null;
                    // A part is found as an attribute first, then as a bare property, the same way
                    // Descend finds one.
                    try { part = obj.GetAttribute(item.Key); } catch { }
                    if (part == null) part = Property(obj, item.Key);
                    var nested = part as IEngineeringObject;
                    if (nested == null) Lost.Add(Unified.Lost(path, item.Key, "part not found on " + obj.GetType().Name));
                    else Apply(nested, (Dictionary<string, object>)item.Value, path + "." + item.Key);
                }
                foreach (var composition in Section(node, "compositions"))
                    Compose(obj, composition.Key, composition.Value as List<object>, path);
                // A point based shape recomputes its size from the points the
                // compositions just added: Width and Height are written again
                // after them.
                if (obj is HmiPointBasedShapeBase)
                    foreach (var size in Section(node, "attributes").Where(a => a.Key == "Width" || a.Key == "Height").ToList())
                        SetValue(obj, path, size.Key, size.Value);
                object events;
                if (node.TryGetValue("events", out events))
                    foreach (Dictionary<string, object> handler in (List<object>)events)
                    {
                        // set is the path EventsOf wrote. A null script becomes an empty string,
                        // which AssignEvent treats as a delete.
                        string set = handler["set"] as string;
                        try { AssignEvent(obj, set, Text(handler["script"]) ?? ""); }
                        catch (Exception ex) { Lost.Add(Unified.Lost(path, set, Unwrap(ex))); }
                    }
                object dynamizations;
                // Dynamizations last: their AddTo names items that must already exist.
                if (node.TryGetValue("dynamizations", out dynamizations))
                    Compose(obj, "Dynamizations", dynamizations as List<object>, path);
            }

            private static IEnumerable<KeyValuePair<string, object>> Section(Dictionary<string, object> node, string key)
            {
                object value;
                // A missing key, or a value that is not a dictionary, gives an empty sequence, so
                // a node without that section is skipped.
                return node.TryGetValue(key, out value) && value is Dictionary<string, object>
                    ? (Dictionary<string, object>)value : Enumerable.Empty<KeyValuePair<string, object>>();
            }

            private void SetValue(IEngineeringObject obj, string path, string name, object value)
            {
                // The contained type of a custom widget or web control is fixed
                // at creation.
                if (name == "ContainedType" && (obj is HmiCustomWebControlContainer || obj is HmiCustomWidgetContainer)) return;
                try
                {
                    object before = null;
                    // The current value is read as an attribute or a bare property and reduced to
                    // the text form the export used, so unchanged values are not written. Example:
                    // an exported Width of 120 against a current 120 compares "120" with "120" and
                    // is skipped.
                    try { before = obj.GetAttribute(name); }
                    catch { before = Property(obj, name); }
                    var mlt = before as MultilingualText;
                    string text = Text(value);
                    string current = mlt != null ? MultiText(mlt) : Text(Plain(before));
                    // What the import wrote back is what the export read.
                    if (current == text) return;
                    // A null in the article is written as null directly. Any other text goes
                    // through Assign, which converts it to the current value's type.
                    if (text == null) obj.SetAttribute(name, null);
                    else Assign(obj, name, text);
                }
                catch (Exception ex) { Lost.Add(Unified.Lost(path, name, Unwrap(ex))); }
            }

            private void Compose(IEngineeringObject owner, string composition, List<object> members, string path)
            {
                if (members == null) return;
                // The composition is a property of the owner, found by name. A missing one is
                // logged once, and all its members are skipped.
                var info = owner.GetType().GetProperty(composition);
                var comp = info == null ? null : Try(() => info.GetValue(owner, null));
                if (comp == null)
                {
                    Lost.Add(Unified.Lost(path, composition, "composition not on " + owner.GetType().Name));
                    return;
                }
                // Existing members are captured in a list before any creation, so newly created
                // ones are never matched or deleted.
                var existing = Members(comp).OfType<IEngineeringObject>().ToList();
                // A point based shape gets every point created from the article,
                // at its position; the points the shape brought along itself are
                // deleted afterwards, or the shape would be drawn over them.
                var shape = comp as HmiPointComposition;
                for (int i = 0; i < members.Count; i++)
                {
                    var node = (Dictionary<string, object>)members[i];
                    string name = node.ContainsKey("name") ? node["name"] as string : null;
                    string property = node.ContainsKey("property") ? node["property"] as string : null;
                    string key = property ?? name;
                    string where = path + "." + composition + "[" + (key ?? i.ToString(CultureInfo.InvariantCulture)) + "]";
                    try
                    {
                        // A point composition never matches. Otherwise a member with a property is
                        // matched by PropertyName, one with a name by Name, and an unnamed one by
                        // its index among the existing members. A new member is created only when
                        // nothing matches.
                        var target = shape != null ? null
                            : property != null ? existing.FirstOrDefault(e => property.Equals(Unified.Property(e, "PropertyName") as string))
                            : name != null ? existing.FirstOrDefault(e => name.Equals(NameOf(e)))
                            : i < existing.Count ? existing[i] : null;
                        if (target == null)
                        {
                            // Points are created at the X and Y the article recorded.
                            target = shape != null
                                ? (IEngineeringObject)shape.Create(UnifiedScreenFile.Coordinate(node, "X"), UnifiedScreenFile.Coordinate(node, "Y"))
                                : Create(owner, comp, node["kind"] as string, key);
                        }
                        // The matched or new member is filled by the same Apply, so its own parts,
                        // compositions, events and dynamizations follow.
                        Apply(target, node, where);
                    }
                    catch (Exception ex) { Lost.Add(Unified.Lost(where, null, "not created: " + Unwrap(ex))); }
                }
                if (shape != null)
                    for (int i = existing.Count - 1; i >= 0; i--)
                    {
                        try { ((HmiPoint)existing[i]).Delete(); }
                        catch (Exception ex) { Lost.Add(Unified.Lost(path + "." + composition + "[" + i + "]", null, "factory point not deleted: " + Unwrap(ex))); }
                    }
            }

            private IEngineeringObject Create(IEngineeringObject owner, object comp, string kind, string key)
            {
                // Creating a simple mapping entry, or any entry while the table's
                // ConditionType is None, kills the whole TIA Portal instance.
                if (kind == "MappingTableEntrySimple") throw new InvalidOperationException(
                    "refused: Create<MappingTableEntrySimple>() kills the TIA Portal instance (F71). Add the entry in the GUI.");
                // The owner here is the object that holds the Entries composition, so its
                // ConditionType decides whether any other entry kind may be created.
                if (kind != null && kind.StartsWith("MappingTableEntry", StringComparison.Ordinal))
                {
                    string condition = Text(Try(() => Attribute(owner, "ConditionType")));
                    if (string.IsNullOrEmpty(condition) || condition == "None") throw new InvalidOperationException(
                        "refused: the mapping table has ConditionType '" + condition + "', and creating an entry there kills the TIA Portal instance (F71).");
                }
                // The member's type by its name, among the public concrete types
                // of the screen item assembly.
                if (_types == null) _types = typeof(HmiScreenItemBase).Assembly.GetTypes()
                    .Where(t => t.IsPublic && !t.IsAbstract)
                    .GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First());
                // GroupBy keeps the first type for each simple name. An unknown or null kind
                // leaves contained null, so only the non-generic Create overloads are tried.
                Type contained;
                _types.TryGetValue(kind ?? "", out contained);
                // A Create taking the key (or nothing without one), the generic
                // overloads first.
                object[] args = key == null ? new object[0] : new object[] { key };
                // Candidates take only string parameters, exactly as many as args: one with a key,
                // none without. Generic definitions are tried before the others.
                foreach (var m in comp.GetType().GetMethods().Where(m => m.Name == "Create" && m.GetParameters().Length == args.Length
                        && m.GetParameters().All(p => p.ParameterType == typeof(string))).OrderBy(m => m.IsGenericMethodDefinition ? 0 : 1))
                {
                    if (m.IsGenericMethodDefinition && contained == null) continue;
                    MethodInfo method;
                    try { method = m.IsGenericMethodDefinition ? m.MakeGenericMethod(contained) : m; }
                    catch (ArgumentException) { continue; }   // constraint not satisfied: next overload
                    // An overload that returns null, or an object that is not an engineering
                    // object, falls through to the next candidate.
                    var made = method.Invoke(comp, args) as IEngineeringObject;
                    if (made != null) return made;
                }
                // No candidate produced an object. The exception reaches Compose, which logs the
                // member as not created.
                throw new InvalidOperationException(comp.GetType().Name + " has no Create(" + (key == null ? "" : "string") + ") that makes a " + kind);
            }
        }
    }
}
