using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Tia.Core
{
    /// <summary>
    /// Path handling for MemberReferences that point INTO a data block. A path is the
    /// member chain under the DB's static section; only the <![CDATA[<Member Name=...>]]>
    /// levels are nameable.
    /// </summary>
    public static class DbPath
    {
        /// <summary>
        /// The chain element for one path segment — a child <c>&lt;Member&gt;</c> matched
        /// case-insensitively by <c>Name</c>. Null when the parent or the name is null, or
        /// no child carries that name.
        /// </summary>
        public static XElement Child(XElement parent, string name)
        {
            if (parent == null || name == null) return null;
            return Members(parent).FirstOrDefault(m => string.Equals(
                NameOf(m), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The <c>&lt;Member&gt;</c> elements of the DB's <c>Static</c> section — the tree
        /// root every path starts from.
        /// </summary>
        public static IEnumerable<XElement> Roots(XDocument dbXml)
        {
            // Element names are matched by LocalName, so any XML namespace is ignored. Only the
            // first Static section in document order is used.
            XElement staticSection = dbXml.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "Section"
                                && string.Equals((string)e.Attribute("Name"), "Static", StringComparison.OrdinalIgnoreCase));
            // With no Static section nothing matches, and Walk reports the first segment as
            // missing.
            return staticSection == null
                ? Enumerable.Empty<XElement>()
                : staticSection.Elements().Where(e => e.Name.LocalName == "Member");
        }

        /// <summary>
        /// Walk a member path under the DB root, one level at a time, matching member names
        /// CASE-INSENSITIVELY. Never throws on a missing name — <see cref="Hit.Found"/> is false
        /// and <see cref="Hit.MissingAt"/> names the level that failed. Members nested directly
        /// OR under a <c>&lt;Sections&gt;&lt;Section&gt;</c> are looked through. Depth counts
        /// matched levels INCLUDING the root, so a full hit has the depth of the path length.
        /// </summary>
        public static Hit Walk(XDocument dbXml, params string[] path)
        {
            var hit = new Hit();
            if (dbXml == null || path == null || path.Length == 0) return hit;
            XElement current = Roots(dbXml)
                .FirstOrDefault(m => string.Equals(NameOf(m), path[0], StringComparison.OrdinalIgnoreCase));
            // Depth stays 0 and Deepest stays null when the root itself is absent.
            if (current == null) { hit.MissingAt = path[0]; return hit; }
            hit.Deepest = current; hit.Depth = 1;
            hit.UdtName = UdtOf(current); hit.UdtDepth = 1;        // the enclosing type hangs off the root
            for (int i = 1; i < path.Length; i++)
            {
                XElement next = Child(current, path[i]);
                if (next == null) { hit.MissingAt = path[i]; return hit; }
                current = next; hit.Deepest = current; hit.Depth = i + 1;
                // The first UDT met stays, so a UDT nested inside another UDT never replaces the
                // outer type name.
                if (hit.UdtName == null) { hit.UdtName = UdtOf(current); hit.UdtDepth = i + 1; } // keep the outermost enclosing Datatype="\"...\""
            }
            hit.Member = current;
            return hit;
        }

        /// <summary>
        /// Guidance text for an absent DB member, or "" when <paramref name="hit"/> was found.
        /// Two cases:
        /// <list type="bullet">
        /// <item>The walk passed through a member typed by a UDT. Here <c>add-db-member</c>
        /// against the DB is the wrong tool — the member belongs to the type, so the hint points
        /// at exporting, editing and re-importing the UDT.</item>
        /// <item>Otherwise — a ready <c>add-db-member</c> command for the parent path.</item>
        /// </list>
        /// </summary>
        public static string FixHint(Hit hit, string dbName, string[] path, string leafType)
        {
            if (hit == null || hit.Found) return "";
            string whole = string.Join(".", path);
            if (hit.UdtName != null)
            {
                // Quotes are stripped for the command argument, while the message keeps the quoted
                // form.
                string udt = hit.UdtName.Trim('"');                // DB Datatype is quoted
                // UdtDepth is at least 1 whenever UdtName is set, because a failed root match
                // returns before it is set. The Max keeps Take from yielding an empty holder. For
                // path ["Motor","Cfg","Speed"] with Motor typed by the UDT, failing at "Speed",
                // UdtDepth is 1 and holder is "Motor".
                string holder = string.Join(".", path.Take(Math.Max(1, hit.UdtDepth)));
                return $"'{holder}' is an instance of UDT {hit.UdtName}, so '{whole}' cannot be created in the DB — " +
                       $"the member belongs to the type: tia export-type --name {udt} --out-file <dir>, " +
                       $"add the member to the XML, then tia import-type --file <xml> --apply.";
            }
            // For a one-segment path the parent is "", and the command targets the DB root. For
            // ["Motor","Speed"] the parent is "Motor" and the name is "Speed".
            string parent = string.Join(".", path.Take(path.Length - 1));
            return $"Create it first: tia add-db-member --db \"{dbName}\" --path \"{parent}\" " +
                   $"--name {path[path.Length - 1]} --type {leafType} --apply";
        }

        /// <summary>
        /// Direct <![CDATA[<Member>]]> children of <paramref name="parent"/>, plus those under
        /// any nested <c>&lt;Sections&gt;&lt;Section&gt;</c> wrapper — i.e. look through ONE
        /// grouping level (a section is never itself named, so it is transparent in a path).
        /// </summary>
        internal static IEnumerable<XElement> Members(XElement parent)
        {
            foreach (XElement direct in parent.Elements().Where(e => e.Name.LocalName == "Member")) yield return direct;
            // Sections are looked through one level only, so a Sections block inside a Section is
            // not searched. Direct members are yielded first, so Child prefers a direct match over
            // a same-named member inside a section.
            foreach (XElement section in parent.Elements().Where(e => e.Name.LocalName == "Sections")
                                                .SelectMany(s => s.Elements().Where(e => e.Name.LocalName == "Section")))
            foreach (XElement m in section.Elements().Where(e => e.Name.LocalName == "Member")) yield return m;
        }

        /// <summary>
        /// A member without a Name becomes "", so it never equals a real segment.
        /// </summary>
        private static string NameOf(XElement member) => (string)member.Attribute("Name") ?? "";

        /// <summary>
        /// The member's quoted-UDT Datatype (<c>Datatype="&quot;str_x&quot;"</c>) when it is one.
        /// Prefix-checked so an inline "Struct" datatype never counts as a UDT.
        /// </summary>
        private static string UdtOf(XElement member)
        {
            string dt = (string)member.Attribute("Datatype");
            // A leading quote marks a named type, so inline types such as Struct or Int give null.
            return dt != null && dt.StartsWith("\"") ? dt : null;
        }

        /// <summary>
        /// Result of <see cref="Walk"/>. <see cref="Member"/> is the terminal hit (null ⇒ not
        /// found); <see cref="Deepest"/>/<see cref="Depth"/> is how far the walk got before the
        /// path diverged. <see cref="UdtName"/> carries the outermost UDT type name met on the
        /// walk so <see cref="FixHint"/> can point at the UDT workflow instead of at DB surgery.
        /// </summary>
        public sealed class Hit
        {
            public XElement Member;
            public XElement Deepest;
            public int Depth;
            public string MissingAt;
            public string UdtName;
            /// <summary>The depth of the member typed by <see cref="UdtName"/>.</summary>
            public int UdtDepth;

            /// <summary>
            /// Member is set only after every segment matched, so a partial walk is never Found.
            /// </summary>
            public bool Found => Member != null;
        }
    }
}
