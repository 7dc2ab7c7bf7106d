// Stand-in for the TIA Portal Openness API: STEP 7 Safety of an F-CPU (safety administration with its
// settings, runtime groups and signatures, the safety printout, the F-BaseID) and the project's safety
// validation assistant (activation tests, evaluation devices, the test printout). See Core.cs.
// In the state file the F-CPU's services sit under <Services> of its PlcSoftware and the project's
// under <Services> of the Project; read-only attributes of a settings owner are named in its
// ReadOnly attribute (comma-separated).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW.Blocks;

namespace Siemens.Engineering.Safety
{
    /// <summary>
    /// An owner of settings whose ReadOnly attribute names the attributes that cannot be written;
    /// the marker itself is not listed.
    /// </summary>
    public class SafetySettingsOwner : EngineeringObject, IEngineeringObject
    {
        /// <summary>
        /// This hides the base method rather than overriding it. Called through a variable typed
        /// EngineeringObject, the base listing is used: it still shows the ReadOnly attribute and
        /// leaves every access mode unchanged. In the real API the listing does not depend on the
        /// type of the reference.
        /// </summary>
        public new IList<EngineeringAttributeInfo> GetAttributeInfos()
        {
            var fixedOnes = (Get<string>("ReadOnly") ?? "").Split(',').Select(n => n.Trim()).ToList();
            return base.GetAttributeInfos().Where(i => i.Name != "ReadOnly")
                .Select(i => new EngineeringAttributeInfo { Name = i.Name,
                    AccessMode = fixedOnes.Contains(i.Name) ? EngineeringAttributeAccessMode.Read : i.AccessMode })
                .ToList();
        }
    }

    public class SafetyAdministration : EngineeringObject, IEngineeringService
    {
        public SafetySettings Settings { get { return Child<SafetySettings>("Settings"); } }
        public bool IsSafetyOfflineProgramPasswordSet { get { return Get<bool>("IsSafetyOfflineProgramPasswordSet"); } }
        public bool IsLoggedOnToSafetyOfflineProgram { get { return Get<bool>("IsLoggedOnToSafetyOfflineProgram"); } }
        public RuntimeGroupComposition RuntimeGroups { get { return Composition<RuntimeGroupComposition>("RuntimeGroups"); } }
        public SafetySignatureComposition ProgramSignatures { get { return Composition<SafetySignatureComposition>("ProgramSignatures"); } }
    }

    public class SafetySettings : SafetySettingsOwner
    {
        public AssignmentOfBlockNumbers AssignmentOfBlockNumbers { get { return Child<AssignmentOfBlockNumbers>("AssignmentOfBlockNumbers"); } }
        public IEnumerable<SafetySystemVersion> GetApplicableSafetySystemVersions() { return Group("ApplicableSafetySystemVersions").OfType<SafetySystemVersion>().ToList(); }
    }

    public class AssignmentOfBlockNumbers : SafetySettingsOwner { }

    public class SafetySystemVersion : EngineeringObject
    {
        public string Value { get { return Get<string>("Value"); } }
        public override string ToString() { return Value; }
    }

    public class RuntimeGroupComposition : EngineeringComposition<RuntimeGroup>
    {
        /// <summary>A new group with the block as its main safety block; the block must be an F-block of the same PLC.</summary>
        public RuntimeGroup Create(string name, PlcBlock block)
        {
            if (block == null) throw new EngineeringTargetInvocationException("Error when calling method 'Create' of type 'RuntimeGroupComposition'. The main safety block is missing.");
            var group = Create(name);
            group.Set("MainSafetyBlockName", block.Name);
            return group;
        }
    }

    public class RuntimeGroup : EngineeringObject
    {
        public string FOBName { get { return Get<string>("FOBName"); } }
        public string FOBEventClass { get { return Get<string>("FOBEventClass"); } }
        public string MainSafetyBlockName { get { return Get<string>("MainSafetyBlockName"); } }
        public string MainSafetyBlockIDbName { get { return Get<string>("MainSafetyBlockIDbName"); } }
        public string InfoDbName { get { return Get<string>("InfoDbName"); } }
        public string PreProcessingName { get { return Get<string>("PreProcessingName"); } }
        public string PostProcessingName { get { return Get<string>("PostProcessingName"); } }
        public int MaximumCycleTime { get { return Get<int>("MaximumCycleTime"); } }
        public int WarnCycleTime { get { return Get<int>("WarnCycleTime"); } }
    }

    public class SafetySignatureComposition : EngineeringComposition<SafetySignature> { }

    public class SafetySignature : EngineeringObject
    {
        public string Type { get { return Get<string>("Type"); } }
        public string Value { get { return Get<string>("Value"); } }
    }

