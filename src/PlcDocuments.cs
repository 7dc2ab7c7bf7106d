// Documents — PlcDocument (.nvt) inside software units.
// A PLC document lives only inside a software unit, so every operation here
// resolves the unit first and works on its type group.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Siemens.Engineering;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Types;
using Siemens.Engineering.SW.Units;

namespace Tia.Core
{
    /// <summary>
    /// Every public entry point resolves the software unit through Unit and works on its type
    /// group, and documents are matched through Find, so names are accepted with or without the
    /// .nvt suffix and in any letter case.
    /// </summary>
    public static class PlcDocuments
    {
        /// <summary>
        /// The suffix of the document files on disk; Import strips it from the given name, and Find
        /// also accepts document names that carry it.
        /// </summary>
        public const string Ext = ".nvt";

        // type-group paths ("" = root), "/" for nested groups
        public static List<string> Names(PlcTypeGroup group, string prefix = "")
        {
            // Depth-first: a group's own documents come before those of its subgroups, each
            // prefixed by its chain of group names, so a root document A and a document B in group
            // G give ["A", "G/B"].
            var result = new List<string>();
            foreach (PlcDocument d in group.Documents) result.Add(prefix + d.Name);
            foreach (PlcTypeUserGroup g in group.Groups) result.AddRange(Names(g, prefix + g.Name + "/"));
            return result;
        }

        /// <summary>
        /// Without apply this is a dry run that returns only the plan; with apply it imports and
        /// then checks the unit for the document. over decides both whether an existing document is
        /// an error and which import option is passed.
        /// </summary>
        public static object Import(PlcSoftware plc, string unitName, string dir, string name, bool over, bool apply)
        {
            var unit = Unit(plc, unitName);
            string d = Path.GetFullPath(dir);
            // "Motor" and "Motor.nvt" are treated alike: the bare name goes to the import call,
            // and the file on disk is rebuilt as name + Ext.
            if (name.EndsWith(Ext, StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - Ext.Length);
            string file = Path.Combine(d, name + Ext);
            // The error lists at most ten .nvt names found in the folder, or none when the folder
            // itself is missing, to show what could have been meant.
            if (!File.Exists(file)) throw new FileNotFoundException(
                                        "There is no '" + name + Ext + "' in " + d +
                                        ". Documents in the folder: " +
                                        string.Join(", ", Directory.Exists(d)
                                            ? Directory.GetFiles(d, "*" + Ext).Select(Path.GetFileNameWithoutExtension).Take(10)
                                            : Enumerable.Empty<string>()) + ".");
            var docs = unit.TypeGroup.Documents;
            // Existence is decided before the import so that the plan can say "override" or
            // "create".
            bool exists = Find(docs, name) != null;
            if (exists && !over) throw new InvalidOperationException(
                "Document '" + name + "' already exists in unit '" + unit.Name + "'. " +
                "Pass --override to replace it (export-doc --unit first if you want to keep it).");
            var plan = new Dictionary<string, object> {
                { "plc", plc.Name }, { "unit", unit.Name }, { "file", file },
                { "action", exists ? "override" : "create" }, { "applied", apply }
            };
            if (!apply) return plan;
            // The whole folder is handed over together with the bare name; the file itself was
            // already found above as name + Ext in that folder.
            DocumentImportResultForSplDocument r = docs.ImportFromDocuments(new DirectoryInfo(d), name,
                                                       over ? ImportDocumentOptions.Override : ImportDocumentOptions.None);
            string state = r == null ? "(no result)" : r.State.ToString();
            plan["state"] = state;
            // A null result or a null message list gives an empty list, so the messages key is
            // added only when there is something to report.
            var msgs = r == null || r.Messages == null ? new List<string>()
                        : r.Messages.Select(m => m.Message).ToList();
            if (msgs.Count > 0) plan["messages"] = msgs;
            // The result can say Failed and create the document anyway, or say
            // Success and create nothing: the presence of the object is the proof.
            PlcDocument doc = Find(Unit(plc, unitName).TypeGroup.Documents, name);
            // Only the presence of the document decides success; the first message, when there is
            // one, is the clue to why nothing was left behind.
            if (doc == null) throw new InvalidOperationException(
                "The import did not create document '" + name + "' (state " + state + "). " +
                (msgs.Count > 0 ? "First message: " + msgs[0] : "No message."));
            plan["document"] = doc.Name;
            return plan;
        }

