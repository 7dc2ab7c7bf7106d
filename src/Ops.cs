using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;
using Siemens.Engineering.SW.WatchAndForceTables;

namespace Tia.Core
{
    // The shared steps of the write verbs: finding project objects, exporting, backing up.
    public static class Ops
    {
        /// <summary>Set by the global <c>--no-backup</c>: the writes skip their recovery copy.</summary>
        public static bool NoBackup;

        /// <summary>
        /// The form two names are compared in when suggesting after a miss: case folded, blanks and
        /// underscores dropped, so "motor_speed" finds "MotorSpeed". Dashes stay: they split verb words.
        /// </summary>
        public static string Squash(string name)
        {
            return new string((name ?? "").Where(c => !char.IsWhiteSpace(c) && c != '_').Select(char.ToLowerInvariant).ToArray());
        }

        /// <summary>
        /// The folders of an "A/B" path; an escaped "\/" stays inside its folder name, blank names are
        /// dropped. Null or empty gives none.
        /// </summary>
        public static List<string> SplitPath(string path)
        {
            return (path ?? "").Replace("\\/", "\x1").Split('/')
                .Select(p => p.Replace("\x1", "/").Trim()).Where(p => p.Length > 0).ToList();
        }

        /// <summary>A block by name anywhere in the program, or in the folder a "Folder/Block" path names; null when there is none.</summary>
        public static PlcBlock FindBlock(PlcSoftware plc, string name)
        {
            var parts = SplitPath(name);
            if (parts.Count == 0) return null;
            if (parts.Count > 1)
                return ResolveFolder(plc, string.Join("/", parts.Take(parts.Count - 1).Select(p => p.Replace("/", "\\/"))), false)?.Blocks.Find(parts.Last());
            return Blocks(plc.BlockGroup).FirstOrDefault(b => b.Name == parts[0]);
        }

        static IEnumerable<PlcBlock> Blocks(PlcBlockGroup group)
        {
            foreach (PlcBlock block in group.Blocks) yield return block;
            foreach (PlcBlockUserGroup sub in group.Groups)
                foreach (PlcBlock block in Blocks(sub)) yield return block;
        }

        /// <summary>A block that must exist: throws "Block 'X' not found ..." when it does not.</summary>
        public static PlcBlock RequireBlock(PlcSoftware plc, string name)
        {
            return FindBlock(plc, name) ?? throw ErrorText.NotFound("Block", name, Blocks(plc.BlockGroup).Select(b => b.Name));
        }

        /// <summary>A PLC data type by name in the group or its folders; null when there is none.</summary>
        public static PlcType FindType(PlcTypeGroup group, string name)
        {
            return Types(group).FirstOrDefault(t => t.Name == name);
        }

        static IEnumerable<PlcType> Types(PlcTypeGroup group)
        {
            foreach (PlcType type in group.Types) yield return type;
            foreach (PlcTypeUserGroup sub in group.Groups)
                foreach (PlcType type in Types(sub)) yield return type;
        }

        /// <summary>A PLC data type that must exist: throws "UDT 'X' not found ..." when it does not.</summary>
        public static PlcType RequireType(PlcSoftware plc, string name)
        {
            return FindType(plc.TypeGroup, name) ?? throw ErrorText.NotFound("UDT", name, Types(plc.TypeGroup).Select(t => t.Name));
        }

        /// <summary>A tag table by name in the group or its folders; null when there is none.</summary>
        public static PlcTagTable FindTagTable(PlcTagTableGroup group, string name)
        {
            PlcTagTable table = group.TagTables.Find(name);
            if (table != null) return table;
            foreach (PlcTagTableUserGroup sub in group.Groups)
                if ((table = FindTagTable(sub, name)) != null) return table;
            return null;
        }

        /// <summary>
        /// The block folder of an "A/B" path; the program's root for none. A missing folder is null,
        /// or is made with <paramref name="create"/>.
        /// </summary>
        public static PlcBlockGroup ResolveFolder(PlcSoftware plc, string folderPath, bool create)
        {
            PlcBlockGroup group = plc.BlockGroup;
            foreach (string part in SplitPath(folderPath))
            {
                PlcBlockUserGroup sub = group.Groups.Find(part);
                if (sub == null)
                {
                    if (!create) return null;
                    sub = group.Groups.Create(part);
                }
                group = sub;
            }
            return group;
        }

