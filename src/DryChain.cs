using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Tia.Core
{
    // The dry chain: would this batch get past its first validation? It works out which objects
    // each planned step makes and names, and whether a "not found" error only blames an object
    // that an earlier step of the same batch creates.
    //
    // A planned verb's tolerance is the kind it creates (Made), not its name. When the reason
    // names its kind - "Block was not found" - a verb that creates another kind does not pass.
    // SaidKind reads the kind out of the marker itself.
    public static class DryChain
    {
        static readonly string[] TargetOptions = { "--name", "--station", "--path", "--member" };

        // How TIA says it cannot find something - English text and the Portuguese one TIA uses
        // on a pt-BR machine, which would otherwise blame the verb that only just created the
        // thing.
        static readonly string[] Markers = { "not found", "não existe" };

        // The kind a verb CREATES. A verb in the chain is tolerated for exactly the kind it
        // makes, not for its name: a name can be reused while it is still planned (one FB's
        // outputs are another FB's type), and tying the tolerance to the name would wave through
        // an object whose creating verb exists only later in the batch - a verb this machine has
        // never run.
        static readonly Dictionary<string, string> Made = new Dictionary<string, string>
        {
            { "import-source", "block" },
            { "import-ladder", "block" },
            { "create-instance-db", "block" },
            { "create-folder", "folder" },
            { "create-tag-table", "tag table" },
            { "add-tag", "tag" },
            { "add-device", "device" },
            { "add-device-group", "device group" },
            { "create-motion", "technology object" },
            { "add-db-member", "member" },
            { "create-unit", "unit" }
        };

        // The declaration header of an SCL source: the block's name, quoted or bare.
        static readonly Regex SourceHeader = new Regex(
            @"^\s*(?:FUNCTION_BLOCK|FUNCTION|ORGANIZATION_BLOCK|DATA_BLOCK|TYPE)\s+(?:""([^""]+)""|([^\s:""]+))",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);

        // The words a "not found" message uses for each kind of object.
        static readonly Dictionary<string, string[]> Said = new Dictionary<string, string[]>
        {
            { "block", new[] { "Block", "UDT", "DB", "iDB", "FB", "FC", "OB" } },
            { "folder", new[] { "folder" } },
            { "tag table", new[] { "Tag table" } },
            { "tag", new[] { "Tag" } },
            { "device", new[] { "Device", "PLC", "Item" } },
            { "device group", new[] { "Device group" } },
            { "technology object", new[] { "Technology object" } },
            { "member", new[] { "Member" } },
            { "unit", new[] { "Unit" } }
        };

        // Verbs that write the project without a transaction.
        public static readonly HashSet<string> NotTransacted = new HashSet<string>
        {
            "add-call", "add-connection", "add-db-member", "add-fb-param", "clone", "compile", "create-tag-table",
            "delete-db-member", "delete-fb-param", "delete-network", "edit-db-member", "import-alarm-classes",
            "import-doc", "import-project-texts", "import-unified-screen", "set-network", "set-portal-setting",
            "set-retain", "upload-station"
        };

        public static string Kind(string verb)
        {
            string kind;
            return verb != null && Made.TryGetValue(verb, out kind) ? kind : null;
        }

        // What an objection says it is, read from what it SAYS rather than chosen by the verb
        // that drew it: the kind whose word ends the text before the marker as a whole word,
        // in any case.
        static string SaidKind(string before)
        {
            // Trailing spaces and colons go first, so "Block : " ends in "Block".
            before = before.TrimEnd(' ', ':');
            foreach (KeyValuePair<string, string[]> kind in Said)
            foreach (string marker in kind.Value)
            if (before.EndsWith(marker, StringComparison.OrdinalIgnoreCase)
            && (before.Length == marker.Length || !char.IsLetterOrDigit(before[before.Length - marker.Length - 1]))) return kind.Key;
            // When no kind word ends the text, the caller applies no kind check.
            return null;
        }

        public static List<string> Targets(string[] step)
        {
            List<string> targets = new List<string>();
            // Delete steps and steps carrying --remove create nothing, so they name no targets.
            if (step.Length == 0 || step[0].StartsWith("delete-") || step.Contains("--remove")) return targets;
            // The loop stops one argument short, so step[i + 1] always exists. An option given
            // last, with no value, is ignored.
            for (int i = 1; i < step.Length - 1; i++)
            {
                // An import names the block in its own header; when no plain --name overrode it, the
                // object the batch creates is whatever the file says.
                if (step[i] == "--file" && step.Length > 0 && (step[0] == "import-source" || step[0] == "import-ladder")
                && !step.Contains("--name") && File.Exists(step[i + 1]))
                foreach (Match header in SourceHeader.Matches(File.ReadAllText(step[i + 1])))
                targets.Add(header.Groups[1].Success ? header.Groups[1].Value : header.Groups[2].Value);
                if (!TargetOptions.Contains(step[i])) continue;
                string value = step[i + 1];
                // A member may carry a suffix after ':'; only the part before it names the target.
                if (step[i] == "--member")
                {
                    int colon = value.IndexOf(':');
                    // colon > 0 keeps a value that starts with ':' whole. "Speed:Real" becomes
                    // "Speed".
                    if (colon > 0) value = value.Substring(0, colon);
                }
                // The whole value is kept as well, so "Folder/Block" yields both "Folder/Block"
                // and "Block".
                targets.Add(value);
                // A target may be a PATH - Folder/Block - and each segment after the first is a
                // target of its own; an escaped "\/" stays inside its segment.
                string[] segments = value.Replace("\\/", "\x1").Split('/');
                if (segments.Length > 1) targets.AddRange(
                    segments.Skip(1).Select(part => part.Replace("\x1", "/")));
            }
            // Empty names from "A//B" or a trailing '/' are dropped, and so are repeats.
            return targets.Where(t => t.Length > 0).Distinct().ToList();
        }

        // The planned step a "not found" error depends on: the latest planned name the message
        // quotes before its marker, unless the message names a kind that step does not create.
        // -1 when no planned step is blamed.
        public static int DependsOn(string error, IList<KeyValuePair<int, string>> planned, IDictionary<int, string> kinds = null)
        {
            if (string.IsNullOrEmpty(error)) return -1;
            int marker = -1, length = 0;
            // The earliest marker in the text wins, in either language.
            foreach (string candidate in Markers)
            {
                int index = error.IndexOf(candidate, StringComparison.OrdinalIgnoreCase);
                if (index >= 0 && (marker < 0 || index < marker))
                {
                    marker = index;
                    length = candidate.Length;
                }
            }
            if (marker < 0) return -1;
            // When a colon follows the marker, the text after it, up to a " (" detail, joins the
            // text searched for a name. "Block not found: 'Main' (x)" becomes "Block : 'Main'", so
            // 'Main' is found and the text before it, "Block : ", still yields the kind.
            string before = error.Substring(0, marker), after = error.Substring(marker + length);
            if (after.StartsWith(":"))
            {
                int detail = after.IndexOf(" (", StringComparison.Ordinal);
                before += detail > 0 ? after.Substring(0, detail) : after;
            }
            // The search runs from the latest planned step back, so a reused name blames its
            // latest planned step.
            for (int i = planned.Count - 1; i >= 0; i--)
            {
                string name = planned[i].Value;
                int at = before.IndexOf("'" + name + "'", StringComparison.OrdinalIgnoreCase);
                // TIA may quote the name behind a short kind prefix - 'DB Name' - so that form
                // counts as well.
                if (at < 0) {
                    // Only 1 to 4 letters and one space may precede the name. The name is escaped,
                    // so its characters match literally.
                    Match bare = Regex.Match(before, "\'[A-Za-z]{1,4} " + Regex.Escape(name) + "\'", RegexOptions.IgnoreCase);
                    if (!bare.Success) continue;
                    at = bare.Index;
                }
                string tolerated;
                string said;
                // A step is passed over only when all three are known and differ: kinds were
                // supplied, the step creates a kind, and the message names a kind. "Tag 'Speed'
                // not found" skips a step that makes a block named Speed and goes on to earlier
                // steps.
                if (kinds != null && kinds.TryGetValue(planned[i].Key, out tolerated) && tolerated != null && (said = SaidKind(before.Substring(0, at))) != null && said != tolerated) continue;
                return planned[i].Key;
            }
            return -1;
        }

        // --from takes the step INDEX the batch PRINTED when it stopped - over the nonblank,
        // uncommented steps, counting from 0 - and that is the only index this runner uses: a
        // resume that counted source lines instead would start one step early past every
        // comment and blank line and re-apply a step that had gone through.
        public static int From(string value, int count)
        {
            // Without --from, the batch starts at step 0.
            if (value == null) return 0;
            int from;
            // Values that are not numbers, are negative, or are count or more are refused. With no
            // steps at all, every value is refused.
            if (!int.TryParse(value, out from) || from < 0 || from >= count) throw new ArgumentException("--from takes the step index the batch printed, 0 to " + (count - 1) + " (steps count from 0; blank and '#' lines are not steps), not '" + value + "'.");
            return from;
        }

        // The steps from --from on that apply a NotTransacted verb. --apply is the option every
        // such verb writes a project through: a step without it writes nothing.
        public static List<int> OutsideTransaction(IList<string[]> steps, int from)
        {
            List<int> outside = new List<int>();
            // from is expected to have passed From. Each step needs at least its verb.
            for (int i = from; i < steps.Count; i++)
                if (NotTransacted.Contains(steps[i][0]) && steps[i].Contains("--apply")) outside.Add(i);
            return outside;
        }

        // The command line that resumes the batch at a step: an earlier --from and its value
        // are dropped, the new one is appended, and arguments holding whitespace are quoted.
        public static string Resume(IList<string> args, int step)
        {
            List<string> replay = new List<string>();
            // An earlier --from is skipped together with the argument after it.
            for (int i = 0; i < args.Count; i++) { if (args[i] == "--from") { i++; continue; } replay.Add(args[i]); }
            replay.Add("--from");
            replay.Add(step.ToString());
            return "tia " + string.Join(" ", replay.Select(a => a.Length > 0 && a.Any(char.IsWhiteSpace) ? "\"" + a + "\"" : a));
        }

        // Marks the dialogs raised since a point with the step that raised them.
        public static void Stamp(IList<Dictionary<string, object>> dialogs, int since, int step)
        {
            // Dialogs from index since to the end get the step, and a step set earlier is
            // overwritten. When since is at or past the count, nothing changes.
            for (int d = since; d < dialogs.Count; d++) dialogs[d]["step"] = step;
        }
    }
}
