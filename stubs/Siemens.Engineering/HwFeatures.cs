// Stand-in for the TIA Portal Openness API: what the hardware and network verbs read on devices and
// device items: ports and their connections, interface modes and transfer areas, GSD identities and
// export, MRP and sync domains, subnet owners, addresses with their controllers, channels with their
// linked PLC tags, hardware identifiers and the process image provider. Not the real API; see Core.cs.
//
// In the state file a port sits under <Ports> of its NetworkInterface, named like the port's
// DeviceItem under the interface item; ConnectedTo="Device/Item/.../Port;..." names its partners.
// An address names its controllers by their DeviceItem (Controllers="PLC_1"), as a hardware
// identifier does. An MRP instance names its domain (ConnectedMrpDomain) and ring ports (RingPort1,
// RingPort2) by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Tags;

namespace Siemens.Engineering.HW
{
    public enum AddressIoType { None, Input, Output }
    public enum ChannelIoType { None, Input, Output }
    public enum ChannelType { None, Digital, Analog }
    public enum TransferAreaDirection { LocalToPartner, PartnerToLocal }
    public enum TransferAreaType { IO, MSI, MSO, FIO }

    public partial interface HardwareObject
    {
        string Name { get; }
    }

    public partial class DeviceItem
    {
        public AddressComposition Addresses { get { return Composition<AddressComposition>("Addresses"); } }
        public ChannelComposition Channels { get { return Composition<ChannelComposition>("Channels"); } }
        public IEnumerable<HwIdentifier> HwIdentifiers { get { return Group("HwIdentifiers").OfType<HwIdentifier>().ToList(); } }
    }

    public class AddressComposition : EngineeringComposition<Address> { }

    /// <summary>An I/O address of a module: its start byte (-1 = no controller yet), length in bits and controllers.</summary>
    public class Address : EngineeringObject
    {
        public AddressIoType IoType { get { return Get<AddressIoType>("IoType"); } }
        public int StartAddress { get { return Attributes.ContainsKey("StartAddress") ? Get<int>("StartAddress") : -1; } }
        public int Length { get { return Get<int>("Length"); } }
        public IEnumerable<AddressController> AddressControllers { get { return StandinHw.Controllers<AddressController>(this); } }
    }

    /// <summary>The controller of an address: a child of the controlling CPU's DeviceItem.</summary>
    public class AddressController : EngineeringObject { }

    public partial class HwIdentifier
    {
        public int Identifier { get { return Get<int>("Identifier"); } }
        public IEnumerable<HwIdentifierController> HwIdentifierControllers { get { return StandinHw.Controllers<HwIdentifierController>(this); } }
    }

    public class HwIdentifierController : EngineeringObject { }

    /// <summary>
    /// Assigns the partial process image of its Address (or of every controlled address of its
    /// DeviceItem) to an OB: the OB is written on the address, where the listing reads it.
    /// </summary>
    public class ProcessImageProvider : EngineeringObject
    {
        public void AssignProcessImageToOrganizationBlock(OB ob)
        {
            if (ob == null) throw new EngineeringTargetInvocationException("Error when calling method 'AssignProcessImageToOrganizationBlock' of type '" + GetType().FullName + "'. No organization block given.");
            var addresses = Parent is Address one ? new List<Address> { one }
                : (Parent as DeviceItem)?.Addresses.Where(a => a.StartAddress >= 0 && a.AddressControllers.Any()).ToList() ?? new List<Address>();
            if (addresses.Count == 0)
                throw new EngineeringTargetInvocationException("Error when calling method 'AssignProcessImageToOrganizationBlock' of type '" + GetType().FullName + "'. The module has no address with a controller.");
            foreach (var a in addresses) a.Set("OrganizationBlock", ob.Name);
        }
    }

    public class ChannelComposition : EngineeringComposition<Channel> { }

    /// <summary>One channel of an I/O module, numbered from 0 within its module's address of the same direction.</summary>
    public class Channel : EngineeringObject
    {
        public int Number { get { return Get<int>("Number"); } }
        public ChannelIoType IoType { get { return Get<ChannelIoType>("IoType"); } }
        public ChannelType Type { get { return Get<ChannelType>("Type"); } }

