using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;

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
            XElement document = XDocument.Load(file).Root;
            return document?.Elements().FirstOrDefault(e => e.Name.LocalName != "Engineering" && e.Name.LocalName != "DocumentInfo");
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
    }
}
