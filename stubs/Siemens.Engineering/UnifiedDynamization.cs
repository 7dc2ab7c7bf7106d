// Stand-in for the TIA Portal Openness API: WinCC Unified dynamizations of a screen, item or
// faceplate interface property (tag, expression, resource list, tag parameter, flashing, script),
// the value converter with its mapping table and the table's entries. See Core.cs and Unified.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Siemens.Engineering.HmiUnified.UI.Events;

namespace Siemens.Engineering.HmiUnified.UI.Dynamization
{
    public enum HmiConditionType { None, Range, Bitmask, Singlebit, Expression }
    public enum BitDynamizationType { SingleBit, MultiBit }

    /// <summary>The dynamizations of one owner: one per property, created by kind.</summary>
    public class DynamizationBaseComposition : EngineeringComposition, IEnumerable<DynamizationBase>
    {
        public DynamizationBase this[int index] { get { return Items.OfType<DynamizationBase>().ElementAt(index); } }
        public IEnumerator<DynamizationBase> GetEnumerator() { return Items.OfType<DynamizationBase>().ToList().GetEnumerator(); }

        public DynamizationBase Find(string propertyName)
        {
            return Items.OfType<DynamizationBase>().FirstOrDefault(d => d.PropertyName == propertyName);
        }

        public T Create<T>(string propertyName) where T : DynamizationBase, new()
        {
            string method = "Error when calling method 'Create' of type '" + GetType().FullName + "'. ";
            // Only a property the owner has can be dynamized, and only once.
            try { ((IEngineeringObject)Owner).GetAttribute(propertyName); }
            catch (EngineeringException) { throw new EngineeringTargetInvocationException(method + "'" + Owner.GetType().Name + "' has no property '" + propertyName + "'."); }
            if (Find(propertyName) != null) throw new EngineeringTargetInvocationException(method + "The property '" + propertyName + "' is already dynamized.");
            var made = new T();
            made.Attributes["PropertyName"] = propertyName;
            return Owner.Add(GroupName, made);
        }
    }

    public abstract class DynamizationBase : HmiUnifiedObject
    {
        protected DynamizationBase() { Declare("PropertyName", ""); }
        public string PropertyName { get { return Get<string>("PropertyName"); } }
    }

    /// <summary>A dynamization that converts the value it reads through a mapping table.</summary>
    public abstract class ConvertingDynamization : DynamizationBase
    {
        protected ConvertingDynamization() { Part("ValueConverter", () => new HmiValueConverter()); }
        public HmiValueConverter ValueConverter { get { return PartOf<HmiValueConverter>("ValueConverter"); } }
    }

    public class HmiValueConverter : HmiUnifiedObject
    {
        public HmiValueConverter() { Part("MappingTable", () => new HmiMappingTable()); }
        public HmiMappingTable MappingTable { get { return PartOf<HmiMappingTable>("MappingTable"); } }
    }

    public class HmiMappingTable : HmiUnifiedObject
    {
        public HmiMappingTable() { Declare("ConditionType", HmiConditionType.None); }
        public MappingTableEntryBaseComposition Entries { get { return Members<MappingTableEntryBaseComposition>(this, "Entries"); } }
    }

    /// <summary>The rows of a mapping table.</summary>
    public class MappingTableEntryBaseComposition : EngineeringComposition, IEnumerable<MappingTableEntryBase>
    {
        public MappingTableEntryBase this[int index] { get { return Items.OfType<MappingTableEntryBase>().ElementAt(index); } }
        public IEnumerator<MappingTableEntryBase> GetEnumerator() { return Items.OfType<MappingTableEntryBase>().ToList().GetEnumerator(); }

        public T Create<T>() where T : MappingTableEntryBase, new()
        {
            Refuse(typeof(T));
            return Owner.Add(GroupName, new T());
        }

        public IList<MappingTableEntryBase> Create(BitDynamizationType type)
        {
            Refuse(type == BitDynamizationType.SingleBit ? typeof(MappingTableEntrySingleBit) : typeof(MappingTableEntryMultiBit));
            MappingTableEntryBase made = type == BitDynamizationType.SingleBit ? (MappingTableEntryBase)new MappingTableEntrySingleBit() : new MappingTableEntryMultiBit();
            return new List<MappingTableEntryBase> { Owner.Add(GroupName, made) };
        }

        // Where the real Portal instance ends (a simple entry, or any entry while the table has no
        // condition), the stand-in throws instead.
        void Refuse(Type entry)
        {
            object condition = ((IEngineeringObject)Owner).GetAttribute("ConditionType");
            if (entry == typeof(MappingTableEntrySimple) || HmiConditionType.None.Equals(condition))
                throw new EngineeringException("The TIA Portal instance stopped while creating a " + entry.Name + " (ConditionType " + condition + ").");
        }
    }

    public abstract class MappingTableEntryBase : HmiUnifiedObject
    {
        protected MappingTableEntryBase() { Declare("Value", ""); }
    }

    public class MappingTableEntryRange : MappingTableEntryBase
    {
        public MappingTableEntryRange() { Declare("From", 0); Declare("To", 0); }
    }

    public class MappingTableEntrySimple : MappingTableEntryBase
    {
        public MappingTableEntrySimple() { Declare("Condition", ""); }
    }

    public class MappingTableEntrySingleBit : MappingTableEntryBase
    {
        public MappingTableEntrySingleBit() { Declare("Bit", 0); }
    }

    public class MappingTableEntryMultiBit : MappingTableEntryBase
    {
        public MappingTableEntryMultiBit() { Declare("Bits", ""); }
    }

    public class ExpressionDynamization : ConvertingDynamization
    {
        public ExpressionDynamization() { Declare("Expression", ""); }
    }

    public class ResourceListDynamization : DynamizationBase
    {
        public ResourceListDynamization() { Declare("ResourceList", ""); }
    }
}

namespace Siemens.Engineering.HmiUnified.UI.Dynamization.Tag
{
    public class TagDynamization : ConvertingDynamization
    {
        public TagDynamization() { Declare("Tag", ""); }
    }

    public class TagParameterDynamization : DynamizationBase
    {
        public TagParameterDynamization() { Declare("Tag", ""); Declare("Parameter", ""); }
    }
}

namespace Siemens.Engineering.HmiUnified.UI.Dynamization.Flashing
{
    public enum FlashingRate { Slow, Medium, Fast }

    public class FlashingDynamization : DynamizationBase
    {
        public FlashingDynamization()
        {
            Declare("FlashingRate", FlashingRate.Medium);
            Declare("AlternateColor", Color.FromArgb(unchecked((int)0xFFFF0000)));
            Declare("Condition", "");
        }
    }
}

namespace Siemens.Engineering.HmiUnified.UI.Dynamization.Script
{
    public class ScriptDynamization : DynamizationBase
    {
        public ScriptDynamization() { Declare("Trigger", ""); Part("Script", () => new HmiScript()); }
    }
}
