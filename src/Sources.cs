using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;

namespace Tia.Core
{
    // The external-source group of a PLC:
    //
    //   list-sources    — the group's sources with their folder path (the group is a tree).
    //   add-source      — import a source FILE as an external source under a name; an
    //                     existing source of that name is replaced.
    //   delete-source   — PlcExternalSource.Delete, found by exact name in the tree.
    //   generate-source — write one source file from one block or from all blocks of a
    //                     folder; the format follows the file's extension.
    //
    // The import checks the file with Ops.RequireUtf8Bom before it goes to the project.
    public static class Sources
    {
        /// <summary>
        /// Shared by add-source and generate-source. Extensions are compared in lower case.
        /// </summary>
        static readonly string[] KnownExt = { ".scl", ".awl", ".st", ".db", ".udt" };
        // ------------------------------------------------------------- sources

        public static object List(PlcSoftware plc, string like)
        {
            var found = new List<object>();
            Collect(plc.ExternalSourceGroup, "", found);
            // The filter is a case-insensitive substring match on the name only; the folder path
            // is not searched.
            if (!string.IsNullOrEmpty(like))
                found = found.Where(i =>
                    ((Dictionary<string, object>)i)["name"].ToString()
                        .IndexOf(like, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            return new Dictionary<string, object>
            {
                { "plc", plc.Name },
                { "count", found.Count },
                { "sources", found }
            };
        }

        public static object Add(PlcSoftware plc, string file, string name, bool apply)
        {
            var source = ExistingFile(file);
            var ext = Path.GetExtension(source).ToLowerInvariant();
            if (!KnownExt.Contains(ext))
                throw new InvalidOperationException("Unsupported source extension '" + ext
                    + "'. Use: " + string.Join(", ", KnownExt));
            // The open text formats land in the project editor in the local encoding:
            // refuse the mojibake case up front.
            Ops.RequireUtf8Bom(source);

            // Example: no --name with Motor.scl gives "Motor.scl". --name Motor becomes
            // "Motor.scl". --name Motor.v2 already has an extension and stays as it is.
            var sourceName = string.IsNullOrEmpty(name) ? Path.GetFileName(source) : name;
            // The name of an external source includes the file extension, so a name
            // given without one gets the source file's extension.
            if (!Path.HasExtension(sourceName)) sourceName += ext;
            var composition = plc.ExternalSourceGroup.ExternalSources;
            // Only the group's top-level composition is searched, so a source of that name in a
            // sub-folder does not make this an override.
            var action = composition.Find(sourceName) != null ? "override" : "create";
            var result = new Dictionary<string, object>
            {
                { "plc", plc.Name }, { "file", source }, { "source", sourceName },
                { "action", action }, { "applied", apply }
            };
            if (!apply) return result;
            // An existing source of that name is replaced, not duplicated.
            composition.Find(sourceName)?.Delete();
            var created = composition.CreateFromFile(sourceName, source);
            result["source"] = created.Name;
            return result;
        }

        // Deletes a source found by exact name anywhere in the group's tree; a refusal
        // comes from the PLC with its own message.
        public static object Delete(PlcSoftware plc, string name, bool apply)
        {
            if (string.IsNullOrEmpty(name))
                throw new InvalidOperationException(
                    "--name is required (the source name, with its extension).");
            // With the same name in several folders, the first one found wins: the group's own
            // sources, then the sub-folders depth-first in their order.
            var source = Find(plc.ExternalSourceGroup, name)
                ?? throw new InvalidOperationException("Source '" + name
                    + "' does not exist. list-sources shows the names (the extension is part of the name).");
            var result = new Dictionary<string, object>
            {
                { "plc", plc.Name }, { "source", source.Name }, { "applied", apply }
            };
            if (!apply) return result;
            source.Delete();
            return result;
        }

        // ------------------------------------------------------------ generate-source

        // One block by --name, or every block of --folder and its sub-folders, into one
        // source file. Every block is made consistent first.
        public static object Generate(PlcSoftware plc, string name, string folder, string file, string outDir)
        {
            if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(folder))
                throw new InvalidOperationException("--name X or --folder A/B is required.");
            var blocks = new List<PlcBlock>();
            // When both --name and --folder are given, --name wins and the folder is ignored.
            if (!string.IsNullOrEmpty(name)) blocks.Add(Ops.RequireBlock(plc, name));
            else CollectBlocks(Ops.ResolveFolder(plc, folder, false), blocks);
            if (blocks.Count == 0)
                throw new InvalidOperationException("No block in '" + folder + "'.");
            // Every block is made consistent before ResolveOut deletes an old file, so a
            // consistency failure leaves that file in place.
            foreach (var block in blocks) Ops.EnsureConsistent(block);

            var target = ResolveOut(file, outDir);
            plc.ExternalSourceGroup.GenerateSource(blocks.Cast<IGenerateSource>(), new FileInfo(target));
            // ResolveOut deleted any old file, so a file here was written by this call.
            if (!File.Exists(target))
                throw new InvalidOperationException("GenerateSource returned without error but wrote nothing to " + target + ".");
            return new Dictionary<string, object>
            {
                { "plc", plc.Name },
                { "file", target },
                { "bytes", new FileInfo(target).Length },
                { "blocks", blocks.Select(b => b.Name).ToList() }
            };
        }

