/*
 * Reads and edits the network side of the devices in a TIA session through the Openness API, and
 * returns each result as nested dictionaries and lists of string-keyed rows for the caller to
 * serialize. The public methods work either on the one named device from Hardware.FindDevice or on
 * every device of the session. They then walk the DeviceItems recursively and build "/"-joined
 * name paths, which serve both as row keys and as the keys the caller passes back in. Interfaces
 * and Collect build the interface list that ListPorts, ListTransferAreas and FindPort share, so a
 * path printed by one command can be given to another. ConnectPort and ExportGsd are the methods
 * that change something: a port link in the project, or a file on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;

namespace Tia.Core
{
    // The devices' network side: their interfaces and ports (`list-ports`), connecting ports
    // (`connect-port`), the I/O transfer areas of each interface (`list-comm`), MRP and sync domains,
    // and exporting a GSD (`export-gsd`). `GsdExportProvider` is a service of a *DeviceItem*, and
    // it only exports an interface running as I-device ("This functionality is available only on an
    // I-device interface"); the mode is read through `NetworkInterface.InterfaceOperatingMode`.
    public static class HardwareNet
    {
        // The GSD data of each device (service `GsdDevice`) and of each of its DeviceItems
        // (service `GsdDeviceItem`). Row keys:
        //   device, item (path of the DeviceItem, null = the device itself), gsdId, gsdName,
        //   gsdType, isProfinet, isProfibus.
        public static object ListGsd(TiaSession session, string deviceName)
        {
            // A null deviceName selects every device of the session; a given name is wrapped in a
            // one-element list so both cases share the loop below.
            var devices = deviceName != null ? new List<Device> { Hardware.FindDevice(session, deviceName) } : session.AllDevices();
            var rows = new List<object>();
            foreach (var device in devices)
            {
                // The device's own row, with item null, comes before the rows of its DeviceItems;
                // a device without the GsdDevice service contributes only item rows.
                var own = device.GetService<GsdDevice>();
                if (own != null) rows.Add(Row(device.Name, null, own.GsdId, own.GsdName, Convert.ToString(own.GsdType), own.IsProfinet, own.IsProfibus));
                // Starting with prefix "" gives a top-level item A the path "A" and its child B
                // the path "A/B".
                CollectGsdItems(device, device.DeviceItems, "", rows);
            }
            return new Dictionary<string, object> { ["count"] = rows.Count, ["gsd"] = rows };
        }

        // Per device, its network interfaces keyed by path, with each port's name and the ports
        // it is connected to.
        public static object ListPorts(TiaSession session, string deviceName, string itemName)
        {
            var devices = deviceName != null ? new List<Device> { Hardware.FindDevice(session, deviceName) } : session.AllDevices();
            var rows = new List<object>();
            foreach (var device in devices)
            {
                // Interfaces throws when itemName matches nothing on a device, so an item filter
                // without a device name aborts the whole listing as soon as one device lacks that
                // interface.
                foreach (var item in Interfaces(device, itemName))
                {
                    // An interface with no ports produces no row and does not appear in the output
                    // at all.
                    foreach (var port in item.Value.Ports)
                    {
                        // The "port" column is only the owning item's name, while connectedTo
                        // holds each partner's full path starting at its device name, so the two
                        // columns use different forms.
                        rows.Add(new Dictionary<string, object>
                        {
                            ["device"] = device.Name,
                            ["interface"] = item.Key,
                            ["port"] = PortName(port),
                            ["connectedTo"] = port.ConnectedPorts.Cast<NetworkPort>().Select(p => PartnerName(p)).ToList()
                        });
                    }
                }
            }
            return new Dictionary<string, object> { ["count"] = rows.Count, ["ports"] = rows };
        }

        // connect: an idempotent ConnectToPort. disconnect: DisconnectFromPort.
        // Without `apply` only the planned change is reported.
        public static object ConnectPort(TiaSession session, string deviceName, string portName, string toDevice, string toPort, bool disconnect, bool apply)
        {
            // Both lookups throw on a missing or ambiguous port before anything is read or
            // changed, so bad input leaves the project untouched.
            var port = FindPort(session, deviceName, portName);
            var partner = FindPort(session, toDevice, toPort);
            // A partner counts as already connected when it is the same object or when its
            // device-rooted path is the same.
            var isConnected = port.ConnectedPorts.Cast<NetworkPort>().Any(p => ReferenceEquals(p, partner) || PartnerName(p) == PartnerName(partner));
            var result = new Dictionary<string, object>
            {
                ["verb"] = disconnect ? "disconnect-port" : "connect-port",
                ["from"] = deviceName + "/" + PortName(port),
                ["to"] = toDevice + "/" + PortName(partner),
                ["connectedBefore"] = isConnected,
                ["applied"] = false
            };
            // The skip checks come before the apply check, so a redundant request is reported as
            // skipped with applied false whether or not apply was set; for example, connecting
            // ports that are already linked returns connectedBefore true and skipped.
            if (disconnect && !isConnected) { result["skipped"] = "ports are not connected"; return result; }
            if (!disconnect && isConnected) { result["skipped"] = "ports are already connected"; return result; }
            // A dry run returns the plan without a skipped key and with applied still false.
            if (!apply) return result;
            // If the Openness call throws, the exception leaves the method before applied is set
            // to true.
            if (disconnect) port.DisconnectFromPort(partner); else port.ConnectToPort(partner);
            result["applied"] = true;
            return result;
        }

        // I/O exchange per network interface: the transfer areas (TransferArea, with their local and
        // partner addresses and mapping rules) and the multicastable transfer areas (with their
        // addresses and partner areas). Plus, for each interface whose owner is a SubnetOwner with
        // subnets, those subnets.
        public static object ListTransferAreas(TiaSession session, string deviceName, string itemName)
        {
            var devices = deviceName != null ? new List<Device> { Hardware.FindDevice(session, deviceName) } : session.AllDevices();
            var areas = new List<object>();
            var owners = new List<object>();
            // Counts every interface that matched, including those without any areas, for the note
            // below.
            var interfaces = 0;
            foreach (var device in devices)
            {
                foreach (var item in Interfaces(device, itemName))
                {
                    interfaces++;
                    foreach (var area in item.Value.TransferAreas)
                    {
                        areas.Add(new Dictionary<string, object>
                        {
                            ["device"] = device.Name, ["interface"] = item.Key, ["kind"] = "transferArea",
                            ["name"] = area.Name, ["direction"] = Convert.ToString(area.Direction), ["type"] = Convert.ToString(area.Type),
                            ["position"] = area.PositionNumber, ["extendedPosition"] = area.ExtendedPositionNumber,
                            ["localToPartnerLength"] = area.LocalToPartnerLength, ["partnerToLocalLength"] = area.PartnerToLocalLength,
                            ["localAddresses"] = Addresses(area.LocalAddresses), ["partnerAddresses"] = Addresses(area.PartnerAddresses),
                            ["mappingRules"] = MappingRules(area.TransferAreaMappingRules)
                        });
                    }
                    // Multicastable areas are added to the same list as the ordinary ones, told
                    // apart only by the kind field.
                    foreach (var region in item.Value.MulticastableTransferAreas)
                    {
                        areas.Add(new Dictionary<string, object>
                        {
                            ["device"] = device.Name, ["interface"] = item.Key, ["kind"] = "multicastable",
                            ["name"] = region.Name, ["direction"] = Convert.ToString(region.Direction), ["type"] = Convert.ToString(region.Type),
                            ["dataLength"] = region.DataLength, ["comment"] = Convert.ToString(region.Comment),
                            ["addresses"] = Addresses(region.Addresses),
                            ["partners"] = region.PartnerTransferAreas == null ? (object)new List<object>() : new List<object>(((IEnumerable<MulticastableTransferArea>)region.PartnerTransferAreas).Select(p => (object)p.Name))
                        });
                    }
                    // An interface without an owner, or whose owner has no SubnetOwner service or
                    // no subnets, adds no subnetOwners row.
                    var owner = item.Value.OwnedBy == null ? null : item.Value.OwnedBy.GetService<SubnetOwner>();
                    if (owner != null && owner.Subnets.Count > 0)
                        owners.Add(new Dictionary<string, object> { ["device"] = device.Name, ["interface"] = item.Key, ["subnets"] = new List<string>(((IEnumerable<Subnet>)owner.Subnets).Select(s => s.Name)) });
                }
            }
            // count covers both kinds of area but not the subnetOwners rows.
            var result = new Dictionary<string, object> { ["count"] = areas.Count, ["interfaces"] = interfaces };
            // The hint is added only when no area was found; with three matched interfaces it
            // reads "0 transfer areas in 3 interface(s): …".
            if (areas.Count == 0) result["note"] = "0 transfer areas in " + interfaces + " interface(s): only an interface with InterfaceOperatingMode = IoDevice has them. list-attrs --item <interface> --like Operating shows the mode of each one.";
            result["areas"] = areas;
            result["subnetOwners"] = owners;
            return result;
        }

        /// <summary>
        /// A null composition gives an empty list instead of null, so every area row always carries
        /// a list here.
        /// </summary>
        private static List<object> Addresses(AddressComposition addresses)
        {
            var rows = new List<object>();
            if (addresses == null) return rows;
            foreach (var address in addresses)
                rows.Add(new Dictionary<string, object> { ["ioType"] = Convert.ToString(address.IoType), ["startByte"] = address.StartAddress, ["lengthBits"] = address.Length });
            return rows;
        }

        /// <summary>
        /// Same null handling as Addresses; a rule without a target reports null for target instead
        /// of failing.
        /// </summary>
        private static List<object> MappingRules(TransferAreaMappingRuleComposition rules)
        {
            var result = new List<object>();
            if (rules == null) return result;
            foreach (var rule in rules)
                result.Add(new Dictionary<string, object> { ["position"] = rule.PositionNumber, ["ioType"] = Convert.ToString(rule.IoType), ["beginBit"] = rule.Begin, ["endBit"] = rule.End, ["offset"] = rule.Offset, ["target"] = rule.Target == null ? null : rule.Target.Name });
            return result;
        }

        /// <summary>
        /// Finds the device's first I-device interface, builds the output path from that
        /// interface's path, and writes the GSD file through the interface's export provider; the
        /// result echoes the path and the label and description that were used.
        /// </summary>
        public static object ExportGsd(TiaSession session, string deviceName, string itemName, string file, string outDir, string label, string description)
        {
            var device = Hardware.FindDevice(session, deviceName);
            var provider = FindGsdProvider(device, itemName, out var itemPath);
            // The item path's slashes become underscores so it can act as a single file-name stem
            // ("A/B" becomes "A_B"); the extension is ".xml" when no file is given, otherwise the
            // given file's own extension.
            var path = HwUtilities.ResolveOut(file, outDir, itemPath.Replace('/', '_'), string.IsNullOrWhiteSpace(file) ? ".xml" : Path.GetExtension(file));
            // Without a label the device name is used, and without a description an empty string;
            // the values actually used are reported back.
            var exportLabel = label ?? device.Name;
            var exportDescription = description ?? "";
            provider.Export(new FileInfo(path), exportLabel, exportDescription);
            return HwUtilities.Wrote(path, new Dictionary<string, object> { ["device"] = device.Name, ["item"] = itemPath, ["label"] = exportLabel, ["description"] = exportDescription });
        }

        // The provider of the I-device interface: with `item`, only DeviceItems of that path are
        // considered; of the candidates, the first one running as I-device is taken.
        private static GsdExportProvider FindGsdProvider(Device device, string itemName, out string path)
        {
            // Candidates are gathered depth-first, each parent before its children and top-level
            // items in device order, so "first" below means first in that order.
            var candidates = new List<KeyValuePair<string, DeviceItem>>();
            foreach (var item in device.DeviceItems)
                CollectGsdProviders(item, item.Name, itemName, candidates);
            // The message depends on whether an item filter was given, so it says either that the
            // device has no such interface or that the named item was not found.
            if (candidates.Count == 0)
            {
                path = null;
                throw new InvalidOperationException(
                    itemName == null
                        ? "No DeviceItem of '" + device.Name + "' exposes GsdExportProvider: the device has no PROFINET interface. list-net shows the interfaces of each device."
                        : "DeviceItem '" + itemName + "' does not exist in '" + device.Name + "' or does not expose GsdExportProvider. list-net shows the interface paths.");
            }
            // Collects "path=mode" for each candidate checked ("none" when it has no
            // NetworkInterface); it is used only in the error raised when no candidate qualifies.
            var modes = new List<string>();
            foreach (var candidate in candidates)
            {
                var networkInterface = candidate.Value.GetService<NetworkInterface>();
                var mode = networkInterface == null ? "none" : Convert.ToString(networkInterface.InterfaceOperatingMode);
                modes.Add(candidate.Key + "=" + mode);
                // Only the IoDevice operating mode qualifies; any other mode moves on to the next
                // candidate.
                if (networkInterface != null && networkInterface.InterfaceOperatingMode == InterfaceOperatingModes.IoDevice)
                {
                    path = candidate.Key;
                    return candidate.Value.GetService<GsdExportProvider>();
                }
            }
            // The out parameter must be assigned before throwing, as the language requires for
            // every exit.
            path = null;
            throw new InvalidOperationException(
                "No interface of '" + device.Name + "' runs as I-device, so there is no GSD to export (Openness refuses the Export itself with \"This functionality is available only on an I-device interface\"). Modes found: " + string.Join(", ", modes.ToArray()) + ". set-attr --item <interface> --name InterfaceOperatingMode --value IoDevice switches it.");
        }

        private static void CollectGsdProviders(DeviceItem item, string path, string itemName, List<KeyValuePair<string, DeviceItem>> into)
        {
            // The filter matches the full path or a suffix after a "/" boundary, ignoring case:
            // "B" matches "A/B" but not "A/XB". Candidates without a GsdExportProvider are
            // dropped.
            if ((itemName == null || path.Equals(itemName, StringComparison.OrdinalIgnoreCase) || path.EndsWith("/" + itemName, StringComparison.OrdinalIgnoreCase))
                && item.GetService<GsdExportProvider>() != null)
                into.Add(new KeyValuePair<string, DeviceItem>(path, item));
            // Recursion continues below every item, matched or not, so nested providers are found
            // too.
            foreach (var child in item.DeviceItems)
                CollectGsdProviders(child, path + "/" + child.Name, itemName, into);
        }

        // Locates a port by its interface/port path ("X1/Port_1" form, which is exactly what ListPorts emits):
        // the exact key, or one that ends with it after a "/" boundary, so a bare port name also matches
        // when it is unique on the device.
        private static NetworkPort FindPort(TiaSession session, string deviceName, string portName)
        {
            var device = Hardware.FindDevice(session, deviceName);
            // Each key is the interface path plus "/" plus the port's owner name, the same form
            // ListPorts prints.
            var all = new List<KeyValuePair<string, NetworkPort>>();
            foreach (var item in Interfaces(device, null))
            {
                foreach (var port in item.Value.Ports)
                    all.Add(new KeyValuePair<string, NetworkPort>(item.Key + "/" + PortName(port), port));
            }
            // Matching ignores case; "Port_1" matches both "A/X1/Port_1" and "A/X2/Port_1" and is
            // therefore ambiguous, while "X1/Port_1" matches one.
            var matches = all.Where(p => p.Key.Equals(portName, StringComparison.OrdinalIgnoreCase) || p.Key.EndsWith("/" + portName, StringComparison.OrdinalIgnoreCase)).ToList();
            // The error lists every port key of the device, so the caller can pick a valid one.
            if (matches.Count == 0)
                throw new InvalidOperationException("Device '" + device.Name + "' has no port '" + portName + "' (has: " + string.Join(", ", all.Select(p => p.Key).ToArray()) + "). Run tia list-ports --device " + device.Name + ".");
            // Several matches are an error rather than taking the first, so a link is never made
            // to a port the caller did not single out.
            if (matches.Count > 1)
                throw new InvalidOperationException("Port '" + portName + "' is ambiguous on device '" + device.Name + "' (" + string.Join(", ", matches.Select(p => p.Key).ToArray()) + "): pass the full interface/port path.");
            return matches[0].Value;
        }

        // The network interfaces keyed by their path.
        // `itemName` is matched against that path by Hardware.InterfaceMatches.
        private static List<KeyValuePair<string, NetworkInterface>> Interfaces(Device device, string itemName)
        {
            var all = new List<KeyValuePair<string, NetworkInterface>>();
            // An empty prefix makes top-level interface paths plain item names.
            Collect(device.DeviceItems, "", all);
            if (itemName == null) return all;
            var result = all.Where(f => Hardware.InterfaceMatches(f, itemName)).ToList();
            // An unmatched filter throws and lists every interface path of the device instead of
            // returning an empty list.
            if (result.Count == 0)
                throw new InvalidOperationException("Device '" + device.Name + "' has no network interface '" + itemName + "' (has: " + string.Join(", ", all.Select(f => f.Key).ToArray()) + ").");
            return result;
        }

        private static void Collect(DeviceItemComposition items, string prefix, List<KeyValuePair<string, NetworkInterface>> into)
        {
            foreach (var item in items)
            {
                // The path joins the item names from the top level down with "/".
                var path = prefix.Length == 0 ? item.Name : prefix + "/" + item.Name;
                var feature = item.GetService<NetworkInterface>();
                // After an interface is added, the walk still descends into its children, so
                // interfaces nested inside it are listed as well.
                if (feature != null) into.Add(new KeyValuePair<string, NetworkInterface>(path, feature));
                Collect(item.DeviceItems, path, into);
            }
        }

        // Every DeviceItem of the device, at any depth.
        internal static IEnumerable<DeviceItem> Walk(DeviceItemComposition items)
        {
            // Pre-order and lazy: each item is yielded before its children, and the tree is read
            // only while the caller enumerates.
            foreach (var item in items)
            {
                yield return item;
                foreach (var child in Walk(item.DeviceItems)) yield return child;
            }
        }

        // The name of the DeviceItem that owns the port (e.g. Port_1); without an owner, the port's own text.
        private static string PortName(NetworkPort port)
        {
            // Falls back to the port object's string form when it has no owning item.
            return port.OwnedBy == null ? Convert.ToString(port) : port.OwnedBy.Name;
        }

        // The port's partner as the path of its owning DeviceItem, from the device down, joined by "/".
        private static string PartnerName(NetworkPort port)
        {
            var item = port.OwnedBy;
            if (item == null) return PortName(port);
            var parts = new List<string>();
            for (IEngineeringObject current = item; current != null; current = current.Parent)
            {
                var device = current as Device;
                if (device != null) { parts.Insert(0, device.Name); break; }
                var deviceItem = current as DeviceItem;
                if (deviceItem != null) parts.Insert(0, deviceItem.Name);
            }
            return string.Join("/", parts);
        }

        // The GsdDeviceItem row of every DeviceItem that has one, at any depth.
        private static void CollectGsdItems(Device device, DeviceItemComposition items, string prefix, List<object> into)
        {
            foreach (var item in items)
            {
                // Same path building as Collect, so the item column matches the paths used
                // elsewhere.
                var path = prefix.Length == 0 ? item.Name : prefix + "/" + item.Name;
                var gsd = item.GetService<GsdDeviceItem>();
                if (gsd != null) into.Add(Row(device.Name, path, gsd.GsdId, gsd.GsdName, Convert.ToString(gsd.GsdType), gsd.IsProfinet, gsd.IsProfibus));
                CollectGsdItems(device, item.DeviceItems, path, into);
            }
        }

        /// <summary>
        /// Device rows and item rows share one shape, with item null for the device itself.
        /// </summary>
        private static Dictionary<string, object> Row(string device, string item, string gsdId, string gsdName, string gsdType, bool isProfinet, bool isProfibus)
        {
            return new Dictionary<string, object>
            {
                ["device"] = device, ["item"] = item, ["gsdId"] = gsdId, ["gsdName"] = gsdName,
                ["gsdType"] = gsdType, ["isProfinet"] = isProfinet, ["isProfibus"] = isProfibus
            };
        }

        // Media redundancy and synchronization per DeviceItem: `MrpDomainOwner` holds the domains
        // (`MrpDomain`: its participants), `MrpInstancesOwner` the instances (`MrpInstance`: its domain
        // and ring ports), `SyncDomainOwner` the sync domains.
        public static object ListMrp(TiaSession session, string deviceName)
        {
            var devices = deviceName != null ? new List<Device> { Hardware.FindDevice(session, deviceName) } : session.AllDevices();
            var domains = new List<object>();
            var instances = new List<object>();
            var syncDomains = new List<object>();
            foreach (var device in devices)
            {
                // Every item is checked for all three services, so one item can add rows to
                // several lists; the item column holds only the item's own name, not its path.
                foreach (var item in Walk(device.DeviceItems))
                {
                    var owner = item.GetService<MrpDomainOwner>();
                    if (owner != null)
                        foreach (var domain in owner.MrpDomains)
                            domains.Add(new Dictionary<string, object>
                            {
                                ["device"] = device.Name, ["item"] = item.Name, ["domain"] = domain.Name,
                                ["participants"] = domain.DomainParticipants == null ? 0 : domain.DomainParticipants.Count
                            });
                    var instanceOwner = item.GetService<MrpInstancesOwner>();
                    if (instanceOwner != null)
                        foreach (var instance in instanceOwner.MrpInstances)
                            instances.Add(new Dictionary<string, object>
                            {
                                ["device"] = device.Name, ["item"] = item.Name, ["instance"] = instance.Name,
                                ["connectedDomain"] = instance.ConnectedMrpDomain == null ? null : instance.ConnectedMrpDomain.Name,
                                ["ringPort1"] = instance.RingPort1 == null ? null : PortName(instance.RingPort1),
                                ["ringPort2"] = instance.RingPort2 == null ? null : PortName(instance.RingPort2)
                            });
                    var syncOwner = item.GetService<SyncDomainOwner>();
                    if (syncOwner != null)
                        foreach (var syncDomain in syncOwner.SyncDomains)
                            syncDomains.Add(new Dictionary<string, object>
                            {
                                ["device"] = device.Name, ["item"] = item.Name, ["syncDomain"] = syncDomain.Name,
                                ["isDefault"] = syncDomain.IsDefault,
                                ["participants"] = syncDomain.DomainParticipants == null ? 0 : syncDomain.DomainParticipants.Count
                            });
                }
            }
            // count sums all three lists. The mrpInstancesSupported flag is reported whether or
            // not any instance was found, so an empty instance list can be read alongside it.
            return new Dictionary<string, object>
            {
                ["count"] = domains.Count + instances.Count + syncDomains.Count,
                ["mrpDomains"] = domains, ["mrpInstances"] = instances,
                ["mrpInstancesSupported"] = OpennessCompatibility.Has("MRP_INSTANCES"),
                ["syncDomains"] = syncDomains
            };
        }
    }
}
