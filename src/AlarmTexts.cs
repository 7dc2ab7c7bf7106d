using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Siemens.Engineering;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Alarm;
using Siemens.Engineering.SW.Alarm.TextLists;

namespace Tia.Core;

/// <summary>
/// Alarm texts and text lists, and alarm classes.
///
/// Instance alarm texts and text lists round-trip through an editable .xlsx; the alarm
/// classes round-trip through the .dat format only, AlarmClassDataProvider.Export/Import.
///
/// Source placement:
///   PlcSoftware ── PlcAlarmTextlistGroup ── PlcAlarmUserTextlists / PlcAlarmSystemTextlists
///   PlcSoftware ── PlcAlarmTextProvider.ExportInstanceTextsToXlsx/ImportInstanceTextsFromXlsx
///   PlcSoftware ── PlcAlarmTextListProvider.ExportToXlsx/ImportFromXlsx
///   Project (or PlcSoftware) ── AlarmClassDataProvider.Export/Import   (.dat only)
///
/// ResolveOut() deletes any file already sitting at the resolved path before an export.
/// </summary>
public static class AlarmTexts
{
    /// <summary>
    /// Name, origin, list type and comment of every text list in the PLC.
    /// </summary>
    public static object ListTextLists(PlcSoftware plc, string like)
    {
        var group = plc.PlcAlarmTextlistGroup;
        var lists = new List<object>();
        foreach (PlcAlarmUserTextlist list in group.PlcAlarmUserTextlists)
            Add(lists, list.Name, "user", like, () => Describe(list.Name, "user", list));
        foreach (var list in group.PlcAlarmSystemTextlists)
            Add(lists, NameOf(list), "system", like, () => Describe(NameOf(list), "system", list));

        // note is null whenever something was found. Otherwise its text tells an empty PLC apart
        // from a filter that matched nothing.
        return new Dictionary<string, object?>
        {
            ["plc"] = plc.Name,
            ["count"] = lists.Count,
            ["textLists"] = lists,
            ["note"] = lists.Count > 0 ? null
                : like == null ? "No text list in this PLC."
                : $"No text list matches --like '{like}'.",
        };
    }

    private static void Add(List<object> into, string name, string kind, string? like,
        Func<object> build)
    {
        // The filter is a case-insensitive substring match. A null name counts as empty, so a
        // nameless list is dropped whenever like is set. build only runs for entries that pass, so
        // filtered-out lists are never described.
        if (like != null && (name ?? "").IndexOf(like, StringComparison.OrdinalIgnoreCase) < 0) return;
        into.Add(build());
    }

    private static object Describe(string name, string kind, IEngineeringObject list) =>
        new Dictionary<string, object?>
        {
            ["name"] = name, ["kind"] = kind, ["id"] = Attr(list, "ID"),
            ["listRange"] = Attr(list, "ListRange"), ["comment"] = Attr(list, "Comment"),
        };

    private static string? NameOf(IEngineeringObject list) => Attr(list, "Name") as string;

