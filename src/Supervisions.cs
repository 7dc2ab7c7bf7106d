using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Supervision;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.TechnologyObjects;

namespace Tia.Core
{
    /// <summary>
    /// Supervision messages (ProDiag). TIA attaches a supervision to a function block, and the commands here read,
    /// export and import them.
    ///
    /// - list-supervisions: read-only. Returns each function block with supervisions, its folder and the attributes
    ///   of every supervision.
    /// - export/import supervisions: the supervision message set as an xlsx file, through the supervision provider.
    /// - export/import settings: the supervision settings as a dat file, through the supervision settings provider.
    /// </summary>
    public static class Supervisions
    {
        /// <summary>Read-only. Every supervision in the PLC's blocks, recursing into folders.</summary>
        public static object List(PlcSoftware plc, string like)
        {
            // Rows are added depth-first: a group's own blocks come before those of its
            // subfolders.
            var buckets = new List<Dictionary<string, object>>();
            Collect(plc.BlockGroup, "", like, buckets);

            var total = 0;
            // Each row's count is a boxed int. A row that carries an error counts only the
            // supervisions read before the failure.
            foreach (var b in buckets) total += (int)b["count"];

            var res = new Dictionary<string, object>();
            res["plc"] = plc.Name;
            // Only blocks that produced a row are counted, so blocks without supervisions or
            // errors are not included here.
            res["blocks"] = buckets.Count;
            res["count"] = total;
            res["supervisions"] = buckets;
            return res;
        }

        /// <summary>
        /// Export the supervision message set to an xlsx file, or the supervision settings to a dat file.
        /// The path is exact and must carry the extension of its kind.
        /// </summary>
        public static object Export(PlcSoftware plc, string kind, string file, string outDir)
        {
            kind = Norm(kind);
            // ResolveOut deletes any file already at the path, so the existence check after the
            // export tells whether this call wrote it.
            var path = ResolveOut(file, outDir, plc.Name, kind);

            var res = new Dictionary<string, object>();
            res["plc"] = plc.Name;
            res["kind"] = kind;
            res["file"] = path;

            if (kind == "settings")
            {
                var r = Settings(plc).Export(new FileInfo(path));
                Report(res, r);
            }
            else
            {
                var r = Provider(plc).ExportSupervisionsToXlsx(new FileInfo(path));
                Report(res, r);
            }

            // A reported state alone is not trusted. The export must also have left a file on
            // disk.
            if (!File.Exists(path))
                throw new InvalidOperationException("Export returned with no error, but did not write " + path + ".");
            res["bytes"] = new FileInfo(path).Length;
            return res;
        }

        /// <summary>
        /// Import an xlsx message set or a dat settings file. Supervisions are imported with the override option.
        /// </summary>
        public static object Import(PlcSoftware plc, string kind, string file, bool apply)
        {
            kind = Norm(kind);
            // The path and extension are checked before the dry-run return, so a missing or
            // misnamed file fails the same way whether or not --apply is given.
            var path = ExistingFile(file, kind);

            var res = new Dictionary<string, object>();
            res["plc"] = plc.Name;
            res["kind"] = kind;
            res["file"] = path;
            res["action"] = "override";
            res["applied"] = apply;
            // A dry run never touches the providers, so a PLC without the supervision services
            // only fails once applied.
            if (!apply) return res;

            if (kind == "settings")
            {
                var r = Settings(plc).Import(new FileInfo(path));
                Report(res, r);
            }
            else
            {
                var r = Provider(plc).ImportSupervisionsFromXlsx(
                    new FileInfo(path), ImportOptions.Override);
                Report(res, r);
            }
            return res;
        }

        // --- reading --------------------------------------------------------------