        /// <summary>
        /// The XML file an export of <paramref name="name"/> writes under the folder: the folder is
        /// made, and a file left by an earlier export removed, since an export never overwrites.
        /// </summary>
        public static string ExportPath(string outDir, string name)
        {
            string dir = Path.GetFullPath(string.IsNullOrEmpty(outDir) ? "." : outDir);
            string file = Path.Combine(dir, name.Replace('/', '_').Replace('\\', '_') + ".xml");
            Directory.CreateDirectory(dir);
            if (File.Exists(file)) File.Delete(file);
            return file;
        }

        // The object element of a SimaticML document: the first child of Document other than its header.
        static XElement RootObject(string file)
        {
            return XDocument.Load(file).Root?.Elements().FirstOrDefault(e => e.Name.LocalName != "Engineering" && e.Name.LocalName != "DocumentInfo");
        }

        /// <summary>Refuses a file whose root object is not of the expected SimaticML type (a prefix such as "Hmi.RuntimeScripting." names a family).</summary>
        public static void RequireRootType(string file, string expected)
        {
            string found = RootObject(file)?.Name.LocalName;
            if (found == null || !found.StartsWith(expected, StringComparison.Ordinal))
                throw new InvalidOperationException("'" + file + "' holds " + (found == null ? "no object" : "a " + found) + ", not a " + expected.TrimEnd('.') + ": export one of that kind to see the expected shape.");
        }

        /// <summary>The Name in the root object's AttributeList, or null when the file gives none.</summary>
        public static string XmlObjectName(string file)
        {
            return (string)RootObject(file)?.Element("AttributeList")?.Element("Name");
        }
        // ------------------------------------------------------------- PLC program writes

        /// <summary>Exports a block to <paramref name="file"/>, removing a file an earlier export left: an export never overwrites.</summary>
        public static void ExportFresh(PlcBlock block, string file, ExportOptions options)
        {
            Fresh(file);
            block.Export(new FileInfo(file), options);
        }

        /// <summary>Exports a PLC data type to <paramref name="file"/>, as the block overload does.</summary>
        public static void ExportFresh(PlcType type, string file, ExportOptions options)
        {
            Fresh(file);
            type.Export(new FileInfo(file), options);
        }

