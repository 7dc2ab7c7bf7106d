using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Siemens.Engineering;
using Siemens.Engineering.SW;
using Newtonsoft.Json;

namespace Tia.Core
{
    /// <summary>The project's translation workflow.
    ///
    /// Export the project texts into an xlsx file, hand it to a translator, and import it back.
    ///
    /// The source language is taken from the request, else the editing language, else the first
    /// active language. <c>ImportProjectTexts</c> always acts, so the import runs only with
    /// <c>apply</c>; otherwise the command only reports what it would do.</summary>
    public static class ProjectTexts
    {
        /// <summary>Lists the text categories of the project with their identifier and name.</summary>
        public static object ListCategories(TiaSession session)
        {
            List<object> rows = new List<object>();
            foreach (TextCategory category in Project(session).TextCategories)
            {
                rows.Add(new Dictionary<string, object>
                {
                    { "identifier", category.Identifier },
                    { "name",       category.Name },
                });
            }
            return new Dictionary<string, object>
            {
                { "verb", "list-text-categories" },
                { "count", rows.Count },
                { "categories", rows },
            };
        }

        /// <summary>Writes the project's texts into an .xlsx file for translation, for every device of
        /// the project. With <c>targets</c> absent, every active language other than the source is requested.</summary>
        public static object Export(TiaSession session, string file, string source,
                                    IList<string> targets, IList<string> categories, string outDir)
        {
            ProjectBase project = Project(session);
            string full = ResolveOut(file, outDir);
            List<Language> active = project.LanguageSettings.ActiveLanguages.ToList();
            if (active.Count == 0)
                throw new InvalidOperationException("The project has no active language — there is nothing to export.");
            // Pick returns null only for an empty source, and it throws for a culture that is not
            // active. So the editing language, and after it the first active language, is used
            // only when no source is given.
            Language sourceLang = Pick(active, source) ?? project.LanguageSettings.EditingLanguage ?? active[0];

            List<Language> targetLangs = new List<Language>();
            if (targets != null && targets.Count > 0)
            {
                foreach (string name in targets)
                {
                    // Pick already throws for an unknown culture, so a null here means an empty
                    // entry in targets, which is also rejected.
                    Language match = Pick(active, name);
                    if (match == null)
                        throw new InvalidOperationException("Language '" + name + "' is not active in the project. Active: "
                            + string.Join(", ", active.Select(l => l.Culture.Name)) + ".");
                    // A language named twice is requested once, in the order first given.
                    if (!targetLangs.Contains(match)) targetLangs.Add(match);
                }
            }
            else
            {
                // With a single active language this list is empty, and the source is added below.
                targetLangs.AddRange(active.Where(l => l != sourceLang));
            }
            // A project with a single active language still exports its texts.
            if (targetLangs.Count == 0) targetLangs.Add(sourceLang);

            List<TextCategory> exported = Categories(project, categories);
            // Texts are exported for every device of the project; a project without devices is
            // rejected rather than exported empty.
            List<IEngineeringObject> objects = session.AllDevices().Cast<IEngineeringObject>().ToList();
            if (objects.Count == 0)
                throw new InvalidOperationException("The project has no device — ExportProjectTexts requires the list of objects that support texts.");
            // ResolveOut has already deleted any earlier file at this path, so a file found
            // afterwards was written by this export.
            project.ExportProjectTexts(new FileInfo(full), sourceLang, targetLangs, exported, objects);

            Dictionary<string, object> record = new Dictionary<string, object>
            {
                { "verb", "export-project-texts" },
                { "file", full },
                { "sourceLanguage", sourceLang.Culture.Name },
                { "targetLanguages", targetLangs.Select(l => l.Culture.Name).ToList() },
                { "categories", exported.Select(c => c.Name).ToList() },
                { "objects", objects.Count },
            };
            // "bytes" is reported only when the export actually left a file.
            if (File.Exists(full)) record["bytes"] = new FileInfo(full).Length;
            return record;
        }

        /// <summary>Reads a translated .xlsx back into the project. Without <c>apply</c> nothing is
        /// attempted; with <c>apply</c> the state and log path of the <c>ProjectTextResult</c> are reported.</summary>
        public static object Import(TiaSession session, string file, bool updateSource, bool apply)
        {
            ProjectBase project = Project(session);
            // The file is checked even when apply is false, so a dry run still catches a wrong
            // path.
            string full = ExistingFile(file);
            Dictionary<string, object> record = new Dictionary<string, object>
            {
                { "verb", "import-project-texts" },
                { "file", full },
                { "updateSource", updateSource },
                { "applied", false },
            };
            // Without apply the project is never touched and "applied" stays false.
            if (!apply) return record;
            ProjectTextResult result = project.ImportProjectTexts(new FileInfo(full), updateSource);
            record["applied"] = true;
            // "applied" stays true here, because the import was called even though it gave back no
            // result.
            if (result == null) { record["state"] = "no-result"; return record; }
            record["state"] = result.State.ToString();
            // Convert.ToString turns a null path into an empty string rather than throwing.
            record["log"] = Convert.ToString(result.Path);
            return record;
        }

