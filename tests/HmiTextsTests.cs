/*
 * Exercises the command-line verbs for classic HMI objects, PLC alarm texts and alarm classes,
 * project texts, object identifiers and supervisions against a portal built from XML fragments.
 * Each test first calls Setup, which joins the Project, Plc and Hmi constants into one portal. It
 * then runs verbs through Ok, whose answers are read as JSON, or through Error, which yields the
 * refusal message. Most verbs are checked twice: without --apply they report a plan and change
 * nothing, and with --apply the next list or export shows the change. Xml writes minimal import
 * files whose root element decides which kind of object they may be imported as.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tia.Tests.Cli;

namespace Tia.Tests
{
    // The classic HMI and text verbs.
    [Collection("portal")]
    public class HmiTextsTests
    {
        /// <summary>
        /// The HMI device HMI_1 with runtime HMI_RT_1. Script Init sits at the root and Log in user
        /// folder Utils, which gives list-vbscripts its two entries. There is one screen template
        /// in folder Line, one popup, and one slide-in known only by its SlideinType Top, plus a
        /// text list, a cycle and a connection for the generic object verbs.
        /// </summary>
        const string Hmi = "<Device Name=\"HMI_1\"><DeviceItems><DeviceItem Name=\"HMI_RT_1\"><Services><SoftwareContainer><Software><HmiTarget Name=\"HMI_RT_1\">"
            + "<VBScriptFolder><VBScriptSystemFolder><VBScripts><VBScript Name=\"Init\"/></VBScripts><Folders><VBScriptUserFolder Name=\"Utils\"><VBScripts><VBScript Name=\"Log\"/></VBScripts></VBScriptUserFolder></Folders></VBScriptSystemFolder></VBScriptFolder>"
            + "<ScreenTemplateFolder><ScreenTemplateSystemFolder><Folders><ScreenTemplateUserFolder Name=\"Line\"><ScreenTemplates><ScreenTemplate Name=\"Header\"/></ScreenTemplates></ScreenTemplateUserFolder></Folders></ScreenTemplateSystemFolder></ScreenTemplateFolder>"
            + "<ScreenPopupFolder><ScreenPopupSystemFolder><ScreenPopups><ScreenPopup Name=\"Confirm\"/></ScreenPopups></ScreenPopupSystemFolder></ScreenPopupFolder>"
            + "<ScreenSlideinFolder><ScreenSlideinSystemFolder><ScreenSlideins><ScreenSlidein SlideinType=\"Top\"/></ScreenSlideins></ScreenSlideinSystemFolder></ScreenSlideinFolder>"
            + "<TextLists><TextList Name=\"OnOff\"/></TextLists><Cycles><Cycle Name=\"Fast\"/></Cycles><Connections><Connection Name=\"Conn_1\"/></Connections>"
            + "</HmiTarget></Software></SoftwareContainer></Services></DeviceItem></DeviceItems></Device>";

        /// <summary>
        /// FB Motor sits at the root with an English title and the only supervision, Hot on operand
        /// Temp. FB Valve sits in user group Valves, and there is one struct UDT_A. The user text
        /// list States and the system list SysErr make list-textlists count 2. There is one
        /// instance alarm text M1.Hot in English and German, and a settings provider whose DelayMs
        /// 500 is what the settings export writes.
        /// </summary>
        const string Plc = "<BlockGroup><PlcBlockSystemGroup><Blocks><FB Name=\"Motor\"><MultilingualTexts><MultilingualText Category=\"Title\"><Items><MultilingualTextItem Language=\"en-US\" Text=\"Motor\"/></Items></MultilingualText></MultilingualTexts>"
            + "<Supervisions><Supervision Name=\"Hot\" Operand=\"Temp\"/></Supervisions></FB></Blocks>"
            + "<Groups><PlcBlockUserGroup Name=\"Valves\"><Blocks><FB Name=\"Valve\"/></Blocks></PlcBlockUserGroup></Groups></PlcBlockSystemGroup></BlockGroup>"
            + "<TypeGroup><PlcTypeSystemGroup><Types><PlcStruct Name=\"UDT_A\"/></Types></PlcTypeSystemGroup></TypeGroup>"
            + "<PlcAlarmTextlistGroup><PlcAlarmTextlistGroup><PlcAlarmUserTextlists><PlcAlarmUserTextlist Name=\"States\" ID=\"1\" ListRange=\"Decimal\">"
            + "<Entries><PlcAlarmTextlistEntry Range=\"0\" en-US=\"Off\" de-DE=\"Aus\"/></Entries></PlcAlarmUserTextlist></PlcAlarmUserTextlists>"
            + "<PlcAlarmSystemTextlists><PlcAlarmSystemTextlist Name=\"SysErr\" ID=\"256\"/></PlcAlarmSystemTextlists></PlcAlarmTextlistGroup></PlcAlarmTextlistGroup>"
            + "<Services><PlcAlarmTextProvider><InstanceTexts><PlcAlarmInstanceText Name=\"M1.Hot\" en-US=\"Hot\" de-DE=\"Heiss\"/></InstanceTexts></PlcAlarmTextProvider>"
            + "<PlcAlarmTextListProvider/><SupervisionProvider/><SupervisionSettingsProvider DelayMs=\"500\"/></Services>";

        /// <summary>
        /// The active languages are en-US then de-DE, and that order is the language order the
        /// exports are expected to return. en-US is the editing language and so the default source.
        /// Passing an empty string to Setup drops all of this, leaving no active language, no text
        /// categories and no object identifier service.
        /// </summary>
        const string Project = "<LanguageSettings><LanguageSettings EditingLanguage=\"en-US\"><ActiveLanguages><Language Culture=\"en-US\"/><Language Culture=\"de-DE\"/></ActiveLanguages></LanguageSettings></LanguageSettings>"
            + "<TextCategories><TextCategory Identifier=\"Title\" Name=\"Titles\"/><TextCategory Identifier=\"Comment\" Name=\"Comments\"/></TextCategories>"
            + "<Services><ObjectIdentifierProvider/><AlarmClassDataProvider><AlarmClasses><AlarmClass Name=\"Errors\" DisplayName=\"!\"/></AlarmClasses></AlarmClassDataProvider></Services>";

        // A fresh portal: the project with two languages, PLC_1 and the classic panel HMI_1.
        static string Setup(string project = Project)
        {
            // PLC_1 is wrapped by Cli.Plc while the HMI device goes in as raw markup, both inside
            // one Devices element after the project part.
            return Cli.Portal(project + "<Devices>" + Cli.Plc("PLC_1", Plc) + Hmi + "</Devices>");
        }

        /// <summary>
        /// The root element name is the type that import verbs check, as
        /// ImportScreenPartTakesOnlyItsOwnRootType shows; the object gets ID 0 and only a Name.
        /// </summary>
        static string Xml(string dir, string root, string name)
        {
            // The file is named after the object, so a test can find it again by name, as
            // Colors.xml is later.
            string file = Path.Combine(dir, name + ".xml");
            File.WriteAllText(file, "<Document><Engineering version=\"V21\"/><" + root + " ID=\"0\"><AttributeList><Name>" + name + "</Name></AttributeList></" + root + "></Document>");
            return file;
        }

        // --- classic HMI ---

        [Fact]
        public void ListVbscriptsWalksTheFolders()
        {
            Setup();
            // Root scripts come first and unprefixed, and nested ones as folder/name.
            Assert.Equal(new[] { "Init", "Utils/Log" }, Ok("list-vbscripts")["scripts"].Select(s => (string)s));
        }

        [Fact]
        public void ExportVbscriptWritesTheScriptOrNamesTheMiss()
        {
            Setup();
            string dir = Cli.Dir();
            string file = (string)Ok("export-vbscript", "--name", "Utils/Log", "--out-dir", dir)["file"];
            Assert.Contains("<Hmi.RuntimeScripting.VBScript", File.ReadAllText(file));
            // The miss is reported against the runtime HMI_RT_1, not the device HMI_1.
            Assert.Equal("VBScript 'Utils/Nope' not found in 'HMI_RT_1'.", Error("export-vbscript", "--name", "Utils/Nope"));
        }

        [Fact]
        public void ImportVbscriptCreatesTheFolderOnlyOnApply()
        {
            Setup();
            string file = Xml(Cli.Dir(), "Hmi.RuntimeScripting.VBScript", "Start");
            // The dry run plans to create the missing folder path A/B; the unchanged count of 2
            // proves nothing was written yet.
            var dry = Ok("import-vbscript", "--file", file, "--folder", "A/B");
            Assert.Equal("create", (string)dry["folderAction"]);
            Assert.Equal(2, (int)Ok("list-vbscripts")["count"]);
            Ok("import-vbscript", "--file", file, "--folder", "A/B", "--apply");
            Assert.Contains("A/B/Start", Ok("list-vbscripts")["scripts"].Select(s => (string)s));
            // Once Start exists in A/B, the same dry run is planned as an override rather than a
            // create.
            Assert.Equal("override", (string)Ok("import-vbscript", "--file", file, "--folder", "A/B")["action"]);
        }

        [Fact]
        public void DeleteVbscriptRemovesOnApply()
        {
            Setup();
            // Without --apply the answer says applied is false, and only the second call removes
            // Init.
            Assert.False((bool)Ok("delete-vbscript", "--name", "Init")["applied"]);
            Ok("delete-vbscript", "--name", "Init", "--apply");
            Assert.Equal(new[] { "Utils/Log" }, Ok("list-vbscripts")["scripts"].Select(s => (string)s));
        }

        [Fact]
        public void ListScreenPartsNamesTemplatesPopupsAndSlideins()
        {
            Setup();
            var parts = Ok("list-screen-parts");
            // Templates are named by folder path, popups by plain name and slide-ins by their
            // SlideinType.
            Assert.Equal("Line/Header", (string)parts["templates"][0]);
            Assert.Equal("Confirm", (string)parts["popups"][0]);
            Assert.Equal("Top", (string)parts["slideins"][0]);
        }

        [Fact]
        public void ExportScreenPartBySlideinTypeAndWholeOverview()
        {
            Setup();
            string dir = Cli.Dir();
            // The lower-case "top" still finds the slide-in of type Top, so the kind name is
            // matched without regard to case.
            Assert.Contains("<SlideinType>Top</SlideinType>", File.ReadAllText((string)Ok("export-screen-part", "--kind", "slidein", "--name", "top", "--out-dir", dir)["file"]));
            // The overview kind needs no --name and writes a file ending in overview.xml.
            Assert.EndsWith("overview.xml", (string)Ok("export-screen-part", "--kind", "overview", "--out-dir", dir)["file"]);
            // A slide-in type that the runtime lacks is "not configured" rather than "not found".
            Assert.Equal("Slide-in 'Left' not configured in 'HMI_RT_1'.", Error("export-screen-part", "--kind", "slidein", "--name", "Left"));
            Assert.Equal("--name required for --kind popup.", Error("export-screen-part", "--kind", "popup"));
        }

        [Fact]
        public void ImportScreenPartTakesOnlyItsOwnRootType()
        {
            Setup();
            string dir = Cli.Dir();
            string popup = Xml(dir, "Hmi.Screen.ScreenPopup", "Ask");
            // A popup file offered as a template is refused, and the message names the root type
            // that was expected.
            Assert.Contains("not a Hmi.Screen.ScreenTemplate", Error("import-screen-part", "--kind", "template", "--file", popup));
            Ok("import-screen-part", "--kind", "popup", "--file", popup, "--apply");
            Assert.Contains("Ask", Ok("list-screen-parts")["popups"].Select(p => (string)p));
            // Exporting the existing slide-in gives a file with a valid root to re-import.
            string slidein = (string)Ok("export-screen-part", "--kind", "slidein", "--name", "Top", "--out-dir", dir)["file"];
            Assert.Equal("--folder does not apply to --kind slidein: the slide-in composition is flat.",
                Error("import-screen-part", "--kind", "slidein", "--file", slidein, "--folder", "X"));
            // Re-importing slide-in Top replaces the configured one.
            Assert.Equal("override", (string)Ok("import-screen-part", "--kind", "slidein", "--file", slidein, "--apply")["action"]);
        }

        [Fact]
        public void DeleteScreenPartByFolderPath()
        {
            Setup();
            Ok("delete-screen-part", "--kind", "template", "--name", "Line/Header", "--apply");
            // Deleting the only template leaves the templates list empty.
            Assert.Empty(Ok("list-screen-parts")["templates"]);
            Assert.Equal("Screen template 'Line/Nope' not found in 'HMI_RT_1'.", Error("delete-screen-part", "--kind", "template", "--name", "Line/Nope"));
        }

        [Fact]
        public void ExportHmiObjectListsTheNamesOnAMiss()
        {
            Setup();
            Assert.Contains("<Hmi.Cycle.Cycle", File.ReadAllText((string)Ok("export-hmi-object", "--kind", "cycle", "--name", "Fast", "--out-dir", Cli.Dir())["file"]));
            // A miss lists the names that do exist; StartsWith leaves room for any text after
            // them.
            Assert.StartsWith("textlist 'Colors' not found in 'HMI_RT_1'. Names: OnOff.", Error("export-hmi-object", "--kind", "textlist", "--name", "Colors"));
        }

        [Fact]
        public void ImportHmiObjectGuardsConnections()
        {
            Setup();
            string dir = Cli.Dir();
            Ok("import-hmi-object", "--kind", "textlist", "--file", Xml(dir, "Hmi.TextGraphicList.TextList", "Colors"), "--apply");
            // The file written by Xml is reused by name, and the text list now exists, so the next
            // import is an override.
            Assert.Equal("override", (string)Ok("import-hmi-object", "--kind", "textlist", "--file", Path.Combine(dir, "Colors.xml"))["action"]);
            string conn = Xml(dir, "Hmi.Communication.Connection", "Conn_2");
            // A connection import with --apply but without --force is refused.
            Assert.StartsWith("--kind connection --apply needs --force:", Error("import-hmi-object", "--kind", "connection", "--file", conn, "--apply"));
            // The dry run of the same import succeeds but carries a warning.
            Assert.NotNull(Ok("import-hmi-object", "--kind", "connection", "--file", conn)["warning"]);
            Ok("import-hmi-object", "--kind", "connection", "--file", conn, "--force", "--apply");
            // The export succeeding proves that Conn_2 was created by the forced import.
            Ok("export-hmi-object", "--kind", "connection", "--name", "Conn_2", "--out-dir", dir);
        }

        [Fact]
        public void DeleteHmiObjectOnApply()
        {
            Setup();
            Ok("delete-hmi-object", "--kind", "cycle", "--name", "Fast", "--apply");
            // After the delete, the same delete fails because cycle Fast no longer exists.
            Assert.StartsWith("cycle 'Fast' not found", Error("delete-hmi-object", "--kind", "cycle", "--name", "Fast"));
        }

        // --- PLC alarm texts and classes ---

        [Fact]
        public void ListTextlistsFiltersUserAndSystemLists()
        {
            Setup();
            // The user list States plus the system list SysErr make 2.
            Assert.Equal(2, (int)Ok("list-textlists")["count"]);
            // The --like filter matches SysErr although its case differs.
            var sys = Ok("list-textlists", "--like", "SYS");
            Assert.Equal("system", (string)sys["textLists"][0]["kind"]);
            // No match is not an error; the answer carries a note instead.
            Assert.Equal("No text list matches --like 'zz'.", (string)Ok("list-textlists", "--like", "zz")["note"]);
        }

        [Fact]
        public void ExportAlarmTextsInTheChosenLanguages()
        {
            Setup();
            string dir = Cli.Dir();
            // Without --language, every active language is exported in the project order.
            var all = Ok("export-alarm-texts", "--file", "a.xlsx", "--out-dir", dir);
            Assert.Equal(new[] { "en-US", "de-DE" }, all["languages"].Select(l => (string)l));
            // DE-de and de-DE collapse into one de-DE, so languages are matched without regard to
            // case and duplicates are dropped.
            var de = Ok("export-alarm-texts", "--file", "a.xlsx", "--out-dir", dir, "--language", "DE-de", "--language", "de-DE");
            Assert.Equal(new[] { "de-DE" }, de["languages"].Select(l => (string)l));
            // Once the alarm name "M1.Hot\t" is removed, no "Hot\t" is left, so the English text
            // "Hot" was not written in the German-only export.
            Assert.DoesNotContain("Hot\t", File.ReadAllText(Path.Combine(dir, "a.xlsx")).Replace("M1.Hot\t", ""));
            // A refused export leaves the earlier file in place.
            Assert.Equal("Language 'fr-FR' is not active in the project. Active ones: en-US, de-DE.",
                Error("export-alarm-texts", "--file", "a.xlsx", "--out-dir", dir, "--language", "fr-FR"));
            // The refusal comes before anything is written, so a.xlsx from the earlier export is
            // still there.
            Assert.True(File.Exists(Path.Combine(dir, "a.xlsx")));
        }

        [Fact]
        public void ImportAlarmTextsIsSeenByTheNextExport()
        {
            Setup();
            string dir = Cli.Dir(), file = Path.Combine(dir, "in.xlsx");
            // The header has a name column and de-DE. Row M1.Hot exists, and row Ghost.X names no
            // known alarm.
            File.WriteAllText(file, "# tia stand-in: instance alarm texts\nAlarm\tde-DE\nM1.Hot\tZu heiss\nGhost.X\tx\n");
            Assert.False((bool)Ok("import-alarm-texts", "--file", file, "--language", "de-DE")["applied"]);
            var done = Ok("import-alarm-texts", "--file", file, "--language", "de-DE", "--apply");
            // Ghost.X gives the single warning, and M1.Hot is still applied.
            Assert.Equal(1, (int)done["warningCount"]);
            Ok("export-alarm-texts", "--file", "out.xlsx", "--out-dir", dir);
            // The English text "Hot" is kept while the German one is replaced, so the import
            // changed only the language it named.
            Assert.Contains("M1.Hot\tHot\tZu heiss", File.ReadAllText(Path.Combine(dir, "out.xlsx")));
        }

        [Fact]
        public void ExportTextlistsAllOrByName()
        {
            Setup();
            string dir = Cli.Dir();
            // Without --name, the answer reports that all lists were exported.
            Assert.Equal("all", (string)Ok("export-textlists", "--file", "t.xlsx", "--out-dir", dir)["textLists"]);
            Ok("export-textlists", "--file", "s.xlsx", "--out-dir", dir, "--name", "States", "--language", "de-DE");
            // Each row holds the list name, kind, range type, range value and the text in the
            // chosen language.
            Assert.Contains("States\tuser\tDecimal\t0\tAus", File.ReadAllText(Path.Combine(dir, "s.xlsx")));
            Assert.Equal("Text list 'Nope' not found in 'PLC_1'.", Error("export-textlists", "--file", "n.xlsx", "--out-dir", dir, "--name", "Nope"));
        }

        [Fact]
        public void ImportTextlistsOverridesOnlyWhenAsked()
        {
            Setup();
            string file = Path.Combine(Cli.Dir(), "t.xlsx");
            // States already exists in PLC_1 and Modes is new.
            File.WriteAllText(file, "# tia stand-in: alarm text lists\nTextList\tKind\tListRange\tRange\ten-US\nStates\tuser\tDecimal\t0\tStopped\nModes\tuser\tDecimal\t1\tAuto\n");
            // Without --override, the clash on States counts as one error while Modes is still
            // added, giving 3 lists.
            var none = Ok("import-textlists", "--file", file, "--apply");
            Assert.Equal(1, (int)none["errorCount"]);
            Assert.Equal(3, (int)Ok("list-textlists")["count"]);
            Assert.Equal("Override", (string)Ok("import-textlists", "--file", file, "--override", "--apply")["mode"]);
            // A text-list file is refused by the instance alarm text import.
            Assert.Contains("holds no instance alarm texts", Error("import-alarm-texts", "--file", file, "--apply"));
        }

        [Fact]
        public void ExportAlarmClassesNeedsADatFile()
        {
            Setup();
            string dir = Cli.Dir();
            Ok("export-alarm-classes", "--file", "c.dat", "--out-dir", dir);
            // Each class is written as its Name and DisplayName, separated by a tab.
            Assert.Contains("Errors\t!", File.ReadAllText(Path.Combine(dir, "c.dat")));
            // The extension check comes first, so the refusal is only about the .dat suffix.
            Assert.StartsWith("--file must end in .dat", Error("export-alarm-classes", "--file", "c.xml", "--out-dir", dir));
        }

        [Fact]
        public void ImportAlarmClassesFallsBackToThePlcProvider()
        {
            // No provider on the project: the PLC's is taken.
            Cli.Portal("<Devices>" + Cli.Plc("PLC_1", "<Services><AlarmClassDataProvider/></Services>") + "</Devices>");
            // The file holds the header row and one class, Warnings.
            string file = Path.Combine(Cli.Dir(), "c.dat");
            File.WriteAllText(file, "# tia stand-in: alarm classes\nName\tDisplayName\nWarnings\tW\n");
            Ok("import-alarm-classes", "--file", file, "--apply");
            // The PLC's provider started empty, so exporting afterwards counts exactly the one
            // imported class.
            Assert.Contains("1 alarm classes exported.", (string)Ok("export-alarm-classes", "--file", file)["messages"][0]["message"]);
            // This portal gives PLC_1 no alarm class provider, so no service is left to take the
            // import.
            Cli.Portal("<Devices>" + Cli.Plc("PLC_1") + "</Devices>");
            Assert.StartsWith("AlarmClassDataProvider is a service neither", Error("import-alarm-classes", "--file", file));
        }

        // --- project texts and object identifiers ---

        [Fact]
        public void ListTextCategories()
        {
            Setup();
            // The answer gives the category's Name, Titles, not its Identifier, Title.
            Assert.Equal("Titles", (string)Ok("list-text-categories")["categories"][0]["name"]);
        }

        [Fact]
        public void ExportProjectTextsPicksTheLanguages()
        {
            Setup();
            string dir = Cli.Dir();
            var en = Ok("export-project-texts", "--file", "p.xlsx", "--out-dir", dir);
            // The default source is the editing language, and the other active languages become
            // the targets.
            Assert.Equal("en-US", (string)en["sourceLanguage"]);
            Assert.Equal(new[] { "de-DE" }, en["targetLanguages"].Select(l => (string)l));
            // The lower-case "de-de" is matched to de-DE, which makes en-US the only target;
            // --category takes the Identifier, not the Name.
            var de = Ok("export-project-texts", "--file", "p.xlsx", "--out-dir", dir, "--source", "de-de", "--category", "Title");
            Assert.Equal(new[] { "en-US" }, de["targetLanguages"].Select(l => (string)l));
            // An unknown category is refused, before --out-dir is needed.
            Assert.Equal("Category 'Alarms' does not exist. See list-text-categories.", Error("export-project-texts", "--file", "p.xlsx", "--category", "Alarms"));
        }

        [Fact]
        public void ExportProjectTextsWithOneLanguageTargetsTheSource()
        {
            // With en-US as the only active language, the export targets the source language
            // itself.
            Setup(Project.Replace("<Language Culture=\"de-DE\"/>", ""));
            Assert.Equal(new[] { "en-US" }, Ok("export-project-texts", "--file", "p.xlsx", "--out-dir", Cli.Dir())["targetLanguages"].Select(l => (string)l));
            Setup("");
            // Setup("") leaves no active language, so there is nothing to choose a source from.
            Assert.StartsWith("The project has no active language", Error("export-project-texts", "--file", "p.xlsx", "--out-dir", Cli.Dir()));
        }

        [Fact]
        public void ImportProjectTextsSetsTargetsAndSourceOnlyWhenAsked()
        {
            Setup();
            string dir = Cli.Dir(), file = Path.Combine(dir, "p.xlsx");
            Ok("export-project-texts", "--file", "p.xlsx", "--out-dir", dir);
            // The Motor title's row changes: the source cell becomes Engine and the German cell
            // becomes Motorblock.
            File.WriteAllText(file, File.ReadAllText(file).Replace("\tMotor\t", "\tEngine\tMotorblock"));
            Assert.False((bool)Ok("import-project-texts", "--file", file)["applied"]);
            // The state "Success" is checked only after --apply.
            Assert.Equal("Success", (string)Ok("import-project-texts", "--file", file, "--apply")["state"]);
            Ok("export-project-texts", "--file", "q.xlsx", "--out-dir", dir);
            // Without --update-source, only the target text is taken and the source stays Motor.
            Assert.Contains("\tMotor\tMotorblock", File.ReadAllText(Path.Combine(dir, "q.xlsx")));
            Ok("import-project-texts", "--file", file, "--update-source", "--apply");
            Ok("export-project-texts", "--file", "q.xlsx", "--out-dir", dir);
            // With --update-source, the source text Engine is written too.
            Assert.Contains("\tEngine\tMotorblock", File.ReadAllText(Path.Combine(dir, "q.xlsx")));
        }

        [Fact]
        public void ObjectIdRoundTripsThroughTheIdentifier()
        {
            Setup();
            // Valve sits in the user group Valves, so lookup by name reaches into groups.
            string id = (string)Ok("object-id", "--name", "Valve")["identifier"];
            // Resolving the identifier back gives the same block, which closes the round trip.
            var found = Ok("object-id", "--identifier", id);
            Assert.Equal("Valve", (string)found["name"]);
            // With --kind type the name resolves among data types, here the PlcStruct.
            Assert.Equal("PlcStruct", (string)Ok("object-id", "--kind", "type", "--name", "UDT_A")["type"]);
            Assert.Equal("Device", (string)Ok("object-id", "--kind", "device", "--name", "HMI_1")["type"]);
            // An unknown identifier is a normal answer with found false, not an error.
            Assert.False((bool)Ok("object-id", "--identifier", "0000")["found"]);
            Assert.Equal("object-id needs --name (with --kind) or --identifier.", Error("object-id"));
        }

        [Fact]
        public void ObjectIdWithoutTheServiceIsUnsupported()
        {
            Setup("");
            // Without the identifier service, the verb answers that it is unsupported rather than
            // failing.
            Assert.False((bool)Ok("object-id", "--name", "Motor")["supported"]);
        }

        // --- supervisions ---

        [Fact]
        public void ListSupervisionsOfFbsInFolders()
        {
            Setup();
            var list = Ok("list-supervisions");
            // Only Motor has supervisions, so Valve in its group adds nothing to the count.
            Assert.Equal(1, (int)list["count"]);
            // Each item carries the supervision's attributes under their own names.
            Assert.Equal("Temp", (string)list["supervisions"][0]["items"][0]["Operand"]);
        }

        [Fact]
        public void ExportSupervisionsDefaultFileAndSettings()
        {
            Setup();
            string dir = Cli.Dir();
            // Without --file, the name is built from the PLC name plus "-supervisions.xlsx".
            Assert.EndsWith("PLC_1-supervisions.xlsx", (string)Ok("export-supervisions", "--out-dir", dir)["file"]);
            Assert.Contains("DelayMs\t500", File.ReadAllText((string)Ok("export-supervisions", "--kind", "settings", "--out-dir", dir)["file"]));
            // The settings kind takes only .dat files, and the check does not need --out-dir.
            Assert.Equal("--file must end in .dat for --kind settings.", Error("export-supervisions", "--kind", "settings", "--file", "s.xlsx"));
        }

        [Fact]
        public void ImportSupervisionsReplacesThoseOfTheNamedFbs()
        {
            Setup();
            string file = Path.Combine(Cli.Dir(), "s.xlsx");
            // The file has two rows: Valves/Valve names an FB in a group, and Pump names no block.
            File.WriteAllText(file, "# tia stand-in: supervisions\nBlock\tName\tOperand\nValves/Valve\tStuck\tPos\nPump\tDry\tLevel\n");
            Assert.False((bool)Ok("import-supervisions", "--file", file)["applied"]);
            // Pump makes the applied state Error, yet the rows for Valve are still applied, as the
            // list below shows.
            Assert.Equal("Error", (string)Ok("import-supervisions", "--file", file, "--apply")["state"]);
            // The --like filter "valve" matches Valve without regard to case and reports its
            // folder.
            var list = Ok("list-supervisions", "--like", "valve");
            Assert.Equal("Valves", (string)list["supervisions"][0]["folder"]);
            Assert.Equal("Stuck", (string)list["supervisions"][0]["items"][0]["Name"]);
            string dat = Path.ChangeExtension(file, ".dat");
            // The copy passes the .dat extension check but holds supervision rows, not settings,
            // so the content is refused.
            File.Copy(file, dat);
            Assert.Contains("holds no supervision settings", Error("import-supervisions", "--kind", "settings", "--file", dat, "--apply"));
        }
    }
}
