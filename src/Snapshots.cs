/*
 * Checks the arguments, resolves the named block to a data block with a ValueService, and records
 * the chosen action in a result dictionary. The ValueService call runs only when apply is set.
 * With a file, Export then writes the block's InterfaceSnapshot as .xml, checks that the file
 * exists, and adds its full path and size to that same result.
 */
using System;
using System.IO;
using Siemens.Engineering;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Blocks.Interface;
using Siemens.Engineering.SW.ExternalSources;

namespace Tia.Core
{
    // Value snapshot of a data block through its ValueService: create a snapshot, load
    // it as actual values, or load the start values as actual values — each only with
    // --apply — and, with --file, export the block's InterfaceSnapshot as SimaticML.
    public static class Snapshots
    {
        // -------------------------------------------------------------- db snapshot

        public static object DbSnapshot(
            PlcSoftware plc, string name, string file, string outDir,
            bool load, bool startValues, bool apply)
        {
            // The two load flags are refused together before the block is looked up, so a bad flag
            // combination never touches the project.
            if (load && startValues)
                throw new InvalidOperationException(
                    "--load and --start-values are opposite actions: one at a time.");
            var block = Ops.FindBlock(plc, name)
                ?? throw new InvalidOperationException("Block '" + name
                    + "' does not exist in the PLC '" + plc.Name + "' — list-blocks shows the ones that do.");
            var db = block as DataBlock
                ?? throw new InvalidOperationException("'" + name + "' is " + block.GetType().Name
                    + ", not a DB — a value snapshot only exists on a data block.");
            // A DB whose interface offers no ValueService gives no snapshot.
            var valueService = db.Interface.GetService<ValueService>()
                ?? throw new InvalidOperationException("DB '" + name
                    + "' does not expose ValueService — a system DB and a protected DB give no snapshot.");

            // load wins over startValues, and with neither flag the action is a snapshot:
            // load=false, startValues=false gives "create-snapshot".
            var action = load ? "load-snapshot" : (startValues ? "load-start-values" : "create-snapshot");
            var result = new System.Collections.Generic.Dictionary<string, object>
            {
                { "plc", plc.Name }, { "db", db.Name }, { "action", action }, { "applied", apply }
            };
            // Without apply, the result only names the action with applied=false, and no
            // ValueService method is called.
            if (apply)
            {
                if (load) valueService.LoadSnapshotAsActualValues();
                else if (startValues) valueService.LoadStartValuesAsActualValues();
                else valueService.CreateSnapshot();
            }

            // The export does not depend on apply, so a dry run with --file still writes the xml
            // from whatever InterfaceSnapshot the DB already exposes.
            if (!string.IsNullOrWhiteSpace(file)) Export(db, file, outDir, result);
            return result;
        }

        // Exports the block's InterfaceSnapshot to an .xml file; a relative path lands
        // under outDir.
        static void Export(DataBlock db, string file, string outDir, System.Collections.Generic.Dictionary<string, object> result)
        {
            // The snapshot service is asked of the block first and of its interface second.
            var snapshot = db.GetService<InterfaceSnapshot>()
                ?? db.Interface.GetService<InterfaceSnapshot>()
                ?? throw new InvalidOperationException("DB '" + db.Name
                    + "' does not expose InterfaceSnapshot — take the snapshot first (without --load, with --apply).");

            // A relative file goes under outDir, or under the current directory when outDir is
            // null: "a.xml" with outDir "out" becomes out\a.xml.
            var path = Path.IsPathRooted(file) ? file : Path.Combine(outDir ?? ".", file);
            if (!Path.GetExtension(path).Equals(".xml", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "--file must end in .xml (the snapshot is SimaticML).");
            var target = Path.GetFullPath(path);
            var folder = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            // The old file is deleted first, so the File.Exists check after Export shows that this
            // export wrote it.
            if (File.Exists(target)) File.Delete(target);

            snapshot.Export(new FileInfo(target), ExportOptions.None);
            if (!File.Exists(target))
                throw new InvalidOperationException("Export returned without error but wrote nothing to " + target + ".");
            result["file"] = target;
            result["bytes"] = new FileInfo(target).Length;
        }
    }
}
