/*
 * Reports the program checksum and the fingerprints of blocks and types through the Openness
 * service providers. Checksum asks the PLC software for its checksum provider once and explains a
 * null provider or a null software value in a note. List normalizes the kind filter and walks the
 * block and type group trees recursively, building folder paths joined with "/". It emits one row
 * per matching object. A row whose fingerprint read fails carries an error instead of fingerprints
 * and is counted as failed.
 */
using System;
using System.Collections.Generic;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Types;

namespace Tia.Core
{
    /// <summary>Checksums and fingerprints of the PLC program.
    ///
    /// <see cref="Checksum"/> exposes the program checksum, <see cref="List"/>
    /// each block's and each type's fingerprints — enough to tell WHICH object is
    /// the one that moved.</summary>
    public static class Fingerprints
    {
        /// <summary>Program checksum over blocks and types. Needs a COMPILED
        /// program: on an uncompiled one <c>Software</c> is null and this says
        /// so — <c>null</c> is "never compiled", not "no checksum".</summary>
        public static object Checksum(PlcSoftware plc)
        {
            // Null when the CPU offers no checksum service. Every value below is guarded against
            // that case.
            var provider = plc.GetService<PlcChecksumProvider>();
            var result = new Dictionary<string, object>
            {
                { "plc", plc.Name },
                { "supported", provider != null },
                { "software", provider == null ? null : provider.Software },
                { "textLists", OpennessCompatibility.Read(provider, "TextLists") }
            };
            // The notes tell apart the two null cases: no provider at all, or a provider on a
            // program that was never compiled.
            if (provider == null)
                result["note"] = "GetService<PlcChecksumProvider> returned null — this CPU " +
                                 "does not compute a checksum.";
            else if (provider.Software == null)
                result["note"] = "software null = program not compiled; run compile first.";
            return result;
        }

        /// <summary>Fingerprints of the blocks and types. <c>name</c> is an exact
        /// match, <c>like</c> a substring; <c>kind</c> is block|type.</summary>
        public static object List(PlcSoftware plc, string name, string like, string kind)
        {
            // "both" collects both trees, "block" skips types and "type" skips blocks.
            string k = NormKind(kind);
            var found = new List<Dictionary<string, object>>();
            if (k != "type") CollectBlocks(plc.BlockGroup, "", name, like, found);
            if (k != "block") CollectTypes(plc.TypeGroup, "", name, like, found);
            // Only an exact name with no match is an error. A like filter with no match returns
            // count 0.
            if (found.Count == 0 && !string.IsNullOrEmpty(name))
                throw new InvalidOperationException("No block or UDT named '" + name + "'.");
            int broken = 0;
            // A failed row is one that holds an "error" key instead of fingerprints.
            foreach (var f in found) if (f.ContainsKey("error")) broken++;
            return new Dictionary<string, object>
            {
                { "plc", plc.Name },
                { "count", found.Count },
                { "failed", broken },
                { "objects", found }
            };
        }

        private static void CollectBlocks(
            PlcBlockGroup group, string folder, string name, string like,
            List<Dictionary<string, object>> into)
        {
            // Blocks of this group are checked before its subgroups, so rows come out in
            // depth-first order.
            foreach (PlcBlock block in group.Blocks)
                if (Matches(block.Name, name, like))
                    into.Add(Row(block, block.Name, folder, "block"));
            // Top-level groups use their own name as the path, and deeper ones are joined with
            // "/", for example "Motors/Pumps".
            foreach (PlcBlockUserGroup sub in group.Groups)
                CollectBlocks(sub, folder.Length == 0 ? sub.Name : folder + "/" + sub.Name,
                              name, like, into);
        }

        private static void CollectTypes(
            PlcTypeGroup group, string folder, string name, string like,
            List<Dictionary<string, object>> into)
        {
            foreach (PlcType type in group.Types)
                if (Matches(type.Name, name, like))
                    into.Add(Row(type, type.Name, folder, "type"));
            foreach (PlcTypeUserGroup sub in group.Groups)
                CollectTypes(sub, folder.Length == 0 ? sub.Name : folder + "/" + sub.Name,
                             name, like, into);
        }

        /// <summary>
        /// An exact name wins over like when both are given. With neither, every object matches.
        /// </summary>
        private static bool Matches(string objName, string name, string like)
        {
            if (!string.IsNullOrEmpty(name))
                return string.Equals(objName, name, StringComparison.OrdinalIgnoreCase);
            return string.IsNullOrEmpty(like) ||
                   objName.IndexOf(like, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Any exception while reading fingerprints is stored as "TypeName: message" on the row, so
        /// one failing object does not stop the listing.
        /// </summary>
        private static Dictionary<string, object> Row(
            Siemens.Engineering.IEngineeringServiceProvider obj,
            string objName, string folder, string kind)
        {
            var row = new Dictionary<string, object>
                { { "name", objName }, { "folder", folder }, { "kind", kind } };
            try
            {
                var provider = obj.GetService<FingerprintProvider>();
                if (provider == null)
                {
                    row["error"] = "does not expose FingerprintProvider";
                    return row;
                }
                var prints = new List<object>();
                foreach (Fingerprint f in provider.GetFingerprints())
                    prints.Add(new Dictionary<string, object>
                        { { "id", f.Id.ToString() }, { "value", f.Value } });
                row["fingerprints"] = prints;
            }
            catch (Exception e) { row["error"] = e.GetType().Name + ": " + e.Message; }
            return row;
        }

        /// <summary>
        /// Case and surrounding spaces are ignored, and "udt" is accepted as an alias of "type".
        /// Anything else throws.
        /// </summary>
        private static string NormKind(string kind)
        {
            if (string.IsNullOrEmpty(kind)) return "both";
            switch (kind.Trim().ToLowerInvariant())
            {
                case "block": return "block";
                case "type": case "udt": return "type";
                default: throw new InvalidOperationException(
                    "--kind aceita block|type (recebido: '" + kind + "').");
            }
        }
    }
}
