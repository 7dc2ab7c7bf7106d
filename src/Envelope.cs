using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Tia.Core {
    /// <summary>The shape by which an operator tells what a command did without re-reading it.</summary>
    public static class Envelope {
        /// <summary>
        /// A sample shows at most this many rows per list and this many characters of JSON.
        /// </summary>
        public const int SampleRows = 3;
        public const int SampleChars = 160;

        /// <summary>Sample of what a read returned. Lists are cut, also the lists under a dictionary's keys.</summary>
        public static string ValueSample(object result) {
            // Null and string results get no sample at all.
            if (result == null || result is string) return "";
            object shown = result;
            IList list = result as IList;
            // A 10-item list is shown as its first 3 items.
            if (list != null) shown = list.Cast<object>().Take(SampleRows).ToList();
            else if (result is IDictionary<string, object>) {
                var cut = new Dictionary<string, object>();
                foreach (KeyValuePair<string, object> kv in (IDictionary<string, object>)result) {
                    IList items = kv.Value as IList;
                    // Only lists one level down are cut. Deeper nesting is serialized whole.
                    cut[kv.Key] = items != null ? items.Cast<object>().Take(SampleRows).ToList() : kv.Value;
                }
                shown = cut;
            }
            string json = JsonConvert.SerializeObject(shown);
            // A 200-character JSON is shown as its first 160 characters plus "...".
            return "  = " + (json.Length <= SampleChars ? json : json.Substring(0, SampleChars) + "...");
        }

        /// <summary>How a command reports. When the verb owns its format the option is ignored; otherwise the option, then <paramref name="env"/>, and when neither is set "v2" for an agent and "v1" otherwise. <paramref name="option"/> is the already-parsed option, or null when absent.</summary>
        public static string Format(bool verbOwnsFormat, string option, string env, bool agent) {
            // The environment value still applies when the verb owns its format. For example,
            // (false, null, null, true) gives "v2".
            string f = verbOwnsFormat ? null : option;
            if (f == null) {
                f = env ?? (agent ? "v2" : "v1");
            }
            return f;
        }

        // --- v2 envelope: one shape for every verb ---

        static readonly string[] ErrorKeys = {"error", "detail", "known", "exitCode", "causes", "api", "type", "internal", "at"};
        static readonly HashSet<string> WriteWords = new HashSet<string>(StringComparer.Ordinal) { "create", "override", "replace", "delete", "remove", "add", "rename", "move", "update", "change", "set", "write", "import" };

        /// <summary>Shapes one verb's output: protocol keys move to the top level and result keys go under <c>data</c>, so a consumer reads one place instead of guessing where a field landed.</summary>
        public static Dictionary<string, object> Wrap(string verb, object plain) {
            var env = new Dictionary<string, object> { ["verb"] = verb };
            var d = plain as IDictionary<string, object>;
            // An answer that is not a dictionary is always ok, with action "read".
            if (d == null) {
                // A bare list or value reads the same way as the dictionaries, under data
                var asData = plain as IList != null && !(plain is string)
                    ? new Dictionary<string, object> { ["items"] = plain, ["count"] = ((IList)plain).Count }
                    : new Dictionary<string, object> { ["value"] = plain };
                env["ok"] = true;
                env["action"] = "read";
                env["data"] = asData;
                env["warnings"] = new List<string>();
                env["next"] = null;
                return env;
            }
            var data = new Dictionary<string, object>(d);
            bool hasError = data.ContainsKey("error") && data["error"] != null;
            // A numeric failed count above zero makes the answer not ok even when there is no
            // error key.
            object n; bool hasFailed = data.TryGetValue("failed", out n) && n is IConvertible && Convert.ToInt64(n) > 0;
            env["ok"] = !hasError && !hasFailed;
            env["action"] = ActionOf(data);
            // Error keys move to the top only when an error is present. A successful answer keeps
            // keys such as "type" or "at" under data.
            if (hasError) foreach (string key in ErrorKeys) if (data.ContainsKey(key)) { env[key] = data[key]; data.Remove(key); }
            env["data"] = data;
            // This runs after data is stored, and env holds the same dictionary. The warnings
            // removed here therefore also disappear from env.data.
            env["warnings"] = TakeWarnings(data);
            env["next"] = Take(data, "next");
            foreach (string key in new[] { "ms", "attachMs" }) if (data.ContainsKey(key)) env[key] = Take(data, key);
            return env;
        }

        internal static string ActionOf(IDictionary<string, object> d) {
            object action;
            // A string action wins, then a boolean applied, and "read" is the fallback.
            if (d.TryGetValue("action", out action) && action is string) return (string)action;
            object applied;
            if (d.TryGetValue("applied", out applied) && applied is bool) return (bool)applied ? "applied" : "dry-run";
            return "read";
        }

        /// <summary>If the action is not a plan but <c>applied</c> says false, name the action as "would". Only a write: a verb whose <c>applied</c> is about something else is not a plan.</summary>
        public static string Planned(string action, IDictionary<string, object> d) {
            object applied;
            // Only the first word is matched, ordinal and case-sensitive. "delete block" with
            // applied false becomes "would delete block", while "read" stays as it is.
            return action != null && d != null && d.TryGetValue("applied", out applied) && object.Equals(applied, false) && WriteWords.Contains(action.Split(' ')[0]) ? "would " + action : action;
        }

        /// <summary>The counts a verb reported, flattened so both shapes read the same: per-drive lists collapse into total drives and findings, count-only verdicts become findings, answers with <c>errors</c>/<c>warnings</c> counts keep both.</summary>
        public static string Acceptance(IDictionary<string, object> d) {
            object drives = null, checks = null, f, w, n, s;
            // The per-drive form needs both drives and checks. With only checks, the count-only
            // form below applies.
            bool counted = d.TryGetValue("drives", out drives) && d.TryGetValue("checks", out checks) && checks is IEnumerable;
            if (counted) {
                // Only int findings are summed. Any other numeric type counts as 0.
                int findings = ((IEnumerable)checks).OfType<IDictionary<string, object>>().Sum(c => { object v; return c.TryGetValue("findings", out v) && v is int ? (int)v : 0; });
                return "drives=" + drives + " findings=" + findings + (d.TryGetValue("complete", out f) && object.Equals(f, false) ? " incomplete" : "");
            }
            if (d.TryGetValue("checks", out checks) && checks is IEnumerable && d.TryGetValue("findings", out n) && n is int)
                return "findings=" + n + (d.TryGetValue("complete", out f) && object.Equals(f, false) ? " incomplete" : "");
            if (d.TryGetValue("errors", out f) && f is int && d.TryGetValue("warnings", out w) && w is int)
                return (d.TryGetValue("state", out s) && s != null ? "state=" + s + " " : "") + "errors=" + f + " warnings=" + w;
            return null;
        }

        /// <summary>Moves the values under warning-named keys (<c>warnings</c>, <c>warning</c> and keys ending in "Warning") into one list; counts stay where they are.</summary>
        internal static List<string> TakeWarnings(IDictionary<string, object> d) {
            var all = new List<string>();
            foreach (string k in d.Keys.ToList()) {
                bool warns = k == "warnings";
                if (!warns && k != "warning" && !k.EndsWith("Warning", StringComparison.Ordinal)) continue;
                // A numeric value under a warning key is a count, so it stays in data.
                if (d[k] is int || d[k] is long) continue;
                object value = Take(d, k);
                var list = value as IList;
                // Null items are dropped, and dictionary items are flattened to text.
                if (list != null && !(value is string)) all.AddRange(list.Cast<object>().Where(x => x != null).Select(x => x as string ?? Flatten(x)));
                else if (value != null) all.Add((warns || k == "warning") ? value.ToString() : k + ": " + value);
            }
            return all;
        }

        /// <summary>A command recorded in a batch: once the batch holds its digest, the written answer drops its sample <c>head</c> and takes the counts from the batch.</summary>
        public static void RunStub(IDictionary<string, object> written, IDictionary<string, object> batch) {
            // Without a digest the written answer is left untouched, head included.
            if (batch == null || !batch.ContainsKey("digest")) return;
            written.Remove("head");
            // The batch values overwrite whatever the written answer already had under these keys.
            foreach (string k in new[] { "steps", "failed", "pending", "aborted", "transaction", "resume", "digest", "errors" }) if (batch.ContainsKey(k)) written[k] = batch[k];
        }

        // A warning recorded as {code, detail} is a nested dictionary in a list; string-casting it would return its type name.
        static string Flatten(object x) {
            var dict = x as IDictionary<string, object>;
            // For example, {code=A, detail=B} becomes "code=A; detail=B".
            return dict == null ? x.ToString() : string.Join("; ", dict.Select(kv => kv.Key + "=" + kv.Value));
        }

        static object Take(IDictionary<string, object> d, string key) {
            object value;
            if (!d.TryGetValue(key, out value)) return null;
            d.Remove(key);
            return value;
        }
    }
}
