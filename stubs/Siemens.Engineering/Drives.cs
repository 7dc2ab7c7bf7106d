// Stand-in for the TIA Portal Openness API: SINAMICS drives (Siemens.Engineering.MC.Drives): drive
// hardware modules and their type change, module access points, drive objects, the Safety Integrated
// acceptance test (test functions and the protocol file) and the DFI hardware projection (motor data
// sets and encoders with their configuration entries). See Core.cs.
// In the state file a drive's services sit under <Services> of its DeviceItem (or of a DriveObject);
// a HardwareProjection holds <MotorConfigurations> (Dataset="N", the equivalent circuit entries aside
// under <EquivalentCircuitEntries>) and <EncoderConfigurations> (Number="N"); a ConfigurationEntry
// names its enumeration in EnumValues="0=Text,1=Text".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Siemens.Engineering.MC.Drives.DFI;
using Siemens.Engineering.MC.Drives.Enums;

namespace Siemens.Engineering.HW
{
    /// <summary>A hardware identifier; listed through the attributes it has.</summary>
    public partial class HwIdentifier : EngineeringObject { }
}

namespace Siemens.Engineering.MC.Drives.Enums
{
    public enum FileOperations { None, Overwrite }
    public enum RotaryLinearFlag { Rotary, Linear }
    public enum AbsoluteIncrementalFlag { Absolute, Incremental }
}

namespace Siemens.Engineering.MC.Drives
{
    /// <summary>The hardware module of a drive element's device item; its type can be swapped for another order number.</summary>
    public class DriveItemHardwareModule : EngineeringObject, IEngineeringService
    {
        public string ComponentName { get { return Get<string>("ComponentName"); } }
        public int PositionNumber { get { return Get<int>("PositionNumber"); } }
        public string TypeName { get { return Get<string>("TypeName"); } }
        public string TypeIdentifier { get { return Get<string>("TypeIdentifier"); } }

        public void ChangeType(string typeIdentifier)
        {
            // A type identifier names an order number ("OrderNumber:6SL3120-1TE21-0AD0/V5.2"); anything
            // else is not a hardware type.
            if (typeIdentifier == null || !typeIdentifier.StartsWith("OrderNumber:", StringComparison.Ordinal) || typeIdentifier.Length == "OrderNumber:".Length)
                throw new EngineeringTargetInvocationException("Error when calling method 'ChangeType' of type 'DriveItemHardwareModule'. No hardware object found with the TypeIdentifier '" + typeIdentifier + "'.");
            Set("TypeIdentifier", typeIdentifier);
            Set("TypeName", typeIdentifier.Substring("OrderNumber:".Length).Split('/')[0]);
        }
    }

    public class ModuleAccessPoint : EngineeringObject, IEngineeringService
    {
        public IEnumerable<HW.HwIdentifier> HwIdentifiers { get { return Group("HwIdentifiers").OfType<HW.HwIdentifier>().ToList(); } }
    }

    public class DriveObjectContainer : EngineeringObject, IEngineeringService
    {
        public DriveObjectComposition DriveObjects { get { return Composition<DriveObjectComposition>("DriveObjects"); } }
    }

    public class DriveObjectComposition : EngineeringComposition<DriveObject> { }

    /// <summary>An axis or infeed of a drive, numbered by its DriveObjectNumber attribute.</summary>
    public partial class DriveObject : EngineeringObject { }

    /// <summary>The Safety Integrated acceptance test selection of a drive.</summary>
    public class SafetyAcceptanceTestProvider : EngineeringObject, IEngineeringService
    {
        public IEnumerable<TestFunction> TestFunctions { get { return Group("TestFunctions").OfType<TestFunction>().ToList(); } }

        public void ResetTestFunctions()
        {
            foreach (TestFunction f in TestFunctions) f.Set("Active", false);
        }
    }

    public class TestFunction : EngineeringObject
    {
        public string Identifier { get { return Get<string>("Identifier"); } }
        public bool Active { get { return Get<bool>("Active"); } }
    }

    /// <summary>Writes the acceptance protocol: plain text naming the drive and its selected test functions.</summary>
    public class SafetyAcceptanceTestReport : EngineeringObject, IEngineeringService
    {
        public void CreateProtocol(FileInfo file, FileOperations operation)
        {
            if (file.Exists && operation != FileOperations.Overwrite)
                throw new EngineeringTargetInvocationException("Error when calling method 'CreateProtocol' of type 'SafetyAcceptanceTestReport'. The file '" + file.FullName + "' already exists.");
            var host = Parent as EngineeringObject;
            var lines = new List<string> { "Safety Integrated acceptance test of " + (host == null ? "?" : host.Name) };
            var provider = host == null ? null : host.GetService<SafetyAcceptanceTestProvider>();
            if (provider != null)
                foreach (TestFunction f in provider.TestFunctions) lines.Add(f.Identifier + ": " + (f.Active ? "selected" : "not selected"));
            if (file.Directory != null) file.Directory.Create();
            File.WriteAllLines(file.FullName, lines);
        }
    }

    public class DriveFunctionInterface : EngineeringObject, IEngineeringService
    {
        public HardwareProjection HardwareProjection { get { return Child<HardwareProjection>("HardwareProjection"); } }
    }
}

