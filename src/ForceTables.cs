/*
 * Lists force tables and rewrites an existing one through XML import, reusing the entry model,
 * parsing, signature and XML builder of WatchTables. Set parses the entry specs and finds the
 * table in the requested folder, refusing if it exists only in another folder. It then edits the
 * current entries in memory: an optional clear, then removals by symbol, then additions or format
 * updates. A preview returns the generated XML. An applied change needs an existing table; the
 * table is backed up when consistent, overwritten from a temporary XML file and read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Siemens.Engineering;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.WatchAndForceTables;

namespace Tia.Core
{
    /// <summary>Tabelas de forçamento (WatchAndForceTables) por XML: listar e
    /// reescrever uma tabela existente.
    ///
    /// Composição espelhada de <see cref="WatchTables"/>. Entrada de comentário
    /// (<c>PlcTableCommentEntry</c>, sem Name/Address) é tratada à parte.
    /// </summary>
    public static class ForceTables
    {
        /// <summary>
        /// Element names that WatchTables.BuildXml writes for the table and its entries.
        /// </summary>
        private const string TableElement = "SW.WatchAndForceTables.PlcForceTable";
        private const string EntryElement = "SW.WatchAndForceTables.PlcForceTableEntry";

        /// <summary>
        /// Builds the XML without culture data, whereas Set passes the PLC's active cultures.
        /// </summary>
        public static XDocument BuildXml(string tableName, IList<WatchTables.Entry> entries)
            => WatchTables.BuildXml(tableName, entries, TableElement, EntryElement, null);

        /// <summary>
        /// A null like lists every table. The note is null whenever at least one table is found.
        /// </summary>
        public static object List(PlcSoftware plc, string like)
        {
            var tables = new List<object>();
            Collect(plc.WatchAndForceTableGroup, "", like, tables);
            return new Dictionary<string, object>
            {
                { "plc", plc.Name },
                { "count", tables.Count },
                { "forceTables", tables },
                { "note", tables.Count > 0 ? null
                        : (like == null ? "No force table in the PLC."
                           : "No force table matches --like '" + like + "'.") }
            };
        }

        /// <summary>Reescreve uma tabela de forçamento existente e, se pedido, abre
        /// no editor.
        ///
        /// Openness NÃO cria tabela de forçamento: <c>PlcForceTableComposition</c>
        /// não tem Create e <c>Import</c> recusa tabela nova ("'Create' is not
        /// supported..."). Sem tabela existente, o comando acusa em vez de
        /// importar.</summary>
        public static object Set(PlcSoftware plc, string name, string folder,
                                 IList<string> entrySpecs, IList<string> removes,
                                 bool clear, bool show, bool apply)
        {
            // A null spec list counts as empty, so Set can be called only to clear or remove.
            var entries = new List<WatchTables.Entry>();
            foreach (var spec in entrySpecs ?? new List<string>())
                entries.Add(WatchTables.ParseEntry(spec));

            // create is false, so resolving the folder never creates one in a preview.
            var group = WatchTables.ResolveGroup(plc.WatchAndForceTableGroup, folder,
                                                 create: false);
            // group is null when the folder does not exist, because create is false, and the table
            // then counts as missing.
            var existing = group == null ? null : group.ForceTables.Find(name);
            // Searched only when the table is not in the requested folder. A hit elsewhere is
            // refused, and "" from FindAnywhere means the root.
            var anywhere = existing == null ? FindAnywhere(plc.WatchAndForceTableGroup, "", name) : null;
            if (anywhere != null)
                throw new InvalidOperationException(
                    "Force table '" + name + "' already exists " +
                    (anywhere.Length == 0 ? "at the root of the PLC — call it without --folder"
                                          : "in folder '" + anywhere + "' — pass --folder \"" + anywhere + "\"") +
                    ", or use another name. Importing into another folder would leave two " +
                    "tables with the same name.");

            // Without a table the edit starts from an empty list, so a preview still shows the XML
            // it would import.
            var current = existing == null ? new List<WatchTables.Entry>() : Read(existing);
            int entriesBefore = current.Count;
            var before = WatchTables.Signature(current);
            // The rebuilt entries keep only symbol, address and format, so any force value already
            // set in the table is counted here and reported.
            int forcedLost = existing == null ? 0 : CountForced(existing);
            // Clear runs before removals and additions, so clear plus entries leaves only the new
            // entries.
            if (clear) current.Clear();

            var removed = new List<string>();
            var removeNotFound = new List<string>();
            foreach (var symbol in (removes ?? new List<string>()))
            {
                // RemoveAll drops every entry matching the symbol. A symbol that matches none is
                // reported in removeNotFound.
                if (current.RemoveAll(r => WatchTables.Matches(r, symbol)) == 0) removeNotFound.Add(symbol);
                else removed.Add(symbol);
            }
            var added = new List<string>();
            foreach (var entry in entries)
            {
                // A spec for an entry already present keeps that entry's symbol and address and
                // replaces its format only when the spec gives one. It is not listed in added.
                int at = current.FindIndex(r => WatchTables.Matches(r, entry.Symbol));
                if (at >= 0)
                    current[at] = new WatchTables.Entry
                    {
                        Symbol = current[at].Symbol, Address = current[at].Address,
                        Format = entry.Format ?? current[at].Format
                    };
                else { current.Add(entry); added.Add(entry.Symbol); }
            }

            bool reuse = existing != null;
            // A missing table always counts as changed. Otherwise the signature before and after
            // the edit decides.
            bool changed = existing == null || WatchTables.Signature(current) != before;
            var result = new Dictionary<string, object>
            {
                { "plc", plc.Name }, { "table", name }, { "folder", folder },
                { "action", existing == null ? "create" : "reuse" },
                { "entriesBefore", entriesBefore }, { "entriesAfter", current.Count },
                { "added", added }, { "removed", removed },
                { "removeNotFound", removeNotFound },
                { "changed", changed }, { "applied", apply && changed }
            };
            if (forcedLost > 0) result["forceValuesLost"] = forcedLost;
            if (!reuse) result["note"] = NoCreate(name);

            var xml = WatchTables.BuildXml(name, current, TableElement, EntryElement,
                                           WatchTables.ActiveCultures(plc));
            // A preview returns before the missing-table check, so it works even when applying
            // would fail.
            if (!apply)
            {
                result["xml"] = xml.ToString();
                return result;
            }
            if (!reuse) throw new InvalidOperationException(NoCreate(name));
            // Nothing changed means no backup and no import.
            if (!changed) return result;

            // The consistency flag is turned into "1" or "" so it can pass through
            // WatchTables.Safe, and only "1" leads to a backup.
            if (WatchTables.Safe(() => existing.IsConsistent ? "1" : "") == "1")
                Ops.Backup(existing);
            else result["backupSkipped"] = "inconsistent table — Openness refuses to export it";

            // The table already exists in this folder, so create true only resolves the folder
            // here.
            var target = WatchTables.ResolveGroup(plc.WatchAndForceTableGroup, folder,
                                                  create: true);
            // A unique temporary file holds the XML, and the finally block deletes it whether or
            // not the import succeeds.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".xml");
            try
            {
                xml.Save(file);
                XmlPosition.Import(file, () => target.ForceTables.Import(
                    new FileInfo(file), ImportOptions.Override));
            }
            finally { if (File.Exists(file)) File.Delete(file); }

            // The table is looked up again, so an import that reported no error but left no table
            // still fails.
            var created = target.ForceTables.Find(name);
            if (created == null)
                throw new InvalidOperationException(
                    "The import returned without error, but force table '" + name +
                    "' is not in the project.");
            // Replaced with the count read back, which leaves out comment entries and entries with
            // neither name nor address.
            result["entriesAfter"] = Read(created).Count;
            result["recoveryDir"] = Ops.RecoveryDir;
            if (show) { created.ShowInEditor(); result["shown"] = true; }
            return result;
        }

        /// <summary>
        /// Depth-first walk that applies the like filter case-insensitively to the table name only.
        /// </summary>
        private static void Collect(PlcWatchAndForceTableGroup group, string path, string like,
                                    List<object> into)
        {
            foreach (PlcForceTable table in group.ForceTables)
            {
                if (like != null && table.Name.IndexOf(like, StringComparison.OrdinalIgnoreCase) < 0) continue;
                var entries = new List<object>();
                foreach (PlcTableCommentEntry c in table.Entries)
                {
                    var entry = c as PlcForceTableEntry;
                    // Comment entries appear only as a type marker, with no name or address.
                    if (entry == null) // comentário não tem Name/Address: rebaixado, não relançado
                    {
                        entries.Add(new Dictionary<string, object> { { "type", "comment" } });
                        continue;
                    }
                    entries.Add(new Dictionary<string, object>
                    {
                        { "name", WatchTables.Safe(() => entry.Name) },
                        { "address", WatchTables.Safe(() => entry.Address) },
                        { "displayFormat", WatchTables.Safe(() => entry.DisplayFormat.ToString()) },
                        { "monitorTrigger", WatchTables.Safe(() => entry.MonitorTrigger.ToString()) },
                        { "forceValue", WatchTables.Safe(() => entry.ForceValue) },
                        { "forceIntention", WatchTables.Safe(() => Convert.ToString(entry.ForceIntention)) }
                    });
                }
                into.Add(new Dictionary<string, object>
                {
                    { "folder", path }, { "name", table.Name },
                    { "consistent", table.IsConsistent },
                    { "entryCount", entries.Count }, { "entries", entries }
                });
            }
            foreach (PlcWatchAndForceTableUserGroup sub in group.Groups)
                Collect(sub, path.Length == 0 ? sub.Name : path + "/" + sub.Name, like, into);
        }

        /// <summary>
        /// An entry's symbol is its name, or its address when the name is empty. Entries with
        /// neither are dropped, and a format of "Undef" becomes null.
        /// </summary>
        private static List<WatchTables.Entry> Read(PlcForceTable table)
        {
            var rows = new List<WatchTables.Entry>();
            foreach (PlcTableCommentEntry c in table.Entries)
            {
                var entry = c as PlcForceTableEntry;
                if (entry == null) continue; // comentário não entra na base da comparação
                string symbol = WatchTables.Safe(() => entry.Name);
                if (string.IsNullOrEmpty(symbol)) symbol = WatchTables.Safe(() => entry.Address);
                if (string.IsNullOrEmpty(symbol)) continue;
                string format = WatchTables.Safe(() => entry.DisplayFormat.ToString());
                rows.Add(new WatchTables.Entry
                {
                    Symbol = symbol,
                    Format = format == "Undef" ? null : format,
                    Address = WatchTables.Safe(() => entry.Address)
                });
            }
            return rows;
        }

        /// <summary>
        /// An entry counts as forced when its force value reads as a non-empty string.
        /// </summary>
        private static int CountForced(PlcForceTable table)
        {
            int forced = 0;
            foreach (PlcTableCommentEntry c in table.Entries)
            {
                var entry = c as PlcForceTableEntry;
                if (entry == null) continue;
                if (!string.IsNullOrEmpty(WatchTables.Safe(() => entry.ForceValue))) forced++;
            }
            return forced;
        }

        private static string NoCreate(string name)
            => "Force table '" + name + "' does not exist and Openness does not create one: " +
               "PlcForceTableComposition exposes no Create and the Import refuses a new table " +
               "('Create' is not supported). Create the table in TIA Portal and run again — the " +
               "CLI overwrites an existing table.";

        /// <summary>
        /// Depth first: returns "" when the root holds the table, the slash-joined path of the
        /// first folder that does, for example "Line1/Stations", or null when none does.
        /// </summary>
        private static string FindAnywhere(PlcWatchAndForceTableGroup group, string path, string name)
        {
            if (group.ForceTables.Find(name) != null) return path;
            foreach (PlcWatchAndForceTableUserGroup sub in group.Groups)
            {
                string hit = FindAnywhere(sub, path.Length == 0 ? sub.Name : path + "/" + sub.Name, name);
                if (hit != null) return hit;
            }
            return null;
        }
    }
}
