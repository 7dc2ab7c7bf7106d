// Stand-in for the TIA Portal Openness API: a PLC's alarm text lists, its instance alarm texts and
// the alarm classes, with the services that move them through files. The "xlsx" and "dat" files are
// the stand-in's own plain tables (StandinTable); an import reads them back. A text in a language
// is the attribute named after its culture ("en-US") on the object that holds it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Siemens.Engineering.SW.Alarm;
using Siemens.Engineering.SW.Alarm.TextLists;

namespace Siemens.Engineering.SW
{
    public partial class PlcSoftware
    {
        // Every PLC has the group; a state file that leaves it out gets an empty one.
        public PlcAlarmTextlistGroup PlcAlarmTextlistGroup { get { return Child<PlcAlarmTextlistGroup>("PlcAlarmTextlistGroup") ?? Add("PlcAlarmTextlistGroup", new PlcAlarmTextlistGroup()); } }
    }
}

namespace Siemens.Engineering
{
    public static class EngineeringObjectCompositions
    {
        /// <summary>The children an object holds under the named group, or null when it holds no such group.</summary>
        public static IEngineeringComposition GetComposition(this IEngineeringObject owner, string name)
        {
            var o = owner as EngineeringObject;
            if (o == null || !o.Children.ContainsKey(name)) return null;
            return new EngineeringComposition { Owner = o, GroupName = name };
        }
    }

    /// <summary>
    /// The stand-in's "xlsx" and "dat" files: a title line naming what the file holds, then
    /// tab-separated rows, the first of them the column names.
    /// </summary>
    internal static class StandinTable
    {
        internal static void Write(FileInfo path, string title, IList<string> columns, IEnumerable<IList<string>> rows)
        {
            if (path.Directory != null) path.Directory.Create();
            var lines = new List<string> { "# tia stand-in: " + title, string.Join("\t", columns.Select(Escape)) };
            lines.AddRange(rows.Select(r => string.Join("\t", r.Select(Escape))));
            File.WriteAllLines(path.FullName, lines);
        }

        /// <summary>The rows as column name to value; a file of another kind, or without the required columns, is refused.</summary>
        internal static List<Dictionary<string, string>> Read(FileInfo path, string title, string method, out List<string> columns, params string[] required)
        {
            if (!path.Exists) throw new EngineeringTargetInvocationException(method + "The file '" + path.FullName + "' does not exist.");
            var lines = File.ReadAllLines(path.FullName).Where(l => l.Length > 0).ToList();
            if (lines.Count < 2 || lines[0] != "# tia stand-in: " + title)
                throw new EngineeringTargetInvocationException(method + "The file '" + path.FullName + "' holds no " + title + ".");
            columns = lines[1].Split('\t').Select(Unescape).ToList();
            foreach (var r in required)
                if (!columns.Contains(r)) throw new EngineeringTargetInvocationException(method + "The file '" + path.FullName + "' has no column " + r + ".");
            var names = columns;
            return lines.Skip(2).Select(l =>
            {
                var cells = l.Split('\t');
                var row = new Dictionary<string, string>(StringComparer.Ordinal);
                for (int i = 0; i < names.Count; i++) row[names[i]] = i < cells.Length ? Unescape(cells[i]) : "";
                return row;
            }).ToList();
        }

        static string Escape(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "").Replace("\n", "\\n");
        }

        static string Unescape(string s)
        {
            var b = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    b.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c);
                }
                else b.Append(s[i]);
            }
            return b.ToString();
        }

        internal static string Text(EngineeringObject o, string attribute)
        {
            object v;
            return o.Attributes.TryGetValue(attribute, out v) && v != null ? StandinState.Text(v) : "";
        }

        /// <summary>The project an object sits in, up its parents.</summary>
        internal static Project ProjectOf(IEngineeringObject o)
        {
            for (var at = o; at != null; at = at.Parent)
                if (at is Project) return (Project)at;
            return null;
        }
    }
}

namespace Siemens.Engineering.SW.Alarm
{
    public enum PlcAlarmTextXlsxExportOption { ExportInstanceTexts }