        /// <summary>The channel's address as a PLC tag writes it (%I0.3, %QW66), or null when its module has no assigned address.</summary>
        internal string LogicalAddress
        {
            get
            {
                var item = Parent as DeviceItem;
                var io = IoType == ChannelIoType.Output ? AddressIoType.Output : AddressIoType.Input;
                var address = item?.Addresses.FirstOrDefault(a => a.IoType == io && a.StartAddress >= 0);
                if (address == null) return null;
                string area = io == AddressIoType.Output ? "%Q" : "%I";
                return Type == ChannelType.Analog
                    ? area + "W" + (address.StartAddress + 2 * Number).ToString(CultureInfo.InvariantCulture)
                    : area + (address.StartAddress + Number / 8).ToString(CultureInfo.InvariantCulture) + "." + (Number % 8).ToString(CultureInfo.InvariantCulture);
            }
        }

        internal DeviceItem Module { get { return Parent as DeviceItem; } }
    }

    /// <summary>The PLC tags on a channel's address, in the tag tables of the PLCs that control its module.</summary>
    public class PlcTagProvider : EngineeringObject
    {
        public IList<PlcTag> GetLinkedTags()
        {
            var channel = Parent as Channel;
            string at = channel?.LogicalAddress;
            var found = new List<PlcTag>();
            if (at == null) return found;
            var controllers = channel.Module.Addresses.SelectMany(a => a.AddressControllers).Select(c => c.Parent as DeviceItem).Where(i => i != null).Distinct();
            foreach (var cpu in controllers)
            {
                var plc = cpu.GetService<SoftwareContainer>()?.Software as PlcSoftware;
                if (plc != null) found.AddRange(StandinHw.Tags(plc.TagTableGroup).Where(t => string.Equals(t.LogicalAddress, at, StringComparison.OrdinalIgnoreCase)));
            }
            return found;
        }
    }

    public partial class NetworkPort
    {
        /// <summary>The DeviceItem of the port: the item of the port's name under its interface's item.</summary>
        public DeviceItem OwnedBy
        {
            get
            {
                var item = (Parent as NetworkInterface)?.OwnedBy;
                return item == null ? null : StandinHw.Items(item.DeviceItems).FirstOrDefault(i => i.Name == Name);
            }
        }

        public IEnumerable ConnectedPorts
        {
            get { return Partners().Select(k => StandinHw.PortAt(this, k)).Where(p => p != null).ToList(); }
        }

        // Both ends are written, so either end lists the other.
        public void ConnectToPort(NetworkPort partner)
        {
            string method = "Error when calling method 'ConnectToPort' of type '" + GetType().FullName + "'. ";
            if (partner == null || ReferenceEquals(partner, this) || partner.Key == Key)
                throw new EngineeringTargetInvocationException(method + "A port cannot be connected to itself.");
            if (!Partners().Contains(partner.Key)) Set("ConnectedTo", string.Join(";", Partners().Concat(new[] { partner.Key })));
            if (!partner.Partners().Contains(Key)) partner.Set("ConnectedTo", string.Join(";", partner.Partners().Concat(new[] { Key })));
        }

        public void DisconnectFromPort(NetworkPort partner)
        {
            if (partner == null || !Partners().Contains(partner.Key))
                throw new EngineeringTargetInvocationException("Error when calling method 'DisconnectFromPort' of type '" + GetType().FullName + "'. The ports are not connected.");
            Set("ConnectedTo", string.Join(";", Partners().Where(k => k != partner.Key)));
            partner.Set("ConnectedTo", string.Join(";", partner.Partners().Where(k => k != Key)));
        }

        /// <summary>The port as its partners name it: the interface item's path from the device, then the port's name.</summary>
        internal string Key { get { return StandinHw.PathOf((Parent as NetworkInterface)?.OwnedBy) + "/" + Name; } }

