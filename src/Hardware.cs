using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;

namespace Tia.Core
{
    // Devices, their items and interfaces: the lookups every hardware verb starts from.
    public static class Hardware
    {
        /// <summary>The device by name, grouped ones included; throws InvalidOperationException when there is none.</summary>
        public static Device FindDevice(TiaSession session, string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new InvalidOperationException("--device is required: the device name, as list-net shows it.");
            var all = session.AllDevices();
            Device found = all.FirstOrDefault(d => d.Name == name);
            if (found != null) return found;
            throw ErrorText.NotFound("Device", name, all.Select(d => d.Name));
        }

        /// <summary>A device item by its path under the device ("PLC_1/X1"), or by its name when that is unique.</summary>
        public static DeviceItem FindItem(Device device, string itemName)
        {
            var all = Walk(device.DeviceItems, "").ToList();
            var hits = all.Where(i => string.Equals(i.Key, itemName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count == 0) hits = all.Where(i => i.Key.EndsWith("/" + itemName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count == 1) return hits[0].Value;
            if (hits.Count > 1)
                throw new InvalidOperationException("Item '" + itemName + "' is ambiguous on device '" + device.Name + "' (" + string.Join(", ", hits.Select(h => h.Key)) + "): pass the full path.");
            throw ErrorText.NotFoundAmong("Item", itemName, "Items of '" + device.Name + "'", all.Select(i => i.Key));
        }

        static IEnumerable<KeyValuePair<string, DeviceItem>> Walk(DeviceItemComposition items, string prefix)
        {
            foreach (DeviceItem item in items)
            {
                string path = prefix.Length == 0 ? item.Name : prefix + "/" + item.Name;
                yield return new KeyValuePair<string, DeviceItem>(path, item);
                foreach (var child in Walk(item.DeviceItems, path)) yield return child;
            }
        }

        /// <summary>An attribute's value, or null when the object has no such attribute or cannot read it.</summary>
        public static object TryGet(IEngineeringObject obj, string attribute)
        {
            try { return obj?.GetAttribute(attribute); }
            catch (Exception) { return null; }
        }

        /// <summary>The text as a value of the current value's type (bool, number, enum by name or number); the text as is when there is no current value.</summary>
        public static object Coerce(string text, object current)
        {
            if (current == null || current is string) return text;
            Type type = current.GetType();
            try
            {
                if (type.IsEnum)
                {
                    if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n)) return Enum.ToObject(type, n);
                    return Enum.Parse(type, text, true);
                }
                if (type == typeof(bool))
                {
                    switch ((text ?? "").Trim().ToLowerInvariant())
                    {
                        case "true": case "on": case "1": case "yes": return true;
                        case "false": case "off": case "0": case "no": return false;
                    }
                    throw new FormatException();
                }
                if (type == typeof(TimeSpan)) return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException || ex is InvalidCastException)
            {
                string values = type.IsEnum ? " (one of: " + string.Join(", ", Enum.GetNames(type)) + ")" : "";
                throw new ArgumentException("'" + text + "' is not a " + type.Name + values + ".");
            }
        }

        /// <summary>The name of the device that holds the PLC software.</summary>
        public static string OwnerDevice(PlcSoftware plc)
        {
            for (IEngineeringObject at = plc?.Parent; at != null; at = at.Parent)
                if (at is Device device) return device.Name;
            return null;
        }

        /// <summary>The network interfaces under the items, keyed by their path ("PLC_1/X1", no leading "/").</summary>
        public static void CollectInterfaces(DeviceItemComposition items, string prefix, List<KeyValuePair<string, NetworkInterface>> into)
        {
            foreach (var item in Walk(items, prefix))
            {
                var feature = item.Value.GetService<NetworkInterface>();
                if (feature != null) into.Add(new KeyValuePair<string, NetworkInterface>(item.Key, feature));
            }
        }

        /// <summary>Whether --item names the interface: its whole path, or a suffix after a "/", in any case.</summary>
        public static bool InterfaceMatches(KeyValuePair<string, NetworkInterface> entry, string itemName)
        {
            return itemName == null || entry.Key.Equals(itemName, StringComparison.OrdinalIgnoreCase)
                || entry.Key.EndsWith("/" + itemName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>list-net: every node of every network interface, with its address, PROFINET name and subnet.
        /// The interface is named with its device ("S1/PLC_1/X1"), so each interface of the project is told apart.</summary>
        public static object ListNet(TiaSession session, string deviceName)
        {
            var devices = deviceName != null ? new List<Device> { FindDevice(session, deviceName) } : session.AllDevices();
            var nodes = new List<Dictionary<string, object>>();
            foreach (Device device in devices)
            {
                var interfaces = new List<KeyValuePair<string, NetworkInterface>>();
                CollectInterfaces(device.DeviceItems, "", interfaces);
                foreach (var entry in interfaces)
                    foreach (Node node in entry.Value.Nodes)
                        nodes.Add(new Dictionary<string, object>
                        {
                            { "device", device.Name },
                            { "interface", device.Name + "/" + entry.Key },
                            { "node", node.Name },
                            { "address", TryGet(node, "Address") },
                            { "pnName", TryGet(node, "PnDeviceName") },
                            { "subnet", node.ConnectedSubnet?.Name },
                        });
            }
            return new Dictionary<string, object> { { "count", nodes.Count }, { "nodes", nodes } };
        }
    }
}
