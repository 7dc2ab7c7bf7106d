/*
 * Runs the user, version control, webserver, OPC UA, marking, certificate, syslog, password-policy
 * and CPU access verbs against a portal XML that State writes into a fresh directory for each
 * test. State points the TIA_STANDIN environment variable at that file. Each test reads answers
 * through Cli.Ok and refusal messages through Cli.Error, and checks changes with a later listing
 * verb or by reading the written file. The environment variable belongs to the whole process,
 * which is why the class shares the "portal" collection and its tests do not run alongside the
 * other portal tests.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tia.Tests
{
    // The security and access verbs on a stand-in portal written per test.
    [Collection("portal")]
    public class SecurityTests
    {
        /// <summary>
        /// UMAC data for the project: one project user with a role, one UMC user, an inactive
        /// anonymous user, and one system role and one custom role, each with device rights. There
        /// is also one engineering function right. list-users returns the first two users and names
        /// the anonymous one separately.
        /// </summary>
        const string Umac = "<UmacConfigurator><ProjectUsers><ProjectUser Name='alice' IsActive='true' SessionTimeOut='30' Roles='Engineer' /></ProjectUsers>"
            + "<UmcUsers><UmcUser Name='bob' Roles='Operator' /></UmcUsers><AnonymousUser><ProjectUser Name='Anonymous' IsActive='false' /></AnonymousUser>"
            + "<SystemRoles><SystemRole Name='Engineer' EngineeringRights='OpenProject' DeviceRights='FullAccess' /></SystemRoles>"
            + "<CustomRoles><CustomRole Name='Operator' DeviceRights='Web' /></CustomRoles>"
            + "<EngineeringFunctionRights><EngineeringFunctionRight Name='OpenProject' /></EngineeringFunctionRights></UmacConfigurator>";

        /// <summary>
        /// Services of the PLC_1 device item. Each element feeds one test: the two device function
        /// rights, a webserver user, one watch-table rule, the web-pages features, an OPC UA user,
        /// and a certificate store with one certificate and a Tls template holding one alternative
        /// name. It also holds syslog, a master secret without password, access level FullAccess, a
        /// login-attempt limit of 5, an updatable module description and PlcPriority 15.
        /// </summary>
        const string Cpu = "<UmacDevice><AvailableDeviceFunctionRights><SystemDeviceFunctionRight Name='FullAccess' Identifier='1' /><CustomDeviceFunctionRight Name='Web' Identifier='9' /></AvailableDeviceFunctionRights></UmacDevice>"
            + "<WebserverUserManagement><WebserverUsers><WebserverUser Name='admin' Permissions='ReadTags' /></WebserverUsers></WebserverUserManagement>"
            + "<WatchAndForceTableAccessManager><WatchtableAccessRules><WatchTableAccessRule WatchTable='Watch_1' Access='Read' /></WatchtableAccessRules></WatchAndForceTableAccessManager>"
            + "<SystemWebPagesFeature EnableSystemWebPages='true' /><DefaultWebPagesFeature><WebApplicationConfigurations><WebApplicationConfiguration Name='Dash' ApplicationType='WebApplication' IsDefault='true' /></WebApplicationConfigurations></DefaultWebPagesFeature>"
            + "<OpcUaUserManagement><OpcUaUsers><OpcUaUser Name='ua' /></OpcUaUsers></OpcUaUserManagement>"
            + "<LocalCertificateManager><LocalCertificateStore><LocalCertificateStore><Certificates><Certificate Id='1' SubjectCommonName='PLC_1' /></Certificates>"
            + "<Templates><CertificateTemplate Usage='Tls' SubjectCommonName='PLC_1' ValidFrom='2026-01-01' ValidUntil='2036-01-01'><SubjectAlternativeNames><SubjectAlternativeName Type='IP' Value='127.0.0.1' /></SubjectAlternativeNames></CertificateTemplate></Templates>"
            + "</LocalCertificateStore></LocalCertificateStore></LocalCertificateManager>"
            + "<SysLogConfigurationManager EnableSystemLogging='true'><SysLogServerConfiguration><SysLogServerConfiguration SysLogServerAddress='127.0.0.1' SysLogServerPort='514' /></SysLogServerConfiguration></SysLogConfigurationManager>"
            + "<PlcMasterSecretConfigurator MasterSecretConfiguration='WithoutPassword' /><PlcAccessLevelProvider PlcAccessLevel='FullAccess' />"
            + "<PlcAccountLockingAtRuntimeFeature MaximumLoginAttempts='5' /><ModuleDescriptionUpdater CanUpdate='true' /><ResourceAssignment PlcPriority='15' />";

        /// <summary>
        /// PLC_1 software. It has one interface of each OPC UA kind (server, simatic, reference),
        /// so list-opcua counts three. A role mapping gives namespace 3 read access only. The
        /// blocks Motor_FB and Valve_FC and the tag Start in table Motors serve the workspace and
        /// marking tests. Watch_2 sits in the user group Lab, so table lookups must search groups.
        /// </summary>
        const string Software = "<Services><OpcUaProvider><CommunicationGroup><OpcUaCommunicationGroup><ServerInterfaceGroup><ServerInterfaceGroup>"
            + "<ServerInterfaces><ServerInterface Name='Line_UA' /></ServerInterfaces><SimaticInterfaces><SimaticInterface Name='SIMATIC_IF' /></SimaticInterfaces>"
            + "<ReferenceNamespaces><ReferenceNamespace Name='PackML' /></ReferenceNamespaces>"
            + "<AccessControl><OpcUaAccessControl><RoleMappings><RoleMapping Name='Operator'><NamespacePermissions><NamespacePermission NamespaceIndex='3' Read='true' /></NamespacePermissions></RoleMapping></RoleMappings></OpcUaAccessControl></AccessControl>"
            + "</ServerInterfaceGroup></ServerInterfaceGroup></OpcUaCommunicationGroup></CommunicationGroup></OpcUaProvider></Services>"
            + "<BlockGroup><PlcBlockSystemGroup><Blocks><FB Name='Motor_FB' /><FC Name='Valve_FC' /></Blocks></PlcBlockSystemGroup></BlockGroup>"
            + "<TagTableGroup><PlcTagTableSystemGroup><TagTables><PlcTagTable Name='Motors'><Tags><PlcTag Name='Start' /></Tags></PlcTagTable></TagTables></PlcTagTableSystemGroup></TagTableGroup>"
            + "<WatchAndForceTableGroup><PlcWatchAndForceTableSystemGroup><WatchTables><PlcWatchTable Name='Watch_1' /></WatchTables><ForceTables><PlcForceTable Name='Force_1' /></ForceTables>"
            + "<Groups><PlcWatchAndForceTableUserGroup Name='Lab'><WatchTables><PlcWatchTable Name='Watch_2' /></WatchTables></PlcWatchAndForceTableUserGroup></Groups></PlcWatchAndForceTableSystemGroup></WatchAndForceTableGroup>";

        /// <summary>
        /// Project-level syslog server and two password policies. PlcPasswordPolicyService exposes
        /// only PasswordPolicyEnabled. PasswordPolicyConfigurator holds MinimumLength 10 with aging
        /// off. No LegacyPlcPasswordPolicyService is present, which is why the "legacy" kind is
        /// reported unsupported.
        /// </summary>
        const string Policies = "<SyslogServerProvider><Servers><SyslogServer Name='log1' Address='127.0.0.1' Port='514' /></Servers></SyslogServerProvider>"
            + "<PlcPasswordPolicyService PasswordPolicyEnabled='false' /><PasswordPolicyConfigurator MinimumLength='10' EnablePasswordAging='false' />";

        /// <summary>
        /// One device item with SimpleWebserverUserManagement containing the given user elements.
        /// Concatenating two calls puts two such modules under Scale_1's rack.
        /// </summary>
        static string Module(string name, string users) =>
            "<DeviceItem Name='" + name + "'><Services><SimpleWebserverUserManagement><WebserverUsers>" + users + "</WebserverUsers></SimpleWebserverUserManagement></Services></DeviceItem>";

        /// <summary>
        /// One local session with two markings: Valve_FC marked by others and table Motors
        /// conflicted. Passing sessions as "" removes the session, and the marking verbs refuse to
        /// run without it.
        /// </summary>
        const string Markings = "<LocalSessions><LocalSession Name='LS'><MarkingService><MarkingService><Markings>"
            + "<Marking Type='FC' Object='Valve_FC' MarkState='MarkedByOthers' /><Marking Type='PlcTagTable' Object='Motors' MarkState='Conflicted' /></Markings></MarkingService></MarkingService></LocalSession></LocalSessions>";

        /// <summary>
        /// A portal with one project: PLC_1 (CPU services, OPC UA, blocks, tables), Scale_1 (a module with
        /// simple webserver users), UMAC and a VCI workspace rooted in <paramref name="root"/>.
        /// </summary>
        static string State(string root, string projectServices = null, string sessions = Markings, string modules = null)
        {
            // The default project services are UMAC, the policies and a workspace tree. Main is in
            // the system group with RootPath root/ws and two file formats; Trial is in the user
            // group Lab. A non-null projectServices replaces all three: "" drops UMAC, and Umac
            // alone drops version control.
            string services = projectServices ?? Umac + Policies + "<VersionControlInterface><WorkspaceGroup><WorkspaceSystemGroup><Workspaces>"
                + "<Workspace Name='Main' RootPath='" + Path.Combine(root, "ws") + "' FileFormats='SimaticML,Scl' /></Workspaces>"
                + "<Groups><WorkspaceUserGroup Name='Lab'><Workspaces><Workspace Name='Trial' /></Workspaces></WorkspaceUserGroup></Groups></WorkspaceSystemGroup></WorkspaceGroup></VersionControlInterface>";
            // The whole portal. PLC_1 puts its software and the CPU services on one item. Scale_1
            // holds the modules under Rack; by default there is one module, WP341, with a single
            // user. Drive_1 has drive object 2, with UMAC and drive data encryption both off.
            // Attribute values are in single quotes, so the root path is inserted inside single
            // quotes.
            string xml = "<TiaPortal Id='4242'>" + sessions + "<Projects><Project Name='P'><Services>" + services + "</Services><Devices>"
                + "<Device Name='PLC_1'><DeviceItems><DeviceItem Name='PLC_1'><Services><SoftwareContainer><Software><PlcSoftware Name='PLC_1'>" + Software
                + "</PlcSoftware></Software></SoftwareContainer>" + Cpu + "</Services></DeviceItem></DeviceItems></Device>"
                + "<Device Name='Scale_1'><DeviceItems><DeviceItem Name='Rack'><DeviceItems>" + (modules ?? Module("WP341", "<SimpleWebserverUser Name='service' Active='true' Permissions='Read' />"))
                + "</DeviceItems></DeviceItem></DeviceItems></Device>"
                + "<Device Name='Drive_1'><DeviceItems><DeviceItem Name='S200'><Services><DriveObjectContainer><DriveObjects><DriveObject Name='Axis' DriveObjectNumber='2'><Security><Security>"
                + "<UmacConfiguration><DriveUmacConfiguration UmacActive='false' /></UmacConfiguration><DriveDataEncryption><DriveDataEncryption EncryptionActive='false' /></DriveDataEncryption>"
                + "</Security></Security></DriveObject></DriveObjects></DriveObjectContainer></Services></DeviceItem></DeviceItems></Device>"
                + "</Devices></Project></Projects></TiaPortal>";
            string file = Path.Combine(root, "portal.xml");
            File.WriteAllText(file, xml);
            // Points the TIA_STANDIN environment variable at the file, so every later Cli call in
            // the test reads this state.
            Environment.SetEnvironmentVariable("TIA_STANDIN", file);
            // The path is returned so a test can inspect the state file after a verb.
            return file;
        }

        // ---- UMAC ----

        [Fact]
        public void ListUsersNamesEveryKindWithRoles()
        {
            State(Cli.Dir());
            var a = Cli.Ok("list-users");
            // Each user is rendered as name:kind:roles. Project users come before UMC users, and
            // the anonymous user is not in this list.
            Assert.Equal(new[] { "alice:project:Engineer", "bob:umc-user:Operator" }, a["users"].Select(u => u["name"] + ":" + u["kind"] + ":" + string.Join(",", u["roles"])));
            Assert.Equal("Anonymous", (string)a["anonymousUser"]);
        }

        [Fact]
        public void ListRolesCarriesTheirEngineeringRights()
        {
            State(Cli.Dir());
            var a = Cli.Ok("list-roles");
            // The system role comes first and carries the rights named in its EngineeringRights.
            Assert.Equal("OpenProject", (string)a["roles"][0]["engineeringRights"][0]);
            Assert.Equal("custom", (string)a["roles"][1]["kind"]);
        }

        [Fact]
        public void ListDeviceRightsGivesTheRightsEachRoleHoldsOnTheDevice()
        {
            State(Cli.Dir());
            var a = Cli.Ok("list-device-rights", "--device", "plc_1");
            // The device name matches regardless of case. Each role is paired with the rights
            // named in its DeviceRights.
            Assert.Equal("Engineer:FullAccess Operator:Web", string.Join(" ", a["devices"][0]["assignedByRole"].Select(r => r["role"] + ":" + r["rights"][0]["name"])));
            // "available" lists both rights that the UmacDevice offers.
            Assert.Equal(2, a["devices"][0]["available"].Count());
            // Scale_1 has no UmacDevice service, so the request is refused.
            Assert.Contains("does not exist or does not expose UmacDevice", Cli.Error("list-device-rights", "--device", "Scale_1"));
        }

        [Fact]
        public void WithoutUmacTheListsAnswerUnsupported()
        {
            State(Cli.Dir(), projectServices: "");
            var a = Cli.Ok("list-roles");
            Assert.False((bool)a["supported"]);
            // With UMAC missing, the listing still succeeds: supported is false and the list is
            // empty.
            Assert.Empty(a["roles"]);
        }

        // ---- Version control ----

        [Fact]
        public void ListWorkspacesWalksTheGroups()
        {
            State(Cli.Dir());
            var a = Cli.Ok("list-workspaces", "--objects");
            // Main is in the system group, so its group is empty; Trial reports its user group
            // Lab.
            Assert.Equal("Main: Trial:Lab", string.Join(" ", a["workspaces"].Select(w => w["name"] + ":" + w["group"])));
            // --objects adds an object list, which is empty because nothing has been connected
            // yet.
            Assert.Empty(a["workspaces"][0]["objects"]);
        }

        [Fact]
        public void AddWorkspaceCreatesItsFolderOrReusesTheNamedOne()
        {
            string root = Cli.Dir();
            State(root);
            string dir = Path.Combine(root, "new");
            Assert.Equal("create", (string)Cli.Ok("add-workspace", "--name", "New", "--dir", dir, "--language", "de-DE")["action"]);
            // The dry run reports "create" but leaves the folder uncreated.
            Assert.False(Directory.Exists(dir));
            Cli.Ok("add-workspace", "--name", "New", "--dir", dir, "--language", "de-DE", "--apply");
            Assert.True(Directory.Exists(dir));
            // The new workspace is listed second, before Trial, so workspaces of the system group
            // come before those in user groups.
            Assert.Equal("de-DE", (string)Cli.Ok("list-workspaces")["workspaces"][1]["language"]);
            // An existing name gives "reuse" even without --dir.
            Assert.Equal("reuse", (string)Cli.Ok("add-workspace", "--name", "Trial")["action"]);
        }

        [Fact]
        public void DeleteWorkspaceNeedsAKnownName()
        {
            State(Cli.Dir());
            // The error lists every known workspace, including those in user groups.
            Assert.Equal("Workspace 'Nope' not found. Known: Main, Trial", Cli.Error("delete-workspace", "--name", "Nope"));
            Cli.Ok("delete-workspace", "--name", "Trial", "--apply");
            Assert.Equal(1, (int)Cli.Ok("list-workspaces")["count"]);
        }

        [Fact]
        public void AddWorkspaceObjectExportsTheBlockIntoTheRoot()
        {
            string root = Cli.Dir();
            State(root);
            var a = Cli.Ok("add-workspace-object", "--workspace", "Main", "--block", "Motor_FB", "--apply");
            // With no --format the block uses the first of Main's FileFormats.
            Assert.Equal("SimaticML", (string)a["format"]);
            // The block is exported under Main's RootPath as name.xml.
            Assert.True(File.Exists(Path.Combine(root, "ws", "Motor_FB.xml")));
            // The block is already connected, so a second add reports "reuse".
            Assert.Equal("reuse", (string)Cli.Ok("add-workspace-object", "--workspace", "Main", "--block", "Motor_FB")["action"]);
            // The verb's own --format is a file format, not the answer's.
            Assert.Equal("Scl", (string)Cli.Ok("add-workspace-object", "--workspace", "Main", "--block", "Motor_FB", "--format", "Scl")["format"]);
            // An unknown block is refused before any workspace change.
            Assert.Equal("Block 'Ghost' not found.", Cli.Error("add-workspace-object", "--workspace", "Main", "--block", "Ghost"));
        }

        [Fact]
        public void SyncWorkspaceBringsAnEditedFileIntoTheProject()
        {
            string root = Cli.Dir();
            State(root);
            Cli.Ok("add-workspace-object", "--workspace", "Main", "--block", "Motor_FB", "--apply");
            // Overwrites the exported file so the workspace copy differs from the project.
            File.WriteAllText(Path.Combine(root, "ws", "Motor_FB.xml"), "<edited />");
            var dry = Cli.Ok("sync-workspace", "--workspace", "Main", "--to", "project");
            // The dry run compares the two copies and reports "Different".
            Assert.Equal("Different", (string)dry["objects"][0]["compare"]);
            // "motor_fb" selects Motor_FB regardless of case. After a sync into the project, the
            // two copies compare "Identical".
            Assert.Equal("Identical", (string)Cli.Ok("sync-workspace", "--workspace", "Main", "--block", "motor_fb", "--to", "project", "--apply")["objects"][0]["result"]);
            // The edited text is stored inside the state XML, with its markup escaped.
            Assert.Contains("&lt;edited /&gt;", File.ReadAllText(Path.Combine(root, "portal.xml")));
            // Pump is not connected to Main, so the sync is refused.
            Assert.Equal("Object 'Pump' is not connected to workspace 'Main'.", Cli.Error("sync-workspace", "--workspace", "Main", "--block", "Pump", "--to", "workspace"));
        }

        [Fact]
        public void WithoutVciListingSaysSoAndWritesAreRefused()
        {
            State(Cli.Dir(), projectServices: Umac);
            Assert.False((bool)Cli.Ok("list-workspaces")["supported"]);
            // Listing reports supported=false, while a write is refused with an error.
            Assert.StartsWith("GetService<VersionControlInterface> returned null", Cli.Error("add-workspace", "--name", "X", "--apply"));
        }

        // ---- Webserver ----

        [Fact]
        public void ListWebserverUsersShowsTheirPermissions()
        {
            State(Cli.Dir());
            Assert.Equal("ReadTags", (string)Cli.Ok("list-webserver-users")["users"][0]["permissions"]);
        }

        [Fact]
        public void SetWebserverUserCreatesWithPermissionsAndPassword()
        {
            State(Cli.Dir());
            // Creating a user needs --password; updating an existing one does not, as the admin
            // update below shows.
            Assert.StartsWith("--password is required to create", Cli.Error("set-webserver-user", "--name", "op", "--permissions", "ReadTags"));
            // Permissions outside the known set are refused.
            Assert.StartsWith("invalid --permissions 'Root'", Cli.Error("set-webserver-user", "--name", "op", "--permissions", "Root", "--password", "pw"));
            // "readtags" is normalised to ReadTags, and several permissions are given
            // comma-separated.
            Cli.Ok("set-webserver-user", "--name", "op", "--permissions", "readtags,WriteTags", "--password", "pw", "--apply");
            var update = Cli.Ok("set-webserver-user", "--name", "admin", "--permissions", "WriteTags", "--apply");
            Assert.Equal("update", (string)update["action"]);
            // Users are listed in creation order, and several permissions are joined with ", ".
            Assert.Equal("admin:WriteTags op:ReadTags, WriteTags", string.Join(" ", Cli.Ok("list-webserver-users")["users"].Select(u => u["userName"] + ":" + u["permissions"])));
        }

        [Fact]
        public void DeleteWebserverUserRemovesAKnownOne()
        {
            State(Cli.Dir());
            // An unknown user is refused before anything is deleted.
            Assert.StartsWith("User 'ghost' does not exist", Cli.Error("delete-webserver-user", "--name", "ghost"));
            Cli.Ok("delete-webserver-user", "--name", "admin", "--apply");
            Assert.Equal(0, (int)Cli.Ok("list-webserver-users")["count"]);
        }

        [Fact]
        public void ListWebserverTablesFiltersByKind()
        {
            State(Cli.Dir());
            // Each rule is rendered as kind:table:access.
            Assert.Equal("watch:Watch_1:Read", string.Join(" ", Cli.Ok("list-webserver-tables")["rules"].Select(r => r["kind"] + ":" + r["table"] + ":" + r["access"])));
            // The only seeded rule is for a watch table, so the force filter gives nothing.
            Assert.Empty(Cli.Ok("list-webserver-tables", "--kind", "force")["rules"]);
        }

        [Fact]
        public void SetWebserverTableCreatesUpdatesAndRemovesRules()
        {
            State(Cli.Dir());
            // Watch_2 is in the user group Lab, so the table is found there and a new rule is
            // created.
            Assert.Equal("create", (string)Cli.Ok("set-webserver-table", "--kind", "watch", "--table", "Watch_2", "--access", "write", "--apply")["action"]);
            Assert.Equal("update", (string)Cli.Ok("set-webserver-table", "--kind", "watch", "--table", "Watch_1", "--access", "none", "--apply")["action"]);
            // Force_1 has no rule, so --remove reports "absent" instead of failing.
            Assert.Equal("absent", (string)Cli.Ok("set-webserver-table", "--kind", "force", "--table", "Force_1", "--remove", "--apply")["action"]);
            // Without --remove, --access must be given, even on a dry run.
            Assert.Equal("--access is required: none | read | write.", Cli.Error("set-webserver-table", "--kind", "force", "--table", "Force_1"));
            // Tables are checked against the PLC's watch and force tables.
            Assert.StartsWith("Table 'Watch_9' (kind watch) does not exist", Cli.Error("set-webserver-table", "--kind", "watch", "--table", "Watch_9", "--access", "read"));
            // Access values are given in lower case and stored capitalised.
            Assert.Equal("watch:Watch_1:None watch:Watch_2:Write", string.Join(" ", Cli.Ok("list-webserver-tables")["rules"].Select(r => r["kind"] + ":" + r["table"] + ":" + r["access"])));
        }

        [Fact]
        public void ListWebPagesReportsBothFeatures()
        {
            State(Cli.Dir());
            var a = Cli.Ok("list-web-pages");
            Assert.True((bool)a["systemWebPagesEnabled"]);
            Assert.Equal("Dash", (string)a["webApplications"][0]["name"]);
        }

        [Fact]
        public void SetSystemWebPagesWritesOnlyAChange()
        {
            State(Cli.Dir());
            // The pages start enabled, so "off" gives "disable".
            Assert.Equal("disable", (string)Cli.Ok("set-system-web-pages", "--state", "off", "--apply")["action"]);
            // "OFF" matches regardless of case. The earlier --apply was kept, so nothing changes
            // now.
            Assert.Equal("unchanged", (string)Cli.Ok("set-system-web-pages", "--state", "OFF")["action"]);
            // An invalid state value gives exit code 2.
            Assert.Equal(2, Cli.Run("set-system-web-pages", "--state", "maybe").Code);
        }

        [Fact]
        public void ListSimpleWebserverUsersGivesTheModulePath()
        {
            State(Cli.Dir());
            var a = Cli.Ok("list-simple-webserver-users", "--device", "Scale_1");
            // The item path is relative to the device, so the device name is left out.
            Assert.Equal("Rack/WP341", (string)a["modules"][0]["item"]);
            Assert.Equal("service", (string)a["modules"][0]["users"][0]["userName"]);
            // PLC_1 has no item with SimpleWebserverUserManagement.
            Assert.StartsWith("No device item of 'PLC_1' exposes SimpleWebserverUserManagement", Cli.Error("list-simple-webserver-users", "--device", "PLC_1"));
        }

        [Fact]
        public void SetSimpleWebserverUserChangesAnExistingUser()
        {
            State(Cli.Dir());
            Cli.Ok("set-simple-webserver-user", "--device", "Scale_1", "--name", "service", "--active", "off", "--permissions", "ReadWrite", "--password", "pw", "--apply");
            var user = Cli.Ok("list-simple-webserver-users", "--device", "Scale_1")["modules"][0]["users"][0];
            // Active and permissions are read back together as "False ReadWrite".
            Assert.Equal("False ReadWrite", user["active"] + " " + user["permissions"]);
            // The error names the module path where the user was looked for.
            Assert.StartsWith("User 'nobody' does not exist on 'Rack/WP341'", Cli.Error("set-simple-webserver-user", "--device", "Scale_1", "--name", "nobody"));
        }

        [Fact]
        public void SetSimpleWebserverUserWantsItemWhenSeveralModulesHaveUsers()
        {
            State(Cli.Dir(), modules: Module("WP341", "<SimpleWebserverUser Name='s' />") + Module("WP351", "<SimpleWebserverUser Name='s' />"));
            // Both modules hold a user named "s", so the module must be chosen with --item.
            Assert.EndsWith("Rack/WP341, Rack/WP351. Pass --item.", Cli.Error("set-simple-webserver-user", "--device", "Scale_1", "--name", "s", "--active", "on"));
            // The bare item name WP351 is enough, and without --apply nothing is applied.
            Assert.False((bool)Cli.Ok("set-simple-webserver-user", "--device", "Scale_1", "--item", "WP351", "--name", "s")["applied"]);
        }

        // ---- OPC UA ----

        [Fact]
        public void ListOpcuaFiltersByKindAndName()
        {
            State(Cli.Dir());
            // One interface of each kind gives a count of 3.
            Assert.Equal(3, (int)Cli.Ok("list-opcua")["count"]);
            // --like matches regardless of case, within the chosen kind.
            Assert.Equal("SIMATIC_IF", (string)Cli.Ok("list-opcua", "--kind", "simatic", "--like", "simatic")["interfaces"][0]["name"]);
        }

        [Fact]
        public void ListOpcuaAccessShowsRolePermissions()
        {
            State(Cli.Dir());
            var p = Cli.Ok("list-opcua-access")["roles"][0]["permissions"][0];
            // The mapping has no Write attribute, and it is reported as False.
            Assert.Equal("3 True False", p["index"] + " " + p["read"] + " " + p["write"]);
        }

        [Fact]
        public void ExportOpcuaWritesTheInterfaceXml()
        {
            string root = Cli.Dir();
            State(root);
            var a = Cli.Ok("export-opcua", "--kind", "simatic", "--name", "SIMATIC_IF", "--out-dir", root);
            // The file is named after the interface and written into --out-dir.
            Assert.Contains("SIMATIC_IF", File.ReadAllText(Path.Combine(root, "SIMATIC_IF.xml")));
            // Export matches names exactly: "simatic_if" does not find the interface.
            Assert.StartsWith("OPC UA interface 'simatic_if' (kind simatic) does not exist", Cli.Error("export-opcua", "--kind", "simatic", "--name", "simatic_if", "--out-dir", root));
        }

        [Fact]
        public void ImportOpcuaReplacesAServerInterfaceAndExportGivesItBack()
        {
            string root = Cli.Dir(), file = Path.Combine(root, "line.xml");
            State(root);
            File.WriteAllText(file, "<UANodeSet><NamespaceUris><Uri>http://plant/line</Uri></NamespaceUris></UANodeSet>");
            // Importing onto an existing server interface reports "override".
            Assert.Equal("override", (string)Cli.Ok("import-opcua", "--kind", "server", "--name", "Line_UA", "--file", file, "--apply")["action"]);
            Cli.Ok("export-opcua", "--kind", "server", "--name", "Line_UA", "--file", Path.Combine(root, "out.xml"));
            // Exporting after the import gives back the imported file unchanged.
            Assert.Equal(File.ReadAllText(file), File.ReadAllText(Path.Combine(root, "out.xml")));
            // A reference namespace needs the nodeset file to be created.
            Assert.Equal("reference requires --file (Create needs the nodeset XML).", Cli.Error("import-opcua", "--kind", "reference", "--name", "DI"));
            // The simatic kind cannot be imported, and the verb exits with code 2.
            Assert.Equal(2, Cli.Run("import-opcua", "--kind", "simatic", "--name", "X").Code);
        }

        [Fact]
        public void DeleteOpcuaNeedsTheExactName()
        {
            State(Cli.Dir());
            // Delete matches names exactly, so the lower-case name is refused even with --apply.
            Assert.StartsWith("OPC UA interface 'packml'", Cli.Error("delete-opcua", "--kind", "reference", "--name", "packml", "--apply"));
            Cli.Ok("delete-opcua", "--kind", "reference", "--name", "PackML", "--apply");
            Assert.Equal(0, (int)Cli.Ok("list-opcua", "--kind", "reference")["count"]);
        }

        [Fact]
        public void ListOpcuaUsersNamesThem()
        {
            State(Cli.Dir());
            Assert.Equal("ua", (string)Cli.Ok("list-opcua-users")["users"][0]["userName"]);
        }

        [Fact]
        public void SetOpcuaUserCreatesOrUpdatesAndKeepsNoClearPassword()
        {
            string file = State(Cli.Dir());
            Assert.Equal("create", (string)Cli.Ok("set-opcua-user", "--name", "op", "--password", "s3cret", "--apply")["action"]);
            // Setting an existing user reports "update"; without --apply nothing is written.
            Assert.Equal("update", (string)Cli.Ok("set-opcua-user", "--name", "ua", "--password", "x")["action"]);
            // Two users: the seeded one and the newly created one.
            Assert.Equal(2, (int)Cli.Ok("list-opcua-users")["count"]);
            // The clear password never reaches the state file.
            Assert.DoesNotContain("s3cret", File.ReadAllText(file));
        }

        [Fact]
        public void DeleteOpcuaUserRefusesAnUnknownOne()
        {
            State(Cli.Dir());
            // An unknown user is refused before anything is deleted.
            Assert.StartsWith("OPC UA user 'ghost' does not exist", Cli.Error("delete-opcua-user", "--name", "ghost"));
            Cli.Ok("delete-opcua-user", "--name", "ua", "--apply");
            Assert.Equal(0, (int)Cli.Ok("list-opcua-users")["count"]);
        }

        // ---- Marking ----

        [Fact]
        public void ListMarkingsAllOrConflicted()
        {
            State(Cli.Dir());
            // Both seeded markings are counted.
            Assert.Equal(2, (int)Cli.Ok("list-markings")["count"]);
            // --conflicted keeps only the marking whose state is Conflicted.
            Assert.Equal("Motors", (string)Cli.Ok("list-markings", "--conflicted")["markings"][0]["object"]);
        }

        [Fact]
        public void MarkStateResolvesTheSymbol()
        {
            State(Cli.Dir());
            var a = Cli.Ok("mark-state", "--name", "Valve_FC");
            // The name is resolved to an object kind, and the session's marking is reported for
            // it.
            Assert.Equal("block MarkedByOthers", a["kind"] + " " + a["markState"]);
            // A tag name resolves to kind "tag", so tags are searched as well as blocks.
            Assert.Equal("tag", (string)Cli.Ok("mark-state", "--name", "Start")["kind"]);
            // The error lists the kinds that were searched.
            Assert.Equal("Symbol 'Ghost' not found (block, tag, table or type).", Cli.Error("mark-state", "--name", "Ghost"));
        }

        [Fact]
        public void MarkObjectMarksAndConflictsWithAnotherUsersMark()
        {
            State(Cli.Dir());
            // Without --apply nothing is marked.
            Assert.False((bool)Cli.Ok("mark-object", "--name", "Motor_FB")["applied"]);
            // An unmarked object becomes MarkedByMe.
            Assert.Equal("MarkedByMe", (string)Cli.Ok("mark-object", "--name", "Motor_FB", "--apply")["markState"]);
            // Marking an object already marked by others gives Conflicted.
            Assert.Equal("Conflicted", (string)Cli.Ok("mark-object", "--name", "Valve_FC", "--apply")["markState"]);
            // Three markings: the two seeded ones and the new Motor_FB mark.
            Assert.Equal(3, (int)Cli.Ok("list-markings")["count"]);
        }

        [Fact]
        public void UnmarkObjectDropsOnlyOwnMarks()
        {
            State(Cli.Dir());
            // Unmarking a conflicted object removes only this user's part, which leaves
            // MarkedByOthers.
            Assert.Equal("MarkedByOthers", (string)Cli.Ok("unmark-object", "--name", "Motors", "--apply")["markState"]);
            // An object marked only by others stays as it was.
            Assert.Equal("MarkedByOthers", (string)Cli.Ok("unmark-object", "--name", "Valve_FC", "--apply")["markState"]);
            // After the unmark no marking is conflicted any more.
            Assert.Equal(0, (int)Cli.Ok("list-markings")["conflicted"]);
        }

        [Fact]
        public void MarkingRefusesASingleUserProject()
        {
            State(Cli.Dir(), sessions: "");
            // Without a local session, the marking verbs are refused.
            Assert.StartsWith("Marking only exists inside a multiuser local session", Cli.Error("list-markings"));
        }
        // ---- Certificates, syslog, password policies, drive security ----

        [Fact]
        public void ListCertificatesShowsTheStore()
        {
            State(Cli.Dir());
            var a = Cli.Ok("list-certificates");
            Assert.Equal("PLC_1", (string)a["certificates"][0]["subjectCommonName"]);
            // The certificates are listed even though certificate management reports
            // supported=false.
            Assert.False((bool)a["management"]["supported"]);
        }

        [Fact]
        public void CreateCertificateNeedsTheMasterSecretThenAmendsTheTemplate()
        {
            State(Cli.Dir());
            Environment.SetEnvironmentVariable("TIA_TEST_PW", "s3cret");
            // Creating a certificate is refused until the master secret is set; the error ends
            // with the command that sets it.
            Assert.EndsWith("set-plc-access --secret on --password-env VAR --apply.", Cli.Error("create-certificate"));
            // The secret password is passed as the name of an environment variable, not as the
            // value itself.
            Cli.Ok("set-plc-access", "--secret", "on", "--password-env", "TIA_TEST_PW", "--apply");
            var a = Cli.Ok("create-certificate", "--common-name", "plc1.local", "--san", "Dns:plc1.local", "--valid-until", "2031-06-30", "--apply");
            // The template keeps its seeded alternative name first, and the given one follows it.
            Assert.Equal("IP:127.0.0.1", (string)a["template"]["subjectAlternativeNames"][0]);
            // count is 2: the seeded certificate and the new one. validUntil comes back as a date.
            Assert.Equal("2 plc1.local 2031-06-30", a["count"] + " " + a["certificate"]["subjectCommonName"] + " " + ((DateTime)a["certificate"]["validUntil"]).ToString("yyyy-MM-dd"));
            // The error lists the valid usage values, starting with Tls.
            Assert.StartsWith("invalid --usage 'None'. Values: Tls,", Cli.Error("create-certificate", "--usage", "None"));
        }

        /// <summary>
        /// An alternative name is split at its first colon. The part before it must be a known
        /// type, matched regardless of case and rewritten capitalised. Everything after the colon
        /// is kept, including further colons, as the IPv6 and URN cases show. A value with no
        /// colon, an empty type or an unknown type is refused.
        /// </summary>
        [Theory]
        [InlineData("IP:fe80::1", "IP:fe80::1")]
        [InlineData("uri:urn:a:b", "Uri:urn:a:b")]
        [InlineData("fe80", null)]
        [InlineData(":x", null)]
        [InlineData("Phone:1", null)]
        public void SanSplitsAtTheFirstColonIntoAKnownType(string san, string parsed)
        {
            State(Cli.Dir(), sessions: "");
            Environment.SetEnvironmentVariable("TIA_TEST_PW", "s3cret");
            Cli.Ok("set-plc-access", "--secret", "on", "--password-env", "TIA_TEST_PW", "--apply");
            // Without --apply, the parsed alternative name is shown in the answer's "set" object.
            var r = Cli.Run("create-certificate", "--san", san);
            if (parsed == null) Assert.StartsWith("invalid --san '", (string)r.Answer["error"]);
            else Assert.Equal(parsed, (string)r.Answer["set"]["subjectAlternativeNames"][0]);
        }

        [Fact]
        public void ListSyslogShowsProjectAndCpu()
        {
            State(Cli.Dir());
            var a = Cli.Ok("list-syslog");
            // Syslog is reported at project level from SyslogServerProvider and at CPU level from
            // the PLC's configuration.
            Assert.Equal("log1 514", a["project"]["servers"][0]["name"] + " " + a["cpu"]["servers"][0]["port"]);
        }

        [Fact]
        public void PasswordPolicyWritesTheNamedKind()
        {
            State(Cli.Dir());
            // No LegacyPlcPasswordPolicyService is present, so "legacy" is reported unsupported.
            Assert.False((bool)Cli.Ok("password-policy")["legacy"]["supported"]);
            // Setting names match regardless of case, and spaces around "=" are trimmed. "1" is
            // accepted for the Boolean.
            var a = Cli.Ok("password-policy", "--kind", "umac", "--set", "minimumlength = 12", "--set", "EnablePasswordAging=1", "--apply");
            Assert.Equal("12 True", a["umac"]["MinimumLength"] + " " + a["umac"]["EnablePasswordAging"]);
            // The new MinimumLength of 12 is kept in the state.
            Assert.Equal(12, (int)Cli.Ok("password-policy")["umac"]["MinimumLength"]);
        }

        /// <summary>
        /// Each case fails at a different check: the kind is missing, the setting is unknown in the
        /// chosen policy, the service is missing, the number is out of range, the Boolean is
        /// invalid, or the name is empty. The "plus" kind knows only PasswordPolicyEnabled.
        /// </summary>
        [Theory]
        [InlineData(null, "MinimumLength=3", "--kind is required to write")]
        [InlineData("plus", "MinimumLength=3", "Setting 'MinimumLength' does not exist in this policy. Known ones: PasswordPolicyEnabled.")]
        [InlineData("legacy", "MinimumLength=3", "This project does not expose LegacyPlcPasswordPolicyService.")]
        [InlineData("umac", "MinimumLength=40000", "MinimumLength is numeric, got '40000'.")]
        [InlineData("umac", "EnablePasswordAging=yes", "EnablePasswordAging is a boolean: true | false.")]
        [InlineData("umac", "=3", "--set expects NAME=VALUE, got: '=3'.")]
        public void PasswordPolicyRefusesWrongKindsNamesAndValues(string kind, string set, string error)
        {
            State(Cli.Dir());
            var args = new System.Collections.Generic.List<string> { "password-policy", "--set", set, "--apply" };
            // --kind is added only when the case gives one, so the first case runs without it.
            if (kind != null) args.AddRange(new[] { "--kind", kind });
            Assert.StartsWith(error, Cli.Error(args.ToArray()));
        }

        [Fact]
        public void SetDriveSecuritySwitchesUmacAndRefusesAWrongEncryptionPassword()
        {
            State(Cli.Dir());
            Environment.SetEnvironmentVariable("TIA_TEST_PW", "k3y");
            Environment.SetEnvironmentVariable("TIA_TEST_BAD", "nope");
            // Switching UMAC on turns the drive's UmacActive to "True".
            Assert.Equal("True", (string)Cli.Ok("set-drive-security", "--device", "Drive_1", "--umac", "on", "--apply")["attributesAfter"]["UmacActive"]);
            // The right password enables drive data encryption.
            Assert.True((bool)Cli.Ok("set-drive-security", "--device", "Drive_1", "--dde", "on", "--password-env", "TIA_TEST_PW", "--apply")["accepted"]);
            // A wrong password is answered with accepted=false instead of an error.
            Assert.False((bool)Cli.Ok("set-drive-security", "--device", "Drive_1", "--dde", "off", "--password-env", "TIA_TEST_BAD", "--apply")["accepted"]);
            // The encryption switch needs a password.
            Assert.StartsWith("--dde needs the encryption password", Cli.Error("set-drive-security", "--device", "Drive_1", "--dde", "on"));
            // Exactly one of the two switches must be given.
            Assert.Equal("set-drive-security takes --umac on|off or --dde on|off, exactly one.", Cli.Error("set-drive-security", "--device", "Drive_1"));
        }

        // ---- CPU access ----

        [Fact]
        public void ListPlcAccessListsEveryServiceKey()
        {
            State(Cli.Dir());
            var a = Cli.Ok("list-plc-access");
            // Each CPU service appears under its own key with its attributes.
            Assert.Equal("FullAccess", (string)a["services"]["accessLevel"]["PlcAccessLevel"]);
            // The seeded CPU has no access-control service, so it is reported unsupported.
            Assert.False((bool)a["services"]["accessControl"]["supported"]);
            // The master-secret service lists MasterSecretConfiguration as read-only.
            Assert.Equal("MasterSecretConfiguration", (string)a["services"]["masterSecret"]["readOnly"][0]);
        }

        [Fact]
        public void SetPlcAccessWritesByNameAndRefusesAmbiguousOrReadOnlyOnes()
        {
            State(Cli.Dir());
            // "plcaccesslevel" matches regardless of case. MaximumLoginAttempts already holds 5,
            // so that change is skipped.
            var a = Cli.Ok("set-plc-access", "--set", "plcaccesslevel=ReadAccess", "--set", "MaximumLoginAttempts=5", "--apply");
            Assert.Equal("already set", (string)a["changes"][1]["skipped"]);
            Assert.Equal("ReadAccess", (string)Cli.Ok("list-plc-access")["services"]["accessLevel"]["PlcAccessLevel"]);
            // A name present in more than one service is refused, and the error lists those
            // services.
            Assert.Contains("exists in accessLevel and accountLocking and masterSecret", Cli.Error("set-plc-access", "--set", "Name=x"));
            // MasterSecretConfiguration cannot be written through --set; only the --secret switch
            // changes it.
            Assert.StartsWith("Property 'MasterSecretConfiguration' does not exist (or is read-only)", Cli.Error("set-plc-access", "--set", "MasterSecretConfiguration=None"));
        }

        [Fact]
        public void SecretSwitchNeedsThePasswordAndTheRightOneToSwitchOff()
        {
            State(Cli.Dir());
            Environment.SetEnvironmentVariable("TIA_TEST_PW", "s3cret");
            Environment.SetEnvironmentVariable("TIA_TEST_BAD", "nope");
            // The secret switch needs the password.
            Assert.StartsWith("--secret needs the password", Cli.Error("set-plc-access", "--secret", "on"));
            // With the password given, the configuration goes from WithoutPassword to
            // WithPassword.
            Assert.Equal("WithPassword", (string)Cli.Ok("set-plc-access", "--secret", "on", "--password-env", "TIA_TEST_PW", "--apply")["secret"]["now"]);
            // Switching on again is skipped.
            Assert.StartsWith("already WithPassword", (string)Cli.Ok("set-plc-access", "--secret", "on", "--password-env", "TIA_TEST_PW")["secret"]["skipped"]);
            // Switching off checks the password against the one that was set.
            Assert.Equal("The password is wrong.", Cli.Error("set-plc-access", "--secret", "off", "--password-env", "TIA_TEST_BAD", "--apply"));
            // The right password returns the configuration to None.
            Assert.Equal("None", (string)Cli.Ok("set-plc-access", "--secret", "off", "--password-env", "TIA_TEST_PW", "--apply")["secret"]["now"]);
            Assert.Equal("already None", (string)Cli.Ok("set-plc-access", "--secret", "off", "--password-env", "TIA_TEST_PW")["secret"]["skipped"]);
        }

        [Fact]
        public void ExportResourcesWritesTheFileOnlyWithApply()
        {
            string root = Cli.Dir(), file = Path.Combine(root, "out", "res.json");
            State(root);
            // The dry run reports the current priority, 15, not the requested 20.
            Assert.Equal(15, (int)Cli.Ok("export-resources", "--file", file, "--set", "PlcPriority=20")["plcPriority"]);
            // Without --apply no file is written.
            Assert.False(File.Exists(file));
            Cli.Ok("export-resources", "--file", file, "--set", "PlcPriority=20", "--apply");
            // With --apply the JSON holds the new priority. The "out" folder is never created by
            // the test itself.
            Assert.Contains("\"PlcPriority\": 20", File.ReadAllText(file));
            // Only writable properties of ResourceAssignment can be set.
            Assert.StartsWith("ResourceAssignment has no writable property 'Priority'", Cli.Error("export-resources", "--file", file, "--set", "Priority=1"));
        }

        [Fact]
        public void UpdateModuleDescriptionUpdatesOnceThenSkips()
        {
            State(Cli.Dir());
            // The first update succeeds.
            Assert.True((bool)Cli.Ok("update-module-description", "--apply")["updated"]);
            // The second update is skipped, since no newer description is installed.
            Assert.Equal("no newer module description installed", (string)Cli.Ok("update-module-description", "--apply")["skipped"]);
            // --device looks for no PLC, so a second PLC in the project does not ask for --plc.
            State(Cli.Dir(), modules: "<DeviceItem Name='CPU_2'><Services><SoftwareContainer><Software><PlcSoftware Name='PLC_2' /></Software></SoftwareContainer></Services></DeviceItem>");
            // Scale_1 now holds only the CPU item, and that item has no ModuleDescriptionUpdater.
            Assert.Equal("Device 'Scale_1' has no item that exposes ModuleDescriptionUpdater.", Cli.Error("update-module-description", "--device", "Scale_1"));
        }
    }
}
