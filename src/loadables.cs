/*
 * Writes a loadable file for a PLC from either a software unit or a list of blocks, through the
 * CPU's LoadableProvider service. The arguments are checked first (exactly one source, a target of
 * plc or plcsim), then the output path is resolved and an existing file is deleted if forced. Only
 * then is the provider called. The result dictionary names what was written and ends with the file
 * size, read after the call confirms the file exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Loader;
using Siemens.Engineering.SW.Units;

namespace Tia.Core;

// GenerateLoadable(FileInfo, IEnumerable<PlcUnit> or IEnumerable<PlcBlock>,
// TargetOption) on LoadableProvider (CPU 1518 and subtypes, firmware V2.8 or
// higher). TargetOption here is Plc or PlcSim.
// The API never replaces an existing file: --force deletes it first.
public static class Loadables
{
    // blocks: one or many names split by commas; unit: a software unit.
    public static object Generate(PlcSoftware plc, string blocks, string unit,
                                  string target, string file, string outDir, bool force)
    {
        // Comparing the two null tests rejects both the case where both are given and the case
        // where neither is.
        if ((blocks == null) == (unit == null))
            throw new ArgumentException("generate-loadable takes --name B[,B2...] or --unit U, exactly one.");

        bool plcsim = string.Equals(target, "plcsim", StringComparison.OrdinalIgnoreCase);
        // A null target is accepted and means Plc; both names are compared case-insensitively.
        if (target != null && !plcsim && !string.Equals(target, "plc", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("--target takes 'plc' or 'plcsim', not '" + target + "'.");

        var provider = plc.GetService<LoadableProvider>();
        if (provider == null)
            throw new NotSupportedException("This CPU does not expose LoadableProvider: loadable files"
                + " need a CPU 1518 (or subtype) with firmware V2.8 or higher.");

        if (string.IsNullOrWhiteSpace(file))
            file = plc.Name + "-" + (unit ?? "blocks") + ".loadable";
        // A rooted file ignores outDir; a relative one is joined to outDir, or to the current
        // directory when outDir is null.
        var full = Path.GetFullPath(Path.IsPathRooted(file) ? file : Path.Combine(outDir ?? ".", file));
        if (File.Exists(full))
        {
            if (!force) throw new InvalidOperationException("File exists: " + full
                + " (the API never replaces a loadable; --force deletes it first).");
            File.Delete(full); // the API never replaces a loadable
        }
        Directory.CreateDirectory(Path.GetDirectoryName(full));

        var option = plcsim ? TargetOption.PlcSim : TargetOption.Plc;
        var result = new Dictionary<string, object>
        { ["supported"] = true, ["plc"] = plc.Name, ["target"] = option.ToString(), ["file"] = full };

        if (unit != null)
        {
            var unitProvider = plc.GetService<PlcUnitProvider>();
            // A session without a unit provider and an unknown unit name end in the same error.
            var found = unitProvider == null ? null : unitProvider.UnitGroup.Units.Find(unit);
            if (found == null) throw new InvalidOperationException("Software unit '" + unit + "' not found.");
            result["unit"] = found.Name;
            provider.GenerateLoadable(new FileInfo(full), new[] { found }, option);
        }
        else
        {
            var list = new List<PlcBlock>();
            // Names are trimmed and empty entries skipped, so "A,,B " yields A and B; every block
            // is looked up before generation starts.
            foreach (var name in blocks.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0))
            {
                list.Add(Ops.RequireBlock(plc, name));
            }
            result["blocks"] = list.Select(b => b.Name).ToList();
            provider.GenerateLoadable(new FileInfo(full), list, option);
        }

        // Checks that the provider really wrote the file before its size is read.
        if (!File.Exists(full)) throw new InvalidOperationException(
            "GenerateLoadable returned but did not write " + full + ".");
        result["bytes"] = new FileInfo(full).Length;
        return result;
    }
}
