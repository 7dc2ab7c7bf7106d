// Stand-in for the TIA Portal Openness API: the classic HMI target (a Comfort/Advanced panel or PC
// runtime) as HmiParts reads it - VBScripts in folders, screen templates and pop-ups in folders,
// slide-ins, the screen overview, the global elements, text lists, cycles and connections. Export
// and import are the generic SimaticML ones of Core.cs; see there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.Hmi.Communication;
using Siemens.Engineering.Hmi.Cycle;
using Siemens.Engineering.Hmi.RuntimeScripting;
using Siemens.Engineering.Hmi.Screen;
using Siemens.Engineering.Hmi.TextGraphicList;

namespace Siemens.Engineering.Hmi
{
    public partial class HmiTarget
    {
        // The system folders and the two system objects exist on every panel, so a state file
        // that leaves one out gets an empty one.
        public VBScriptSystemFolder VBScriptFolder { get { return SystemChild<VBScriptSystemFolder>("VBScriptFolder"); } }
        public ScreenTemplateSystemFolder ScreenTemplateFolder { get { return SystemChild<ScreenTemplateSystemFolder>("ScreenTemplateFolder"); } }
        public ScreenPopupSystemFolder ScreenPopupFolder { get { return SystemChild<ScreenPopupSystemFolder>("ScreenPopupFolder"); } }
        public ScreenSlideinSystemFolder ScreenSlideinFolder { get { return SystemChild<ScreenSlideinSystemFolder>("ScreenSlideinFolder"); } }
        public ScreenOverview ScreenOverview { get { return SystemChild<ScreenOverview>("ScreenOverview"); } }
        public ScreenGlobalElements ScreenGlobalElements { get { return SystemChild<ScreenGlobalElements>("ScreenGlobalElements"); } }
        public TextListComposition TextLists { get { return Composition<TextListComposition>("TextLists"); } }
        public CycleComposition Cycles { get { return Composition<CycleComposition>("Cycles"); } }
        public ConnectionComposition Connections { get { return Composition<ConnectionComposition>("Connections"); } }

        T SystemChild<T>(string group) where T : EngineeringObject, new()
        {
            return Child<T>(group) ?? Add(group, new T());
        }
    }
}

namespace Siemens.Engineering.Hmi.RuntimeScripting
{
    public class VBScriptComposition : EngineeringComposition<VBScript> { }
    public class VBScriptUserFolderComposition : EngineeringComposition<VBScriptUserFolder> { }

    public class VBScript : EngineeringObject { }

    public class VBScriptSystemFolder : EngineeringObject
    {
        public VBScriptComposition VBScripts { get { return Composition<VBScriptComposition>("VBScripts"); } }
        public VBScriptUserFolderComposition Folders { get { return Composition<VBScriptUserFolderComposition>("Folders"); } }
    }

    public class VBScriptUserFolder : EngineeringObject
    {
        public VBScriptComposition VBScripts { get { return Composition<VBScriptComposition>("VBScripts"); } }
        public VBScriptUserFolderComposition Folders { get { return Composition<VBScriptUserFolderComposition>("Folders"); } }
    }
}

namespace Siemens.Engineering.Hmi.Screen
{
    public class ScreenTemplateComposition : EngineeringComposition<ScreenTemplate> { }
    public class ScreenTemplateUserFolderComposition : EngineeringComposition<ScreenTemplateUserFolder> { }
    public class ScreenPopupComposition : EngineeringComposition<ScreenPopup> { }
    public class ScreenPopupUserFolderComposition : EngineeringComposition<ScreenPopupUserFolder> { }

    public class ScreenTemplate : EngineeringObject { }
    public class ScreenPopup : EngineeringObject { }

    public class ScreenTemplateSystemFolder : EngineeringObject
    {
        public ScreenTemplateComposition ScreenTemplates { get { return Composition<ScreenTemplateComposition>("ScreenTemplates"); } }
        public ScreenTemplateUserFolderComposition Folders { get { return Composition<ScreenTemplateUserFolderComposition>("Folders"); } }
    }

    public class ScreenTemplateUserFolder : EngineeringObject
    {
        public ScreenTemplateComposition ScreenTemplates { get { return Composition<ScreenTemplateComposition>("ScreenTemplates"); } }
        public ScreenTemplateUserFolderComposition Folders { get { return Composition<ScreenTemplateUserFolderComposition>("Folders"); } }
    }