        // ------------------------------------------------------------- internals

        static void Collect(PlcExternalSourceGroup group, string path, List<object> into)
        {
            foreach (PlcExternalSource s in group.ExternalSources)
                into.Add(new Dictionary<string, object> { { "name", s.Name }, { "folder", path } });
            foreach (PlcExternalSourceUserGroup g in group.Groups)
                Collect(g, path.Length == 0 ? g.Name : path + "/" + g.Name, into);
        }

        // Name resolution for a source: the group's own composition first, then its
        // sub-folders — BY EXACT NAME.
        static PlcExternalSource Find(PlcExternalSourceGroup group, string name)
        {
            var direct = group.ExternalSources.Find(name);
            if (direct != null) return direct;
            foreach (PlcExternalSourceUserGroup sub in group.Groups)
            {
                var hit = Find(sub, name);
                if (hit != null) return hit;
            }
            return null;
        }

        static void CollectBlocks(PlcBlockGroup group, List<PlcBlock> into)
        {
            // A null group is reported as "Folder not found", whatever lookup produced it.
            if (group == null) throw new InvalidOperationException("Folder not found.");
            // A folder's own blocks come first, then each sub-folder depth-first; the returned
            // "blocks" list follows this order.
            foreach (PlcBlock block in group.Blocks) into.Add(block);
            foreach (PlcBlockUserGroup sub in group.Groups) CollectBlocks(sub, into);
        }

        // A bare file name lands under outDir; a rooted path or one with a folder stays
        // as given. The extension decides the format, and an old file is replaced.
        static string ResolveOut(string file, string outDir)
        {
            if (string.IsNullOrWhiteSpace(file))
                throw new InvalidOperationException("--file is required (the SCL/AWL source file).");
            // "src/a.scl" contains a separator, so it resolves against the current directory, not
            // outDir. Only a bare "a.scl" goes under outDir.
            var path = Path.IsPathRooted(file) || file.IndexOfAny(new[] { '/', '\\' }) >= 0
                ? file
                : Path.Combine(outDir ?? ".", file);
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (!KnownExt.Contains(ext))
                throw new InvalidOperationException("--file must end in " + string.Join("/", KnownExt)
                    + " — Openness decides the format from the extension.");
            var target = Path.GetFullPath(path);
            var folder = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            if (File.Exists(target)) File.Delete(target);
            return target;
        }

        static string ExistingFile(string file)
        {
            if (string.IsNullOrWhiteSpace(file))
                throw new InvalidOperationException("--file is required.");
            // A relative path resolves against the process's current directory, not outDir.
            var full = Path.GetFullPath(file);
            if (!File.Exists(full))
                throw new FileNotFoundException("Source file not found: " + full, full);
            return full;
        }
    }
}
