using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Tia.Core
{
    /// <summary>
    /// Value lists are declared once, in a help line: `--simulation on|off`. Every `--option a|b|c`
    /// on the line adds its values to that option's group; several options on one line each get
    /// their own group. Values compare case-insensitively.
    /// </summary>
    public static class OptionEnums
    {
        /// <summary>
        /// Matches an option name starting with a lowercase letter, a space, then at least two
        /// values joined by '|', followed by whitespace, ']' or end of line. `[--simulation
        /// on|off]` yields "--simulation" → {on, off}; a single value like `--file X` never
        /// matches.
        /// </summary>
        static readonly Regex Pattern = new Regex(@"(--[a-z][a-z0-9-]*) ([A-Za-z0-9_]+(?:\|[A-Za-z0-9_]+)+)(?=[\s\]]|$)", RegexOptions.Compiled);

        public static Dictionary<string, HashSet<string>> FromLine(string line)
        {
            var groups = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            // A null line gives an empty dictionary rather than throwing.
            foreach (Match m in Pattern.Matches(line ?? ""))
            {
                HashSet<string> into;
                // Option names are keyed case-sensitively, but a repeated option merges into one
                // case-insensitive set.
                if (!groups.TryGetValue(m.Groups[1].Value, out into)) groups[m.Groups[1].Value] = into = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var alt in m.Groups[2].Value.Split('|')) into.Add(alt);
            }
            return groups;
        }

        public static string Refusal(string option, string value, IEnumerable<string> allowed)
        {
            return option + " wants one of: " + string.Join(", ", allowed) + " (got '" + value + "').";
        }
    }
}