        List<string> Partners()
        {
            return (Get<string>("ConnectedTo") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }

    public class TransferAreaComposition : EngineeringComposition<TransferArea> { }

    /// <summary>An I-device transfer area: the addresses it maps on each side and its mapping rules.</summary>
    public class TransferArea : EngineeringObject
    {
        public TransferAreaDirection Direction { get { return Get<TransferAreaDirection>("Direction"); } }
        public TransferAreaType Type { get { return Get<TransferAreaType>("Type"); } }
        public int PositionNumber { get { return Get<int>("PositionNumber"); } }
        public int ExtendedPositionNumber { get { return Get<int>("ExtendedPositionNumber"); } }
        public int LocalToPartnerLength { get { return Get<int>("LocalToPartnerLength"); } }
        public int PartnerToLocalLength { get { return Get<int>("PartnerToLocalLength"); } }
        public AddressComposition LocalAddresses { get { return Composition<AddressComposition>("LocalAddresses"); } }
        public AddressComposition PartnerAddresses { get { return Composition<AddressComposition>("PartnerAddresses"); } }
        public TransferAreaMappingRuleComposition TransferAreaMappingRules { get { return Composition<TransferAreaMappingRuleComposition>("TransferAreaMappingRules"); } }
    }

    public class TransferAreaMappingRuleComposition : EngineeringComposition<TransferAreaMappingRule> { }

    public class TransferAreaMappingRule : EngineeringObject
    {
        public int PositionNumber { get { return Get<int>("PositionNumber"); } }
        public AddressIoType IoType { get { return Get<AddressIoType>("IoType"); } }
        public int Begin { get { return Get<int>("Begin"); } }
        public int End { get { return Get<int>("End"); } }
        public int Offset { get { return Get<int>("Offset"); } }
        /// <summary>The transfer area of the same interface the rule maps to, named by its Target attribute.</summary>
        public TransferArea Target
        {
            get
            {
                var ni = (Parent as TransferArea)?.Parent as NetworkInterface;
                string name = Get<string>("Target");
                return ni == null || name == null ? null : ni.TransferAreas.FirstOrDefault(a => a.Name == name);
            }
        }
    }

    public class MulticastableTransferAreaComposition : EngineeringComposition<MulticastableTransferArea> { }

    public class MulticastableTransferArea : EngineeringObject
    {
        public TransferAreaDirection Direction { get { return Get<TransferAreaDirection>("Direction"); } }
        public TransferAreaType Type { get { return Get<TransferAreaType>("Type"); } }
        public int DataLength { get { return Get<int>("DataLength"); } }
        public string Comment { get { return Get<string>("Comment"); } }
        public AddressComposition Addresses { get { return Composition<AddressComposition>("Addresses"); } }
        /// <summary>The areas of other interfaces this one feeds, named "Device/Item/.../Area;...".</summary>
        public IEnumerable<MulticastableTransferArea> PartnerTransferAreas
        {
            get
            {
                return (Get<string>("PartnerTransferAreas") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(key =>
                {
                    int cut = key.LastIndexOf('/');
                    var ni = cut < 0 ? null : StandinHw.ItemAt(this, key.Substring(0, cut))?.GetService<NetworkInterface>();
                    return ni?.MulticastableTransferAreas.FirstOrDefault(a => a.Name == key.Substring(cut + 1));
                }).Where(a => a != null).ToList();
            }
        }
    }

    public class DomainParticipantComposition : EngineeringComposition<DomainParticipant> { }

    /// <summary>An interface taking part in an MRP or sync domain, by name.</summary>
    public class DomainParticipant : EngineeringObject { }

    public class MrpDomainComposition : EngineeringComposition<MrpDomain> { }

    public class MrpDomain : EngineeringObject
    {
        public DomainParticipantComposition DomainParticipants { get { return Composition<DomainParticipantComposition>("DomainParticipants"); } }
    }

    public class MrpInstanceComposition : EngineeringComposition<MrpInstance> { }

    public class MrpInstance : EngineeringObject
    {
        DeviceItem Item { get { return (Parent as EngineeringObject)?.Parent as DeviceItem; } }

        /// <summary>The domain of that name among the MRP domains of the project's devices.</summary>
        public MrpDomain ConnectedMrpDomain
        {
            get
            {
                string name = Get<string>("ConnectedMrpDomain");
                if (name == null) return null;
                return StandinHw.Devices(this).SelectMany(d => StandinHw.Items(d.DeviceItems))
                    .Select(i => i.GetService<MrpDomainOwner>()).Where(o => o != null)
                    .SelectMany(o => o.MrpDomains).FirstOrDefault(m => m.Name == name);
            }
        }

        public NetworkPort RingPort1 { get { return Port(Get<string>("RingPort1")); } }
        public NetworkPort RingPort2 { get { return Port(Get<string>("RingPort2")); } }

        // A ring port is a port of an interface of the instance's item, or below it.
        NetworkPort Port(string name)
        {
            if (name == null || Item == null) return null;
            return new[] { Item }.Concat(StandinHw.Items(Item.DeviceItems)).Select(i => i.GetService<NetworkInterface>()).Where(n => n != null)
                .SelectMany(n => n.Ports).FirstOrDefault(p => p.Name == name);
        }
    }

    public class SyncDomainComposition : EngineeringComposition<SyncDomain> { }

    public class SyncDomain : EngineeringObject
    {
        public bool IsDefault { get { return Get<bool>("IsDefault"); } }
        public DomainParticipantComposition DomainParticipants { get { return Composition<DomainParticipantComposition>("DomainParticipants"); } }
    }

    /// <summary>Lookups over the project's hardware tree that the stand-in's references by name need.</summary>
    internal static class StandinHw
    {
        internal static IEnumerable<Device> Devices(IEngineeringObject at)
        {
            var project = StandinTable.ProjectOf(at);
            if (project == null) return new List<Device>();
            return project.Devices.Concat(project.UngroupedDevicesGroup.Devices).Concat(Grouped(project.DeviceGroups)).ToList();
        }

        static IEnumerable<Device> Grouped(DeviceUserGroupComposition groups)
        {
            foreach (DeviceUserGroup g in groups)
            {
                foreach (Device d in g.Devices) yield return d;
                foreach (Device d in Grouped(g.Groups)) yield return d;
            }
        }

        internal static IEnumerable<DeviceItem> Items(DeviceItemComposition items)
        {
            foreach (DeviceItem item in items)
            {
                yield return item;
                foreach (DeviceItem child in Items(item.DeviceItems)) yield return child;
            }
        }

        /// <summary>"Device/Item/Sub" of a device item.</summary>
        internal static string PathOf(DeviceItem item)
        {
            var parts = new List<string>();
            for (IEngineeringObject at = item; at != null; at = at.Parent)
            {
                if (at is DeviceItem i) parts.Insert(0, i.Name);
                else if (at is Device d) { parts.Insert(0, d.Name); break; }
            }
            return string.Join("/", parts);
        }

        /// <summary>The device item at "Device/Item/Sub", from any object of the project.</summary>
        internal static DeviceItem ItemAt(IEngineeringObject from, string path)
        {
            var parts = (path ?? "").Split('/');
            var device = Devices(from).FirstOrDefault(d => d.Name == parts[0]);
            if (device == null || parts.Length < 2) return null;
            DeviceItem item = null;
            var level = device.DeviceItems;
            foreach (var part in parts.Skip(1))
            {
                item = level.Find(part);
                if (item == null) return null;
                level = item.DeviceItems;
            }
            return item;
        }

        /// <summary>The port a key "Device/Item/.../Port" names.</summary>
        internal static NetworkPort PortAt(IEngineeringObject from, string key)
        {
            int cut = key.LastIndexOf('/');
            var ni = cut < 0 ? null : ItemAt(from, key.Substring(0, cut))?.GetService<NetworkInterface>();
            return ni?.Ports.FirstOrDefault(p => p.Name == key.Substring(cut + 1));
        }

        /// <summary>The controllers named by the object's Controllers attribute: one per CPU item of that name.</summary>
        internal static List<T> Controllers<T>(EngineeringObject of) where T : EngineeringObject, new()
        {
            var names = (of.Get<string>("Controllers") ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim());
            var found = new List<T>();
            foreach (var name in names)
            {
                var item = Devices(of).SelectMany(d => Items(d.DeviceItems)).FirstOrDefault(i => i.Name == name);
                if (item != null) found.Add(new T { Name = name, Parent = item });
            }
            return found;
        }

        internal static IEnumerable<PlcTag> Tags(PlcTagTableGroup group)
        {
            foreach (PlcTagTable table in group.TagTables)
                foreach (PlcTag tag in table.Tags) yield return tag;
            foreach (PlcTagTableGroup sub in group.Groups)
                foreach (PlcTag tag in Tags(sub)) yield return tag;
        }
    }
}

namespace Siemens.Engineering.HW.Features
{
    public enum InterfaceOperatingModes { None, IoController, IoDevice, IoControllerAndIoDevice }

    public partial class NetworkInterface
    {
        public DeviceItem OwnedBy { get { return Parent as DeviceItem; } }
        public InterfaceOperatingModes InterfaceOperatingMode { get { return Get<InterfaceOperatingModes>("InterfaceOperatingMode"); } }
        public TransferAreaComposition TransferAreas { get { return Composition<TransferAreaComposition>("TransferAreas"); } }
        public MulticastableTransferAreaComposition MulticastableTransferAreas { get { return Composition<MulticastableTransferAreaComposition>("MulticastableTransferAreas"); } }
    }

    /// <summary>The GSD identity of a device (GsdDevice) or of a device item (GsdDeviceItem).</summary>
    public class GsdDevice : EngineeringObject
    {
        public string GsdId { get { return Get<string>("GsdId"); } }
        public string GsdName { get { return Get<string>("GsdName"); } }
        public string GsdType { get { return Get<string>("GsdType"); } }
        public bool IsProfinet { get { return Get<bool>("IsProfinet"); } }
        public bool IsProfibus { get { return Get<bool>("IsProfibus"); } }
    }

    public class GsdDeviceItem : GsdDevice { }

    /// <summary>Writes the GSD of an I-device interface: its identity, label, description and transfer areas.</summary>
    public class GsdExportProvider : EngineeringObject
    {
        public void Export(FileInfo path, string label, string description)
        {
            string method = "Error when calling method 'Export' of type '" + GetType().FullName + "'. ";
            var item = Parent as DeviceItem;
            var ni = item?.GetService<NetworkInterface>();
            if (ni == null || ni.InterfaceOperatingMode != InterfaceOperatingModes.IoDevice)
                throw new EngineeringTargetInvocationException(method + "This functionality is available only on an I-device interface.");
            if (path.Directory != null) path.Directory.Create();
            new XDocument(new XElement("ISO15745Profile",
                new XElement("ProfileBody",
                    new XElement("DeviceIdentity", new XAttribute("Label", label ?? ""), new XAttribute("Description", description ?? ""),
                        new XAttribute("Interface", StandinHw.PathOf(item))),
                    new XElement("TransferAreas", ni.TransferAreas.Select(a => new XElement("TransferArea",
                        new XAttribute("Name", a.Name ?? ""), new XAttribute("Direction", a.Direction), new XAttribute("Position", a.PositionNumber),
                        new XAttribute("LocalToPartnerLength", a.LocalToPartnerLength), new XAttribute("PartnerToLocalLength", a.PartnerToLocalLength))))))).Save(path.FullName);
        }
    }

    public class MrpDomainOwner : EngineeringObject
    {
        public MrpDomainComposition MrpDomains { get { return Composition<MrpDomainComposition>("MrpDomains"); } }
    }

    public class MrpInstancesOwner : EngineeringObject
    {
        public MrpInstanceComposition MrpInstances { get { return Composition<MrpInstanceComposition>("MrpInstances"); } }
    }

    public class SyncDomainOwner : EngineeringObject
    {
        public SyncDomainComposition SyncDomains { get { return Composition<SyncDomainComposition>("SyncDomains"); } }
    }

    /// <summary>The subnets an interface item owns: the project's subnets its interface's nodes are attached to.</summary>
    public class SubnetOwner : EngineeringObject
    {
        public SubnetComposition Subnets
        {
            get
            {
                var ni = (Parent as DeviceItem)?.GetService<NetworkInterface>();
                var holder = new EngineeringObject();
                if (ni != null) holder.Group("Subnets").AddRange(ni.Nodes.Select(n => n.ConnectedSubnet).Where(s => s != null).Distinct());
                return holder.Composition<SubnetComposition>("Subnets");
            }
        }
    }
}