    /// <summary>What an alarm text or alarm class export/import did: state, counts and messages.</summary>
    public class PlcAlarmExportImportResult : EngineeringObject
    {
        internal static PlcAlarmExportImportResult Of(List<KeyValuePair<string, string>> messages)
        {
            var r = new PlcAlarmExportImportResult();
            int errors = messages.Count(m => m.Key == "Error"), warnings = messages.Count(m => m.Key == "Warning");
            r.Set("State", errors > 0 ? "Error" : warnings > 0 ? "Warning" : "Success");
            r.Set("LogFilePath", null);
            r.Set("ErrorCount", errors);
            r.Set("WarningCount", warnings);
            r.Group("Messages");
            foreach (var m in messages)
            {
                var message = new PlcAlarmExportImportResultMessage();
                message.Set("State", m.Key);
                message.Set("Message", m.Value);
                r.Add("Messages", message);
            }
            return r;
        }
    }

    public class PlcAlarmExportImportResultMessage : EngineeringObject { }

    /// <summary>An instance alarm text: Name is the alarm ("Motor1_DB.Fault"), a culture attribute its text.</summary>
    public class PlcAlarmInstanceText : EngineeringObject { }

    /// <summary>The PLC's service for its instance alarm texts; they are held under it, group InstanceTexts.</summary>
    public class PlcAlarmTextProvider : EngineeringObject
    {
        const string Title = "instance alarm texts";

        List<PlcAlarmInstanceText> Texts { get { return Group("InstanceTexts").OfType<PlcAlarmInstanceText>().ToList(); } }

        string Method(string name) { return "Error when calling method '" + name + "' of type '" + GetType().FullName + "'. "; }

        public PlcAlarmExportImportResult ExportInstanceTextsToXlsx(FileInfo path, List<Language> languages, PlcAlarmTextXlsxExportOption option)
        {
            var texts = Texts;
            if (texts.Count == 0)
                throw new EngineeringTargetInvocationException(Method("ExportInstanceTextsToXlsx") + "There is no exportable alarm in '" + (Parent as EngineeringObject)?.Name + "'.");
            var cultures = languages.Select(l => l.Culture.Name).ToList();
            StandinTable.Write(path, Title, new[] { "Alarm" }.Concat(cultures).ToList(),
                texts.Select(t => (IList<string>)new[] { t.Name }.Concat(cultures.Select(c => StandinTable.Text(t, c))).ToList()));
            return PlcAlarmExportImportResult.Of(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("Info", texts.Count + " instance texts exported in " + cultures.Count + " language(s).") });
        }

