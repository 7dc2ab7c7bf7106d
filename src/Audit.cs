using System.Collections.Generic;
using System.Linq;

namespace Tia.Core
{
    /// <summary>
    /// One check of a rule set (the screen lint's S1..S9): its title, whether it passed, how many
    /// findings it has and the findings themselves, at most max of them.
    /// </summary>
    public static class Audit
    {
        /// <summary>
        /// The answer of one check. max caps the findings listed (a negative max lists all; the
        /// count in findings is always the whole); count is how many things the check looked at,
        /// -1 when it does not say.
        /// </summary>
        public static object Check(string title, List<string> findings, int max, int count)
        {
            findings = findings ?? new List<string>();
            var answer = new Dictionary<string, object>
            {
                { "check", title },
                { "ok", findings.Count == 0 },
                { "findings", findings.Count },
            };
            if (count >= 0) answer["checked"] = count;
            if (findings.Count > 0)
            {
                var shown = max < 0 ? findings : findings.Take(max).ToList();
                answer["list"] = shown;
                // What max left out is counted, so a capped list is never read as the whole.
                if (shown.Count < findings.Count) answer["more"] = findings.Count - shown.Count;
            }
            return answer;
        }

        /// <summary>A check that did not run: it passes nothing and fails nothing, and says why.</summary>
        public static object Skipped(string title, string reason)
        {
            return new Dictionary<string, object>
            {
                { "check", title },
                { "ok", true },
                { "findings", 0 },
                { "skipped", reason },
            };
        }
    }
}
