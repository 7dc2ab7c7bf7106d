using System;
using System.Collections.Generic;
using System.Linq;

namespace Tia.Core
{
    // Members of a block interface as the edit verbs name them: a spec per --param / --member, what an
    // edit did, and the datatype spelling SimaticML writes.
    public static class DbMember
    {
        /// <summary>
        /// One member named on the command line: "Input.Speed:Real" is Path "Input", Name "Speed",
        /// Type "Real". A class, not a struct: the verbs canonicalize Path in place and key results by it.
        /// </summary>
        public sealed class MemberSpec
        {
            /// <summary>Where the member sits: a section, or a section and the members above it ("Static.Cfg").</summary>
            public string Path;
            public string Name;
            /// <summary>The datatype as typed; null when the spec gives none.</summary>
            public string Type;
        }

        /// <summary>What one edit did to one member: the action ("create", "exists", "delete", ...) and the member's datatype.</summary>
        public sealed class Edit
        {
            public string Action;
            public string Datatype;
        }

        /// <summary>
        /// The specs with every parent before its children (fewer path levels first), the given order
        /// kept among equals. The same instances come back: callers key their results by them.
        /// </summary>
        public static List<MemberSpec> Order(IList<MemberSpec> specs)
        {
            return specs.Select((s, i) => new { s, i })
                .OrderBy(x => Ops.SplitPath((x.s.Path ?? "").Replace('.', '/')).Count).ThenBy(x => x.i)
                .Select(x => x.s).ToList();
        }

        /// <summary>The elementary types, in the spelling SimaticML writes them; compared in any case.</summary>
        public static readonly HashSet<string> Primitives = new HashSet<string>(new[]
        {
            "Bool", "Byte", "Word", "DWord", "LWord", "SInt", "Int", "DInt", "LInt", "USInt", "UInt", "UDInt", "ULInt",
            "Real", "LReal", "Time", "LTime", "S5Time", "Date", "Time_Of_Day", "LTime_Of_Day", "Date_And_Time", "LDT", "DTL",
            "Char", "WChar", "String", "WString", "Struct"
        }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A typed datatype in SimaticML spelling: an elementary type in its canonical case ("real" is
        /// "Real", "string[20]" is "String[20]"), an IEC system type upper case ("ton" is "TON"), an
        /// Array keeps its bounds with its element type spelled the same way, and any other name is a
        /// user type, written quoted ("UDT_Motor" is "\"UDT_Motor\"").
        /// </summary>
        public static string Datatype(string type)
        {
            string t = (type ?? "").Trim();
            if (t.Length == 0) throw new ArgumentException("A member needs a datatype.");
            if (t.StartsWith("\"")) return t;
            if (t.StartsWith("Array", StringComparison.OrdinalIgnoreCase))
            {
                int of = t.LastIndexOf(" of ", StringComparison.OrdinalIgnoreCase);
                if (of > 0) return "Array" + t.Substring(5, of - 5) + " of " + Datatype(t.Substring(of + 4));
            }
            int bracket = t.IndexOf('[');
            string head = bracket < 0 ? t : t.Substring(0, bracket);
            string known = Primitives.FirstOrDefault(p => string.Equals(p, head, StringComparison.OrdinalIgnoreCase));
            if (known != null) return known + (bracket < 0 ? "" : t.Substring(bracket));
            if (SclNetwork.IecTypes.Contains(t)) return t.ToUpperInvariant();
            return "\"" + t + "\"";
        }
    }
}
