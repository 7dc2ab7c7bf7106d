using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;

namespace Tia.Core
{
    /// <summary>
    /// Round-trip blocks as .s7dcl text documents: export blocks to *.s7dcl
    /// files, then import a file back into the PLC. The documents API needs
    /// TIA Portal V20 or newer; where Openness does not contain it, every
    /// command answers with a NotSupportedException.
    /// </summary>
    public static class Documents
    {
        public const string DeclExt = ".s7dcl";

        // ---------- export ----------

        public static object Export(PlcSoftware plc, string name, string folder, string outDir)
        {
            if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(folder))
                throw new InvalidOperationException("--name X or --folder A/B required.");

            var blocks = new List<PlcBlock>();
            // When both are given, --name wins and --folder is ignored.
            if (!string.IsNullOrEmpty(name)) blocks.Add(Ops.RequireBlock(plc, name));
            else Collect(Ops.ResolveFolder(plc, folder, false), blocks);

            var method = RequireExportMethod();
            string dir = Path.GetFullPath(outDir);
            Directory.CreateDirectory(dir);

            // Per block, not per selection: a single block that fails to export
            // must not throw away the work of every block after it in the folder.
            var results = new List<object>();
            // Counted across all blocks, and one block may produce several documents.
            int files = 0;
            foreach (PlcBlock blk in blocks)
            {
                var entry = new Dictionary<string, object> { ["block"] = blk.Name };
                try
                {
                    Ops.EnsureConsistent(blk);
                    object result = method.Invoke(blk, new object[] { new DirectoryInfo(dir), blk.Name });
                    // ToList forces the lazy Values here, inside the try, so a missing property
                    // becomes this block's error.
                    var created = Values(result, "ExportedDocuments").Select(f => Convert.ToString(Property(f, "FullName"))).ToList();
                    files += created.Count;
                    entry["state"] = Convert.ToString(Property(result, "State"));
                    entry["files"] = created;
                    var messages = Values(result, "Messages").Select(m => Convert.ToString(Property(m, "Message"))).ToList();
                    if (messages.Count > 0) entry["messages"] = messages;
                }
                catch (Exception x)
                {
                    // Invoke wraps what the Portal throws in a TargetInvocationException;
                    // GetBaseException reports the innermost cause.
                    entry["error"] = x.GetBaseException().Message;
                }
                results.Add(entry);
            }
            // Zero files is never a result, even if every block reported Succeeded.
            if (files == 0)
                throw new InvalidOperationException("No document came out of " + blocks.Count + " block(s). First reason: " + FirstProblem(results));
            return new Dictionary<string, object>
            {
                ["plc"] = plc.Name, ["dir"] = dir, ["blocks"] = blocks.Count,
                ["files"] = files, ["exported"] = results
            };
        }

        // ---------- import ----------

        /// <summary>
        /// Import one <name>.s7dcl. The file holds interface AND body, so the
        /// block is replaced as a whole: --override throws away what is in the
        /// PLC and lets the document win.
        /// </summary>
        public static object Import(PlcSoftware plc, string dir, string name, string folder, bool over, bool apply)
        {
            string path = Path.GetFullPath(dir);
            if (!Directory.Exists(path)) throw new DirectoryNotFoundException("Import dir not found: " + path);
            string file = DeclFile(path, name);                // throws when missing
            PlcBlock existing = Ops.FindBlock(plc, name);
            // Refused before anything in the project is touched.
            if (existing != null && !over)
                throw new InvalidOperationException("Block '" + name + "' already exists in the PLC. Pass --override to replace it (the current content is lost; export-block first if you want to keep it).");

            // An explicit --folder wins; otherwise a replaced block stays in the folder it is in
            // now. A new block without --folder keeps target null, reported as "".
            string target = folder ?? (existing == null ? null : FolderOf(plc, name));
            var info = new Dictionary<string, object>
            {
                ["plc"] = plc.Name, ["block"] = name, ["dir"] = path, ["decl"] = file,
                ["folder"] = target ?? "", ["action"] = existing != null ? "override" : "create",
                ["applied"] = apply
            };
            // Lookup only (create=false), so the dry run tells whether the folder would be made
            // without making it.
            if (!string.IsNullOrEmpty(target))
                info["folderAction"] = Ops.ResolveFolder(plc, target, false) == null ? "create" : "reuse";
            // The dry run returns before the documents API is resolved, so it also works on a
            // Portal without that API.
            if (!apply) return info;

