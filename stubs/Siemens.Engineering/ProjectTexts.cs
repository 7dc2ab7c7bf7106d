// Stand-in for the TIA Portal Openness API: the project's languages, its text categories and the
// project-text (translation) export/import, and the object identifiers. A project text is a
// MultilingualText (UnifiedCommon.cs) child, group MultilingualTexts, of the object it belongs to:
// its Category attribute names the text category by identifier, its items hold the text per
// Language (culture name). The "xlsx" of the project texts is the stand-in's plain table
// (StandinTable, AlarmTexts.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Siemens.Engineering
{
    /// <summary>
    /// What the callers hold a project as (the stand-in Project is the one object behind it).
    /// </summary>
    public partial interface ProjectBase : IEngineeringObject
    {
        LanguageSettings LanguageSettings { get; }
        TextCategoryComposition TextCategories { get; }
        void ExportProjectTexts(FileInfo path, Language sourceLanguage, List<Language> targetLanguages, List<TextCategory> categories, List<IEngineeringObject> objects);
        ProjectTextResult ImportProjectTexts(FileInfo path, bool updateSourceLanguage);
    }

    public partial class Project : ProjectBase
    {
        public TextCategoryComposition TextCategories { get { return Composition<TextCategoryComposition>("TextCategories"); } }

        const string TextsTitle = "project texts";

        /// <summary>
        /// One row per multilingual text of the objects (and everything under them) in the categories:
        /// the object's path, the category, the source text, then the target texts.
        /// </summary>
        public void ExportProjectTexts(FileInfo path, Language sourceLanguage, List<Language> targetLanguages, List<TextCategory> categories, List<IEngineeringObject> objects)
        {
            var wanted = new HashSet<string>(categories.Select(c => c.Identifier), StringComparer.Ordinal);
            var cultures = new List<string> { sourceLanguage.Culture.Name };
            cultures.AddRange(targetLanguages.Select(l => l.Culture.Name).Where(c => !cultures.Contains(c)));
            var rows = new List<IList<string>>();
            foreach (var owner in objects.OfType<EngineeringObject>().SelectMany(StandinTree.Walk).Distinct())
                foreach (var text in owner.Group("MultilingualTexts").OfType<MultilingualText>().Where(t => wanted.Contains(t.Get<string>("Category") ?? "")))
                    rows.Add(new[] { StandinTree.PathOf(owner), text.Get<string>("Category") }.Concat(cultures.Select(c => text.TextIn(c))).ToList());
            StandinTable.Write(path, TextsTitle, new[] { "Object", "Category" }.Concat(cultures).ToList(), rows);
        }

        /// <summary>
        /// Sets the target texts of the file (the source text too with updateSourceLanguage) on the
        /// objects it names; what could not be placed goes to the log beside the file.
        /// </summary>
        public ProjectTextResult ImportProjectTexts(FileInfo path, bool updateSourceLanguage)
        {
            List<string> columns;
            var rows = StandinTable.Read(path, TextsTitle, "Error when calling method 'ImportProjectTexts' of type '" + GetType().FullName + "'. ", out columns, "Object", "Category");
            var active = LanguageSettings.ActiveLanguages.Select(l => l.Culture.Name).ToList();
            var log = new List<string>();
            var cultures = new List<string>();
            for (int i = 2; i < columns.Count; i++)
            {
                if (i == 2 && !updateSourceLanguage) continue;
                if (active.Contains(columns[i], StringComparer.OrdinalIgnoreCase)) cultures.Add(columns[i]);
                else log.Add("Warning: " + columns[i] + " is not an active language of the project; its column is skipped.");
            }
            var owners = StandinTree.Walk(this).ToList();
            int set = 0;
            foreach (var row in rows)
            {
                var owner = owners.FirstOrDefault(o => StandinTree.PathOf(o) == row["Object"]);
                var text = owner?.Group("MultilingualTexts").OfType<MultilingualText>().FirstOrDefault(t => t.Get<string>("Category") == row["Category"]);
                if (text == null) { log.Add("Warning: no " + row["Category"] + " text on '" + row["Object"] + "'; row skipped."); continue; }
                foreach (var c in cultures) text.SetTextIn(c, row[c]);
                set++;
            }
            log.Insert(0, "Info: " + set + " texts imported in " + cultures.Count + " language(s).");
            string logFile = path.FullName + ".log";
            File.WriteAllLines(logFile, log);
            var result = new ProjectTextResult();
            result.Set("State", log.Count > 1 ? ProjectTextResultState.Warning : ProjectTextResultState.Success);
            result.Set("Path", logFile);
            return result;
        }
    }

    public partial class LanguageSettings
    {
        // The attribute names the culture; the language is the active one of that culture.
        public Language EditingLanguage { get { return ActiveLanguages.FirstOrDefault(l => l.Get<string>("Culture") == Get<string>("EditingLanguage")); } }
    }

    public class TextCategoryComposition : EngineeringComposition<TextCategory> { }

    public class TextCategory : EngineeringObject
    {
        public string Identifier { get { return Get<string>("Identifier"); } }
    }

    public partial class MultilingualText
    {
        internal string TextIn(string culture)
        {
            return Items.FirstOrDefault(i => i.Get<string>("Language") == culture)?.Text ?? "";
        }

        // The item of the language, made when the text has none in it yet.
        internal void SetTextIn(string culture, string text)
        {
            var item = Items.FirstOrDefault(i => i.Get<string>("Language") == culture);
            if (item == null)
            {
                item = new MultilingualTextItem();
                item.Set("Language", culture);
                Add("Items", item);
            }
            item.Text = text;
        }
    }

    public enum ProjectTextResultState { Success, Warning, Error }

    public class ProjectTextResult : EngineeringObject
    {
        public ProjectTextResultState State { get { return Get<ProjectTextResultState>("State"); } }
        public FileInfo Path { get { var p = Get<string>("Path"); return p == null ? null : new FileInfo(p); } }
    }

    /// <summary>
    /// The project's service for object identifiers: an object's identifier is its seeded
    /// ObjectIdentifier attribute, else one drawn from its type and its path in the project.
    /// </summary>
    public class ObjectIdentifierProvider : EngineeringObject
    {
        public string GetIdentifier(IEngineeringObject obj)
        {
            var o = (EngineeringObject)obj;
            object seeded;
            if (o.Attributes.TryGetValue("ObjectIdentifier", out seeded) && seeded != null) return StandinState.Text(seeded);
            using (var sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(o.GetType().FullName + ":" + StandinTree.PathOf(o)));
                return string.Concat(hash.Take(8).Select(b => b.ToString("X2")));
            }
        }

        /// <summary>The object of the project with that identifier, or null.</summary>
        public IEngineeringObject Find(string identifier)
        {
            var project = StandinTable.ProjectOf(this);
            return project == null ? null : StandinTree.Walk(project).Skip(1).FirstOrDefault(o => GetIdentifier(o) == identifier);
        }
    }

    internal static class StandinTree
    {
        /// <summary>The object and everything under it, parents before children.</summary>
        internal static IEnumerable<EngineeringObject> Walk(EngineeringObject o)
        {
            yield return o;
            foreach (var child in o.Children.Values.SelectMany(g => g).ToList())
                foreach (var d in Walk(child)) yield return d;
        }

        /// <summary>The names from below the project down to the object, joined with '/'.</summary>
        internal static string PathOf(EngineeringObject o)
        {
            var names = new List<string>();
            for (IEngineeringObject at = o; at != null && !(at is Project); at = at.Parent)
                names.Insert(0, ((EngineeringObject)at).Name ?? at.GetType().Name);
            return string.Join("/", names);
        }
    }
}