        static void Fresh(string file)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(file));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            if (File.Exists(file)) File.Delete(file);
        }

        /// <summary>
        /// Refuses a text file that does not start with the UTF-8 byte order mark: without it the
        /// Portal reads the file in the local code page and every non-ASCII character turns to mojibake.
        /// </summary>
        public static void RequireUtf8Bom(string fullPath)
        {
            var head = new byte[3];
            int read;
            using (var stream = File.OpenRead(fullPath)) read = stream.Read(head, 0, 3);
            if (read < 3 || head[0] != 0xEF || head[1] != 0xBB || head[2] != 0xBF)
                throw new InvalidOperationException("'" + fullPath + "' is not UTF-8 with a BOM: save it as \"UTF-8 with BOM\" and run again (without the BOM the Portal reads it in the local code page).");
        }

        /// <summary>Compiles a block that is not consistent; throws when it stays inconsistent.</summary>
        public static void EnsureConsistent(PlcBlock block)
        {
            if (block.IsConsistent) return;
            ICompilable compiler = block.GetService<ICompilable>();
            if (compiler == null)
                throw new InvalidOperationException("Block '" + block.Name + "' is inconsistent and offers no compile service: compile it in the Portal first.");
            CompilerResult result = compiler.Compile();
            if (result.ErrorCount > 0 || !block.IsConsistent)
                throw new InvalidOperationException("Block '" + block.Name + "' is inconsistent and its compile reported " + result.ErrorCount + " error(s). First error: " + FirstError(result.Messages));
        }

        /// <summary>The text of the first error in a compiler message tree, depth first: the innermost message says most.</summary>
        public static string FirstError(IEnumerable<CompilerResultMessage> messages)
        {
            foreach (CompilerResultMessage m in messages ?? Enumerable.Empty<CompilerResultMessage>())
            {
                if (m.State != CompilerResultState.Error) continue;
                string inner = FirstError(m.Messages);
                if (inner != null) return inner;
                return (string.IsNullOrEmpty(m.Path) ? "" : m.Path + ": ") + m.Description;
            }
            return null;
        }

        /// <summary>The folder the last <see cref="Backup"/> of this run wrote to; null when none was written.</summary>
        public static string RecoveryDir;

        /// <summary>Exports a watch table to the recovery folder before an import replaces it.</summary>
        public static void Backup(PlcWatchTable table) { Backup(table.Name, file => table.Export(file, ExportOptions.WithDefaults)); }

        /// <summary>Exports a force table to the recovery folder before an import replaces it.</summary>
        public static void Backup(PlcForceTable table) { Backup(table.Name, file => table.Export(file, ExportOptions.WithDefaults)); }

        // One recovery folder per run, as net-layout keeps its copy: workspace/recovery/backup-<time>.
        // --no-backup skips it.
        static void Backup(string name, Action<FileInfo> export)
        {
            if (NoBackup) return;
            if (RecoveryDir == null)
                RecoveryDir = Path.GetFullPath(Path.Combine("workspace", "recovery", "backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")));
            export(new FileInfo(ExportPath(RecoveryDir, name)));
        }

        /// <summary>The project a PLC belongs to.</summary>
        public static Project ProjectOf(PlcSoftware plc)
        {
            for (IEngineeringObject at = plc; at != null; at = at.Parent)
                if (at is Project project) return project;
            throw new InvalidOperationException("PLC '" + plc?.Name + "' belongs to no project.");
        }

        /// <summary>One edit of a block's XML: what it changes, and how to see that it holds.</summary>
        public sealed class BlockEditStep
        {
            /// <summary>Names the edit in a failure: "the parameter 'Speed'".</summary>
            public string Label;
            /// <summary>Changes the exported document; runs in a dry run too, so its result can be reported.</summary>
            public Action<XDocument> Apply;
            /// <summary>True when the document shows the edit; checked on the edited XML and again on the block after the import.</summary>
            public Func<XDocument, bool> Proof;
        }

        /// <summary>
        /// Edits a block through its XML: exports it to OUTDIR/PREFIX+name.xml, runs every step and checks
        /// its proof, writes the edited XML beside it, and only with <paramref name="apply"/> imports it
        /// over the block, exports it again and checks every proof on what the project now holds.
        /// </summary>
        public static Dictionary<string, object> EditBlock(PlcSoftware plc, PlcBlock block, string filePrefix, string outDir, bool apply, List<BlockEditStep> steps)
        {
            if (block.IsKnowHowProtected)
                throw new InvalidOperationException("Block '" + block.Name + "' is know-how protected: its XML cannot be exported or edited (unprotect-block first).");
            string dir = string.IsNullOrEmpty(outDir) ? "." : outDir;
            string exported = ExportPath(dir, filePrefix + block.Name);
            block.Export(new FileInfo(exported), ExportOptions.WithDefaults);
            XDocument doc = XDocument.Load(exported);
            foreach (BlockEditStep step in steps)
            {
                step.Apply(doc);
                if (!step.Proof(doc))
                    throw new InvalidOperationException("The edit of " + step.Label + " does not show in the XML of '" + block.Name + "': nothing was imported.");
            }
            string edited = ExportPath(dir, filePrefix + block.Name + "_edited");
            doc.Save(edited);
            var result = new Dictionary<string, object>
            {
                { "plc", plc.Name }, { "block", block.Name }, { "exported", exported }, { "edited", edited }, { "applied", apply }
            };
            if (!apply) return result;

            // The import replaces the block in the folder it is in now.
            var group = block.Parent as PlcBlockGroup ?? plc.BlockGroup;
            string name = block.Name;
            XmlPosition.Import(edited, () => group.Blocks.Import(new FileInfo(edited), ImportOptions.Override));
            PlcBlock made = group.Blocks.Find(name);
            if (made == null)
                throw new InvalidOperationException("The import came back with no error, but block '" + name + "' is not in the project.");
            string check = ExportPath(dir, filePrefix + name + "_imported");
            made.Export(new FileInfo(check), ExportOptions.WithDefaults);
            XDocument back = XDocument.Load(check);
            foreach (BlockEditStep step in steps)
                if (!step.Proof(back))
                    throw new InvalidOperationException("The block was imported, but " + step.Label + " is not in what the project holds now (" + check + ").");
            result["imported"] = check;
            return result;
        }
    }
}
