/*
 * Scans every PC interface in the connection configuration of a station upload provider and
 * matches each device that answers against the project's network nodes. Run finds the provider and
 * the node list, walks each mode and PC interface (optionally filtered), times each
 * GetAccessibleDevices call and turns each answering device into a row through Row. NotAnswering
 * then lists the addressed nodes that no row matched. An interface that throws records its error
 * and the scan goes on to the next one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Siemens.Engineering.Connection;

namespace Tia.Core
{
    // scan-pc-interfaces. Scans the PC interfaces through the station configuration the Portal
    // already holds.
    public static class NetScan
    {
        public static object Run(TiaSession session, string pcInterfaceLike)
        {
            // Set by UploadProvider to where the provider was found, and returned as providerOn.
            string onDevice;
            var provider = Online.UploadProvider(session, out onDevice);
            if (provider == null)
                throw new InvalidOperationException("No StationUploadProvider on the project nor " +
                    "on any device of it: this Openness installation exposes no connection " +
                    "configuration to scan with.");

            // The cast assumes ListNet returns a dictionary whose "nodes" entry is a list of
            // dictionaries; any other shape throws InvalidCastException.
            var nodes = (List<Dictionary<string, object>>)((Dictionary<string, object>)
                Hardware.ListNet(session, null))["nodes"];
            var interfaces = new List<object>();
            var devices = new List<Dictionary<string, object>>();
            foreach (ConfigurationMode mode in provider.Configuration.Modes)
            foreach (ConfigurationPcInterface pci in mode.PcInterfaces)
            {
                // A null filter keeps every interface; otherwise any case-insensitive substring of
                // the name keeps it, e.g. "intel" keeps "Intel Ethernet".
                if (pcInterfaceLike != null &&
                    pci.Name.IndexOf(pcInterfaceLike, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                var iface = new Dictionary<string, object> { { "mode", mode.Name }, { "pcInterface", pci.Name } };
                var watch = Stopwatch.StartNew();
                try
                {
                    var accessible = pci.GetAccessibleDevices();
                    iface["answered"] = accessible.Count;
                    foreach (ConfigurationAccessibleDevice device in accessible)
                        devices.Add(Row(pci.Name, device.Name, device.Address, device.MACAddress,
                            Convert.ToString(device.DeviceSeries), nodes));
                }
                catch (Exception ex)
                {
                    // The inner exception's message is preferred so a wrapped failure reports its
                    // cause; such an interface has "error" and "ms" but no "answered".
                    iface["error"] = (ex.InnerException ?? ex).Message;
                }
                iface["ms"] = watch.ElapsedMilliseconds;
                interfaces.Add(iface);
            }
            // Also thrown when the provider has no PC interface at all; with a null filter the
            // message then quotes an empty name.
            if (interfaces.Count == 0)
                throw new ArgumentException("No PC interface matches '" + pcInterfaceLike +
                    "'. list-online-targets lists the names.");

            var result = new Dictionary<string, object>
            {
                { "providerOn", onDevice },
                { "interfaces", interfaces },
                { "devices", devices },
                { "notAnswering", NotAnswering(nodes, devices) },
            };
            // The unboxing cast works because ElapsedMilliseconds is a long; interfaces that
            // failed have no "answered" key, so a fast error never adds the note.
            if (interfaces.Cast<Dictionary<string, object>>().Any(i => i.ContainsKey("answered") &&
                (long)i["ms"] < 1000))
                result["note"] = "An interface answered in under 1 s: that is the list the Portal " +
                    "built on its first scan in this process (~6.5 s), returned as is — devices gone " +
                    "since still show, new ones do not. Restart the Portal to rescan (LIMITES, F103).";
            return result;
        }

        // One answering device against the project's interfaces: by address (the MAC is not
        // the match), else by the PROFINET name.
        public static Dictionary<string, object> Row(string pcInterface, string name, string address,
            string mac, string series, List<Dictionary<string, object>> nodes)
        {
            var row = new Dictionary<string, object>
            {
                { "pcInterface", pcInterface }, { "name", name }, { "address", address },
                { "mac", mac }, { "series", series },
            };
            // Compares a node's field f with the device address when f is "address", else with the
            // device name; an empty or missing-value node field never matches. Each node must
            // contain the key f or the indexer throws.
            Func<Dictionary<string, object>, string, bool> same = (n, f) =>
                !string.IsNullOrEmpty(Convert.ToString(n[f])) &&
                string.Equals(Convert.ToString(n[f]), f == "address" ? address : name,
                    StringComparison.OrdinalIgnoreCase);
            var byAddress = nodes.FirstOrDefault(n => same(n, "address"));
            var byName = nodes.FirstOrDefault(n => same(n, "pnName"));
            var project = byAddress ?? byName;
            if (project == null) { row["project"] = null; return row; }
            row["project"] = project["interface"];
            // If both lookups find the same node the label is "address+pnName"; if they find
            // different nodes, the address match wins and the label is "address".
            row["matchedBy"] = byAddress != null && byAddress == byName ? "address+pnName"
                             : byAddress != null ? "address" : "pnName";
            // Only name matches carry projectAddress, so the configured address can be compared
            // with the one the device gave.
            if (byAddress == null) row["projectAddress"] = project["address"];
            return row;
        }

        public static List<object> NotAnswering(List<Dictionary<string, object>> nodes,
            List<Dictionary<string, object>> devices)
        {
            var seen = new HashSet<string>(devices.Where(d => d["project"] != null).Select(d => (string)d["project"]));
            // Nodes without an address are skipped; each remaining unmatched node appears as its
            // interface and address joined by a space.
            return nodes.Where(n => !string.IsNullOrEmpty(Convert.ToString(n["address"])) && !seen.Contains((string)n["interface"]))
                .Select(n => (object)(n["interface"] + " " + n["address"])).ToList();
        }
    }
}
