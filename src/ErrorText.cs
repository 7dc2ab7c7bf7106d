using Siemens.Engineering;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Tia.Core {
    /// <summary>How a failure is read back.</summary>
    public static class ErrorText {
        /// <summary>
        /// The namespace of the type is optional and dropped, so group 2 is the last segment.
        /// Singleline lets the message span several lines.
        /// </summary>
        static readonly Regex CallHeader = new Regex(@"^Error when calling method '([^']+)' of type '(?:[\w.]+\.)?([^'.]+)'\.\s*(.*)$", RegexOptions.Singleline);

        /// <summary>The options whose following argument is a path, so an IO or access failure can be named after the path the verb was handed.</summary>
        static readonly string[] PathOptions = { "--out", "--out-file", "--file", "--folder", "--config", "--steps", "--to-dir", "--manifest", "--baseline" };

        public static string IoMessage(Exception ex, string[] args) {
            if (!(ex is IOException) && !(ex is UnauthorizedAccessException)) return null;
            // These already name the path in their own message, so null leaves that message in
            // use.
            if (ex is FileNotFoundException || ex is DirectoryNotFoundException || ex is FileLoadException) return null; // reads that already name the path
            string named = null, passed = null;
            // An option given as the last argument has no value and is skipped. The loop stops at
            // the first value the message mentions.
            for (int i = 0; named == null && args != null && i + 1 < args.Length; i++) {
                if (Array.IndexOf(PathOptions, args[i]) < 0) continue;
                passed = passed ?? args[i + 1];
                if ((ex.Message ?? "").IndexOf(args[i + 1], StringComparison.OrdinalIgnoreCase) >= 0) named = args[i + 1];
            }
            // If the message names none of the paths, the first path option passed is used. With
            // "--out a.json --file b.xml" and a message that mentions b.xml, the text names
            // 'b.xml'.
            named = named ?? passed;
            string at = named == null ? "" : " '" + named + "'";
            if (ex is UnauthorizedAccessException) return "Access denied to path" + at + " (no permission, read-only or locked).";
            if (ex is PathTooLongException) return "Path too long" + at + ".";
            return "File system error on path" + at + " (unreachable, network share not available, or in use).";
        }

        /// <summary>Splits an error of the form "Error when calling method 'X' of type 'Y'. <message>" into "Y.X" and the message; null when there is no message.</summary>
        public static string[] SplitCallHeader(string message) {
            var m = CallHeader.Match(message ?? "");
            string cause = m.Success ? m.Groups[3].Value.Trim() : "";
            // "Error when calling method 'Export' of type 'A.B.PlcBlock'. Denied" gives
            // ["PlcBlock.Export", "Denied"].
            return cause.Length == 0 ? null : new[] { m.Groups[2].Value + "." + m.Groups[1].Value, cause };
        }

        /// <summary>Exception types that mark a program error of our own rather than a failure the API reported.</summary>
        static readonly string[] InternalTypes = { "NullReferenceException", "IndexOutOfRangeException", "InvalidCastException", "KeyNotFoundException", "NotImplementedException" };

        /// <summary>Text a failure carries and the docs/LIMITES.md section it points to.</summary>
        public static readonly string[][] Limits = {
            new[] { "There is no exportable alarm", "Tabela de forçamento e texto de alarme" },
            new[] { "There is no text list on the following item", "Tabela de forçamento e texto de alarme" },
            new[] { "authentication is disabled", "Páginas web e usuários OPC UA da CPU" },
            new[] { "No hardware object found with the TypeIden", "Utilidades de hardware" },
            new[] { "feature is not available at the given object", "Utilidades de hardware" },
            new[] { "support .psc file export", "Utilidades de hardware" },
            new[] { "Invalid process image is set", "Canal de E/S e imagem de processo" },
            new[] { "Operating mode of the interface cannot be set", "I-Device e área de transferência" },
            new[] { "'set_ScreenName' is not supported", "Feature de item do Unified" },
            new[] { "'ScaleMode' is not supported by type", "Composicao dentro do item do Unified" },
            new[] { "set_MaxLoginErrors", "Ajuste de runtime do Unified por dono" },
            new[] { "not set due to inconsistency", "Ajuste de runtime do Unified por dono" },
            new[] { "Single bit entries are already created", "Dinamizacao de propriedade do Unified" },
            new[] { "Export of tags at device level", "Troca de arquivos e validacao do Unified" },
            new[] { "Connection to TiaPortal failed", "Cliente Openness morto no meio da chamada — medido em V21, 2026-09-26 (A108)" },
            new[] { "Inconsistent blocks and PLC data types", "Proteção de bloco e conexão de comunicação — medido em V21, 2026-09-01 (F28)" }
        };

        /// <summary>The docs/LIMITES.md entry a failure's text names, so the operator has the reference at hand.</summary>
        public static string Known(string text) {
            if (string.IsNullOrEmpty(text)) return null;
            // The comparison is ordinal and case-sensitive, and the first entry that matches wins,
            // so the order of Limits decides overlaps.
            foreach (string[] entry in Limits) if (text.IndexOf(entry[0], StringComparison.Ordinal) >= 0) return "docs/LIMITES.md § " + entry[1];
            return null;
        }

        /// <summary>The next move of a failure that names a place to go, keyed by the exception's type; other failures have none.</summary>
        public static string NextFor(string typeName) {
            return typeName == "LicenseNotFoundException" ? "tia licenses --like <product>  (no key, an expired trial, or a floating key held elsewhere)" : null;
        }

        public static bool IsInternal(string typeName) {
            return Array.IndexOf(InternalTypes, typeName) >= 0;
        }

        /// <summary>The first stack frame in our own namespace: it is what names the offending construct.</summary>
        public static string OwnFrame(string stackTrace) {
            foreach (string line in (stackTrace ?? "").Split('\n')) {
                int i = line.IndexOf("Tia.", StringComparison.Ordinal);
                // "Tia." must begin the line or follow a space, so a name merely ending in "Tia."
                // is not taken.
                if (i < 0 || (i > 0 && line[i - 1] != ' ')) continue; // our namespace only ("at Tia.x...", not ".System.Runtime.CompilerServices")
                int close = line.IndexOf(')', i);
                // Cutting at the first ')' drops the " in file:line" tail. "at Tia.Core.X.M(String
                // a) in ..." gives "Tia.Core.X.M(String a)".
                return (close < 0 ? line.Substring(i) : line.Substring(i, close - i + 1)).Trim();
            }
            return null;
        }

        public static string[] NearVerbs(string verb, IEnumerable<string> verbs) {
            var all = verbs.Where(v => v != null).ToList();
            string target;
            // an alias first, then a close spelling, then shared word stems
            if (VerbAliases.TryGetValue(verb, out target) && all.Contains(target)) return new[] { target };
            var near = Near(verb, all, fold: false);
            return near.Length > 0 ? near : SharedStems(verb, all);
        }

        // The verbs sharing the most words by stem (3 or more common leading characters), up to three.
        static string[] SharedStems(string verb, List<string> verbs) {
            string[] words = verb.Split('-');
            // A verb's score is how many typed words share a stem with one of its words. Verbs
            // scoring 0 are never suggested.
            var scored = verbs.Select(v => Tuple.Create(words.Count(w => v.Split('-').Any(x => SameStem(w, x))), v)).Where(t => t.Item1 > 0).ToList();
            if (scored.Count == 0) return new string[0];
            int best = scored.Max(t => t.Item1);
            return scored.Where(t => t.Item1 == best).Select(t => t.Item2).OrderBy(v => v, StringComparer.Ordinal).Take(3).ToArray();
        }

        static bool SameStem(string a, string b) {
            int k = 0;
            while (k < a.Length && k < b.Length && a[k] == b[k]) k++;
            // "target" and "targets" share 6 characters, and 6 is at least min(6,7)-1, so they
            // match.
            return k >= 3 && k >= Math.Min(a.Length, b.Length) - 1; // a shared stem that covers one word whole (-1 tolerates a one-letter difference such as target/targets)
        }

        public static InvalidOperationException NotFoundAmong(string kind, string name, string plural, IEnumerable<string> names) {
            string listed = string.Join(", ", names);
            return new InvalidOperationException(kind + " '" + name + "' not found. " + plural + ": " + (listed.Length == 0 ? "(none)" : listed) + ".");
        }

        public static InvalidOperationException NotFound(string kind, string name, IEnumerable<string> names) {
            // A failure while ranking suggestions must not replace the not-found error itself.
            string[] near; try { near = Near(name ?? "", names, true); } catch (Exception) { near = new string[0]; }
            return new InvalidOperationException(kind + " '" + name + "' not found." + (near.Length > 0 ? " Did you mean " + string.Join(", ", near) + "?" : ""));
        }

        /// <summary>Passes the answer on unless the write was targeted; then its reason is raised as a <see cref="NotSupportedException"/>.</summary>
        public static object UnsupportedWrite(object answer, bool targeted) {
            if (!targeted) return answer;
            // A targeted answer must be a dictionary with a string "reason".
            throw new NotSupportedException((string)((IDictionary<string, object>)answer)["reason"]);
        }

        private static string[] Near(string key, IEnumerable<string> items, bool fold) {
            // fold: compare squashed forms when suggesting after a miss; resolution itself stays case-sensitive. Length checks still
            // measure the key itself, so a short query never becomes a wildcard.
            var scored = new List<Tuple<int, string>>();
            // Keys under 3 characters yield no suggestions.
            if (key.Length < 3) return new string[0];
            string probe = fold ? Ops.Squash(key) : key;
            // The tail is the part after the last '-', or the whole key when there is none.
            string tail = probe.Substring(probe.LastIndexOf('-') + 1);
            foreach (string item in items) {
                // The exact-match check uses the raw key, so with fold an item differing only in
                // case is still scored.
                if (item == null || item == key || item.Length < 3) continue;
                string candidate = fold ? Ops.Squash(item) : item;
                int d = Distance(probe, candidate);
                // Edit distance 0–2 is used as the cost. A prefix in either direction costs 3, the
                // same last word costs 4, and anything else is dropped.
                int cost = d <= 2 ? d : candidate.StartsWith(probe, StringComparison.Ordinal) || probe.StartsWith(candidate, StringComparison.Ordinal) ? 3 : tail.Length > 2 && candidate.EndsWith("-" + tail, StringComparison.Ordinal) ? 4 : -1;
                if (cost >= 0) scored.Add(Tuple.Create(cost, item));
            }
            // Ties sort by ordinal name, so the same input always gives the same three
            // suggestions.
            scored.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : String.CompareOrdinal(a.Item2, b.Item2));
            var near = new List<string>();
            foreach (var x in scored) if (near.Count < 3) near.Add(x.Item2);
            return near.ToArray();
        }

        // Words a caller may type for a verb that is named otherwise.
        static readonly Dictionary<string, string> VerbAliases = new Dictionary<string, string> { { "portals", "env" }, { "portal", "env" }, { "processes", "env" }, { "list-tag-tables", "list-tags" } };

        /// <summary>What an operator does with an unknown verb: the right case when the word is right but cased differently, a real close match, else the pointer to the whole list.</summary>
        public static string UnknownVerbHint(string verb, IEnumerable<string> verbs) {
            // An exact match ignoring case is reported as a casing mistake before any spelling
            // suggestion.
            string recased = verbs.FirstOrDefault(v => string.Equals(v, verb, StringComparison.OrdinalIgnoreCase));
            if (recased != null) return " Verbs are lowercase: " + recased + ".";
            string[] near = NearVerbs(verb, verbs);
            return near.Length > 0 ? " Did you mean " + string.Join(", ", near) + "?" : " Run tia --help for the whole list.";
        }

        // Classic two-row Levenshtein.
        static int Distance(string a, string b) {
            var prev = new int[b.Length + 1];
            var cur = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) prev[j] = j;
            for (int i = 1; i <= a.Length; i++) {
                cur[0] = i;
                for (int j = 1; j <= b.Length; j++)
                    cur[j] = Math.Min(Math.Min(cur[j - 1], prev[j]) + 1, prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                // After the final swap the last computed row is in prev, which is why the result
                // reads prev.
                var swap = prev; prev = cur; cur = swap;
            }
            return prev[b.Length];
        }
    }
}
