/*
 * Lints one exported screen document against layout, naming, color, faceplate, font and tag rules,
 * and returns a report with one result per rule. Run does the work. It classifies the screen by
 * size, then walks each item once, adding text findings to lists indexed by rule number. After
 * that it compares every pair of item boxes for overlap and checks the collected tag references
 * against an optional tag set. Small helpers read attributes, parts and compositions from the
 * nested dictionaries, so a missing section reads as empty and a missing number as 0. TagNames
 * builds the tag set that Run can take.
 */
namespace Tia.Core
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Newtonsoft.Json;

    public static class ScreenLint
    {
        /// <summary>
        /// Height of the process band: 104 + 712 = 816, which is where the alarms band in Zones
        /// starts.
        /// </summary>
        private const int ContentH = 712;
        private const int Grid = 8;
        private const int Gap = 16;
        /// <summary>
        /// A 1920 x 712 screen fits these popup bounds too, but Run gives it the process zone
        /// because the content-screen test comes first.
        /// </summary>
        private const int PopupW = 1920, PopupH = 712;

        // The faceplates we author, with the size each was measured at in the GUI.
        // Drawing one at another size throws its layout away; add a row per type we use.
        static readonly Dictionary<string, int[]> Faceplates = new Dictionary<string, int[]>(StringComparer.Ordinal)
        {
            { "LBC_MotorStarterBasic", new[] { 350, 185 } },
            { "LBC_TwoWayActuatorBasic", new[] { 350, 185 } },
        };

        // The interface property each faceplate type must have bound.
        static readonly Dictionary<string, string> Bindings = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "LBC_MotorStarterBasic", "moduleInterface" },
            { "LBC_TwoWayActuatorBasic", "moduleInterface" },
        };

        /// <summary>
        /// Each row holds the name, then Left, Top, Width and Height as boxed ints. The bands stack
        /// without gaps from 0 to 1080 and are searched in this order, so the first band that
        /// wholly holds a box wins.
        /// </summary>
        static readonly object[][] Zones =
        {
            new object[] { "header", 0, 0, 1920, 104 },
            new object[] { "process", 0, 104, 1920, ContentH },
            new object[] { "alarms", 0, 816, 1920, 200 },
            new object[] { "navigation", 0, 1016, 1920, 64 },
        };

        // Alarm colors a threshold may carry; everything else reads grey #FF808080.
        static readonly string[] Abnormal = { "#FFD01200", "#FFFFBC00", "#FFFF00FF" };
        // Font sizes we author: 20 title, 13 label or value, 11 note.
        static readonly double[] TextSizes = { 11, 13, 20 };
        /// <summary>
        /// Name applies this to any name that is not a GUI counter: a letter, then letters, digits
        /// or underscores.
        /// </summary>
        static readonly Regex Identifier = new Regex(@"^[A-Za-z][A-Za-z0-9_]*$");
        static readonly Regex ScreenCounter = new Regex(@"^Screen_\d+$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Eight hex digits with alpha first; Colors reads the pairs as A, R, G and B.
        /// </summary>
        static readonly Regex Color = new Regex(@"^#[0-9A-Fa-f]{8}$");
        /// <summary>
        /// Group 1 captures the quoted item name, and group 2 the assigned text up to a semicolon
        /// or the end of the line.
        /// </summary>
        static readonly Regex ShowsItem = new Regex(@"Screen\.Items\(""([^""]+)""\)\.Visible\s*=\s*([^;\r\n]+)");

        // The interface entries of a faceplate; nested Properties are flattened into dotted keys.
        static IEnumerable<KeyValuePair<string, Dictionary<string, object>>> Interface(Dictionary<string, object> item)
        {
            // The walk is depth-first over a stack, so siblings come out in reverse of their
            // listed order, and a parent is yielded before any of its children.
            var stack = new Stack<KeyValuePair<string, Dictionary<string, object>>>();
            Push(stack, item, "Interface", "");
            while (stack.Count > 0)
            {
                var entry = stack.Pop();
                // An entry with a Properties composition is yielded, then its children. Their keys
                // come out dotted, such as "moduleInterface.Speed".
                bool inner = Section(entry.Value, "compositions").Any(p => p.Key == "Properties");
                // Children are pushed before the parent is yielded and are popped on later turns
                // of the loop.
                if (inner) Push(stack, entry.Value, "Properties", entry.Key + ".");
                yield return entry;
            }
        }

        /// <summary>
        /// Each dictionary in the named composition list is pushed, keyed by the prefix plus its
        /// property or name. A missing composition, or one that is not a list, pushes nothing.
        /// </summary>
        static void Push(Stack<KeyValuePair<string, Dictionary<string, object>>> stack, Dictionary<string, object> node, string composition, string prefix)
        {
            var comps = Section(node, "compositions").ToDictionary(k => k.Key, k => k.Value);
            object list;
            if (comps.TryGetValue(composition, out list) && list is IList)
                foreach (var child in ((IList)list).OfType<Dictionary<string, object>>())
                    stack.Push(new KeyValuePair<string, Dictionary<string, object>>(prefix + Key(child), child));
        }

        // The faceplate type name: ContainedType after its last backslash.
        static string FaceplateType(Dictionary<string, object> item)
        {
            var contained = Attr(item, "ContainedType") as string;
            // 'Folder\LBC_MotorStarterBasic' gives 'LBC_MotorStarterBasic'. With no backslash,
            // LastIndexOf returns -1 and the whole string is kept. A null or empty ContainedType
            // gives null, and S6 reports that.
            return string.IsNullOrEmpty(contained) ? null : contained.Substring(contained.LastIndexOf('\\') + 1);
        }

        static string Key(Dictionary<string, object> m)
        {
            object key;
            // Property is preferred over name; an entry with neither is keyed '?'.
            return m.TryGetValue("property", out key) || m.TryGetValue("name", out key) ? Convert.ToString(key) : "?";
        }

        /// <summary>
        /// tags may be null, and then S7 is reported as skipped instead of run. max is handed
        /// unchanged to every Audit.Check.
        /// </summary>
        public static Dictionary<string, object> Run(Dictionary<string, object> doc, ICollection<string> tags, int max)
        {
            UnifiedScreenFile.Check(doc);
            string screen = (string)doc["screen"];
            var items = UnifiedScreenFile.Items(doc);
            // S1 sizes, S2 zones, S3 grid and overlap, S4 palette, S5 names, S6 faceplates, S9 fonts, S7 tags.
            // S8 has no check, so its bucket stays empty.
            var buckets = Enumerable.Range(0, 10).Select(_ => new List<string>()).ToArray();

            // A screen is a full top-level screen, the process content or a popup.
            double screenW = Num(doc, "Width"), screenH = Num(doc, "Height");
            // Only exact pixel sizes set the screen kind. A 1920 x 712 screen is both processZone
            // and popup.
            bool topLevel = screenW == 1920 && screenH == 1080;
            bool processZone = screenW == 1920 && screenH == ContentH;
            // Any positive size up to 1920 x 712 passes. A 0 x 0 screen, which is what missing
            // Width and Height read as, fails all three tests.
            bool popup = screenW > 0 && screenH > 0 && screenW <= PopupW && screenH <= PopupH;
            if (!topLevel && !processZone && !popup)
                buckets[1].Add(screen + ": screen is " + screenW + " x " + screenH + "; fix: 1920 x 1080 top-level, 1920 x " + ContentH + " content or at most " + PopupW + " x " + PopupH + " popup");
            // The screen name is checked against the screen counter pattern, and the screen's own
            // attributes are color-checked before any item.
            Name(screen, true, null, buckets[5]);
            Colors(doc, screen, false, buckets[4]);

            var placed = new List<KeyValuePair<string, double[]>>();
            var usedTags = new List<string>();
            int skippedOverlaps = 0;
            foreach (var item in items)
            {
                // A missing or non-string name reads as '?', so several unnamed items share that
                // key in placed and in ViewGroups.
                string name = item.ContainsKey("name") ? (item["name"] as string ?? "?") : "?";
                // kind is read through the indexer, so every item needs that key. A non-string
                // value reads as empty.
                string kind = item["kind"] as string ?? "";

                // A circle is drawn from its center and radius, not from Left/Top/Width/Height: judge its bounds.
                double radius = Num(item, "Radius");
                // Center 100, 100 with radius 20 gives the box (80, 80, 40, 40). A circle without
                // a positive radius falls back to Left, Top, Width and Height.
                var box = kind == "HmiCircle" && radius > 0
                    ? new[] { Num(item, "CenterX") - radius, Num(item, "CenterY") - radius, 2 * radius, 2 * radius }
                    : new[] { Num(item, "Left"), Num(item, "Top"), Num(item, "Width"), Num(item, "Height") };
                // placed gets exactly one entry per item, in item order, so the overlap pass can
                // use one index for both placed and items.
                placed.Add(new KeyValuePair<string, double[]>(name, box));
                // An item that ends exactly on the right or bottom edge passes: 1800 + 120 = 1920
                // is not greater than 1920.
                if (box[0] < 0 || box[1] < 0 || box[0] + box[2] > screenW || box[1] + box[3] > screenH)
                    buckets[1].Add(name + ": " + Box(box) + " leaves the " + screenW + " x " + screenH + " screen; fix: move it inside");

                string zone = null;
                double[] zoneBox = null;
                // On a content screen, the whole screen is the process zone with origin 0, 0. A
                // popup gets no zone, so the zone, margin and pitch checks below never apply to
                // it.
                if (processZone) { zone = "process"; zoneBox = new double[] { 0, 0, 1920, ContentH }; }
                else if (topLevel)
                {
                    // A box at Top 900 with Height 100 lies inside the alarms band, 816 to 1016.
                    // At Top 780 it spans process and alarms, so no band matches.
                    var inZone = Zones.FirstOrDefault(z => Inside(box, Rect(z)));
                    if (inZone == null)
                        buckets[2].Add(name + ": " + Box(box) + " crosses zone bands (header 0-104, process 104-816, alarms 816-1016, navigation 1016-1080); fix: keep it inside one zone");
                    else
                    {
                        zone = (string)inZone[0]; zoneBox = Rect(inZone);
                        if (zone == "alarms" && kind != "HmiAlarmControl")
                            buckets[2].Add(name + ": " + kind + " in the alarm zone; fix: only an HmiAlarmControl goes there");
                    }
                }

                // A faceplate at its native size is exempt from the size grid.
                int[] ownSize = null;
                // Only a faceplate container gets a type, and a type missing from Faceplates
                // leaves ownSize null.
                var faceplateType = kind == "HmiFaceplateContainer" ? FaceplateType(item) : null;
                if (faceplateType != null) Faceplates.TryGetValue(faceplateType, out ownSize);
                // Width and height must both match exactly, so 350 x 184 for a 350 x 185 type is
                // not native.
                bool nativeSize = ownSize != null && box[2] == ownSize[0] && box[3] == ownSize[1];

                // Line shapes and mirrors skip both grid rules. The native-size exemption covers
                // only Width and Height, so a faceplate's Left and Top must still be multiples of
                // 8. Because % works on doubles, a fractional Left such as 16.5 fails.
                if (!Shape(kind) && !Mirror(item) && (box[0] % Grid != 0 || box[1] % Grid != 0))
                    buckets[3].Add(name + ": Left/Top " + box[0] + ", " + box[1] + " off the " + Grid + " grid; fix: multiples of " + Grid);
                if (!nativeSize && !Shape(kind) && !Mirror(item) && (box[2] % Grid != 0 || box[3] % Grid != 0))
                    buckets[3].Add(name + ": Width/Height " + box[2] + " x " + box[3] + " off the " + Grid + " grid; fix: multiples of " + Grid);

                // An item that fills the zone exactly is exempt. Otherwise each of the four edge
                // distances must be at least 16, so Left 8 on a content screen is reported because
                // 8 - 0 < 16.
                if (zone == "process" && !box.SequenceEqual(zoneBox) &&
                    (box[0] - zoneBox[0] < Gap || box[1] - zoneBox[1] < Gap ||
                     zoneBox[0] + zoneBox[2] - box[0] - box[2] < Gap || zoneBox[1] + zoneBox[3] - box[1] - box[3] < Gap))
                    buckets[3].Add(name + ": " + Box(box) + " closer than " + Gap + " to the process zone edge; fix: keep " + Gap + " from it");

                if (zone == "process" && ownSize != null) // the pitch is the native size rounded up to the grid plus the gap
                {
                    // For 350 x 185: ceil(350 / 8) * 8 + 16 = 352 + 16 = 368, and ceil(185 / 8) *
                    // 8 + 16 = 192 + 16 = 208.
                    double pitchX = Math.Ceiling((double)ownSize[0] / Grid) * Grid + Gap, pitchY = Math.Ceiling((double)ownSize[1] / Grid) * Grid + Gap;
                    // Offsets count from the zone origin plus the 16 margin. Valid Lefts are 16,
                    // 384, 752 and so on. On a top-level screen the process zone starts at 104, so
                    // valid Tops there are 120, 328, 536 and so on. A type with no native size is
                    // never pitch-checked.
                    if ((box[0] - zoneBox[0] - Gap) % pitchX != 0 || (box[1] - zoneBox[1] - Gap) % pitchY != 0)
                        buckets[3].Add(name + ": " + Box(box) + " off the " + pitchX + " x " + pitchY + " faceplate pitch; fix: Left " + (zoneBox[0] + Gap) + " + k*" + pitchX + ", Top " + (zoneBox[1] + Gap) + " + k*" + pitchY);
                }

                // The threshold flag starts false here and turns true only under a Thresholds
                // composition.
                Colors(item, name, false, buckets[4]);
                Name(name, false, kind, buckets[5]);

                // S9 fonts: 20 title, 13 label or value, 11 note.
                var font = Section(item, "parts").FirstOrDefault(p => p.Key == "Font").Value as Dictionary<string, object>;
                // Only a Font part that has a Size attribute is checked. A Size that does not
                // parse reads as 0, which is not an allowed size, so it is reported.
                if (font != null && Attr(font, "Size") != null && !TextSizes.Contains(Num(font, "Size")))
                    buckets[9].Add(name + ": font size " + Num(font, "Size").ToString(CultureInfo.InvariantCulture) + "; fix: 20 title, 13 label or value, 11 note");

                if (kind == "HmiFaceplateContainer")
                {
                    // The three S6 size findings exclude one another, tested in order: no type, no
                    // known native size, wrong size.
                    if (faceplateType == null) buckets[6].Add(name + ": no ContainedType; fix: instantiate a library faceplate type");
                    else if (ownSize == null) buckets[6].Add(name + ": type " + faceplateType + " has no native size in BOAS-TELAS; fix: measure it in the GUI and add a row");
                    else if (!nativeSize) buckets[6].Add(name + ": " + box[2] + " x " + box[3] + ", native " + ownSize[0] + " x " + ownSize[1] + "; fix: set the native size, never scaled");
                    // When a type has no Bindings row, nothing must be bound, and every
                    // non-constant interface value is collected as a tag, not only the bound one.
                    string binding = null;
                    if (faceplateType != null) Bindings.TryGetValue(faceplateType, out binding);
                    {
                        bool bound = false;
                        foreach (var part in Interface(item))
                        {
                            string value = Attr(part.Value, "Value") as string;
                            // The binding counts as set when Value is non-empty or when a
                            // dynamizations key is present, even an empty one. Only an undotted
                            // key can equal the binding name, so nested members never satisfy it.
                            if (part.Key == binding) bound = !string.IsNullOrEmpty(value) || part.Value.ContainsKey("dynamizations");
                            // Entries are stored as 'item|tag'. Value 'Motor01_Interface' on
                            // FP_M01 gives 'FP_M01|Motor01_Interface', while '0' or 'true' is a
                            // literal and is skipped.
                            if ((binding == null || part.Key == binding) && !string.IsNullOrEmpty(value) && !IsConstant(value)) usedTags.Add(name + "|" + value);
                        }
                        if (binding != null && !bound)
                            buckets[6].Add(name + ": interface " + binding + " is not bound; fix: set it to the <tag>_Interface HMI tag");

                    }
                }

                // S7 tags: the tags the item's dynamizations reference.
                TagsIn(item, name, usedTags);
            }

            // The screen's own dynamizations are credited to the screen name. TagsIn skips the
            // items key, so item dynamizations are not counted a second time here.
            TagsIn(doc, screen, usedTags);
            // Built before the overlap pass so the view-button exemption can look up both names of
            // a pair.
            var views = ViewGroups(items);
            // S3 overlap: an overlap passes when one item is a transparent click layer or a mirror, both are
            // line shapes, a rectangle frames the other, or the items are shown by different view buttons.
            for (int i = 0; i < placed.Count; i++)
            {
                for (int j = i + 1; j < placed.Count; j++)
                {
                    double[] a = placed[i].Value, b = placed[j].Value;
                    // The comparisons are strict, so boxes that only share an edge do not overlap:
                    // Left 0 with Width 100 and Left 100 stay apart.
                    if (a[0] < b[0] + b[2] && b[0] < a[0] + a[2] && a[1] < b[1] + b[3] && b[1] < a[1] + a[3])
                    {
                        // The frame test tries only items[i] as the rectangle, so a frame must
                        // come earlier in the item list than what it frames. The view exemption
                        // needs both names to be shown by scripts, with no shower in common. Pnl_A
                        // shown only by Btn_A and Pnl_B shown only by Btn_B pass, but one button
                        // that shows both does not.
                        bool exempt = Overlay(items[i]) || Overlay(items[j])
                            || Mirror(items[i]) || Mirror(items[j])
                            || (Shape(items[i]["kind"] as string) && Shape(items[j]["kind"] as string))
                            || (items[i]["kind"] as string == "HmiRectangle" && Inside(b, a))
                            || (views.TryGetValue(placed[i].Key, out var shownFirst) && views.TryGetValue(placed[j].Key, out var shownSecond)
                                && !shownFirst.Overlaps(shownSecond));
                        // Exempt pairs are only counted, and the count is attached to the S3
                        // result at the end.
                        if (exempt) { skippedOverlaps++; continue; }
                        buckets[3].Add(placed[i].Key + ": overlaps " + placed[j].Key + "; fix: move one of them apart");
                    }
                }
            }

            // With no tag set, nothing is looked up. Repeats of the same item and tag are reported
            // once.
            if (tags != null)
                foreach (var pair in usedTags.Distinct())
                {
                    // Splits at the first '|', the separator Run and TagsIn place between owner
                    // and tag.
                    int at = pair.IndexOf('|');
                    string tag = pair.Substring(at + 1);
                    if (!Exists(tag, tags)) buckets[7].Add(pair.Substring(0, at) + ": tag '" + tag + "' is not in the tag list; fix: add-unified-tag first");
                }

            var checks = new List<object>();
            checks.Add(Audit.Check("S1 resolution: screen size, items inside it", buckets[1], max, -1));
            // When the screen size fits none of the three kinds, S2 is reported as skipped rather
            // than run.
            checks.Add((topLevel || processZone || popup)
                ? Audit.Check("S2 zones: one zone per item, alarm zone for the alarm control", buckets[2], max, -1)
                : Audit.Skipped("S2 zones: one zone per item, alarm zone for the alarm control", "screen size is not 1920 x 1080, 1920 x " + ContentH + " or a popup (S1)"));
            checks.Add(Audit.Check("S3 grid: " + Grid + " grid, no overlap, " + Gap + " margin, faceplate pitch", buckets[3], max, -1));
            checks.Add(Audit.Check("S4 palette: static colors grey, thresholds grey or alarm", buckets[4], max, -1));
            checks.Add(Audit.Check("S5 names without counters", buckets[5], max, -1));
            checks.Add(Audit.Check("S6 faceplates: type, native size, interface bound", buckets[6], max, -1));
            // Only S7 passes a count, the number of distinct item-and-tag pairs; the other checks
            // pass -1.
            checks.Add(tags != null ? Audit.Check("S7 tags exist", buckets[7], max, usedTags.Distinct().Count()) : Audit.Skipped("S7 tags exist", "no --tags: pass the list-unified-tags JSON"));
            checks.Add(Audit.Check("S9 text sizes: 20 title, 13 label, 11 note", buckets[9], max, -1));

            // The cast needs each Audit result to be a Dictionary<string, object>. The fixed order
            // above puts S3 at index 2.
            var list = checks.Cast<Dictionary<string, object>>().ToList();
            if (skippedOverlaps > 0) list[2]["skippedOverlaps"] = skippedOverlaps;
            // ok needs every check to be ok, findings sums all the checks, and complete is false
            // when S2 or S7 was skipped.
            return new Dictionary<string, object> { { "screen", screen }, { "items", items.Count }, { "ok", list.All(c => (bool)c["ok"]) }, { "findings", list.Sum(c => (int)c["findings"]) }, { "complete", list.All(c => !c.ContainsKey("skipped")) }, { "checks", list } };
        }

        // The tag names in a list-unified-tags JSON.
        public static HashSet<string> TagNames(object json)
        {
            // Names compare without regard to case, so when Run is given this set, the S7 lookups
            // ignore case too.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A root that is itself a list is treated as a tag list.
            CollectTags(json, names, json is IList);
            return names;
        }

        // Only strings and tag or name entries directly under a "tags" list count.
        static void CollectTags(object node, HashSet<string> names, bool tagList)
        {
            // A list passes its flag on to each child, so nested lists under tags still count.
            // Strings outside a tag list are ignored.
            if (node is IList)
            {
                foreach (var child in (IList)node)
                    if (child is string) { if (tagList) names.Add((string)child); }
                    else CollectTags(child, names, tagList);
                return;
            }
            var item = node as System.Collections.Generic.IDictionary<string, object>;
            if (item == null) return;
            object tag;
            // In a tag list, a dictionary adds its tag value when that key exists, and otherwise
            // its name, provided the value is a string. {"tags": [{"name": "A"}, "B"]} yields A
            // and B.
            if (tagList && (item.TryGetValue("tag", out tag) || item.TryGetValue("name", out tag)) && tag is string) names.Add((string)tag);
            // Only the value under a 'tags' key starts a tag list. Every other value is walked
            // with the flag off, so a name field elsewhere is never taken as a tag.
            foreach (var pair in item) CollectTags(pair.Value, names, pair.Key == "tags");
        }

        static bool Exists(string tag, ICollection<string> tags)
        {
            if (tag.StartsWith("@") || tags.Contains(tag)) return true; // @arg / @tmpl are placeholders, exempt.
            int cut = tag.IndexOfAny(new[] { '.', '[' });
            // Motor1.Speed or Motor1[2] passes when Motor1 is listed. The cut > 0 test keeps a
            // name that starts with '.' or '[' from being cut to an empty base.
            return cut > 0 && tags.Contains(tag.Substring(0, cut)); // a member counts when its base tag exists
        }

        // A number or a boolean is a literal; anything else is a tag.
        static bool IsConstant(string value)
        {
            double n;
            // Parsing uses the invariant culture, so '1.5' and '1e3' are literals, and 'True'
            // counts because case is ignored.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out n)
                || value.Equals("true", StringComparison.OrdinalIgnoreCase)
                || value.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// At most one finding is added: a counter name, or else a non-identifier. For kind
        /// HmiButton, 'Button_3' and 'HmiButton_3' match in any case. 'M01-Speed' is no counter but
        /// fails the identifier rule. A screen named 'Screen_12' is a counter.
        /// </summary>
        static void Name(string name, bool screen, string kind, List<string> found)
        {
            // GUI counters: Screen_<n> for a screen, <Kind>_<n> or Hmi<Kind>_<n> for an item,
            // where Kind is the item kind without its leading "Hmi".
            if (screen ? ScreenCounter.IsMatch(name)
                       : Regex.IsMatch(name, "^(Hmi)?" + Regex.Escape(kind == null ? "" : (kind.StartsWith("Hmi") ? kind.Substring(3) : kind)) + @"_\d+$", RegexOptions.IgnoreCase))
                found.Add(name + ": GUI counter name; fix: name it after the equipment or function (" + (screen ? "Screen_Motores" : "FP_M01, M01_Speed, Btn_Motores") + ")");
            else if (!Identifier.IsMatch(name)) found.Add(name + ": not an identifier; fix: letters, digits and _ only, starting with a letter");
        }

        // Static colors are grey; a threshold that runs the alarm states carries those alarm colors.
        static void Colors(Dictionary<string, object> node, string path, bool threshold, List<string> found)
        {
            // Only attributes that hold an eight-digit hex string are judged here. Parts and
            // compositions follow recursively with dotted paths such as 'Btn.Font' or
            // 'Rect.Thresholds[1]'.
            foreach (var pair in Section(node, "attributes"))
            {
                var value = pair.Value as string;
                if (value == null || !Color.IsMatch(value)) continue; // placeholders and other textual attributes
                // Uppercased so that '#ffd01200' also matches the Abnormal entries.
                value = value.ToUpperInvariant();
                int a = Convert.ToInt32(value.Substring(1, 2), 16), r = Convert.ToInt32(value.Substring(3, 2), 16);
                int g = Convert.ToInt32(value.Substring(5, 2), 16), b = Convert.ToInt32(value.Substring(7, 2), 16);
                // Grey means R, G and B differ by at most 16. #FF808080 has a spread of 0 and
                // #FF808890 a spread of 16, so both pass; #FFD01200 has 208 and goes on to the
                // checks below. Alpha 0 is skipped whatever the RGB.
                if (a == 0 || Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) <= 16) continue; // transparent, or grey within rounding
                if (threshold && Abnormal.Contains(value)) continue; // an alarm color in a threshold is the point
                found.Add(path + ": " + pair.Key + " " + value + (threshold ? " is not grey or an alarm color; fix: #FF808080, #FFD01200, #FFFFBC00 or #FFFF00FF" : " is not grey; fix: #FF808080 (color only through a dynamization)"));
            }

            foreach (var part in Section(node, "parts"))
                if (part.Value is Dictionary<string, object>) Colors((Dictionary<string, object>)part.Value, path + "." + part.Key, threshold, found);

            foreach (var composition in Section(node, "compositions"))
            {
                // A composition value that is not a list is treated as empty.
                foreach (var entry in (composition.Value as IList ?? new object[0]).OfType<Dictionary<string, object>>())
                {
                    // Only a real bool false skips the threshold; a missing or string Enable keeps
                    // it.
                    if (composition.Key == "Thresholds" && Attr(entry, "Enable") is bool && !(bool)Attr(entry, "Enable"))
                        continue; // a disabled threshold never shows

                    // Once inside Thresholds, the flag stays true for everything nested below it.
                    Colors(entry, path + "." + composition.Key + "[" + Key(entry) + "]", threshold || composition.Key == "Thresholds", found);
                }
            }
        }

        // Tag references in tag dynamizations; items and notCaptured are not walked.
        static void TagsIn(object node, string owner, List<string> used)
        {
            // Only dictionaries and lists are walked; any other value ends that branch.
            var item = node as Dictionary<string, object>;
            if (item != null)
            {
                object tagKind;
                if (item.TryGetValue("kind", out tagKind) && "TagDynamization".Equals(tagKind))
                    used.Add(owner + "|" + (Attr(item, "Tag") as string));
                // Nested items and notCaptured subtrees are skipped, so each item's tags are
                // gathered only by its own call.
                foreach (var pair in item)
                    if (pair.Key != "items" && pair.Key != "notCaptured") TagsIn(pair.Value, owner, used);
            }
            else if (node is IList) foreach (var child in (IList)node) TagsIn(child, owner, used);
        }

        // A zone's Left, Top, Width and Height.
        static double[] Rect(object[] zone) { return new[] { (double)(int)zone[1], (int)zone[2], (int)zone[3], (int)zone[4] }; }
        /// <summary>
        /// Edges may touch: a box equal to the zone counts as inside it.
        /// </summary>
        static bool Inside(double[] r, double[] z) { return r[0] >= z[0] && r[1] >= z[1] && r[0] + r[2] <= z[0] + z[2] && r[1] + r[3] <= z[1] + z[3]; }
        /// <summary>
        /// Formats Left, Top, Width and Height with the invariant culture, such as (80, 80, 40,
        /// 40).
        /// </summary>
        static string Box(double[] r) { return "(" + string.Join(", ", r.Select(v => v.ToString(CultureInfo.InvariantCulture))) + ")"; }

        // Item name -> the items whose event scripts show it through
        // "Screen.Items("<name>").Visible = <value>"; an assignment of false hides it and does not count.
        static Dictionary<string, HashSet<string>> ViewGroups(List<Dictionary<string, object>> items)
        {
            // Keyed by the name of the shown item; each value is the set of item names whose
            // scripts show it.
            var groups = new Dictionary<string, HashSet<string>>();
            foreach (var item in items)
            {
                var events = item.ContainsKey("events") ? item["events"] as IList : null;
                if (events == null) continue;
                foreach (var handler in events.OfType<Dictionary<string, object>>())
                    foreach (Match hit in ShowsItem.Matches(handler.ContainsKey("script") ? handler["script"] as string ?? "" : ""))
                    {
                        // Only the exact text false, after trimming, counts as hiding; 'False' or
                        // a variable counts as showing.
                        if (hit.Groups[2].Value.Trim() == "false") continue; // hiding is not showing
                        // One set per shown name, so a button that shows the same item twice is
                        // recorded once.
                        if (!groups.TryGetValue(hit.Groups[1].Value, out var shown)) groups[hit.Groups[1].Value] = shown = new HashSet<string>();
                        shown.Add(item.ContainsKey("name") ? item["name"] as string ?? "?" : "?");
                    }
            }

            return groups;
        }

        // A mirror: a "geo" named line shape, circle or custom widget without events or dynamizations.
        static bool Mirror(Dictionary<string, object> item)
        {
            var kind = item["kind"] as string;
            var name = item.ContainsKey("name") ? item["name"] as string ?? "" : "";
            // The name must start with lower-case 'geo' under an ordinal compare, and the kind
            // must be line-like, a circle or a custom widget. Events and dynamizations must then
            // be absent, empty, or not lists.
            if (!name.StartsWith("geo", StringComparison.Ordinal) || !(Shape(kind) || kind == "HmiCircle" || kind == "HmiCustomWidgetContainer")) return false;
            object events, dynamizations;
            if (item.TryGetValue("events", out events) && events is IList && ((IList)events).Count > 0) return false;
            return !(item.TryGetValue("dynamizations", out dynamizations) && dynamizations is IList && ((IList)dynamizations).Count > 0);
        }

        // A button with a transparent back color and no text draws nothing: an invisible click layer, safe to overlap.
        static bool Overlay(Dictionary<string, object> item)
        {
            string color = Attr(item, "BackColor") as string, text = Attr(item, "Text") as string;
            // The '#00' prefix is a zero alpha. The text must be absent, empty, or one of the two
            // empty-paragraph markups shown.
            return item["kind"] as string == "HmiButton" && color != null && color.Length == 9 && color.StartsWith("#00")
                && (string.IsNullOrEmpty(text) || text == "<body><p/></body>" || text == "<body><p></p></body>");
        }

        // Line-like kinds, exempt from the grid.
        static bool Shape(string kind) { return kind == "HmiLine" || kind == "HmiPolyline" || kind == "HmiPolygon"; }

        /// <summary>
        /// Gives the named attribute's value, or null when that attribute or the whole attributes
        /// section is missing.
        /// </summary>
        static object Attr(Dictionary<string, object> node, string name) { return Section(node, "attributes").FirstOrDefault(a => a.Key == name).Value; }

        /// <summary>
        /// Missing or unparseable values read as 0. Numbers and numeric strings both parse through
        /// their invariant text.
        /// </summary>
        static double Num(Dictionary<string, object> node, string name) { var v = Attr(node, name); double n; return v == null ? 0 : (double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out n) ? n : 0); }

        /// <summary>
        /// Gives the named child dictionary's entries, or an empty sequence when the key is missing
        /// or holds anything but a Dictionary&lt;string, object&gt;, so callers never get null.
        /// </summary>
        static IEnumerable<KeyValuePair<string, object>> Section(Dictionary<string, object> node, string key) { object value; return node.TryGetValue(key, out value) && value is Dictionary<string, object> ? (Dictionary<string, object>)value : Enumerable.Empty<KeyValuePair<string, object>>(); }
    }
}
