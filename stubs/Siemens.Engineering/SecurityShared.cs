// Stand-in for the TIA Portal Openness API: types area E (security and access) calls that other areas
// call too (project and hardware object bases, multilingual texts, the watch and force table folders).
// Kept apart so that where another area declares the same member, one of the two is dropped at merge.
// Not the real API; see Core.cs.
using Siemens.Engineering.HW;
using Siemens.Engineering.SW.WatchAndForceTables;

namespace Siemens.Engineering
{
    /// <summary>What the project is seen as where callers hold it as ProjectBase (its services).</summary>
    public partial interface ProjectBase : IEngineeringServiceProvider { }

    public partial class Project : ProjectBase { }

    public class MultilingualTextItemComposition : EngineeringComposition<MultilingualTextItem> { }

    public partial class MultilingualText : EngineeringObject
    {
        public MultilingualTextItemComposition Items { get { return Composition<MultilingualTextItemComposition>("Items"); } }
    }

    public partial class MultilingualTextItem : EngineeringObject
    {
        public string Text { get { return Get<string>("Text"); } set { Set("Text", value); } }
    }
}

namespace Siemens.Engineering.HW
{
    /// <summary>A device or a device item, where callers hold either as HardwareObject.</summary>
    public partial interface HardwareObject : IEngineeringServiceProvider
    {
        DeviceItemComposition DeviceItems { get; }
    }

    public partial class Device : HardwareObject { }
    public partial class DeviceItem : HardwareObject { }
}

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