        public PlcAlarmExportImportResult ImportInstanceTextsFromXlsx(FileInfo path, List<Language> languages)
        {
            List<string> columns;
            var rows = StandinTable.Read(path, Title, Method("ImportInstanceTextsFromXlsx"), out columns, "Alarm");
            var messages = new List<KeyValuePair<string, string>>();
            var cultures = new List<string>();
            foreach (var l in languages)
            {
                if (columns.Contains(l.Culture.Name)) cultures.Add(l.Culture.Name);
                else messages.Add(new KeyValuePair<string, string>("Warning", "The file has no column for " + l.Culture.Name + "."));
            }
            int done = 0;
            foreach (var row in rows)
            {
                string alarm = row["Alarm"];
                var text = Texts.FirstOrDefault(t => t.Name == alarm);
                if (text == null) { messages.Add(new KeyValuePair<string, string>("Warning", "Alarm '" + alarm + "' not found in '" + (Parent as EngineeringObject)?.Name + "'; row skipped.")); continue; }
                foreach (var c in cultures) text.Set(c, row[c]);
                done++;
            }
            messages.Insert(0, new KeyValuePair<string, string>("Info", done + " instance texts imported in " + cultures.Count + " language(s)."));
            return PlcAlarmExportImportResult.Of(messages);
        }
    }

    public class AlarmClass : EngineeringObject { }

    /// <summary>The alarm classes of the project (or PLC) that holds the service; they are held under it, group AlarmClasses.</summary>
    public class AlarmClassDataProvider : EngineeringObject
    {
        const string Title = "alarm classes";

        string Method(string name) { return "Error when calling method '" + name + "' of type '" + GetType().FullName + "'. "; }

        public PlcAlarmExportImportResult Export(FileInfo path)
        {
            var classes = Group("AlarmClasses").OfType<AlarmClass>().ToList();
            var columns = new List<string> { "Name" };
            columns.AddRange(classes.SelectMany(c => c.Attributes.Keys).Where(k => k != "Name").Distinct());
            StandinTable.Write(path, Title, columns, classes.Select(c => (IList<string>)columns.Select(k => StandinTable.Text(c, k)).ToList()));
            return PlcAlarmExportImportResult.Of(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("Info", classes.Count + " alarm classes exported.") });
        }

        /// <summary>A class of the file replaces the same-named one, or is added.</summary>
        public PlcAlarmExportImportResult Import(FileInfo path)
        {
            List<string> columns;
            var rows = StandinTable.Read(path, Title, Method("Import"), out columns, "Name");
            var messages = new List<KeyValuePair<string, string>>();
            int made = 0, replaced = 0;
            foreach (var row in rows)
            {
                string name = row["Name"];
                if (name.Length == 0) { messages.Add(new KeyValuePair<string, string>("Error", "A row has no Name; skipped.")); continue; }
                var existing = Group("AlarmClasses").OfType<AlarmClass>().FirstOrDefault(c => c.Name == name);
                if (existing != null) { existing.Delete(); replaced++; } else made++;
                var alarmClass = new AlarmClass();
                foreach (var kv in row.Where(kv => kv.Value.Length > 0)) alarmClass.Attributes[kv.Key] = StandinState.Infer(kv.Value);
                Add("AlarmClasses", alarmClass);
            }
            messages.Insert(0, new KeyValuePair<string, string>("Info", made + " alarm classes added, " + replaced + " replaced."));
            return PlcAlarmExportImportResult.Of(messages);
        }
    }
}

namespace Siemens.Engineering.SW.Alarm.TextLists
{
    public class PlcAlarmUserTextlistComposition : EngineeringComposition<PlcAlarmUserTextlist> { }
    public class PlcAlarmSystemTextlistComposition : EngineeringComposition<PlcAlarmSystemTextlist> { }

    public class PlcAlarmTextlistGroup : EngineeringObject
    {
        public PlcAlarmUserTextlistComposition PlcAlarmUserTextlists { get { return Composition<PlcAlarmUserTextlistComposition>("PlcAlarmUserTextlists"); } }
        public PlcAlarmSystemTextlistComposition PlcAlarmSystemTextlists { get { return Composition<PlcAlarmSystemTextlistComposition>("PlcAlarmSystemTextlists"); } }
    }

    /// <summary>A text list (Name, ID, ListRange, Comment); its entries are held in group Entries.</summary>
    public class PlcAlarmUserTextlist : EngineeringObject { }
    public class PlcAlarmSystemTextlist : EngineeringObject { }

    /// <summary>One entry of a text list: Range ("0" or "1-5"), a culture attribute its text.</summary>
    public class PlcAlarmTextlistEntry : EngineeringObject { }

    /// <summary>The PLC's service that moves its text lists through an xlsx file.</summary>
    public class PlcAlarmTextListProvider : EngineeringObject
    {
        const string Title = "alarm text lists";

        string Method(string name) { return "Error when calling method '" + name + "' of type '" + GetType().FullName + "'. "; }

        PlcAlarmTextlistGroup Lists { get { return ((PlcSoftware)Parent).PlcAlarmTextlistGroup; } }

        IEnumerable<KeyValuePair<string, EngineeringObject>> All()
        {
            return Lists.PlcAlarmUserTextlists.Select(l => new KeyValuePair<string, EngineeringObject>("user", l))
                .Concat(Lists.PlcAlarmSystemTextlists.Select(l => new KeyValuePair<string, EngineeringObject>("system", l)));
        }

