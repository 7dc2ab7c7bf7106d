using System;
using System.Collections.Generic;

namespace Tia.Core {
    // A design write whose verb is on one of the gated lists below must follow a
    // recent `tia-help.py --study` receipt. This is advisory by design: a caller that
    // cannot study says --no-study, which leaves an audit line and passes.
    public static class StudyGate {
        // Relative to the project root (the directory holding AGENTS.md), in the form
        // the gate itself prints.
        public const string PlcGuide = "doc" + "s/BOAS-PRATICAS" + ".md";
        public const string ScreenGuide = "doc" + "s/BOAS-TELAS" + ".md";

        /// <summary>
        /// Ordinal matching is case-sensitive, so a verb like "Import-Source" is not gated.
        /// </summary>
        static readonly HashSet<string> LogicWriteVerbs = new HashSet<string>(StringComparer.Ordinal) {
            "import-source", "import-ladder", "import-block",
            "add-call", "set-network", "delete-network" };

        static readonly HashSet<string> ScreenWriteVerbs = new HashSet<string>(StringComparer.Ordinal) {
            "create-unified-screen", "import-unified-screen", "add-unified-item",
            "set-unified-item", "set-dynamization" };

        // The dated guide a write of this verb must study, or null when the verb is not gated.
        public static string Guide(string verb) {
            // A null verb is looked up as the empty string, which is on neither list, so Guide
            // returns null.
            if (LogicWriteVerbs.Contains(verb ?? "")) return PlcGuide;
            // Logic verbs are checked first, so a verb added to both lists would map to PlcGuide.
            if (ScreenWriteVerbs.Contains(verb ?? "")) return ScreenGuide;
            return null;
        }

        // The refusal text for a gated verb lacking a fresh receipt, or null when the verb is not gated.
        public static string Refusal(string verb) {
            string doc = Guide(verb);
            if (doc == null) return null;
            // Any guide other than ScreenGuide is worded as PLC logic.
            string scope = doc == ScreenGuide ? "a WinCC Unified screen" : "PLC logic";
            return "'" + verb + " --apply' writes " + scope +
                   " and no study receipt from the last 8 h exists. Run "
                   + "`python scripts/tia-help.py --study \"<what you are about to do>\"` first and follow " + doc
                   + " (AGENTS.md §5). Deterministic callers (install-lib) pass --no-study, which "
                   + "is logged to workspace/study-log.txt.";
        }
    }
}
