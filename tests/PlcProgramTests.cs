/*
 * Builds one sample PLC as a nested XML description and runs each PLC program command of the
 * command-line tool against it through the Ok and Error helpers, checking the JSON each command
 * returns. Every test first calls Portal, so each one starts from an unchanged PLC with blocks in
 * the Motors folder, a UDT, a tag table, external sources, a watch table, a force table and a unit
 * holding a document. The later tests call library types such as Ops, WatchTables, Unused,
 * DbMember and LadConverter directly, either on software loaded from the file that Portal returns
 * or on hand-built XML, to pin down the rules the commands rely on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Siemens.Engineering;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Tia.Core;
using Xunit;
using static Tia.Tests.Cli;

namespace Tia.Tests
{
    // The PLC program verbs on a PLC with blocks in a folder, a UDT, tags, a watch table,
    // a force table and a unit holding a document, then the rules they rest on.
    [Collection("portal")]
    public class PlcProgramTests
    {
        /// <summary>
        /// XML namespace of the Sections element in a block interface; Block puts it on Sections so
        /// that members inherit it.
        /// </summary>
        const string If = "http://www.siemens.com/automation/Openness/SW/Interface/v5";
        /// <summary>
        /// XML namespace of the StructuredText element that holds a compile unit's code.
        /// </summary>
        const string St = "http://www.siemens.com/automation/Openness/SW/NetworkSource/StructuredText/v4";

        // A block document: its interface sections ("Input:Start=Bool,Level=Real|Static:..."; "=Type=Start" gives a start value) and code.
        static string Block(string kind, string name, string sections, string code = "")
        {
            // Sections are separated by '|', and empty pieces are dropped, so a trailing '|' or an
            // empty string yields no section. For example, "Static:Speed=Real=1.5,Count=Int=3"
            // gives one Static section holding Speed (Real, start value 1.5) and Count (Int, start
            // value 3).
            var secs = sections.Split('|').Where(s => s.Length > 0).Select(s =>
            {
                // Every non-empty section needs a ':', or head[1] throws IndexOutOfRangeException.
                string[] head = s.Split(':');
                return "<Section Name=\"" + head[0] + "\">" + string.Concat(head[1].Split(',').Where(m => m.Length > 0).Select(m =>
                {
                    // Every member needs at least "Name=Type"; a third part becomes the StartValue
                    // and any further parts are ignored.
                    string[] p = m.Split('=');
                    return "<Member Name=\"" + p[0] + "\" Datatype=\"" + p[1] + "\">" + (p.Length > 2 ? "<StartValue>" + p[2] + "</StartValue>" : "") + "</Member>";
                })) + "</Section>";
            });
            // The block element is named after kind, for example SW.Blocks.FB, and always carries
            // IsConsistent true. A compile unit is added only when code is given, so blocks built
            // without code have an empty ObjectList.
            string doc = "<Document><Engineering version=\"V21\"/><" + kind + " ID=\"0\"><AttributeList><Interface><Sections xmlns=\"" + If + "\">" + string.Concat(secs)
                + "</Sections></Interface><Name>" + name + "</Name><IsConsistent>true</IsConsistent></AttributeList><ObjectList>"
                + (code.Length == 0 ? "" : "<SW.Blocks.CompileUnit ID=\"1\" CompositionName=\"CompileUnits\"><AttributeList><NetworkSource><StructuredText xmlns=\"" + St + "\">" + code + "</StructuredText></NetworkSource></AttributeList></SW.Blocks.CompileUnit>")
                + "</ObjectList></" + kind + "></Document>";
            // The whole block document is wrapped in CDATA, so the outer Document element carries
            // it as text and not as child elements.
            return "<Document><![CDATA[" + doc + "]]></Document>";
        }

        /// <summary>
        /// Builds a symbolic global access with one Component per path step; Global("DB_Line",
        /// "Speed") gives two components, DB_Line and then Speed.
        /// </summary>
        static string Global(params string[] components)
        {
            // Component names are inserted without escaping, so they must not contain quotes or
            // angle brackets.
            return "<Access Scope=\"GlobalVariable\"><Symbol>" + string.Concat(components.Select(c => "<Component Name=\"" + c + "\"/>")) + "</Symbol></Access>";
        }

        /// <summary>
        /// Same CDATA wrapping as Block. The inner table lists the same two tags, Start and
        /// Spare_Word, that the PlcTagTable element below declares as attributes.
        /// </summary>
        const string Tags = "<Document><![CDATA[<Document><SW.Tags.PlcTagTable ID=\"0\"><AttributeList><Name>Default</Name></AttributeList><ObjectList>"
            + "<SW.Tags.PlcTag ID=\"1\"><AttributeList><DataTypeName>Bool</DataTypeName><LogicalAddress>%I0.0</LogicalAddress><Name>Start</Name></AttributeList></SW.Tags.PlcTag>"
            + "<SW.Tags.PlcTag ID=\"2\"><AttributeList><DataTypeName>Int</DataTypeName><LogicalAddress>%MW10</LogicalAddress><Name>Spare_Word</Name></AttributeList></SW.Tags.PlcTag>"
            + "</ObjectList></SW.Tags.PlcTagTable></Document>]]></Document>";

        /// <summary>The PLC every verb test starts from; TIA_STANDIN points at a fresh copy.</summary>
        static string Portal()
        {
            // Main calls FB_Motor through the instance DB FB_Motor_DB, reads the tag Start and
            // reads DB_Line.Speed. Nothing references FC_Scale, Spare_Word or DB_Line.Count, which
            // is what ListUnusedFindsWhatNothingReaches expects.
            string main = Block("SW.Blocks.OB", "Main", "Input:Initial_Call=Bool",
                "<Access Scope=\"Call\"><CallInfo Name=\"FB_Motor\" BlockType=\"FB\"><Instance Scope=\"GlobalVariable\"><Component Name=\"FB_Motor_DB\"/></Instance></CallInfo></Access>"
                + Global("Start") + Global("DB_Line", "Speed"));
            // The Motors folder holds four blocks (FB_Motor, FC_Scale, DB_Line, FB_Motor_DB), and
            // with Main that makes five blocks in all. The folder and list tests count against
            // these totals.
            string software =
                "<Services><CrossReferenceService/><PlcChecksumProvider/><LoadableProvider/><PlcUnitProvider><UnitGroup><PlcUnitSystemGroup><Units><PlcUnit Name=\"Unit_A\">"
                + "<TypeGroup><PlcTypeSystemGroup><Documents><PlcDocument Name=\"Recipe\"><Document>NVT Recipe v1</Document></PlcDocument></Documents></PlcTypeSystemGroup></TypeGroup>"
                + "</PlcUnit></Units></PlcUnitSystemGroup></UnitGroup></PlcUnitProvider></Services>"
                + "<BlockGroup><PlcBlockSystemGroup><Blocks><OB Name=\"Main\" IsConsistent=\"true\">" + main + "</OB></Blocks>"
                + "<Groups><PlcBlockUserGroup Name=\"Motors\"><Blocks>"
                + "<FB Name=\"FB_Motor\" IsConsistent=\"true\">" + Block("SW.Blocks.FB", "FB_Motor", "Input:Start=Bool|Output:Running=Bool|Static:t1=TON") + "</FB>"
                + "<FC Name=\"FC_Scale\" IsConsistent=\"true\">" + Block("SW.Blocks.FC", "FC_Scale", "Input:Raw=Int") + "</FC>"
                + "<GlobalDB Name=\"DB_Line\" IsConsistent=\"true\">" + Block("SW.Blocks.GlobalDB", "DB_Line", "Static:Speed=Real=1.5,Count=Int=3") + "</GlobalDB>"
                + "<InstanceDB Name=\"FB_Motor_DB\" IsConsistent=\"true\" InstanceOfName=\"FB_Motor\"/>"
                + "</Blocks></PlcBlockUserGroup></Groups></PlcBlockSystemGroup></BlockGroup>"
                + "<TypeGroup><PlcTypeSystemGroup><Types><PlcStruct Name=\"UDT_Valve\"/></Types></PlcTypeSystemGroup></TypeGroup>"
                + "<TagTableGroup><PlcTagTableSystemGroup><TagTables><PlcTagTable Name=\"Default\">" + Tags
                + "<Tags><PlcTag Name=\"Start\" DataTypeName=\"Bool\" LogicalAddress=\"%I0.0\"/><PlcTag Name=\"Spare_Word\" DataTypeName=\"Int\" LogicalAddress=\"%MW10\"/></Tags></PlcTagTable></TagTables></PlcTagTableSystemGroup></TagTableGroup>"
                + "<ExternalSourceGroup><PlcExternalSourceSystemGroup><ExternalSources><PlcExternalSource Name=\"Old.scl\"/></ExternalSources>"
                + "<Groups><PlcExternalSourceUserGroup Name=\"Lib\"><ExternalSources><PlcExternalSource Name=\"Lib_Motor.scl\"/></ExternalSources></PlcExternalSourceUserGroup></Groups></PlcExternalSourceSystemGroup></ExternalSourceGroup>"
                + "<WatchAndForceTableGroup><PlcWatchAndForceTableSystemGroup>"
                + "<WatchTables><PlcWatchTable Name=\"WT_Motor\"><Entries><PlcWatchTableEntry Name=\"Start\" Address=\"%I0.0\" DisplayFormat=\"Bool\" MonitorTrigger=\"Once\" ModifyValue=\"TRUE\">"
                + "<Comment><MultilingualText><Items><MultilingualTextItem Language=\"en-US\" Text=\"start button\"/></Items></MultilingualText></Comment></PlcWatchTableEntry><PlcTableCommentEntry/></Entries></PlcWatchTable></WatchTables>"
                + "<Groups><PlcWatchAndForceTableUserGroup Name=\"Diag\"><ForceTables><PlcForceTable Name=\"FT_Diag\"><Entries><PlcForceTableEntry Name=\"Start\" DisplayFormat=\"Bool\" ForceValue=\"TRUE\"/></Entries></PlcForceTable></ForceTables></PlcWatchAndForceTableUserGroup></Groups>"
                + "</PlcWatchAndForceTableSystemGroup></WatchAndForceTableGroup>";
            // The result of Cli.Portal is returned unchanged, and Load reads it as a file path.
            return Cli.Portal("<LanguageSettings><LanguageSettings><ActiveLanguages><Language Name=\"en-US\" Culture=\"en-US\"/></ActiveLanguages></LanguageSettings></LanguageSettings>"
                + "<Devices>" + Cli.Plc("PLC_1", software) + "</Devices>");
        }

        /// <summary>
        /// Writes text with a UTF-8 byte order mark and returns the full path. The source-import
        /// commands reject files that lack the mark.
        /// </summary>
        static string Bom(string dir, string name, string text)
        {
            string file = Path.Combine(dir, name);
            // UTF8Encoding(true) makes WriteAllText emit the byte order mark before the text.
            File.WriteAllText(file, text, new UTF8Encoding(true));
            return file;
        }

        /// <summary>
        /// An FB source that covers every construct the SCL import must handle: a block attribute,
        /// input, output, static and constant sections, a region with a comment, a timer call with
        /// a comment between its arguments, a member read and an FC call.
        /// </summary>
        const string PumpScl = "FUNCTION_BLOCK \"FB_Pump\"\n{ S7_Optimized_Access := 'TRUE' }\nVERSION : 0.1\n"
            + "VAR_INPUT Start : Bool; END_VAR\nVAR_OUTPUT Running : Bool; END_VAR\nVAR t1 : TON; n : Int; END_VAR\nVAR CONSTANT MAX : Int := 10; END_VAR\n"
            + "BEGIN\nREGION Control\n// count the starts\nIF #Start AND #n < MAX THEN #n := #n + 1; END_IF;\n"
            + "#t1(IN := #Start, // delay\n    PT := T#1s);\n#Running := #t1.Q;\n\"FC_Scale\"(Raw := #n);\nEND_REGION\nEND_FUNCTION_BLOCK\n";

        // ------------------------------------------------------------------ one test per verb

        [Fact]
        public void ListSources()
        {
            // Portal is called only for its effect here; the commands act on the PLC it sets up.
            Portal();
            // "motor" matches only Lib_Motor.scl and not Old.scl, which shows that the filter
            // ignores case.
            var found = Ok("list-sources", "--like", "motor");
            Assert.Equal(1, (int)found["count"]);
            Assert.Equal("Lib", (string)found["sources"][0]["folder"]);
        }

        [Fact]
        public void AddSourceAppendsTheExtensionAndNeedsTheBom()
        {
            Portal();
            string dir = Cli.Dir();
            string file = Bom(dir, "pump.scl", PumpScl);
            // The name "Pump" gets ".scl" appended, so the second call with "Pump.scl" finds the
            // source created here and plans an override.
            Assert.Equal("create", (string)Ok("add-source", "--file", file, "--name", "Pump", "--apply")["action"]);
            Assert.Equal("override", (string)Ok("add-source", "--file", file, "--name", "Pump.scl")["action"]);
            // File.WriteAllText without an encoding argument writes no byte order mark, so this
            // copy must be refused.
            File.WriteAllText(Path.Combine(dir, "plain.scl"), PumpScl);
            Assert.Contains("not UTF-8 with a BOM", Error("add-source", "--file", Path.Combine(dir, "plain.scl")));
        }

        [Fact]
        public void DeleteSourceFindsItInAFolder()
        {
            Portal();
            // Lib_Motor.scl sits in the Lib subfolder, so the lookup must search folders, not just
            // the top level. Old.scl remains, which leaves a count of one.
            Ok("delete-source", "--name", "Lib_Motor.scl", "--apply");
            Assert.Equal(1, (int)Ok("list-sources")["count"]);
            Assert.Contains("does not exist", Error("delete-source", "--name", "Lib_Motor.scl"));
        }

        [Fact]
        public void GenerateSourceWritesEveryBlockOfTheFolder()
        {
            Portal();
            string dir = Cli.Dir();
            // Naming the folder selects all four blocks in Motors, including the instance DB and
            // the global DB.
            var made = Ok("generate-source", "--folder", "Motors", "--file", "m.scl", "--out-dir", dir);
            Assert.Equal(4, made["blocks"].Count());
            Assert.Contains("FUNCTION_BLOCK \"FB_Motor\"", File.ReadAllText(Path.Combine(dir, "m.scl")));
            Assert.StartsWith("Block 'Nope' not found.", Error("generate-source", "--name", "Nope", "--file", "x.scl", "--out-dir", dir));
        }

        [Fact]
        public void AddFbParamNeedsForceWhileTheBlockHasCallers()
        {
            Portal();
            string dir = Cli.Dir();
            // Without --apply the command only plans the change. The lowercase "real" comes back
            // normalised as "Real", and Main is listed as a caller because it calls FB_Motor.
            var dry = Ok("add-fb-param", "--name", "FB_Motor", "--param", "Input.Speed:real", "--out-dir", dir);
            Assert.Equal("Real", (string)dry["datatype"]);
            Assert.Equal("Main", (string)dry["callers"][0]);
            Assert.Equal(3, (int)dry["callParams"]);
            // Applying while callers exist is refused unless --force is given.
            Assert.Contains("has 1 caller(s): Main", Error("add-fb-param", "--name", "FB_Motor", "--param", "Input.Speed:Real", "--out-dir", dir, "--apply"));
            Assert.True((bool)Ok("add-fb-param", "--name", "FB_Motor", "--param", "Input.Speed:Real", "--out-dir", dir, "--apply", "--force")["applied"]);
            // Once Speed exists, asking again reports "exists" even with a different type.
            Assert.Equal("exists", (string)Ok("add-fb-param", "--name", "FB_Motor", "--param", "Input.Speed:Int", "--out-dir", dir)["action"]);
        }

        [Fact]
        public void DeleteFbParamIsANoOpForAnAbsentParameter()
        {
            Portal();
            string dir = Cli.Dir();
            // Parameters are handled in the order given, and a parameter that is absent is
            // reported as a no-op, not as an error.
            var gone = Ok("delete-fb-param", "--name", "FC_Scale", "--param", "Input.Raw", "--param", "Temp.Nope", "--out-dir", dir, "--apply");
            Assert.Equal(new[] { "delete", "missing (no-op)" }, gone["params"].Select(p => (string)p["action"]));
            // Because Raw was removed above, adding it again is a create.
            Assert.Equal("create", (string)Ok("add-fb-param", "--name", "FC_Scale", "--param", "Input.Raw:Int", "--out-dir", dir)["action"]);
            // FCs are refused a Static section.
            Assert.Contains("an FC has no Static", Error("add-fb-param", "--name", "FC_Scale", "--param", "Static.X:Int", "--out-dir", dir));
        }

        [Fact]
        public void ImportSclCreatesTheBlock()
        {
            Portal();
            string file = Bom(Cli.Dir(), "pump.scl", PumpScl);
            var dry = Ok("import-scl", "--file", file);
            Assert.Equal("create", (string)dry["action"]);
            // Four networks: the IF inside the region, the timer call, the assignment of Running
            // and the FC_Scale call, one per statement.
            Assert.Equal(4, (int)dry["networks"]);
            Ok("import-scl", "--file", file, "--apply");
            // A block from a source without a folder is placed at the top level, which the list
            // shows as an empty folder.
            Assert.Equal("", (string)Ok("list-protection", "--like", "FB_Pump")["blocks"][0]["folder"]);
            Assert.Equal("override", (string)Ok("import-scl", "--file", file)["action"]);
        }

        [Fact]
        public void ShowLooksAtBlocksTypesTablesThenDevices()
        {
            Portal();
            // Each name is found in a different place (UDT, force table in a subfolder, device),
            // and the result's kind says where it was found.
            Assert.Equal("type", (string)Ok("show", "--name", "UDT_Valve")["kind"]);
            Assert.Equal("forceTable", (string)Ok("show", "--name", "FT_Diag")["kind"]);
            Assert.Equal("device", (string)Ok("show", "--name", "PLC_1")["kind"]);
            Assert.StartsWith("Nothing named 'Nope' to show", Error("show", "--name", "Nope"));
        }

        [Fact]
        public void ListProtection()
        {
            Portal();
            var rows = Ok("list-protection")["blocks"];
            // All five blocks are listed, including those nested in Motors.
            Assert.Equal(5, rows.Count());
            Assert.Equal("Motors", (string)rows.First(r => (string)r["name"] == "FC_Scale")["folder"]);
        }

        [Fact]
        public void ProtectBlockThenUnprotectWithTheSamePassword()
        {
            Portal();
            // Without --apply nothing changes, and the result says it was not applied.
            Assert.False((bool)Ok("protect-block", "--name", "FC_Scale", "--password", "pw")["applied"]);
            Assert.True((bool)Ok("protect-block", "--name", "FC_Scale", "--password", "pw", "--apply")["knowHowProtected"]);
            // Protecting again is refused, even when only planned.
            Assert.Contains("already has know-how protection", Error("protect-block", "--name", "FC_Scale", "--password", "pw"));
            // A wrong password fails before anything changes, so the correct password still works
            // on the next line.
            Assert.Contains("password is not correct", Error("unprotect-block", "--name", "FC_Scale", "--password", "other", "--apply"));
            Assert.False((bool)Ok("unprotect-block", "--name", "FC_Scale", "--password", "pw", "--apply")["knowHowProtected"]);
        }

        [Fact]
        public void UnprotectBlockRefusesAnOpenBlock()
        {
            Portal();
            // An unprotected block is refused with this exact message.
            Assert.Equal("Block 'FC_Scale' has no know-how protection.", Error("unprotect-block", "--name", "FC_Scale", "--password", "pw"));
        }

        [Fact]
        public void PlcChecksumIsNullUntilEveryBlockIsCompiled()
        {
            Portal();
            string sum = (string)Ok("plc-checksum")["software"];
            // The sample PLC yields a 40-character checksum string.
            Assert.Equal(40, sum.Length);
            Ok("import-scl", "--file", Bom(Cli.Dir(), "pump.scl", PumpScl), "--apply");
            // Once the imported FB_Pump joins the program, the software checksum reads as JSON
            // null.
            Assert.Equal(JTokenType.Null, Ok("plc-checksum")["software"].Type);
        }

        [Fact]
        public void ListFingerprintsChangeWithTheInterface()
        {
            Portal();
            // Reads the value of the first fingerprint of the first object matching FB_Motor.
            string Print() => (string)Ok("list-fingerprints", "--name", "FB_Motor")["objects"][0]["fingerprints"][0]["value"];
            string before = Print();
            // --force is needed because Main calls FB_Motor; adding Output.Fault changes the
            // interface and therefore the fingerprint.
            Ok("add-fb-param", "--name", "FB_Motor", "--param", "Output.Fault:Bool", "--out-dir", Cli.Dir(), "--apply", "--force");
            Assert.NotEqual(before, Print());
            Assert.Equal("type", (string)Ok("list-fingerprints", "--kind", "udt")["objects"][0]["kind"]);
            Assert.Equal("No block or UDT named 'Nope'.", Error("list-fingerprints", "--name", "Nope"));
        }

        [Fact]
        public void DbSnapshotTakesLoadsAndExports()
        {
            Portal();
            string dir = Cli.Dir();
            // Writing a snapshot file requires a snapshot to exist, and without --apply none is
            // taken.
            Assert.Contains("take the snapshot first", Error("db-snapshot", "--name", "DB_Line", "--file", "s.xml", "--out-dir", dir));
            Ok("db-snapshot", "--name", "DB_Line", "--apply", "--file", "s.xml", "--out-dir", dir);
            // The snapshot holds the start value 1.5 that Block gave Speed in the sample PLC.
            Assert.Contains("<Value Path=\"Speed\">1.5</Value>", File.ReadAllText(Path.Combine(dir, "s.xml")));
            Assert.Equal("load-snapshot", (string)Ok("db-snapshot", "--name", "DB_Line", "--load", "--apply")["action"]);
            // Only data blocks can be snapshotted.
            Assert.Contains("not a DB", Error("db-snapshot", "--name", "FB_Motor"));
        }

        [Fact]
        public void GenerateLoadableNeverReplacesWithoutForce()
        {
            Portal();
            string dir = Cli.Dir();
            // The comma-separated list, with a space after the comma, names two blocks.
            Assert.Equal(2, Ok("generate-loadable", "--name", "Main, FB_Motor", "--out-dir", dir)["blocks"].Count());
            // The file for Main was written by the call above, and without force it is not
            // replaced.
            Assert.StartsWith("File exists", Error("generate-loadable", "--name", "Main", "--out-dir", dir));
            Assert.Equal("Unit_A", (string)Ok("generate-loadable", "--unit", "Unit_A", "--target", "plcsim", "--out-dir", dir)["unit"]);
            // Neither a name nor a unit is given, so the command insists on exactly one selection.
            Assert.Contains("exactly one", Error("generate-loadable", "--out-dir", dir));
        }

        [Fact]
        public void ListUnusedFindsWhatNothingReaches()
        {
            Portal();
            var report = Ok("list-unused", "--out-dir", Cli.Dir());
            // Main calls only FB_Motor, so FC_Scale is the one block nothing reaches.
            Assert.Equal("FC_Scale", (string)report["unreachableBlocks"].Single()["name"]);
            // Main reads Start but never Spare_Word.
            Assert.Equal("Spare_Word", (string)report["unusedTags"][0]["tags"].Single());
            // Main reads DB_Line.Speed but never DB_Line.Count.
            Assert.Equal("Count", (string)report["unusedMembers"][0]["members"].Single());
        }

        [Fact]
        public void ExportDocWritesBlockAndUnitDocuments()
        {
            Portal();
            string dir = Cli.Dir();
            // One file for each of the four blocks in Motors.
            Assert.Equal(4, (int)Ok("export-doc", "--folder", "Motors", "--out-dir", dir)["files"]);
            Assert.True(File.Exists(Path.Combine(dir, "FB_Motor.s7dcl")));
            Ok("export-doc", "--unit", "Unit_A", "--name", "Recipe", "--out-dir", dir);
            // The unit document is written with its text exactly as stored.
            Assert.Equal("NVT Recipe v1", File.ReadAllText(Path.Combine(dir, "Recipe.nvt")));
            Assert.Contains("not found in unit 'Unit_A'", Error("export-doc", "--unit", "Unit_A", "--name", "Nope", "--out-dir", dir));
        }

        [Fact]
        public void ImportDocReplacesABlockAndAUnitDocument()
        {
            Portal();
            string dir = Cli.Dir();
            Ok("export-doc", "--name", "FB_Motor", "--out-dir", dir);
            // Importing the file exported just above plans to replace FB_Motor inside its existing
            // Motors folder.
            var plan = Ok("import-doc", "--dir", dir, "--name", "FB_Motor", "--override");
            Assert.Equal("Motors", (string)plan["folder"]);
            // Replacing an existing block without --override is refused.
            Assert.Contains("Pass --override", Error("import-doc", "--dir", dir, "--name", "FB_Motor"));
            Assert.Equal("FB_Motor", (string)Ok("import-doc", "--dir", dir, "--name", "FB_Motor", "--override", "--apply")["importedBlocks"][0]);
            // Changes the exported unit document so the round trip below can prove that the import
            // replaced the stored text.
            File.WriteAllText(Path.Combine(dir, "Recipe.nvt"), "NVT Recipe v2");
            Assert.Equal("override", (string)Ok("import-doc", "--unit", "Unit_A", "--dir", dir, "--name", "Recipe", "--override", "--apply")["action"]);
            // Exporting to a fresh subfolder avoids reading back the file that was just edited.
            Ok("export-doc", "--unit", "Unit_A", "--name", "Recipe", "--out-dir", Path.Combine(dir, "again"));
            Assert.Equal("NVT Recipe v2", File.ReadAllText(Path.Combine(dir, "again", "Recipe.nvt")));
        }

        [Fact]
        public void ListWatchTables()
        {
            Portal();
            var table = Ok("list-watch-tables")["watchTables"].Single();
            // The count includes the comment row, which sits second in the table.
            Assert.Equal(2, (int)table["entryCount"]);
            Assert.Equal("comment", (string)table["entries"][1]["type"]);
        }

        [Fact]
        public void SetWatchTableAmendsAndCreates()
        {
            Portal();
            // --no-backup skips any backup. The second entry has no format, and the dry run
            // returns the XML it would import.
            var dry = Ok("set-watch-table", "--name", "WT_Motor", "--entry", "Start:hex", "--entry", "\"DB_Line\".Speed", "--no-backup");
            Assert.Contains("<DisplayFormat>Hex</DisplayFormat>", (string)dry["xml"]);
            Ok("set-watch-table", "--name", "WT_Motor", "--entry", "Start:hex", "--entry", "\"DB_Line\".Speed", "--apply", "--no-backup");
            var rows = Ok("list-watch-tables", "--like", "motor")["watchTables"][0]["entries"];
            // Start gets the requested Hex format; the DB member, given without a format, gets
            // Undef.
            Assert.Equal(new[] { "Hex", "Undef" }, rows.Select(r => (string)r["displayFormat"]));
            // The amended row keeps its trigger, modify value and comment.
            Assert.Equal("Once TRUE", rows[0]["monitorTrigger"] + " " + rows[0]["modifyValue"]);
            // The plan for an unchanged table still carries the entry's comment text.
            Assert.Contains("<Text>start button</Text>", (string)Ok("set-watch-table", "--name", "WT_Motor", "--no-backup")["xml"]);
            // The Diag/Sub folder path is created as the table is made.
            Ok("set-watch-table", "--name", "WT_New", "--folder", "Diag/Sub", "--entry", "Start", "--apply", "--no-backup");
            Assert.Equal("Diag/Sub", (string)Ok("list-watch-tables", "--like", "new")["watchTables"][0]["folder"]);
            // A second call for the same name finds the table already in that folder.
            Assert.Contains("already exists in the folder 'Diag/Sub'", Error("set-watch-table", "--name", "WT_New"));
        }

        [Fact]
        public void DeleteWatchTable()
        {
            Portal();
            Ok("delete-watch-table", "--name", "WT_Motor", "--apply");
            // WT_Motor was the only watch table, so none remain.
            Assert.Equal(0, (int)Ok("list-watch-tables")["count"]);
            Assert.Contains("does not exist", Error("delete-watch-table", "--name", "WT_Motor"));
        }

        [Fact]
        public void ListForceTables()
        {
            Portal();
            var table = Ok("list-force-tables")["forceTables"].Single();
            // The force table sits in the Diag user folder, not at the top level.
            Assert.Equal("Diag", (string)table["folder"]);
            Assert.Equal("TRUE", (string)table["entries"][0]["forceValue"]);
        }

        [Fact]
        public void SetForceTableAmendsOnlyAnExistingTable()
        {
            Portal();
            // Amending FT_Diag reports one lost force value and leaves two entries.
            var done = Ok("set-force-table", "--name", "FT_Diag", "--folder", "Diag", "--entry", "Spare_Word:Hex", "--apply", "--no-backup");
            Assert.Equal(1, (int)done["forceValuesLost"]);
            Assert.Equal(2, (int)Ok("list-force-tables")["forceTables"][0]["entryCount"]);
            Assert.Contains("already exists in folder 'Diag'", Error("set-force-table", "--name", "FT_Diag"));
            // Openness cannot create force tables, so only existing ones can be amended.
            Assert.Contains("does not exist and Openness does not create one", Error("set-force-table", "--name", "FT_New", "--apply"));
        }

        // ------------------------------------------------------------------ the rules underneath

        static PlcSoftware Load(string file)
        {
            // Opens the saved PLC file and walks to the software of the first device item of the
            // first device in the first project.
            var portal = StandinState.Load(file);
            return (PlcSoftware)portal.Projects.First().Devices.First().DeviceItems.First().GetService<SoftwareContainer>().Software;
        }

        static XElement Member(XDocument doc, string name)
        {
            // Matches on the local name only, so members in any namespace are found; returns null
            // if none exists.
            return doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Member" && (string)e.Attribute("Name") == name);
        }

        [Fact]
        public void EditBlockProvesEveryStepAndImportsOnlyWithApply()
        {
            // Ops is called directly on software loaded from the file, not through the command
            // line.
            var plc = Load(Portal());
            var block = Ops.RequireBlock(plc, "FB_Motor");
            var ran = new List<string>();
            // Apply adds X next to Start in the Input section, and Proof checks that X is present
            // in the edited document.
            var step = new Ops.BlockEditStep
            {
                Label = "the parameter 'X'",
                Apply = doc => { ran.Add("x"); var input = Member(doc, "Start").Parent; input.Add(new XElement(input.Name.Namespace + "Member", new XAttribute("Name", "X"), new XAttribute("Datatype", "Int"))); },
                Proof = doc => Member(doc, "X") != null
            };
            // With the apply flag false, the step runs once and the edited file contains X, but
            // the block in the project is not changed.
            var dry = Ops.EditBlock(plc, block, "t_", Cli.Dir(), false, new List<Ops.BlockEditStep> { step });
            Assert.Single(ran);
            Assert.NotNull(Member(XDocument.Load((string)dry["edited"]), "X"));
            string now = Path.Combine(Cli.Dir(), "now.xml");
            block.Export(new FileInfo(now), ExportOptions.None);
            // A fresh export of the block shows X was never imported.
            Assert.Null(Member(XDocument.Load(now), "X"));
            // A step whose proof always fails must stop the edit even after a good step.
            var bad = new Ops.BlockEditStep { Label = "the lie", Apply = doc => { }, Proof = doc => false };
            // The failure throws before anything is imported.
            var ex = Assert.Throws<InvalidOperationException>(() => Ops.EditBlock(plc, block, "t_", Cli.Dir(), true, new List<Ops.BlockEditStep> { step, bad }));
            Assert.Contains("The edit of the lie does not show", ex.Message);
            // With the flag true, the edit is imported and the result names the file that was
            // imported.
            var done = Ops.EditBlock(plc, block, "t_", Cli.Dir(), true, new List<Ops.BlockEditStep> { step });
            Assert.NotNull(Member(XDocument.Load((string)done["imported"]), "X"));
            // The block is looked up again after import, and it must still sit in the Motors
            // folder.
            Assert.Equal("Motors", ((PlcBlockUserGroup)Ops.RequireBlock(plc, "FB_Motor").Parent).Name);
        }

        [Fact]
        public void FolderResolutionFindsMakesOrMisses()
        {
            var plc = Load(Portal());
            // With no path, the root block group is returned.
            Assert.Same(plc.BlockGroup, Ops.ResolveFolder(plc, null, false));
            // A missing folder gives null unless creation is asked for, and the next call creates
            // it.
            Assert.Null(Ops.ResolveFolder(plc, "Motors/Sub", false));
            var made = Ops.ResolveFolder(plc, "Motors/Sub", true);
            Assert.Equal("Sub", made.Name);
            Assert.Same(made, Ops.ResolveFolder(plc, "Motors/Sub", false));
            // A block path is a folder path followed by the block name; the same name under
            // another folder is not found.
            Assert.Equal("FC_Scale", Ops.FindBlock(plc, "Motors/FC_Scale").Name);
            Assert.Null(Ops.FindBlock(plc, "Other/FC_Scale"));
            // Filtering on "motor" inside Motors keeps only FB_Motor and FB_Motor_DB, which drops
            // FC_Scale and DB_Line.
            var rows = ((List<object>)Inventory.Blocks(plc, "motor", "Motors", false, false)).Cast<Dictionary<string, object>>().Select(r => (string)r["name"]);
            Assert.Equal(new[] { "FB_Motor", "FB_Motor_DB" }, rows);
        }

        [Fact]
        public void SclSourceBecomesInterfaceAndOneNetworkPerStatement()
        {
            Portal();
            var dry = Ok("import-scl", "--file", Bom(Cli.Dir(), "pump.scl", PumpScl));
            var doc = XDocument.Parse((string)dry["xml"]);
            // VAR members go to Static and constants keep their value, for example MAX with 10.
            Assert.Equal("TON", (string)Member(doc, "t1").Attribute("Datatype"));
            Assert.Equal("Static", (string)Member(doc, "n").Parent.Attribute("Name"));
            Assert.Equal("10", Member(doc, "MAX").Value);
            var units = doc.Descendants("SW.Blocks.CompileUnit").ToList();
            Assert.Equal(4, units.Count);
            // The region name and the comment above the IF are joined with a newline as the first
            // network's title text.
            Assert.Equal("Control\ncount the starts", units[0].Descendants("Text").Single().Value);
            // A comment between call arguments leaves the next one a named parameter.
            Assert.Equal(new[] { "IN", "PT" }, units[1].Descendants().Where(e => e.Name.LocalName == "Parameter").Select(e => (string)e.Attribute("Name")));
            // The third network reads the timer's Q output as a member component.
            Assert.Contains(units[2].Descendants(), e => e.Name.LocalName == "Component" && (string)e.Attribute("Name") == "Q");
            var call = units[3].Descendants().Single(e => e.Name.LocalName == "CallInfo");
            Assert.Equal("FC FC_Scale", call.Attribute("BlockType").Value + " " + call.Attribute("Name").Value);
            // An FC call carries no instance.
            Assert.DoesNotContain(call.Elements(), e => e.Name.LocalName == "Instance");
            // A global instance DB is called as its FB.
            string db = Bom(Cli.Dir(), "d.scl", "FUNCTION_BLOCK \"D\"\nBEGIN\n\"FB_Motor_DB\"();\nEND_FUNCTION_BLOCK\n");
            // Calling the global instance DB FB_Motor_DB becomes a call of FB FB_Motor with that
            // DB as its instance.
            call = XDocument.Parse((string)Ok("import-scl", "--file", db)["xml"]).Descendants().Single(e => e.Name.LocalName == "CallInfo");
            Assert.Equal("FB FB_Motor FB_Motor_DB", call.Attribute("BlockType").Value + " " + call.Attribute("Name").Value + " " + call.Descendants().First(e => e.Name.LocalName == "Component").Attribute("Name").Value);
            // The return type of an FC stops before a trailing comment; errors name the line.
            string fc = Bom(Cli.Dir(), "f.scl", "FUNCTION \"F\" : Int // speed\nBEGIN\n#F := 1;\nEND_FUNCTION\n");
            var ret = XDocument.Parse((string)Ok("import-scl", "--file", fc)["xml"]);
            // The return type stops before the "// speed" comment, and assigning to #F writes
            // Ret_Val.
            Assert.Equal("Int", (string)Member(ret, "Ret_Val").Attribute("Datatype"));
            Assert.Equal("Ret_Val", (string)ret.Descendants().First(e => e.Name.LocalName == "Component").Attribute("Name"));
            string bad = Bom(Cli.Dir(), "b.scl", "FUNCTION_BLOCK \"B\"\nVAR_INPUT a : Int END_VAR\nBEGIN\nEND_FUNCTION_BLOCK\n");
            Assert.Equal("Line 2: Missing ';' after 'Int'.", Error("import-scl", "--file", bad));
        }

        [Fact]
        public void WatchEntrySpecSplitsAtTheLastColonOutsideQuotes()
        {
            // The outer spaces are trimmed, the colon inside the quotes is skipped, and "hex" is
            // normalised to "Hex".
            var e = WatchTables.ParseEntry(" \"A:B\".x:hex ");
            Assert.Equal("\"A:B\".x", e.Symbol);
            Assert.Equal("Hex", e.Format);
            // With no colon outside the quotes, there is no format.
            Assert.Null(WatchTables.ParseEntry("\"A:B\"").Format);
            // An empty symbol and an unknown format such as Decimal both throw.
            Assert.Throws<InvalidOperationException>(() => WatchTables.ParseEntry(":Hex"));
            Assert.Throws<InvalidOperationException>(() => WatchTables.ParseEntry("Tag:Decimal"));
            // An address entry is written as Address, not Symbol.
            var xml = WatchTables.BuildXml("T", new[] { e, WatchTables.ParseEntry("%M0.0") }, new[] { "en-US", "de-DE" }).ToString();
            Assert.Contains("<Address>%M0.0</Address>", xml);
            // Two entries times two languages give four text items.
            Assert.Equal(4, XDocument.Parse(xml).Descendants("MultilingualTextItem").Count());
        }

        [Fact]
        public void UnusedAnalysisReadsExportedXml()
        {
            XDocument Doc(string item) => XDocument.Parse("<Document>" + item + "</Document>");
            // Main calls FC_A and also reads a Memory Word by absolute address instead of by
            // symbol.
            var ob = Doc("<SW.Blocks.OB><AttributeList><Name>Main</Name></AttributeList><ObjectList><CallInfo Name=\"FC_A\"/>"
                + "<Access Scope=\"GlobalVariable\"><Address Area=\"Memory\" BitOffset=\"80\" Type=\"Word\"/></Access></ObjectList></SW.Blocks.OB>");
            // FC_A reads the tag Used and the member A of cfg through M_DB.
            var fc = Doc("<SW.Blocks.FC><AttributeList><Name>FC_A</Name></AttributeList><ObjectList>" + Global("Used") + Global("M_DB", "cfg", "A") + "</ObjectList></SW.Blocks.FC>");
            // A UDT member of an FB, read through the FB's instance DB.
            var fb = Doc("<SW.Blocks.FB><AttributeList><Name>FB_M</Name><Interface><Sections><Section Name=\"Static\"><Member Name=\"cfg\" Datatype=\"&quot;UDT_Cfg&quot;\"/></Section></Sections></Interface></AttributeList></SW.Blocks.FB>");
            // M_DB is the instance DB of FB_M, which ties the M_DB.cfg.A access to the UDT's
            // members.
            var idb = Doc("<SW.Blocks.InstanceDB><AttributeList><Name>M_DB</Name><InstanceOfName>FB_M</InstanceOfName></AttributeList></SW.Blocks.InstanceDB>");
            var udt = Doc("<SW.Types.PlcStruct><AttributeList><Name>UDT_Cfg</Name><Interface><Sections><Section Name=\"None\"><Member Name=\"A\" Datatype=\"Int\"/><Member Name=\"B\" Datatype=\"Int\"/></Section></Sections></Interface></AttributeList></SW.Types.PlcStruct>");
            var lonely = Doc("<SW.Blocks.FC><AttributeList><Name>FC_B</Name></AttributeList></SW.Blocks.FC>");
            var tags = Doc("<SW.Tags.PlcTagTable><AttributeList><Name>T</Name></AttributeList><ObjectList>"
                + string.Concat(new[] { "Used:%I0.0", "Word:%MW10", "Idle:%Q1.0" }.Select(t => "<SW.Tags.PlcTag><AttributeList><Name>" + t.Split(':')[0] + "</Name><LogicalAddress>" + t.Split(':')[1] + "</LogicalAddress></AttributeList></SW.Tags.PlcTag>"))
                + "</ObjectList></SW.Tags.PlcTagTable>");
            // Each document is paired with its folder name; the tag table and the UDT are passed
            // together with the blocks.
            var report = Unused.Analyze(new[] { ("", ob), ("Lib", fc), ("Lib", lonely), ("", tags), ("", fb), ("", idb), ("", udt) });
            var unreachable = (List<object>)report["unreachableBlocks"];
            // FB_M is only reached through its instance DB and never called, and FC_B has no
            // callers, so both are unreachable.
            Assert.Equal(new object[] { "FB_M", "FC_B" }, unreachable.Select(u => ((Dictionary<string, object>)u)["name"]));
            // Only A of UDT_Cfg is read, so B is unused.
            Assert.Equal(new[] { "B" }, (List<string>)((Dictionary<string, object>)((List<object>)report["unusedMembers"]).Single())["members"]);
            // Idle is never used, while Used is read by symbol.
            Assert.Equal(new[] { "Idle" }, (List<string>)((Dictionary<string, object>)((List<object>)report["unusedTags"]).Single())["tags"]);
            // Word is not reported unused, because the absolute Memory access may reach it; it is
            // listed as unproven instead.
            Assert.Equal("Word", ((Dictionary<string, object>)((List<object>)report["unproven"]).Single())["tag"]);
        }

        [Fact]
        public void MemberSpecsAndDatatypes()
        {
            // Known type names get their canonical case, and other names are quoted as user types,
            // including inside arrays.
            Assert.Equal("Real", DbMember.Datatype("real"));
            Assert.Equal("String[20]", DbMember.Datatype("string[20]"));
            Assert.Equal("TON", DbMember.Datatype("ton"));
            Assert.Equal("\"UDT_Motor\"", DbMember.Datatype("UDT_Motor"));
            Assert.Equal("Array[0..3] of \"UDT_Motor\"", DbMember.Datatype("Array[0..3] of UDT_Motor"));
            var a = new DbMember.MemberSpec { Path = "Static.Cfg", Name = "Speed" };
            var b = new DbMember.MemberSpec { Path = "Static", Name = "Cfg" };
            // Order puts a parent member before its children.
            Assert.Equal(new[] { b, a }, DbMember.Order(new[] { a, b }));
            Portal();
            // A nested path is refused for FB parameters.
            Assert.Contains("top-level parameters only", Error("add-fb-param", "--name", "FB_Motor", "--param", "Static.Cfg.Speed:Real"));
            Assert.Equal(3, LadConverter.LineOf("a\nb\nc", 5));
            // The instance type and the member name together give the type of a member of a
            // standard timer or counter; a quoted user FB gives null.
            Assert.Equal("LTime", LadConverter.IecMemberType("TON_LTIME", "et"));
            Assert.Equal("DInt", LadConverter.IecMemberType("CTU_DINT", "CV"));
            Assert.Null(LadConverter.IecMemberType("\"Motor\"", "Q"));
        }

        [Fact]
        public void PlcCompileSettingsReadsAndSwitches()
        {
            // This test uses its own PLC, with both compile settings off.
            Cli.Portal("<Devices>" + Cli.Plc("PLC_1", "<Services><PlcSimulationSettingsProvider IsSimulationDuringBlockCompilationEnabled=\"false\"/>"
                + "<VirtualPlcSettingsProvider IsVirtualPlcDuringBlockCompilationEnabled=\"false\"/></Services>") + "</Devices>");
            Assert.False((bool)Ok("plc-compile-settings")["simulationEnabled"]);
            // Without --apply the result reports the previous value and changes nothing.
            Assert.False((bool)Ok("plc-compile-settings", "--simulation", "on")["simulationPrevious"]);
            Ok("plc-compile-settings", "--simulation", "on", "--apply");
            var now = Ok("plc-compile-settings");
            Assert.True((bool)now["simulationEnabled"]);
            // Switching simulation leaves the virtual PLC setting untouched.
            Assert.False((bool)now["virtualPlcEnabled"]);
        }
    }
}
