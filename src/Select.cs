using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Tia.Core;

/// <summary>
/// Client-side <c>--select</c> projection. Reduces a result to the requested dotted paths.
/// A malformed selector is an error; paths that match nothing only produce warnings
/// (<c>selectMissing</c> and <c>selectKeys</c>).
/// </summary>
public static class Select
{
    private static readonly string[] AlwaysKept
        = { "error", "detail", "known", "exitCode", "ok", "file", "fileRel", "ms", "attachMs", "warnings", "applied", "action" };

    /// <summary>Project <paramref name="root"/> down to the comma-separated dotted <paramref name="spec"/>.</summary>
    public static object Project(object root, string spec)
    {
        // "[]" is stripped, so "devices[].name" and "devices.name" select the same thing.
        var paths = (spec ?? "").Split(',')
                                 .Select(p => p.Trim())
                                 .Where(p => p.Length > 0)
                                 .Select(p => p.Split('.').Select(s => s.Trim().Replace("[]", "")).ToArray())
                                 .ToList();
        // An empty spec or an empty step such as "a..b" is rejected.
        if (paths.Count == 0 || paths.Any(p => p.Any(s => s.Length == 0)))
            throw new System.ArgumentException(
                $"--select '{spec}': expected comma-separated dotted paths, e.g. \"devices[].name,count\".");

        var hit = new bool[paths.Count];                // set when a path's last step matches a key
        var projected = Walk(root, paths.Select((p, i) => new KeyValuePair<int, string[]>(i, p)).ToList(), hit, true);

        var missing = paths.Where((p, i) => !hit[i]).Select(p => string.Join(".", p)).ToList();
        if (missing.Count == 0) return projected;

        var keys = Keys(root);
        if (projected is IDictionary<string, object> dict) // warnings land on the enclosing context
        {
            dict["selectMissing"] = missing;
            dict["selectKeys"]    = keys;
            return dict;
        }
        var arr = projected as IList;                   // null for a scalar or null root, kept as items
        var wrap = new Dictionary<string, object> { ["selectMissing"] = missing, ["selectKeys"] = keys };
        // Items that all projected to empty objects become a count, e.g. three devices with no
        // matching keys give count 3. An empty list also gives count 0.
        if (arr != null && arr.Cast<object>().All(i => i is IDictionary<string, object> d && d.Count == 0)) wrap["count"] = arr.Count;
        else wrap["items"] = projected;
        return wrap;
    }

    /// <summary>Translate batch-envelope-relative selectors (<c>data.x</c>) to command-relative ones.</summary>
    public static string ForEnvelope(string spec)
        => spec is null ? null
            : string.Join(",", spec.Split(',').Select(p => {
                var t = p.Trim();
                // 5 is the length of "data.", so "data.count" becomes "count".
                return t.StartsWith("data.", System.StringComparison.OrdinalIgnoreCase) ? t.Substring(5) : t;
            }));

    /// <summary>Keys a selector could name: the root object's keys, or those of the first object in a root list.</summary>
    private static List<string> Keys(object root)
    {
        if (root is IList arr && root is not string) root = arr.Cast<object>().FirstOrDefault(i => i is IDictionary<string, object>);
        return root is IDictionary<string, object> dict ? dict.Keys.ToList() : new List<string>();
    }

    /// <summary>
    /// Keep fields matching the remaining path step; arrays map element-wise, a leaf steps as a pass-through.
    /// Same key at several nodes is kept independently at each — primary use is projecting a batch <c>results[]</c>.
    /// </summary>
    private static object Walk(object node, List<KeyValuePair<int, string[]>> paths, bool[] hit, bool top)
    {
        if (node is IList l && node is not string)
            return l.Cast<object>().Select(item => Walk(item, paths, hit, false)).ToList();
        if (node is not IDictionary<string, object> dict) return node;

        var keep = new Dictionary<string, object>();
        foreach (var kv in dict)
        {
            var hits = paths.Where(p => string.Equals(p.Value[0], kv.Key, System.StringComparison.OrdinalIgnoreCase)).ToList();
            // Status fields survive only in the root object, not inside root-list items, and are
            // compared case-sensitively, while path steps match case-insensitively.
            if (hits.Count == 0) { if (top && AlwaysKept.Contains(kv.Key)) keep[kv.Key] = kv.Value; continue; }
            // A path counts as found only when its last step matches a key. If a scalar is reached
            // before that, it passes through unchanged and the path is reported missing.
            foreach (var m in hits.Where(x => x.Value.Length == 1)) hit[m.Key] = true; // settled when first stepped-to
            var rest = hits.Where(p => p.Value.Length > 1).Select(p => new KeyValuePair<int, string[]>(p.Key, p.Value.Skip(1).ToArray())).ToList();
            // Naming the key itself keeps its whole value; deeper paths that start with the same
            // key are still walked under it, so they count as found where the value holds them.
            var walked = Walk(kv.Value, rest, hit, false);
            keep[kv.Key] = hits.Any(p => p.Value.Length == 1) ? kv.Value : walked;
        }
        return keep;
    }
}
