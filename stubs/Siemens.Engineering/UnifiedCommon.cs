// Stand-in for the TIA Portal Openness API: multilingual text (one item per project language), which
// the WinCC Unified verbs and others read and write. Not the real API; see Core.cs.
using System.Collections.Generic;
using System.Linq;

namespace Siemens.Engineering
{
    /// <summary>A text in every project language: one item per language.</summary>
    public partial class MultilingualText : EngineeringObject
    {
        public MultilingualTextItemComposition Items { get { return Composition<MultilingualTextItemComposition>("Items"); } }
    }

    public class MultilingualTextItemComposition : EngineeringComposition<MultilingualTextItem> { }

    public partial class MultilingualTextItem : EngineeringObject
    {
        public string Text { get { return Get<string>("Text"); } set { Set("Text", value); } }
        // The item's culture is kept as its Language attribute ("en-US").
        public Language Language { get { var language = new Language(); language.Set("Culture", Get<string>("Language")); return language; } }
    }
}