    /// <summary>GetAttribute, or null when the attribute cannot be read.</summary>
    private static object? Attr(IEngineeringObject obj, string name)
    {
        try
        {
            var value = obj.GetAttribute(name);
            // Other attribute types are turned into their ToString() text, so enums such as State
            // show up by name, and the result holds only strings, ints, bools and nulls.
            return value is null or string or int or bool ? value : value.ToString();
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Instance alarm texts of the PLC → one editable .xlsx in the chosen languages.
    /// </summary>
    public static object ExportInstanceTexts(TiaSession session, PlcSoftware plc,
        string file, IList<string>? languages, string? outDir)
    {
        var langs = Languages(session, languages);
        var provider = plc.GetService<PlcAlarmTextProvider>()
            ?? throw new InvalidOperationException(NoService("PlcAlarmTextProvider", plc));
        var path = ResolveOut(file, outDir, ".xlsx");

        var result = provider.ExportInstanceTextsToXlsx(new FileInfo(path), langs,
            PlcAlarmTextXlsxExportOption.ExportInstanceTexts);
        return XlsxResult("export-alarm-texts", plc, path, langs, result);
    }

    /// <summary>
    /// The xlsx back into the PLC's instance alarm texts. Nothing is imported unless
    /// apply is set; otherwise only the plan is returned.
    /// </summary>
    public static object ImportInstanceTexts(TiaSession session, PlcSoftware plc,
        string file, IList<string>? languages, bool apply)
    {
        // A relative path resolves against the current directory, not against any output folder.
        var path = ExistingFile(file);
        var langs = Languages(session, languages);
        var head = new Dictionary<string, object?>
        {
            ["verb"] = "import-alarm-texts", ["plc"] = plc.Name, ["file"] = path,
            ["bytes"] = new FileInfo(path).Length,
            ["languages"] = langs.Select(l => l.Culture.Name).ToList(),
            ["applied"] = apply,
        };
        var provider = plc.GetService<PlcAlarmTextProvider>()
            ?? throw new InvalidOperationException(NoService("PlcAlarmTextProvider", plc));
        head["service"] = "PlcAlarmTextProvider";
        // The provider lookup above still runs without apply, so a PLC lacking the service fails
        // even when only the plan is wanted.
        if (!apply) return head;

        var result = provider.ImportInstanceTextsFromXlsx(new FileInfo(path), langs);
        Merge(head, result);
        return head;
    }

    /// <summary>
    /// Text lists → one editable .xlsx. With no --name the provider exports every text list.
    /// </summary>
    public static object ExportTextLists(TiaSession session, PlcSoftware plc,
        string file, IList<string>? names, IList<string>? languages, string? outDir)
    {
        var provider = plc.GetService<PlcAlarmTextListProvider>()
            ?? throw new InvalidOperationException(NoService("PlcAlarmTextListProvider", plc));
        var langs = Languages(session, languages);
        var path = ResolveOut(file, outDir, ".xlsx");
        var wanted = (names ?? new List<string>()).ToList();

        // ExportToXlsx(FileInfo) with no names = all text lists.
        var result = wanted.Count == 0
            ? provider.ExportToXlsx(new FileInfo(path))
            : provider.ExportToXlsx(new FileInfo(path), wanted, langs);

        // When no names were given, the export call took no languages and wrote every active one,
        // so the result lists those.
        var head = XlsxResult("export-textlists", plc, path, wanted.Count == 0 ? Languages(session, null) : langs, result);
        // Holds either the requested names or the literal "all", so consumers must handle both
        // shapes.
        head["textLists"] = wanted.Count > 0 ? wanted : "all";
        return head;
    }

    /// <summary>
    /// Text lists imported from an .xlsx, with Override or None as import option.
    /// Nothing is imported unless apply is set.
    /// </summary>
    public static object ImportTextLists(PlcSoftware plc, string file, bool over, bool apply)
    {
        var path = ExistingFile(file);
        var head = new Dictionary<string, object?>
        {
            ["verb"] = "import-textlists", ["plc"] = plc.Name, ["file"] = path,
            ["bytes"] = new FileInfo(path).Length,
            ["mode"] = over ? "Override" : "None", ["applied"] = apply,
        };
        var provider = plc.GetService<PlcAlarmTextListProvider>()
            ?? throw new InvalidOperationException(NoService("PlcAlarmTextListProvider", plc));
        head["service"] = "PlcAlarmTextListProvider";
        // As in the instance-text import, the service must exist before the plan is returned.
        if (!apply) return head;

        var result = provider.ImportFromXlsx(new FileInfo(path),
            over ? ImportOptions.Override : ImportOptions.None);
        Merge(head, result);
        return head;
    }

    // ───────────────────────────────────────────────────────────────────────────────
    // Alarm classes — .dat only, never XML.
    // ───────────────────────────────────────────────────────────────────────────────

    public static object ExportClasses(TiaSession session, PlcSoftware plc, string file, string? outDir)
    {
        var provider = ClassProvider(session, plc);
        var path = ResolveOut(file, outDir, ".dat");

        var result = provider.Export(new FileInfo(path));
        var head = new Dictionary<string, object?> { ["verb"] = "export-alarm-classes", ["file"] = path };
        Merge(head, result);
        // Size is reported only if the export actually left a file behind.
        if (File.Exists(path)) head["bytes"] = new FileInfo(path).Length;
        return head;
    }

    public static object ImportClasses(TiaSession session, PlcSoftware plc, string file, bool apply)
    {
        var path = ExistingFile(file);
        // Existence is checked first, so a missing file reports "not found" before any extension
        // complaint.
        if (!path.EndsWith(".dat", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "--file must end in .dat — an alarm class does not round-trip through XML.");

        var head = new Dictionary<string, object?>
        {
            ["verb"] = "import-alarm-classes", ["file"] = path,
            ["bytes"] = new FileInfo(path).Length, ["applied"] = apply,
        };
        var provider = ClassProvider(session, plc);
        head["service"] = "AlarmClassDataProvider";
        // ClassProvider has already thrown if neither the project nor the PLC offers the service.
        if (!apply) return head;

        var result = provider.Import(new FileInfo(path));
        Merge(head, result);
        return head;
    }

    /// <summary>
    /// AlarmClassDataProvider — taken from the project first, then from the PLC.
    /// </summary>
    private static AlarmClassDataProvider ClassProvider(TiaSession session, PlcSoftware plc)
    {
        // The project's provider wins. The PLC is asked only when the project has no such service.
        var provider = session.Project?.GetService<AlarmClassDataProvider>()
                       ?? plc?.GetService<AlarmClassDataProvider>();
        if (provider == null)
            throw new InvalidOperationException(
                "AlarmClassDataProvider is a service neither of the project nor of the PLC in this "
                + "version of the Portal — alarm classes stay out of the CLI here.");
        return provider;
    }

    // ───────────────────────────────────────────────────────────────────────────────
    // Shared machinery
    // ───────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// The language filter: null/empty = every active project language. The provider takes
    /// Language objects, not cultures, so names are resolved against the active languages.
    /// </summary>
    private static List<Language> Languages(TiaSession session, IList<string>? wanted)
    {
        // With no project open this dereference throws, so every export and import needs a
        // project.
        var active = session.Project!.LanguageSettings.ActiveLanguages.ToList();
        if (active.Count == 0)
            throw new InvalidOperationException("The project has no active language — there is nothing to export and nothing to import into.");

        // A null or empty filter means every active language, in the project's order.
        if (wanted == null || wanted.Count == 0) return active;

        var picked = new List<Language>();
        foreach (var name in wanted)
        {
            var hit = active.FirstOrDefault(l =>
                string.Equals(l.Culture.Name, name, StringComparison.OrdinalIgnoreCase));
            if (hit == null)
                throw new InvalidOperationException(
                    $"Language '{name}' is not active in the project. Active ones: "
                    + string.Join(", ", active.Select(l => l.Culture.Name)) + ".");
            // Repeated names collapse to one Language, and the order of first mention is kept. For
            // example, "de-DE, en-US, DE-de" yields two languages: de-DE and en-US.
            if (!picked.Contains(hit)) picked.Add(hit);
        }
        return picked;
    }

    /// <summary>
    /// Verb, PLC, file, languages and size of the written file, next to the result's
    /// state and messages.
    /// </summary>
    private static Dictionary<string, object?> XlsxResult(string verb, PlcSoftware plc, string file,
        IEnumerable<Language> langs, IEngineeringObject result)
    {
        var head = new Dictionary<string, object?>
        {
            ["verb"] = verb,
            ["plc"] = plc.Name, ["file"] = file,
            ["languages"] = langs.Select(l => l.Culture.Name).ToList(),
        };
        if (File.Exists(file)) head["bytes"] = new FileInfo(file).Length;
        Merge(head, result);
        return head;
    }

    /// <summary>
    /// State, LogFilePath, ErrorCount and WarningCount when the result object has them,
    /// and its Messages.
    /// </summary>
    private static void Merge(Dictionary<string, object?> head, IEngineeringObject? result)
    {
        // A missing result still yields a state, so callers always find the key.
        if (result == null) { head["state"] = "no-result"; return; }

        foreach (var name in new[] { "State", "LogFilePath", "ErrorCount", "WarningCount" })
        {
            var value = Attr(result, name);
            // Unreadable or null attributes are left out rather than stored as null. Keys become
            // camel case: "ErrorCount" turns into "errorCount".
            if (value != null) head[Camel(name)] = value;
        }

        var messages = new List<object>();
        try
        {
            var composition = result.GetComposition("Messages");
            if (composition != null)
                foreach (var m in (IEnumerable)composition)
                    messages.Add(new Dictionary<string, object?>
                    {
                        ["state"] = Attr((IEngineeringObject)m, "State"),
                        ["message"] = Attr((IEngineeringObject)m, "Message"),
                    });
        }
        catch (Exception) { /* result object without a message list */ }
        // The key is present only when there is at least one message.
        if (messages.Count > 0) head["messages"] = messages;
    }

    /// <summary>
    /// Assumes a non-empty name. It is only called with the fixed attribute names above.
    /// </summary>
    private static string Camel(string name) => char.ToLowerInvariant(name[0]) + name.Substring(1);

    private static string NoService(string service, PlcSoftware plc) =>
        $"PLC '{plc.Name}' does not expose {service} — the service exists from V17 on, and only on "
        + "a CPU that supports program alarms.";

    /// <summary>
    /// Output path for a new file: a rooted --file wins, a relative one lands in --out-dir.
    /// A file that is already there is deleted before the export writes a new one.
    /// </summary>
    private static string ResolveOut(string file, string? outDir, string extension)
    {
        if (string.IsNullOrWhiteSpace(file))
            throw new InvalidOperationException("--file is required (" + extension + " file).");

        // A relative file with no outDir resolves against the current directory. For example,
        // "a.xlsx" becomes "<cwd>\a.xlsx".
        var path = Path.IsPathRooted(file) ? file : Path.Combine(outDir ?? ".", file);
        // The check is case-insensitive, so "x.XLSX" passes. It runs on the combined path, so it
        // also applies to a rooted file.
        if (!path.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"--file must end in {extension} — Openness decides the format from the extension.");

        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        // The target folder is created up front. A path at a drive root has no directory name, so
        // the step is skipped there.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var full = Path.GetFullPath(path);
        // An existing file is deleted here, so the callers resolve the path after their language
        // check and service lookup: a refusal there leaves the file in place.
        if (File.Exists(full)) File.Delete(full);
        return full;
    }

    private static string ExistingFile(string file)
    {
        if (string.IsNullOrWhiteSpace(file))
            throw new InvalidOperationException("--file is required.");
        var path = Path.GetFullPath(file);
        if (!File.Exists(path)) throw new FileNotFoundException("File not found: " + path, path);
        return path;
    }
}
