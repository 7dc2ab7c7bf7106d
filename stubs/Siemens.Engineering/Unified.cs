// Stand-in for the TIA Portal Openness API: WinCC Unified software (Siemens.Engineering.HmiUnified),
// its tag tables, connections, alarms, logs, scripts, text and graphic lists, runtime settings and
// plant views, the directory export/import of a composition and validation. See Core.cs; the
// screens are in UnifiedScreens.cs, the dynamizations in UnifiedDynamization.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.HmiUnified.Common;
using Siemens.Engineering.HmiUnified.Cpm;
using Siemens.Engineering.HmiUnified.HmiAlarm;
using Siemens.Engineering.HmiUnified.HmiConnections;
using Siemens.Engineering.HmiUnified.HmiLogging;
using Siemens.Engineering.HmiUnified.HmiTags;
using Siemens.Engineering.HmiUnified.Scripts;
using Siemens.Engineering.HmiUnified.TextGraphicLists;
using Siemens.Engineering.HmiUnified.UI.ScreenGroup;
using Siemens.Engineering.HmiUnified.UI.Screens;

namespace Siemens.Engineering.HmiUnified
{
    public partial class HmiSoftware
    {
        public HmiScreenComposition Screens { get { return HmiUnifiedObject.Members<HmiScreenComposition>(this, "Screens"); } }
        public HmiScreenGroupComposition ScreenGroups { get { return HmiUnifiedObject.Members<HmiScreenGroupComposition>(this, "ScreenGroups"); } }
        public HmiTagTableComposition TagTables { get { return HmiUnifiedObject.Members<HmiTagTableComposition>(this, "TagTables"); } }
        public HmiConnectionComposition Connections { get { return HmiUnifiedObject.Members<HmiConnectionComposition>(this, "Connections"); } }
        public HmiDiscreteAlarmComposition DiscreteAlarms { get { return HmiUnifiedObject.Members<HmiDiscreteAlarmComposition>(this, "DiscreteAlarms"); } }
        public HmiAnalogAlarmComposition AnalogAlarms { get { return HmiUnifiedObject.Members<HmiAnalogAlarmComposition>(this, "AnalogAlarms"); } }
        public HmiAlarmClassComposition AlarmClasses { get { return HmiUnifiedObject.Members<HmiAlarmClassComposition>(this, "AlarmClasses"); } }
        public HmiScriptModuleComposition Scripts { get { return HmiUnifiedObject.Members<HmiScriptModuleComposition>(this, "Scripts"); } }
        public HmiDataLogComposition DataLogs { get { return HmiUnifiedObject.Members<HmiDataLogComposition>(this, "DataLogs"); } }
        public HmiAlarmLogComposition AlarmLogs { get { return HmiUnifiedObject.Members<HmiAlarmLogComposition>(this, "AlarmLogs"); } }
        public HmiPlantObjectTagComposition PlantObjectTags { get { return HmiUnifiedObject.Members<HmiPlantObjectTagComposition>(this, "PlantObjectTags"); } }
        public HmiTextListComposition HmiTextLists { get { return HmiUnifiedObject.Members<HmiTextListComposition>(this, "HmiTextLists"); } }
        public HmiGraphicListComposition HmiGraphicLists { get { return HmiUnifiedObject.Members<HmiGraphicListComposition>(this, "HmiGraphicLists"); } }

        // The software always has its runtime settings; a state file without them gets the defaults.
        public HmiRuntimeSettings RuntimeSettings { get { return Child<HmiRuntimeSettings>("RuntimeSettings") ?? Add("RuntimeSettings", new HmiRuntimeSettings()); } }
    }

    /// <summary>
    /// The base of the Unified stand-in objects. Each type declares its attributes with their
    /// defaults (a new object and one read from the state file start from them; the file's values
    /// win) and its parts (Font, Script, ValueConverter...), which GetAttribute serves as nested
    /// objects. A declared Color or enum attribute is served as one and kept as text in the state
    /// file; any other attribute is what the file or the last write put there.
    /// </summary>
    public class HmiUnifiedObject : EngineeringObject, IEngineeringObject
    {
        readonly Dictionary<string, Func<EngineeringObject>> parts = new Dictionary<string, Func<EngineeringObject>>(StringComparer.Ordinal);
        readonly Dictionary<string, Type> types = new Dictionary<string, Type>(StringComparer.Ordinal);

        protected void Declare(string name, object value)
        {
            if (value is Color || (value != null && value.GetType().IsEnum)) types[name] = value.GetType();
            Attributes[name] = Stored(value);
        }

        protected void Part(string name, Func<EngineeringObject> make) { parts[name] = make; }

        /// <summary>The part named so: the one in the state file, else a new one with its defaults.</summary>
        internal T PartOf<T>(string name) where T : EngineeringObject
        {
            var found = Group(name).OfType<T>().FirstOrDefault();
            if (found != null || !parts.ContainsKey(name)) return found;
            return (T)Add(name, parts[name]());
        }