    /// <summary>The signature service of an F-block.</summary>
    public class SafetySignatureProvider : EngineeringObject, IEngineeringService
    {
        public SafetySignatureComposition Signatures { get { return Composition<SafetySignatureComposition>("Signatures"); } }
    }

    public enum SafetyPrintoutFilePrinter { DigitalPrinterPDF, DigitalPrinterXPS }
    public enum SafetyPrintoutOption { All, Compact }

    /// <summary>Prints the F-CPU's safety program to a file: plain text naming the PLC, its groups and signatures.</summary>
    public class SafetyPrintout : EngineeringObject, IEngineeringService
    {
        /// <summary>
        /// The real printout goes to a PDF or XPS file through the chosen digital printer. This one
        /// writes plain text lines whatever printer is named, and it always returns true.
        /// </summary>
        public bool Print(SafetyPrintoutFilePrinter printer, FileInfo file, string layout, SafetyPrintoutOption option)
        {
            var plc = Parent as EngineeringObject;
            var admin = plc == null ? null : plc.GetService<SafetyAdministration>();
            var lines = new List<string> { "Safety printout of " + (plc == null ? "?" : plc.Name), "printer " + printer + ", layout " + layout + ", " + option };
            if (admin != null)
            {
                foreach (SafetySignature s in admin.ProgramSignatures) lines.Add("signature " + s.Type + " " + s.Value);
                foreach (RuntimeGroup g in admin.RuntimeGroups)
                    lines.Add("runtime group " + g.Name + (option == SafetyPrintoutOption.All ? " main " + g.MainSafetyBlockName + " F-OB " + g.FOBName : ""));
            }
            File.WriteAllLines(file.FullName, lines);
            return true;
        }
    }

    /// <summary>Controlled access: generating gives the F-CPU a new F-BaseID (its BaseId attribute).</summary>
    public class SafetyBaseIdProvider : EngineeringObject, IEngineeringService
    {
        public void GenerateBaseId()
        {
            Set("BaseId", Get<int>("BaseId") + 1);
        }
    }
}

namespace Siemens.Engineering.SW.Units
{
    /// <summary>The project's safety settings; its methods read the attributes of the same names.</summary>
    public class GlobalSettings : Safety.SafetySettingsOwner, IEngineeringService
    {
        public bool GenerationOfDefaultFailsafeProgram() { return Get<bool>("GenerationOfDefaultFailsafeProgram"); }
        public bool ManagementOfFailsafeInSoftwareUnitsEnvironment() { return Get<bool>("ManagementOfFailsafeInSoftwareUnitsEnvironment"); }
        public bool SafetyModificationsPossible() { return Get<bool>("SafetyModificationsPossible"); }
        public string UsernameForFChangeHistory() { return Get<string>("UsernameForFChangeHistory"); }
    }
}

namespace Siemens.Engineering.SafetyValidation
{
    public class SafetyValidationAssistant : EngineeringObject, IEngineeringService
    {
        public ActivationTestComposition ActivationTests { get { return Composition<ActivationTestComposition>("ActivationTests"); } }
        public ActivationTestUserGroupComposition ActivationTestGroups { get { return Composition<ActivationTestUserGroupComposition>("ActivationTestGroups"); } }
    }

    public class ActivationTestComposition : EngineeringComposition<ActivationTest>
    {
        /// <summary>A new, not yet tested activation test on the evaluation device, with its printout service.</summary>
        public ActivationTest Create(string name, DeviceItem evaluationDevice)
        {
            if (Find(name) != null) throw new EngineeringTargetInvocationException("Error when calling method 'Create' of type 'ActivationTestComposition'. An activation test named '" + name + "' already exists.");
            var test = Create(name);
            test.Set("Author", Environment.UserName);
            test.Set("EvaluationDeviceName", evaluationDevice.Name);
            test.Set("OverallState", "NotTested");
            test.Add("Services", new ActivationTestPrintout());
            test.Add("Services", new TestValidity());
            return test;
        }
    }

    public class ActivationTestUserGroupComposition : EngineeringComposition<ActivationTestUserGroup> { }

    public class ActivationTestUserGroup : EngineeringObject
    {
        public ActivationTestComposition ActivationTests { get { return Composition<ActivationTestComposition>("ActivationTests"); } }
        public new ActivationTestUserGroupComposition Groups { get { return Composition<ActivationTestUserGroupComposition>("Groups"); } }
    }

    public class ActivationTest : EngineeringObject
    {
        public string Author { get { return Get<string>("Author"); } }
        public string EvaluationDeviceName { get { return Get<string>("EvaluationDeviceName"); } }
        public string OverallState { get { return Get<string>("OverallState"); } }
        public SafetyFunctionComposition SafetyFunctions { get { return Composition<SafetyFunctionComposition>("SafetyFunctions"); } }
    }

