/*
 * Exercises the online, download, upload, comparison, simulation-memory and OPC UA verbs. Portal
 * builds a project in which PLC_1 has an online provider with a simulation PC interface (target
 * interfaces CPU common and CPU X2) and a physical one. The same accessible-device list sits under
 * both the station upload provider and the fingerprint provider. Sim and Space write their data
 * files and point process environment variables at them, so the verbs run later in the process
 * read those files. The tests cover the dry-run and apply split, the guards that keep writes on
 * simulated or loopback targets, and the answers given to connection prompts.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tia.Tests.Cli;

namespace Tia.Tests
{
    // The online and simulation verbs: a CPU whose connection configuration has a PLCSIM
    // access point and a physical one, PLCSIM Advanced instances in a folder, an OPC UA address space file.
    [Collection("portal")]
    public class OnlineTests
    {
        // PLC_1 with an online provider (PLCSIM and a physical interface) and a download provider; PLC_2 to compare with.
        static string Portal(string target = "OperatingState=\"Run\" Certificate=\"CN=PLC_1\"")
        {
            // One PN/IE mode with two PC interfaces. The first lists plc_sim on subnet PN/IE_1
            // with a MAC address and a Software fingerprint of 5A1F. The second lists plc_line2
            // with no subnet.
            const string accessible =
                "<ConfigurationMode Name=\"PN/IE\"><PcInterfaces>" +
                "<ConfigurationPcInterface Name=\"PLCSIM\" Number=\"1\"><Subnets><ConfigurationSubnet Name=\"PN/IE_1\" /></Subnets><AccessibleDevices>" +
                "<ConfigurationAccessibleDevice Name=\"plc_sim\" Address=\"127.0.0.11\" MACAddress=\"00-1C-06-00-00-01\" DeviceSeries=\"S7-1500\">" +
                "<FingerprintData><FingerprintDataItem FingerprintDataIdentifier=\"Software\" FingerprintDataValue=\"5A1F\" /></FingerprintData></ConfigurationAccessibleDevice></AccessibleDevices></ConfigurationPcInterface>" +
                "<ConfigurationPcInterface Name=\"Intel(R) Ethernet\" Number=\"2\"><AccessibleDevices><ConfigurationAccessibleDevice Name=\"plc_line2\" Address=\"127.0.0.17\" /></AccessibleDevices></ConfigurationPcInterface>" +
                "</PcInterfaces></ConfigurationMode>";
            // The provider starts Offline. The target argument is spliced into CPU common's
            // attributes, so tests can add a password and user types. Interface 1 offers CPU
            // common and CPU X2, and interface 2 offers one PROFINET target.
            string online =
                "<OnlineProvider State=\"Offline\"><Configuration><ConnectionConfiguration><Modes><ConfigurationMode Name=\"PN/IE\"><PcInterfaces>" +
                "<ConfigurationPcInterface Name=\"PLCSIM\" Number=\"1\"><TargetInterfaces><ConfigurationTargetInterface Name=\"CPU common\" " + target + " />" +
                "<ConfigurationTargetInterface Name=\"CPU X2\" /></TargetInterfaces></ConfigurationPcInterface>" +
                "<ConfigurationPcInterface Name=\"Intel(R) Ethernet\" Number=\"2\"><TargetInterfaces><ConfigurationTargetInterface Name=\"PLC_1.PROFINET interface_1\" /></TargetInterfaces></ConfigurationPcInterface>" +
                "</PcInterfaces></ConfigurationMode></Modes></ConnectionConfiguration></Configuration></OnlineProvider><DownloadProvider />";
            // The online and download providers are inserted just before the closing Services tag
            // of PLC_1's markup. PLC_1 has OB Main and FB Motor, and PLC_2 has OB Main and FC
            // Valve, so a comparison finds one block missing on each side.
            string plc1 = Cli.Plc("PLC_1", "<BlockGroup><PlcBlockSystemGroup Name=\"Program blocks\"><Blocks><OB Name=\"Main\" /><FB Name=\"Motor\" /></Blocks></PlcBlockSystemGroup></BlockGroup>")
                .Replace("</Services>", online + "</Services>");
            string plc2 = Cli.Plc("PLC_2", "<BlockGroup><PlcBlockSystemGroup Name=\"Program blocks\"><Blocks><OB Name=\"Main\" /><FC Name=\"Valve\" /></Blocks></PlcBlockSystemGroup></BlockGroup>");
            string file = Cli.Portal("<Services><StationUploadProvider><Configuration><ConnectionConfiguration><Modes>" + accessible +
                "</Modes></ConnectionConfiguration></Configuration></StationUploadProvider></Services><Devices>" + plc1 + plc2 + "</Devices>");
            // Cli.Portal returned the file path, so the saved project is reloaded to add a second
            // Services element at the top for the fingerprint provider.
            var doc = XDocument.Load(file);
            doc.Root.AddFirst(XElement.Parse("<Services><FingerprintDataProvider><Configuration><ConnectionConfiguration><Modes>" + accessible +
                "</Modes></ConnectionConfiguration></Configuration></FingerprintDataProvider></Services>"));
            doc.Save(file);
            // The path is returned, so upload tests can read the project file as it is saved after
            // the upload.
            return file;
        }

        /// <summary>
        /// The file name PLC_SIM.xml gives the instance its name. MarkerSize 64 is the byte limit
        /// that the range check reports, and ControllerIP plcsim-a is the host that ua-write
        /// accepts as a registered instance.
        /// </summary>
        static string Sim(string attributes = "OperatingState=\"Run\" ControllerIP=\"plcsim-a\" MarkerSize=\"64\"")
        {
            string dir = Cli.Dir();
            File.WriteAllText(Path.Combine(dir, "PLC_SIM.xml"), "<Instance SystemTime=\"2026-12-15T10:00:00.0000000Z\" " + attributes + " />");
            // The variable is set for the whole process, so each call replaces the folder left by
            // an earlier test.
            Environment.SetEnvironmentVariable("PLCSIM_STANDIN", dir);
            return dir;
        }

        /// <summary>
        /// The default endpoint is on loopback port 4840. The space holds user op with password pw,
        /// an Int16 Speed of 42 and a String Serial that is marked not writable.
        /// </summary>
        static string Space(string url = "opc.tcp://127.0.0.1:4840")
        {
            string file = Path.Combine(Cli.Dir(), "ua.xml");
            File.WriteAllText(file, "<AddressSpace EndpointUrl=\"" + url + "\" ServerName=\"PLC_1\" UserTokens=\"Anonymous UserName\"><User Name=\"op\" Password=\"pw\" />" +
                "<Node NodeId=\"ns=3;s=Data\" Name=\"Data\" Class=\"Object\">" +
                "<Node NodeId=\"ns=3;s=&quot;Data&quot;.Speed\" Name=\"Speed\" Class=\"Variable\" DataType=\"Int16\" Value=\"42\" />" +
                "<Node NodeId=\"ns=3;s=&quot;Data&quot;.Serial\" Name=\"Serial\" Class=\"Variable\" DataType=\"String\" Value=\"A\" Writable=\"false\" /></Node></AddressSpace>");
            Environment.SetEnvironmentVariable("OPCUA_STANDIN", file);
            return file;
        }

        // --- one per verb ---

        [Fact]
        public void ListOnlineTargetsMarksThePlcsimAccessPoint()
        {
            Portal();
            // The PC interfaces keep their configured order, with the simulation interface first.
            var pcs = Ok("list-online-targets", "--plc", "PLC_1")["modes"][0]["pcInterfaces"];
            Assert.True((bool)pcs[0]["isPlcsimAccessPoint"]);
            Assert.False((bool)pcs[1]["isPlcsimAccessPoint"]);
            Assert.Equal("CPU X2", (string)pcs[0]["targetInterfaces"][1]["name"]);
        }

        [Fact]
        public void GoOnlineThenOnlineStateShowsOnlineAndGoOfflineEndsIt()
        {
            Portal();
            Assert.Equal("Offline", (string)Ok("online-state", "--plc", "PLC_1")["state"]);
            var on = Ok("go-online", "--plc", "PLC_1", "--apply");
            // CPU common carries a certificate, so the TLS prompt is answered Trusted from the
            // preferred source.
            Assert.Equal("Trusted", (string)on["legitimation"][0]["answer"]);
            Assert.Equal("preferred", (string)on["legitimation"][0]["source"]);
            Assert.Equal("Online", (string)Ok("online-state", "--plc", "PLC_1")["state"]);
            // go-offline reports Offline itself, and the next online-state confirms it.
            Assert.Equal("Offline", (string)Ok("go-offline", "--plc", "PLC_1", "--apply")["state"]);
            Assert.Equal("Offline", (string)Ok("online-state", "--plc", "PLC_1")["state"]);
        }

        [Fact]
        public void DownloadListsWhatWasLoadedAndAnswersThePrompts()
        {
            Portal();
            // Without --apply, the download only notes a dry run.
            Assert.Contains("dry-run", (string)Ok("download", "--plc", "PLC_1")["note"]);
            var applied = Ok("download", "--plc", "PLC_1", "--options", "software", "--apply");
            // One message per block in program order, and the two prompts answered are stopping
            // and then restarting the modules.
            Assert.Equal(new[] { "Loaded OB 'Main'.", "Loaded FB 'Motor'." }, applied["download"]["messages"].Select(m => (string)m));
            Assert.Equal(new[] { "StopModules", "StartModules" }, applied["questions"].Select(q => (string)q["question"]));
        }

        [Fact]
        public void DownloadToAFolderWritesWhatACardWouldHold()
        {
            Portal();
            string dir = Path.Combine(Cli.Dir(), "card");
            Ok("download", "--plc", "PLC_1", "--to-dir", dir, "--apply");
            // With --to-dir, the download is written into PLC_1.download.txt in that folder.
            Assert.Contains("FB 'Motor'", File.ReadAllText(Path.Combine(dir, "PLC_1.download.txt")));
        }

        [Fact]
        public void UploadStationAddsTheStationToTheProject()
        {
            string file = Portal();
            Assert.Contains("dry-run", (string)Ok("upload-station", "--device", "plc_sim")["note"]);
            // The device is matched here by MAC address instead of by name.
            var up = Ok("upload-station", "--device", "00-1C-06-00-00-01", "--apply");
            Assert.Equal("plc_sim", (string)up["upload"]["station"]);
            // The new station takes its address from the subnet PN/IE_1 of the accessible device.
            Assert.Equal("created on subnet:PN/IE_1", (string)up["addressFrom"]);
            Assert.Contains("<Device Name=\"plc_sim\"", File.ReadAllText(file));
            // plc_line2 sits on an interface with no subnet, and the refusal is checked by a
            // fragment of its message.
            Assert.Contains("D8", Error("upload-station", "--device", "plc_line2", "--apply"));
        }

        [Fact]
        public void FingerprintStationReadsTheMatchedDevice()
        {
            Portal();
            var read = Ok("fingerprint-station", "--device", "plc_sim");
            Assert.Equal("5A1F", (string)read["fingerprints"][0]["value"]);
            Assert.StartsWith("No accessible device matching 'plc_9'", Error("fingerprint-station", "--device", "plc_9"));
            // An address that no accessible device lists gets a not-responding error instead of a
            // not-found one.
            Assert.Contains("partner is not responding", Error("fingerprint-station", "--device", "127.0.0.99"));
        }

        [Fact]
        public void CompareSoftwareAgainstAnotherPlcAndTheOnlineOne()
        {
            Portal();
            // The lower-case "plc_2" finds PLC_2. FB Motor is missing on the right and FC Valve on
            // the left, and OB Main matches.
            var other = Ok("compare-software", "--plc", "PLC_1", "--to", "plc_2")["byResult"];
            Assert.Equal(1, (int)other["RightMissing"]);
            Assert.Equal(1, (int)other["LeftMissing"]);
            Assert.StartsWith("No PLC software named 'PLC_3'", Error("compare-software", "--plc", "PLC_1", "--to", "PLC_3"));
            // Without --to the comparison is against the online PLC, which is refused while PLC_1
            // is offline.
            Assert.Contains("not Online", Error("compare-software", "--plc", "PLC_1"));
            Ok("download", "--plc", "PLC_1", "--apply");
            Ok("go-online", "--plc", "PLC_1", "--apply");
            // After downloading and going online, the online program equals the offline one.
            Assert.Equal("FolderContentsIdentical", (string)Ok("compare-software", "--plc", "PLC_1")["root"]["result"]);
        }

        [Fact]
        public void SimMemoryWriteReadsBackInTheNextRun()
        {
            Sim();
            // The dry run reports dryRun true and writes nothing.
            var dry = Ok("sim-memory", "--instance", "PLC_SIM", "--write", "MW10=4660");
            Assert.True((bool)dry["dryRun"]);
            // The %M prefix is accepted too; the word written at MW10 is read back as 4660.
            Assert.Equal(4660, (int)Ok("sim-memory", "--instance", "PLC_SIM", "--write", "MW10=4660", "--write", "%M0.3=1", "--apply")["planned"][0]["readBack"]);
            var next = Ok("sim-memory", "--instance", "PLC_SIM", "--addr", "MB10", "--addr", "MB11", "--addr", "M0.3")["items"];
            // 4660 is 0x1234, and it comes back as MB10 0x12 then MB11 0x34, so the high byte is
            // stored first.
            Assert.Equal(new[] { 0x12, 0x34 }, next.Take(2).Select(i => (int)i["value"]));
            Assert.True((bool)next[2]["value"]);
        }

        [Fact]
        public void SimStorageArchivesAndRestoresTheMemory()
        {
            Sim();
            string zip = Path.Combine(Cli.Dir(), "a.zip");
            Ok("sim-memory", "--instance", "PLC_SIM", "--write", "MB1=7", "--apply");
            // Archiving is refused while the instance is in Run unless --offline-first is given.
            Assert.Contains("operating state Run", Error("sim-storage", "--instance", "PLC_SIM", "--file", zip, "--apply"));
            var archived = Ok("sim-storage", "--instance", "PLC_SIM", "--file", zip, "--offline-first", "--apply");
            Assert.True((bool)archived["stoppedForOperation"]);
            // --offline-first stops the instance for the archive and returns it to Run.
            Assert.Equal("Run", (string)archived["stateAfter"]);
            Ok("sim-memory", "--instance", "PLC_SIM", "--write", "MB1=9", "--apply");
            Ok("sim-storage", "--instance", "PLC_SIM", "--file", zip, "--restore", "--offline-first", "--apply");
            // After MB1 was overwritten with 9, restoring the archive brings back the 7 stored in
            // it.
            Assert.Equal(7, (int)Ok("sim-memory", "--instance", "PLC_SIM", "--addr", "MB1")["items"][0]["value"]);
        }

        [Fact]
        public void SimTimeSetsTheClockAndRunsASlice()
        {
            Sim();
            // --run-ns 1000000000 is one second of simulated time in single-step mode.
            var applied = Ok("sim-time", "--instance", "PLC_SIM", "--mode", "singlestep", "--scale", "0.5", "--set-time", "2027-01-01T00:00:00Z", "--run-ns", "1000000000", "--apply");
            Assert.True((bool)applied["startProcessing"]["reachedTarget"]);
            // The clock read back is the set time plus that one second, compared in UTC.
            Assert.Equal(new DateTime(2027, 1, 1, 0, 0, 1), ((DateTime)applied["readBack"]["systemTime"]).ToUniversalTime());
            Assert.Equal("SingleStep", (string)Ok("sim-time", "--instance", "PLC_SIM")["current"]["operatingMode"]);
        }

        [Fact]
        public void UaInfoListsTheEndpointsAndLogsInOnce()
        {
            string file = Space();
            // Adding two security modes gives the two endpoints that are counted below.
            File.WriteAllText(file, File.ReadAllText(file).Replace(" UserTokens", " SecurityModes=\"None SignAndEncrypt\" UserTokens"));
            var info = Ok("ua-info", "--url", "opc.tcp://127.0.0.1:4840", "--user", "op", "--password", "pw");
            Assert.Equal(2, (int)info["count"]);
            // A login takes the secured endpoint.
            Assert.Equal("SignAndEncrypt", (string)info["securityMode"]);
            Assert.Equal("ok", (string)info["login"]);
            // A wrong password is refused with the OPC UA status BadUserAccessDenied.
            Assert.StartsWith("BadUserAccessDenied", Error("ua-info", "--url", "opc.tcp://127.0.0.1:4840", "--user", "op", "--password", "no"));
            // Port 4841 is not the file's endpoint, so there is nothing to connect to.
            Assert.StartsWith("BadNotConnected", Error("ua-info", "--url", "opc.tcp://127.0.0.1:4841"));
        }

        [Fact]
        public void UaBrowseListsOneLevel()
        {
            Space();
            Assert.Equal("ns=3;s=Data", (string)Ok("ua-browse", "--url", "opc.tcp://127.0.0.1:4840")["items"][0]["nodeId"]);
            var inner = Ok("ua-browse", "--url", "opc.tcp://127.0.0.1:4840", "--node", "ns=3;s=Data", "--max", "1");
            // Data has two children, so --max 1 cuts the list and sets truncated.
            Assert.True((bool)inner["truncated"]);
        }

        [Fact]
        public void UaReadReportsValuesAndUnknownNodes()
        {
            Space();
            var items = Ok("ua-read", "--url", "opc.tcp://127.0.0.1:4840", "--node", "ns=3;s=\"Data\".Speed", "--node", "ns=3;s=Nope")["items"];
            Assert.Equal(42, (int)items[0]["value"]);
            // An unknown node gets its own error entry without failing the whole read.
            Assert.StartsWith("BadNodeIdUnknown", (string)items[1]["error"]);
        }

        [Fact]
        public void UaWriteWritesBackToTheAddressSpace()
        {
            string file = Space();
            Assert.Contains("dry-run", (string)Ok("ua-write", "--url", "opc.tcp://127.0.0.1:4840", "--node", "ns=3;s=\"Data\".Speed=7")["note"]);
            // Cli.Run is used because the answer comes with exit code 1 when one write fails.
            var run = Cli.Run("ua-write", "--url", "opc.tcp://127.0.0.1:4840", "--node", "ns=3;s=\"Data\".Speed=7", "--node", "ns=3;s=\"Data\".Serial=B", "--apply");
            Assert.Equal(7, (int)run.Answer["items"][0]["readBack"]);
            // Serial is marked not writable, so its write fails while Speed's succeeds.
            Assert.Equal("BadNotWritable", (string)run.Answer["items"][1]["status"]);
            Assert.Equal(1, run.Code);
            // The applied write is saved back into the address-space file.
            Assert.Contains("Value=\"7\"", File.ReadAllText(file));
        }

        // --- the rules ---

        [Fact]
        public void ThePlcsimGuardRefusesAPhysicalInterfaceUnlessAllowed()
        {
            Portal();
            // By default only the simulation access point may be used, so naming the physical
            // interface is refused.
            Assert.Contains("is not a PLCSIM access point", Error("go-online", "--plc", "PLC_1", "--pc-interface", "Intel"));
            var allowed = Ok("go-online", "--plc", "PLC_1", "--pc-interface", "Intel", "--allow-physical");
            // With --allow-physical, the single target on that interface is chosen.
            Assert.Equal("PLC_1.PROFINET interface_1", (string)allowed["targetInterface"]);
            // Online through the physical interface, a download by station refuses to drop it and names the station.
            Ok("go-online", "--plc", "PLC_1", "--pc-interface", "Intel", "--allow-physical", "--apply");
            // Once PLC_1 is online through the physical interface, a download by --device will not
            // drop that connection.
            Assert.StartsWith("PLC 'PLC_1' is online through 'Intel(R) Ethernet'",
                Error("download", "--device", "PLC_1", "--pc-interface", "Intel", "--allow-physical", "--apply"));
            // The same download with the default interface goes offline first and reports it.
            Assert.True((bool)Ok("download", "--device", "PLC_1", "--apply")["wentOffline"]);
        }

        [Fact]
        public void TheTargetIsThePlcsimOneOrTheOneNamed()
        {
            Portal();
            // Without --target, the first target of the default interface, CPU common, is chosen.
            Assert.Equal("CPU common", (string)Ok("go-online", "--plc", "PLC_1")["targetInterface"]);
            // The lower-case "x2" finds CPU X2 by part of its name.
            Assert.Equal("CPU X2", (string)Ok("go-online", "--plc", "PLC_1", "--target", "x2")["targetInterface"]);
            // Cli.Run is used because the refusal also carries the list of available interfaces,
            // here the two on the simulation interface.
            var none = Cli.Run("go-online", "--plc", "PLC_1", "--target", "X9").Answer;
            Assert.StartsWith("No PC interface like 'PLCSIM' (the default) with a target interface like 'X9'", (string)none["error"]);
            Assert.Equal(2, none["availableInterfaces"].Count());
        }

        [Fact]
        public void PromptsTakeTheAnswersGiven()
        {
            // CPU common now needs password pw and offers the user types PlcUser and
            // AnonymousUser.
            Portal("OperatingState=\"Run\" Certificate=\"CN=PLC_1\" Password=\"pw\" UserTypes=\"PlcUser AnonymousUser\"");
            Assert.Contains("not trusted", Error("go-online", "--plc", "PLC_1", "--answer", "TlsVerificationConfiguration=NotTrusted", "--apply"));
            Assert.Contains("is not a valid selection. Options: NotTrusted, Trusted", Error("go-online", "--plc", "PLC_1", "--answer", "TlsVerificationConfiguration=Maybe", "--apply"));
            Assert.Contains("needs a password for user type PlcUser", Error("go-online", "--plc", "PLC_1", "--apply"));
            // An unset environment variable for the password is refused even without --apply.
            Assert.StartsWith("--password-env NOPE_UNSET is not set", Error("go-online", "--plc", "PLC_1", "--password-env", "NOPE_UNSET"));
            Assert.Contains("password is wrong", Error("go-online", "--plc", "PLC_1", "--password", "bad", "--apply"));
            var anonymous = Ok("go-online", "--plc", "PLC_1", "--answer", "OnlineLegitimationConfiguration=AnonymousUser", "--apply");
            // The last legitimation step records the anonymous user type chosen by --answer.
            Assert.Equal("AnonymousUser", (string)anonymous["legitimation"].Last()["userType"]);
            Assert.Equal("Online", (string)anonymous["state"]);
            Ok("go-offline", "--plc", "PLC_1", "--apply");
            var refused = Cli.Run("download", "--plc", "PLC_1", "--password", "pw", "--answer", "StopModules=NoAction", "--apply");
            // Answering NoAction to the stop prompt leaves the module in RUN, so the download
            // fails.
            Assert.StartsWith("Download did not succeed: CPU common / The module is in RUN", (string)refused.Answer["error"]);
            Assert.Contains("CPU common / Access denied", Error("download", "--plc", "PLC_1", "--password", "bad", "--apply"));
        }

        [Fact]
        public void AddressesAndValuesAreCheckedBeforeAnyWrite()
        {
            Sim();
            // A bit address takes no size letter, as in MB10.0.
            Assert.Contains("a bit has no size letter", Error("sim-memory", "--instance", "PLC_SIM", "--addr", "MB10.0"));
            Assert.Contains("say the size", Error("sim-memory", "--instance", "PLC_SIM", "--addr", "M10"));
            Assert.Contains("is not %M10.0", Error("sim-memory", "--instance", "PLC_SIM", "--addr", "X10.0"));
            Assert.Contains("(max 65535)", Error("sim-memory", "--instance", "PLC_SIM", "--write", "MW10=70000", "--apply"));
            Assert.Contains("is not an unsigned integer", Error("sim-memory", "--instance", "PLC_SIM", "--write", "MB1=-1"));
            Assert.Contains("is not 0/1/true/false", Error("sim-memory", "--instance", "PLC_SIM", "--write", "%Q0.0=2"));
            // MD62 spans bytes 62 to 65, past the 64-byte marker area set by Sim.
            Assert.Contains("past the Marker area of this CPU (64 bytes)", Error("sim-memory", "--instance", "PLC_SIM", "--addr", "MD62"));
            // An unknown instance is refused, and the message lists the registered ones.
            Assert.StartsWith("Instance 'PLC_X' not found among the registered PLCSIM Advanced instances (PLC_SIM)", Error("sim-memory", "--instance", "PLC_X", "--addr", "MB0"));
            // MB1 is still 0, which shows that none of the refused writes reached memory.
            Assert.Equal(0, (int)Ok("sim-memory", "--instance", "PLC_SIM", "--addr", "MB1")["items"][0]["value"]);
        }

        [Fact]
        public void UaWriteApplyNeedsLoopbackOrARegisteredInstance()
        {
            Sim();
            // The endpoint host plcsim-a matches the instance's ControllerIP, which is what makes
            // that target allowed.
            Space("opc.tcp://plcsim-a:4840");
            string refused = Error("ua-write", "--url", "opc.tcp://plc-floor:4840", "--node", "ns=3;s=\"Data\".Speed=1", "--apply");
            // plc-floor is neither loopback nor a registered instance, so the applied write is
            // refused and the registered hosts are listed.
            Assert.Contains("is refused for 'plc-floor'", refused);
            Assert.Contains("(registered: plcsim-a)", refused);
            Assert.Equal("plcsim-instance", (string)Ok("ua-write", "--url", "opc.tcp://plcsim-a:4840", "--node", "ns=3;s=\"Data\".Speed=1", "--apply")["targetProof"]);
            // A non-numeric value for the Int16 Speed is refused before writing.
            Assert.Contains("is not a Int16", Error("ua-write", "--url", "opc.tcp://plcsim-a:4840", "--node", "ns=3;s=\"Data\".Speed=x", "--apply"));
        }
    }
}
