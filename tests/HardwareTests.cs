/*
 * Each test rebuilds a portal file with the local Portal helper, runs hardware and network verbs
 * through the Ok and Error helpers imported from Cli, and checks the JSON answer, a written file
 * or the portal file itself. Verbs that change things are usually called first without --apply and
 * then with it, and a repeated call shows whether the change held. Portal's two optional arguments
 * let a test switch off the CP's telecontrol or leave the DI module's address unassigned. Coerce
 * is tested directly, with no portal.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tia.Tests.Cli;

namespace Tia.Tests
{
    // The hardware and network verbs: two stations on one subnet with ports, a CPU with an
    // I/O module (channels, addresses, a tag table), a telecontrol CP, and the portal's settings and
    // hardware utilities.
    [Collection("portal")]
    public class HardwareTests
    {
        /// <summary>
        /// Every interface on both stations gets these two port names, so a bare Port_1 is found
        /// twice on S2.
        /// </summary>
        const string Ports = "<Ports><NetworkPort Name=\"Port_1\" /><NetworkPort Name=\"Port_2\" /></Ports>";
        /// <summary>
        /// Matching device items for the ports, placed after each interface's Services.
        /// </summary>
        const string PortItems = "<DeviceItems><DeviceItem Name=\"Port_1\" /><DeviceItem Name=\"Port_2\" /></DeviceItems>";

        // S1: PLC_1 with an I-device interface, a DI module and a DNP3 CP; S2: PLC_2 with two interfaces,
        // X1 on the subnet, X2 not. The project can scan one PC interface; the portal has settings and utilities.
        static string Portal(string cp = "TelecontrolCommunicationActive=\"true\" ProtocolType=\"2\"", string address = "StartAddress=\"0\" Controllers=\"PLC_1\"")
        {
            // The cp and address arguments are spliced into the CP's TelecontrolManagement and the
            // DI module's Address, so a test can turn telecontrol off or unassign the address
            // while everything else stays the same.
            string s1 =
                "<Device Name=\"S1\"><Services><GsdDevice GsdId=\"DAP1\" GsdName=\"GSDML-S71500.xml\" GsdType=\"Device\" IsProfinet=\"true\" /><CustomIdentityProvider /></Services><DeviceItems>" +
                "<DeviceItem Name=\"PLC_1\"><Services><SoftwareContainer><Software><PlcSoftware Name=\"PLC_1\">" +
                "<BlockGroup><PlcBlockSystemGroup><Blocks><OB Name=\"Main\" Number=\"1\" /><OB Name=\"Hardware interrupt\" Number=\"40\" /><FC Name=\"Calc\" /></Blocks></PlcBlockSystemGroup></BlockGroup>" +
                "<TagTableGroup><PlcTagTableSystemGroup><TagTables><PlcTagTable Name=\"Default tag table\"><Tags>" +
                "<PlcTag Name=\"Start\" LogicalAddress=\"%I0.0\" /><PlcTag Name=\"Stop\" LogicalAddress=\"%I0.1\" /></Tags></PlcTagTable></TagTables></PlcTagTableSystemGroup></TagTableGroup>" +
                "</PlcSoftware></Software></SoftwareContainer><CommunicationManagement /></Services><DeviceItems>" +
                "<DeviceItem Name=\"X1\"><Services><NetworkInterface InterfaceOperatingMode=\"IoDevice\">" +
                "<Nodes><Node Name=\"E1\" Address=\"127.0.0.1\" PnDeviceName=\"plc_1\" ConnectedSubnet=\"PN/IE_1\" /></Nodes>" + Ports +
                "<TransferAreas><TransferArea Name=\"Area_1\" Direction=\"LocalToPartner\" Type=\"IO\" PositionNumber=\"1000\" LocalToPartnerLength=\"4\">" +
                "<LocalAddresses><Address IoType=\"Output\" StartAddress=\"100\" Length=\"32\" /></LocalAddresses></TransferArea></TransferAreas></NetworkInterface>" +
                "<GsdExportProvider /><MrpDomainOwner><MrpDomains><MrpDomain Name=\"mrpdomain-1\"><DomainParticipants><DomainParticipant Name=\"S1\" /><DomainParticipant Name=\"S2\" /></DomainParticipants></MrpDomain></MrpDomains></MrpDomainOwner>" +
                "<MrpInstancesOwner><MrpInstances><MrpInstance Name=\"MRP 1\" ConnectedMrpDomain=\"mrpdomain-1\" RingPort1=\"Port_1\" RingPort2=\"Port_2\" /></MrpInstances></MrpInstancesOwner>" +
                "</Services>" + PortItems + "</DeviceItem><DeviceItem Name=\"OPC UA\" /></DeviceItems></DeviceItem>" +
                "<DeviceItem Name=\"DI 16\"><Addresses><Address IoType=\"Input\" Length=\"16\" ProcessImage=\"0\" " + address + "><Services><ProcessImageProvider /></Services></Address></Addresses>" +
                "<Channels><Channel Number=\"0\" IoType=\"Input\" Type=\"Digital\"><Services><PlcTagProvider /></Services></Channel>" +
                "<Channel Number=\"1\" IoType=\"Input\" Type=\"Digital\"><Services><PlcTagProvider /></Services></Channel></Channels></DeviceItem>" +
                "<DeviceItem Name=\"CP 1243-8\"><Services><TelecontrolManagement " + cp + " /></Services></DeviceItem></DeviceItems></Device>";
            // S2 has no GsdDevice, GsdExportProvider, CustomIdentityProvider or CP, which the
            // error cases rely on, and only its X1 node names the subnet.
            string s2 =
                "<Device Name=\"S2\"><DeviceItems><DeviceItem Name=\"PLC_2\"><Services><CommunicationManagement /><SoftwareContainer><Software><PlcSoftware Name=\"PLC_2\" /></Software></SoftwareContainer></Services><DeviceItems>" +
                "<DeviceItem Name=\"X1\"><Services><NetworkInterface><Nodes><Node Name=\"E1\" Address=\"127.0.0.2\" PnDeviceName=\"plc_2\" ConnectedSubnet=\"PN/IE_1\" /></Nodes>" + Ports + "</NetworkInterface></Services>" + PortItems + "</DeviceItem>" +
                "<DeviceItem Name=\"X2\"><Services><NetworkInterface><Nodes><Node Name=\"E2\" /></Nodes>" + Ports + "</NetworkInterface></Services>" + PortItems + "</DeviceItem>" +
                "</DeviceItems></DeviceItem></DeviceItems></Device>";
            // The scan finds two devices on one PC interface: one that matches PLC_1's node by
            // address and PN name, and one that matches nothing in the project.
            string scan = "<StationUploadProvider><Configuration><ConnectionConfiguration><Modes><ConfigurationMode Name=\"PN/IE\"><PcInterfaces>" +
                "<ConfigurationPcInterface Name=\"Intel(R) Ethernet\"><AccessibleDevices><ConfigurationAccessibleDevice Name=\"plc_1\" Address=\"127.0.0.1\" />" +
                "<ConfigurationAccessibleDevice Name=\"stranger\" Address=\"127.0.0.9\" /></AccessibleDevices></ConfigurationPcInterface></PcInterfaces></ConfigurationMode></Modes></ConnectionConfiguration></Configuration></StationUploadProvider>";
            // Cli.Portal returns the path of the written portal file; the project services, the
            // subnet and both stations go inside it.
            string file = Cli.Portal("<Services>" + scan + "<SystemdiagnosticsSettingsDataProvider ErrorClass=\"Acknowledgement\" /></Services>" +
                "<Subnets><Subnet Name=\"PN/IE_1\" /></Subnets><Devices>" + s1 + s2 + "</Devices>");
            // Portal-level markup: a catalog of three type identifiers with one marked as a
            // container, the card-reader and OPC UA export providers, and four settings in General
            // and its Compiler subfolder.
            string portal =
                "<Services><ModuleInformationProvider><Catalog><CatalogEntry Name=\"OrderNumber:6ES7 512-1CK01-0AB0/V2.9\" /><CatalogEntry Name=\"OrderNumber:6GK7 243-8RX30-0XE0/V3.0\" />" +
                "<CatalogEntry Name=\"System:Rack.S71500\" Container=\"true\" /></Catalog></ModuleInformationProvider><CardReaderPscProvider /><OpcUaExportProvider /></Services>" +
                "<SettingsFolders><TiaPortalSettingsFolder Name=\"General\"><Settings><TiaPortalSetting Name=\"UserName\" Value=\"eng\" /><TiaPortalSetting Name=\"ShowStartView\" Value=\"true\" />" +
                "<TiaPortalSetting Name=\"Language\" Value=\"en-US\" ValueType=\"CultureInfo\" /></Settings>" +
                "<Folders><TiaPortalSettingsFolder Name=\"Compiler\"><Settings><TiaPortalSetting Name=\"MaxWarnings\" Value=\"50\" /></Settings></TiaPortalSettingsFolder></Folders></TiaPortalSettingsFolder></SettingsFolders>";
            // Splices the portal-level markup in front of <Projects>; if Cli.Portal's text held no
            // <Projects>, Replace would change nothing and the portal-level verbs would find none
            // of it.
            File.WriteAllText(file, File.ReadAllText(file).Replace("<Projects>", portal + "<Projects>"));
            return file;
        }

        [Fact]
        public void ListNet()
        {
            Portal();
            var nodes = Ok("list-net")["nodes"];
            // There is one node each on S1/X1, S2/X1 and S2/X2, in that order.
            Assert.Equal(3, nodes.Count());
            Assert.Equal("S1/PLC_1/X1", (string)nodes[0]["interface"]);
            Assert.Equal("plc_1", (string)nodes[0]["pnName"]);
            Assert.Equal("PN/IE_1", (string)nodes[1]["subnet"]);
            // An unknown --device is reported by name.
            Assert.Contains("Device 'S9' not found", Error("list-net", "--device", "S9"));
        }

        [Fact]
        public void ListGsd()
        {
            Portal();
            var gsd = Ok("list-gsd")["gsd"].Single();
            Assert.Equal("S1", (string)gsd["device"]);
            // The GsdDevice service sits on the station itself, not on a device item, so item is
            // null.
            Assert.Equal(JTokenType.Null, gsd["item"].Type);
            Assert.Equal("DAP1", (string)gsd["gsdId"]);
        }

        [Fact]
        public void ListPorts()
        {
            Portal();
            // Two interfaces with two ports each give 4.
            Assert.Equal(4, (int)Ok("list-ports", "--device", "S2")["count"]);
            // The --item value matches X2 regardless of case.
            Assert.Equal("PLC_2/X2", (string)Ok("list-ports", "--device", "S2", "--item", "x2")["ports"][0]["interface"]);
            // An unknown interface is reported together with the ones the device has.
            Assert.Contains("has no network interface 'X9' (has: PLC_2/X1, PLC_2/X2)", Error("list-ports", "--device", "S2", "--item", "X9"));
        }

        [Fact]
        public void ConnectPort()
        {
            Portal();
            // The partner port is qualified by interface, since Port_1 and Port_2 exist on both of
            // S2's interfaces.
            string[] args = { "connect-port", "--device", "S1", "--port", "Port_1", "--to-device", "S2", "--to-port", "X1/Port_2" };
            // Without --apply nothing changes, so the second call still connects and the third
            // finds the pair already joined.
            Assert.False((bool)Ok(args)["applied"]);
            Assert.True((bool)Ok(args.Concat(new[] { "--apply" }).ToArray())["applied"]);
            Assert.Equal("ports are already connected", (string)Ok(args.Concat(new[] { "--apply" }).ToArray())["skipped"]);
            // Both ends are in step: the partner lists the port back.
            var ports = Ok("list-ports", "--device", "S2", "--item", "X1")["ports"];
            // ports[1] is Port_2 of S2's X1.
            Assert.Equal("S1/PLC_1/X1/Port_1", (string)ports[1]["connectedTo"].Single());
        }

        [Fact]
        public void DisconnectPort()
        {
            Portal();
            Ok("connect-port", "--device", "S1", "--port", "Port_1", "--to-device", "S2", "--to-port", "X1/Port_2", "--apply");
            // Disconnects from the other end, naming S2 first, and still finds the link made
            // above.
            string[] args = { "disconnect-port", "--device", "S2", "--port", "X1/Port_2", "--to-device", "S1", "--to-port", "Port_1", "--apply" };
            Assert.True((bool)Ok(args)["connectedBefore"]);
            // Run again, the pair is no longer connected, so the call is skipped.
            Assert.Equal("ports are not connected", (string)Ok(args)["skipped"]);
            // S1's first port, Port_1, is left with an empty list.
            Assert.Empty(Ok("list-ports", "--device", "S1")["ports"][0]["connectedTo"]);
        }

        [Fact]
        public void PortLookupRefusesUnknownAndAmbiguousPorts()
        {
            Portal();
            // A bare port name found on two interfaces is refused with both full paths; a missing
            // port lists what the device has.
            Assert.Contains("Port 'Port_1' is ambiguous on device 'S2' (PLC_2/X1/Port_1, PLC_2/X2/Port_1)",
                Error("connect-port", "--device", "S1", "--port", "Port_1", "--to-device", "S2", "--to-port", "Port_1"));
            Assert.Contains("Device 'S1' has no port 'Port_9' (has: PLC_1/X1/Port_1, PLC_1/X1/Port_2)",
                Error("connect-port", "--device", "S1", "--port", "Port_9", "--to-device", "S2", "--to-port", "X1/Port_1"));
        }

        [Fact]
        public void ListComm()
        {
            Portal();
            var answer = Ok("list-comm", "--device", "S1");
            Assert.Equal("Area_1", (string)answer["areas"].Single()["name"]);
            // The start byte comes from the local address's StartAddress.
            Assert.Equal(100, (int)answer["areas"][0]["localAddresses"][0]["startByte"]);
            // S2 has two interfaces, and neither holds a transfer area.
            Assert.Contains("0 transfer areas in 2 interface(s)", (string)Ok("list-comm", "--device", "S2")["note"]);
        }

        [Fact]
        public void ExportGsd()
        {
            Portal();
            string dir = Dir();
            // S1's only exporting interface is chosen without --item.
            var answer = Ok("export-gsd", "--device", "S1", "--out-dir", dir, "--label", "Line 3");
            Assert.Equal("PLC_1/X1", (string)answer["item"]);
            // The file is named after the item path with / turned into _, and the label is written
            // into it.
            Assert.Contains("Label=\"Line 3\"", File.ReadAllText(Path.Combine(dir, "PLC_1_X1.xml")));
            // S2 has no interface with the export provider.
            Assert.Contains("exposes GsdExportProvider", Error("export-gsd", "--device", "S2", "--out-dir", dir));
        }

        [Fact]
        public void ListMrp()
        {
            Portal();
            var answer = Ok("list-mrp", "--device", "S1");
            // The domain lists two participants, S1 and S2.
            Assert.Equal(2, (int)answer["mrpDomains"][0]["participants"]);
            Assert.Equal("mrpdomain-1", (string)answer["mrpInstances"][0]["connectedDomain"]);
            Assert.Equal("Port_2", (string)answer["mrpInstances"][0]["ringPort2"]);
        }

        [Fact]
        public void ListConnections()
        {
            Portal();
            Assert.Equal(0, (int)Ok("list-connections")["count"]);
            // The connection is added on S1, with S2 as partner.
            Ok("add-connection", "--kind", "tcp", "--device", "S1", "--partner", "S2", "--apply");
            var row = Ok("list-connections", "--device", "S2")["connections"];
            // Listing by S2 returns nothing, because connections are listed under the device they
            // were added to, not under the partner.
            Assert.Empty(row);
            row = Ok("list-connections", "--device", "S1")["connections"].Single();
            // No --name was given, so the default name is used.
            Assert.Equal("Tcp_Connection_1", (string)row["name"]);
            Assert.Equal("PLC_2", (string)row["partnerTarget"]);
        }

        [Fact]
        public void AddConnection()
        {
            Portal();
            var plan = Ok("add-connection", "--kind", "S7", "--device", "S1", "--partner", "S2", "--name", "Link");
            // The plan picks S2's node on the subnet both stations share; X2's node has no subnet.
            Assert.Equal("E1@PN/IE_1", (string)plan["partnerNode"]);
            // Planning added nothing.
            Assert.Equal(0, (int)Ok("list-connections")["count"]);
            // The kind is matched regardless of case.
            var made = Ok("add-connection", "--kind", "s7", "--device", "S1", "--partner", "S2", "--name", "Link", "--apply");
            Assert.Equal("S7Connection", (string)made["connection"]["kind"]);
            Assert.Equal("Link", (string)Ok("list-connections")["connections"][0]["name"]);
        }

        [Fact]
        public void ConnectionKindMustSuitTheCommonSubnet()
        {
            Portal();
            // The only shared subnet is Ethernet, which FDL cannot use; a named subnet must be one
            // both stations have; an unknown kind gets the list of accepted ones.
            Assert.Contains("FdlConnection cannot run over the Ethernet subnet 'PN/IE_1'", Error("add-connection", "--kind", "fdl", "--device", "S1", "--partner", "S2", "--apply"));
            Assert.Contains("no subnet in common named 'PB_1'", Error("add-connection", "--kind", "udp", "--device", "S1", "--partner", "S2", "--subnet", "PB_1"));
            Assert.Contains("--kind wants one of", Error("add-connection", "--kind", "modbus", "--device", "S1", "--partner", "S2"));
        }

        [Fact]
        public void DeleteConnection()
        {
            Portal();
            Ok("add-connection", "--kind", "isoontcp", "--device", "S1", "--partner", "S2", "--name", "Link", "--apply");
            // The name matches Link regardless of case, and the dry call leaves it in place.
            Assert.False((bool)Ok("delete-connection", "--name", "link")["applied"]);
            Assert.True((bool)Ok("delete-connection", "--name", "link", "--apply")["applied"]);
            // After the applied delete the name is gone.
            Assert.Contains("No connection named 'link' in the project.", Error("delete-connection", "--name", "link"));
        }

        [Fact]
        public void ScanPcInterfaces()
        {
            Portal();
            // The PC interface is chosen by a case-insensitive part of its name.
            var answer = Ok("scan-pc-interfaces", "--pc-interface", "intel");
            Assert.Equal("S1/PLC_1/X1", (string)answer["devices"][0]["project"]);
            // The first scanned device matches S1/PLC_1/X1 on both address and PN name.
            Assert.Equal("address+pnName", (string)answer["devices"][0]["matchedBy"]);
            // The second scanned device has no project counterpart.
            Assert.Equal(JTokenType.Null, answer["devices"][1]["project"].Type);
            // Of the project nodes, only S2's X1 is listed as not answering, with its address.
            Assert.Equal("S2/PLC_2/X1 127.0.0.2", (string)answer["notAnswering"].Single());
            Assert.Contains("No PC interface matches 'wifi'", Error("scan-pc-interfaces", "--pc-interface", "wifi"));
        }

        [Fact]
        public void FindTypes()
        {
            Portal();
            // The pattern is matched as a case-insensitive part of the identifier.
            Assert.Equal("OrderNumber:6GK7 243-8RX30-0XE0/V3.0", (string)Ok("find-types", "--pattern", "6gk7")["types"].Single());
            // --kind container keeps only entries marked as containers.
            Assert.Equal("System:Rack.S71500", (string)Ok("find-types", "--pattern", "Rack", "--kind", "container")["types"].Single());
        }

        [Fact]
        public void NormalizeType()
        {
            Portal();
            // A lower-case identifier with a space after the colon comes back in the catalog
            // entry's spelling.
            var answer = Ok("normalize-type", "--type", "ordernumber: 6es7 512-1ck01-0ab0/v2.9");
            Assert.Equal("OrderNumber:6ES7 512-1CK01-0AB0/V2.9", (string)answer["normalized"]);
            Assert.True((bool)answer["changed"]);
            // An identifier the verb cannot recognise is refused.
            Assert.Contains("not a type identifier", Error("normalize-type", "--type", "OrderNumber:0000"));
        }

        [Fact]
        public void ExportCardConfig()
        {
            Portal();
            string dir = Dir();
            // A --password makes the export protected; with --out-dir the file is named after the
            // device.
            Assert.True((bool)Ok("export-card-config", "--device", "S1", "--out-dir", dir, "--password", "pw")["protected"]);
            // The file text names S1's interface item path.
            Assert.Contains("Item=S1/PLC_1/X1", File.ReadAllText(Path.Combine(dir, "S1.psc")));
            // An explicit --file with another extension is refused.
            Assert.Contains("--file must end in .psc", Error("export-card-config", "--device", "S1", "--file", Path.Combine(dir, "a.txt")));
        }

        [Fact]
        public void ExportOpcUaMl()
        {
            Portal();
            string dir = Dir();
            // The item is found regardless of case and reported in its own spelling, and the file
            // takes that name.
            Assert.Equal("OPC UA", (string)Ok("export-opcua-ml", "--device", "S1", "--item", "opc ua", "--out-dir", dir)["item"]);
            Assert.Contains("BrowseName=\"1:OPC UA\"", File.ReadAllText(Path.Combine(dir, "OPC UA.xml")));
            // An unknown item is reported against its device.
            Assert.Contains("DeviceItem 'Nope' does not exist in 'S1'", Error("export-opcua-ml", "--device", "S1", "--item", "Nope"));
        }

        [Fact]
        public void ListPortalSettings()
        {
            Portal();
            // There are four settings in all: three in General and one in its Compiler subfolder.
            Assert.Equal(4, (int)Ok("list-portal-settings")["count"]);
            var row = Ok("list-portal-settings", "--like", "compiler")["settings"].Single();
            // Names are folder paths joined by /; MaxWarnings is reported as Int32 although its
            // markup has no ValueType.
            Assert.Equal("General/Compiler/MaxWarnings", (string)row["name"]);
            Assert.Equal("Int32", (string)row["type"]);
        }

        [Fact]
        public void SetPortalSetting()
        {
            Portal();
            // off is accepted for the boolean ShowStartView and applied.
            Assert.Equal("set", (string)Ok("set-portal-setting", "--name", "General/ShowStartView", "--value", "off", "--apply")["action"]);
            // A dry call with the value already held reports no action, which shows the earlier
            // set took effect.
            Assert.Equal("none (already set)", (string)Ok("set-portal-setting", "--name", "General/ShowStartView", "--value", "false")["action"]);
            // Language carries a CultureInfo ValueType, and the new culture name reads back as
            // given.
            Ok("set-portal-setting", "--name", "General/Language", "--value", "de-DE", "--apply");
            Assert.Equal("de-DE", (string)Ok("list-portal-settings", "--like", "language")["settings"][0]["value"]);
            // The last path segment is reported when no setting has that name.
            Assert.Contains("Setting 'Nope' not found", Error("set-portal-setting", "--name", "General/Nope", "--value", "1"));
        }

        [Fact]
        public void CoerceFollowsTheCurrentValuesType()
        {
            // Coerce converts the text to the type of the current value, so on becomes true for a
            // bool.
            Assert.Equal(true, Tia.Core.Hardware.Coerce("on", false));
            Assert.Equal(12, Tia.Core.Hardware.Coerce("12", 3));
            // An enum accepts its number or its name in any case; DayOfWeek.Friday is 5.
            Assert.Equal(DayOfWeek.Friday, Tia.Core.Hardware.Coerce("5", DayOfWeek.Monday));
            Assert.Equal(DayOfWeek.Friday, Tia.Core.Hardware.Coerce("friday", DayOfWeek.Monday));
            // With no current value, the text is returned as it is.
            Assert.Equal("12", Tia.Core.Hardware.Coerce("12", null));
            // Text that does not parse as the current type throws ArgumentException naming that
            // type.
            Assert.Contains("'many' is not a Int32", Assert.Throws<ArgumentException>(() => Tia.Core.Hardware.Coerce("many", 50)).Message);
        }

        [Fact]
        public void ExportSysdiagSettings()
        {
            Portal();
            string dir = Dir();
            // With only --out-dir, the file is sysdiag-settings.dat.
            Assert.Equal("Success", (string)Ok("export-sysdiag-settings", "--out-dir", dir)["state"]);
            // Each setting is written as its name and value separated by a tab.
            Assert.Contains("ErrorClass\tAcknowledgement", File.ReadAllText(Path.Combine(dir, "sysdiag-settings.dat")));
            Assert.Contains("must end in .dat", Error("export-sysdiag-settings", "--file", Path.Combine(dir, "s.txt")));
        }

        [Fact]
        public void ImportSysdiagSettings()
        {
            string file = Portal();
            string dat = Path.Combine(Dir(), "s.dat");
            Ok("export-sysdiag-settings", "--file", dat);
            // Edits the exported value so the import has something to change.
            File.WriteAllText(dat, File.ReadAllText(dat).Replace("Acknowledgement", "Error"));
            // Dry, nothing is applied.
            Assert.False((bool)Ok("import-sysdiag-settings", "--file", dat)["applied"]);
            Assert.Equal("Success", (string)Ok("import-sysdiag-settings", "--file", dat, "--apply")["state"]);
            // The applied import shows up in the portal file's markup.
            Assert.Contains("ErrorClass=\"Error\"", File.ReadAllText(file));
        }

        [Fact]
        public void ListChannels()
        {
            Portal();
            // --tags attaches each channel's PLC tags; the second channel gets Stop, whose address
            // is %I0.1.
            var answer = Ok("list-channels", "--device", "S1", "--tags");
            Assert.Equal(2, (int)answer["channels"]);
            Assert.Equal("Stop", (string)answer["list"][1]["tags"].Single());
            // Without --tags the field is null, and --item DI finds the DI 16 module without
            // --device.
            Assert.Null(Ok("list-channels", "--item", "DI")["list"][0]["tags"]);
        }

        [Fact]
        public void ListProcessImage()
        {
            Portal();
            // Only DI 16 has addresses, so the list has one item.
            var item = Ok("list-process-image")["list"].Single();
            Assert.Equal("DI 16", (string)item["item"]);
            // Controllers comes back as a list.
            Assert.Equal("PLC_1", (string)item["addresses"][0]["controllers"].Single());
        }

        [Fact]
        public void SetProcessImage()
        {
            Portal();
            // Moves DI 16's address for PLC_1 to process image 1 and to the hardware interrupt OB.
            var answer = Ok("set-process-image", "--device", "S1", "--item", "DI 16", "--plc", "PLC_1", "--ob", "Hardware interrupt", "--pip", "1", "--apply");
            // The provider was found on the module's input address at start 0.
            Assert.Equal("address Input 0", (string)answer["providerFrom"]);
            var address = Ok("list-process-image", "--device", "S1")["list"][0]["addresses"][0];
            // The listing reads the raw attribute values back.
            Assert.Equal("1", (string)address["ProcessImage"]);
            Assert.Equal("Hardware interrupt", (string)address["OrganizationBlock"]);
        }

        [Fact]
        public void ProcessImageNeedsAnOBAndAnAssignedAddress()
        {
            Portal();
            // An FC named as the OB is refused by its block type.
            Assert.Contains("'Calc' is FC, not an OB", Error("set-process-image", "--device", "S1", "--item", "DI 16", "--plc", "PLC_1", "--ob", "Calc"));
            // Rebuilds the portal with start address -1 and without Controllers, which the verb
            // counts as unassigned.
            Portal(address: "StartAddress=\"-1\"");
            Assert.Contains("1 unassigned address(es)", Error("set-process-image", "--device", "S1", "--item", "DI 16", "--plc", "PLC_1", "--ob", "Main", "--apply"));
        }

        [Fact]
        public void SetCustomIdentity()
        {
            Portal();
            // Setting a key with --apply reads the value back.
            Assert.Equal("A3", (string)Ok("set-custom-identity", "--device", "S1", "--key", "Line", "--value", "A3", "--apply")["readBack"]);
            // Without --value, the call only looks the key up.
            Assert.True((bool)Ok("set-custom-identity", "--device", "S1", "--key", "Line")["exists"]);
            // --remove with --apply deletes the key.
            Assert.Equal("remove", (string)Ok("set-custom-identity", "--device", "S1", "--key", "Line", "--remove", "--apply")["action"]);
            // The provider sits on S1 itself, so naming PLC_1 as the item is refused.
            Assert.Contains("does not expose CustomIdentityProvider", Error("set-custom-identity", "--device", "S1", "--item", "PLC_1", "--key", "Line", "--value", "B"));
        }

        [Fact]
        public void ListTelecontrolPoints()
        {
            Portal();
            var cp = Ok("list-telecontrol-points", "--device", "S1")["cps"].Single();
            // The CP is found through its TelecontrolManagement service, and its protocol is
            // reported by name.
            Assert.Equal("CP 1243-8", (string)cp["item"]);
            Assert.Equal("Dnp3", (string)cp["protocol"]);
            // S2 has no such service.
            Assert.Contains("exposes TelecontrolManagement", Error("list-telecontrol-points", "--device", "S2"));
        }

        [Fact]
        public void SetTelecontrolPoint()
        {
            Portal();
            // The point's class is chosen from the CP's protocol, and the --tag and --set values
            // show in now.
            var made = Ok("set-telecontrol-point", "--device", "S1", "--name", "Pump", "--tag", "Start", "--set", "ReadCycle=Fast", "--apply")["now"];
            Assert.Equal("TelecontrolDnp3DataPoint", (string)made["class"]);
            Assert.Equal("Fast", (string)made["ReadCycle"]);
            Assert.Equal("Start", (string)made["Tag"]);
            // A second call with the name in other case updates the same point.
            Assert.Equal("update", (string)Ok("set-telecontrol-point", "--device", "S1", "--name", "pump", "--set", "Index=7", "--apply")["action"]);
            // A --tag that names no PLC tag is refused.
            Assert.Contains("neither a PLC tag", Error("set-telecontrol-point", "--device", "S1", "--name", "Valve", "--tag", "Nope"));
        }

        [Fact]
        public void TelecontrolNeedsItsCommunicationOn()
        {
            // Only the CP's flag changes, and with it off the verb refuses even a dry call.
            Portal(cp: "TelecontrolCommunicationActive=\"false\"");
            Assert.Contains("Telecontrol communication is off", Error("set-telecontrol-point", "--device", "S1", "--name", "Pump"));
        }

        [Fact]
        public void DeleteTelecontrolPoint()
        {
            Portal();
            Ok("set-telecontrol-point", "--device", "S1", "--name", "Pump", "--apply");
            // Deleting the point just created succeeds, and a second delete finds nothing.
            Assert.True((bool)Ok("delete-telecontrol-point", "--device", "S1", "--name", "Pump", "--apply")["applied"]);
            Assert.Contains("Datapoint 'Pump' not found", Error("delete-telecontrol-point", "--device", "S1", "--name", "Pump"));
        }

        [Fact]
        public void ExportTelecontrolPoints()
        {
            Portal();
            string csv = Path.Combine(Dir(), "points.csv");
            // Before any point exists, the export refuses to write.
            Assert.Contains("has no datapoints", Error("export-telecontrol-points", "--device", "S1", "--file", csv));
            Ok("set-telecontrol-point", "--device", "S1", "--name", "Pump", "--tag", "Stop", "--apply");
            Assert.Equal(1, (int)Ok("export-telecontrol-points", "--device", "S1", "--file", csv)["points"]);
            // The CSV uses semicolons with a header on the first line, so the point's row follows
            // it.
            Assert.Equal("TelecontrolDnp3DataPoint;Pump;0;0;Stop", File.ReadAllLines(csv)[1]);
        }

        [Fact]
        public void ImportTelecontrolPoints()
        {
            Portal();
            string csv = Path.Combine(Dir(), "points.csv");
            File.WriteAllLines(csv, new[] { "Class;Name;ReadCycle", "TelecontrolDnp3DataPoint;A;1", "TelecontrolDnp3DataPoint;B;3" });
            // A dry import counts every line, header included.
            Assert.Equal(3, (int)Ok("import-telecontrol-points", "--device", "S1", "--file", csv)["csvLines"]);
            // Applied, the two data lines become two points.
            Assert.Equal(2, (int)Ok("import-telecontrol-points", "--device", "S1", "--file", csv, "--apply")["points"]);
            // B's ReadCycle, given as 3, reads back as the name Fast.
            Assert.Equal("Fast", (string)Ok("list-telecontrol-points", "--device", "S1")["cps"][0]["points"][1]["ReadCycle"]);
            File.WriteAllLines(csv, new[] { "Class;Name", "TelecontrolIecDataPoint;C" });
            // A class that is not of the CP's protocol is refused when applied.
            Assert.Contains("no datapoint class of this CP's protocol", Error("import-telecontrol-points", "--device", "S1", "--file", csv, "--apply"));
        }
    }
}