        /// <summary>The object identifier of a block, type or device, or the object behind a given
        /// identifier.
        ///
        /// <c>kind</c>: block | type | device. <c>name</c> for those; <c>identifier</c> is a direct
        /// look-up and does not need a name.</summary>
        public static object ObjectId(TiaSession session, PlcSoftware plc, string kind, string name, string identifier)
        {
            ProjectBase project = Project(session);
            ObjectIdentifierProvider provider = project.GetService<ObjectIdentifierProvider>();
            if (provider == null)
                return new Dictionary<string, object>
                {
                    { "verb", "object-id" },
                    { "supported", false },
                    { "reason", "This project does not expose ObjectIdentifierProvider." },
                };
            Dictionary<string, object> record = new Dictionary<string, object>
            {
                { "verb", "object-id" },
                { "supported", true },
            };

            // An identifier takes precedence, and kind and name are ignored when one is given.
            if (!string.IsNullOrEmpty(identifier))
            {
                IEngineeringObject target = provider.Find(identifier);
                record["identifier"] = identifier;
                record["found"] = target != null;
                if (target != null)
                {
                    record["type"] = target.GetType().Name;
                    // Attr swallows the failure, so an object without a Name attribute reports
                    // null instead of aborting the look-up.
                    record["name"] = Attr(target, "Name");
                }
                return record;
            }

            if (string.IsNullOrEmpty(name))
                throw new InvalidOperationException("object-id needs --name (with --kind) or --identifier.");
            IEngineeringObject resolved = Resolve(session, plc, kind, name);

            // A null kind is resolved as a block, and it is reported the same way.
            record["kind"] = string.IsNullOrEmpty(kind) ? "block" : kind;
            record["name"] = name;
            record["type"] = resolved.GetType().Name;
            record["identifier"] = provider.GetIdentifier(resolved);
            return record;
        }

        private static IEngineeringObject Resolve(TiaSession session, PlcSoftware plc, string kind, string name)
        {
            // Kind is matched case-insensitively, and null means block.
            switch ((kind ?? "block").ToLowerInvariant())
            {
                case "block":
                    return Ops.RequireBlock(plc, name);
                case "type":
                    return Ops.RequireType(plc, name);
                case "device":
                {
                    Siemens.Engineering.HW.Device device = Hardware.FindDevice(session, name);
                    if (device == null) throw new InvalidOperationException("Device '" + name + "' not found.");
                    return device;
                }
                default:
                    throw new InvalidOperationException("--kind '" + kind + "' unknown: use block, type or device.");
            }
        }

        // ----- plumbing ------------------------------------------------------------

        private static ProjectBase Project(TiaSession session)
        {
            if (session.Project == null) throw new InvalidOperationException("No project open in the Portal.");
            return session.Project;
        }

        /// <summary>Matches the culture by its name ("en-US", "hu-HU"). An unknown culture is
        /// reported with the list of active ones.</summary>
        private static Language Pick(IList<Language> active, string culture)
        {
            if (string.IsNullOrEmpty(culture)) return null;
            // Culture names are compared case-insensitively, so "en-us" matches "en-US".
            Language match = active.FirstOrDefault(l => string.Equals(l.Culture.Name, culture, StringComparison.OrdinalIgnoreCase));
            if (match == null)
                throw new InvalidOperationException("Language '" + culture + "' is not active in the project. Active: "
                    + string.Join(", ", active.Select(l => l.Culture.Name)) + ".");
            return match;
        }

        /// <summary>Resolves the requested categories, by name or identifier; empty = all of them.
        /// A category the project does not have is a request error, not a quiet skip.</summary>
        private static List<TextCategory> Categories(ProjectBase project, IList<string> wanted)
        {
            List<TextCategory> all = project.TextCategories.ToList();
            if (wanted == null || wanted.Count == 0) return all;
            List<TextCategory> picked = new List<TextCategory>();
            foreach (string name in wanted)
            {
                // A requested value may be a category's name or its identifier. If it matches one
                // category's name and another's identifier, the first in project order wins.
                TextCategory match = all.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)
                                                          || string.Equals(c.Identifier, name, StringComparison.OrdinalIgnoreCase));
                if (match == null)
                    throw new InvalidOperationException("Category '" + name + "' does not exist. See list-text-categories.");
                // Duplicates are dropped and the requested order is kept.
                if (!picked.Contains(match)) picked.Add(match);
            }
            return picked;
        }

        private static object Attr(IEngineeringObject item, string name)
        {
            try { return item.GetAttribute(name); } catch { return null; }
        }

        /// <summary>Validates the output file before the export and clears the previous one out of the way.</summary>
        private static string ResolveOut(string file, string outDir)
        {
            if (string.IsNullOrWhiteSpace(file)) throw new InvalidOperationException("--file is required (.xlsx file).");
            // A rooted path ignores outDir. A relative one goes under outDir, or under the current
            // directory when outDir is null.
            string joined = Path.IsPathRooted(file) ? file : Path.Combine(outDir ?? ".", file);
            // The extension is checked on the joined path, so a folder in outDir cannot satisfy
            // it.
            if (!joined.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("--file must end in .xlsx — Openness picks the format from the extension.");
            string dir = Path.GetDirectoryName(Path.GetFullPath(joined));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            string full = Path.GetFullPath(joined);
            // The old file is removed before the export, so the later File.Exists check only sees
            // this run's output.
            if (File.Exists(full)) File.Delete(full);
            return full;
        }

        private static string ExistingFile(string file)
        {
            if (string.IsNullOrWhiteSpace(file)) throw new InvalidOperationException("--file is required.");
            // A relative import path resolves against the current directory, never against outDir.
            string full = Path.GetFullPath(file);
            if (!File.Exists(full)) throw new FileNotFoundException("File not found: " + full, full);
            return full;
        }
    }
}
