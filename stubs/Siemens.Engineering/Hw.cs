// Stand-in for the TIA Portal Openness API: devices, device items and device groups. See Core.cs.
using Siemens.Engineering.SW;

namespace Siemens.Engineering.HW
{
    public class DeviceComposition : EngineeringComposition<Device> { }
    public class DeviceItemComposition : EngineeringComposition<DeviceItem> { }
    public class DeviceUserGroupComposition : EngineeringComposition<DeviceUserGroup> { }

    public partial class Device : EngineeringObject
    {
        public string TypeIdentifier { get { return Get<string>("TypeIdentifier"); } }
        public DeviceItemComposition DeviceItems { get { return Composition<DeviceItemComposition>("DeviceItems"); } }
    }

    public partial class DeviceItem : EngineeringObject
    {
        public string TypeIdentifier { get { return Get<string>("TypeIdentifier"); } }
        public DeviceItemComposition DeviceItems { get { return Composition<DeviceItemComposition>("DeviceItems"); } }
    }

    public class DeviceUserGroup : EngineeringObject
    {
        public DeviceComposition Devices { get { return Composition<DeviceComposition>("Devices"); } }
        public DeviceUserGroupComposition Groups { get { return Composition<DeviceUserGroupComposition>("Groups"); } }
    }

    public class DeviceSystemGroup : EngineeringObject
    {
        public DeviceComposition Devices { get { return Composition<DeviceComposition>("Devices"); } }
    }
}

namespace Siemens.Engineering.HW.Features
{
    /// <summary>The service on a CPU item that holds its software.</summary>
    public class SoftwareContainer : EngineeringObject
    {
        public Software Software { get { return Child<Software>("Software"); } }
    }
}
