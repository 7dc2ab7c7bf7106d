// Stand-in for the TIA Portal Openness API: the PLC program's blocks, types and tag tables with
// their folders. See Core.cs.
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;

namespace Siemens.Engineering.SW
{
    public partial class PlcSoftware
    {
        /// <summary>
        /// Reading a system group that the state file lacks adds an empty one to the object tree,
        /// so disposing an attached portal writes that group into the state file. In the real API
        /// these system groups always exist, and reading them changes nothing.
        /// </summary>
        public PlcBlockSystemGroup BlockGroup { get { return Child<PlcBlockSystemGroup>("BlockGroup") ?? Add("BlockGroup", new PlcBlockSystemGroup()); } }
        public PlcTypeSystemGroup TypeGroup { get { return Child<PlcTypeSystemGroup>("TypeGroup") ?? Add("TypeGroup", new PlcTypeSystemGroup()); } }
        public PlcTagTableSystemGroup TagTableGroup { get { return Child<PlcTagTableSystemGroup>("TagTableGroup") ?? Add("TagTableGroup", new PlcTagTableSystemGroup()); } }
    }
}

namespace Siemens.Engineering.SW.Blocks
{
    public partial class PlcBlockComposition : EngineeringComposition<PlcBlock> { }
    public class PlcBlockUserGroupComposition : EngineeringComposition<PlcBlockUserGroup> { }

    public partial class PlcBlockGroup : EngineeringObject
    {
        public PlcBlockComposition Blocks { get { return Composition<PlcBlockComposition>("Blocks"); } }
        public PlcBlockUserGroupComposition Groups { get { return Composition<PlcBlockUserGroupComposition>("Groups"); } }
    }

    public partial class PlcBlockSystemGroup : PlcBlockGroup { }
    public partial class PlcBlockUserGroup : PlcBlockGroup { }

    public partial class PlcBlock : EngineeringObject
    {
        public int Number { get { return Get<int>("Number"); } }
        public bool IsConsistent { get { return Get<bool>("IsConsistent"); } }
    }

    public partial class CodeBlock : PlcBlock { }
    public partial class FB : CodeBlock { }
    public partial class FC : CodeBlock { }
    public partial class OB : CodeBlock { }
    public partial class DataBlock : PlcBlock { }
    public partial class GlobalDB : DataBlock { }
    public partial class InstanceDB : DataBlock { }
    public partial class ArrayDB : DataBlock { }
}

namespace Siemens.Engineering.SW.Types
{
    public class PlcTypeComposition : EngineeringComposition<PlcType> { }
    public class PlcTypeUserGroupComposition : EngineeringComposition<PlcTypeUserGroup> { }

    public partial class PlcTypeGroup : EngineeringObject
    {
        public PlcTypeComposition Types { get { return Composition<PlcTypeComposition>("Types"); } }
        public PlcTypeUserGroupComposition Groups { get { return Composition<PlcTypeUserGroupComposition>("Groups"); } }
    }

    public partial class PlcTypeSystemGroup : PlcTypeGroup { }
    public partial class PlcTypeUserGroup : PlcTypeGroup { }
    public partial class PlcType : EngineeringObject { }
    public partial class PlcStruct : PlcType { }
}

namespace Siemens.Engineering.SW.Tags
{
    public class PlcTagTableComposition : EngineeringComposition<PlcTagTable> { }
    public class PlcTagTableUserGroupComposition : EngineeringComposition<PlcTagTableUserGroup> { }
    public class PlcTagComposition : EngineeringComposition<PlcTag> { }

    public partial class PlcTagTableGroup : EngineeringObject
    {
        public PlcTagTableComposition TagTables { get { return Composition<PlcTagTableComposition>("TagTables"); } }
        public PlcTagTableUserGroupComposition Groups { get { return Composition<PlcTagTableUserGroupComposition>("Groups"); } }
    }

    public partial class PlcTagTableSystemGroup : PlcTagTableGroup { }
    public partial class PlcTagTableUserGroup : PlcTagTableGroup { }

    public partial class PlcTagTable
    {
        public PlcTagComposition Tags { get { return Composition<PlcTagComposition>("Tags"); } }
    }

    public partial class PlcTag : EngineeringObject
    {
        public string DataTypeName { get { return Get<string>("DataTypeName"); } set { Set("DataTypeName", value); } }
        public string LogicalAddress { get { return Get<string>("LogicalAddress"); } set { Set("LogicalAddress", value); } }
    }
}