        public static object Export(PlcSoftware plc, string unitName, string name, string outDir)
        {
            if (string.IsNullOrEmpty(name)) throw new InvalidOperationException(
                "--name X required with --unit (the document name).");
            var unit = Unit(plc, unitName);
            // A failed lookup lists every document path in the unit, nested groups included, in
            // the "G/B" form built by Names.
            PlcDocument doc = Find(unit.TypeGroup.Documents, name);
            if (doc == null) throw new InvalidOperationException(
                "Document '" + name + "' not found in unit '" + unit.Name + "'. " +
                "Documents: " + string.Join(", ", Names(unit.TypeGroup)) + ".");
            string d = Path.GetFullPath(outDir);
            Directory.CreateDirectory(d);
            // The base name is the document name with any extension stripped, so a document named
            // "Motor.nvt" is exported under the base name "Motor".
            DocumentExportResult r = doc.ExportAsDocuments(new DirectoryInfo(d), Path.GetFileNameWithoutExtension(doc.Name));
            var files = r.ExportedDocuments.Select(f => f.FullName).ToList();
            var result = new Dictionary<string, object> {
                { "plc", plc.Name }, { "unit", unit.Name }, { "document", doc.Name },
                { "state", r.State.ToString() }, { "files", files }
            };
            var msgs = r.Messages.Select(m => m.Message).ToList();
            // Messages are kept only when there are any, as in Import.
            if (msgs.Count > 0) result["messages"] = msgs;
            // A result can say Failed and deliver the goods, or say Success and
            // deliver nothing: the file we can see is the only proof that matters.
            if (files.Count == 0) throw new InvalidOperationException(
                "No file came out of document '" + name + "' (state " + r.State + "). " +
                (msgs.Count > 0 ? "First message: " + msgs[0] : "No message."));
            return result;
        }

        // A PLC data type library version turned into a document. Only the unit
        // can own it.
        internal static string CreateFrom(PlcSoftware plc, string unitName, PlcDocumentLibraryTypeVersion version)
        {
            // A null or empty unit name is rejected before any lookup, because the new document
            // can only be created inside a unit.
            if (string.IsNullOrEmpty(unitName)) throw new InvalidOperationException(
                "This library type is a PLC document (named value data type): it lives only inside a software unit. Pass --unit U.");
            // Only the name of the created document is returned, for reporting.
            return Unit(plc, unitName).TypeGroup.Documents.CreateFrom(version).Name;
        }

        /// <summary>
        /// The comparison ignores case and tries both the bare name and name + Ext, so "motor"
        /// finds a document named "Motor.nvt"; if both forms exist, the first match in the
        /// composition wins.
        /// </summary>
        private static PlcDocument Find(PlcDocumentComposition docs, string name) =>
            docs.FirstOrDefault(d =>
                string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(d.Name, name + Ext, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Gives other code a unit's type group with the same checks and error messages as the rest
        /// of this class.
        /// </summary>
        internal static IEngineeringObject TypeGroup(PlcSoftware plc, string unitName) => Unit(plc, unitName).TypeGroup;

        private static PlcUnit Unit(PlcSoftware plc, string name)
        {
            // A null service means the CPU has no unit support, and it is turned into an
            // explanatory error rather than a null reference further on.
            var p = plc.GetService<PlcUnitProvider>();
            if (p == null) throw new InvalidOperationException(
                "This CPU does not expose PlcUnitProvider: software units need firmware V2.6 or higher.");
            var u = p.UnitGroup.Units.Find(name);
            // A missing unit lists every unit name of the PLC so that the caller can correct the
            // spelling.
            if (u == null) throw new InvalidOperationException(
                "Unit '" + name + "' not found in " + plc.Name + ". Units: " +
                string.Join(", ", p.UnitGroup.Units.Select(x => x.Name)) + ".");
            return u;
        }
    }
}
