// The portal UI settings, and the system diagnostics settings .dat of the project.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Siemens.Engineering;
using Siemens.Engineering.HW.Systemdiagnostics.Settings;
using Siemens.Engineering.SW;
using Siemens.Engineering.Settings;

namespace Tia.Core
{
    public static class PortalSettings
    {
        public static object List(TiaSession session, string like)
        {
            var items = new List<object>();
            // Every top-level settings folder is walked recursively. like filters by a
            // case-insensitive substring of the full "Folder/Sub/Setting" path, and null keeps
            // every setting.
            foreach (TiaPortalSettingsFolder f in session.Portal.SettingsFolders) Collect(f, f.Name, like, items);
            return new Dictionary<string, object> { { "count", items.Count }, { "settings", items } };
        }

        // Settings take the native type (bool, CultureInfo) — a string would not pass.
        public static object Set(TiaSession session, string path, string value, bool apply)
        {
            // Find throws on a malformed path or on a missing folder or setting, so setting is
            // never null below.
            TiaPortalSetting setting = Find(session.Portal, path);
            // The runtime type of the current value decides how the string is converted, and it is
            // reported as typeProvenFrom.
            object current = setting.Value;
            // A CultureInfo value needs a culture name such as "en-US", and GetCultureInfo throws
            // for unknown names; other values go through Hardware.Coerce with the current value as
            // the type reference.
            object coerced = current is System.Globalization.CultureInfo
                ? System.Globalization.CultureInfo.GetCultureInfo(value)
                : Hardware.Coerce(value, current);
            var plan = new Dictionary<string, object> {
                { "name", path }, { "from", current == null ? null : current.ToString() },
                { "to", coerced == null ? null : coerced.ToString() },
                { "typeProvenFrom", current == null ? null : current.GetType().Name },
                { "action", object.Equals(coerced, current) ? "none (already set)" : "set" }, { "applied", apply }
            };
            // The write happens only when applying and when the converted value differs, so
            // repeating a command changes nothing; the plan is returned either way.
            if (apply && !object.Equals(coerced, current)) setting.Value = coerced;
            return plan;
        }

        public static object ExportSysDiag(TiaSession session, PlcSoftware plc, string file, string outDir)
        {
            // The name is defaulted; a relative file goes under outDir, or under the current
            // directory when outDir is null, and DatFile then enforces the .dat suffix.
            if (string.IsNullOrWhiteSpace(file)) file = "sysdiag-settings.dat";
            string full = DatFile(Path.IsPathRooted(file) ? file : Path.Combine(outDir ?? ".", file));
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            // Deleting any older file first gives meaning to the existence check after the export:
            // a file present afterwards was written by this export.
            if (File.Exists(full)) File.Delete(full);
            string host;
            // SysDiag also reports, through host, which level supplied the provider.
            SystemdiagnosticsSettingsExportImportResult r = SysDiag(session, plc, out host).Export(new FileInfo(full));
            var result = new Dictionary<string, object> {
                { "host", host }, { "file", full }, { "state", r == null ? null : r.State.ToString() }
            };
            // The returned state alone is not relied on; a missing file fails the command, with
            // that state in the message.
            if (!File.Exists(full)) throw new InvalidOperationException(
                "Export returned " + result["state"] + " but did not write " + full + ".");
            result["bytes"] = new FileInfo(full).Length;
            return result;
        }

        public static object ImportSysDiag(TiaSession session, PlcSoftware plc, string file, bool apply)
        {
            // The same .dat rule as the export applies, and a relative path resolves against the
            // current directory.
            string full = DatFile(file);
            if (!File.Exists(full)) throw new FileNotFoundException("File not found: " + full, full);
            string host;
            SystemdiagnosticsSettingsDataProvider provider = SysDiag(session, plc, out host);
            var plan = new Dictionary<string, object> { { "host", host }, { "file", full }, { "action", "override" }, { "applied", apply } };
            // Dry run: the plan, labelled override, is returned before anything is imported.
            if (!apply) return plan;
            SystemdiagnosticsSettingsExportImportResult r = provider.Import(new FileInfo(full));
            plan["state"] = r == null ? null : r.State.ToString();
            return plan;
        }

        /// <summary>
        /// Settings are filtered one by one, but subfolders are always descended, so a filter still
        /// finds settings in deep folders.
        /// </summary>
        private static void Collect(TiaPortalSettingsFolder folder, string path, string like, List<object> into)
        {
            foreach (TiaPortalSetting s in folder.Settings)
            {
                string p = path + "/" + s.Name;
                if (like != null && p.IndexOf(like, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // A setting whose value cannot be read shows its exception type name in
                // parentheses, and the listing goes on.
                object v; try { v = s.Value; } catch (Exception e) { v = "(" + e.GetType().Name + ")"; }
                into.Add(new Dictionary<string, object> { { "name", p },
                    { "value", v == null ? null : Convert.ToString(v) }, { "type", v == null ? null : v.GetType().Name } });
            }
            foreach (TiaPortalSettingsFolder sub in folder.Folders) Collect(sub, path + "/" + sub.Name, like, into);
        }

        private static TiaPortalSetting Find(TiaPortal portal, string path)
        {
            // Empty segments are dropped, so "/General//UserName/" reads as General/UserName.
            // Every segment but the last names a folder, and the last names the setting.
            string[] parts = (path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) throw new InvalidOperationException("--name must be Folder/Setting (e.g. General/UserName), got '" + path + "'.");
            TiaPortalSettingsFolderComposition folders = portal.SettingsFolders;
            TiaPortalSettingsFolder f = null;
            // The first folder is found among the portal's top-level folders, and each later one
            // among the previous folder's subfolders; at least two parts guarantee that f is set
            // after the loop.
            foreach (string p in parts.Take(parts.Length - 1))
            {
                f = folders.Find(p);
                if (f == null) throw new InvalidOperationException("Settings folder '" + p + "' not found in '" + path + "'. Available: " + string.Join(", ", folders.Select(x => x.Name)) + ".");
                folders = f.Folders;
            }
            // The setting is looked up only in the last folder reached.
            TiaPortalSetting s = f.Settings.Find(parts[parts.Length - 1]);
            if (s == null) throw new InvalidOperationException("Setting '" + parts[parts.Length - 1] + "' not found in '" + path + "'. Run tia list-portal-settings --like " + f.Name + ".");
            return s;
        }

        private static string DatFile(string file)
        {
            string full = Path.GetFullPath(file);
            // Relative paths resolve against the process's current directory, and the extension
            // test ignores case, so .DAT passes.
            if (!Path.GetExtension(full).Equals(".dat", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("--file must end in .dat (the provider refuses other suffixes).");
            return full;
        }

        private static SystemdiagnosticsSettingsDataProvider SysDiag(TiaSession session, PlcSoftware plc, out string host)
        {
            host = "project";
            // A session with no open project gives null here and gets the same error as a project
            // without the service.
            SystemdiagnosticsSettingsDataProvider p = session.Project?.GetService<SystemdiagnosticsSettingsDataProvider>();
            if (p == null) throw new InvalidOperationException("The project does not expose SystemdiagnosticsSettingsDataProvider.");
            return p;
        }
    }
}
