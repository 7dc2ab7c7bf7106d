// Stand-in for the TIA Portal Openness API: the PLC's watch and force tables (the verbs
// list/set/delete-watch-table, list/set-force-table, show). Not the real API; see Core.cs.
// A table's rows are its Entries children, or, once a table was imported, the entries of the
// document it was imported with.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.SW.WatchAndForceTables;

namespace Siemens.Engineering.SW
{
    public partial class PlcSoftware
    {
        public PlcWatchAndForceTableSystemGroup WatchAndForceTableGroup { get { return Child<PlcWatchAndForceTableSystemGroup>("WatchAndForceTableGroup") ?? Add("WatchAndForceTableGroup", new PlcWatchAndForceTableSystemGroup()); } }
    }
}

namespace Siemens.Engineering.SW.WatchAndForceTables
{
    public partial class PlcWatchTableComposition : EngineeringComposition<PlcWatchTable> { }
    public partial class PlcForceTableComposition : EngineeringComposition<PlcForceTable> { }
    public partial class PlcWatchAndForceTableUserGroupComposition : EngineeringComposition<PlcWatchAndForceTableUserGroup> { }

    public partial class PlcWatchAndForceTableGroup : EngineeringObject
    {
        public PlcWatchTableComposition WatchTables { get { return Composition<PlcWatchTableComposition>("WatchTables"); } }
        public PlcForceTableComposition ForceTables { get { return Composition<PlcForceTableComposition>("ForceTables"); } }
        public PlcWatchAndForceTableUserGroupComposition Groups { get { return Composition<PlcWatchAndForceTableUserGroupComposition>("Groups"); } }
    }

    public partial class PlcWatchAndForceTableSystemGroup : PlcWatchAndForceTableGroup { }
    public partial class PlcWatchAndForceTableUserGroup : PlcWatchAndForceTableGroup { }
    public partial class PlcWatchTable : EngineeringObject { }
    public partial class PlcForceTable : EngineeringObject { }
}

namespace Siemens.Engineering.SW.WatchAndForceTables
{
    public enum DisplayFormat
    {
        Undef, Any_pointer, BCD, Bin, Bool, Character, Character_sequence, Date, DATE_AND_TIME, DEC_sequence, DEC_signed,
        DEC_unsigned, Hex, Block_number, Octal, Pointer, Float, Counter, SIMATIC_Time, String, Time, TIME_OF_DAY,
        Unicode_character, Unicode_character_sequence, Unicode_string, Symbolic
    }

    public enum MonitorTrigger { Permanent, PermanentAtCycleBegin, PermanentAtCycleEnd, Once }

    public partial class PlcForceTableComposition
    {
        /// <summary>Only amends: a force table the PLC does not have cannot be created by import.</summary>
        public new IList<PlcForceTable> Import(FileInfo path, ImportOptions options)
        {
            string name = (string)XDocument.Load(path.FullName).Root?.Elements().Skip(1).FirstOrDefault()?.Element("AttributeList")?.Element("Name");
            if (Find(name) == null)
                throw new EngineeringTargetInvocationException("Error when calling method 'Import' of type '" + GetType().FullName + "'. 'Create' is not supported for force table '" + name + "'.");
            return base.Import(path, options);
        }
    }

    // The rows of either kind of table.
    static class TableRows
    {
        internal static IEnumerable<PlcTableCommentEntry> Of(EngineeringObject table, System.Func<PlcTableCommentEntry> entry)
        {
            XElement root = table.Document == null ? null : Standin.RootObject(table.Document);
            if (root == null) return table.Group("Entries").OfType<PlcTableCommentEntry>().ToList();
            return (root.Element("ObjectList")?.Elements() ?? Enumerable.Empty<XElement>()).Select(e =>
            {
                PlcTableCommentEntry made = e.Name.LocalName.EndsWith("CommentEntry") ? new PlcTableCommentEntry() : entry();
                foreach (XElement a in e.Element("AttributeList")?.Elements().Where(x => !x.HasElements) ?? Enumerable.Empty<XElement>())
                    made.Attributes[a.Name.LocalName] = a.Value;
                // The row's comment: one text item per culture of the document.
                foreach (XElement item in e.Element("ObjectList")?.Descendants("MultilingualTextItem") ?? Enumerable.Empty<XElement>())
                    (made.Child<MultilingualText>("Comment") ?? made.Add("Comment", new MultilingualText()))
                        .SetTextIn((string)item.Element("AttributeList")?.Element("Culture"), (string)item.Element("AttributeList")?.Element("Text"));
                made.Parent = table;
                return made;
            }).ToList();
        }

        // Consistent unless the state says otherwise.
        internal static bool Consistent(EngineeringObject table)
        {
            return !table.Attributes.ContainsKey("IsConsistent") || table.Get<bool>("IsConsistent");
        }
    }

    public partial class PlcWatchTable : IShowable
    {
        public bool IsConsistent { get { return TableRows.Consistent(this); } }
        public IEnumerable<PlcTableCommentEntry> Entries { get { return TableRows.Of(this, () => new PlcWatchTableEntry()); } }
        /// <summary>
        /// In this stub ShowInEditor only records ShownInEditor as true on the table; the TIA
        /// Portal's own call opens the watch table in its editor.
        /// </summary>
        public void ShowInEditor() { Set("ShownInEditor", true); }
    }

    public partial class PlcForceTable : IShowable
    {
        public bool IsConsistent { get { return TableRows.Consistent(this); } }
        public IEnumerable<PlcTableCommentEntry> Entries { get { return TableRows.Of(this, () => new PlcForceTableEntry()); } }
        /// <summary>
        /// In this stub ShowInEditor only records ShownInEditor as true on the table; the TIA
        /// Portal's own call opens the force table in its editor.
        /// </summary>
        public void ShowInEditor() { Set("ShownInEditor", true); }
    }

    /// <summary>A row of a table; a row of this type alone is a comment line.</summary>
    public partial class PlcTableCommentEntry : EngineeringObject { }

    public partial class PlcWatchTableEntry : PlcTableCommentEntry
    {
        public string Address { get { return Get<string>("Address"); } }
        public DisplayFormat DisplayFormat { get { return Get<DisplayFormat>("DisplayFormat"); } }
        public MonitorTrigger MonitorTrigger { get { return Get<MonitorTrigger>("MonitorTrigger"); } }
        public string ModifyValue { get { return Get<string>("ModifyValue"); } }
        public MultilingualText Comment { get { return Child<MultilingualText>("Comment"); } }
    }

    public partial class PlcForceTableEntry : PlcTableCommentEntry
    {
        public string Address { get { return Get<string>("Address"); } }
        public DisplayFormat DisplayFormat { get { return Get<DisplayFormat>("DisplayFormat"); } }
        public MonitorTrigger MonitorTrigger { get { return Get<MonitorTrigger>("MonitorTrigger"); } }
        public string ForceValue { get { return Get<string>("ForceValue"); } }
        public bool ForceIntention { get { return Get<bool>("ForceIntention"); } }
    }
}