    public class ScreenPopupSystemFolder : EngineeringObject
    {
        public ScreenPopupComposition ScreenPopups { get { return Composition<ScreenPopupComposition>("ScreenPopups"); } }
        public ScreenPopupUserFolderComposition Folders { get { return Composition<ScreenPopupUserFolderComposition>("Folders"); } }
    }

    public class ScreenPopupUserFolder : EngineeringObject
    {
        public ScreenPopupComposition ScreenPopups { get { return Composition<ScreenPopupComposition>("ScreenPopups"); } }
        public ScreenPopupUserFolderComposition Folders { get { return Composition<ScreenPopupUserFolderComposition>("Folders"); } }
    }

    /// <summary>Where a slide-in comes in from; a panel has at most one of each.</summary>
    public enum SlideinType { Top, Bottom, Left, Right }

    public class ScreenSlideinSystemFolder : EngineeringObject
    {
        public ScreenSlideinComposition ScreenSlideins { get { return Composition<ScreenSlideinComposition>("ScreenSlideins"); } }
    }

    /// <summary>Slide-ins have no user name: they are found and replaced by their SlideinType.</summary>
    public class ScreenSlideinComposition : EngineeringComposition<ScreenSlidein>
    {
        public ScreenSlidein Find(SlideinType type)
        {
            return this.FirstOrDefault(s => s.SlideinType == type);
        }

        /// <summary>Reads the SlideinType of the document and replaces the slide-in of that type.</summary>
        public new IList<ScreenSlidein> Import(FileInfo path, ImportOptions options)
        {
            string method = "Error when calling method 'Import' of type '" + GetType().FullName + "'. ";
            XElement root = XDocument.Load(path.FullName).Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "Hmi.Screen.ScreenSlidein");
            if (root == null) throw new EngineeringTargetInvocationException(method + "The document holds no Hmi.Screen.ScreenSlidein.");
            SlideinType type;
            string text = root.Descendants().Where(e => e.Name.LocalName == "SlideinType").Select(e => e.Value).FirstOrDefault();
            if (!Enum.TryParse(text, true, out type))
                throw new EngineeringTargetInvocationException(method + "SlideinType '" + text + "' is not one of " + string.Join(", ", Enum.GetNames(typeof(SlideinType))) + ".");
            ScreenSlidein existing = Find(type);
            if (existing != null)
            {
                if ((options & ImportOptions.Override) == 0)
                    throw new EngineeringTargetInvocationException(method + "The slide-in '" + type + "' already exists.");
                existing.Delete();
            }
            var made = new ScreenSlidein();
            // Only the leaf elements of AttributeList become attributes, with their types guessed
            // from the text. Nested content, such as the slide-in's screen items, is not built
            // into objects here and is kept only in the Document text stored below. An Openness
            // import in TIA Portal, by contrast, creates those screen items in the project.
            foreach (var a in root.Element("AttributeList")?.Elements().Where(e => !e.HasElements) ?? Enumerable.Empty<XElement>())
                made.Attributes[a.Name.LocalName] = StandinState.Infer(a.Value);
            made.Set("SlideinType", type.ToString());
            made.Document = File.ReadAllText(path.FullName);
            return new List<ScreenSlidein> { Owner.Add(GroupName, made) };
        }
    }

    public class ScreenSlidein : EngineeringObject
    {
        public SlideinType SlideinType { get { return Get<SlideinType>("SlideinType"); } }
    }

    public class ScreenOverview : EngineeringObject { }
    public class ScreenGlobalElements : EngineeringObject { }
}

namespace Siemens.Engineering.Hmi.TextGraphicList
{
    public class TextListComposition : EngineeringComposition<TextList> { }
    public class TextList : EngineeringObject { }
}

namespace Siemens.Engineering.Hmi.Cycle
{
    public class CycleComposition : EngineeringComposition<Cycle> { }
    public class Cycle : EngineeringObject { }
}

namespace Siemens.Engineering.Hmi.Communication
{
    public class ConnectionComposition : EngineeringComposition<Connection> { }
    public class Connection : EngineeringObject { }
}
