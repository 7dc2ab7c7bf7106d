/*
 * Walks the DeviceItem trees of one named device, or of every device the session returns, to list
 * channels with their linked PLC tags and to list addresses and HW identifiers that have
 * controllers. It can also assign an item's partial process image to an OB. The public List
 * methods fill a flat list through recursive Collect helpers, then wrap it in a dictionary of
 * counts with a "list" entry. Item paths are built as names joined by "/", and FindItem matches
 * that same form for AssignProcessImage. RemoteInputWarnings builds its table of input addresses
 * lazily, once per call, and only when a written name resolves to an input byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Tags;

namespace Tia.Core
{
    // Channel-level observation and process-image partitions: one line per channel,
    // with the PLC tags linked to it.
    public static class Channels
    {
        /// <summary>
        /// A null itemFilter keeps every item. When tags is false, no linkage is read and both
        /// counters stay 0. The linked and unreadable counters travel by ref through every
        /// recursive Collect call, so they total across all devices.
        /// </summary>
        public static object List(TiaSession session, string deviceName, string itemFilter, bool tags)
        {
            // A null deviceName means all devices; otherwise the list holds just the one device
            // returned by FindDevice.
            List<Device> devices = deviceName != null ? new List<Device> { Hardware.FindDevice(session, deviceName) } : session.AllDevices();
            List<object> list = new List<object>();
            int linked = 0, unreadable = 0;
            foreach (Device device in devices)
                foreach (DeviceItem item in device.DeviceItems)
                    Collect(device.Name, item, item.Name, itemFilter, tags, list, ref linked, ref unreadable);

            Dictionary<string, object> result = new Dictionary<string, object> { { "devices", devices.Count }, { "channels", list.Count }, { "tagsScanned", tags }, { "linkedTags", linked } };
            // The key is present only when at least one channel's tags could not be read.
            if (unreadable > 0) result["unreadableChannels"] = unreadable;
            // The note appears only for an empty result, and it echoes the filter when one was
            // given.
            if (list.Count == 0)
                result["note"] = "0 channels in " + devices.Count + " device(s)"
                    + (itemFilter != null ? " with --item '" + itemFilter + "'" : "")
                    + ": only a real I/O module exposes Channels — a CPU, an interface and a drive telegram have none. list-io-map shows which modules exist.";
            result["list"] = list;
            return result;
        }

        public static object ListProcessImage(TiaSession session, string deviceName)
        {
            // The same device selection as List, but without an item filter: CollectPip reports
            // every item that has a controlled address or HW identifier.
            List<Device> devices = deviceName != null ? new List<Device> { Hardware.FindDevice(session, deviceName) } : session.AllDevices();
            List<object> list = new List<object>();
            foreach (Device device in devices)
                foreach (DeviceItem item in device.DeviceItems)
                    CollectPip(device.Name, item, item.Name, list);

            Dictionary<string, object> result = new Dictionary<string, object> { { "devices", devices.Count }, { "items", list.Count } };
            if (list.Count == 0)
                result["note"] = "no address and no HW identifier with a registered controller: a partial process image only exists on an I/O module assigned to an interrupt OB.";
            result["list"] = list;
            return result;
        }

        /// <summary>
        /// Checks run in this order: device, item path, PLC, block existence, then block type. When
        /// apply is false nothing is written, yet the returned dictionary reports what would be
        /// assigned and, with pip given, the from/to values.
        /// </summary>
        public static object AssignProcessImage(TiaSession session, string deviceName, string itemPath, string plcName, string obName, string pip, bool apply)
        {
            Device device = Hardware.FindDevice(session, deviceName);
            DeviceItem item = FindItem(device, itemPath);
            PlcSoftware plc = session.GetPlc(plcName);
            PlcBlock block = Ops.FindBlock(plc, obName);
            if (block == null)
                throw new InvalidOperationException("Block '" + obName + "' does not exist in PLC '" + plc.Name + "' — list-blocks shows the ones that do.");
            Siemens.Engineering.SW.Blocks.OB ob = block as Siemens.Engineering.SW.Blocks.OB;
            if (ob == null)
                throw new InvalidOperationException("'" + obName + "' is " + block.GetType().Name + ", not an OB — a partial process image is only assigned to an OB (the hardware interrupt one, or the cyclic one that has to update it).");

            string providerFrom = "deviceItem";
            Address viaAddress = null;
            // The provider is looked for on the module itself first. The per-address search runs
            // only when the module has none.
            ProcessImageProvider provider = item.GetService<ProcessImageProvider>();
            if (provider == null)
            {
                // Counts the addresses skipped because they have no controller. It is used only to
                // pick the error message below.
                int startless = 0;
                foreach (Address address in item.Addresses)
                {
                    // An address with StartAddress -1 has no controller; asking it for the
                    // service is not refused, it BRINGS TIA DOWN.
                    if (address.StartAddress < 0) { startless++; continue; }
                    provider = address.GetService<ProcessImageProvider>();
                    // The first address that yields a provider wins. It is remembered in
                    // viaAddress because --pip writes to that address, not to the module.
                    if (provider != null) { providerFrom = "address " + address.IoType + " " + address.StartAddress; viaAddress = address; break; }
                }
                // Throws only when no assigned address gave a provider and at least one address
                // was skipped. If every address had a start but none gave a provider, the generic
                // error below is raised instead.
                if (provider == null && startless > 0)
                    throw new InvalidOperationException("DeviceItem '" + itemPath + "' has " + startless + " unassigned address(es) (StartAddress -1) and none assigned: the module has no controller yet. Assigning the process image there BRINGS TIA Portal DOWN (NonRecoverableException, measured in F50). Attach the station to the IO system of the CPU first — list-io-map shows when the address leaves -1.");
            }
            if (provider == null)
                throw new InvalidOperationException("DeviceItem '" + itemPath + "' does not expose ProcessImageProvider, neither it nor its " + item.Addresses.Count + " address(es) — only an I/O module with a partial image has one. list-process-image shows which ones have an address with a controller.");

            Dictionary<string, object> result = new Dictionary<string, object>
            {
                { "device", device.Name }, { "item", itemPath }, { "providerFrom", providerFrom },
                { "plc", plc.Name }, { "ob", ob.Name }, { "obNumber", ob.Number }, { "action", "assign" }, { "applied", apply }
            };

            if (pip != null)
            {
                // When the provider came from the module itself, there is no address whose
                // attribute could carry the partial image.
                if (viaAddress == null)
                    throw new InvalidOperationException("--pip only applies when the provider comes from an Address (here it came from " + providerFrom + "): the partial image is an attribute of the address, not of the module.");
                string attribute = PipAttribute(viaAddress);
                // The current value is read before the write so the result can show pipFrom. It is
                // also passed to Coerce along with the text.
                object current = Hardware.TryGet(viaAddress, attribute);
                object coerced = Hardware.Coerce(pip, current);
                result["pipAttribute"] = attribute;
                result["pipFrom"] = current == null ? null : current.ToString();
                result["pipTo"] = coerced == null ? null : coerced.ToString();
                // The attribute is set before the OB assignment below, so the assignment follows
                // the chosen partial image.
                if (apply) ((IEngineeringObject)viaAddress).SetAttribute(attribute, coerced);
            }
            if (apply) provider.AssignProcessImageToOrganizationBlock(ob);
            return result;
        }

        // PLCSIM Advanced does not simulate the inputs of another station and the CPU
        // zeroes such an input every cycle, so a write to a tag on one of them is warned about.
        internal static List<string> RemoteInputWarnings(TiaSession session, PlcSoftware plc, IEnumerable<string> written)
        {
            List<string> warnings = new List<string>();
            string own = Hardware.OwnerDevice(plc);
            List<KeyValuePair<string, Address>> inputs = null;
            // The comparison ignores case, so "Start" and "start" are checked once, under the
            // first spelling.
            foreach (string name in written.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Finds the character after the tag name. For "\"Motor\".Run", IndexOf('"',1) is
                // 6, so dot is 7 and name[7] is '.', which skips it as a member. For "Motor.Run",
                // dot is 5. For "\"Motor\"", dot is 7, which equals Length, so it is not skipped.
                // An unclosed quote gives -1+1 = 0 and is not skipped either.
                int dot = name.StartsWith("\"") ? name.IndexOf('"', 1) + 1 : name.IndexOf('.');
                if (dot > 0 && dot < name.Length && name[dot] == '.') continue;   // a member, not a tag

                PlcTag tag = Inventory.FindTag(plc.TagTableGroup, name.Trim('"'));
                // -1 when the tag is not found or its address is not the bit form %Ibyte.bit, so
                // word and output tags are ignored.
                int inputByte = tag == null ? -1 : InputByte(tag.LogicalAddress);
                if (inputByte < 0) continue;
                // The device scan is costly, so it runs only once and only for the first name that
                // resolves to an input byte.
                if (inputs == null)
                {
                    inputs = new List<KeyValuePair<string, Address>>();
                    foreach (Device device in session.AllDevices())
                        foreach (DeviceItem item in device.DeviceItems) CollectInputs(device.Name, item, plc.Name, inputs);
                }
                // Length is in bits and is rounded up to whole bytes. A StartAddress of 4 with
                // Length 16 covers bytes 4 and 5, and a Length of 1 still covers byte 4. With no
                // match, FirstOrDefault gives a pair whose Value is null.
                KeyValuePair<string, Address> owner = inputs.FirstOrDefault(x => x.Value.StartAddress <= inputByte && inputByte < x.Value.StartAddress + (x.Value.Length + 7) / 8);
                // An input on the CPU's own device is not warned about. Only an address belonging
                // to another device name produces a warning.
                if (owner.Value != null && owner.Key != own)
                    warnings.Add(name + " (" + tag.LogicalAddress + ") is an input of the station '" + owner.Key + "': PLCSIM Advanced does not simulate it, the CPU zeroes that input every cycle and the program never sees the write. Readdress the tag to a byte no module owns for the simulation, or simulate the station.");
            }
            return warnings;
        }

        // %I3.5 → 3. Only the %I0.0 form names an input byte.
        internal static int InputByte(string address)
        {
            // "%I3.5" gives 3. "%IW4", "%I3.8" and "%Q3.5" fail the pattern and give -1, and so
            // does a null address, which becomes "".
            Match m = Regex.Match(address ?? "", @"^%I(\d+)\.[0-7]$");
            return m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : -1;
        }

        private static void CollectInputs(string deviceName, DeviceItem item, string plcName, List<KeyValuePair<string, Address>> into)
        {
            foreach (Address address in item.Addresses)
            {
                // Outputs and addresses with StartAddress -1, which have no controller, are
                // skipped before their controllers are read.
                if (address.IoType != AddressIoType.Input || address.StartAddress < 0) continue;
                List<string> controllers = Names(address.AddressControllers);
                // Only addresses controlled by the given PLC name are kept, tagged with the device
                // name for the owner comparison.
                if (controllers != null && controllers.Contains(plcName)) into.Add(new KeyValuePair<string, Address>(deviceName, address));
            }
            foreach (DeviceItem child in item.DeviceItems) CollectInputs(deviceName, child, plcName, into);
        }

        private static void CollectPip(string deviceName, DeviceItem item, string path, List<object> into)
        {
            List<object> pips = new List<object>();
            foreach (Address address in item.Addresses)
            {
                List<string> controllers = Names(address.AddressControllers);
                // Addresses without any controller are left out of the report.
                if (controllers.Count == 0) continue;
                Dictionary<string, object> pip = new Dictionary<string, object> { { "ioType", address.IoType.ToString() }, { "startByte", address.StartAddress }, { "lengthBits", address.Length }, { "controllers", controllers } };
                // Copies every attribute whose name mentions ProcessImage or OrganizationBlock,
                // matched on content because the exact names differ. Each value is copied as a
                // string, or as null.
                foreach (EngineeringAttributeInfo info in ((IEngineeringObject)address).GetAttributeInfos())
                {
                    if (info.Name.IndexOf("ProcessImage", StringComparison.OrdinalIgnoreCase) < 0
                        && info.Name.IndexOf("OrganizationBlock", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    object value = Hardware.TryGet(address, info.Name);
                    pip[info.Name] = value == null ? null : value.ToString();
                }
                pips.Add(pip);
            }

            List<object> hwIdentifiers = new List<object>();
            foreach (HwIdentifier identifier in item.HwIdentifiers)
            {
                List<string> controllers = Names(identifier.HwIdentifierControllers);
                if (controllers.Count == 0) continue;
                hwIdentifiers.Add(new Dictionary<string, object> { { "identifier", identifier.Identifier }, { "controllers", controllers } });
            }

            // An item with nothing to report is left out, but its children are still visited on
            // the next line.
            if (pips.Count > 0 || hwIdentifiers.Count > 0)
                into.Add(new Dictionary<string, object> { { "device", deviceName }, { "item", path }, { "addresses", pips }, { "hwIdentifiers", hwIdentifiers } });
            foreach (DeviceItem child in item.DeviceItems) CollectPip(deviceName, child, path + "/" + child.Name, into);
        }

        // A controller is named after the DeviceItem that holds it, otherwise by its ToString().
        private static List<string> Names(System.Collections.IEnumerable controllers)
        {
            List<string> names = new List<string>();
            foreach (object controller in controllers)
            {
                IEngineeringObject eo = controller as IEngineeringObject;
                // If the controller is not an engineering object, or its parent is not a
                // DeviceItem, the controller's ToString() is used instead.
                DeviceItem parent = eo == null ? null : ((IEngineeringInstance)eo).Parent as DeviceItem;
                names.Add(parent != null ? parent.Name : controller.ToString());
            }
            return names;
        }

        // The partial-image attribute of a concrete Address: its exact name varies,
        // so match on content, never a list.
        private static string PipAttribute(Address address)
        {
            IEngineeringObject eo = address;
            List<string> candidates = new List<string>();
            // candidates gathers the names seen so far, so the final error lists every attribute
            // when none matches.
            foreach (EngineeringAttributeInfo info in eo.GetAttributeInfos())
            {
                candidates.Add(info.Name);
                if (info.Name.IndexOf("ProcessImage", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // The first ProcessImage attribute decides the outcome. If it is read-only, this
                // throws without looking at later matches.
                if ((info.AccessMode & EngineeringAttributeAccessMode.Write) == 0)
                    throw new InvalidOperationException("Attribute '" + info.Name + "' of the Address is read-only (" + info.AccessMode + ") — on this module the partial image cannot be chosen through the API.");
                return info.Name;
            }
            throw new InvalidOperationException("No partial-image attribute on this Address — the ones it has: " + string.Join(", ", candidates.ToArray()) + ".");
        }

        private static void Collect(string deviceName, DeviceItem item, string path, string itemFilter, bool tags, List<object> into, ref int linked, ref int unreadable)
        {
            // The filter is a case-insensitive substring of the full path. Children are visited
            // even when their parent does not match, and a child of a matching item also matches
            // because its path contains the parent's.
            if (itemFilter == null || path.IndexOf(itemFilter, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                foreach (Channel channel in item.Channels)
                {
                    Dictionary<string, object> entry = new Dictionary<string, object>
                    {
                        { "device", deviceName },
                        { "item", path },
                        { "number", channel.Number },
                        { "ioType", channel.IoType.ToString() },
                        { "type", channel.Type.ToString() }
                    };
                    if (tags)
                    {
                        List<string> linkedTags = LinkedTags(channel);
                        // Null, meaning no provider or an EngineeringException, counts as
                        // unreadable, and that entry gets no "tags" key. An empty list still gets
                        // the key.
                        if (linkedTags == null) unreadable++;
                        else { entry["tags"] = linkedTags; linked += linkedTags.Count; }
                    }
                    into.Add(entry);
                }
            }
            foreach (DeviceItem child in item.DeviceItems)
                Collect(deviceName, child, path + "/" + child.Name, itemFilter, tags, into, ref linked, ref unreadable);
        }

        // A channel has no tag of its own; the linkage is the PlcTagProvider service on it.
        private static List<string> LinkedTags(Channel channel)
        {
            try
            {
                PlcTagProvider provider = channel.GetService<PlcTagProvider>();
                if (provider == null) return null;
                List<string> names = new List<string>();
                foreach (Siemens.Engineering.SW.Tags.PlcTag tag in provider.GetLinkedTags()) names.Add(tag.Name);
                return names;
            }
            catch (EngineeringException) { return null; }
        }

        private static DeviceItem FindItem(Device device, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("--item is required: the path of the module, e.g. \"Rack_0/DI 16x24VDC_1\".");
            foreach (DeviceItem top in device.DeviceItems)
            {
                // Top-level items are searched depth-first in order, and the first hit is
                // returned.
                DeviceItem found = FindItemIn(top, top.Name, path);
                if (found != null) return found;
            }
            throw new InvalidOperationException("DeviceItem '" + path + "' does not exist in '" + device.Name + "' — list-channels shows the paths.");
        }

        private static DeviceItem FindItemIn(DeviceItem item, string path, string wanted)
        {
            // Matches either the full "/" path or the bare item name. A bare name shared by items
            // in two racks resolves to the first one found.
            if (string.Equals(path, wanted, StringComparison.OrdinalIgnoreCase) || string.Equals(item.Name, wanted, StringComparison.OrdinalIgnoreCase))
                return item;
            foreach (DeviceItem child in item.DeviceItems)
            {
                DeviceItem found = FindItemIn(child, path + "/" + child.Name, wanted);
                if (found != null) return found;
            }
            return null;
        }
    }
}
