using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Siemens.Engineering;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.WatchAndForceTables;

namespace Tia.Core
{
    /// <summary>Watch tables: a handover document of symbols/addresses with the conventional
    /// value format for each one — list them, or create / amend one by importing its XML.</summary>
    public static class WatchTables
    {
        /// <summary>One row: a symbol (or absolute address such as "%M0.0") plus the conventional display format.</summary>
        public sealed class Entry
        {
            public string Symbol;
            /// <summary>The conventional format name (what the dialog offers); null = the default.</summary>
            public string Format;
            public string Address;
            /// <summary>What an existing row holds beside its format, written back when the table is rebuilt; null for a new row.</summary>
            public string MonitorTrigger;
            public string ModifyValue;
            public MultilingualText Comment;
        }

        /// <summary>List the watch tables in the PLC (recursing through the folders), with their rows and formats.</summary>
        public static object List(PlcSoftware plc, string like)
        {
            List<object> tables = new List<object>();
            Collect(plc.WatchAndForceTableGroup, "", like, tables);
            return new Dictionary<string, object>
            {
                ["plc"] = plc.Name, ["count"] = tables.Count, ["watchTables"] = tables,
                ["note"] = tables.Count > 0 ? null : (like == null ? "No watch table in the PLC." : "No watch table matches --like '" + like + "'.")
            };
        }

        /// <summary>Create a watch table (import its XML) or amend/clear an existing one, optionally showing it. An existing
        /// same-named table is REUSED (find-first), never recreated — overwriting it would silently destroy its rows.</summary>
        public static object Set(PlcSoftware plc, string name, string folder, IList<string> entrySpecs, IList<string> removes, bool clear, bool show, bool apply)
        {
            // All specs are parsed first, so a bad one throws before the project is read or
            // touched.
            List<Entry> add = (entrySpecs ?? new List<string>()).Select(ParseEntry).ToList();
            PlcWatchAndForceTableGroup root = plc.WatchAndForceTableGroup;
            PlcWatchAndForceTableGroup folderGroup = ResolveGroup(root, folder, false);
            // A missing folder gives a null group, which sends the check below to search the whole
            // PLC.
            PlcWatchTable existing = folderGroup == null ? null : folderGroup.WatchTables.Find(name);
            // FIND-FIRST across ALL the PLC: a same-named table filed elsewhere must only ever be amended in its own
            // folder. Imported into another folder instead, two tables with one name would coexist —
            // and then lookups by name would give the wrong one.
            if (existing == null)
            {
                string elsewhere = FindAnywhere(root, "", name);
                if (elsewhere != null) throw new InvalidOperationException("Watch table '" + name + "' already exists " +
                    (elsewhere.Length == 0 ? "at the root of the PLC — call without --folder" : "in the folder '" + elsewhere + "' — pass --folder \"" + elsewhere + "\"") +
                    " or use another name. Importing into another folder would leave two tables with the same name.");
            }
            List<Entry> rows = existing == null ? new List<Entry>() : Read(existing);
            int rowsBefore = rows.Count;
            string before = Signature(rows);
            int commentRows = existing == null ? 0 : CountComments(existing);
            // Clear runs before the removals, so with --clear every removal lands in
            // removeNotFound.
            if (clear) rows.Clear();
            List<string> removed = new List<string>();
            List<string> removeNotFound = new List<string>();
            foreach (string symbol in removes ?? new List<string>())
            {
                // Removes every row whose symbol or address matches, so a duplicate symbol
                // disappears all at once.
                if (rows.RemoveAll(r => Matches(r, symbol)) == 0) removeNotFound.Add(symbol); else removed.Add(symbol);
            }
            List<string> added = new List<string>();
            foreach (Entry entry in add)
            {
                int at = rows.FindIndex(r => Matches(r, entry.Symbol));
                // A known symbol keeps its position, symbol, address, comment, trigger and modify
                // value. Only its format changes, and only if one was given. It is not reported as
                // added.
                if (at >= 0) rows[at].Format = entry.Format ?? rows[at].Format;
                else { rows.Add(entry); added.Add(entry.Symbol); }
            }
            // A new table always counts as changed, even with no rows. For an existing one,
            // reordering alone is not a change, because the rows keep their place.
            bool changed = existing == null || Signature(rows) != before;
            XDocument document = BuildXml(name, rows, ActiveCultures(plc));
            Dictionary<string, object> result = new Dictionary<string, object>
            {
                ["plc"] = plc.Name, ["table"] = name, ["folder"] = folder,
                ["action"] = existing == null ? "create" : "reuse",
                ["entriesBefore"] = rowsBefore, ["entriesAfter"] = rows.Count, ["added"] = added, ["removed"] = removed,
                ["removeNotFound"] = removeNotFound, ["changed"] = changed, ["applied"] = apply && changed
            };
            // Comment rows are skipped on read and never rebuilt, so applying drops them.
            if (commentRows > 0) result["commentRowsLost"] = commentRows;   // the display carries only name+format
            // A dry run returns the XML and stops before any backup, folder creation or import.
            if (!apply) { result["xml"] = document.ToString(); return result; }
            // Unchanged means no backup and no import.
            if (!changed) return result;
            // The backup must come before the import, because the Override import replaces the
            // existing table.
            if (existing != null) Ops.Backup(existing);
            // Only here may the folder path be created; the earlier lookup never creates.
            PlcWatchAndForceTableGroup target = ResolveGroup(root, folder, true);
            // A unique temp name keeps concurrent runs apart. The finally block removes the file
            // even when the import throws.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".xml");
            try
            {
                document.Save(file);
                XmlPosition.Import(file, () => target.WatchTables.Import(new FileInfo(file), ImportOptions.Override));
            }
            finally { if (File.Exists(file)) File.Delete(file); }
            // Checks by name afterwards, so an import that silently did nothing still fails
            // loudly.
            PlcWatchTable created = target.WatchTables.Find(name);
            if (created == null) throw new InvalidOperationException("The import returned with no error, but the watch table '" + name + "' is not in the project.");
            // Reports the row count actually in the project, not the planned one.
            result["entriesAfter"] = Read(created).Count;
            result["recoveryDir"] = Ops.RecoveryDir;
            if (show) { created.ShowInEditor(); result["shown"] = true; }
            return result;
        }

