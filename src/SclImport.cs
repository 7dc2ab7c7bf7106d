/*
 * Imports one SCL source file into a PLC program as an FC or FB through TIA Openness. Run parses
 * the text with SclSource, splits it into statements, has SclNetwork turn each statement's tokens
 * into a network element, and passes all three to Document, which builds the SimaticML block
 * document. Without apply, nothing in the project changes and the summary carries the XML. With
 * apply, the document goes through a temporary file into an override import, and the block is
 * looked up again afterwards to confirm it arrived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;

namespace Tia.Core
{
    // import-scl: one FC/FB source file into the PLC. SclSource reads the header, the sections and
    // the statements; SclNetwork makes one StructuredText network per statement; this puts them with
    // the interface into one block document and imports it.
    public static class SclImport
    {
        /// <summary>
        /// Only the interface elements carry this namespace; the document, block and compile-unit
        /// elements below are built without one.
        /// </summary>
        static readonly XNamespace InterfaceNs = "http://www.siemens.com/automation/Openness/SW/Interface/v5";

        // Interface sections in the order SimaticML writes them; an FC has no Static, an FB no Return.
        static readonly string[] FbSections = { "Input", "Output", "InOut", "Static", "Temp", "Constant" };
        static readonly string[] FcSections = { "Input", "Output", "InOut", "Temp", "Constant", "Return" };

        public static object Run(PlcSoftware plc, string file, bool apply)
        {
            if (string.IsNullOrWhiteSpace(file)) throw new InvalidOperationException("--file is required (the .scl source).");
            string path = Path.GetFullPath(file);
            if (!File.Exists(path)) throw new FileNotFoundException("Source file not found: " + path, path);
            string text = File.ReadAllText(path);
            SclSource.Block block = SclSource.Parse(text);
            if (block.Kind == null)
                throw new InvalidOperationException("Line 1: no FUNCTION or FUNCTION_BLOCK header — import-scl takes one FC/FB per file.");
            List<SclSource.Stmt> statements = SclSource.Split(block);
            // The callback maps a name to the block type of the instance DB with that name, or to
            // null when no block has that name or the block is not an instance DB.
            var builder = new SclNetwork(block, name => (Ops.FindBlock(plc, name) as InstanceDB)?.InstanceOfName);
            // Networks keep the statement order, and Document pairs them with statements by index,
            // so both lists must stay the same length.
            List<XElement> networks = statements.Select(s => builder.Build(s.Toks)).ToList();
            XDocument doc = Document(block, statements, networks, Culture(plc));

            PlcBlock existing = Ops.FindBlock(plc, block.Name);
            // The PLC type name must equal the declared kind, so an override can never turn an FC
            // into an FB or back; the check runs before anything is written.
            if (existing != null && !(existing.GetType().Name == block.Kind))
                throw new InvalidOperationException("Block '" + block.Name + "' is a " + existing.GetType().Name + " in the PLC and the file declares an " + block.Kind + ": delete or rename one of them first.");
            var result = new Dictionary<string, object>
            {
                { "plc", plc.Name }, { "file", path }, { "block", block.Name }, { "kind", block.Kind },
                { "action", existing == null ? "create" : "override" },
                { "members", block.Members.Count }, { "networks", networks.Count }, { "applied", apply }
            };
            // Dry run: the project is untouched and the caller gets the generated XML to inspect.
            if (!apply) { result["xml"] = doc.ToString(); return result; }

            // A replaced block stays in its folder; a new one lands at the root of the program.
            PlcBlockGroup group = existing?.Parent as PlcBlockGroup ?? plc.BlockGroup;
            // A fresh GUID name keeps concurrent runs apart, and the finally block removes the
            // file even when the import throws.
            string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".xml");
            try
            {
                doc.Save(temp);
                XmlPosition.Import(temp, () => group.Blocks.Import(new FileInfo(temp), ImportOptions.Override));
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            // The override import can return without error and still leave no block, so the name
            // is looked up again in the same group.
            if (group.Blocks.Find(block.Name) == null)
                throw new InvalidOperationException("The import came back with no error, but block '" + block.Name + "' is not in the project.");
            return result;
        }

        // The title language: the project's first active language, else en-US.
        static string Culture(PlcSoftware plc)
        {
            // Both an empty language list and an InvalidOperationException from the lookup fall
            // back to en-US.
            try { return WatchTables.ActiveCultures(plc).FirstOrDefault() ?? "en-US"; }
            catch (InvalidOperationException) { return "en-US"; }
        }

        /// <summary>
        /// The block document: the interface members by section, then one SCL compile unit per
        /// statement, its heading (comments before it or the REGION title) as the network title.
        /// </summary>
        internal static XDocument Document(SclSource.Block block, List<SclSource.Stmt> statements, List<XElement> networks, string culture)
        {
            // IDs are hexadecimal and start at 1 because the block element itself uses 0. A unit
            // with a heading takes three IDs: for example, the first unit gets 1, its title 2 and
            // its text item 3, so the next unit gets 4.
            int id = 0;
            Func<string> next = () => (++id).ToString("X");
            var sections = new XElement(InterfaceNs + "Sections");
            foreach (string name in block.Kind == "FB" ? FbSections : FcSections)
            {
                var section = new XElement(InterfaceNs + "Section", new XAttribute("Name", name));
                // Ret_Val is added before any parsed members, so it is always the first entry of
                // the Return section.
                if (name == "Return")
                    section.Add(new XElement(InterfaceNs + "Member", new XAttribute("Name", "Ret_Val"), new XAttribute("Datatype", block.ReturnType)));
                // Members keep their source order within a section. A member whose section is not
                // in this kind's list, such as Static in an FC, is left out of the document.
                foreach (SclSource.Member m in block.Members.Where(m => m.Section == name))
                {
                    var member = new XElement(InterfaceNs + "Member", new XAttribute("Name", m.Name), new XAttribute("Datatype", m.Type));
                    // Members without an initial value get no StartValue element at all.
                    if (m.Init != null) member.Add(new XElement(InterfaceNs + "StartValue", m.Init));
                    section.Add(member);
                }
                sections.Add(section);
            }
            var units = new List<XElement>();
            for (int i = 0; i < networks.Count; i++)
            {
                var unit = new XElement("SW.Blocks.CompileUnit", new XAttribute("ID", next()), new XAttribute("CompositionName", "CompileUnits"),
                    new XElement("AttributeList",
                        new XElement("NetworkSource", networks[i]),
                        new XElement("ProgrammingLanguage", "SCL")));
                // A statement without a heading gets no ObjectList, so its network has no title.
                if (statements[i].Heading != null)
                    unit.Add(new XElement("ObjectList",
                        new XElement("MultilingualText", new XAttribute("ID", next()), new XAttribute("CompositionName", "Title"),
                            new XElement("ObjectList", new XElement("MultilingualTextItem", new XAttribute("ID", next()), new XAttribute("CompositionName", "Items"),
                                new XElement("AttributeList", new XElement("Culture", culture), new XElement("Text", statements[i].Heading)))))));
                units.Add(unit);
            }
            return new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement("Document",
                    new XElement("Engineering", new XAttribute("version", "V21")),
                    new XElement("SW.Blocks." + block.Kind, new XAttribute("ID", "0"),
                        new XElement("AttributeList",
                            new XElement("Interface", sections),
                            new XElement("Name", block.Name),
                            new XElement("ProgrammingLanguage", "SCL")),
                        new XElement("ObjectList", units))));
        }
    }
}
