using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Tia.Core
{
    // REQUIREMENTS.json is a contract about one interlock area: it states what the
    // logic has to guarantee, never how it is realised.
    //
    // What is checked is the small shared vocabulary:
    //   - `when` names a tag, a qualified tag ("LOY_FENV_M for 1 s"),
    //     <EQUIPMENT> on|off, or the literal own breaker open.
    //   - `stop` is an equipment, a group or each.
    //   - `modes` is all, auto or local.
    //   - `except` names action ids.
    //   - `on` is a state in `states`.
    //   - `set` keys are equipment or <GROUP>.service, and their values on/off.
    public class RequirementsConfig
    {
        public string                                  Area         { get; set; }
        public Dictionary<string, RequirementEquipment> Equipment   { get; set; } = new Dictionary<string, RequirementEquipment>();
        public Dictionary<string, RequirementState>     States      { get; set; } = new Dictionary<string, RequirementState>();
        public List<RequirementInterlock>               Interlocks  { get; set; } = new List<RequirementInterlock>();
        public List<RequirementAction>                  Actions     { get; set; } = new List<RequirementAction>();
    }

    public class RequirementEquipment
    {
        public string Kind  { get; set; }
        public string Group { get; set; }
    }

    public class RequirementState
    {
        // A condition on tags, or on another action's state.
        public string When { get; set; }
    }

    public class RequirementInterlock
    {
        public string            Ref    { get; set; }
        public string            Id     { get; set; }
        // An equipment, a group, or "each": which equipment's service is stopped.
        public string            Stop   { get; set; }
        public string            When   { get; set; }
        // all: in both modes; auto: outside manual mode; local: only in manual.
        public string            Modes  { get; set; } = "all";
        public List<string>      Except { get; set; } = new List<string>();
    }

    public class RequirementAction
    {
        public string Ref { get; set; }
        public string Id  { get; set; }
        // A key of `states`.
        public string On  { get; set; }
        // An equipment or <GROUP>.service, with on|off.
        public Dictionary<string, string> Set { get; set; } = new Dictionary<string, string>();
        // Latch for a reset, timer for a hold ("reset hold 5 s"). One of the two.
        public string For         { get; set; }
        public string Release     { get; set; }
        // Not checked here.
        public Dictionary<string, string> Alarm   { get; set; }
    }

    public static class Requirements
    {
        // EQUIP on|off.
        private static readonly Regex OnOff = new Regex(@"^(\S+)\s+(on|off)$", RegexOptions.IgnoreCase);
        // A tag, grouped: "LOY_FENV_M", "CLR_M for 1 s" (the time is a number and its unit).
        private static readonly Regex TagFor = new Regex(@"^(\S+)(?:\s+for\s+\S+(?:\s+\S+)?)?$", RegexOptions.IgnoreCase);
        // A `when` that names neither a tag nor an equipment.
        private const string Breaker = "own breaker open";

        /// <summary>
        /// Null collections count as empty. Any error throws ArgumentException; otherwise this
        /// returns conflicts, warnings and the sorted tags.
        /// </summary>
        public static Dictionary<string, object> Check(RequirementsConfig r)
        {
            var eq     = r.Equipment ?? new Dictionary<string, RequirementEquipment>();
            var states = r.States ?? new Dictionary<string, RequirementState>();
            // A whole group may stand in for its members.
            var groups = new HashSet<string>(eq.Values.Where(e => !string.IsNullOrEmpty(e?.Group)).Select(e => e.Group));
            var tags   = new SortedSet<string>();
            var errors = new List<string>();
            var actions = r.Actions ?? new List<RequirementAction>();
            var interlocks = r.Interlocks ?? new List<RequirementInterlock>();

            Action<string, string> checkWhen = (where, w) =>
            {
                if (string.IsNullOrWhiteSpace(w)) { errors.Add(where + ": `when` is empty"); return; }
                // This must come before TagFor. The phrase has three words and no "for", so TagFor
                // would reject it.
                if (w.Trim().Equals(Breaker, StringComparison.OrdinalIgnoreCase)) return;
                var m = OnOff.Match(w.Trim());
                if (m.Success)
                {
                    if (!eq.ContainsKey(m.Groups[1].Value))
                        errors.Add(where + ": equipment '" + m.Groups[1].Value + "' is not in `equipment`");
                    return;
                }
                m = TagFor.Match(w.Trim());
                // Only the bare tag is kept. The sorted set drops duplicates, and tags come only
                // from states and interlocks.
                if (m.Success) tags.Add(m.Groups[1].Value);
                else errors.Add(where + ": `when` '" + w + "' is not TAG, TAG for <time>, EQUIP on|off or own breaker open");
            };

            foreach (var kv in states) checkWhen("state " + kv.Key, kv.Value?.When);
            foreach (var it in interlocks)
            {
                // A null Ref or Id concatenates as empty, and Trim removes the stray space.
                var where = "interlock " + (it.Ref + " " + it.Id).Trim();
                checkWhen(where, it.When);
                if (it.Stop != "each" && !eq.ContainsKey(it.Stop ?? "") && !groups.Contains(it.Stop ?? ""))
                    errors.Add(where + ": `stop` '" + it.Stop + "' is not an equipment, a group or each");
                // A missing `modes` counts as all, matching the property default.
                if (!new[] { "all", "auto", "local" }.Contains(it.Modes ?? "all"))
                    errors.Add(where + ": `modes` '" + it.Modes + "' is not all, auto or local");
                foreach (var x in (it.Except ?? new List<string>()))
                    if (!actions.Any(a => a.Id == x))
                        errors.Add(where + ": `except` '" + x + "' is not an action id");
            }
            foreach (var a in actions)
            {
                var where = "action " + (a.Ref + " " + a.Id).Trim();
                if (!states.ContainsKey(a.On ?? ""))
                    errors.Add(where + ": `on` '" + a.On + "' is not in `states`");
                foreach (var kv in (a.Set ?? new Dictionary<string, string>()))
                {
                    if (!eq.ContainsKey(kv.Key) &&
                        !(kv.Key.EndsWith(".service") && groups.Contains(kv.Key.Substring(0, kv.Key.Length - 8))))
                        errors.Add(where + ": `set` '" + kv.Key + "' is not an equipment or <group>.service");
                    // This comparison is case-sensitive, unlike the OnOff pattern: "On" is
                    // rejected here.
                    if (kv.Value != "on" && kv.Value != "off")
                        errors.Add(where + ": `set` " + kv.Key + " = '" + kv.Value + "' is not on or off");
                }
            }
            // Every error is collected before throwing, so one message lists them all. The pass
            // below relies on this having passed.
            if (errors.Count > 0)
                throw new ArgumentException("Requirements file: " + string.Join("; ", errors) + ".");

            // The check itself. An action drives a state, and an interlock in all
            // modes, not excepting that action, stops an output the action sets on.
            // Where the interlock's `when` holds in that state, it is a conflict;
            // where this file cannot decide it, a warning.
            var conflicts = new List<string>();
            var warnings  = new List<string>();
            foreach (var a in actions)
            {
                var set  = a.Set ?? new Dictionary<string, string>();
                // Validation has already thrown unless `On` is a key of `states` and that state's
                // `when` is non-blank, so this lookup and the Trim cannot fail.
                var stateWhen = states[a.On].When.Trim();
                // Interlocks limited to auto or local are skipped, so they never produce a
                // conflict or a warning.
                foreach (var i in interlocks.Where(x => (x.Modes ?? "all") == "all" &&
                                                        !(x.Except ?? new List<string>()).Contains(a.Id) &&
                                                        // The breaker row stops on an open breaker, never on a set.
                                                        !x.When.Trim().Equals(Breaker, StringComparison.OrdinalIgnoreCase)))
                {
                    // Only outputs switched on can be stopped, so an action that only switches
                    // things off never yields a finding.
                    var hits = set.Where(kv => kv.Value == "on" && Covers(i.Stop, kv.Key, eq)).Select(kv => kv.Key).ToList();
                    if (hits.Count == 0) continue;
                    var holds = Holds(i.When.Trim(), set, stateWhen);
                    var action      = (a.Ref + " " + a.Id).Trim();
                    var interlock   = (i.Ref + " " + i.Id).Trim();
                    // A conflict lists the action's whole `set`, while a warning lists only the
                    // outputs the interlock covers.
                    if (holds == true)
                        conflicts.Add(action + " sets " + string.Join(", ", set.Select(kv => kv.Key + " " + kv.Value)) + "; " +
                            interlock + " (modes all) stops " + i.Stop + " when " + i.When +
                            ". Add \"except\": [\"" + a.Id + "\"] to " + i.Id + ", or change " + (a.Ref ?? a.Id) + ".");
                    else if (holds == null)
                        warnings.Add(action + " sets " + string.Join(", ", hits) + " on; " + interlock +
                            " stops it if " + i.When + " (not decided by this file).");
                }
            }
            return new Dictionary<string, object> { { "conflicts", conflicts }, { "warnings", warnings }, { "tags", tags.ToList() } };
        }

        // What an interlock stops is an equipment, a group's service, or each. The
        // action writes the same names.
        private static bool Covers(string stop, string output, Dictionary<string, RequirementEquipment> eq)
        {
            // "each" covers every output. A group name covers "<GROUP>.service" and every
            // equipment whose Group is that name.
            if (stop == "each" || stop == output) return true;
            if (output.EndsWith(".service")) return output.Substring(0, output.Length - 8) == stop;
            return eq.TryGetValue(output, out var e) && e?.Group == stop;
        }

        // Does an interlock's `when`, read off what the action itself sets, hold in
        // the state that action drives? true: it holds; false: the action sets that
        // equipment the other way; null: not decided here (a tag the file cannot know).
        private static bool? Holds(string when, Dictionary<string, string> set, string trigger)
        {
            // Example: `when` "P1 on" gives true if the action sets P1 on and false if it sets P1
            // off. If the action does not set P1, the result is null. A false result is dropped:
            // neither a conflict nor a warning.
            var oo = OnOff.Match(when);
            if (oo.Success)
                return set.TryGetValue(oo.Groups[1].Value, out var v)
                    ? string.Equals(v, oo.Groups[2].Value, StringComparison.OrdinalIgnoreCase)
                    : (bool?)null;
            // Only the tag is compared; the "for <time>" part is dropped on both sides. So "CLR_M
            // for 1 s" holds in a state whose `when` is "CLR_M for 5 s". A state written as "P1
            // on" fails TagFor and gives null.
            var whenTag = TagFor.Match(when).Groups[1].Value;
            var m = TagFor.Match(trigger);
            return m.Success && m.Groups[1].Value == whenTag ? true : (bool?)null;
        }
    }
}