        internal static C Members<C>(EngineeringObject owner, string group) where C : EngineeringComposition, new()
        {
            return owner.Composition<C>(group);
        }

        /// <summary>Called once when a composition creates the object (not when it is read from the state file).</summary>
        internal virtual void Created() { }

        public new object GetAttribute(string name)
        {
            object value;
            if (name != null && Attributes.TryGetValue(name, out value)) return Typed(name, value);
            if (name != null && parts.ContainsKey(name)) return PartOf<EngineeringObject>(name);
            return base.GetAttribute(name);
        }

        public new void SetAttribute(string name, object value)
        {
            if (name != null && parts.ContainsKey(name) && !Attributes.ContainsKey(name))
                throw new EngineeringNotSupportedException("Attribute '" + name + "' of type '" + GetType().Name + "' is a part: set its own attributes.");
            object before = GetAttribute(name);
            // A value of another type than the attribute's is converted as the Portal would, or refused.
            if (value != null && before != null && before.GetType() != value.GetType() && !(before is Color) && !before.GetType().IsEnum)
            {
                try { value = Convert(value, before.GetType()); }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException)
                { throw new EngineeringTargetInvocationException("Attribute '" + name + "' of type '" + GetType().Name + "' takes a " + before.GetType().Name + ", not '" + value + "'."); }
            }
            if (value != null && before is Color && !(value is Color))
                throw new EngineeringTargetInvocationException("Attribute '" + name + "' of type '" + GetType().Name + "' takes a Color, not '" + value + "'.");
            if (value != null && before != null && before.GetType().IsEnum && !before.GetType().IsInstanceOfType(value))
                throw new EngineeringTargetInvocationException("Attribute '" + name + "' of type '" + GetType().Name + "' takes a " + before.GetType().Name + ", not '" + value + "'.");
            base.SetAttribute(name, Stored(value));
        }

        public new IList<EngineeringAttributeInfo> GetAttributeInfos()
        {
            var infos = base.GetAttributeInfos().ToList();
            foreach (var part in parts.Keys.Where(p => !Attributes.ContainsKey(p)))
                infos.Add(new EngineeringAttributeInfo { Name = part, AccessMode = EngineeringAttributeAccessMode.Read });
            return infos;
        }

        // Colors and enums are kept as text, so the state file stays plain.
        static object Stored(object value)
        {
            if (value is Color) return "#" + ((Color)value).ToArgb().ToString("X8", CultureInfo.InvariantCulture);
            if (value != null && value.GetType().IsEnum) return value.ToString();
            return value;
        }

        object Typed(string name, object value)
        {
            var text = value as string;
            Type type;
            if (text == null || !types.TryGetValue(name, out type)) return value;
            // A value the file wrote that does not read as the declared type is served as written.
            if (type.IsEnum)
            {
                try { return Enum.Parse(type, text, true); } catch (ArgumentException) { return value; }
            }
            Color color;
            return ColorOf(text, out color) ? (object)color : value;
        }