    public class SafetyFunctionComposition : EngineeringComposition<SafetyFunction> { }

    public class SafetyFunction : EngineeringObject
    {
        public string TestName { get { return Get<string>("TestName"); } }
        public string TestState { get { return Get<string>("TestState"); } }
        public string Description { get { return Get<string>("Description"); } }
        public TraceConfiguration TraceConfiguration { get { return Child<TraceConfiguration>("TraceConfiguration") ?? Add("TraceConfiguration", new TraceConfiguration()); } }
        public ConditionComposition Conditions { get { return Composition<ConditionComposition>("Conditions"); } }
    }

    public class TraceConfiguration : EngineeringObject
    {
        public bool IsTraced { get { return Get<bool>("IsTraced"); } }
    }

    public class ConditionComposition : EngineeringComposition<Condition> { }

    public class Condition : EngineeringObject
    {
        public string SignalName { get { return Get<string>("SignalName"); } }
        public string DeviceName { get { return Get<string>("DeviceName"); } }
        public string SignalUsage { get { return Get<string>("SignalUsage"); } }
        public string InitialInput { get { return Get<string>("InitialInput"); } }
        public string ExecutedInput { get { return Get<string>("ExecutedInput"); } }
        public string Response { get { return Get<string>("Response"); } }
        public string Comment { get { return Get<string>("Comment"); } }
    }

    /// <summary>Checks a test against the project: its evaluation device must still be one, and every safety function needs a condition.</summary>
    public class TestValidity : EngineeringObject, IEngineeringService
    {
        public TestValidationResult CheckValidity()
        {
            var test = (ActivationTest)Parent;
            var messages = new List<string>();
            var assistant = test.Parent as SafetyValidationAssistant;
            var query = assistant == null ? null : assistant.GetService<DeviceQuery>();
            if (query != null && !query.EvaluationDevices().Any(d => d.Name == test.EvaluationDeviceName))
                messages.Add("The evaluation device '" + test.EvaluationDeviceName + "' is no longer an evaluation device of the project.");
            foreach (SafetyFunction f in test.SafetyFunctions)
                if (f.Conditions.Count == 0) messages.Add("Safety function '" + f.Name + "' has no condition.");
            return new TestValidationResult(messages.Count == 0 ? "Valid" : "Invalid", messages);
        }
    }

    public class TestValidationResult
    {
        internal TestValidationResult(string state, List<string> messages) { State = state; Messages = messages; }
        public string State { get; private set; }
        public int ErrorCount { get { return Messages.Count(); } }
        public IEnumerable<string> Messages { get; private set; }
    }

    /// <summary>Writes the activation test document: plain text naming the test and its safety functions.</summary>
    public class ActivationTestPrintout : EngineeringObject, IEngineeringService
    {
        public void Generate(FileInfo file)
        {
            var test = (ActivationTest)Parent;
            var lines = new List<string> { "Activation test " + test.Name, "evaluation device " + test.EvaluationDeviceName, "state " + test.OverallState };
            foreach (SafetyFunction f in test.SafetyFunctions) lines.Add("safety function " + f.Name + ": " + f.TestState);
            File.WriteAllLines(file.FullName, lines);
        }
    }

    /// <summary>The evaluation devices: the items of the project's devices that hold an F-CPU's software.</summary>
    public class DeviceQuery : EngineeringObject, IEngineeringService
    {
        public IEnumerable<DeviceItem> EvaluationDevices()
        {
            IEngineeringObject at = this;
            while (at != null && !(at is Project)) at = at.Parent;
            var project = at as Project;
            var found = new List<DeviceItem>();
            if (project == null) return found;
            var devices = new List<Device>(project.Devices);
            var groups = new List<DeviceUserGroup>(project.DeviceGroups);
            for (int i = 0; i < groups.Count; i++) { devices.AddRange(groups[i].Devices); groups.AddRange(groups[i].Groups); }
            if (project.UngroupedDevicesGroup != null) devices.AddRange(project.UngroupedDevicesGroup.Devices);
            foreach (Device d in devices) Collect(d.DeviceItems, found);
            return found;
        }

        static void Collect(DeviceItemComposition items, List<DeviceItem> into)
        {
            foreach (DeviceItem item in items)
            {
                var container = item.GetService<HW.Features.SoftwareContainer>();
                var plc = container == null ? null : container.Software;
                if (plc != null && plc.GetService<Safety.SafetyAdministration>() != null) into.Add(item);
                Collect(item.DeviceItems, into);
            }
        }
    }
}