        /// <summary>Every text list, in every active language of the project.</summary>
        public PlcAlarmExportImportResult ExportToXlsx(FileInfo path)
        {
            var project = StandinTable.ProjectOf(this);
            var languages = project == null ? new List<Language>() : project.LanguageSettings.ActiveLanguages.ToList();
            return Write(path, All().ToList(), languages, "ExportToXlsx");
        }

        public PlcAlarmExportImportResult ExportToXlsx(FileInfo path, List<string> names, List<Language> languages)
        {
            var all = All().ToList();
            var picked = new List<KeyValuePair<string, EngineeringObject>>();
            foreach (var name in names)
            {
                var hit = all.Where(l => l.Value.Name == name).ToList();
                if (hit.Count == 0)
                    throw new EngineeringTargetInvocationException(Method("ExportToXlsx") + "Text list '" + name + "' not found in '" + ((PlcSoftware)Parent).Name + "'.");
                picked.AddRange(hit);
            }
            return Write(path, picked, languages, "ExportToXlsx");
        }

        PlcAlarmExportImportResult Write(FileInfo path, List<KeyValuePair<string, EngineeringObject>> lists, List<Language> languages, string method)
        {
            if (lists.Count == 0)
                throw new EngineeringTargetInvocationException(Method(method) + "There is no text list on the following item: " + ((PlcSoftware)Parent).Name + ".");
            var cultures = languages.Select(l => l.Culture.Name).ToList();
            var rows = new List<IList<string>>();
            foreach (var l in lists)
                foreach (var e in l.Value.Group("Entries"))
                    rows.Add(new[] { l.Value.Name, l.Key, StandinTable.Text(l.Value, "ListRange"), StandinTable.Text(e, "Range") }
                        .Concat(cultures.Select(c => StandinTable.Text(e, c))).ToList());
            StandinTable.Write(path, Title, new[] { "TextList", "Kind", "ListRange", "Range" }.Concat(cultures).ToList(), rows);
            return PlcAlarmExportImportResult.Of(new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("Info", lists.Count + " text lists, " + rows.Count + " entries exported.") });
        }

        /// <summary>
        /// User text lists of the file are created; an existing one has its entries replaced with
        /// Override and is left alone otherwise. System text lists are read-only.
        /// </summary>
        public PlcAlarmExportImportResult ImportFromXlsx(FileInfo path, ImportOptions options)
        {
            List<string> columns;
            var rows = StandinTable.Read(path, Title, Method("ImportFromXlsx"), out columns, "TextList", "Kind", "ListRange", "Range");
            var cultures = columns.Skip(4).ToList();
            var messages = new List<KeyValuePair<string, string>>();
            int made = 0, replaced = 0;
            foreach (var list in rows.GroupBy(r => r["TextList"]))
            {
                if (list.Any(r => r["Kind"] == "system"))
                {
                    messages.Add(new KeyValuePair<string, string>("Warning", "Text list '" + list.Key + "' is a system text list, read-only; skipped."));
                    continue;
                }
                var users = Lists.PlcAlarmUserTextlists;
                var existing = users.Find(list.Key);
                if (existing != null && (options & ImportOptions.Override) == 0)
                {
                    messages.Add(new KeyValuePair<string, string>("Error", "Text list '" + list.Key + "' exists; import with Override to replace it."));
                    continue;
                }
                PlcAlarmUserTextlist target = existing;
                if (target == null)
                {
                    target = users.Create(list.Key);
                    target.Set("ID", users.Select(u => u.Get<int>("ID")).DefaultIfEmpty(0).Max() + 1);
                    made++;
                }
                else
                {
                    target.Group("Entries").Clear();
                    replaced++;
                }
                string range = list.First()["ListRange"];
                if (range.Length > 0) target.Set("ListRange", range);
                foreach (var r in list)
                {
                    var entry = new PlcAlarmTextlistEntry();
                    entry.Set("Range", r["Range"]);
                    foreach (var c in cultures) entry.Set(c, r[c]);
                    target.Add("Entries", entry);
                }
            }
            messages.Insert(0, new KeyValuePair<string, string>("Info", made + " text lists created, " + replaced + " replaced."));
            return PlcAlarmExportImportResult.Of(messages);
        }
    }
}