        static void Collect(PlcBlockGroup group, string folder, string like, List<Dictionary<string, object>> into)
        {
            foreach (PlcBlock block in group.Blocks)
            {
                // Supervisions are read from function blocks only.
                var fb = block as FB;
                if (fb == null) continue;
                // An empty or null filter keeps every function block. Otherwise the filter is a
                // case-insensitive substring of the block name.
                if (!string.IsNullOrEmpty(like) &&
                    fb.Name.IndexOf(like, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                var items = new List<object>();
                string error = null;
                try
                {
                    foreach (Supervision s in fb.Supervisions)
                        items.Add(Attributes(s));
                }
                catch (Exception ex)
                {
                    // A failing block is reported on its own row instead of aborting the whole listing.
                    error = ex.GetType().Name + ": " + ex.Message;
                }

                // A block with no supervisions and no error gets no row.
                if (items.Count == 0 && error == null) continue;

                var row = new Dictionary<string, object>();
                row["block"] = fb.Name;
                row["folder"] = folder;
                row["count"] = items.Count;
                row["items"] = items;
                if (error != null) row["error"] = error;
                into.Add(row);
            }
            foreach (PlcBlockUserGroup sub in group.Groups)
                Collect(sub, folder.Length == 0 ? sub.Name : folder + "/" + sub.Name, like, into);
        }

        static void Report(Dictionary<string, object> into, SupervisionXlsxResult r)
        {
            // With a null result the state and log keys are left out of the report rather than set
            // to null.
            if (r == null) return;
            into["state"] = r.State.ToString();
            into["logFile"] = r.LogFilePath == null ? null : r.LogFilePath.ToString();
        }

        static void Report(Dictionary<string, object> into, SupervisionSettingsExportImportResult r)
        {
            if (r == null) return;
            into["state"] = r.State.ToString();
            into["errorCount"] = r.ErrorCount;
            into["warningCount"] = r.WarningCount;
            var messages = new List<object>();
            foreach (SupervisionSettingsExportImportResultMessage m in r.Messages)
                messages.Add(m.Message);
            into["messages"] = messages;
        }

        /// <summary>
        /// Attributes one at a time so a single unavailable member does not take the listing down.
        /// </summary>
        static Dictionary<string, object> Attributes(Supervision s)
        {
            var d = new Dictionary<string, object>();
            foreach (EngineeringAttributeInfo a in ((IEngineeringObject)s).GetAttributeInfos())
            {
                // Convert.ToString turns a null attribute value into an empty string.
                try { d[a.Name] = Convert.ToString(((IEngineeringObject)s).GetAttribute(a.Name)); }
                catch (Exception ex) { d[a.Name] = "(" + ex.GetType().Name + ")"; }
            }
            return d;
        }

        // --- reading / writing hardware-independent plumbing -----------------------

        /// <summary>
        /// The supervision service of the PLC software, taken through PlcSoftware.GetService.
        /// </summary>
        static SupervisionProvider Provider(PlcSoftware plc)
        {
            var p = plc.GetService<SupervisionProvider>();
            if (p == null)
                throw new InvalidOperationException("PLC with no supervision service (SupervisionProvider) — it takes a CPU with ProDiag.");
            return p;
        }

        static SupervisionSettingsProvider Settings(PlcSoftware plc)
        {
            var p = plc.GetService<SupervisionSettingsProvider>();
            if (p == null)
                throw new InvalidOperationException("PLC with no supervision settings service (SupervisionSettingsProvider).");
            return p;
        }

        static string Norm(string kind)
        {
            // A null or blank kind means supervisions. Matching ignores case and surrounding
            // spaces.
            kind = (kind ?? String.Empty).Trim().ToLowerInvariant();
            if (kind.Length == 0) return "supervisions";
            if (kind == "supervisions" || kind == "settings") return kind;
            throw new InvalidOperationException("invalid --kind '" + kind + "': supervisions (xlsx) | settings (dat).");
        }

        static string Ext(string kind) { return kind == "settings" ? ".dat" : ".xlsx"; }

        /// <summary>
        /// With no path given, the file is named &lt;plc&gt;-supervisions.xlsx / &lt;plc&gt;-settings.dat; a relative
        /// path is taken under --out-dir.
        /// </summary>
        static string ResolveOut(string file, string outDir, string plcName, string kind)
        {
            // For example, PLC "PLC_1" with kind settings and no file gives "PLC_1-settings.dat"
            // under --out-dir, or under the current directory without one.
            var named = String.IsNullOrWhiteSpace(file) ? plcName + "-" + kind + Ext(kind) : file;
            var full = Path.IsPathRooted(named) ? named : Path.Combine(outDir ?? ".", named);

            // The extension is checked before any directory is created or file deleted, so a wrong
            // name leaves the disk untouched.
            RequireExt(full, kind);
            var path = Path.GetFullPath(full);
            var dir = Path.GetDirectoryName(path);
            if (!String.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // A file left from an earlier export is removed, so the result is never a stale one.
            if (File.Exists(path)) File.Delete(path);
            return path;
        }

        static string ExistingFile(string file, string kind)
        {
            if (String.IsNullOrWhiteSpace(file))
                throw new InvalidOperationException("--file is required (the supervision " + Ext(kind) + ").");
            // A relative import path resolves against the current directory, not against
            // --out-dir.
            var path = Path.GetFullPath(file);
            RequireExt(path, kind);
            if (!File.Exists(path))
                throw new FileNotFoundException("File not found: " + path, path);
            return path;
        }

        static void RequireExt(string path, string kind)
        {
            // Only the last extension counts and case is ignored. "a.XLSX" passes, while
            // "a.xlsx.bak" fails.
            if (!Path.GetExtension(path).Equals(Ext(kind), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "--file must end in " + Ext(kind) + " for --kind " + kind + ".");
        }
    }
}