        internal static bool ColorOf(string text, out Color color)
        {
            string hex = text.StartsWith("#", StringComparison.Ordinal) ? text.Substring(1) : text;
            uint argb;
            if ((hex.Length == 6 || hex.Length == 8) && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out argb))
            {
                color = Color.FromArgb((int)(hex.Length == 6 ? argb | 0xFF000000u : argb));
                return true;
            }
            color = Color.FromName(text);
            return color.IsKnownColor;
        }
    }

    /// <summary>A composition of Unified objects that creates them with their defaults.</summary>
    public class HmiComposition<T> : EngineeringComposition, IEnumerable<T> where T : HmiUnifiedObject, new()
    {
        public T this[int index] { get { return Items.OfType<T>().ElementAt(index); } }
        public IEnumerator<T> GetEnumerator() { return Items.OfType<T>().ToList().GetEnumerator(); }

        public T Find(string name)
        {
            return Items.OfType<T>().FirstOrDefault(x => x.Name == name);
        }

        public T Create(string name)
        {
            if (Find(name) != null) throw new EngineeringTargetInvocationException("Error when calling method 'Create' of type '" + GetType().FullName + "'. The name '" + name + "' is already used.");
            var made = new T();
            made.Name = name;
            Owner.Add(GroupName, made);
            made.Created();
            return made;
        }
    }

    /// <summary>
    /// A composition that exports to a folder (one file per object, its state-file element) and
    /// imports such files back, replacing a same-named object.
    /// </summary>
    public class HmiExchangeComposition<T> : HmiComposition<T>, IChromDataExchangeExport where T : HmiUnifiedObject, new()
    {
        public IEnumerable<FileInfo> Export(DirectoryInfo directory)
        {
            return this.Select(o => Write(directory, o)).ToList();
        }

        public IEnumerable<FileInfo> Export(DirectoryInfo directory, string name)
        {
            var found = Find(name);
            if (found == null) throw new EngineeringTargetInvocationException("Error when calling method 'Export' of type '" + GetType().FullName + "'. No object named '" + name + "'.");
            return new List<FileInfo> { Write(directory, found) };
        }

        static FileInfo Write(DirectoryInfo directory, T o)
        {
            directory.Create();
            var file = new FileInfo(System.IO.Path.Combine(directory.FullName, o.Name + ".xml"));
            new XDocument(StandinState.Write(o)).Save(file.FullName);
            return file;
        }

        public bool Import(DirectoryInfo directory)
        {
            foreach (var file in directory.GetFiles("*.xml").OrderBy(f => f.Name)) Read(file);
            return true;
        }

        public bool Import(DirectoryInfo directory, string name)
        {
            var file = new FileInfo(System.IO.Path.Combine(directory.FullName, name + ".xml"));
            if (!file.Exists) throw new EngineeringTargetInvocationException("Error when calling method 'Import' of type '" + GetType().FullName + "'. No file '" + file.Name + "' in '" + directory.FullName + "'.");
            Read(file);
            return true;
        }

        void Read(FileInfo file)
        {
            string method = "Error when calling method 'Import' of type '" + GetType().FullName + "'. ";
            EngineeringObject read;
            try { read = StandinState.Read(XDocument.Load(file.FullName).Root); }
            catch (Exception ex) when (!(ex is EngineeringTargetInvocationException)) { throw new EngineeringTargetInvocationException(method + file.Name + ": " + ex.Message); }
            var made = read as T;
            if (made == null) throw new EngineeringTargetInvocationException(method + file.Name + " holds a " + read.GetType().Name + ", not a " + typeof(T).Name + ".");
            if (string.IsNullOrEmpty(made.Name)) throw new EngineeringTargetInvocationException(method + file.Name + ": the object has no Name.");
            var existing = Find(made.Name);
            if (existing != null) existing.Delete();
            Owner.Add(GroupName, made);
        }
    }

    public class HmiRuntimeSettings : HmiUnifiedObject
    {
        public HmiRuntimeSettings() { Declare("StartScreen", ""); }
        public HmiRuntimeLanguageComposition RuntimeLanguages { get { return Members<HmiRuntimeLanguageComposition>(this, "RuntimeLanguages"); } }
    }

    public class HmiRuntimeLanguageComposition : HmiComposition<HmiRuntimeLanguage> { }

    public class HmiRuntimeLanguage : HmiUnifiedObject
    {
        public HmiRuntimeLanguage() { Declare("Language", ""); }
    }
}

namespace Siemens.Engineering.HmiUnified.Common
{
    public interface IChromDataExchangeExport
    {
        IEnumerable<FileInfo> Export(DirectoryInfo directory);
        IEnumerable<FileInfo> Export(DirectoryInfo directory, string name);
    }

    public interface IValidator
    {
        IEnumerable Validate();
    }

    /// <summary>One finding of a validation: the property it is about, its errors and warnings.</summary>
    public class HmiValidationResult
    {
        public string PropertyName { get; internal set; }
        public IList<string> Errors { get; internal set; }
        public IList<string> Warnings { get; internal set; }
    }
}

namespace Siemens.Engineering.HmiUnified.HmiTags
{
    public class HmiTagTableComposition : HmiComposition<HmiTagTable> { }

    public class HmiTagTable : HmiUnifiedObject
    {
        public HmiTagComposition Tags { get { return Members<HmiTagComposition>(this, "Tags"); } }
    }

    public class HmiTagComposition : HmiExchangeComposition<HmiTag> { }

    public class HmiTag : HmiUnifiedObject, IValidator
    {
        public HmiTag()
        {
            Declare("DataType", "");
            Declare("Connection", "");
            Declare("PlcTag", "");
            Declare("Address", "");
            Declare("AcquisitionCycle", "T1s");
        }

        public string DataType { get { return Get<string>("DataType"); } }
        public string Connection { get { return Get<string>("Connection"); } }
        public string PlcTag { get { return Get<string>("PlcTag"); } }
        public string Address { get { return Get<string>("Address"); } }
        public string AcquisitionCycle { get { return Get<string>("AcquisitionCycle"); } }

