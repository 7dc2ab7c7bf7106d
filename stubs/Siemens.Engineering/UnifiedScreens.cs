// Stand-in for the TIA Portal Openness API: WinCC Unified screens, screen groups and screen items
// (buttons, texts, IO fields, rectangles, circles, lines, polylines and polygons with points, alarm
// controls, faceplate containers with Interface entries, custom widget and web control containers),
// their parts and their event handlers with scripts. See Core.cs and Unified.cs (HmiUnifiedObject).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Siemens.Engineering.HmiUnified.Common;
using Siemens.Engineering.HmiUnified.UI.Base;
using Siemens.Engineering.HmiUnified.UI.Dynamization;
using Siemens.Engineering.HmiUnified.UI.Events;
using Siemens.Engineering.HmiUnified.UI.Parts;

namespace Siemens.Engineering.HmiUnified.UI.Screens
{
    public class HmiScreenComposition : HmiComposition<HmiScreen> { }

    public class HmiScreen : HmiUnifiedObject, IValidator
    {
        public HmiScreen()
        {
            Declare("Width", 1920);
            Declare("Height", 1080);
            Declare("BackColor", Color.FromArgb(unchecked((int)0xFFF0F0F0)));
        }

        public HmiScreenItemBaseComposition ScreenItems { get { return Members<HmiScreenItemBaseComposition>(this, "ScreenItems"); } }
        public DynamizationBaseComposition Dynamizations { get { return Members<DynamizationBaseComposition>(this, "Dynamizations"); } }
        public HmiEventHandlerComposition EventHandlers { get { return Members<HmiEventHandlerComposition>(this, "EventHandlers"); } }
        public HmiPropertyEventHandlerComposition PropertyEventHandlers { get { return Members<HmiPropertyEventHandlerComposition>(this, "PropertyEventHandlers"); } }

        // An item drawn (partly) outside the screen is a warning, as the editor shows it.
        public IEnumerable Validate()
        {
            var results = new List<HmiValidationResult>();
            int width = Get<int>("Width"), height = Get<int>("Height");
            foreach (HmiScreenItemBase item in ScreenItems)
            {
                int left = item.Get<int>("Left"), top = item.Get<int>("Top");
                if (left < 0 || top < 0 || left + item.Get<int>("Width") > width || top + item.Get<int>("Height") > height)
                    results.Add(new HmiValidationResult
                    {
                        PropertyName = "ScreenItems",
                        Errors = new List<string>(),
                        Warnings = new List<string> { "Item '" + item.Name + "' lies outside the " + width + " x " + height + " screen." },
                    });
            }
            return results;
        }
    }
}

namespace Siemens.Engineering.HmiUnified.UI.ScreenGroup
{
    public class HmiScreenGroupComposition : HmiComposition<HmiScreenGroup> { }

    public class HmiScreenGroup : HmiUnifiedObject
    {
        public Screens.HmiScreenComposition Screens { get { return Members<Screens.HmiScreenComposition>(this, "Screens"); } }
        public HmiScreenGroupComposition Groups { get { return Members<HmiScreenGroupComposition>(this, "Groups"); } }
    }
}

namespace Siemens.Engineering.HmiUnified.UI.Parts
{
    public class HmiFontPart : HmiUnifiedObject
    {
        public HmiFontPart() { Declare("Size", 13); Declare("Bold", false); }
    }
}

namespace Siemens.Engineering.HmiUnified.UI.Base
{
    /// <summary>The items of a screen; created by kind through the generic Create.</summary>
    public class HmiScreenItemBaseComposition : EngineeringComposition, IEnumerable<HmiScreenItemBase>
    {
        public HmiScreenItemBase this[int index] { get { return Items.OfType<HmiScreenItemBase>().ElementAt(index); } }
        public IEnumerator<HmiScreenItemBase> GetEnumerator() { return Items.OfType<HmiScreenItemBase>().ToList().GetEnumerator(); }

        public HmiScreenItemBase Find(string name) { return Items.OfType<HmiScreenItemBase>().FirstOrDefault(i => i.Name == name); }

        public T Create<T>(string name) where T : HmiScreenItemBase, new()
        {
            string method = "Error when calling method 'Create' of type '" + GetType().FullName + "'. ";
            if (string.IsNullOrEmpty(name)) throw new EngineeringTargetInvocationException(method + "An item needs a name.");
            if (Find(name) != null) throw new EngineeringTargetInvocationException(method + "The name '" + name + "' is already used on this screen.");
            var made = new T();
            made.Name = name;
            Owner.Add(GroupName, made);
            made.Created();
            return made;
        }

