// Stand-in for the TIA Portal Openness API: a type area E (security and access) calls that other areas
// may call too (the hardware object base of devices and device items). Kept apart so that where
// another area declares the same member, one of the two is dropped at merge. Not the real API; see
// Core.cs.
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
