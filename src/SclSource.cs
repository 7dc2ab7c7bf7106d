using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Tia.Core
{
    /// <summary>
    /// The <c>export-scl</c> / <c>import-scl</c> format: <c>Lex</c> (the one
    /// lexis both export and import run over), <c>Split</c> (one statement per
    /// <c>;</c> outside IF/CASE/FOR/WHILE/REPEAT, or up to the END_* that closes
    /// it), <c>Parse</c> / <c>ParseData</c> (header, sections and members), each
    /// error reported as <c>Line N: ...</c>. Pure — no TIA calls.
    /// </summary>
    internal static class SclSource
    {
        internal enum K { Ws, Nl, Comment, BlockComment, Id, Local, Global, Num, Typed, Str, Pct, Sym }

        internal class Tok {
            public K Kind;
            public string Text;  // identifier as written / comment body / literal
            /// <summary>
            /// Nl counts only '\n' characters, so a CRLF pair counts 1.
            /// </summary>
            public int Count;    // Nl: how many line feeds it is worth; Ws: its width
            public bool OwnLine; // comment stands alone on its line
            /// <summary>
            /// End is exclusive: the token is text[Pos, End).
            /// </summary>
            public int Pos, End;
            public bool Is(K kind, string text)
            {
                return Kind == kind && string.Equals(Text, text, StringComparison.OrdinalIgnoreCase);
            }
            public bool IsSym(string text) { return Kind == K.Sym && Text == text; }
            public bool IsWord(string text) { return Is(K.Id, text); }
            public bool Trivia { get { return Kind == K.Ws || Kind == K.Nl || Kind == K.Comment || Kind == K.BlockComment; } }
        }

        // Longest first: `:=` before `:`, `<>` before `<`, `..` before `.`.
        private static readonly string[] Syms = { ":=", "=>", "<=", ">=", "<>", "**", "..", "(", ")", "[", "]", ",", ";", ":", ".", "<", ">", "=", "+", "-", "*", "/", "&" };
        // A typed literal (`name#value`) is lexed as one token whatever the name;
        // after a date/time prefix its value may also hold ':' and '-'.
        private static readonly HashSet<string> DatePrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "T", "TIME", "LT", "LTIME", "D", "DATE", "DT", "DTL", "LDT", "DATE_AND_TIME", "TOD", "TIME_OF_DAY", "LTOD", "LTIME_OF_DAY", "S5T", "S5TIME" };
        private static readonly Dictionary<string, string> Sections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "VAR_INPUT", "Input" }, { "VAR_OUTPUT", "Output" }, { "VAR_IN_OUT", "InOut" }, { "VAR_TEMP", "Temp" } };
        internal static readonly string[] ObjectKeywords = { "FUNCTION", "FUNCTION_BLOCK", "TYPE", "DATA_BLOCK", "ORGANIZATION_BLOCK" };
        private static readonly HashSet<string> HeaderLines = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "TITLE", "AUTHOR", "FAMILY", "NAME", "VERSION", "KNOW_HOW_PROTECT" };
        /// <summary>
        /// Any of these met inside a declaration means its `;` is missing.
        /// </summary>
        private static readonly HashSet<string> Terminators = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "END_STRUCT", "END_VAR", "BEGIN", "END_TYPE", "END_DATA_BLOCK" };
        private static readonly Dictionary<string, string> Closers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "IF", "END_IF" }, { "CASE", "END_CASE" }, { "FOR", "END_FOR" }, { "WHILE", "END_WHILE" }, { "REPEAT", "END_REPEAT" } };

        /// <summary>
        /// The whole file, longest symbol first. A `#` not followed by a name or
        /// a quote throws, as does an unterminated quote, comment or attribute.
        /// </summary>
        public static List<Tok> Lex(string s)
        {
            var toks = new List<Tok>();
            int i = 0;
            Action<K, string, int, int> add = (k, text, from, to) => toks.Add(new Tok { Kind = k, Text = text, Pos = from, End = to });
            while (i < s.Length)
            {
                char c = s[i];
                int st = i;
                // A lone '\r' yields no token. Inside a run of line breaks it is swallowed by the
                // Nl branch.
                if (c == '\r') { i++; } // dropped
                else if (c == '\n')
                {
                    int nl = 0;
                    // Only '\n' is counted. Example: "\r\n\r\n" is one Nl token with Count 2.
                    while (i < s.Length && (s[i] == '\n' || s[i] == '\r')) { if (s[i] == '\n') nl++; i++; }
                    toks.Add(new Tok { Kind = K.Nl, Count = nl, Pos = st, End = i });
                }
                else if (c == ' ' || c == '\t')
                {
                    while (i < s.Length && (s[i] == ' ' || s[i] == '\t')) i++;
                    toks.Add(new Tok { Kind = K.Ws, Count = i - st, Pos = st, End = i });
                }
                else if (c == '/' && i + 1 < s.Length && s[i + 1] == '/')
                {
                    int th = s.IndexOf('\n', i); if (th < 0) th = s.Length;
                    // The comment stops before '\n', so the break becomes its own Nl token.
                    // TrimEnd drops the '\r' of a CRLF.
                    toks.Add(new Tok { Kind = K.Comment, Text = s.Substring(i + 2, th - i - 2).TrimEnd('\r'), OwnLine = OwnLine(s, i), Pos = st, End = th });
                    i = th;
                }
                else if (c == '(' && i + 1 < s.Length && s[i + 1] == '*')
                {
                    // Block comments do not nest; the first `*)` closes.
                    int th = s.IndexOf("*)", i + 2, StringComparison.Ordinal);
                    if (th < 0) throw Error(s, i, "Unterminated (* comment.");
                    toks.Add(new Tok { Kind = K.BlockComment, Text = s.Substring(i + 2, th - i - 2), OwnLine = OwnLine(s, i), Pos = st, End = th + 2 });
                    i = th + 2;
                }
                else if (c == '{')
                {
                    int th = s.IndexOf('}', i); if (th < 0) throw Error(s, i, "Unterminated { attribute.");
                    // Attributes leave no token, so the next token's Pos jumps past the braces.
                    i = th + 1; // attributes are not kept
                }
                else if (c == '"')
                {
                    int th = s.IndexOf('"', i + 1); if (th < 0) throw Error(s, i, "Unterminated tag quote.");
                    add(K.Global, s.Substring(i + 1, th - i - 1), st, th + 1);
                    i = th + 1;
                }
                else if (c == '#')
                {
                    int j;
                    if (i + 1 < s.Length && s[i + 1] == '"') { int th = s.IndexOf('"', i + 2); if (th < 0) throw Error(s, i, "Unterminated tag quote."); add(K.Local, s.Substring(i + 2, th - i - 2), st, th + 1); i = th + 1; }
                    else
                    {
                        j = i + 1;
                        while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '_')) j++;
                        if (j == i + 1) throw Error(s, i, "Expected a name after '#'.");
                        add(K.Local, s.Substring(i + 1, j - i - 1), st, j);
                        i = j;
                    }
                }
                else if (c == '\'')
                {
                    // '$' escapes the next character, so `'It$'s'` is one Str token. The token
                    // text keeps both outer quotes. A '$' just before the end jumps past it and
                    // reports the literal as unterminated.
                    int j = i + 1; while (j < s.Length && s[j] != '\'') j += s[j] == '$' ? 2 : 1; // '$'' is one quote, not two strings
                    if (j >= s.Length) throw Error(s, i, "Unterminated string literal.");
                    add(K.Str, s.Substring(i, j - i + 1), st, j + 1); i = j + 1;
                }
                else if (c == '%')
                {
                    // Example: `%I0.0` is one Pct token, '%' included.
                    int j = i + 1; while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '.')) j++;
                    add(K.Pct, s.Substring(i, j - i), st, j); i = j;
                }
                else if (char.IsDigit(c))
                {
                    int j = i; // a number runs until punctuation (:= < > .> and so on):
                    while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '_' || s[j] == '.' && j + 1 < s.Length && char.IsDigit(s[j + 1]) || (s[j] == '+' || s[j] == '-') && (s[j - 1] == 'e' || s[j - 1] == 'E') && !s.Substring(i, j - i).Contains("#") || s[j] == '#')) j++;
                    add(K.Num, s.Substring(i, j - i), st, j); i = j;
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    int j = i;
                    while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '_')) j++;
                    var word = s.Substring(i, j - i);
                    if (j < s.Length && s[j] == '#')
                    {
                        bool date = DatePrefixes.Contains(word);
                        int k = j + 1;
                        // A sign right after '#' belongs to the value, so `INT#-5` is one token.
                        if (k < s.Length && (s[k] == '-' || s[k] == '+')) k++; // DATE_AND_TIME#-1990-01-10-…
                        // With a date/time prefix, ':' and '-' stay inside the literal, so
                        // `TOD#12:30:00` is one Typed token. For any prefix, a sign right after
                        // e/E is kept, as in `REAL#1.0E-3`.
                        while (k < s.Length && (char.IsLetterOrDigit(s[k]) || s[k] == '_' || s[k] == '.' || s[k] == '#' || (date && (s[k] == ':' || s[k] == '-'))
                            || (s[k] == '-' || s[k] == '+') && (s[k - 1] == 'e' || s[k - 1] == 'E'))) k++;
                        if (k == j + 1) throw Error(s, i, "Empty typed literal '" + word + "#'.");
                        add(K.Typed, s.Substring(i, k - i), st, k); i = k;
                    }
                    else { add(K.Id, word, st, j); i = j; }
                }
                else
                {
                    // Syms is searched in order, so a two-character symbol must stay ahead of its
                    // one-character prefix.
                    var sym = Syms.FirstOrDefault(x => string.CompareOrdinal(s, i, x, 0, x.Length) == 0);
                    if (sym == null) throw Error(s, i, "Unexpected character '" + c + "' in source.");
                    add(K.Sym, sym, st, i + sym.Length); i += sym.Length;
                }
            }
            return toks;
        }

        internal static InvalidOperationException Error(string text, int pos, string message)
        {
            return new InvalidOperationException("Line " + LadConverter.LineOf(text, pos) + ": " + message);
        }
        // True when only whitespace precedes position i on its line.
        private static bool OwnLine(string s, int i)
        {
            for (int j = i - 1; j >= 0 && s[j] != '\n'; j--) if (!char.IsWhiteSpace(s[j])) return false;
            return true;
        }

        /// <summary>Object keywords at a line start declare a family: only the
        /// first code token of a line counts, so `program := true;` is no
        /// declaration. `all` is `Lex(text)`. Returns each keyword with the
        /// token that names it.</summary>
        internal static List<KeyValuePair<string, Tok>> Declarations(string text, List<Tok> all)
        {
            var found = new List<KeyValuePair<string, Tok>>();
            bool start = true; // its line holds no code yet
            for (int i = 0; i < all.Count; i++)
            {
                Tok t = all[i];
                if (t.Kind == K.Nl) start = true;
                else if (!t.Trivia)
                {
                    // Only the first code token of a line is tested. Whitespace and comments
                    // before it do not clear `start`. The keyword is returned as spelled in
                    // ObjectKeywords, upper case, whatever its case in the source.
                    string kw = start && t.Kind == K.Id ? ObjectKeywords.FirstOrDefault(t.IsWord) : null;
                    start = false;
                    if (kw == null) continue;
                    int at = NextCode(all, i + 1);
                    if (at >= all.Count || all[at].Kind != K.Global && all[at].Kind != K.Id) throw Error(text, at < all.Count ? all[at].Pos : text.Length, "Expected a name after " + kw + ".");
                    found.Add(new KeyValuePair<string, Tok>(kw, all[at]));
                    i = at;
                }
            }
            return found;
        }

        /// <summary>The quoted names the family references. `self` is the
        /// family's own name and is never reported. A `:` or `OF` before the
        /// name makes it a type (outside the body), a `(` after it a call; in a
        /// DB, before its first VAR/STRUCT/BEGIN, every quoted name counts.</summary>
        internal static List<string> References(List<Tok> all, string self, bool dataBlock)
        {
            var code = all.Where(t => !t.Trivia).ToList();
            var found = new List<string>();
            // Only in a DB does `def` start true. The first BEGIN, VAR or STRUCT clears it for
            // good, so only names before that count unconditionally.
            bool body = false, def = dataBlock;
            for (int k = 0; k < code.Count; k++)
            {
                Tok t = code[k];
                if (t.IsWord("BEGIN")) body = true;
                if (t.IsWord("BEGIN") || t.IsWord("VAR") || t.IsWord("STRUCT")) def = false;
                // Each name is reported once, in order of first use.
                if (t.Kind != K.Global || t.Text == self || found.Contains(t.Text)) continue;
                // `body` never resets after BEGIN, so a name after `:` or OF counts as a type only
                // in the interface. A call, a name followed by `(`, counts anywhere.
                bool type = !body && k > 0 && (code[k - 1].IsSym(":") || code[k - 1].IsWord("OF"));
                bool call = k + 1 < code.Count && code[k + 1].IsSym("(");
                if (def || type || call) found.Add(t.Text);
            }
            return found;
        }

        public static Block Parse(string text)
        {
            List<Tok> all = Lex(text);
            var b = new Block { Source = text };
            // Unlike Declarations, this takes the first FUNCTION or FUNCTION_BLOCK word anywhere,
            // not only at a line start. Quoted names never match.
            int start = all.FindIndex(t => t.IsWord("FUNCTION") || t.IsWord("FUNCTION_BLOCK"));
            if (start < 0)
            {
                // Trivia tokens other than comments have null Text, hence `?? ""`.
                var stray = all.FirstOrDefault(t => t.IsWord("VAR") || Sections.ContainsKey(t.Text ?? "") && t.Kind == K.Id);
                if (stray != null) throw Error(text, stray.Pos, "VAR sections without FUNCTION/BEGIN — malformed source.");
                // Without a header, Kind and Name stay null, ReturnType stays "Void", and every
                // token, trivia included, is body.
                b.Body = all; return b; // no block header: the whole text is body
            }
            var extra = all.Skip(start + 1).FirstOrDefault(t => t.IsWord("FUNCTION") || t.IsWord("FUNCTION_BLOCK"));
            if (extra != null) throw Error(text, extra.Pos, "One block per source file — split the file.");
            b.Kind = all[start].IsWord("FUNCTION") ? "FC" : "FB";
            int i = NextCode(all, start + 1);
            if (i >= all.Count || all[i].Kind != K.Global && all[i].Kind != K.Id) throw Error(text, i < all.Count ? all[i].Pos : text.Length, "Expected block name after FUNCTION.");
            b.Name = all[i].Text;
            i = NextCode(all, i + 1);
            if (b.Kind == "FC" && i < all.Count && all[i].IsSym(":"))
            {
                // The return type runs to the line end or to VAR/BEGIN. Example: `FUNCTION "F" :
                // Int` then a newline gives "Int".
                int from = NextCode(all, i + 1), to = from;
                while (to < all.Count && all[to].Kind != K.Nl && !all[to].IsWord("VAR") && !all[to].IsWord("BEGIN")) to++;
                b.ReturnType = Collapse(text, all[from].Pos, all[LastCode(all, to - 1)].End);
                i = to; // the return type is read from its own line only
            }

            string open = null;
            while (i < all.Count)
            {
                Tok t = all[i];
                if (t.Trivia) { i++; continue; }
                if (t.IsWord("BEGIN")) { i++; break; }
                // Header lines are skipped only outside a section. Inside one, a member named
                // TITLE is parsed as a member.
                if (open == null && HeaderLines.Contains(t.Text ?? "") && t.Kind == K.Id) // TITLE := 'x';
                {
                    while (i < all.Count && all[i].Kind != K.Nl) i++;
                    continue;
                }
                if (t.Kind == K.Id && Sections.ContainsKey(t.Text)) { open = Sections[t.Text]; i++; continue; }
                if (t.IsWord("VAR")) // VAR or VAR CONSTANT
                {
                    int j = NextCode(all, i + 1);
                    if (j < all.Count && all[j].IsWord("CONSTANT")) { open = "Constant"; i = j + 1; continue; }
                    // Plain VAR holds Static members in an FB and Temp members in an FC.
                    open = b.Kind == "FB" ? "Static" : "Temp";
                    // RETAIN, NON_RETAIN and DB_SPECIFIC are passed over only after plain VAR. The
                    // `i++` then steps past the qualifier.
                    if (j < all.Count && (all[j].IsWord("RETAIN") || all[j].IsWord("NON_RETAIN") || all[j].IsWord("DB_SPECIFIC"))) i = j;
                    i++; continue;
                }
                if (t.IsWord("END_VAR")) { open = null; i++; continue; }
                if (open == null) throw Error(text, t.Pos, "Unexpected '" + (t.Text ?? "?") + "' before BEGIN.");
                i = Declaration(all, i, open, b, text);
                // Declaration leaves i at its `;`; the i++ steps past it.
                i++;
            }
            // The body starts after BEGIN and stops before END_FUNCTION(_BLOCK). Without that
            // closer it runs to the end of the text. Without BEGIN, `i` is at all.Count and the
            // body is empty.
            int end = all.FindIndex(i, t => t.IsWord("END_FUNCTION") || t.IsWord("END_FUNCTION_BLOCK"));
            b.Body = all.GetRange(i, (end < 0 ? all.Count : end) - i);
            return b;
        }

        /// <summary>A data family (DATA_BLOCK / TYPE / bare member rows) — its
        /// STRUCT and VAR sections parsed into members.</summary>
        internal static Block ParseData(string text)
        {
            List<Tok> all = Lex(text);
            var b = new Block { Source = text };
            int i = NextCode(all, 0);
            string closing = null;
            // Bare member rows are read to the end of the text with no closer. An empty text gives
            // an empty Block whose Kind is null.
            if (i >= all.Count || !all[i].IsWord("TYPE") && !all[i].IsWord("DATA_BLOCK")) Members(all, i, null, i, b, text);
            else
            {
                // Built from the keyword as written, then upper-cased: "END_TYPE" or
                // "END_DATA_BLOCK".
                closing = "END_" + all[i].Text.ToUpperInvariant();
                b.Kind = all[i].IsWord("TYPE") ? "UDT" : "DB";
                int at = NextCode(all, i + 1);
                if (at >= all.Count || all[at].Kind != K.Global && all[at].Kind != K.Id) throw Error(text, at < all.Count ? all[at].Pos : text.Length, "Expected a name after " + all[i].Text + ".");
                b.Name = all[at].Text;
                i = at + 1;
                while (i < all.Count)
                {
                    Tok t = all[i];
                    // Any quoted name between sections is passed over, along with the retain
                    // qualifiers.
                    if (t.Trivia || t.IsWord("NON_RETAIN") || t.IsWord("RETAIN") || t.Kind == K.Global) { i++; continue; } // header annotations
                    if (t.IsWord(closing)) return b;
                    if (t.Kind == K.Id && HeaderLines.Contains(t.Text)) { while (i < all.Count && all[i].Kind != K.Nl) i++; continue; }
                    if (t.IsWord("STRUCT")) // members run until the closer Members stopped at
                    {
                        i = Members(all, i + 1, "END_STRUCT", i, b, text);
                        at = NextCode(all, i + 1); // `END_STRUCT;`: the semicolon closes the declaration
                        if (at < all.Count && all[at].IsSym(";")) i = at;
                    }
                    else if (t.IsWord("VAR"))
                    {
                        at = NextCode(all, i + 1);
                        // `kw` keeps the VAR index, so an unclosed-section error names VAR, not
                        // its qualifier.
                        int kw = i; // "VAR RETAIN", "VAR NON_RETAIN" or "VAR CONSTANT"
                        if (at < all.Count && (all[at].IsWord("RETAIN") || all[at].IsWord("NON_RETAIN") || all[at].IsWord("CONSTANT"))) i = at;
                        i = Members(all, i + 1, "END_VAR", kw, b, text);
                    }
                    else if (t.IsWord("BEGIN"))
                    {
                        // When the closer follows, the initial values after BEGIN are not parsed
                        // at all.
                        if (all.FindIndex(i, x => x.IsWord(closing)) < 0) break; // initial-value body without its closer
                        return b;
                    }
                    else throw Error(text, t.Pos, "Unexpected '" + t.Text + "' in " + b.Kind + " '" + b.Name + "'.");
                    // Steps past the END_STRUCT, its optional `;`, or END_VAR.
                    i++;
                }
                throw Error(text, text.Length, b.Kind + " '" + b.Name + "' without " + closing + ".");
            }
            return b;
        }
        // Member declarations until `closer` (a STRUCT inside a VAR runs until its
        // own END_STRUCT, never the outer END_VAR). Returns the closer's index.
        private static int Members(List<Tok> all, int i, string closer, int open, Block b, string text)
        {
            while (i < all.Count)
            {
                Tok t = all[i];
                if (!t.Trivia)
                {
                    if (closer != null && t.IsWord(closer)) return i;
                    // A terminator other than the expected closer means the open section lost its
                    // end. Example: END_VAR inside a STRUCT reports "STRUCT without END_STRUCT."
                    // at the STRUCT. With no closer, or a stray END_STRUCT, the token itself is
                    // reported.
                    if (t.Kind == K.Id && Terminators.Contains(t.Text))
                        throw closer == null || t.IsWord("END_STRUCT") ? Error(text, t.Pos, "Unexpected '" + t.Text + "'.")
                            : Error(text, all[open].Pos, all[open].Text.ToUpperInvariant() + " without " + closer + ".");
                    // Every member read here gets the section "Static". Declaration leaves `i` at
                    // its `;`, and the `i++` below steps past it.
                    i = Declaration(all, i, "Static", b, text, structs: true);
                }
                i++;
            }
            if (closer != null) throw Error(text, all[open].Pos, all[open].Text.ToUpperInvariant() + " without " + closer + ".");
            return i;
        }
        // A keyword or second ':' met inside a declaration means the previous
        // one lost its ';' — reported at the code token before `at`.
        internal static InvalidOperationException NoSemicolon(List<Tok> all, int at, string text)
        {
            // `at` is the index of the token that ran on. The message quotes the last code token
            // before it, as written in the source.
            var prev = all[LastCode(all, at - 1)];
            return Error(text, prev.Pos, "Missing ';' after '" + text.Substring(prev.Pos, prev.End - prev.Pos) + "'.");
        }
        // One declaration from its first member name: "a, b, c : T [:= v] ;" → the
        // entry index (always at the ';'). Commas repeat the same type and value for
        // every name. A declaration without ';' is reported here.
        private static int Declaration(List<Tok> all, int i, string section, Block b, string text, bool structs = false)
        {
            var names = new List<string>();
            int started = all[i].Pos;
            while (true)
            {
                Tok t = all[i];
                if (t.Kind != K.Id && t.Kind != K.Global) throw Error(text, t.Pos, "Expected member name, got '" + t.Text + "'.");
                names.Add(t.Text);
                i = NextCode(all, i + 1);
                if (i < all.Count && all[i].IsSym(",")) i = NextCode(all, i + 1);
                else break;
            }
            if (i >= all.Count || !all[i].IsSym(":")) throw Error(text, i < all.Count ? all[i].Pos : text.Length, "Expected ':' after member '" + names[0] + "'.");
            int from = NextCode(all, i + 1), end = from, depth = 0;
            // Square brackets raise depth, so inside an array bound neither `;` nor `:=` ends the
            // type. RunOn still checks every token here, so a `:` or a terminator word always
            // throws, even inside brackets.
            while (end < all.Count && (depth > 0 || !all[end].IsSym(";") && !all[end].IsSym(":="))) // the value is the initializer's business below
            {
                // A nested STRUCT is checked by Members against a throwaway Block, so its members
                // are never recorded. The type string is the collapsed text from STRUCT through
                // END_STRUCT, and `end` resumes after END_STRUCT.
                if (all[end].IsWord("STRUCT"))
                {
                    // Only ParseData passes `structs: true`. A block interface read by Parse never
                    // accepts an inline STRUCT.
                    if (!structs) throw Error(text, all[end].Pos, "STRUCT in the interface of '" + names[0] + "' is not supported — declare a UDT and use it.");
                    end = Members(all, end + 1, "END_STRUCT", end, new Block { Source = text }, text) + 1;
                    continue;
                }
                RunOn(all, end, text);
                if (all[end].IsSym("[")) depth++;
                if (all[end].IsSym("]")) depth--;
                end++;
            }
            // The error is reported at `started` so that it names the line where the declaration
            // began, not the end of the file.
            if (end >= all.Count) throw Error(text, started, "Declaration of '" + names[0] + "' without ';'.");
            string type = Collapse(text, all[from].Pos, all[LastCode(all, end - 1)].End);
            string init = null;
            if (all[end].IsSym(":=")) // value to the ';'
            {
                int v = NextCode(all, end + 1);
                end = v;
                while (end < all.Count && !all[end].IsSym(";")) RunOn(all, end++, text);
                if (end >= all.Count) throw Error(text, started, "Declaration of '" + names[0] + "' without ';'.");
                init = Collapse(text, all[v].Pos, all[LastCode(all, end - 1)].End);
            }
            // Example: `a, b : Int := 0;` adds two members, each with Type "Int" and Init "0".
            foreach (string n in names) b.Members.Add(new Member { Name = n, Type = type, Init = init, Section = section });
            return end;
        }
        // A new declaration or section word met where a member expected ';' (`:`
        // too: a second colon only ever follows an unclosed type).
        private static void RunOn(List<Tok> all, int to, string text)
        {
            // Example: in `a : Int` followed by `b : Real;` the colon after b is met while a's
            // type is still open. The token before that colon, b, is passed on, so the message
            // names the token before b: "Missing ';' after 'Int'".
            if (all[to].IsSym(":")) throw NoSemicolon(all, LastCode(all, to - 1), text);
            if (all[to].Kind == K.Id && Terminators.Contains(all[to].Text)) throw NoSemicolon(all, to, text);
        }
        private static int NextCode(List<Tok> all, int i) { while (i < all.Count && all[i].Trivia) i++; return i; }
        private static int LastCode(List<Tok> all, int i) { while (i > 0 && all[i].Trivia) i--; return i; }
        // The source text between two positions, whitespace runs collapsed to one space.
        private static string Collapse(string text, int from, int to)
        {
            return Regex.Replace(text.Substring(from, to - from), @"\s+", " ").Trim();
        }

        /// <summary>The clean-pass split, over the token stream.</summary>
        public static List<Stmt> Split(Block b)
        {
            List<Tok> all = b.Body;
            var stmts = new List<Stmt>();
            var pending = new List<string>();
            var regions = new Stack<int>();
            int id = 0;
            for (int i = 0; i < all.Count; i++)
            {
                Tok t = all[i];
                if (t.Kind == K.Nl || t.Kind == K.Ws) continue;
                if (t.Kind == K.Comment || t.Kind == K.BlockComment) { pending.Add(t.Text.Trim()); continue; }
                if (t.IsWord("REGION")) // 'REGION Name' up to the line end
                {
                    // The region name is the source text to the line end, comments included. It
                    // becomes the heading only when no comment is pending.
                    int lineEnd = i + 1; while (lineEnd < all.Count && all[lineEnd].Kind != K.Nl) lineEnd++;
                    string name = lineEnd > i + 1 ? b.Source.Substring(all[i + 1].Pos, all[lineEnd - 1].End - all[i + 1].Pos).Trim() : "";
                    if (pending.Count == 0 && name.Length > 0) pending.Add(name);
                    // Region ids start at 1 and rise in source order; 0 means outside any region.
                    regions.Push(++id);
                    i = lineEnd; continue;
                }
                if (t.IsWord("END_REGION") || t.IsSym(";")) // never joins a statement
                {
                    // An END_REGION with no open region is ignored.
                    if (t.IsWord("END_REGION") && regions.Count > 0) regions.Pop();
                    if (t.IsWord("END_REGION"))
                    {
                        int o = NextCode(all, i + 1);
                        if (o < all.Count && all[o].IsSym(";")) i = o; // 'END_REGION;'
                    }
                    continue;
                }

                // One statement: to the next ';' outside IF/CASE/FOR/WHILE/REPEAT,
                // or to the END_* (with its ';') that closes the outermost one.
                int start = i, end = -1;
                var open = new Stack<string>();
                for (int k = i; k < all.Count; k++)
                {
                    Tok x = all[k];
                    // Only Id tokens count, so these words inside comments or strings never open
                    // or close a statement.
                    if (x.Kind == K.Id && Closers.ContainsKey(x.Text)) open.Push(Closers[x.Text]);
                    else if (x.Kind == K.Id && open.Count > 0 && x.IsWord(open.Peek()))
                    {
                        open.Pop();
                        if (open.Count == 0) // IF/CASE/FOR/WHILE/REPEAT closed
                        {
                            end = k;
                            int semi = NextCode(all, k + 1); // 'END_IF;' takes its ';'
                            if (semi < all.Count && all[semi].IsSym(";")) end = semi;
                            break;
                        }
                    }
                    else if (open.Count == 0 && x.IsSym(";")) { end = k; break; }
                }
                if (end < 0) throw Error(b.Source, t.Pos, "Statement starting with '" + t.Text + "' is not closed (missing ';' or END_*).");
                int tail = end + 1; // a comment at END_IF ; (* note *) is statement, a line on its own is not
                while (tail < all.Count && all[tail].Kind == K.Ws) tail++;
                // Only a comment separated by spaces on the same line is attached. After a line
                // break it starts the next statement's heading.
                if (tail < all.Count && (all[tail].Kind == K.Comment || all[tail].Kind == K.BlockComment) && !all[tail].OwnLine) end = tail;
                stmts.Add(new Stmt { Toks = all.GetRange(start, end - start + 1), Heading = pending.Count > 0 ? string.Join("\n", pending) : null, Region = regions.Count > 0 ? regions.Peek() : 0 });
                pending.Clear();
                // The statement's first token is never trivia, so Stmt.First is always its first
                // token.
                i = end; // the for-loop's ++ steps past the ';'
            }
            return stmts;
        }

        internal class Member { public string Name, Type, Init, Section; }
        internal class Block
        {
            public string Kind, Name, Source; // Source is what errors point into
            /// <summary>
            /// "Void" stays for FBs, data blocks and headerless text too.
            /// </summary>
            public string ReturnType = "Void";
            public List<Member> Members = new List<Member>();
            public List<Tok> Body = new List<Tok>();
            /// <summary>
            /// Case-insensitive; the first match wins when names repeat.
            /// </summary>
            public Member Find(string name) { return Members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }
        internal class Stmt
        {
            public List<Tok> Toks;             // code and comments, source order kept
            public string Heading;             // pending comments AND any REGION '<title>'
            public int Region;                 // innermost REGION id, 0 outside
            public Tok First { get { return Toks.First(t => !t.Trivia); } }
        }
    }
}
