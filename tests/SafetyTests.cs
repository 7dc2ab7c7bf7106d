/*
 * Runs the safety and drive verbs against one fixed portal state and checks their JSON answers and
 * the files they write. Each test first calls Portal() to write the F-CPU, project and drive XML
 * below, then uses Run for answers and Error for refusals. A verb that changes something is run
 * with --apply, and a listing verb is run afterwards to confirm the change; the same verb without
 * --apply reports what it would do and leaves the state as it was. Some tests read the state file
 * directly. The "portal" collection keeps these tests serial, so no two of them share the state at
 * the same time.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tia.Tests
{
    // The safety and drive verbs on an F-CPU with a runtime group and F-blocks, and a drive
    // with two axes, a motor module and a Safety Integrated test selection.
    [Collection("portal")]
    public class SafetyTests
    {
        /// <summary>
        /// Services and blocks of the F-CPU. There is one runtime group RTG1. SafetySystemVersion
        /// is named in ReadOnly, which is why SetSafetySettingRefusals gets a read-only error for
        /// it. FBMax sits in a nested AssignmentOfBlockNumbers. BaseId starts at 7, and
        /// GenerateSafetyBaseId expects 8 after --apply. Main_Safety is the only block with a
        /// signature provider. F_Valve sits in the user group "Safety", so lookups have to search
        /// user groups to find it.
        /// </summary>
        const string FPlc =
            "<Services><SafetyAdministration IsSafetyOfflineProgramPasswordSet=\"true\" IsLoggedOnToSafetyOfflineProgram=\"false\">"
            + "<Settings><SafetySettings SafetySystemVersion=\"2.6\" EnableFCpuPassword=\"true\" ReadOnly=\"SafetySystemVersion\">"
            + "<AssignmentOfBlockNumbers><AssignmentOfBlockNumbers FBMax=\"1999\" /></AssignmentOfBlockNumbers></SafetySettings></Settings>"
            + "<RuntimeGroups><RuntimeGroup Name=\"RTG1\" FOBName=\"FOB_RTG1\" MainSafetyBlockName=\"Main_Safety\" MaximumCycleTime=\"400\" /></RuntimeGroups>"
            + "<ProgramSignatures><SafetySignature Type=\"Collective\" Value=\"A1B2\" /></ProgramSignatures></SafetyAdministration>"
            + "<SafetyPrintout /><SafetyBaseIdProvider BaseId=\"7\" /></Services>"
            + "<BlockGroup><PlcBlockSystemGroup Name=\"Program blocks\"><Blocks>"
            + "<FB Name=\"Main_Safety\"><Services><SafetySignatureProvider><Signatures><SafetySignature Type=\"Block\" Value=\"5E6F\" /></Signatures></SafetySignatureProvider></Services></FB>"
            + "<OB Name=\"Main\" /></Blocks><Groups><PlcBlockUserGroup Name=\"Safety\"><Blocks><FB Name=\"F_Valve\" /></Blocks></PlcBlockUserGroup></Groups>"
            + "</PlcBlockSystemGroup></BlockGroup>";

        /// <summary>
        /// Project-level services. GlobalSettings supplies the setting that set-safety-setting
        /// reports with owner GlobalSettings. The validation assistant holds one activation test,
        /// T1, evaluated on PLC_F, with one safety function. T1's TestValidity element has no
        /// attributes, and ListSafetyTests expects its validity state to be "Invalid".
        /// </summary>
        const string Project =
            "<Services><GlobalSettings SafetyModificationsPossible=\"true\" UsernameForFChangeHistory=\"eng\" />"
            + "<SafetyValidationAssistant><Services><DeviceQuery /></Services><ActivationTests>"
            + "<ActivationTest Name=\"T1\" Author=\"anna\" EvaluationDeviceName=\"PLC_F\" OverallState=\"Passed\"><Services><ActivationTestPrintout /><TestValidity /></Services>"
            + "<SafetyFunctions><SafetyFunction Name=\"EStop\" TestState=\"Passed\" /></SafetyFunctions></ActivationTest>"
            + "</ActivationTests></SafetyValidationAssistant></Services>";

        /// <summary>
        /// Builds one drive object numbered `number`. Motor data set 0 has required entries p305
        /// (numeric, 0.0 to 100.0) and p300 (enumerated), plus an equivalent-circuit entry p350.
        /// Encoder 0 has p408. CanSetEquivalentCircuitDiagramData is "true" only for number 3, so
        /// the equivalent-circuit switch works on axis 3 and is refused on axis 2. `extra` goes
        /// inside Services after the drive function interface, which lets one axis carry extra
        /// services.
        /// </summary>
        static string Axis(int number, string extra) =>
            "<DriveObject Name=\"Axis_" + number + "\" DriveObjectNumber=\"" + number + "\"><Services><DriveFunctionInterface><HardwareProjection><HardwareProjection>"
            + "<MotorConfigurations><MotorConfiguration Dataset=\"0\" CanSetEquivalentCircuitDiagramData=\"" + (number == 3 ? "true" : "false") + "\"><RequiredConfigurationEntries>"
            + "<ConfigurationEntry Number=\"305\" Name=\"p305\" Value=\"12.5\" Unit=\"A\" MinValue=\"0.0\" MaxValue=\"100.0\" />"
            + "<ConfigurationEntry Number=\"300\" Name=\"p300\" Value=\"1\" MinValue=\"1\" MaxValue=\"2\" EnumValues=\"1=Induction,2=Synchronous\" />"
            + "</RequiredConfigurationEntries><EquivalentCircuitEntries><ConfigurationEntry Number=\"350\" Name=\"p350\" Value=\"0.5\" /></EquivalentCircuitEntries></MotorConfiguration></MotorConfigurations>"
            + "<EncoderConfigurations><EncoderConfiguration Number=\"0\"><EncoderTypes><ConfigurationEntry Name=\"RotaryLinear\" Value=\"Rotary\" /></EncoderTypes>"
            + "<RequiredConfigurationEntries><ConfigurationEntry Number=\"408\" Name=\"p408\" Value=\"2048\" MinValue=\"1\" MaxValue=\"65535\" /></RequiredConfigurationEntries>"
            + "</EncoderConfiguration></EncoderConfigurations></HardwareProjection></HardwareProjection></DriveFunctionInterface>" + extra + "</Services></DriveObject>";

        /// <summary>
        /// Static readonly rather than const because it calls Axis. Drive_1 has a rack holding a
        /// control-unit item with axes 2 and 3; only axis 2 gets the acceptance-test provider and
        /// report. There are two motor modules. Only the first has a component name, a position and
        /// the HwIdentifier 272. Both share one TypeIdentifier, so a type change without --item
        /// matches two modules.
        /// </summary>
        static readonly string Drive =
            "<Device Name=\"Drive_1\"><DeviceItems><DeviceItem Name=\"Rack\"><DeviceItems>"
            + "<DeviceItem Name=\"S120_CU\"><Services><DriveObjectContainer><DriveObjects>"
            + Axis(2, "<SafetyAcceptanceTestProvider><TestFunctions><TestFunction Identifier=\"STO\" Active=\"false\" /><TestFunction Identifier=\"SS1\" Active=\"true\" /></TestFunctions></SafetyAcceptanceTestProvider><SafetyAcceptanceTestReport />")
            + Axis(3, "") + "</DriveObjects></DriveObjectContainer></Services></DeviceItem>"
            + "<DeviceItem Name=\"Motor_Module_1\"><Services><DriveItemHardwareModule ComponentName=\"MM1\" PositionNumber=\"2\" TypeIdentifier=\"OrderNumber:6SL3120-1TE13-0AD0/V5.2\" />"
            + "<ModuleAccessPoint><HwIdentifiers><HwIdentifier Name=\"HW_MM1\" Identifier=\"272\" /></HwIdentifiers></ModuleAccessPoint></Services></DeviceItem>"
            + "<DeviceItem Name=\"Motor_Module_2\"><Services><DriveItemHardwareModule TypeIdentifier=\"OrderNumber:6SL3120-1TE13-0AD0/V5.2\" /></Services></DeviceItem>"
            + "</DeviceItems></DeviceItem></DeviceItems></Device>";

        /// <summary>
        /// Puts the project services, the F-PLC and Drive_1 into one devices list and passes them
        /// to Cli.Portal. The returned string is a file path, since GenerateSafetyBaseId reads the
        /// state from it.
        /// </summary>
        static string Portal() { return Cli.Portal(Project + "<Devices>" + Cli.Plc("PLC_F", FPlc) + Drive + "</Devices>"); }

        /// <summary>
        /// Adds "--format v1" after every argument list. The result holds the exit code, the parsed
        /// answer and the raw text. APlcThatIsNoFCpuIsAnsweredNotSupported calls Cli.Run directly
        /// and does not add it.
        /// </summary>
        static (int Code, Newtonsoft.Json.Linq.JToken Answer, string Text) Run(params string[] args) { return Cli.Run(args.Concat(new[] { "--format", "v1" }).ToArray()); }

        /// <summary>
        /// Every refusal check also asserts a non-zero exit code, so a message returned by a verb
        /// that succeeded would still fail the test.
        /// </summary>
        static string Error(params string[] args)
        {
            var r = Run(args);
            Assert.NotEqual(0, r.Code);
            return (string)r.Answer["error"];
        }

        // --- one per verb ---

        [Fact]
        public void APlcThatIsNoFCpuIsAnsweredNotSupported()
        {
            // A PLC built without the F services. The answer is read without checking the exit
            // code, and it carries supported=false and a reason rather than an "error" field.
            Cli.Portal("<Devices>" + Cli.Plc("PLC_1") + "</Devices>");
            var info = Cli.Run("safety-info").Answer;
            Assert.False((bool)info["supported"]);
            Assert.StartsWith("This PLC does not expose SafetyAdministration", (string)info["reason"]);
        }

        [Fact]
        public void SafetyInfo()
        {
            Portal();
            var a = Run("safety-info").Answer;
            // The XML holds "true"; the answer gives "True", so the value goes through a Boolean
            // and back to text.
            Assert.Equal("True", (string)a["settings"]["EnableFCpuPassword"]);
            Assert.Equal("1999", (string)a["blockNumbers"]["FBMax"]);
            Assert.Equal("eng", (string)a["globalSettings"]["usernameForFChangeHistory"]);
            // runtimeGroups is a count here, while list-safety-groups returns the groups
            // themselves.
            Assert.Equal(1, (int)a["runtimeGroups"]);
        }

        [Fact]
        public void ListSafetyGroups()
        {
            Portal();
            // The filter "rtg1" matches RTG1, so group names are compared without regard to case.
            var a = Run("list-safety-groups", "--name", "rtg1").Answer;
            Assert.Equal("FOB_RTG1", (string)a["groups"][0]["fOB"]);
            Assert.Equal("400", (string)a["groups"][0]["maximumCycleTime"]);
        }

        [Fact]
        public void CreateSafetyGroupChecksTheBlockAndIsSeenNextRun()
        {
            Portal();
            // The block is checked first: an unknown block is refused before any group is created.
            Assert.Equal("Block 'Nope' does not exist in PLC 'PLC_F'.", Error("create-safety-group", "--name", "RTG2", "--block", "Nope"));
            Assert.Equal("create", (string)Run("create-safety-group", "--name", "RTG2", "--block", "F_Valve").Answer["action"]);
            // The run without --apply reported "create", yet the count is still the one seeded
            // group.
            Assert.Equal(1, (int)Run("list-safety-groups").Answer["count"]);
            Run("create-safety-group", "--name", "RTG2", "--block", "F_Valve", "--apply");
            var g = Run("list-safety-groups", "--name", "RTG2").Answer["groups"][0];
            // F_Valve lives in the user group "Safety", so this shows the main block is found in
            // user groups too.
            Assert.Equal("F_Valve", (string)g["mainSafetyBlock"]);
            // A second create with the name in lower case and no --block stops at the existence
            // check, so --block is not needed once the group exists.
            Assert.Equal("none (already exists)", (string)Run("create-safety-group", "--name", "rtg2").Answer["action"]);
        }

        [Fact]
        public void DeleteSafetyGroup()
        {
            Portal();
            // The error lists the existing groups so the caller can pick one.
            Assert.Equal("Safety group 'RTG9' not found. Groups: RTG1.", Error("delete-safety-group", "--name", "RTG9"));
            // The delete answer repeats the removed group's FOB name.
            Assert.Equal("FOB_RTG1", (string)Run("delete-safety-group", "--name", "RTG1", "--apply").Answer["fOB"]);
            Assert.Equal(0, (int)Run("list-safety-groups").Answer["count"]);
        }

        [Fact]
        public void SetSafetySettingListsWritesAndCoerces()
        {
            Portal();
            var writable = Run("set-safety-setting").Answer["writable"];
            // Without --name the verb lists writable settings by owner. SafetySettings offers only
            // EnableFCpuPassword: SafetySystemVersion is read-only, and FBMax belongs to the
            // block-number assignment.
            Assert.Equal(new[] { "EnableFCpuPassword" }, writable["SafetySettings"].Select(n => (string)n));
            var a = Run("set-safety-setting", "--name", "EnableFCpuPassword", "--value", "off", "--apply").Answer;
            // "off" is coerced to the Boolean False.
            Assert.Equal("False", (string)a["to"]);
            Assert.Equal("False", (string)Run("safety-info").Answer["settings"]["EnableFCpuPassword"]);
            // "0" also coerces to False. That equals the stored value, so the answer is "none
            // (already set)" even without --apply.
            Assert.Equal("none (already set)", (string)Run("set-safety-setting", "--name", "EnableFCpuPassword", "--value", "0").Answer["action"]);
            Assert.Equal("GlobalSettings", (string)Run("set-safety-setting", "--name", "UsernameForFChangeHistory", "--value", "bob").Answer["owner"]);
        }

        [Fact]
        public void SetSafetySettingRefusals()
        {
            Portal();
            // Errors name the .NET target type, here Boolean; FBMax is typed Int32.
            Assert.Equal("'maybe' is not a Boolean.", Error("set-safety-setting", "--name", "EnableFCpuPassword", "--value", "maybe"));
            Assert.Equal("'x' is not a Int32.", Error("set-safety-setting", "--name", "FBMax", "--value", "x"));
            Assert.Equal("Safety setting 'SafetySystemVersion' is read-only (Read) in SafetySettings.", Error("set-safety-setting", "--name", "SafetySystemVersion", "--value", "2.5"));
            // Names match exactly.
            Assert.StartsWith("Safety setting 'fbmax' not found in", Error("set-safety-setting", "--name", "fbmax", "--value", "1"));
        }

        [Fact]
        public void ListSafetyTests()
        {
            Portal();
            // Only PLC_F is listed as an evaluation device, which is why create-safety-test later
            // refuses Drive_1.
            var a = Run("list-safety-tests").Answer;
            Assert.Equal("EStop", (string)a["tests"][0]["safetyFunctions"][0]["name"]);
            // T1's TestValidity element has no attributes, and it is reported as "Invalid".
            Assert.Equal("Invalid", (string)a["tests"][0]["validity"]["state"]);
            Assert.Equal("PLC_F", (string)a["evaluationDevices"][0]);
        }

        [Fact]
        public void CreateSafetyTestOnAnEvaluationDevice()
        {
            Portal();
            Assert.Equal("Evaluation device 'Drive_1' not found. Candidates: PLC_F.", Error("create-safety-test", "--name", "T2", "--device", "Drive_1"));
            // "plc_f" matches PLC_F regardless of case. A new test starts as NotTested.
            Assert.Equal("NotTested", (string)Run("create-safety-test", "--name", "T2", "--device", "plc_f", "--apply").Answer["overallState"]);
            Assert.Equal("PLC_F", (string)Run("list-safety-tests", "--name", "T2").Answer["tests"][0]["evaluationDevice"]);
        }

        [Fact]
        public void DeleteSafetyTest()
        {
            Portal();
            Assert.Equal("Activation test 'T9' not found. Tests: T1.", Error("delete-safety-test", "--name", "T9"));
            // The delete answer reports how many safety functions the removed test had: T1 had
            // one.
            Assert.Equal(1, (int)Run("delete-safety-test", "--name", "T1", "--apply").Answer["safetyFunctions"]);
            Assert.Equal(0, (int)Run("list-safety-tests").Answer["count"]);
        }

        [Fact]
        public void ExportSafetyTest()
        {
            Portal();
            string dir = Cli.Dir();
            var a = Run("export-safety-test", "--name", "T1", "--out-dir", dir).Answer;
            // The file name is the test name followed by "-activation-test.xlsx", inside
            // --out-dir.
            Assert.Equal(Path.Combine(dir, "T1-activation-test.xlsx"), (string)a["file"]);
            // The written file is read back as text and must mention the safety function with its
            // state.
            Assert.Contains("safety function EStop: Passed", File.ReadAllText((string)a["file"]));
        }

        [Fact]
        public void ListSafetySignatures()
        {
            Portal();
            var a = Run("list-safety-signatures").Answer;
            // Only Main_Safety has a signature provider, so one block is counted.
            Assert.Equal(1, (int)a["count"]);
            Assert.Equal("5E6F", (string)a["blocks"][0]["signatures"][0]["value"]);
            // --like "valve" matches only F_Valve, which has no signatures, so the count drops to
            // 0.
            Assert.Equal(0, (int)Run("list-safety-signatures", "--like", "valve").Answer["count"]);
        }

        [Fact]
        public void ExportSafetyPrintout()
        {
            Portal();
            string file = Path.Combine(Cli.Dir(), "f.xps");
            var a = Run("export-safety-printout", "--file", file, "--printer", "xps", "--kind", "compact").Answer;
            // --kind "compact" is reported as the option "Compact".
            Assert.Equal("Compact", (string)a["option"]);
            Assert.Contains("runtime group RTG1", File.ReadAllText(file));
            // An unknown printer gives exit code 2 rather than an error answer.
            Assert.Equal(2, Run("export-safety-printout", "--printer", "png").Code);
        }

        [Fact]
        public void GenerateSafetyBaseId()
        {
            // Portal() returns the state file path, which is read here to see whether BaseId
            // changed.
            string state = Portal();
            Assert.False((bool)Run("generate-safety-base-id").Answer["applied"]);
            // The dry run leaves BaseId at its starting 7.
            Assert.Contains("BaseId=\"7\"", File.ReadAllText(state));
            Assert.True((bool)Run("generate-safety-base-id", "--apply").Answer["applied"]);
            // With --apply, BaseId goes from 7 to 8.
            Assert.Contains("BaseId=\"8\"", File.ReadAllText(state));
        }

        [Fact]
        public void ListDriveModules()
        {
            Portal();
            var a = Run("list-drive-modules", "--device", "Drive_1", "--item", "Motor_Module_1").Answer;
            // The item path joins the device, the rack and the item with "/".
            Assert.Equal("Drive_1/Rack/Motor_Module_1", (string)a["modules"][0]["item"]);
            Assert.Equal(272, (int)a["modules"][0]["hwIdentifiers"][0]["Identifier"]);
            // An unknown item gives a "note" in the answer, not an error.
            Assert.StartsWith("no drive hardware module under 'Nope'", (string)Run("list-drive-modules", "--device", "Drive_1", "--item", "Nope").Answer["note"]);
        }

        [Fact]
        public void SetDriveModuleTypeNeedsOneModule()
        {
            Portal();
            const string type = "OrderNumber:6SL3120-1TE21-0AD0/V5.2";
            // Without --item both motor modules match, so the change is refused.
            Assert.StartsWith("--item matches 2 drive hardware modules", Error("set-drive-module-type", "--device", "Drive_1", "--type", type));
            // A partial type identifier is refused even with --apply.
            Assert.Contains("No hardware object found", Error("set-drive-module-type", "--device", "Drive_1", "--item", "Motor_Module_1", "--type", "6SL3120", "--apply"));
            // typeName is the part of the type identifier between the colon and the slash.
            Assert.Equal("6SL3120-1TE21-0AD0", (string)Run("set-drive-module-type", "--device", "Drive_1", "--item", "Motor_Module_1", "--type", type, "--apply").Answer["typeName"]);
            Assert.Equal(type, (string)Run("list-drive-modules", "--device", "Drive_1", "--item", "Motor_Module_1").Answer["modules"][0]["typeIdentifier"]);
        }

        [Fact]
        public void ListDriveSafetyTests()
        {
            Portal();
            var p = Run("list-drive-safety-tests", "--device", "Drive_1").Answer["providers"];
            // The host is the item path, then "#", then the drive object number. Only axis 2 has
            // the provider.
            Assert.Equal("Drive_1/Rack/S120_CU#2", (string)p[0]["host"]);
            // Test functions keep their XML order, so STO comes first.
            Assert.Equal("STO", (string)p[0]["testFunctions"][0]["identifier"]);
            // hasReport is true because axis 2 also carries SafetyAcceptanceTestReport.
            Assert.True((bool)p[0]["hasReport"]);
        }

        [Fact]
        public void SetDriveSafetyTest()
        {
            Portal();
            // An unknown function name is refused, and the error lists the known ones in XML
            // order.
            Assert.Equal("no test function 'SLS' on 'Drive_1/Rack/S120_CU#2'. Known: STO, SS1.", Error("set-drive-safety-test", "--device", "Drive_1", "--name", "SLS", "--state", "on"));
            // "sto" matches STO regardless of case, and "1" switches it on.
            Assert.True((bool)Run("set-drive-safety-test", "--device", "Drive_1", "--name", "sto", "--state", "1", "--apply").Answer["active"]);
            Run("set-drive-safety-test", "--device", "Drive_1", "--clear", "--apply");
            var f = Run("list-drive-safety-tests", "--device", "Drive_1").Answer["providers"][0]["testFunctions"];
            // --clear turns off every function, including SS1, which started active.
            Assert.All(f, x => Assert.False((bool)x["active"]));
        }

        [Fact]
        public void ExportDriveSafetyReport()
        {
            Portal();
            string file = Path.Combine(Cli.Dir(), "acceptance.txt");
            // Without --apply nothing is written, as the next line checks.
            Assert.False((bool)Run("export-drive-safety-report", "--device", "Drive_1", "--file", file).Answer["applied"]);
            Assert.False(File.Exists(file));
            Assert.True((bool)Run("export-drive-safety-report", "--device", "Drive_1", "--file", file, "--apply").Answer["written"]);
            // The report says SS1 is selected, because SS1 is the active function in the XML.
            Assert.Contains("SS1: selected", File.ReadAllText(file));
            // An existing file is refused unless --overwrite is given.
            Assert.Contains("already exists", Error("export-drive-safety-report", "--device", "Drive_1", "--file", file, "--apply"));
            Assert.True((bool)Run("export-drive-safety-report", "--device", "Drive_1", "--file", file, "--overwrite", "--apply").Answer["written"]);
        }

        [Fact]
        public void ListDriveProjection()
        {
            Portal();
            var axes = Run("list-drive-projection", "--device", "Drive_1").Answer["driveObjects"];
            // Without --drive-object both axes are listed in number order.
            Assert.Equal(new[] { "Drive_1/Rack/S120_CU#2", "Drive_1/Rack/S120_CU#3" }, axes.Select(x => (string)x["item"]));
            var one = Run("list-drive-projection", "--device", "Drive_1", "--drive-object", "3", "--encoder", "0").Answer["driveObjects"].Single();
            // Asking for --encoder only leaves "motor" null in the answer.
            Assert.Null(one["motor"]);
            Assert.Equal("2048", (string)one["encoder"]["required"][0]["value"]);
            // For the enumerated p300, "parameter" holds the labels from EnumValues joined with
            // commas.
            Assert.Equal("Induction,Synchronous", (string)axes[0]["motor"]["required"][1]["parameter"]);
        }

        [Fact]
        public void SetDriveProjectionProjectsOntoTheAxis()
        {
            Portal();
            // "305" has no prefix, and the value "14,5" uses a decimal comma; it is stored as
            // 14.5.
            var a = Run("set-drive-projection", "--device", "Drive_1", "--drive-object", "3", "--motor", "0", "--set", "305=14,5", "--apply").Answer;
            Assert.Equal("14.5", (string)a["changes"][0]["to"]);
            Assert.True((bool)a["projected"]);
            // Reads p305 from motor data set 0 of axis n; this is used to compare the two axes.
            string Value(int n) => (string)Run("list-drive-projection", "--device", "Drive_1", "--drive-object", n.ToString(), "--dataset", "0").Answer["driveObjects"][0]["motor"]["required"][0]["value"];
            Assert.Equal("14.5", Value(3));
            // Axis 2 keeps 12.5, so only the selected drive object changed.
            Assert.Equal("12.5", Value(2));
            // Encoder type names are given in lower case and comma-separated.
            Run("set-drive-projection", "--device", "Drive_1", "--drive-object", "2", "--encoder", "0", "--encoder-type", "linear,absolute", "--apply");
            var types = Run("list-drive-projection", "--device", "Drive_1", "--drive-object", "2", "--encoder", "0").Answer["driveObjects"][0]["encoder"]["types"];
            // Both types come back capitalised, in the given order, and the seeded Rotary entry is
            // gone.
            Assert.Equal(new[] { "Linear", "Absolute" }, types.Select(t => (string)t["value"]));
        }

        [Fact]
        public void EquivalentCircuitEntriesExistOnlyAfterTheSwitch()
        {
            Portal();
            // Builds a change to motor data set 0 of axis 3 and appends the remaining arguments.
            string[] Set(params string[] more) => new[] { "set-drive-projection", "--device", "Drive_1", "--drive-object", "3", "--motor", "0" }.Concat(more).ToArray();
            // p350 is only an equivalent-circuit entry, so it is unknown while that switch is off.
            Assert.StartsWith("'p350' is not an entry", Error(Set("--set", "p350=0.7")));
            // Without --apply the change is listed as pending, because the entry exists only after
            // the switch.
            Assert.StartsWith("exists only after the switch", (string)Run(Set("--equivalent-circuit", "on", "--set", "p350=0.7")).Answer["changes"][0]["pending"]);
            // "from" is 0.5, the value from the Axis XML.
            Assert.Equal("0.5", (string)Run(Set("--equivalent-circuit", "on", "--set", "p350=0.7", "--apply")).Answer["changes"][0]["from"]);
            var optional = Run("list-drive-projection", "--device", "Drive_1", "--drive-object", "3", "--dataset", "0").Answer["driveObjects"][0]["motor"]["optional"];
            // After the switch, the optional list holds exactly the changed p350.
            Assert.Equal("0.7", (string)optional.Single()["value"]);
        }

        // --- the rules they rest on ---

        [Fact]
        public void DriveSelectionByItemAndNumber()
        {
            Portal();
            // Drive_1 has two axes, so a write without --drive-object is refused as ambiguous.
            Assert.StartsWith("More than one drive axis of 'Drive_1'", Error("set-drive-projection", "--device", "Drive_1", "--motor", "0", "--set", "p305=1"));
            // Drive object 7 does not exist on Drive_1.
            Assert.StartsWith("No drive object of 'Drive_1' exposes HardwareProjection", Error("list-drive-projection", "--device", "Drive_1", "--drive-object", "7"));
            // The motor module item carries no drive objects.
            Assert.StartsWith("No drive object of 'Drive_1'", Error("list-drive-projection", "--device", "Drive_1", "--item", "Motor_Module_1"));
            // "rack/s120_cu" is an item path relative to the device, matched regardless of case;
            // it selects both axes.
            Assert.Equal(2, Run("list-drive-projection", "--device", "Drive_1", "--item", "rack/s120_cu").Answer["driveObjects"].Count());
            Assert.StartsWith("Device 'Drive_9' not found.", Error("list-drive-projection", "--device", "Drive_9"));
        }

        [Fact]
        public void ProjectionValuesAreRangeAndTypeChecked()
        {
            Portal();
            string[] Set(string pair) => new[] { "set-drive-projection", "--device", "Drive_1", "--drive-object", "2", "--motor", "0", "--set", pair };
            Assert.Equal("Value 250 for p305 is above the maximum (min 0.0, max 100.0).", Error(Set("p305=250")));
            // The "r" prefix also names p305, and the range check uses MinValue and MaxValue from
            // the XML.
            Assert.Equal("Value -1 for p305 is below the minimum (min 0.0, max 100.0).", Error(Set("r305=-1")));
            Assert.Equal("p305 is numeric; 'fast' is not a number.", Error(Set("p305=fast")));
            // An unknown entry is refused, and the error lists the required entries of that
            // configuration.
            Assert.StartsWith("'p999' is not an entry of this configuration. Known: p305, p300.", Error(Set("p999=1")));
            // Axis 2 has CanSetEquivalentCircuitDiagramData false, so the switch is refused there.
            Assert.Equal("CanSetEquivalentCircuitDiagramData() is false on 'Drive_1/Rack/S120_CU#2'.",
                Error("set-drive-projection", "--device", "Drive_1", "--drive-object", "2", "--motor", "0", "--equivalent-circuit", "on"));
            // No --drive-object is given either. This error appears instead of the ambiguous-axis
            // one, so the motor/encoder check runs first.
            Assert.Equal("Pass exactly one of --motor N (motor data set) or --encoder N.", Error("set-drive-projection", "--device", "Drive_1", "--set", "p305=1"));
            // Motor data set 4 does not exist; only data set 0 is defined.
            Assert.Contains("no motor data set 4", Error("set-drive-projection", "--device", "Drive_1", "--drive-object", "2", "--motor", "4", "--set", "p305=1"));
        }
    }
}