            var method = RequireImportMethod();
            var group = Ops.ResolveFolder(plc, target, true);
            // The third parameter is the settings enum. Resolve it from the
            // method, not by type name.
            Type settingsType = method.GetParameters()[2].ParameterType;
            // Enum.Parse throws ArgumentException if the enum has no member with this exact name.
            object setting = Enum.Parse(settingsType, over ? "Override" : "None");
            // The document is named by the file DeclFile found, which may be the sanitized name.
            object result = method.Invoke(group.Blocks, new object[] { new DirectoryInfo(path), Path.GetFileNameWithoutExtension(file), setting });

            var imported = new List<string>();
            foreach (object b in Values(result, "ImportedPlcBlocks"))
            {
                var blk = b as PlcBlock;
                // Thrown after the import has already changed the project.
                if (blk == null) throw new InvalidOperationException("ImportFromDocuments returned an item that is not a PlcBlock.");
                imported.Add(blk.Name);
            }
            info["importedBlocks"] = imported;

            // A Portal that cannot make the block may come back with no
            // exception, so the block is looked up again and compiled before
            // the import is reported as a success.
            PlcBlock made = Ops.FindBlock(plc, name);
            if (made == null) throw new InvalidOperationException("The import came back with no error, but block '" + name + "' is not in the project.");
            var compilable = made.GetService<Siemens.Engineering.Compiler.ICompilable>();
            // A block without a compile service is not compiled, and compileErrors is left out of
            // the result.
            if (compilable != null)
            {
                var compile = compilable.Compile();
                info["compileErrors"] = compile.ErrorCount;
                // Thrown after the import: the block stays in the project with its compile errors.
                if (compile.ErrorCount > 0)
                    throw new InvalidOperationException("The document DID go into '" + name + "', but the compile reported " + compile.ErrorCount + " error(s) — the .s7dcl does not describe a valid block. First error: " + Ops.FirstError(compile.Messages));
            }
            // Reported whether or not a compile ran.
            info["consistent"] = made.IsConsistent;
            return info;
        }

        /// <summary>
        /// The .s7dcl belonging to a block: name verbatim first, then the
        /// sanitized name, with characters not allowed in file names replaced
        /// by underscores.
        /// </summary>
        public static string DeclFile(string dir, string name)
        {
            if (string.IsNullOrEmpty(name)) throw new InvalidOperationException("--name X required (the block name in the document).");
            // Example: "a<>b" has no file of its own, so the next try is "a__b.s7dcl", one
            // underscore per invalid character. A name with no invalid characters is looked up
            // twice under the same path.
            foreach (string stem in new[] { name, Sanitize(name) })
            {
                string candidate = Path.Combine(dir, stem + DeclExt);
                if (File.Exists(candidate)) return candidate;
            }
            // Up to 10 stems are listed to show which names are present.
            var present = Directory.Exists(dir) ? Directory.GetFiles(dir, "*" + DeclExt).Select(Path.GetFileNameWithoutExtension).Take(10).ToList() : new List<string>();
            throw new FileNotFoundException("There is no '" + name + DeclExt + "' in " + dir + (present.Count > 0 ? ". Documents in the folder: " + string.Join(", ", present) + "." : ". The folder has no " + DeclExt + " at all."));
        }

        /// <summary>Replaces every character not allowed in a file name by an underscore.</summary>
        public static string Sanitize(string name) { return string.Join("_", name.Split(Path.GetInvalidFileNameChars())); }

        // ---------- openness plumbing ----------

        internal static bool DocumentApiAvailable(Type blockType, Type compositionType)
        {
            // Both halves are needed; a Portal with only one of them counts as unsupported.
            return ExportMethod(blockType) != null && ImportMethod(compositionType) != null;
        }