        // A tag needs a data type; a connected tag names a connection of its software and, there,
        // a PLC tag or an address.
        public IEnumerable Validate()
        {
            var results = new List<HmiValidationResult>();
            if (string.IsNullOrEmpty(DataType)) results.Add(Finding("DataType", "The tag has no data type.", null));
            if (!string.IsNullOrEmpty(Connection))
            {
                HmiSoftware software = null;
                for (IEngineeringObject at = Parent; at != null && software == null; at = at.Parent) software = at as HmiSoftware;
                if (software != null && software.Connections.Find(Connection) == null)
                    results.Add(Finding("Connection", "The connection '" + Connection + "' does not exist.", null));
                if (string.IsNullOrEmpty(PlcTag) && string.IsNullOrEmpty(Address))
                    results.Add(Finding("PlcTag", null, "The tag is connected but names neither a PLC tag nor an address."));
            }
            return results;
        }

        static HmiValidationResult Finding(string property, string error, string warning)
        {
            return new HmiValidationResult
            {
                PropertyName = property,
                Errors = error == null ? new List<string>() : new List<string> { error },
                Warnings = warning == null ? new List<string>() : new List<string> { warning },
            };
        }
    }
}

namespace Siemens.Engineering.HmiUnified.HmiConnections
{
    public class HmiConnectionComposition : HmiComposition<HmiConnection> { }

    public class HmiConnection : HmiUnifiedObject
    {
        public HmiConnection() { Declare("CommunicationDriver", ""); Declare("Partner", ""); }
    }
}

namespace Siemens.Engineering.HmiUnified.HmiAlarm
{
    public class HmiDiscreteAlarmComposition : HmiComposition<HmiDiscreteAlarm> { }
    public class HmiDiscreteAlarm : HmiUnifiedObject
    {
        public HmiDiscreteAlarm() { Declare("RaisedStateTag", ""); Declare("AlarmClass", ""); }
    }

    public class HmiAnalogAlarmComposition : HmiComposition<HmiAnalogAlarm> { }
    public class HmiAnalogAlarm : HmiUnifiedObject
    {
        public HmiAnalogAlarm() { Declare("RaisedStateTag", ""); Declare("AlarmClass", ""); }
    }

    public class HmiAlarmClassComposition : HmiComposition<HmiAlarmClass> { }
    public class HmiAlarmClass : HmiUnifiedObject { }
}

namespace Siemens.Engineering.HmiUnified.HmiLogging
{
    public class HmiDataLogComposition : HmiComposition<HmiDataLog> { }
    public class HmiDataLog : HmiUnifiedObject { }

    public class HmiAlarmLogComposition : HmiComposition<HmiAlarmLog> { }
    public class HmiAlarmLog : HmiUnifiedObject { }
}

namespace Siemens.Engineering.HmiUnified.Scripts
{
    public class HmiScriptModuleComposition : HmiExchangeComposition<HmiScriptModule> { }
    public class HmiScriptModule : HmiUnifiedObject
    {
        public HmiScriptModule() { Declare("ScriptCode", ""); }
    }
}

namespace Siemens.Engineering.HmiUnified.TextGraphicLists
{
    public class HmiTextListComposition : HmiExchangeComposition<HmiTextList> { }
    public class HmiTextList : HmiUnifiedObject { }

    public class HmiGraphicListComposition : HmiExchangeComposition<HmiGraphicList> { }
    public class HmiGraphicList : HmiUnifiedObject { }
}

namespace Siemens.Engineering.HmiUnified.Cpm
{
    public class HmiPlantObjectTagComposition : HmiComposition<HmiPlantObjectTag> { }
    public class HmiPlantObjectTag : HmiUnifiedObject { }

    /// <summary>The service that holds the plant views (a child of the software in the state file).</summary>
    public class PlantViewsProvider : HmiUnifiedObject
    {
        public PlantViewComposition PlantViews { get { return Members<PlantViewComposition>(this, "PlantViews"); } }
    }

    public class PlantViewComposition : HmiComposition<PlantView> { }

    public class PlantView : HmiUnifiedObject
    {
        public PlantViewNodeComposition PlantViewNodes { get { return Members<PlantViewNodeComposition>(this, "PlantViewNodes"); } }
    }

    /// <summary>Nodes are created together with the plant object of a type: Create(name, type) only.</summary>
    public class PlantViewNodeComposition : EngineeringComposition
    {
        public PlantViewNode Find(string name) { return Items.OfType<PlantViewNode>().FirstOrDefault(n => n.Name == name); }

        public PlantViewNode Create(string name, string type)
        {
            if (string.IsNullOrEmpty(type)) throw new EngineeringTargetInvocationException("Error when calling method 'Create' of type '" + GetType().FullName + "'. A plant object type is required.");
            var node = new PlantViewNode();
            node.Name = name;
            node.SetAttribute("PlantObjectType", type);
            return Owner.Add(GroupName, node);
        }
    }

    public class PlantViewNode : HmiUnifiedObject
    {
        public PlantViewNode() { Declare("PlantObjectType", ""); }
        public PlantViewNodeComposition PlantViewNodes { get { return Members<PlantViewNodeComposition>(this, "PlantViewNodes"); } }
    }
}
