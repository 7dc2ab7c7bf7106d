/*
 * Runs the command-line verbs end to end through Cli.Run and checks the exit code and answer each
 * returns, while a few tests call Licenses, KnowledgeBase, Select and NetLayout directly. Tests
 * build their setting through Cli.Portal, Cli.Dir and the TIA_STANDIN and TIA_FORMAT environment
 * variables, so they share process-wide state; the shared portal collection keeps xUnit from
 * running them side by side. Exit code 0 is success, 1 a failure or refusal at run time, and 2 a
 * refusal before the verb acts, such as a bad option or a missing study receipt. Plf and Record
 * build a PEData.plf byte by byte, so the net-layout tests read and patch a file whose layout they
 * control.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Tia.Core;
using Xunit;

namespace Tia.Tests
{
    // The start and the portal-free and device-group verbs.
    [Collection("portal")]
    public class StartTests
    {
        [Fact]
        public void HelpListsEveryVerbAndVersionShowsTheBuild()
        {
            var help = Cli.Run("--help");
            Assert.Equal(0, help.Code);
            Assert.Contains("tia add-device-group --name PARENT/CHILD [--apply]", help.Text);
            // -v answers with a dictionary rather than plain text, so its fields are read like any
            // other verb's answer.
            var v = Cli.Run("-v");
            Assert.Equal(21, (int)v.Answer["openness"]);
            Assert.Contains("TELECONTROL", v.Answer["features"].Select(f => (string)f));
        }

        [Fact]
        public void UnknownVerbGetsTheHint()
        {
            // A verb typed with capitals gets exit 2 and a hint naming its lowercase form, while a
            // misspelling gets a closest-match suggestion instead.
            var cased = Cli.Run("List-Device-Groups");
            Assert.Equal(2, cased.Code);
            Assert.EndsWith("Verbs are lowercase: list-device-groups.", (string)cased.Answer["error"]);
            Assert.Contains("Did you mean list-device-groups", (string)Cli.Run("lst-device-groups").Answer["error"]);
        }

        [Fact]
        public void EnvListsTheRunningPortalWithoutAttaching()
        {
            // With TIA_STANDIN at a file that doesn't exist, env sees no portal and reports that
            // as a note, not as an error.
            Environment.SetEnvironmentVariable("TIA_STANDIN", Path.Combine(Cli.Dir(), "none.xml"));
            Assert.StartsWith("No TIA Portal running", (string)Cli.Run("env").Answer["note"]);
            // After Cli.Portal, env sees exactly one portal, and the pid and project below are
            // what that setup reports.
            Cli.Portal("");
            var env = Cli.Run("env").Answer;
            Assert.Equal(1, (int)env["count"]);
            Assert.Equal(4242, (int)env["portals"][0]["pid"]);
            Assert.Equal("P.ap21", (string)env["portals"][0]["project"]);
        }

        [Fact]
        public void DeleteProjectRemovesOnlyDisposableProjects()
        {
            // Only directories named ZZ_TESTE_* count as disposable, and a sibling with the
            // .backup suffix goes with the project.
            string root = Cli.Dir(), dir = Path.Combine(root, "ZZ_TESTE_a");
            Directory.CreateDirectory(dir);
            Directory.CreateDirectory(dir + ".backup");
            // Without --apply the verb only lists what it would remove, here the project and its
            // backup, and the directory is still there.
            var dry = Cli.Run("delete-project", "--dir", dir);
            Assert.Equal(2, dry.Answer["remove"].Count());
            Assert.True(Directory.Exists(dir));
            Assert.True((bool)Cli.Run("delete-project", "--dir", dir, "--apply").Answer["deleted"]);
            Assert.False(Directory.Exists(dir) || Directory.Exists(dir + ".backup"));
            Directory.CreateDirectory(Path.Combine(root, "Plant"));
            // Plant doesn't match ZZ_TESTE_*, so even with --apply the verb refuses with exit 1.
            var refused = Cli.Run("delete-project", "--dir", Path.Combine(root, "Plant"), "--apply");
            Assert.Equal(1, refused.Code);
            Assert.Contains("removes only disposable ZZ_TESTE_*", (string)refused.Answer["error"]);
        }

        // A PEData.plf in the record format NetLayout reads: a DeviceData record naming the device,
        // and a ViewData record pointing at it with the "x&y" text.
        static byte[] Plf(string device, string xy, ulong sid = 7)
        {
            // The header and x&y texts take one byte per character through latin1, the device name
            // is UTF-8, and each string follows a length byte of its character count plus one, so
            // "PLC_1" gets 6.
            var latin1 = Encoding.GetEncoding(28591);
            var data = new List<byte>();
            data.AddRange(latin1.GetBytes(".Device!" + new string('.', 32)));
            data.Add((byte)(device.Length + 1));
            data.AddRange(Encoding.UTF8.GetBytes(device));
            // The ViewData body opens with the NetLayout.ParentDevice bytes and then the 8-byte
            // sid in machine byte order, which ties this view to the DeviceData record built with
            // the same sid.
            var view = new List<byte>(NetLayout.ParentDevice);
            view.AddRange(BitConverter.GetBytes(sid));
            // For "120&40" the length byte is 7, followed by the six text bytes and then four zero
            // bytes that end the body.
            view.Add((byte)(xy.Length + 1));
            view.AddRange(latin1.GetBytes(xy));
            view.AddRange(new byte[4]);
            // The DeviceData record carries sid, 7 by default, and the ViewData record the fixed
            // sid 99; the device record comes first in the file.
            return Record(NetLayout.DeviceData, sid, data).Concat(Record(NetLayout.ViewData, 99, view)).ToArray();
        }

        static byte[] Record(uint lid, ulong sid, List<byte> body)
        {
            // The record is a 16-byte header (a 4-byte length counting header and body but not the
            // hash, the 4-byte lid, the 8-byte sid), then the body, then a SHA-256. A 10-byte body
            // gives a length field of 26 and a record of 58 bytes.
            var r = new List<byte>();
            r.AddRange(BitConverter.GetBytes((uint)(16 + body.Count)));
            r.AddRange(BitConverter.GetBytes(lid));
            r.AddRange(BitConverter.GetBytes(sid));
            r.AddRange(body);
            // The hash is taken over the bytes gathered so far, so it covers header and body but
            // not itself.
            using (var sha = SHA256.Create()) r.AddRange(sha.ComputeHash(r.ToArray()));
            return r.ToArray();
        }

        [Fact]
        public void NetLayoutReadsAndPatchesPositions()
        {
            string dir = Cli.Dir();
            Directory.CreateDirectory(Path.Combine(dir, "System"));
            File.WriteAllBytes(Path.Combine(dir, "System", "PEData.plf"), Plf("PLC_1", "120&40"));
            // TIA_STANDIN at a missing file means no portal holds this project, so the write below
            // isn't blocked on that ground.
            Environment.SetEnvironmentVariable("TIA_STANDIN", Path.Combine(dir, "no-portal.xml"));
            Assert.Equal(120, (int)Cli.Run("net-layout", "--dir", dir).Answer["PLC_1"]["x"]);
            string set = Path.Combine(dir, "set.json");
            File.WriteAllText(set, "{\"PLC_1\": [95, 7], \"Nope\": [1, 1]}");
            // --apply with --no-backup writes in place, and a name absent from the file comes back
            // under missing without stopping the other positions from being written.
            var patched = Cli.Run("net-layout", "--dir", dir, "--set", set, "--apply", "--no-backup").Answer;
            Assert.True((bool)patched["applied"]);
            Assert.Equal("Nope", (string)patched["missing"][0]);
            // Reading the file again shows the patched record still parses, with both x and y
            // rewritten.
            var now = Cli.Run("net-layout", "--dir", dir).Answer["PLC_1"];
            Assert.Equal(95, (int)now["x"]);
            Assert.Equal(7, (int)now["y"]);
            // Too long for the room the record has: refused, nothing written.
            File.WriteAllText(set, "{\"PLC_1\": [1234567890, 7]}");
            // Exit 1, and x still reading 95 afterwards, shows the refusal came before any byte
            // was written.
            var refused = Cli.Run("net-layout", "--dir", dir, "--set", set, "--apply");
            Assert.Equal(1, refused.Code);
            Assert.Equal(95, (int)Cli.Run("net-layout", "--dir", dir).Answer["PLC_1"]["x"]);
        }

        [Fact]
        public void NetLayoutRefusesWhileAPortalHasTheProjectOpen()
        {
            string portal = Cli.Portal("");
            // P sits beside the path Cli.Portal returns, which makes it the project the running
            // portal has open, so the refusal names that portal's pid.
            string dir = Path.Combine(Path.GetDirectoryName(portal), "P");
            Directory.CreateDirectory(Path.Combine(dir, "System"));
            File.WriteAllBytes(Path.Combine(dir, "System", "PEData.plf"), Plf("PLC_1", "120&40"));
            string set = Path.Combine(dir, "set.json");
            File.WriteAllText(set, "{\"PLC_1\": [1, 2]}");
            var refused = Cli.Run("net-layout", "--dir", dir, "--set", set, "--apply");
            Assert.Contains("Project open in a Portal (pid 4242)", (string)refused.Answer["error"]);
        }

        [Fact]
        public void LicensesAnswerWithoutTheAlmApi()
        {
            // With no licence API found, the verb fails with exit 1 and explains why.
            var answer = Cli.Run("licenses");
            Assert.Equal(1, answer.Code);
            Assert.StartsWith("ALM API not found", (string)answer.Answer["error"]);
        }

        [Fact]
        public void LicensesParseAnAlmAnswer()
        {
            string xml = "<search_result><source NAME=\"localhost\"/><licensekey><name>K1</name><displayname>STEP 7 Professional</displayname>"
                + "<productfamily>STEP 7</productfamily><type>1</type><validity>30</validity><validityact>0</validityact><timeunit>1</timeunit><statephy>2</statephy></licensekey>"
                + "<licensekey><name>K2</name><displayname>WinCC</displayname><type>2097154</type><validity>-1</validity><statephy>2</statephy></licensekey></search_result>";
            // A null filter lists every key in products, and problems holds only K1, whose
            // validity of 30 with validityact 0 reads as expired with no days left.
            var all = Licenses.Parse(xml, null, false);
            Assert.Equal(new[] { "STEP 7 Professional", "WinCC" }, (List<string>)all["products"]);
            Assert.Equal("expired (30-day key, 0 days left)", ((List<Dictionary<string, object>>)all["problems"]).Single()["problem"]);
            // The filter "wincc" matches the displayname "WinCC", so matching ignores case and
            // leaves K2 as the only key.
            var like = Licenses.Parse(xml, "wincc", false);
            var key = ((List<Dictionary<string, object>>)like["keys"]).Single();
            Assert.Equal("power-pack floating", key["kind"]);
            Assert.Equal("unlimited", key["validity"]);
        }

        [Fact]
        public void KnowledgeBaseHeaderIsClearAndReadNeedsTheLicence()
        {
            // Seal keeps the header readable beside the sealed text, so kb header succeeds without
            // any key, while kb read needs a tia.lic and fails with LicenseException.
            byte[] key = KnowledgeBase.NewKey();
            string file = Path.Combine(Cli.Dir(), "a.tkb");
            File.WriteAllText(file, KnowledgeBase.Seal(key, "secret text", "ACME line 4"));
            Assert.Equal("ACME line 4", (string)Cli.Run("kb", "header", "--file", file).Answer["header"]);
            var read = Cli.Run("kb", "read", "--file", file);
            Assert.Equal(1, read.Code);
            Assert.Equal("LicenseException", (string)read.Answer["type"]);
            Assert.StartsWith("license: no tia.lic", (string)read.Answer["error"]);
        }

        [Fact]
        public void KnowledgeBaseOpensOnlyWithItsKey()
        {
            byte[] key = KnowledgeBase.NewKey();
            string sealedText = KnowledgeBase.Seal(key, "text", "h");
            Assert.Equal("text", KnowledgeBase.Open(key, sealedText));
            // Opening with a different fresh key throws LicenseException, and Wrap then Unwrap
            // with the same m1 argument gives back the original key bytes.
            Assert.Throws<LicenseException>(() => KnowledgeBase.Open(KnowledgeBase.NewKey(), sealedText));
            Assert.Equal(key, KnowledgeBase.Unwrap(KnowledgeBase.Wrap(key, "m1"), "m1"));
        }

        [Fact]
        public void CheckRequirementsFindsConflicts()
        {
            string file = Path.Combine(Cli.Dir(), "REQUIREMENTS.json");
            // Pump P1 is in group G and state clr watches CLR_M; interlock I1 stops G while P1 is
            // on, yet action A1 turns P1 on in clr, so the two contradict.
            File.WriteAllText(file, "{\"area\":\"A\",\"equipment\":{\"P1\":{\"kind\":\"pump\",\"group\":\"G\"}},"
                + "\"states\":{\"clr\":{\"when\":\"CLR_M for 1 s\"}},"
                + "\"interlocks\":[{\"id\":\"I1\",\"stop\":\"G\",\"when\":\"P1 on\"}],"
                + "\"actions\":[{\"id\":\"A1\",\"on\":\"clr\",\"set\":{\"P1\":\"on\"}}]}");
            var answer = Cli.Run("check-requirements", "--file", file).Answer;
            // Tags named in state conditions are gathered, which puts CLR_M first in tags.
            Assert.Equal("CLR_M", (string)answer["tags"][0]);
            Assert.StartsWith("A1 sets P1 on; I1 (modes all) stops G when P1 on.", (string)answer["conflicts"][0]);
            // An action whose on names an undeclared state is rejected with a message naming that
            // action, and malformed JSON gets the same Requirements file prefix.
            File.WriteAllText(file, "{\"actions\":[{\"id\":\"A1\",\"on\":\"x\"}]}");
            Assert.StartsWith("Requirements file: action A1: `on` 'x' is not in `states`", (string)Cli.Run("check-requirements", "--file", file).Answer["error"]);
            File.WriteAllText(file, "{not json");
            Assert.StartsWith("Requirements file: ", (string)Cli.Run("check-requirements", "--file", file).Answer["error"]);
        }

        [Fact]
        public void DeviceGroupsAddedInOneRunAreListedByTheNext()
        {
            // PLC_1 sits at the root outside any group, and Line1 holds HMI_1.
            Cli.Portal("<Devices>" + Cli.Plc("PLC_1") + "</Devices><DeviceGroups><DeviceUserGroup Name=\"Line1\"><Devices><Device Name=\"HMI_1\"/></Devices></DeviceUserGroup></DeviceGroups>");
            // A dry run creates nothing, so the list still shows Line1 alone.
            var dry = Cli.Run("add-device-group", "--name", "Line2/Cell");
            Assert.False((bool)dry.Answer["applied"]);
            Assert.Single(Cli.Run("list-device-groups").Answer["groups"]);
            // Adding Line2/Cell creates the missing parent Line2 as well, and paths are listed
            // parent before child.
            Cli.Run("add-device-group", "--name", "Line2/Cell", "--apply");
            var list = Cli.Run("list-device-groups").Answer;
            Assert.Equal(new[] { "Line1", "Line2", "Line2/Cell" }, list["groups"].Select(g => (string)g["path"]));
            Assert.Equal("PLC_1", (string)list["root"][0]);
            // Line2 holds Cell, so deleting it needs --force, which removes the whole subtree and
            // leaves only Line1.
            var notEmpty = Cli.Run("delete-device-group", "--name", "Line2", "--apply");
            Assert.Contains("is not empty", (string)notEmpty.Answer["error"]);
            Cli.Run("delete-device-group", "--name", "Line2", "--force", "--apply");
            Assert.Single(Cli.Run("list-device-groups").Answer["groups"]);
            Assert.Equal("Device group 'Nope' not found — list-device-groups shows the tree.", (string)Cli.Run("delete-device-group", "--name", "Nope").Answer["error"]);
        }

        [Fact]
        public void VerbsThatAttachNeedARunningPortal()
        {
            // Verbs that must attach fail with exit 1 when no portal is running.
            Environment.SetEnvironmentVariable("TIA_STANDIN", Path.Combine(Cli.Dir(), "none.xml"));
            var answer = Cli.Run("list-device-groups");
            Assert.Equal(1, answer.Code);
            Assert.StartsWith("No TIA Portal is running", (string)answer.Answer["error"]);
        }

        [Fact]
        public void OptionValuesAndRequiredOptionsAreChecked()
        {
            // Option values are checked against a fixed set before the verb runs, which gives exit
            // 2.
            var format = Cli.Run("env", "--format", "v3");
            Assert.Equal(2, format.Code);
            Assert.Equal("--format wants one of: v1, v2 (got 'v3').", (string)format.Answer["error"]);
            // A refusal at the option check still answers in the --format asked for.
            Environment.SetEnvironmentVariable("TIA_FORMAT", "v2");
            // TIA_FORMAT asks for v2 but --format v1 wins, so the refusal for the missing --name
            // comes in the v1 shape, which has no verb field.
            try { Assert.Null(Cli.Run("add-device-group", "--format", "v1").Answer["verb"]); }
            finally { Environment.SetEnvironmentVariable("TIA_FORMAT", null); }
            var missing = Cli.Run("add-device-group");
            Assert.Equal(2, missing.Code);
            Assert.StartsWith("--name is required", (string)missing.Answer["error"]);
            Assert.StartsWith("'stray' is not an option", (string)Cli.Run("env", "stray").Answer["error"]);
        }

        [Fact]
        public void AnswersComeInTheEnvelopeTheFormatNames()
        {
            Cli.Portal("<DeviceGroups><DeviceUserGroup Name=\"Line1\"/></DeviceGroups>");
            // The v2 envelope puts the verb's own answer under data beside verb, ok and action,
            // and without --apply the action reads would create.
            var v2 = Cli.Run("add-device-group", "--name", "L2", "--format", "v2").Answer;
            Assert.Equal("add-device-group", (string)v2["verb"]);
            Assert.True((bool)v2["ok"]);
            Assert.Equal("would create", (string)v2["action"]);
            Assert.Equal("L2", (string)v2["data"]["group"]);
            Environment.SetEnvironmentVariable("TIA_FORMAT", "v2");
            try { Assert.NotNull(Cli.Run("list-device-groups").Answer["data"]); }
            finally { Environment.SetEnvironmentVariable("TIA_FORMAT", null); }
            // A v2 failure sets ok false and adds the exception type name and the exit code.
            var failed = Cli.Run("delete-device-group", "--name", "Nope", "--format", "v2").Answer;
            Assert.False((bool)failed["ok"]);
            Assert.Equal("InvalidOperationException", (string)failed["type"]);
            Assert.Equal(1, (int)failed["exitCode"]);
        }

        [Fact]
        public void SelectAndOutShapeTheAnswer()
        {
            Cli.Portal("<DeviceGroups><DeviceUserGroup Name=\"Line1\"/></DeviceGroups>");
            // --select keeps only the named paths: groups[].name takes name from each group, count
            // is dropped, and a path that matches nothing is listed in selectMissing.
            var selected = Cli.Run("list-device-groups", "--select", "groups[].name,nothing").Answer;
            Assert.Equal("Line1", (string)selected["groups"][0]["name"]);
            Assert.Null(selected["count"]);
            Assert.Equal("nothing", (string)selected["selectMissing"][0]);
            // A scalar answer that a path misses gives the warnings.
            Assert.Equal(new[] { "a" }, (List<string>)((Dictionary<string, object>)Select.Project(null, "a"))["selectMissing"]);
            string file = Path.Combine(Cli.Dir(), "groups.json");
            // --out writes the full answer to the file and answers with the path and a head
            // preview starting "  = ".
            var written = Cli.Run("list-device-groups", "--out", file).Answer;
            Assert.Equal(file, (string)written["file"]);
            Assert.StartsWith("  = {\"count\":1", (string)written["head"]);
            Assert.Contains("\"Line1\"", File.ReadAllText(file));
            // A malformed --select is refused before the verb writes anything.
            Assert.Equal(2, Cli.Run("add-device-group", "--name", "Sel", "--apply", "--select", "a..b").Code);
            Assert.Equal(1, (int)Cli.Ok("list-device-groups")["count"]);
        }

        [Fact]
        public void AGatedWriteNeedsAFreshStudyReceiptOrLeavesAnAuditLine()
        {
            // A single HMI device whose software HMI_RT is where create-unified-screen writes.
            Cli.Portal("<Devices><Device Name=\"HMI_1\"><DeviceItems><DeviceItem Name=\"HMI_RT\"><Services><SoftwareContainer><Software><HmiSoftware Name=\"HMI_RT\"/>"
                + "</Software></SoftwareContainer></Services></DeviceItem></DeviceItems></Device></Devices>");
            string here = Directory.GetCurrentDirectory(), dir = Cli.Dir();
            // The receipt and log are found under workspace in the current directory, so the test
            // works in a fresh directory and restores the old one in finally.
            Directory.SetCurrentDirectory(dir);
            try
            {
                // With no receipt, --apply is refused with exit 2, while the plain dry run still
                // succeeds.
                var refused = Cli.Run("create-unified-screen", "--screen", "S1", "--apply");
                Assert.Equal(2, refused.Code);
                Assert.StartsWith("'create-unified-screen --apply' writes a WinCC Unified screen", (string)refused.Answer["error"]);
                Assert.Equal(0, Cli.Run("create-unified-screen", "--screen", "S1").Code);
                // --no-study lets the write through but appends the command to
                // workspace/study-log.txt.
                Assert.Equal(0, Cli.Run("create-unified-screen", "--screen", "S1", "--apply", "--no-study").Code);
                Assert.Contains("--no-study: tia create-unified-screen --screen S1", File.ReadAllText(Path.Combine("workspace", "study-log.txt")));
                File.WriteAllText(Path.Combine("workspace", "study-receipt.txt"), "studied");
                Assert.Equal(0, Cli.Run("create-unified-screen", "--screen", "S2", "--apply").Code);
                // A receipt last written nine hours ago is too old, so --apply is refused again.
                File.SetLastWriteTime(Path.Combine("workspace", "study-receipt.txt"), DateTime.Now.AddHours(-9));
                Assert.Equal(2, Cli.Run("create-unified-screen", "--screen", "S3", "--apply").Code);
            }
            finally { Directory.SetCurrentDirectory(here); }
        }
    }
}