        /// Resolves the documents API once before a batch runs, so a Portal
        /// without it answers with one error instead of one per item.
        internal static void RequireDocumentApi(Type blockType, Type compositionType)
        {
            if (!DocumentApiAvailable(blockType, compositionType))
                throw Unsupported("export-doc/import-doc", "the block documents API");
        }

        private static MethodInfo RequireExportMethod()
        {
            MethodInfo method = ExportMethod(typeof(PlcBlock));
            if (method == null) throw Unsupported("export-doc", "PlcBlock.ExportAsDocuments");
            return method;
        }

        private static MethodInfo RequireImportMethod()
        {
            MethodInfo method = ImportMethod(typeof(PlcBlockComposition));
            if (method == null) throw Unsupported("import-doc --apply", "PlcBlockComposition.ImportFromDocuments");
            return method;
        }

        // Null when this version of Openness has no ExportAsDocuments.
        private static MethodInfo ExportMethod(Type blockType)
        {
            // Exact parameter types, public instance only; any other signature gives null.
            return blockType.GetMethod("ExportAsDocuments", new[] { typeof(DirectoryInfo), typeof(string) });
        }

        // Matched on name and shape (directory, name, settings enum) so that
        // another overload cannot be picked instead.
        private static MethodInfo ImportMethod(Type compositionType)
        {
            return compositionType.GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m =>
            {
                if (m.Name != "ImportFromDocuments") return false;
                ParameterInfo[] parameters = m.GetParameters();
                // Only the parameter shape is checked; the enum's member names are relied on in
                // Import.
                return parameters.Length == 3 && parameters[0].ParameterType == typeof(DirectoryInfo)
                    && parameters[1].ParameterType == typeof(string) && parameters[2].ParameterType.IsEnum;
            });
        }

        private static NotSupportedException Unsupported(string verb, string api)
        {
            return new NotSupportedException(verb + " requires TIA Portal V20 or newer; this version of Openness does not contain " + api + ".");
        }

        // The result types of the documents API are read by reflection,
        // never referenced by type.
        private static object Property(object value, string name)
        {
            if (value == null) throw new InvalidOperationException("The documents API returned an empty result.");
            PropertyInfo property = value.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (property == null) throw new InvalidOperationException("The documents API did not return property '" + name + "'.");
            return property.GetValue(value, null);
        }

        /// <summary>
        /// Iterator: Property runs on first enumeration, not at the call, so its errors surface
        /// inside the ToList or foreach that reads the result.
        /// </summary>
        private static IEnumerable<object> Values(object value, string name)
        {
            var sequence = Property(value, name) as IEnumerable;
            if (sequence == null) throw new InvalidOperationException("Property '" + name + "' is not a collection.");
            foreach (object item in sequence) yield return item;
        }

        private static void Collect(PlcBlockGroup group, List<PlcBlock> into)
        {
            if (group == null) throw new InvalidOperationException("Folder not found.");
            // Order: a folder's own blocks first, then each subfolder depth first. An existing
            // empty folder gives an empty list and so the "No document" error.
            foreach (PlcBlock block in group.Blocks) into.Add(block);
            foreach (PlcBlockUserGroup sub in group.Groups) Collect(sub, into);
        }

        private static string FolderOf(PlcSoftware plc, string name)
        {
            // Case-insensitive match on the first row whose name fits; the cast holds only while
            // Inventory.Blocks returns a List of dictionaries with "name" and "folder".
            var row = ((List<object>)Inventory.Blocks(plc, null, null, false, false)).Cast<Dictionary<string, object>>()
                .FirstOrDefault(b => string.Equals((string)b["name"], name, StringComparison.OrdinalIgnoreCase));
            return row == null ? null : (string)row["folder"];
        }

        private static string FirstProblem(IEnumerable<object> items)
        {
            // Blocks are scanned in export order; within one entry an error is preferred over
            // Portal messages.
            foreach (Dictionary<string, object> item in items)
            {
                if (item.ContainsKey("error")) return (string)item["error"];
                if (item.ContainsKey("messages")) return string.Join(" | ", (List<string>)item["messages"]);
            }
            return "no message from the Portal.";
        }
    }
}