namespace Siemens.Engineering.MC.Drives.DFI
{
    /// <summary>
    /// The motor data sets and encoders of a drive axis. GetCurrent... hands out a copy to edit;
    /// Project... carries the copy onto the axis.
    /// </summary>
    public class HardwareProjection : EngineeringObject
    {
        public MotorConfiguration GetCurrentMotorConfiguration(ushort dataset) { return Copy<MotorConfiguration>("GetCurrentMotorConfiguration", "MotorConfigurations", "Dataset", dataset, "motor data set"); }
        public EncoderConfiguration GetCurrentEncoderConfiguration(ushort number) { return Copy<EncoderConfiguration>("GetCurrentEncoderConfiguration", "EncoderConfigurations", "Number", number, "encoder"); }
        public bool ProjectMotorConfiguration(MotorConfiguration configuration, ushort dataset) { return Store("MotorConfigurations", "Dataset", dataset, configuration); }
        public bool ProjectEncoderConfiguration(EncoderConfiguration configuration, ushort number) { return Store("EncoderConfigurations", "Number", number, configuration); }

        T Copy<T>(string method, string group, string key, ushort number, string what) where T : EngineeringObject
        {
            var held = Group(group).OfType<T>().FirstOrDefault(c => c.Get<int>(key) == number);
            if (held == null)
                throw new EngineeringTargetInvocationException("Error when calling method '" + method + "' of type 'HardwareProjection'. There is no " + what + " " + number + " (" +
                    string.Join(", ", Group(group).Select(c => c.Get<int>(key).ToString(CultureInfo.InvariantCulture))) + " exist).");
            return (T)StandinState.Read(StandinState.Write(held));
        }

        bool Store(string group, string key, ushort number, EngineeringObject configuration)
        {
            var list = Group(group);
            var copy = StandinState.Read(StandinState.Write(configuration));
            copy.Set(key, (int)number);
            copy.Parent = this;
            int at = list.FindIndex(c => c.Get<int>(key) == number);
            if (at < 0) list.Add(copy); else list[at] = copy;
            return true;
        }
    }

    public class ConfigurationEntryComposition : EngineeringComposition<ConfigurationEntry> { }

    /// <summary>One parameter of a configuration: its value, unit and limits as text.</summary>
    public class ConfigurationEntry : EngineeringObject
    {
        public uint Number { get { return Get<uint>("Number"); } }
        public object Value { get { return Get<string>("Value"); } set { Set("Value", value); } }
        public string Unit { get { return Get<string>("Unit"); } }
        public string MinValue { get { return Get<string>("MinValue"); } }
        public string MaxValue { get { return Get<string>("MaxValue"); } }
        public string Description { get { return Get<string>("Description"); } }

        public IDictionary<int, string> EnumValueList
        {
            get
            {
                var list = new SortedDictionary<int, string>();
                foreach (string pair in (Get<string>("EnumValues") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int at = pair.IndexOf('=');
                    if (at > 0) list[int.Parse(pair.Substring(0, at).Trim(), CultureInfo.InvariantCulture)] = pair.Substring(at + 1).Trim();
                }
                return list;
            }
        }
    }

    public class MotorConfiguration : EngineeringObject
    {
        public ConfigurationEntryComposition RequiredConfigurationEntries { get { return Composition<ConfigurationEntryComposition>("RequiredConfigurationEntries"); } }
        public ConfigurationEntryComposition OptionalConfigurationEntries { get { return Composition<ConfigurationEntryComposition>("OptionalConfigurationEntries"); } }
        public bool CanSetEquivalentCircuitDiagramData() { return Get<bool>("CanSetEquivalentCircuitDiagramData"); }

        // Switching the equivalent circuit diagram data on brings its entries (held aside under
        // <EquivalentCircuitEntries>) into the optional entries; switching off puts them back.
        public bool SetEquivalentCircuitDiagramData(bool on)
        {
            if (on && !CanSetEquivalentCircuitDiagramData()) return false;
            Set("EquivalentCircuitDiagramData", on);
            var from = Group(on ? "EquivalentCircuitEntries" : "OptionalConfigurationEntries");
            var to = Group(on ? "OptionalConfigurationEntries" : "EquivalentCircuitEntries");
            foreach (var entry in from.Where(e => on || e.Get<bool>("EquivalentCircuit")).ToList())
            {
                entry.Set("EquivalentCircuit", true);
                from.Remove(entry);
                to.Add(entry);
            }
            return true;
        }
    }

    /// <summary>An encoder; its type is the two EncoderTypes entries RotaryLinear and AbsoluteIncremental.</summary>
    public class EncoderConfiguration : EngineeringObject
    {
        public ConfigurationEntryComposition EncoderTypes { get { return Composition<ConfigurationEntryComposition>("EncoderTypes"); } }
        public ConfigurationEntryComposition RequiredConfigurationEntries { get { return Composition<ConfigurationEntryComposition>("RequiredConfigurationEntries"); } }

        public bool SetEncoderType(RotaryLinearFlag flag) { return Type("RotaryLinear", flag.ToString()); }

        public bool SetEncoderType(RotaryLinearFlag flag, AbsoluteIncrementalFlag mode)
        {
            return Type("RotaryLinear", flag.ToString()) & Type("AbsoluteIncremental", mode.ToString());
        }

        bool Type(string name, string value)
        {
            var entry = EncoderTypes.Find(name) ?? EncoderTypes.Create(name);
            entry.Value = value;
            return true;
        }
    }
}
