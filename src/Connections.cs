/*
 * Lists, creates and deletes communication connections by walking each selected device's hardware
 * tree for items that own connections and items that carry network nodes. List and Delete both use
 * Owners, which is Pick followed by a recursive CollectOwners, and turn each connection into a
 * dictionary through Row and Typed. Add checks the kind, both device names, both connection owners
 * and a shared subnet before it writes anything, so a failing check leaves the project unchanged.
 * The only shared state is the two read-only sets Kinds and InRow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Siemens.Engineering;
using Siemens.Engineering.CustomIdentity;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.CommunicationConnections;
using Siemens.Engineering.HW.Features;

namespace Tia.Core
{
    // Communication connections of the open project: list them per device, add one
    // between two devices that share a subnet, and delete one by its local name.
    // add and delete only report what they would do unless apply is set.
    public static class Connections
    {
        /// <summary>
        /// The values NormKind accepts, in the order its error message lists them; Create gives
        /// every entry except "hmi" its own case, and "hmi" falls to the default.
        /// </summary>
        private static readonly string[] Kinds = { "s7", "tcp", "isoontcp", "iso", "ptp", "udp", "fdl", "hmi" };

        // Attributes that Row already reports as its own columns.
        private static readonly HashSet<string> InRow = new HashSet<string> { "ConnectionType", "IsValid", "LocalConnectionName",
            "LocalInterface", "LocalSubnetName", "LocalTarget", "PartnerInterface", "PartnerSubnetName", "PartnerTarget" };

        /// <summary>
        /// An empty or null deviceName reports every device; a name that matches an inner item
        /// selects that item's whole device.
        /// </summary>
        public static object List(TiaSession session, string deviceName)
        {
            var rows = new List<object>();
            // A device with both a CPU and a CP contributes both connection lists, and every row
            // is tagged with the device name.
            foreach (var owner in Owners(session, deviceName))
                foreach (var c in owner.Value.Connections) rows.Add(Row(owner.Key, c));
            return new Dictionary<string, object>
            {
                { "device", string.IsNullOrEmpty(deviceName) ? "(all)" : deviceName },
                { "count", rows.Count },
                { "connections", rows },
            };
        }

        public static object Add(TiaSession session, string kind, string name, string deviceName,
                                 string partnerName, string subnetName, bool apply)
        {
            // Normalising first makes a bad kind fail before any lookup; for example "ISO-on-TCP"
            // becomes "isoontcp".
            kind = NormKind(kind);
            if (string.IsNullOrWhiteSpace(deviceName))
                throw new InvalidOperationException("--device is required.");
            if (string.IsNullOrWhiteSpace(partnerName))
                throw new InvalidOperationException("--partner is required.");
            var local = Terminator(session, deviceName);                   // owner of the connection
            // Terminator returns a default pair with a null Value when no item owns connections;
            // an unknown name has already thrown inside Pick.
            if (local.Value == null)
                throw new InvalidOperationException("Device '" + deviceName + "' does not expose CommunicationManagement — only a CPU/CP configures a connection.");
            // The partner is resolved by the same rule as the local end, but only its DeviceItem
            // is passed on to Create.
            var partner = PartnerItem(session, partnerName);
            if (partner == null)
                throw new InvalidOperationException("Partner '" + partnerName + "' does not expose CommunicationManagement — a connection joins two items that configure it.");
            // Device takes the first device that Pick returns, so the node pair comes from that
            // device on each side.
            var nodes = SharedNodes(Device(session, deviceName), Device(session, partnerName), subnetName);
            Node localNode = nodes.Key, partnerNode = nodes.Value;

            // The row is built before any change, so a dry run and an applied run report the same
            // fields.
            var row = new Dictionary<string, object>
            {
                { "device", local.Key }, { "partner", partnerName }, { "kind", kind },
                { "name", string.IsNullOrEmpty(name) ? "(Portal default)" : name },
                { "localItem", local.Value.OwnedBy.Name }, { "partnerItem", partner == null ? null : partner.Name },
                { "localNode", Where(localNode) }, { "partnerNode", Where(partnerNode) },
                { "applied", apply },
            };
            // A dry run returns here without touching the project.
            if (!apply) return row;

            var made = Create(local.Value.Connections, kind, localNode, partner, partnerNode);
            // The name is written only after the connection exists and only when one was given;
            // otherwise the generated name stays.
            if (!string.IsNullOrEmpty(name)) made.SetAttribute("LocalConnectionName", name);
            // The row is read again from the created connection, so it shows the values the Portal
            // assigned.
            row["connection"] = Row(local.Key, made);
            return row;
        }

        public static object Delete(TiaSession session, string name, string deviceName, bool apply)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException("--name is required.");
            // The first case-insensitive name match, in owner order, is the only connection
            // reported or deleted, even if several share the name.
            foreach (var owner in Owners(session, deviceName))
                foreach (var c in owner.Value.Connections.ToList())
                    if (string.Equals(NameOf(c), name, StringComparison.OrdinalIgnoreCase))
                    {
                        // The row captures the connection's state before Delete runs.
                        var row = new Dictionary<string, object>
                        { { "device", owner.Key }, { "connection", Row(owner.Key, c) }, { "applied", apply } };
                        if (apply) c.Delete();
                        return row;
                    }
            throw new InvalidOperationException("No connection named '" + name + "'" + (string.IsNullOrEmpty(deviceName) ? " in the project." : " in '" + deviceName + "'."));
        }

        // ---- internals -------------------------------------------------

        // Every device item that exposes CommunicationManagement (a CPU, a CP), at any
        // nesting depth of the hardware tree.
        private static List<KeyValuePair<string, CommunicationManagement>> Owners(TiaSession session, string deviceName)
        {
            var list = new List<KeyValuePair<string, CommunicationManagement>>();
            // Owners are gathered per device and keyed by that device's name, not by the owning
            // item's name.
            foreach (var d in Pick(session, deviceName)) CollectOwners(d.DeviceItems, d.Name, list);
            return list;
        }

        private static void CollectOwners(DeviceItemComposition items, string deviceName,
                                          List<KeyValuePair<string, CommunicationManagement>> into)
        {
            foreach (var item in items)
            {
                // An item that owns connections is added and its children are still searched, so
                // nested owners appear after their parent.
                var cm = item.GetService<CommunicationManagement>();
                if (cm != null) into.Add(new KeyValuePair<string, CommunicationManagement>(deviceName, cm));
                CollectOwners(item.DeviceItems, deviceName, into);
            }
        }

        private static List<Device> Pick(TiaSession session, string name)
        {
            var all = session.AllDevices();
            // With no name, every device is returned without a lookup.
            if (string.IsNullOrEmpty(name)) return all;
            // A device matches on its own name or on any item name at any depth. For example, an
            // item named "PLC_1" inside device "Station_A" selects all of Station_A.
            var hit = all.Where(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)
                                  || HasItem(d.DeviceItems, name)).ToList();
            if (hit.Count == 0) throw new InvalidOperationException("Device '" + name + "' does not exist in the project.");
            return hit; // a module/sub-item name matches its device's owner set below
        }

        private static bool HasItem(DeviceItemComposition items, string name)
        {
            // A depth-first search that stops at the first item whose name matches.
            foreach (var item in items)
                if (string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase) || HasItem(item.DeviceItems, name)) return true;
            return false;
        }

        // The first device matching the name (device or item name); its nodes are what
        // the connection is wired over.
        private static Device Device(TiaSession session, string name) { return Pick(session, name)[0]; }

        // The pair each end of a connection is wired over: one node on each device,
        // both connected to the same subnet (optionally the named one).
        private static KeyValuePair<Node, Node> SharedNodes(Device local, Device partner, string subnetName)
        {
            var localNodes = NodesOf(local);            // throws if a device has none — nothing to wire over
            var partnerNodes = NodesOf(partner);
            // Local nodes are tried in order against every partner node, so with local nodes on
            // PN/IE_1 and PN/IE_2 and a partner node on PN/IE_2, the second local node is chosen.
            // Nodes without a subnet never pair.
            foreach (var l in localNodes)
                foreach (var p in partnerNodes)
                    if (l.ConnectedSubnet != null && p.ConnectedSubnet != null
                        && string.Equals(l.ConnectedSubnet.Name, p.ConnectedSubnet.Name, StringComparison.Ordinal)
                        && (string.IsNullOrEmpty(subnetName) || string.Equals(l.ConnectedSubnet.Name, subnetName, StringComparison.OrdinalIgnoreCase)))
                        return new KeyValuePair<Node, Node>(l, p);
            // The message lists both sides' subnet names, for example "(PN/IE_1 × PN/IE_2)".
            throw new InvalidOperationException("'" + local.Name + "' and '" + partner.Name + "' have no subnet in common"
                                                + (string.IsNullOrEmpty(subnetName) ? "" : " named '" + subnetName + "'")
                                                + " (" + Subnets(localNodes) + " × " + Subnets(partnerNodes) + ")"
                                                + " — attach both to the same network first (connect-subnet).");
        }

        // Every node a device owns, at any depth of its hardware tree. A node lives
        // under a NetworkInterface feature, and one feature can hold several nodes.
        private static List<Node> NodesOf(Device device)
        {
            var nodes = new List<Node>();
            CollectNodes(device.DeviceItems, nodes);
            if (nodes.Count == 0)
                throw new InvalidOperationException("Device '" + device.Name + "' has no network node — a connection joins nodes, not devices.");
            return nodes;
        }

        private static void CollectNodes(DeviceItemComposition items, List<Node> into)
        {
            foreach (var item in items)
            {
                var ni = item.GetService<NetworkInterface>();
                // One interface can add several nodes, in the order the interface lists them.
                if (ni != null) foreach (var node in ni.Nodes) into.Add(node);
                CollectNodes(item.DeviceItems, into);
            }
        }

        private static string Subnets(List<Node> nodes)
        {
            // Duplicate subnet names collapse to one, unattached nodes show a placeholder, and an
            // empty list yields "(none)".
            var names = nodes.Select(n => n.ConnectedSubnet == null ? "(unattached)" : n.ConnectedSubnet.Name).Distinct().ToArray();
            return names.Length == 0 ? "(none)" : string.Join("/", names);
        }

        private static DeviceItem PartnerItem(TiaSession session, string partnerName)
        {
            // Returns null when the partner has no owning item, which Add reports as an error.
            var cm = Terminator(session, partnerName).Value;
            return cm == null ? null : cm.OwnedBy;
        }

        // The owner that terminates the connection: a controller if the device has one,
        // otherwise the first item exposing CommunicationManagement.
        private static KeyValuePair<string, CommunicationManagement> Terminator(TiaSession session, string deviceName)
        {
            var owners = Owners(session, deviceName);
            // The first owner whose item exposes SoftwareContainer wins; otherwise the first owner
            // in depth-first order is used, and an empty list gives a default pair with a null key
            // and value.
            foreach (var o in owners) if (o.Value.OwnedBy.GetService<SoftwareContainer>() != null) return o; // a controller
            return owners.FirstOrDefault();
        }

        private static string Where(Node node)
        {
            // Formats as node@subnet, for example "X1@PN/IE_1".
            return node.Name + "@" + (node.ConnectedSubnet == null ? "(unattached)" : node.ConnectedSubnet.Name);
        }

        // Creates the connection of the given kind; anything not listed is an HMI connection.
        private static Connection Create(ConnectionComposition comp, string kind, Node local,
                                         DeviceItem partnerItem, Node partner)
        {
            // The kind is already normalised by NormKind, so each string is one of Kinds.
            switch (kind)
            {
                case "s7":     return comp.Create<S7Connection>(local, partnerItem, partner);
                case "tcp":    return comp.Create<TcpConnection>(local, partnerItem, partner);
                case "isoontcp": return comp.Create<IsoOnTcpConnection>(local, partnerItem, partner);
                case "iso":    return comp.Create<IsoConnection>(local, partnerItem, partner);
                case "ptp":    return comp.Create<PtpConnection>(local, partnerItem, partner);
                case "udp":    return comp.Create<UdpConnection>(local, partnerItem, partner);
                case "fdl":    return comp.Create<FdlConnection>(local, partnerItem, partner);
                default:       return comp.Create<HmiConnection>(local, partnerItem, partner);
            }
        }

        private static string NormKind(string kind)
        {
            // Null becomes empty, and only surrounding spaces and hyphens are removed, so
            // "iso_on_tcp" still fails.
            var k = (kind ?? "").Trim().ToLowerInvariant().Replace("-", "");
            if (!Kinds.Contains(k))
                throw new InvalidOperationException("--kind must be one of: " + string.Join(", ", Kinds) + ".");
            return k;
        }

        // The connection's own name, LocalConnectionName; null if it cannot be read.
        private static string NameOf(Connection c)
        {
            // Any exception from the read or the cast yields null.
            try { return (string)c.GetAttribute("LocalConnectionName"); }
            catch { return null; }
        }

        private static object Row(string deviceName, Connection c)
        {
            // Targets and interfaces are reported by name.
            return new Dictionary<string, object>
            {
                { "device", deviceName }, { "name", NameOf(c) }, { "kind", c.ConnectionType.ToString() },
                { "valid", c.IsValid },
                { "localInterface", c.LocalInterface == null ? null : c.LocalInterface.Name },
                { "localSubnet", c.LocalSubnetName }, { "localTarget", c.LocalTarget == null ? null : c.LocalTarget.Name },
                { "partnerInterface", c.PartnerInterface == null ? null : c.PartnerInterface.Name },
                { "partnerSubnet", c.PartnerSubnetName }, { "partnerTarget", c.PartnerTarget == null ? null : c.PartnerTarget.Name },
                { "attributes", Typed(c) },
            };
        }

        private static Dictionary<string, object> Typed(Connection c)
        {
            // Every further attribute; object-valued ones and those already in the row
            // are left out, enum values are reported as text.
            var row = new Dictionary<string, object>();
            // Every attribute the connection describes is read through Hardware.TryGet, and a
            // repeated name overwrites the earlier value.
            foreach (var info in c.GetAttributeInfos())
            {
                var value = Hardware.TryGet(c, info.Name);
                // Engineering objects and names already in Row's columns are skipped.
                if (value is IEngineeringObject || InRow.Contains(info.Name)) continue;
                row[info.Name] = value is Enum ? value.ToString() : value;
            }
            return row;
        }
    }
}