        /// <summary>Delete a watch table (plan by default).</summary>
        public static object Delete(PlcSoftware plc, string name, string folder, bool apply)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("--name is required (the watch table).");
            PlcWatchAndForceTableGroup group = ResolveGroup(plc.WatchAndForceTableGroup, folder, false);
            PlcWatchTable table = group == null ? null : group.WatchTables.Find(name);
            if (table == null) throw new InvalidOperationException("Watch table '" + name + "' does not exist" +
                (string.IsNullOrEmpty(folder) ? "" : " in '" + folder + "'") + " — list-watch-tables shows the names.");
            Dictionary<string, object> result = new Dictionary<string, object> { ["plc"] = plc.Name, ["table"] = name, ["folder"] = folder ?? "", ["applied"] = apply };
            // Without apply this only confirms the table exists and reports the plan.
            if (apply) table.Delete();
            return result;
        }

        /// <summary>"SYMBOL", optionally ":" + a conventional format ("MyTag:Bin"). The last ':' outside double quotes
        /// splits off the format, so a quoted symbol may itself contain ':'.</summary>
        public static Entry ParseEntry(string spec)
        {
            if (string.IsNullOrWhiteSpace(spec)) throw new InvalidOperationException("--entry is empty. Format: \"SYMBOL[:format]\".");
            spec = spec.Trim();
            bool quoted = false;
            int sep = -1;
            // A '"' toggles quoting and every ':' outside quotes moves the split, so the last one
            // wins. "\"A:B\".x:Hex" splits before "Hex", while "\"A:B\"" has none and becomes a
            // bare symbol. An unclosed quote hides every later ':'.
            for (int i = 0; i < spec.Length; i++) { if (spec[i] == '"') quoted = !quoted; else if (spec[i] == ':' && !quoted) sep = i; }
            if (sep < 0) return new Entry { Symbol = spec };
            string symbol = spec.Substring(0, sep).Trim(), format = spec.Substring(sep + 1).Trim();
            if (symbol.Length == 0) throw new InvalidOperationException("--entry '" + spec + "' has no symbol before the ':'.");
            // Matching is case-insensitive, and the stored name uses the list's spelling: "hex"
            // becomes "Hex".
            string known = Formats().FirstOrDefault(f => string.Equals(f, format, StringComparison.OrdinalIgnoreCase));
            if (known == null) throw new InvalidOperationException("Unknown format '" + format + "' in --entry '" + spec + "'. Valid: " + string.Join(", ", Formats()) + ".");
            return new Entry { Symbol = symbol, Format = known };
        }

        /// <summary>The import document: <Document><Engineering version="V21"/><SW.WatchAndForceTables.PlcWatchTable
        /// ID="0"><AttributeList><Name>..</Name></AttributeList><ObjectList>(entries)</ObjectList></SW.../></Document>.
        /// IDs only have to be unique within the file.</summary>
        public static XDocument BuildXml(string tableName, IList<Entry> entries, IEnumerable<string> cultures = null)
        {
            return BuildXml(tableName, entries, "SW.WatchAndForceTables.PlcWatchTable", "SW.WatchAndForceTables.PlcWatchTableEntry", cultures);
        }

