/*
 * Adds or removes top-level parameters in the interface of an FB or FC by editing the block's
 * exported XML. Run validates each spec and rewrites its section to the canonical spelling,
 * rejects duplicates, DB targets and Static on an FC, and lists the blocks that use the target. An
 * applied change on a block with callers is refused unless forced. Run then builds one edit step
 * per spec plus a final counting step and hands them to Ops.EditBlock. The Apply closures of those
 * steps record each outcome in a dictionary, and Run merges those outcomes into the dictionary
 * that EditBlock returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.CrossReference;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;

namespace Tia.Core
{
    /// <summary>Interface parameters of an FB/FC as one editable surface.
    ///
    /// add-param / remove-param: one or several parameters in one edit —
    ///   <c>--param "Input.Speed:Real" --param "Output.Running:Bool" --param
    ///   "Static.Retries:Int"</c>. The section is IN the spec (Input/Output/
    ///   InOut/Static/Temp), because the same verb serves an FB and an FC and an
    ///   FC has no <c>Static</c>.
    ///
    /// More than 8 scalar parameters (R4) is a warning here, not an error: the
    /// <c>audit</c> is where the rule bites.</summary>
    public static class FbParam
    {
        /// <summary>Sections of an FB/FC interface, in declaration order. An FB
        /// uses all five; an FC has no <c>"Static"</c>.</summary>
        internal static readonly string[] Sections =
            { "Input", "Output", "InOut", "Static", "Temp" };

        /// <summary>
        /// Entry point for add-param. Validate demands a type for every spec because add is true.
        /// </summary>
        public static object Add(PlcSoftware plc, string blockName,
                                 IList<DbMember.MemberSpec> specs,
                                 string outDir, bool force, bool apply)
            => Run(plc, blockName, specs, outDir, force, apply, add: true);

        /// <summary>
        /// Entry point for remove-param. Specs may omit the type because add is false.
        /// </summary>
        public static object Remove(PlcSoftware plc, string blockName,
                                    IList<DbMember.MemberSpec> specs,
                                    string outDir, bool force, bool apply)
            => Run(plc, blockName, specs, outDir, force, apply, add: false);

        /// <summary>
        /// All validation runs before the block is looked up, so a malformed spec fails without
        /// reading the project.
        /// </summary>
        private static object Run(PlcSoftware plc, string blockName,
                                  IList<DbMember.MemberSpec> specs, string outDir,
                                  bool force, bool apply, bool add)
        {
            if (specs == null || specs.Count == 0)
                throw new ArgumentException("--param is required.");
            // Validate also rewrites each s.Path to the exact casing from Sections, which the
            // Static check and the XML lookups below rely on.
            foreach (var s in specs) Validate(s, add);
            RejectDuplicates(specs);

            // A DB is refused here, before any caller scan or export.
            var block = Ops.RequireBlock(plc, blockName);
            if (block is DataBlock)
                throw new InvalidOperationException(
                    "'" + block.Name + "' is a DB: a DB member is add-db-member / " +
                    "delete-db-member. This verb edits the interface of an FB/FC.");
            // The FC check compares against "Static" after canonicalization, so "static.X" on an
            // FC is caught too.
            bool isFb = block is FB;
            if (!isFb)
                foreach (var s in specs)
                    if (s.Path.Equals("Static", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(
                            "'" + block.Name + "' is not an FB: an FC has no Static " +
                            "section (the variable of an FC is Temp).");

            // interface change = editing a function
            var callers = Callers(plc, block.Name);
            // Callers are refused only on an applied change without force. A preview, or a forced
            // change, goes on and still reports the callers in the result.
            if (apply && callers.Count > 0 && !force)
                throw new InvalidOperationException(
                    "'" + block.Name + "' has " + callers.Count + " caller(s): " +
                    string.Join(", ", callers.Take(8)) +
                    (callers.Count > 8 ? ", ..." : "") + ". Changing the interface " +
                    "leaves every call and every iDB inconsistent until they are " +
                    "fixed (add-call rewires the pin). Repeat with --force if that " +
                    "is what you want.");

            // adds go in DbMember.Order; removals in the reverse order
            var ordered = add ? DbMember.Order(specs)
                              : Enumerable.Reverse(DbMember.Order(specs)).ToList();
            // Filled by the Apply closures while EditBlock runs and read afterwards to build
            // paramRows, so the rows rely on every spec's Apply having run.
            var edits = new Dictionary<DbMember.MemberSpec, DbMember.Edit>();
            // Proof compares presence with add. An added member must exist and a removed one must
            // be gone. An add that found the member already there also passes.
            var editSteps = ordered.Select(s => new Ops.BlockEditStep
            {
                Label = (add ? "the parameter '" : "the removal of '") + s.Name + "'",
                Apply = doc => edits[s] = add
                               ? AddToXml(doc, s.Path, s.Name, s.Type)
                               : RemoveFromXml(doc, s.Path, s.Name),
                Proof = doc => (MemberOf(doc, s.Path, s.Name) != null) == add
            }).ToList();
            // -1 stands for a count that was not taken. It is what callParams reports if the
            // counting step never ran.
            int scalars = -1;
            // Appended after every add or remove step, so CountScalars sees the interface after
            // the whole change. Its Proof always succeeds.
            editSteps.Add(new Ops.BlockEditStep   // the R4 warning needs the count
            {
                Label = "the R4 count",
                Apply = doc => { scalars = CountScalars(doc); },
                Proof = doc => true
            });

            Dictionary<string, object> result;
            try
            {
                // The prefix only labels the operation. Whether anything is committed is decided
                // inside Ops.EditBlock from apply.
                result = Ops.EditBlock(plc, block, add ? "addparam_" : "delparam_",
                                       outDir, apply, editSteps);
            }
            catch (InvalidOperationException e)
            {
                // Only InvalidOperationException is rewrapped. The original message is appended
                // and the original is kept as the inner exception, while other exception types
                // propagate unchanged.
                throw new InvalidOperationException(
                    "The interface of '" + block.Name + "' changed and the envelope " +
                    "rejected it. A new interface invalidates the iDBs and the " +
                    "existing calls: updating the iDB and rewiring the pins (add-call) " +
                    "is part of the change, not a side effect. " + e.Message, e);
            }

            // Rows follow the caller's spec order, not the reversed order used for removals.
            var paramRows = specs.Select(s => new Dictionary<string, object>
                {
                    { "section", s.Path },
                    { "param", s.Name },
                    { "datatype", edits[s].Datatype },
                    { "action", edits[s].Action }
                }).ToList();
            // With one spec, its section, param, datatype and action keys are copied onto the top
            // level of the result and overwrite any same-named key. With several specs they go
            // into a "params" list instead.
            if (paramRows.Count == 1)
                foreach (var kv in paramRows[0]) result[kv.Key] = kv.Value;   // single spec stays flat
            else
                result["params"] = paramRows;
            result["callers"] = callers;
            result["callParams"] = scalars;
            // Example: 9 counted scalars produce the warning, 8 do not, and the -1 marker never
            // does.
            if (scalars > 8)
                result["warning"] =
                    "R4: " + scalars + " scalar call parameters (the limit in " +
                    "BOAS-PRATICAS is 8) — group them into a UDT. A warning, not an " +
                    "error: audit is where the rule bites.";
            // Only an FB gets this note. An FC has no instance DB.
            if (isFb)
                result["note"] = "the FB interface changed: the iDBs and the calls " +
                                 "stay inconsistent until they are recompiled/rewired " +
                                 "(list-interface confirms the new signature).";
            return result;
        }

        /// <summary>
        /// Checks run in this order: name, section present, no dot in the section, known section,
        /// then a type when adding. For example, "input" passes and becomes "Input", while "Inputs"
        /// fails.
        /// </summary>
        private static void Validate(DbMember.MemberSpec s, bool needType)
        {
            if (string.IsNullOrEmpty(s.Name)) throw new ArgumentException("--param is required.");
            if (string.IsNullOrEmpty(s.Path))
                throw new ArgumentException(
                    "--param \"" + s.Name + "\" without a section: the form is " +
                    "\"SECTION.NAME" + (needType ? ":Type" : "") + "\", section one of " +
                    string.Join("|", Sections) + ".");
            // A dotted section such as "Input.Cfg" means the spec aimed at a member inside a
            // struct, which this verb refuses.
            if (s.Path.IndexOf('.') >= 0)
                throw new ArgumentException(
                    "--param '" + s.Path + "." + s.Name + "': top-level parameters " +
                    "only. A member inside an interface struct has no verb — swapping " +
                    "the parameter's type for a UDT is the route R1 asks for.");
            // The match ignores case. canon is null only when the text is not one of the five
            // names.
            var canon = Sections.FirstOrDefault(x => x.Equals(s.Path, StringComparison.OrdinalIgnoreCase));
            if (canon == null)
                throw new ArgumentException(
                    "Unknown section '" + s.Path + "': use " + string.Join(" | ", Sections) + ".");
            s.Path = canon;     // the XML spells it exactly
            if (needType && string.IsNullOrEmpty(s.Type))
                throw new ArgumentException(
                    "--param \"" + s.Path + "." + s.Name + "\" without a type: the form " +
                    "is \"SECTION.NAME:Type\".");
        }

        /// <summary>
        /// The key is section plus name, compared case-insensitively, so "Input.Speed" and
        /// "input.SPEED" collide. Only the first repeated key is reported.
        /// </summary>
        private static void RejectDuplicates(IList<DbMember.MemberSpec> specs)
        {
            var dup = specs.GroupBy(s => s.Path + "." + s.Name, StringComparer.OrdinalIgnoreCase)
                           .FirstOrDefault(g => g.Count() > 1);
            if (dup != null)
                throw new ArgumentException("Parameter repeated in the same call: '" +
                    dup.Key + "'. One parameter per edit.");
        }

        /// <summary>
        /// Scans every source's cross-references for an entry named like the block,
        /// case-insensitively, that has at least one location whose reference type prints as
        /// "Uses". Each source is listed once, in scan order.
        /// </summary>
        private static List<string> Callers(PlcSoftware plc, string blockName)
        {
            int total;
            var found = new List<string>();
            foreach (var src in Inventory.AllSources(plc, out total))
                foreach (var r in src.References)
                {
                    if (!string.Equals(r.Name, blockName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A reference that only has locations of other kinds does not make the source
                    // a caller.
                    if (!r.Locations.Any(l => l.ReferenceType.ToString() == "Uses"))
                        continue;
                    if (!found.Contains(src.Name)) found.Add(src.Name);
                }
            return found;
        }

        /// <summary>
        /// Matches elements by local name, so the XML namespace does not matter. It takes the first
        /// Interface element in the document and the first Sections element inside it, then the
        /// Section whose Name attribute matches case-insensitively.
        /// </summary>
        internal static XElement SectionOf(XDocument doc, string section, bool createMissing = false)
        {
            var iface = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Interface");
            var sections = iface == null ? null :
                iface.Descendants().FirstOrDefault(e => e.Name.LocalName == "Sections");
            if (sections == null)
                throw new InvalidOperationException("Section <Interface> not found in the block's XML.");
            var found = sections.Elements().FirstOrDefault(e => e.Name.LocalName == "Section" &&
                        string.Equals((string)e.Attribute("Name"), section, StringComparison.OrdinalIgnoreCase));
            // Only AddToXml asks for creation. Lookups for removal or proof fail instead.
            if (found == null && createMissing)
            {
                // an empty section may simply not be serialized: create it
                found = new XElement(sections.Name.Namespace + "Section",
                                     new XAttribute("Name", section));
                // A created section goes after the existing ones and takes the namespace of the
                // Sections element.
                sections.Add(found);
            }
            // The error lists the section names that do exist, so a wrong section can be corrected
            // from the message.
            if (found == null)
                throw new InvalidOperationException(
                    "Section '" + section + "' does not exist in the block. Sections: " +
                    string.Join(", ", sections.Elements().Where(e => e.Name.LocalName == "Section")
                        .Select(e => (string)e.Attribute("Name"))));
            return found;
        }

        /// <summary>
        /// Returns null both when the member is absent and when SectionOf throws for a missing
        /// interface or section. A removal Proof therefore passes when the whole section is absent.
        /// </summary>
        private static XElement MemberOf(XDocument doc, string section, string name)
        {
            try
            {
                return SectionOf(doc, section).Elements()
                    .FirstOrDefault(m => m.Name.LocalName == "Member" &&
                        string.Equals((string)m.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase));
            }
            catch (InvalidOperationException) { return null; }
        }

        /// <summary>
        /// Acts at most once per name. A member with the same name in any case is left untouched
        /// and reported as "exists" with its current datatype, even if the requested type differs.
        /// A new member is appended at the end of the section.
        /// </summary>
        internal static DbMember.Edit AddToXml(XDocument doc, string section, string name, string type)
        {
            var sect = SectionOf(doc, section, createMissing: true);
            var existing = sect.Elements().FirstOrDefault(m =>
                m.Name.LocalName == "Member" &&
                string.Equals((string)m.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                return new DbMember.Edit { Action = "exists",
                                           Datatype = (string)existing.Attribute("Datatype") };
            var datatype = DbMember.Datatype(type);
            sect.Add(new XElement(sect.Name.Namespace + "Member",
                new XAttribute("Name", name), new XAttribute("Datatype", datatype)));
            return new DbMember.Edit { Action = "create", Datatype = datatype };
        }

        /// <summary>
        /// A missing member or section is reported as a no-op, not as an error. The removed
        /// datatype is returned for the result row.
        /// </summary>
        internal static DbMember.Edit RemoveFromXml(XDocument doc, string section, string name)
        {
            var member = MemberOf(doc, section, name);
            if (member == null)
                return new DbMember.Edit { Action = "missing (no-op)", Datatype = null };
            var datatype = (string)member.Attribute("Datatype");
            member.Remove();
            return new DbMember.Edit { Action = "delete", Datatype = datatype };
        }

        /// <summary>Scalar parameters of the INTERFACE, after the change. R4: 8 is
        /// the limit (BOAS-PRATICAS). Reads back through the interface export, so a
        /// parameter typed as a UDT is not counted.</summary>
        internal static int CountScalars(XDocument doc)
            => BlockInterface.FromXml(doc)
                .Count(p => p.Datatype != null && DbMember.Primitives.Contains(p.Datatype) &&
                            !p.Datatype.Equals("Struct", StringComparison.OrdinalIgnoreCase));
    }
}
