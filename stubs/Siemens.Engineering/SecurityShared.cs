// Stand-in for the TIA Portal Openness API: the hardware object base of devices and device items,
// which the security and access verbs call among others. Not the real API; see Core.cs.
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
