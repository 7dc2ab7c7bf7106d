// Stand-in for the TIA Portal Openness API: the generic members the WinCC Unified area needs and the
// shared core (Core.cs) does not carry yet: IEngineeringInstance (the parent walk) and multilingual
// text. See Core.cs. If the core takes these over, this file goes.
using System.Collections.Generic;
using System.Linq;

namespace Siemens.Engineering
{
    /// <summary>An object that knows its parent (the walk up from a screen to its project).</summary>
    public interface IEngineeringInstance
    {
        IEngineeringObject Parent { get; }
    }

    /// <summary>A text in every project language: one item per language.</summary>
    public partial class MultilingualText : EngineeringObject, IEngineeringInstance
    {
        public MultilingualTextItemComposition Items { get { return Composition<MultilingualTextItemComposition>("Items"); } }
    }

    public class MultilingualTextItemComposition : EngineeringComposition<MultilingualTextItem> { }

    public partial class MultilingualTextItem : EngineeringObject, IEngineeringInstance
    {
        public string Text { get { return Get<string>("Text"); } set { Set("Text", value); } }
    }
}