        // Custom widgets and web controls are created with the control they contain.
        public T Create<T>(string name, string containedType) where T : HmiScreenItemBase, new()
        {
            var probe = new T();
            if (!probe.Attributes.ContainsKey("ContainedType"))
                throw new EngineeringTargetInvocationException("Error when calling method 'Create' of type '" + GetType().FullName + "'. " + typeof(T).Name + " takes no contained type.");
            var made = Create<T>(name);
            made.Attributes["ContainedType"] = containedType;
            return made;
        }
    }

    public abstract class HmiScreenItemBase : HmiUnifiedObject
    {
        protected HmiScreenItemBase()
        {
            Declare("Left", 0);
            Declare("Top", 0);
            Declare("Width", 100);
            Declare("Height", 40);
            Declare("Visible", true);
        }

        public bool Visible { get { return Get<bool>("Visible"); } }
        public DynamizationBaseComposition Dynamizations { get { return Members<DynamizationBaseComposition>(this, "Dynamizations"); } }
        public HmiEventHandlerComposition EventHandlers { get { return Members<HmiEventHandlerComposition>(this, "EventHandlers"); } }
        public HmiPropertyEventHandlerComposition PropertyEventHandlers { get { return Members<HmiPropertyEventHandlerComposition>(this, "PropertyEventHandlers"); } }

        // A new text carries one item, in the project's editing language.
        protected static MultilingualText NewText()
        {
            // This stub always gives the new text a single en-US item with an empty text, whatever
            // languages the project has, whereas in TIA Portal Openness a MultilingualText holds
            // one item for each project language.
            var text = new MultilingualText();
            var item = new MultilingualTextItem();
            item.Attributes["Language"] = "en-US";
            item.Attributes["Text"] = "";
            text.Add("Items", item);
            return text;
        }
    }

    public class HmiButton : HmiScreenItemBase
    {
        public HmiButton()
        {
            Declare("BackColor", Color.FromArgb(unchecked((int)0xFFD0D0D0)));
            Declare("ForeColor", Color.FromArgb(unchecked((int)0xFF000000)));
            Part("Text", NewText);
            Part("Font", () => new HmiFontPart());
        }
    }

    public class HmiText : HmiScreenItemBase
    {
        public HmiText()
        {
            Declare("ForeColor", Color.FromArgb(unchecked((int)0xFF000000)));
            Part("Text", NewText);
            Part("Font", () => new HmiFontPart());
        }
    }

    public class HmiIOField : HmiScreenItemBase
    {
        public HmiIOField()
        {
            Declare("BackColor", Color.FromArgb(unchecked((int)0xFFFFFFFF)));
            Declare("ProcessValue", "");
            Part("Font", () => new HmiFontPart());
        }
    }

    public class HmiAlarmControl : HmiScreenItemBase { }

    /// <summary>A library faceplate type instance; its Interface entries are the type's interface.</summary>
    public class HmiFaceplateContainer : HmiScreenItemBase
    {
        public HmiFaceplateContainer() { Declare("ContainedType", ""); }
        public HmiInterfacePropertyComposition Interface { get { return Members<HmiInterfacePropertyComposition>(this, "Interface"); } }
    }

    public class HmiInterfacePropertyComposition : HmiComposition<HmiInterfaceProperty> { }

    public class HmiInterfaceProperty : HmiUnifiedObject
    {
        public HmiInterfaceProperty() { Declare("Value", ""); }
        public HmiInterfacePropertyComposition Properties { get { return Members<HmiInterfacePropertyComposition>(this, "Properties"); } }
        public DynamizationBaseComposition Dynamizations { get { return Members<DynamizationBaseComposition>(this, "Dynamizations"); } }
    }

    public class HmiCustomWidgetContainer : HmiScreenItemBase
    {
        public HmiCustomWidgetContainer() { Declare("ContainedType", ""); }
    }

    public class HmiCustomWebControlContainer : HmiScreenItemBase
    {
        public HmiCustomWebControlContainer() { Declare("ContainedType", ""); }
    }
}

namespace Siemens.Engineering.HmiUnified.UI.Shapes
{
    public class HmiRectangle : HmiScreenItemBase
    {
        public HmiRectangle()
        {
            Declare("BackColor", Color.FromArgb(unchecked((int)0xFFC0C0C0)));
            Declare("BorderColor", Color.FromArgb(unchecked((int)0xFF808080)));
            Declare("BorderWidth", 1);
        }
    }

    public class HmiCircle : HmiScreenItemBase
    {
        public HmiCircle()
        {
            Declare("CenterX", 50);
            Declare("CenterY", 50);
            Declare("Radius", 50);
            Declare("BackColor", Color.FromArgb(unchecked((int)0xFFC0C0C0)));
            Declare("BorderColor", Color.FromArgb(unchecked((int)0xFF808080)));
        }
    }

    public class HmiLine : HmiScreenItemBase
    {
        public HmiLine()
        {
            Declare("LineColor", Color.FromArgb(unchecked((int)0xFF000000)));
            Declare("LineWidth", 1);
        }
    }

