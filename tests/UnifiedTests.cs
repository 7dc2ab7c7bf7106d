/*
 * Tests the WinCC Unified commands end to end by calling Program.Run in-process and parsing its
 * JSON output. Each test gets a fresh temporary directory holding a state.xml copy of one panel,
 * and TIA_STANDIN is set to that file's path. Changes made by one Run call are then checked by
 * reading them back through a later Run call in the same test. Dry runs, where --apply is absent,
 * are expected to report without changing anything. The last tests also call the UnifiedScreenFile
 * parser directly and write small JSON screen files to check import and the lint rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Tia.Core;
using Xunit;

namespace Tia.Tests
{
    // The WinCC Unified verbs through Program's entry, on a panel written per test.
    [Collection("portal")]
    public class UnifiedTests : IDisposable
    {
        /// <summary>
        /// The shared fixture is one device HMI_1 holding the screen Overview with four items in
        /// this order: a button with a Tapped script, a circle with two tag dynamizations
        /// (BackColor with a ConditionType None table, and BorderColor with one Range entry), a
        /// polyline, and a faceplate container. It also holds the Tags table with the Bool tag Run
        /// on Conn_1, the connection Conn_1, runtime settings with two languages, and one plant
        /// view. Many counts and indexes asserted below depend on this exact layout.
        /// </summary>
        const string Panel = @"<TiaPortal Id='1'><Projects><Project Name='P' Path='/tmp/P/P.ap21'><Devices><Device Name='HMI_1'><DeviceItems>
<DeviceItem Name='HMI_RT_1'><Services><SoftwareContainer><Software><HmiSoftware Name='HMI_RT_1'>
 <Screens><HmiScreen Name='Overview' Width='1920' Height='1080' BackColor='#FF808080'><ScreenItems>
  <HmiButton Name='Btn_Start' Left='16' Top='120' Width='160' Height='40'>
   <Text><MultilingualText><Items><MultilingualTextItem Language='en-US' Text='Start' /></Items></MultilingualText></Text>
   <EventHandlers><HmiEventHandler EventType='Tapped'><Script><HmiScript ScriptCode='go();' /></Script></HmiEventHandler></EventHandlers></HmiButton>
  <HmiCircle Name='Lamp' Left='640' Top='120' Width='40' Height='40' CenterX='660' CenterY='140' Radius='20'><Dynamizations>
   <TagDynamization PropertyName='BackColor' Tag='Run'><ValueConverter><HmiValueConverter><MappingTable><HmiMappingTable ConditionType='None' /></MappingTable></HmiValueConverter></ValueConverter></TagDynamization>
   <TagDynamization PropertyName='BorderColor' Tag='Run'><ValueConverter><HmiValueConverter><MappingTable><HmiMappingTable ConditionType='Range'>
    <Entries><MappingTableEntryRange From='0' To='1' Value='#FF00FF00' /></Entries></HmiMappingTable></MappingTable></HmiValueConverter></ValueConverter></TagDynamization></Dynamizations></HmiCircle>
  <HmiPolyline Name='Pipe' Left='16' Top='400' Width='200' Height='8'><Points><HmiPoint X='0' Y='0' /><HmiPoint X='200' Y='8' /></Points></HmiPolyline>
  <HmiFaceplateContainer Name='FP_M01' Left='16' Top='200' Width='350' Height='185' ContainedType='Lib\Types\LBC_MotorStarterBasic'>
   <Interface><HmiInterfaceProperty Name='moduleInterface' Value='' /></Interface></HmiFaceplateContainer>
 </ScreenItems></HmiScreen></Screens>
 <TagTables><HmiTagTable Name='Tags'><Tags><HmiTag Name='Run' DataType='Bool' Connection='Conn_1' PlcTag='Run' /></Tags></HmiTagTable></TagTables>
 <Connections><HmiConnection Name='Conn_1' Partner='PLC_1' /></Connections>
 <RuntimeSettings><HmiRuntimeSettings StartScreen='Overview'><RuntimeLanguages><HmiRuntimeLanguage Language='en-US' /><HmiRuntimeLanguage Language='de-DE' /></RuntimeLanguages></HmiRuntimeSettings></RuntimeSettings>
 <Services><PlantViewsProvider><PlantViews><PlantView Name='Plant' /></PlantViews></PlantViewsProvider></Services>
</HmiSoftware></Software></SoftwareContainer></Services></DeviceItem></DeviceItems></Device></Devices></Project></Projects></TiaPortal>";

        /// <summary>
        /// Each xUnit test runs on a new class instance, so the GUID gives every test its own
        /// directory, and no test sees another's edits.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "tia-unified-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs before every test, so each test starts from the unmodified panel.
        /// </summary>
        public UnifiedTests()
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "state.xml"), Panel);
            // An environment variable is shared by the whole process, and the portal collection
            // keeps these tests from running in parallel with the other tests in that collection.
            Environment.SetEnvironmentVariable("TIA_STANDIN", Path.Combine(dir, "state.xml"));
        }

        /// <summary>
        /// Recursive delete, so exported files and articles written during the test are removed
        /// along with state.xml.
        /// </summary>
        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// Every call appends --format v1, so each command's reply is expected to be a single JSON
        /// value; JToken.Parse throws if the output is anything else, and that fails the test.
        /// </summary>
        static JToken Run(params string[] args)
        {
            var output = new StringWriter();
            // Output goes to a StringWriter instead of the console, so the reply can be parsed
            // directly.
            Program.Run(args.Concat(new[] { "--format", "v1" }).ToArray(), output, true);
            return JToken.Parse(output.ToString());
        }

        // A gated write with --apply and the study gate passed.
        static JToken Apply(params string[] args) { return Run(args.Concat(new[] { "--apply", "--no-study" }).ToArray()); }

        /// <summary>
        /// Writes a JSON file into the test's own directory and returns its full path, for commands
        /// that read a file.
        /// </summary>
        string Write(string name, string text) { string path = Path.Combine(dir, name); File.WriteAllText(path, text); return path; }

        [Fact]
        public void UnifiedInfo()
        {
            var r = Run("unified-info");
            Assert.Equal("HMI_1", (string)r["device"]);
            // Four matches the four ScreenItems of Overview in the fixture.
            Assert.Equal(4, (int)r["screens"][0]["items"]);
            Assert.Equal("Overview", (string)r["runtimeSettings"]["StartScreen"]);
        }

        [Fact]
        public void CreateScreenInGroupIsSeenByTheNextRun()
        {
            // Without --apply the command only reports what it would do, so applied is false and
            // the screen does not exist yet.
            Assert.False((bool)Run("create-unified-screen", "--screen", "Motors", "--group", "A/B")["applied"]);
            Assert.Equal("Motors", (string)Apply("create-unified-screen", "--screen", "Motors", "--group", "A/B")["created"]);
            // The group path is joined with / before the screen name, so Motors in group A/B is
            // listed as A/B/Motors.
            Assert.Contains("A/B/Motors", Run("unified-info")["screens"].Select(s => (string)s["screen"]));
            // Creating the same name again without --group is still refused, so names clash across
            // groups.
            Assert.Contains("already exists", (string)Apply("create-unified-screen", "--screen", "Motors")["error"]);
        }

        [Fact]
        public void DeleteScreen()
        {
            // Deleting a screen reports the items it held, all four of them, and afterwards the
            // screen can no longer be found.
            Assert.Equal(4, Run("delete-unified-screen", "--screen", "Overview", "--apply")["items"].Count());
            Assert.Contains("not found", (string)Run("list-unified-items", "--screen", "Overview")["error"]);
        }

        [Fact]
        public void ListItems()
        {
            var items = Run("list-unified-items", "--screen", "Overview")["items"];
            // Items come back in the order the fixture lists them, which is why Lamp is at index
            // 1.
            Assert.Equal(new[] { "Btn_Start", "Lamp", "Pipe", "FP_M01" }, items.Select(i => (string)i["item"]));
            Assert.Equal("HmiCircle", (string)items[1]["kind"]);
        }

        [Fact]
        public void AddItemListsKindsCreatesAndRefusesUnknownKind()
        {
            // With no --kind the command lists the kinds it accepts instead of creating anything.
            Assert.Contains("HmiButton", Run("add-unified-item", "--screen", "Overview")["kinds"].Select(k => (string)k));
            Assert.Contains("Unknown screen item kind 'Gauge'", (string)Run("add-unified-item", "--screen", "Overview", "--kind", "Gauge", "--item", "G")["error"]);
            // The kind is given in lowercase as button, the colour by name, and the font size
            // through the dotted Font.Size path into a nested part.
            Apply("add-unified-item", "--screen", "Overview", "--kind", "button", "--item", "Btn_Stop", "--set", "BackColor=Red", "--set", "Text=Stop", "--set", "Font.Size=20");
            // set-unified-item with no --set is a read: it shows the item's current attributes.
            var shown = Run("set-unified-item", "--screen", "Overview", "--item", "Btn_Stop")["attributes"];
            // The colour name Red is stored in #AARRGGBB form with full alpha.
            Assert.Equal("#FFFF0000", (string)shown["BackColor"]);
            Assert.Equal("Stop", (string)shown["Text"]);
            Assert.Equal(20, (int)shown["Font"]["Size"]);
        }

        [Fact]
        public void SetItemWritesValuesAndEvents()
        {
            // Three changes in one call: a plain attribute, an event script, and a property-change
            // event.
            var r = Apply("set-unified-item", "--screen", "Overview", "--item", "Btn_Start", "--set", "Left=32", "--set", "Events.Tapped=stop();", "--set", "PropertyEvents.Visible.Change=log();");
            // changes[1] is the Tapped event, and its from value is the fixture's old script.
            Assert.Equal("go();", (string)r["changes"][1]["from"]);
            var shown = Run("set-unified-item", "--screen", "Overview", "--item", "Btn_Start");
            Assert.Equal(32, (int)shown["attributes"]["Left"]);
            // Events are listed with the same path that was used to set them, so the path and
            // script read back form the original --set text.
            Assert.Equal(new[] { "Events.Tapped=stop();", "PropertyEvents.Visible.Change=log();" }, shown["events"].Select(e => (string)e["set"] + "=" + (string)e["script"]));
            // An empty script removes the handler.
            Apply("set-unified-item", "--screen", "Overview", "--item", "Btn_Start", "--set", "Events.Tapped=");
            // Only the Visible change handler is left after the Tapped script is cleared.
            Assert.Single(Run("set-unified-item", "--screen", "Overview", "--item", "Btn_Start")["events"]);
        }

        [Fact]
        public void ValuesAreCoercedToTheAttributeType()
        {
            // Radius is parsed as an Int32, and text that does not parse is refused with the exact
            // message asserted here.
            Assert.Equal("'abc' is not a valid Int32.", (string)Run("set-unified-item", "--screen", "Overview", "--item", "Lamp", "--set", "Radius=abc")["error"]);
            Assert.Contains("is not a color", (string)Run("set-unified-item", "--screen", "Overview", "--item", "Lamp", "--set", "BackColor=Blurple")["error"]);
            // Worked example: six-digit #00FF80 gets full alpha and reads back as #FF00FF80, while
            // eight-digit #80FF0000 keeps its own alpha.
            Apply("set-unified-item", "--screen", "Overview", "--item", "Lamp", "--set", "BackColor=#00FF80", "--set", "BorderColor=#80FF0000", "--set", "Visible=false");
            var a = Run("set-unified-item", "--screen", "Overview", "--item", "Lamp")["attributes"];
            Assert.Equal("#FF00FF80", (string)a["BackColor"]);
            Assert.Equal("#80FF0000", (string)a["BorderColor"]);
            Assert.False((bool)a["Visible"]);
            // ConditionType is an enumeration: an unknown value is refused even with --apply, and
            // the error lists the valid values.
            Assert.Contains("Valid: None, Range", (string)Run("set-dynamization", "--screen", "Overview", "--item", "Lamp", "--property", "BackColor",
                "--set", "ValueConverter.MappingTable.ConditionType=Sometimes", "--apply", "--no-study")["error"]);
        }

        [Fact]
        public void DeleteItem()
        {
            // The deletion reply names the kind of the removed item, and a second delete of the
            // same name fails.
            Assert.Equal("HmiPolyline", (string)Run("delete-unified-item", "--screen", "Overview", "--item", "Pipe", "--apply")["kind"]);
            Assert.Contains("Item 'Pipe' not found", (string)Run("delete-unified-item", "--screen", "Overview", "--item", "Pipe")["error"]);
        }

        [Fact]
        public void ListDynamizationsNumbersTheEntries()
        {
            // Without --item the command lists the items that have dynamizations; Lamp is the only
            // one in the fixture.
            Assert.Equal("Lamp", (string)Run("list-dynamizations", "--screen", "Overview")["items"][0]["item"]);
            // d[1] is the BorderColor dynamization, whose single Range entry is numbered from 0.
            var d = Run("list-dynamizations", "--screen", "Overview", "--item", "Lamp")["dynamizations"];
            Assert.Equal("TagDynamization", (string)d[1]["kind"]);
            Assert.Equal(0, (int)d[1]["mappingEntries"][0]["index"]);
        }

        [Fact]
        public void SetDynamizationCreatesOnceWithItsKind()
        {
            // Without --kind, set-dynamization lists six dynamization kinds instead of creating
            // one.
            Assert.Equal(6, Run("set-dynamization", "--screen", "Overview", "--item", "Btn_Start", "--property", "BackColor")["kinds"].Count());
            // The lowercase kind flashing creates a FlashingDynamization on the BackColor property
            // of Btn_Start.
            Assert.Equal("FlashingDynamization", (string)Apply("set-dynamization", "--screen", "Overview", "--item", "Btn_Start", "--property", "BackColor", "--kind", "flashing", "--set", "FlashingRate=fast")["created"]);
            // Once a property has a dynamization, asking for a different kind is an error rather
            // than a replacement.
            Assert.Contains("kind is fixed at creation", (string)Apply("set-dynamization", "--screen", "Overview", "--item", "Btn_Start", "--property", "BackColor", "--kind", "tag", "--set", "Tag=Run")["error"]);
            // A faceplate interface entry is dynamized through its Value.
            Apply("set-dynamization", "--screen", "Overview", "--item", "FP_M01", "--property", "Interface.moduleInterface", "--kind", "tag", "--set", "Tag=Run");
            // Reading the faceplate dynamization back shows the Tag set through the
            // Interface.moduleInterface path.
            Assert.Equal("Run", (string)Run("set-dynamization", "--screen", "Overview", "--item", "FP_M01", "--property", "Interface.moduleInterface")["dynamization"]["Tag"]);
            // The hint names the property as the user wrote it, not the entry's Value.
            Assert.Contains("set-dynamization --property Interface.moduleInterface --set", (string)Run("add-mapping-entry", "--screen", "Overview", "--item", "FP_M01", "--property", "Interface.moduleInterface", "--kind", "range")["error"]);
        }

        [Fact]
        public void DeleteDynamization()
        {
            Assert.True((bool)Run("delete-dynamization", "--screen", "Overview", "--item", "Lamp", "--property", "BackColor", "--apply")["deleted"]);
            Assert.Contains("no dynamization to delete", (string)Run("delete-dynamization", "--screen", "Overview", "--item", "Lamp", "--property", "BackColor")["error"]);
        }

        [Fact]
        public void AddMappingEntryNeedsACondition()
        {
            // Lamp's BackColor table has ConditionType None in the fixture, so adding a range
            // entry to it is refused.
            Assert.Contains("ConditionType 'None'", (string)Run("add-mapping-entry", "--screen", "Overview", "--item", "Lamp", "--property", "BackColor", "--kind", "range", "--apply")["error"]);
            // A script dynamization is created first so that the next line can show it has no
            // mapping table.
            Apply("set-dynamization", "--screen", "Overview", "--item", "Btn_Start", "--property", "Visible", "--kind", "script");
            Assert.Contains("ScriptDynamization carries no ValueConverter", (string)Run("add-mapping-entry", "--screen", "Overview", "--item", "Btn_Start", "--property", "Visible", "--kind", "range")["error"]);
            // BorderColor's Range table accepts a single-bit entry, which follows the existing
            // range entry at index 1.
            Assert.Equal("MappingTableEntrySingleBit", (string)Run("add-mapping-entry", "--screen", "Overview", "--item", "Lamp", "--property", "BorderColor", "--kind", "singlebit", "--set", "Bit=3", "--apply")["created"]);
            var entries = Run("list-dynamizations", "--screen", "Overview", "--item", "Lamp")["dynamizations"][1]["mappingEntries"];
            // Bit=3 is stored as a number on the new entry at index 1.
            Assert.Equal(3, (int)entries[1]["Bit"]);
        }

        [Fact]
        public void SetAndDeleteMappingEntry()
        {
            // The fixture entry's To is 1, so the reported from value is the string 1 before it
            // becomes 5.
            Assert.Equal("1", (string)Run("set-mapping-entry", "--screen", "Overview", "--item", "Lamp", "--property", "BorderColor", "--index", "0", "--set", "To=5", "--apply")["changes"][0]["from"]);
            // Without --set, set-mapping-entry reads the entry back, now with To equal to 5.
            Assert.Equal(5, (int)Run("set-mapping-entry", "--screen", "Overview", "--item", "Lamp", "--property", "BorderColor", "--index", "0")["entry"]["To"]);
            // The table holds one entry, so the only valid index is 0 and index 1 is out of range.
            Assert.Contains("out of range: the table has 1 entries", (string)Run("delete-mapping-entry", "--screen", "Overview", "--item", "Lamp", "--property", "BorderColor", "--index", "1")["error"]);
            Run("delete-mapping-entry", "--screen", "Overview", "--item", "Lamp", "--property", "BorderColor", "--index", "0", "--apply");
            // Deleting index 0 leaves BorderColor's mapping table empty.
            Assert.Empty(Run("list-dynamizations", "--screen", "Overview", "--item", "Lamp")["dynamizations"][1]["mappingEntries"]);
        }

        [Fact]
        public void SetSettingByOwner()
        {
            // Three settings: StartScreen and one Language for each of the two runtime languages.
            Assert.Equal(3, Run("set-unified-setting")["settings"].Count());
            // The name Language alone matches both language entries, so --owner must choose one.
            Assert.Contains("more than one owner", (string)Run("set-unified-setting", "--name", "Language")["error"]);
            Run("set-unified-setting", "--name", "Language", "--owner", "RuntimeLanguages[de-DE]", "--value", "fr-FR", "--apply");
            // The owner label is built from the language value, so after the change settings[2] is
            // shown as RuntimeLanguages[fr-FR].
            Assert.Equal("RuntimeLanguages[fr-FR]", (string)Run("set-unified-setting")["settings"][2]["owner"]);
        }

        [Fact]
        public void ListObjects()
        {
            var kinds = Run("list-unified-objects")["kinds"];
            Assert.Contains("PlantViews", kinds.Select(k => (string)k["kind"]));
            // The kind is matched without regard to case, so connections finds Connections.
            Assert.Equal("Conn_1", (string)Run("list-unified-objects", "--kind", "connections")["objects"][0]["name"]);
            Assert.Contains("'Nope' not found", (string)Run("list-unified-objects", "--kind", "Nope")["error"]);
        }

        [Fact]
        public void AddObjectWithAndWithoutType()
        {
            // The hyphenated kind alarm-classes is accepted and creates an object with no --type.
            Assert.Equal("Warning", (string)Run("add-unified-object", "--kind", "alarm-classes", "--name", "Warning", "--apply")["created"]);
            // Nodes under the nested PlantViews/Plant/PlantViewNodes path need --type before they
            // can be created.
            Assert.Contains("pass --type", (string)Run("add-unified-object", "--kind", "PlantViews/Plant/PlantViewNodes", "--name", "Tank1")["error"]);
            Run("add-unified-object", "--kind", "PlantViews/Plant/PlantViewNodes", "--name", "Tank1", "--type", "Tank", "--apply");
            // The value given with --type is stored on the new node as its PlantObjectType
            // attribute.
            Assert.Equal("Tank", (string)Run("set-unified-object", "--kind", "PlantViews/Plant/PlantViewNodes", "--name", "Tank1")["attributes"]["PlantObjectType"]);
        }

        [Fact]
        public void SetObject()
        {
            // The reply's from value is the fixture's partner, PLC_1.
            Assert.Equal("PLC_1", (string)Run("set-unified-object", "--kind", "Connections", "--name", "Conn_1", "--set", "Partner=PLC_2", "--apply")["changes"][0]["from"]);
            Assert.Equal("PLC_2", (string)Run("set-unified-object", "--kind", "Connections", "--name", "Conn_1")["attributes"]["Partner"]);
        }

        [Fact]
        public void DeleteObject()
        {
            Run("delete-unified-object", "--kind", "Connections", "--name", "Conn_1", "--apply");
            // The error names the collection searched as well as the name that was not found.
            Assert.Contains("'Conn_1' not found in Connections", (string)Run("delete-unified-object", "--kind", "Connections", "--name", "Conn_1")["error"]);
        }

        [Fact]
        public void ExportAndImportObjects()
        {
            string outDir = Path.Combine(dir, "tags");
            // The reply's via field names the export route used for tags,
            // IChromDataExchangeExport.
            Assert.Equal("IChromDataExchangeExport", (string)Run("export-unified-objects", "--kind", "TagTables/Tags/Tags", "--out-dir", outDir)["via"]);
            // Connections have no export to a directory, so the same request for them is refused.
            Assert.Contains("does not export to a directory", (string)Run("export-unified-objects", "--kind", "Connections", "--out-dir", outDir)["error"]);
            Run("delete-unified-tag", "--table", "Tags", "--name", "Run", "--apply");
            // A round trip: the tag is deleted, then imported back from the exported directory,
            // and it returns with its Bool type.
            Assert.True((bool)Run("import-unified-objects", "--kind", "TagTables/Tags/Tags", "--dir", outDir, "--apply")["ok"]);
            Assert.Equal("Bool", (string)Run("list-unified-tags")[0]["tags"][0]["dataType"]);
        }

        [Fact]
        public void ImportObjectsDryRunListsTheFiles()
        {
            // A directory that does not exist is refused before any files are read.
            Assert.Contains("does not exist", (string)Run("import-unified-objects", "--kind", "TagTables/Tags/Tags", "--dir", Path.Combine(dir, "none"))["error"]);
            Run("export-unified-objects", "--kind", "TagTables/Tags/Tags", "--name", "Run", "--out-dir", dir);
            // Without --apply the import only lists the files it would read; Run.xml is the file
            // exported just above.
            Assert.Contains("Run.xml", Run("import-unified-objects", "--kind", "TagTables/Tags/Tags", "--dir", dir, "--name", "Run")["files"].Select(f => (string)f));
        }

        [Fact]
        public void ValidateTags()
        {
            // Conn_9 does not exist, so the tag is added but then fails validation.
            Run("add-unified-tag", "--table", "Tags", "--name", "Speed", "--type", "Int", "--connection", "Conn_9", "--apply");
            var r = Run("validate-unified-objects", "--kind", "TagTables/Tags/Tags");
            // Both tags in the table are checked, Run and the new Speed, and the first result
            // carries the missing-connection error.
            Assert.Equal(2, (int)r["checked"]);
            Assert.Equal("The connection 'Conn_9' does not exist.", (string)r["results"][0]["errors"][0]);
        }

        [Fact]
        public void ListTags()
        {
            // The table is found even though its name is written in lowercase, and the reply is an
            // array with one element per table.
            var r = Run("list-unified-tags", "--table", "tags");
            Assert.Equal("Conn_1", (string)r[0]["tags"][0]["connection"]);
            Assert.Contains("not found", (string)Run("list-unified-tags", "--table", "Nope")["error"]);
        }

        [Fact]
        public void AddTag()
        {
            // The reply lists the attributes set on the new tag in this order: Connection, then
            // PlcTag, then DataType.
            Assert.Equal(new[] { "Connection=Conn_1", "PlcTag=DB1.Speed", "DataType=Int" },
                Run("add-unified-tag", "--table", "Tags", "--name", "Speed", "--type", "Int", "--connection", "Conn_1", "--plc-tag", "DB1.Speed", "--apply")["set"].Select(s => (string)s));
            // The new tag comes after Run, at index 1.
            Assert.Equal("DB1.Speed", (string)Run("list-unified-tags")[0]["tags"][1]["plcTag"]);
            Assert.Contains("already exists", (string)Run("add-unified-tag", "--table", "Tags", "--name", "Speed", "--apply")["error"]);
        }

        [Fact]
        public void DeleteTag()
        {
            // The deletion reply includes the removed tag's data type.
            Assert.Equal("Bool", (string)Run("delete-unified-tag", "--table", "Tags", "--name", "Run", "--apply")["dataType"]);
            Assert.Contains("Tag 'Run' not found", (string)Run("delete-unified-tag", "--table", "Tags", "--name", "Run")["error"]);
        }

        [Fact]
        public void ExportedScreenImportsAsANewScreenAndLints()
        {
            string article = Path.Combine(dir, "overview.json");
            Run("export-unified-screen", "--screen", "Overview", "--out", article);
            // Importing an article under a name that already exists is noted in the dry run.
            var dry = Run("import-unified-screen", "--file", article);
            Assert.Contains("already exists", (string)dry["note"]);
            // Applying with --screen and --group writes the article as the new screen A/Copy, and
            // all four items are created.
            var made = Apply("import-unified-screen", "--file", article, "--screen", "Copy", "--group", "A");
            Assert.Equal(4, (int)made["created"]);
            Assert.True((bool)made["clean"]);
            string copy = Path.Combine(dir, "copy.json");
            Run("export-unified-screen", "--screen", "A/Copy", "--out", copy);
            var first = JObject.Parse(File.ReadAllText(article));
            var second = JObject.Parse(File.ReadAllText(copy));
            // Screen name and group are the only fields expected to differ between the two
            // exports, so they are removed before comparing.
            first.Remove("screen");
            second.Remove("screen");
            second.Remove("group");
            Assert.True(JToken.DeepEquals(first, second));
            // The lint reply names the screen recorded in the copy's article, Copy.
            Assert.Equal("Copy", (string)Run("lint-unified-screen", "--file", copy)["screen"]);
        }

        [Fact]
        public void ArticleLoaderCountsReplacedKeysAndChecksTheShape()
        {
            int replaced;
            // The JSON repeats the screen key; the later value T is kept, and replaced counts the
            // one overwritten key.
            var doc = (Dictionary<string, object>)UnifiedScreenFile.Parse("{\"format\":\"tia-cli/unified-screen\",\"version\":1,\"screen\":\"S\",\"screen\":\"T\",\"items\":[{\"kind\":\"HmiPoint\",\"name\":\"p\",\"attributes\":{\"X\":3.6,\"Y\":2}}],\"notCaptured\":[{\"path\":\"x\"}]}", "t", out replaced);
            Assert.Equal(1, replaced);
            Assert.Equal("T", doc["screen"]);
            UnifiedScreenFile.Check(doc);
            // The coordinate 3.6 comes back as 4, rounded to a whole number.
            Assert.Equal(4, UnifiedScreenFile.Coordinate(UnifiedScreenFile.Items(doc)[0], "X"));
            // The single notCaptured entry is returned as one refusal.
            Assert.Single(UnifiedScreenFile.Refusals(doc));
            doc["version"] = 2;
            // Only version 1 passes Check, so changing the version to 2 makes it throw.
            Assert.Throws<ArgumentException>(() => UnifiedScreenFile.Check(doc));
            var noName = (Dictionary<string, object>)UnifiedScreenFile.Parse("{\"format\":\"tia-cli/unified-screen\",\"version\":1,\"screen\":\"S\",\"items\":[{\"kind\":\"HmiButton\"}]}", "t", out replaced);
            // An item with a kind but no name fails the shape check.
            Assert.Contains("has no name", Assert.Throws<ArgumentException>(() => UnifiedScreenFile.Check(noName)).Message);
        }

        [Fact]
        public void ImportReportsWhatTheArticleCouldNotCarry()
        {
            // The article holds an item of unknown kind, plus a circle whose range entry sits
            // under ConditionType None, so each of them is refused in its own way.
            string article = Write("a.json", "{\"format\":\"tia-cli/unified-screen\",\"version\":1,\"screen\":\"New\",\"attributes\":{\"Width\":1920,\"Height\":1080},\"items\":[" +
                "{\"kind\":\"HmiGauge\",\"name\":\"G\"},{\"kind\":\"HmiCircle\",\"name\":\"C\",\"dynamizations\":[{\"kind\":\"TagDynamization\",\"property\":\"BackColor\",\"attributes\":{\"Tag\":\"Run\"}," +
                "\"parts\":{\"ValueConverter\":{\"parts\":{\"MappingTable\":{\"attributes\":{\"ConditionType\":\"None\"},\"compositions\":{\"Entries\":[{\"kind\":\"MappingTableEntryRange\"}]}}}}}}]}]," +
                "\"notCaptured\":[{\"path\":\"W\",\"attribute\":\"ContainedType\",\"reason\":\"r\"}]}");
            var r = Apply("import-unified-screen", "--file", article);
            Assert.Single(r["refused"]);
            // Only the circle C is created; the gauge is refused, so the import is not clean.
            Assert.Equal(1, (int)r["created"]);
            Assert.False((bool)r["clean"]);
            var lost = r["notCaptured"].Select(l => (string)l["reason"]).ToList();
            // Each loss is reported in notCaptured with a reason that starts with what happened to
            // it.
            Assert.Contains(lost, l => l.StartsWith("item not created: Unknown screen item kind 'HmiGauge'"));
            Assert.Contains(lost, l => l.Contains("refused: the mapping table has ConditionType 'None'"));
        }

        [Fact]
        public void LintRules()
        {
            // The lint article has a button bound to the unknown tag Missing, and a faceplate
            // container whose interface property has a nested member.
            string article = Write("lint.json", "{\"format\":\"tia-cli/unified-screen\",\"version\":1,\"screen\":\"Screen_1\",\"attributes\":{\"Width\":1920,\"Height\":1080},\"items\":[" +
                "{\"kind\":\"HmiButton\",\"name\":\"Button_1\",\"attributes\":{\"Left\":20,\"Top\":120,\"Width\":160,\"Height\":40,\"BackColor\":\"#FFFF0000\"},\"parts\":{\"Font\":{\"attributes\":{\"Size\":12}}}," +
                "\"dynamizations\":[{\"kind\":\"TagDynamization\",\"property\":\"Visible\",\"attributes\":{\"Tag\":\"Missing\"}}]}," +
                "{\"kind\":\"HmiFaceplateContainer\",\"name\":\"FP_M01\",\"attributes\":{\"Left\":16,\"Top\":328,\"Width\":350,\"Height\":185,\"ContainedType\":\"Lib\\\\Types\\\\LBC_MotorStarterBasic\"}," +
                "\"compositions\":{\"Interface\":[{\"kind\":\"HmiInterfaceProperty\",\"name\":\"moduleInterface\",\"attributes\":{\"Value\":\"M01_Interface\"}," +
                "\"compositions\":{\"Properties\":[{\"kind\":\"HmiInterfaceProperty\",\"name\":\"Speed\",\"attributes\":{\"Value\":\"M01_Speed\"}}]}}]}}]}");
            // The tag list has the same shape as list-unified-tags output and holds only Run.
            string tags = Write("tags.json", "[{\"device\":\"HMI_1\",\"table\":\"T\",\"tags\":[{\"tag\":\"Run\"}]}]");
            // --max 1 caps each check's list at one finding and reports the rest in more.
            var r = Run("lint-unified-screen", "--file", article, "--tags", tags, "--max", "1");
            Assert.False((bool)r["ok"]);
            // Checks are keyed by the first two characters of their name, such as S3.
            var checks = r["checks"].ToDictionary(c => ((string)c["check"]).Substring(0, 2));
            Assert.Equal(1, (int)checks["S3"]["findings"]);
            Assert.Equal(1, (int)checks["S4"]["findings"]);
            // Worked example: S5 has 2 findings, shows 1 in its list because of --max 1, and
            // reports 1 in more.
            Assert.Equal(2, (int)checks["S5"]["findings"]);
            Assert.Single(checks["S5"]["list"]);
            Assert.Equal(1, (int)checks["S5"]["more"]);
            Assert.Contains("tag 'Missing'", (string)checks["S7"]["list"][0]);
            // A faceplate interface with nested members counts as bound, and its tag is checked.
            Assert.Equal(0, (int)checks["S6"]["findings"]);
            Assert.Equal(2, (int)checks["S7"]["findings"]);
            Assert.Equal(1, (int)checks["S9"]["findings"]);
            // Without --tags the tag check cannot run, so the report is marked incomplete.
            var unchecked_ = Run("lint-unified-screen", "--file", article);
            Assert.False((bool)unchecked_["complete"]);
            // The check at index 6 is the tag check, skipped here with a hint to pass the tag
            // list.
            Assert.Equal("no --tags: pass the list-unified-tags JSON", (string)unchecked_["checks"][6]["skipped"]);
            // A file that is not a unified-screen article, here the tag list, is refused with an
            // error.
            Assert.Contains("not a tia-cli/unified-screen article", (string)Run("lint-unified-screen", "--file", tags)["error"]);
        }
    }
}
