using System;
using System.Collections.Generic;

namespace Tia.Core
{
    // What the LAD/FBD and SCL converters share: where a position sits in a source, and the members
    // of the IEC timer, counter and edge types (instances of these need no export to resolve).
    public static class LadConverter
    {
        /// <summary>The 1-based line of character index <paramref name="pos"/>; the end of the text counts too.</summary>
        public static int LineOf(string text, int pos)
        {
            int line = 1;
            int end = Math.Min(Math.Max(pos, 0), (text ?? "").Length);
            for (int i = 0; i < end; i++) if (text[i] == '\n') line++;
            return line;
        }

        /// <summary>
        /// The datatype of <paramref name="member"/> in an IEC timer, counter or edge type ("TON", "Q" is
        /// Bool; "TON_LTIME", "ET" is LTime); null for any other type, a user type or an unknown member.
        /// </summary>
        public static string IecMemberType(string type, string member)
        {
            if (type == null || member == null || !SclNetwork.IecTypes.Contains(type)) return null;
            string t = type.ToUpperInvariant(), m = member.ToUpperInvariant();
            if (t.StartsWith("T") || t.StartsWith("IEC_") && t.Contains("TIMER"))
            {
                string time = t.EndsWith("LTIME") || t == "IEC_LTIMER" ? "LTime" : "Time";
                switch (m)
                {
                    case "IN": case "Q": return "Bool";
                    case "R": return t.StartsWith("TONR") || t.StartsWith("IEC_") ? "Bool" : null;
                    case "PT": case "ET": return time;
                    default: return null;
                }
            }
            if (t.StartsWith("CT") || t == "IEC_COUNTER")
            {
                int cut = t.IndexOf('_');
                string count = cut < 0 || t == "IEC_COUNTER" ? "Int" : Counts[t.Substring(cut + 1)];
                switch (m)
                {
                    case "CU": case "CD": case "R": case "LD": case "Q": case "QU": case "QD": return "Bool";
                    case "PV": case "CV": return count;
                    default: return null;
                }
            }
            // R_TRIG / F_TRIG
            return m == "CLK" || m == "Q" || m == "STAT_BIT" ? "Bool" : null;
        }

        static readonly Dictionary<string, string> Counts = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "INT", "Int" }, { "DINT", "DInt" }, { "LINT", "LInt" }, { "UINT", "UInt" }, { "UDINT", "UDInt" },
            { "ULINT", "ULInt" }, { "SINT", "SInt" }, { "USINT", "USInt" }
        };
    }
}
