// Stand-in for the TIA Portal Openness API: the software of a device. See Core.cs.
namespace Siemens.Engineering.SW
{
    public class Software : EngineeringObject { }

    public partial class PlcSoftware : Software { }
}

namespace Siemens.Engineering.SW.Tags
{
    public partial class PlcTagTable : EngineeringObject { }
}

namespace Siemens.Engineering.Hmi.Tag
{
    public partial class TagTable : EngineeringObject { }
}

namespace Siemens.Engineering.Multiuser
{
    public class LocalSessionComposition : EngineeringComposition<LocalSession> { }

    /// <summary>A multiuser local session the portal has open.</summary>
    public partial class LocalSession : EngineeringObject { }
}

namespace Siemens.Engineering.Hmi
{
    /// <summary>The software of a classic HMI device item.</summary>
    public partial class HmiTarget : Siemens.Engineering.SW.Software { }
}

namespace Siemens.Engineering.HmiUnified
{
    /// <summary>The software of a WinCC Unified device item.</summary>
    public partial class HmiSoftware : Siemens.Engineering.SW.Software { }
}