        /// <summary>The project's active UI languages; the entry comments are written in each of them.</summary>
        internal static IEnumerable<string> ActiveCultures(PlcSoftware plc)
        {
            return Ops.ProjectOf(plc).LanguageSettings.ActiveLanguages.Select(l => l.Culture.Name).ToList();
        }

        internal static XDocument BuildXml(string tableName, IList<Entry> entries, string tableElement, string entryElement,
                                           IEnumerable<string> cultures = null)
        {
            int id = 0;
            // Per-entry comment: <ObjectList>/<MultilingualText CompositionName="Comment">/<ObjectList>/
            // <MultilingualTextItem CompositionName="Items"> with <AttributeList><Culture>xx-XX</Culture><Text>..</Text>,
            // one item for every culture given, holding the row's comment in that culture or empty.
            Func<MultilingualText, XElement> comment = text => new XElement("MultilingualText",
                new XAttribute("ID", (++id).ToString("X", CultureInfo.InvariantCulture)), new XAttribute("CompositionName", "Comment"),
                new XElement("ObjectList", (cultures ?? new[] { "en-US" }).Select(culture =>
                    new XElement("MultilingualTextItem",
                        new XAttribute("ID", (++id).ToString("X", CultureInfo.InvariantCulture)),
                        new XAttribute("CompositionName", "Items"),
                        new XElement("AttributeList",
                            new XElement("Culture", culture),
                            new XElement("Text", text == null ? null : text.Items.Where(i => i.Language.Culture.Name == culture).Select(i => i.Text).FirstOrDefault()))))));
            List<XElement> rows = new List<XElement>();
            foreach (Entry entry in entries ?? new List<Entry>())
            {
                XElement attrs = new XElement("AttributeList",
                    new XElement(entry.Symbol.StartsWith("%", StringComparison.Ordinal) ? "Address" : "Name", entry.Symbol));
                // A null format leaves DisplayFormat out, so the table's default applies.
                if (entry.Format != null) attrs.Add(new XElement("DisplayFormat", entry.Format));
                if (entry.ModifyValue != null) attrs.Add(new XElement("ModifyValue", entry.ModifyValue));
                if (entry.MonitorTrigger != null) attrs.Add(new XElement("MonitorTrigger", entry.MonitorTrigger));
                rows.Add(new XElement(entryElement,
                    new XAttribute("ID", (++id).ToString("X", CultureInfo.InvariantCulture)), new XAttribute("CompositionName", "Entries"),
                    attrs, new XElement("ObjectList", comment(entry.Comment))));
            }
            XDocument document = new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement("Document",
                    new XElement("Engineering", new XAttribute("version", "V21")),
                    new XElement(tableElement, new XAttribute("ID", "0"),
                        new XElement("AttributeList", new XElement("Name", tableName)),
                        new XElement("ObjectList", rows))));
            return document;
        }

        // ---- read side ----------------------------------------------------------------------------

        private static void Collect(PlcWatchAndForceTableGroup group, string path, string like, List<object> into)
        {
            foreach (PlcWatchTable table in group.WatchTables)
            {
                // --like is a case-insensitive substring match on the table name.
                if (like != null && table.Name.IndexOf(like, StringComparison.OrdinalIgnoreCase) < 0) continue;
                List<object> rows = new List<object>();
                foreach (PlcTableCommentEntry entry in table.Entries)
                {
                    PlcWatchTableEntry watchEntry = entry as PlcWatchTableEntry;
                    // Non-watch rows are still listed, so entryCount includes comment rows.
                    if (watchEntry == null) { rows.Add(new Dictionary<string, object> { ["type"] = "comment" }); continue; }
                    rows.Add(new Dictionary<string, object>
                    {
                        ["name"] = Safe(() => watchEntry.Name), ["address"] = Safe(() => watchEntry.Address),
                        ["displayFormat"] = Safe(() => watchEntry.DisplayFormat.ToString()),
                        ["monitorTrigger"] = Safe(() => watchEntry.MonitorTrigger.ToString()),
                        ["modifyValue"] = Safe(() => watchEntry.ModifyValue)
                    });
                }
                into.Add(new Dictionary<string, object>
                {
                    ["folder"] = path, ["name"] = table.Name, ["consistent"] = table.IsConsistent,
                    ["entryCount"] = rows.Count, ["entries"] = rows
                });
            }
            foreach (PlcWatchAndForceTableUserGroup child in group.Groups)
                Collect(child, path.Length == 0 ? child.Name : path + "/" + child.Name, like, into);
        }

        private static List<Entry> Read(PlcWatchTable table)
        {
            List<Entry> rows = new List<Entry>();
            foreach (PlcTableCommentEntry entry in table.Entries)
            {
                PlcWatchTableEntry watchEntry = entry as PlcWatchTableEntry;
                if (watchEntry == null) continue; // comment row: the editor's free text (our display doesn't carry it)
                string symbol = Safe(() => watchEntry.Name);
                if (string.IsNullOrEmpty(symbol)) symbol = Safe(() => watchEntry.Address);
                // A row with neither name nor address is left out of the list, so it is not in the
                // XML that replaces the table.
                if (string.IsNullOrEmpty(symbol)) continue;
                string format = Safe(() => watchEntry.DisplayFormat.ToString());
                // "Undef" becomes null, so an unset format counts as the default in Signature and
                // is never written back as a DisplayFormat.
                rows.Add(new Entry { Symbol = symbol, Format = format == "Undef" ? null : format, Address = Safe(() => watchEntry.Address),
                    MonitorTrigger = Safe(() => watchEntry.MonitorTrigger.ToString()), ModifyValue = Safe(() => watchEntry.ModifyValue), Comment = watchEntry.Comment });
            }
            return rows;
        }

        /// <summary>Symbol=Format pairs, order-sensitive — the no-change detection for the reuse policy.</summary>
        internal static string Signature(IEnumerable<Entry> rows)
        {
            // The rows A:Hex and B with no format give "A=Hex|B=".
            return string.Join("|", rows.Select(r => r.Symbol + "=" + r.Format));
        }

        private static int CountComments(PlcWatchTable table)
        {
            int comments = 0;
            foreach (PlcTableCommentEntry entry in table.Entries)
            {
                if (entry as PlcWatchTableEntry == null) comments++;
            }
            return comments;
        }

        private static string FindAnywhere(PlcWatchAndForceTableGroup group, string path, string name)
        {
            // Depth-first, the current group before its subfolders, and the first hit wins. The
            // root returns "" and not-found returns null, which the caller tells apart by Length.
            if (group.WatchTables.Find(name) != null) return path;
            foreach (PlcWatchAndForceTableUserGroup child in group.Groups)
            {
                string found = FindAnywhere(child, path.Length == 0 ? child.Name : path + "/" + child.Name, name);
                if (found != null) return found;
            }
            return null;
        }

        // ---- folders ------------------------------------------------------------------------------

        /// <summary>The watch/force group at the folder path (''/null = the root); created on demand when <paramref name="create"/>.</summary>
        internal static PlcWatchAndForceTableGroup ResolveGroup(PlcWatchAndForceTableGroup root, string folder, bool create)
        {
            PlcWatchAndForceTableGroup group = root;
            foreach (string part in Ops.SplitPath(folder))
            {
                PlcWatchAndForceTableUserGroup child = null;
                foreach (PlcWatchAndForceTableUserGroup candidate in group.Groups)
                {
                    // Folder names match case-insensitively, and the first match is taken.
                    if (string.Equals(candidate.Name, part, StringComparison.OrdinalIgnoreCase)) { child = candidate; break; }
                }
                if (child == null && !create) return null;
                group = child ?? group.Groups.Create(part);
            }
            return group;
        }

        /// <summary>Format names as the dialog offers them.</summary>
        private static readonly string[] FormatNames = { "Any_pointer", "BCD", "Bin", "Bool", "Character", "Character_sequence", "Date",
            "DATE_AND_TIME", "DEC_sequence", "DEC_signed", "DEC_unsigned", "Hex", "Block_number", "Octal", "Pointer", "Float", "Counter",
            "SIMATIC_Time", "String", "Time", "TIME_OF_DAY", "Unicode_character", "Unicode_character_sequence", "Unicode_string", "Symbolic" };

        internal static IEnumerable<string> Formats() { return FormatNames; }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A row matches by its symbol or its address text (case-insensitive); an address and a symbol that
        /// resolve to the same place stay two rows.</summary>
        public static bool Matches(Entry row, string text)
        {
            // New entries have a null Address, so they match only by symbol.
            return Same(row.Symbol, text) || Same(row.Address, text);
        }

        internal static string Safe(Func<string> read)
        {
            // Any exception while reading a property becomes null, so one unreadable value does
            // not abort a listing or read.
            try { return read(); } catch (Exception) { return null; }
        }
    }
}
