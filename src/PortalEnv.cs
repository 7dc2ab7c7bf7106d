// What is installed here. Read without attaching, so it does not cost the
// single Openness session.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Siemens.Engineering;

namespace Tia.Core
{
    public static class PortalEnv
    {
        /// <summary>
        /// Lists the running portal processes through TiaPortal.GetProcesses without attaching to
        /// them, then adds the setup units read from disk. full lifts the 15-entry cap on those
        /// units.
        /// </summary>
        public static object Run(bool full = false)
        {
            var portals = new List<object>();
            foreach (TiaPortalProcess p in TiaPortal.GetProcesses())
            {
                var item = new Dictionary<string, object>();
                // Each process is read inside its own try, so one process that throws leaves the
                // others listed; the failed entry keeps whatever keys were filled before the
                // throw, plus an error.
                try
                {
                    item["pid"] = p.Id;
                    item["exe"] = p.Path?.FullName;
                    item["project"] = p.ProjectPath?.Name;
                    item["projectPath"] = p.ProjectPath?.FullName;
                    item["mode"] = p.Mode.ToString();                 // WithUserInterface / WithoutUserInterface
                    // The "s" format gives a sortable, culture-independent yyyy-MM-ddTHH:mm:ss
                    // timestamp.
                    item["acquired"] = p.AcquisitionTime.ToString("s");
                    item["attachedSessions"] = Sessions(p);
                    item["software"] = Software(p);
                }
                catch (Exception e)
                { item["error"] = (e.InnerException ?? e).Message; }
                portals.Add(item);
            }
            return new Dictionary<string, object> {
                { "portals", portals }, { "count", portals.Count }, { "setup", Setup(full) },
                { "note", portals.Count == 0
                    ? "No TIA Portal running. `tia -v` shows the Openness installation with no portal open."
                    : "Read without attach: it does not cost the single Openness session." }
            };
        }

        private static List<object> Sessions(TiaPortalProcess proc)
        {
            var list = new List<object>();
            // One entry per attached session, with the id, version and access level turned into
            // strings.
            foreach (TiaPortalSession s in proc.AttachedSessions) list.Add(new Dictionary<string, object> {
                { "id", s.Id.ToString() }, { "processId", s.ProcessId },
                { "processPath", s.ProcessPath?.FullName }, { "version", s.Version?.ToString() },
                { "accessLevel", s.AccessLevel.ToString() }, { "trusted", s.TrustAuthority },
                { "attachTime", s.AttachTime.ToString("s") }, { "active", s.IsActive }
            });
            return list;
        }

        private static List<object> Software(TiaPortalProcess proc)
        {
            var list = new List<object>();
            foreach (TiaPortalProduct p in proc.InstalledSoftware)
            {
                var opts = new List<string>();
                // Each option is flattened to "name version" text.
                foreach (TiaPortalProduct o in p.Options) opts.Add(o.Name + " " + o.Version);
                list.Add(new Dictionary<string, object> { { "name", p.Name }, { "version", p.Version }, { "options", opts } });
            }
            return list;
        }

        // InstallDate comes from the Windows uninstall record of the product.
        private static Dictionary<string, object> Setup(bool full)
        {
            // Setup inventories come from the machine-wide application data folder, so they can be
            // read with no portal running.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                      @"Siemens\Automation\Logfiles\Setup");
            // File names are sorted ordinally and the last one is used; null means that the folder
            // is missing or holds no inventory.
            string inv = Directory.Exists(dir)
                ? Directory.GetFiles(dir, "Inventory_*.xml").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).LastOrDefault()
                : null;
            var result = new Dictionary<string, object> { { "inventory", inv } };
            // A missing inventory becomes a warning rather than an error, so the rest of the
            // environment report is still returned.
            if (inv == null) { result["warning"] = "No Setup Inventory_*.xml in " + dir + "."; return result; }
            // An unreadable file or malformed XML is also turned into a warning.
            try
            {
                var units = SetupUnits(XDocument.Load(inv), InstallDate);
                result["unitsTotal"] = units.Count;
                result["units"] = full ? units : units.Take(15).ToList();
            }
            catch (Exception e) { result["warning"] = "Inventory unreadable: " + e.Message; }
            return result;
        }

        /// <summary>
        /// Elements are looked up in the root's own namespace, so inventories with or without a
        /// default namespace both work. Each unit becomes "Name Release Date" with empty parts
        /// dropped. Dates in yyyy-MM-dd sort ordinally in time order, so the newest installs come
        /// first, units without a date come last, and ties go by name. Setup passes InstallDate as
        /// the date lookup.
        /// </summary>
        internal static List<string> SetupUnits(XDocument inventory, Func<string, string> installDate) =>
            inventory.Root.Elements(inventory.Root.Name.Namespace + "SetupUnit")
                .Select(u => new { Name = (string)u.Element(inventory.Root.Name.Namespace + "Name") ?? "",
                                   Release = (string)u.Element(inventory.Root.Name.Namespace + "Release"),
                                   Date = installDate((string)u.Element(inventory.Root.Name.Namespace + "ProductCode") ?? "") })
                .OrderByDescending(u => u.Date ?? "", StringComparer.Ordinal).ThenBy(u => u.Name, StringComparer.OrdinalIgnoreCase)
                .Select(u => string.Join(" ", new[] { u.Name, u.Release, u.Date }.Where(s => !string.IsNullOrEmpty(s))))
                .ToList();

        private static string InstallDate(string productCode)
        {
            // An empty product code, from a unit that has none, skips the registry.
            if (productCode.Length == 0) return null;
            // The 64-bit view is checked before the 32-bit one. The first value that parses as an
            // eight-digit yyyyMMdd wins and is returned as yyyy-MM-dd. A missing key leaves k
            // null, and that, like a missing or non-string value, fails the parse and moves on to
            // the next view.
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey k = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + productCode))
                    if (DateTime.TryParseExact(k?.GetValue("InstallDate") as string, "yyyyMMdd",
                                               System.Globalization.CultureInfo.InvariantCulture,
                                               System.Globalization.DateTimeStyles.None, out DateTime d))
                        return d.ToString("yyyy-MM-dd");
            // Neither registry view held a readable date.
            return null;
        }
    }
}
