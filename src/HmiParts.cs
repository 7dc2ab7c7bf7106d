/*
 * Lists, exports, imports and deletes classic-HMI content of one HMI target: VBScripts, screen
 * parts (templates, pop-ups, slide-ins, the overview and the global elements) and the text list,
 * cycle and connection objects. Each public verb first resolves the target through
 * Hmi.ClassicTarget and validates its kind. It then returns a dictionary that names the device,
 * the HMI and what was or would be done. Verbs that change the project take an apply flag and
 * touch the project only when it is true, so a false flag gives a dry run that still reports
 * create or override. Folder paths such as "A/B/Name" are walked segment by segment, and missing
 * folders are created only inside an applied import. The three HMI object kinds are handled
 * through reflection rather than static types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Siemens.Engineering;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.Hmi.RuntimeScripting;
using Siemens.Engineering.Hmi.Screen;
using Siemens.Engineering.Hmi.Cycle;
using Siemens.Engineering.Hmi.Communication;
using Siemens.Engineering.Hmi.TextGraphicList;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;

namespace Tia.Core
{
    public static class HmiParts
    {
        // Shared risk note for a rejected connection import.
        private const string ConnectionRisk = "a rejected connection import (NonRecoverableException, e.g. a missing or unsupported Driver) makes TIA Portal V21 exit and loses unsaved work. Save first, and import only a file exported from a non-integrated connection (integrated ones do not export). See docs/LIMITES.md, classic HMI objects.";

        /// <summary>Scripts of the target by path with folders (recursive VBScriptFolder walk).</summary>
        public static object ListScripts(TiaSession session, string device)
        {
            var t = Hmi.ClassicTarget(session, device);
            var names = new List<string>();
            // The walk starts at the root with an empty prefix, so root scripts appear as bare
            // names such as "Init" and nested ones as "Alarm/Ack".
            CollectScripts(t.Value.VBScriptFolder.VBScripts, t.Value.VBScriptFolder.Folders, "", names);
            return new Dictionary<string, object>
            {
                { "device", t.Key }, { "hmi", t.Value.Name }, { "count", names.Count }, { "scripts", names },
            };
        }

        /// <summary>Exports ONE VBScript as XML. scriptPath = "Folder/Sub/Name".</summary>
        public static object ExportScript(TiaSession session, string device, string scriptPath, string outDir)
        {
            var t = Hmi.ClassicTarget(session, device);
            VBScript script = FindScript(t, scriptPath);
            // The output file name comes from the script path through Ops.ExportPath, so the same
            // path always maps to the same file.
            string target = Ops.ExportPath(outDir, scriptPath);
            script.Export(new FileInfo(target), ExportOptions.WithDefaults);
            return new Dictionary<string, object>
            {
                { "device", t.Key }, { "hmi", t.Value.Name }, { "script", scriptPath }, { "file", target },
            };
        }

        /// <summary>Imports a VBScript from XML into a script folder (optional, created/reused if folderPath is
        /// given): replaces a script with the same name or creates it (ImportOptions.Override).</summary>
        public static object ImportScript(TiaSession session, string device, string file, string folderPath, bool apply)
        {
            var target = Hmi.ClassicTarget(session, device);
            string full = Path.GetFullPath(file);
            if (!File.Exists(full)) throw new FileNotFoundException("Import file not found: " + full);
            // Guard on the XML root type, applied before any project lookup. Here it gets only the
            // "Hmi.RuntimeScripting." prefix, while the other import verbs pass a full type name.
            Ops.RequireRootType(full, "Hmi.RuntimeScripting.");
            string name = Ops.XmlObjectName(full);
            // Resolved with create false so that a dry run never creates folders. A null result
            // means the folder path does not exist yet, so the action must be "create".
            VBScriptComposition folder = ResolveScriptFolder(target.Value, folderPath, create: false);
            // If the XML yields no object name (null), the override test is skipped and "create"
            // is reported.
            var result = new Dictionary<string, object>
            {
                { "file", full }, { "device", target.Key }, { "hmi", target.Value.Name },
                { "script", name }, { "folder", folderPath ?? "" },
                { "action", (folder != null && name != null && folder.Find(name) != null) ? "override" : "create" },
                { "applied", apply },
            };
            // folderAction is added only when a folder was given, telling the caller whether an
            // applied import would create that folder or reuse it.
            if (!string.IsNullOrEmpty(folderPath)) result["folderAction"] = folder == null ? "create" : "reuse";
            if (apply)
            {
                // The folder is resolved again with create true inside the delegate, so missing
                // folders are created only on apply, as part of the import call. Override replaces
                // a script of the same name.
                XmlPosition.Import(full, () =>
                    ResolveScriptFolder(target.Value, folderPath, create: true).Import(new FileInfo(full), ImportOptions.Override));
            }
            return result;
        }

        /// <summary>Deletes a VBScript. scriptPath = "Folder/Sub/Name".</summary>
        public static object DeleteScript(TiaSession session, string device, string scriptPath, bool apply)
        {
            var t = Hmi.ClassicTarget(session, device);
            VBScript script = FindScript(t, scriptPath);
            // The lookup runs before the apply check, so a dry run on a missing script fails just
            // like a real delete.
            if (apply) script.Delete();
            return new Dictionary<string, object>
            {
                { "device", t.Key }, { "hmi", t.Value.Name }, { "script", scriptPath }, { "action", "delete" }, { "applied", apply },
            };
        }

        // --- helpers: classic HMI (VBScripts) ------------------------------------------------------

        /// <summary>Resolves a VBScript by path ("Folder/Sub/Name") in the root or nested folders.</summary>
        private static VBScript FindScript(KeyValuePair<string, HmiTarget> target, string scriptPath)
        {
            // Splits at the last slash: "Main/Sub/Init" gives folder "Main/Sub" and name "Init".
            // With no slash, slash is -1, the folder is null (the root) and Substring(0) returns
            // the whole path.
            int slash = scriptPath.LastIndexOf('/');
            string folder = slash < 0 ? null : scriptPath.Substring(0, slash);
            VBScriptComposition composition = ResolveScriptFolder(target.Value, folder, create: false);
            VBScript script = composition == null ? null : composition.Find(scriptPath.Substring(slash + 1));
            // A missing folder and a missing script in an existing folder both end here with the
            // same message.
            if (script == null) throw new InvalidOperationException("VBScript '" + scriptPath + "' not found in '" + target.Value.Name + "'.");
            return script;
        }

        /// <summary>Resolves (optionally creating) a VBScript folder by path ("Folder/Sub"); null/"" is the root.</summary>
        private static VBScriptComposition ResolveScriptFolder(HmiTarget target, string path, bool create)
        {
            VBScriptComposition current = target.VBScriptFolder.VBScripts;
            VBScriptUserFolderComposition folders = target.VBScriptFolder.Folders;
            // A null or empty path selects the root script composition, which is where the walk
            // would otherwise start.
            if (string.IsNullOrEmpty(path)) return current;
            // Leading and trailing slashes are trimmed, so "/A/B/" walks "A" then "B".
            foreach (string part in path.Trim('/').Split('/'))
            {
                VBScriptUserFolder found = folders.Find(part);
                if (found == null)
                {
                    // Without create, the first missing segment ends the walk with null, and
                    // callers treat that null as not found.
                    if (!create) return null;
                    found = folders.Create(part);
                }
                // Both the script composition and the subfolder composition move into the found
                // folder, so the next segment is looked up one level deeper.
                current = found.VBScripts;
                folders = found.Folders;
            }
            return current;
        }

        /// <summary>Recursive VBScript collection: own scripts first, then each subfolder as "Folder/…/Name".</summary>
        private static void CollectScripts(VBScriptComposition scripts, VBScriptUserFolderComposition folders, string prefix, List<string> into)
        {
            // Depth-first, own scripts before subfolders. For example, root script "A", folder "F"
            // holding "B" and subfolder "G" holding "C" give ["A", "F/B", "F/G/C"].
            foreach (VBScript s in scripts) into.Add(prefix + s.Name);
            foreach (VBScriptUserFolder f in folders) CollectScripts(f.VBScripts, f.Folders, prefix + f.Name + "/", into);
        }

        /// <summary>Lists an HMI target's classic-HMI parts: screen templates, pop-ups (recursively with folders) and slide-ins.</summary>
        public static object ListScreenParts(TiaSession session, string device)
        {
            var t = Hmi.ClassicTarget(session, device);
            var templates = new List<string>();
            CollectTemplates(t.Value.ScreenTemplateFolder.ScreenTemplates, t.Value.ScreenTemplateFolder.Folders, "", templates);
            var popups = new List<string>();
            CollectPopups(t.Value.ScreenPopupFolder.ScreenPopups, t.Value.ScreenPopupFolder.Folders, "", popups);
            // Slide-ins are reported by their SlideinType enum text rather than a name, which is
            // the value FindSlidein later parses back.
            var slideins = t.Value.ScreenSlideinFolder.ScreenSlideins.Select(s => s.SlideinType.ToString()).ToList();
            return new Dictionary<string, object>
            {
                { "device", t.Key }, { "hmi", t.Value.Name },
                { "templates", templates }, { "popups", popups }, { "slideins", slideins },
            };
        }

        /// <summary>Exports a screen part (template path, pop-up path, slide-in type name, or the whole overview/global objects) as XML.</summary>
        public static object ExportScreenPart(TiaSession session, string device, string kind, string name, string outDir)
        {
            var t = Hmi.ClassicTarget(session, device);
            string k = Kind(kind);
            // Overview and globals are whole-composition kinds: their id is the kind itself and
            // --name is ignored. Every other kind requires a name.
            string id = k == "overview" || k == "globals" ? k : Named(k, name);
            // The file name joins kind and path with underscores, so template "Main/Start" becomes
            // "template_Main_Start", while the overview is just "overview".
            string target = Ops.ExportPath(outDir, id == k ? k : k + "_" + id.Replace('/', '_'));
            ExportOptions opts = ExportOptions.WithDefaults;
            switch (k)
            {
                case "template": FindTemplate(t.Value, id).Export(new FileInfo(target), opts); break;
                case "popup": FindPopup(t.Value, id).Export(new FileInfo(target), opts); break;
                case "slidein": FindSlidein(t.Value, id).Export(new FileInfo(target), opts); break;
                case "overview": t.Value.ScreenOverview.Export(new FileInfo(target), opts); break;
                // The default branch serves only "globals", since Kind has already restricted k to
                // the five known values.
                default: t.Value.ScreenGlobalElements.Export(new FileInfo(target), opts); break;
            }
            return new Dictionary<string, object>
            {
                { "device", t.Key }, { "hmi", t.Value.Name }, { "kind", k }, { "name", id }, { "file", target },
            };
        }

        /// <summary>Imports a screen template, pop-up or slide-in from XML with --apply (override on name clash); overview and globals are export only.</summary>
        public static object ImportScreenPart(TiaSession session, string device, string kind, string file, string folderPath, bool apply)
        {
            var target = Hmi.ClassicTarget(session, device);
            string k = Kind(kind);
            // Refused before the file is even checked, so an invalid kind never reads the import
            // file.
            if (k == "overview" || k == "globals")
                throw new InvalidOperationException("--kind " + k + " has no import: it is a single system object of the panel, export only. See docs/LIMITES.md, HMI section.");
            string full = Path.GetFullPath(file);
            if (!File.Exists(full)) throw new FileNotFoundException("Import file not found: " + full);
            // RootType maps the kind to the expected root, for example "popup" to
            // "Hmi.Screen.ScreenPopup".
            Ops.RequireRootType(full, "Hmi.Screen." + RootType(k));
            string name = Ops.XmlObjectName(full);
            var result = new Dictionary<string, object>
            {
                { "file", full }, { "device", target.Key }, { "hmi", target.Value.Name },
                { "kind", k }, { "name", name }, { "folder", folderPath ?? "" }, { "applied", apply },
            };
            if (k == "slidein")
            {
                if (!string.IsNullOrEmpty(folderPath))
                    throw new InvalidOperationException("--folder does not apply to --kind slidein: the slide-in composition is flat.");
                // The reported name is overwritten with the SlideinType text from the XML. It is
                // null if the file has no such element.
                result["name"] = SlideinTypeOf(full);           // slide-ins are identified by enum type, not name
                result["action"] = "override";                   // a slide-in always exists: some are predefined
                // The import goes directly into the flat slide-in composition with no folder
                // resolution. Override replaces the existing slide-in of that type.
                if (apply) XmlPosition.Import(full, () => target.Value.ScreenSlideinFolder.ScreenSlideins.Import(new FileInfo(full), ImportOptions.Override));
                return result;
            }
            if (k == "template")
            {
                // Same dry-run pattern as scripts: a non-creating lookup for the report, then a
                // creating lookup inside the applied import.
                ScreenTemplateComposition folder = ResolveTemplateFolder(target.Value, folderPath, create: false);
                result["action"] = folder != null && name != null && folder.Find(name) != null ? "override" : "create";
                if (!string.IsNullOrEmpty(folderPath)) result["folderAction"] = folder == null ? "create" : "reuse";
                if (apply) XmlPosition.Import(full, () => ResolveTemplateFolder(target.Value, folderPath, create: true).Import(new FileInfo(full), ImportOptions.Override));
            }
            else
            {
                // Only "popup" reaches this branch, because slidein has returned above and
                // overview and globals threw earlier.
                ScreenPopupComposition folder = ResolvePopupFolder(target.Value, folderPath, create: false);
                result["action"] = folder != null && name != null && folder.Find(name) != null ? "override" : "create";
                if (!string.IsNullOrEmpty(folderPath)) result["folderAction"] = folder == null ? "create" : "reuse";
                if (apply) XmlPosition.Import(full, () => ResolvePopupFolder(target.Value, folderPath, create: true).Import(new FileInfo(full), ImportOptions.Override));
            }
            return result;
        }

        /// <summary>Deletes a template or pop-up. Slide-ins, overview and globals are system objects of the panel (not deletable).</summary>
        public static object DeleteScreenPart(TiaSession session, string device, string kind, string name, bool apply)
        {
            var t = Hmi.ClassicTarget(session, device);
            string k = Kind(kind);
            // Slidein, overview and globals are rejected before any lookup.
            if (k != "template" && k != "popup")
                throw new InvalidOperationException("--kind " + k + " has no delete: only screen template and pop-up expose it; the rest are system objects of the panel.");
            string id = Named(k, name);
            // The lookup happens whether or not apply is set, so a dry run still fails on a
            // missing template or pop-up.
            if (k == "template") { var x = FindTemplate(t.Value, id); if (apply) x.Delete(); }
            else { var x = FindPopup(t.Value, id); if (apply) x.Delete(); }
            return new Dictionary<string, object>
            {
                { "device", t.Key }, { "hmi", t.Value.Name }, { "kind", k }, { "name", id }, { "action", "delete" }, { "applied", apply },
            };
        }

        // --- HMI objects: text list, cycle, connection; name lookup, export and import -------------

        // GraphicList is not exposed: its export crashes TIA Portal V21.
        private static readonly string[] ObjectKinds = { "textlist", "cycle", "connection" };

        /// <summary>Validates --kind for the HMI object subcommands (graphiclist refused explicitly).</summary>
        private static string ObjectKind(string kind)
        {
            // A null kind becomes "", which then fails the membership check with the list of valid
            // kinds.
            string k = (kind ?? "").Trim().ToLowerInvariant();
            // Checked before the membership test so that this kind gets its own explanation
            // instead of the generic list.
            if (k == "graphiclist") throw new InvalidOperationException("--kind graphiclist is refused: GraphicList.Export crashes TIA Portal V21 (NonRecoverableException, the process exits). See docs/LIMITES.md, classic HMI objects.");
            if (!ObjectKinds.Contains(k)) throw new InvalidOperationException("--kind must be one of: " + string.Join("|", ObjectKinds) + ".");
            return k;
        }

        /// <summary>Non-integrated HMI objects of a target, per kind.</summary>
        private static object Composition(HmiTarget target, string k)
        {
            // Returned as object because callers reach the compositions only through Call and
            // IEnumerable. The default branch is the connection composition, valid because
            // ObjectKind admits only these three kinds.
            switch (k)
            {
                case "textlist": return target.TextLists;
                case "cycle": return target.Cycles;
                default: return target.Connections;
            }
        }

        /// <summary>Expected XML root type per kind (strict-import guard for hmi-object).</summary>
        private static string ObjectRootType(string k)
        {
            switch (k)
            {
                case "textlist": return "Hmi.TextGraphicList.TextList";
                case "cycle": return "Hmi.Cycle.Cycle";
                default: return "Hmi.Communication.Connection";
            }
        }

        /// <summary>Exact invocation of a public instance method via reflection, matched on the argument types.
        /// Exceptions are rethrown without the TargetInvocationException wrapper.</summary>
        private static object Call(object target, string method, params object[] args)
        {
            try
            {
                // The method is chosen by name plus the runtime types of the arguments, for
                // example Find(string), Export(FileInfo, ExportOptions), Import(FileInfo,
                // ImportOptions) or the parameterless Delete.
                return target.GetType().GetMethod(method, args.Select(a => a.GetType()).ToArray()).Invoke(target, args);
            }
            catch (System.Reflection.TargetInvocationException tie) { throw tie.InnerException; }
        }

        /// <summary>Finds an HMI object by name in the target's composition (null => not found).</summary>
        private static object FindObject(HmiTarget target, string k, string name, bool required)
        {
            // With required false, a missing object returns null instead of throwing. ImportObject
            // uses this to choose between override and create.
            object found = Call(Composition(target, k), "Find", name);
            if (found == null && required)
                throw new InvalidOperationException(k + " '" + name + "' not found in '" + target.Name + "'. Names: "
                    + string.Join(", ", ObjectNames(target, k)) + "." + (k == "connection"
                        ? " Only non-integrated connections are listed here; an integrated one (add-connection --kind hmi, shown by list-connections) is not in this composition and cannot be exported." : ""));
            return found;
        }

        /// <summary>
        /// Each name is read through the generic GetAttribute("Name"), so one query serves all
        /// three composition types. FindObject lists these names in its not-found message.
        /// </summary>
        internal static List<string> ObjectNames(HmiTarget target, string k)
        {
            return ((System.Collections.IEnumerable)Composition(target, k)).Cast<IEngineeringObject>().Select(o => (string)o.GetAttribute("Name")).ToList();
        }

        /// <summary>Exports an HMI object (text list, cycle or connection) from a panel/PC as XML.</summary>
        public static object ExportObject(TiaSession session, string device, string kind, string name, string outDir)
        {
            var t = Hmi.ClassicTarget(session, device);
            string k = ObjectKind(kind);
            // The file is named from kind and object name with slashes replaced, so text list
            // "Alarms" becomes "textlist_Alarms".
            string target = Ops.ExportPath(outDir, k + "_" + name.Replace('/', '_'));
            // The object is looked up with required true, so a missing name throws and lists the
            // existing names before any file is written.
            Call(FindObject(t.Value, k, name, required: true), "Export", new FileInfo(target), ExportOptions.WithDefaults);
            return new Dictionary<string, object>
            {
                { "device", t.Key }, { "hmi", t.Value.Name }, { "kind", k }, { "name", name }, { "file", target },
            };
        }

        /// <summary>Imports an HMI object from XML with --apply (override on name clash). A rejected connection import aborts the whole TIA process and loses unsaved work, so the result carries a warning and --apply needs --force.</summary>
        public static object ImportObject(TiaSession session, string device, string kind, string file, bool apply, bool force = false)
        {
            var target = Hmi.ClassicTarget(session, device);
            string k = ObjectKind(kind);
            string full = Path.GetFullPath(file);
            if (!File.Exists(full)) throw new FileNotFoundException("Import file not found: " + full);
            // ObjectRootType gives the full expected root per kind, for example "Hmi.Cycle.Cycle"
            // for a cycle.
            Ops.RequireRootType(full, ObjectRootType(k));
            // When the XML yields a name, the override/create decision below is a live Find in the
            // target's composition. A null name reports create without a lookup.
            string name = Ops.XmlObjectName(full);
            var result = new Dictionary<string, object>
            {
                { "file", full }, { "device", target.Key }, { "hmi", target.Value.Name },
                { "kind", k }, { "name", name },
                { "action", name != null && FindObject(target.Value, k, name, required: false) != null ? "override" : "create" },
                { "applied", apply },
            };
            // For connections the risk check comes before any import, and a dry run still carries
            // the warning in its result.
            if (k == "connection")
            {
                // Applying without force throws before the project is touched, so the only way to
                // reach the import is with both flags set.
                if (apply && !force) throw new InvalidOperationException("--kind connection --apply needs --force: " + ConnectionRisk);
                result["warning"] = ConnectionRisk;
            }
            if (apply)
                XmlPosition.Import<object>(full, () => Call(Composition(target.Value, k), "Import", new FileInfo(full), ImportOptions.Override));
            return result;
        }

        /// <summary>Deletes an HMI object (text list, cycle or connection) from the panel/PC.</summary>
        public static object DeleteObject(TiaSession session, string device, string kind, string name, bool apply)
        {
            var t = Hmi.ClassicTarget(session, device);
            string k = ObjectKind(kind);
            // The object must exist even for a dry run, so a missing name reports the available
            // names instead of a false delete.
            object o = FindObject(t.Value, k, name, required: true);
            if (apply) Call(o, "Delete");
            return new Dictionary<string, object>
            {
                { "device", t.Key }, { "hmi", t.Value.Name }, { "kind", k }, { "name", name }, { "action", "delete" }, { "applied", apply },
            };
        }

        // --- helpers: classic HMI parts ------------------------------------------------------------
        private static readonly string[] Kinds = { "template", "popup", "slidein", "overview", "globals" };

        /// <summary>Validates --kind for the HMI parts subcommands.</summary>
        private static string Kind(string kind)
        {
            // A null kind becomes "", which fails the membership check below.
            string k = (kind ?? "").Trim().ToLowerInvariant();
            if (!Kinds.Contains(k))
                throw new InvalidOperationException("--kind must be one of: " + string.Join("|", Kinds) + ".");
            return k;
        }

        /// <summary>--name required for template/popup/slidein (whole-composition kinds ignore it).</summary>
        private static string Named(string kind, string name)
        {
            // Both null and empty names are refused, so overview and globals must not call this.
            if (string.IsNullOrEmpty(name)) throw new InvalidOperationException("--name required for --kind " + kind + ".");
            return name;
        }

        /// <summary>SlideinType text of a slide-in XML export, because slide-ins are identified by type, not by name.</summary>
        internal static string SlideinTypeOf(string file)
        {
            // Takes the first element anywhere in the document whose local name is SlideinType,
            // ignoring namespaces. If there is none, the result is null.
            var e = System.Xml.Linq.XDocument.Load(file).Descendants().FirstOrDefault(x => x.Name.LocalName == "SlideinType");
            return e == null ? null : e.Value;
        }

        /// <summary>Expected XML root type per kind (strict-import guard for screen-part).</summary>
        private static string RootType(string kind)
        {
            // Anything other than template or popup maps to ScreenSlidein. Only those three kinds
            // reach this method.
            return kind == "template" ? "ScreenTemplate" : kind == "popup" ? "ScreenPopup" : "ScreenSlidein";
        }

        /// <summary>Resolves a screen template by path ("Folder/Sub/Name") in the root or nested folders.</summary>
        private static ScreenTemplate FindTemplate(HmiTarget target, string path)
        {
            // Same split as FindScript: the text after the last slash is the template name, and
            // the text before it is the folder path, or the root if there is no slash.
            int slash = path.LastIndexOf('/');
            ScreenTemplateComposition folder = ResolveTemplateFolder(target, slash < 0 ? null : path.Substring(0, slash), create: false);
            ScreenTemplate found = folder == null ? null : folder.Find(path.Substring(slash + 1));
            if (found == null) throw new InvalidOperationException("Screen template '" + path + "' not found in '" + target.Name + "'.");
            return found;
        }

        /// <summary>Resolves a screen pop-up by path ("Folder/Sub/Name") in the root or nested folders.</summary>
        private static ScreenPopup FindPopup(HmiTarget target, string path)
        {
            // Same split as FindTemplate, applied to the pop-up folder tree.
            int slash = path.LastIndexOf('/');
            ScreenPopupComposition folder = ResolvePopupFolder(target, slash < 0 ? null : path.Substring(0, slash), create: false);
            ScreenPopup found = folder == null ? null : folder.Find(path.Substring(slash + 1));
            if (found == null) throw new InvalidOperationException("Screen pop-up '" + path + "' not found in '" + target.Name + "'.");
            return found;
        }

        /// <summary>Resolves a configured slide-in by its SlideinType name (slide-ins are a flat fixed composition).</summary>
        private static ScreenSlidein FindSlidein(HmiTarget target, string name)
        {
            SlideinType type;
            // Parsing ignores case, so "alarms" and "Alarms" select the same enum value. A failed
            // parse lists all SlideinType names.
            if (!Enum.TryParse(name, true, out type))
                throw new InvalidOperationException("--name for --kind slidein must be one of: " + string.Join("|", Enum.GetNames(typeof(SlideinType))) + ".");
            // The lookup is by enum value, not by name. A type that is valid but not configured on
            // this panel gives null and the error below.
            ScreenSlidein found = target.ScreenSlideinFolder.ScreenSlideins.Find(type);
            if (found == null) throw new InvalidOperationException("Slide-in '" + type + "' not configured in '" + target.Name + "'.");
            return found;
        }

        /// <summary>Resolves (optionally creating) a screen template folder by path ("Folder/Sub"); null/"" is the root.</summary>
        private static ScreenTemplateComposition ResolveTemplateFolder(HmiTarget target, string path, bool create)
        {
            // Same walk as ResolveScriptFolder, applied to the template tree: null or empty
            // selects the root, and each segment descends or, when create is set, is created.
            ScreenTemplateComposition current = target.ScreenTemplateFolder.ScreenTemplates;
            ScreenTemplateUserFolderComposition folders = target.ScreenTemplateFolder.Folders;
            if (string.IsNullOrEmpty(path)) return current;
            foreach (string part in path.Trim('/').Split('/'))
            {
                ScreenTemplateUserFolder found = folders.Find(part);
                if (found == null)
                {
                    if (!create) return null;
                    found = folders.Create(part);
                }
                current = found.ScreenTemplates;
                folders = found.Folders;
            }
            return current;
        }

        /// <summary>Resolves (optionally creating) a screen pop-up folder by path ("Folder/Sub"); null/"" is the root. Same semantics as the template composition.</summary>
        private static ScreenPopupComposition ResolvePopupFolder(HmiTarget target, string path, bool create)
        {
            // Same walk over the pop-up tree. A missing segment returns null unless create is set.
            ScreenPopupComposition current = target.ScreenPopupFolder.ScreenPopups;
            ScreenPopupUserFolderComposition folders = target.ScreenPopupFolder.Folders;
            if (string.IsNullOrEmpty(path)) return current;
            foreach (string part in path.Trim('/').Split('/'))
            {
                ScreenPopupUserFolder found = folders.Find(part);
                if (found == null)
                {
                    if (!create) return null;
                    found = folders.Create(part);
                }
                current = found.ScreenPopups;
                folders = found.Folders;
            }
            return current;
        }

        /// <summary>Recursive screen-template collection: own templates first, then each subfolder as "Folder/…/Name".</summary>
        private static void CollectTemplates(ScreenTemplateComposition comp, ScreenTemplateUserFolderComposition folders, string prefix, List<string> into)
        {
            // Same pre-order as CollectScripts: a folder's own templates come before its
            // subfolders, and each level adds "Name/" to the prefix.
            foreach (ScreenTemplate t in comp) into.Add(prefix + t.Name);
            foreach (ScreenTemplateUserFolder f in folders) CollectTemplates(f.ScreenTemplates, f.Folders, prefix + f.Name + "/", into);
        }

        /// <summary>Recursive screen-popup collection: own pop-ups first, then each subfolder as "Folder/…/Name".</summary>
        private static void CollectPopups(ScreenPopupComposition comp, ScreenPopupUserFolderComposition folders, string prefix, List<string> into)
        {
            // Same pre-order for pop-ups, producing the folder paths that FindPopup accepts.
            foreach (ScreenPopup p in comp) into.Add(prefix + p.Name);
            foreach (ScreenPopupUserFolder f in folders) CollectPopups(f.ScreenPopups, f.Folders, prefix + f.Name + "/", into);
        }
    }
}