    /// <summary>A shape drawn through its points; a new one comes with two.</summary>
    public abstract class HmiPointBasedShapeBase : HmiScreenItemBase
    {
        protected HmiPointBasedShapeBase()
        {
            Declare("LineColor", Color.FromArgb(unchecked((int)0xFF000000)));
            Declare("LineWidth", 1);
        }

        public HmiPointComposition Points { get { return Members<HmiPointComposition>(this, "Points"); } }

        internal override void Created()
        {
            Points.Create(0, 0);
            Points.Create(Get<int>("Width"), Get<int>("Height"));
        }
    }

    public class HmiPolyline : HmiPointBasedShapeBase { }

    public class HmiPolygon : HmiPointBasedShapeBase
    {
        public HmiPolygon() { Declare("BackColor", Color.FromArgb(unchecked((int)0xFFC0C0C0))); }
    }

    public class HmiPointComposition : EngineeringComposition, IEnumerable<HmiPoint>
    {
        public HmiPoint this[int index] { get { return Items.OfType<HmiPoint>().ElementAt(index); } }
        public IEnumerator<HmiPoint> GetEnumerator() { return Items.OfType<HmiPoint>().ToList().GetEnumerator(); }

        public HmiPoint Create(int x, int y)
        {
            var point = new HmiPoint();
            point.Attributes["X"] = x;
            point.Attributes["Y"] = y;
            return Owner.Add(GroupName, point);
        }
    }

    public class HmiPoint : HmiUnifiedObject
    {
        public HmiPoint() { Declare("X", 0); Declare("Y", 0); }
    }
}

namespace Siemens.Engineering.HmiUnified.UI.Events
{
    public enum HmiEventType { Loaded, Cleared, Tapped, Down, Up, KeyDown, KeyUp, Activated, Deactivated }
    public enum HmiPropertyEventType { Change, QualityCodeChange }

    /// <summary>The script a handler runs.</summary>
    public class HmiScript : HmiUnifiedObject
    {
        public HmiScript() { Declare("ScriptCode", ""); Declare("Async", false); Declare("GlobalDefinitionAreaScriptCode", ""); }
    }

    public class HmiEventHandler : HmiUnifiedObject
    {
        public HmiEventHandler() { Declare("EventType", HmiEventType.Loaded); Part("Script", () => new HmiScript()); }
    }

    public class HmiPropertyEventHandler : HmiUnifiedObject
    {
        public HmiPropertyEventHandler() { Declare("PropertyName", ""); Declare("EventType", HmiPropertyEventType.Change); Part("Script", () => new HmiScript()); }
    }

    /// <summary>One handler per event type: Find and Create take the type.</summary>
    public class HmiEventHandlerComposition : EngineeringComposition
    {
        public HmiEventHandler Find(HmiEventType eventType)
        {
            return Items.OfType<HmiEventHandler>().FirstOrDefault(h => Equals(h.GetAttribute("EventType"), eventType));
        }

        public HmiEventHandler Create(HmiEventType eventType)
        {
            if (Find(eventType) != null) throw new EngineeringTargetInvocationException("Error when calling method 'Create' of type '" + GetType().FullName + "'. A handler for " + eventType + " exists.");
            var handler = new HmiEventHandler();
            handler.SetAttribute("EventType", eventType);
            return Owner.Add(GroupName, handler);
        }
    }

    /// <summary>One handler per property and event type.</summary>
    public class HmiPropertyEventHandlerComposition : EngineeringComposition
    {
        public HmiPropertyEventHandler Find(string propertyName, HmiPropertyEventType eventType)
        {
            return Items.OfType<HmiPropertyEventHandler>().FirstOrDefault(h => Equals(h.GetAttribute("PropertyName"), propertyName) && Equals(h.GetAttribute("EventType"), eventType));
        }

        public HmiPropertyEventHandler Create(string propertyName, HmiPropertyEventType eventType)
        {
            var owner = (IEngineeringObject)Owner;
            // A handler watches a property its item has.
            try { owner.GetAttribute(propertyName); }
            catch (EngineeringException) { throw new EngineeringTargetInvocationException("Error when calling method 'Create' of type '" + GetType().FullName + "'. '" + Owner.GetType().Name + "' has no property '" + propertyName + "'."); }
            if (Find(propertyName, eventType) != null) throw new EngineeringTargetInvocationException("Error when calling method 'Create' of type '" + GetType().FullName + "'. A handler for " + propertyName + " " + eventType + " exists.");
            var handler = new HmiPropertyEventHandler();
            handler.SetAttribute("PropertyName", propertyName);
            handler.SetAttribute("EventType", eventType);
            return Owner.Add(GroupName, handler);
        }
    }
}
