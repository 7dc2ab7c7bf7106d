using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Tia.Core
{
    // The call interface of an FB/FC read back from its SimaticML export.
    public static class BlockInterface
    {
        /// <summary>One parameter: its section, name and datatype as the export writes it.</summary>
        public sealed class Param
        {
            public string Section, Name, Datatype;
        }

        /// <summary>The sections a caller wires: what a call of the block carries.</summary>
        static readonly string[] CallSections = { "Input", "Output", "InOut" };

        /// <summary>
        /// The call parameters (Input, Output, InOut) in document order: the top-level members of those
        /// sections, matched by local name so the interface namespace does not matter.
        /// </summary>
        public static List<Param> FromXml(XDocument doc)
        {
            var iface = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Interface");
            if (iface == null) return new List<Param>();
            return iface.Descendants().Where(e => e.Name.LocalName == "Section"
                    && CallSections.Contains((string)e.Attribute("Name"), StringComparer.OrdinalIgnoreCase))
                .SelectMany(s => s.Elements().Where(m => m.Name.LocalName == "Member").Select(m => new Param
                {
                    Section = (string)s.Attribute("Name"), Name = (string)m.Attribute("Name"), Datatype = (string)m.Attribute("Datatype")
                }))
                .ToList();
        }
    }
}
