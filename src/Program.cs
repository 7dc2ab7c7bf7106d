/*
 * Runs the command-line tool. Each run looks up one verb in a table of usage lines, parses and
 * checks its options against that line, passes the gates that must hold before any attach, calls
 * the verb, and prints its answer as indented JSON. Run calls Find, then Prepare for the option,
 * selection, Openness and study checks. Execute asks the lazily built Attached for a session only
 * when the verb needs the Portal, and Answer or Fail shape the output and exit code: 0 on success,
 * 1 for an error answer or exception, 2 for a refusal. The batch verb pushes each line of a steps
 * file through the same Find, Prepare and Execute path, sharing the one Attached that Run hands it
 * through Options. Ops.NoBackup is static state that every Prepare sets again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Tia.Core
{
    // The start: one verb per run, its options, the gates before attach, the attach, the answer.
    public static class Program
    {
        // What a verb needs before it runs: nothing, the attached Portal, or the project open in it.
        enum Needs { None, Portal, Project }

        /// <summary>
        /// One row of the verb table. Its usage line is at once the help text, the source of the
        /// verb's name and the rule set that Options.Check enforces.
        /// </summary>
        sealed class Verb
        {
            /// <summary>
            /// Name holds the one or two leading words that Find compares with the command line. V
            /// cuts it from the front of Usage, so it is always a prefix of its own usage line.
            /// </summary>
            public string Name, Usage;
            /// <summary>
            /// Execute reads this to decide whether a session is asked for at all. Attached.Session
            /// reads it to decide whether an open project is also required.
            /// </summary>
            public Needs Needs;
            /// <summary>
            /// Receives the parsed options and the session, which is null for Needs.None verbs. The
            /// returned object becomes the answer, and a dictionary with a non-null 'error' key
            /// makes the exit code 1.
            /// </summary>
            public Func<Options, TiaSession, object> Call;
            // A verb whose usage line has a --format of its own (a file format) owns the option.
            public bool OwnsFormat { get { return Usage.Contains("--format "); } }
        }

        /// <summary>
        /// Builds one table row. The name is derived from the usage here, so each verb is written
        /// once and its name always matches the start of its help line.
        /// </summary>
        static Verb V(string usage, Needs needs, Func<Options, TiaSession, object> call)
        {
            // The name is the usage line up to its first option: "kb header --file PATH" is "kb header".
            string[] words = usage.Split(' ');
            // The first word is always kept, even when it starts with '-'; that is how '-v' gets
            // its name. Later words are kept until one begins with '-' or '['. For 'list-sources
            // [--plc NAME]' the name is 'list-sources', and for 'kb read --file PATH' it is 'kb
            // read'.
            string name = string.Join(" ", words.Take(1).Concat(words.Skip(1).TakeWhile(w => !w.StartsWith("-") && !w.StartsWith("["))));
            // The number of words in Name later tells Run and Batch how many leading arguments to
            // skip before option parsing starts.
            return new Verb { Name = name, Usage = usage, Needs = needs, Call = call };
        }

        // The verb table: usage line (the help line), what it needs, and the call.
        static readonly Verb[] Verbs =
        {
            // Start, help and portal-free verbs
            V("-v", Needs.None, (o, s) => new Dictionary<string, object> {
                { "openness", OpennessBuild.Major }, { "layout", OpennessBuild.Layout },
                { "features", OpennessBuild.Features.Split(' ') } }),
            V("env [--full]", Needs.None, (o, s) => PortalEnv.Run(o.Flag("full"))),
            V("licenses [--like TEXT] [--full]", Needs.None, (o, s) => Licenses.Run(o["like"], o.Flag("full"))),
            V("kb header --file PATH", Needs.None, (o, s) => KbHeader(o["file"])),
            V("kb read --file PATH", Needs.None, (o, s) => new Dictionary<string, object> { { "file", o["file"] }, { "text", KnowledgeBase.Read(o["file"]) } }),
            V("delete-project --dir DIR [--apply]", Needs.None, (o, s) => Paths.RemoveProject(Paths.DeletableProject(o["dir"]), o.Flag("apply"))),
            V("net-layout --dir DIR [--set FILE.json] [--apply]", Needs.None, (o, s) => NetLayout.Run(o["dir"], o["set"], o.Flag("apply"))),
            V("check-requirements --file REQUIREMENTS.json", Needs.None, (o, s) => Requirements.Check(ReadRequirements(o["file"]))),
            V("batch --steps FILE [--from N]", Needs.None, (o, s) => Batch(o)),

            // PLC program
            V("list-sources [--plc NAME] [--like TEXT]", Needs.Project, (o, s) => Sources.List(s.GetPlc(o["plc"]), o["like"])),
            V("add-source [--plc NAME] --file FILE [--name NAME] [--apply]", Needs.Project, (o, s) => Sources.Add(s.GetPlc(o["plc"]), o["file"], o["name"], o.Flag("apply"))),
            V("delete-source [--plc NAME] --name NAME [--apply]", Needs.Project, (o, s) => Sources.Delete(s.GetPlc(o["plc"]), o["name"], o.Flag("apply"))),
            V("generate-source [--plc NAME] [--name BLOCK] [--folder A/B] --file FILE [--out-dir DIR]", Needs.Project, (o, s) => Sources.Generate(s.GetPlc(o["plc"]), o["name"], o["folder"], o["file"], o["out-dir"])),
            V("add-fb-param [--plc NAME] --name BLOCK --param SECTION.NAME:TYPE... [--force] [--out-dir DIR] [--apply]", Needs.Project, (o, s) => FbParam.Add(s.GetPlc(o["plc"]), o["name"], MemberSpecs(o.All("param")), o["out-dir"], o.Flag("force"), o.Flag("apply"))),
            V("delete-fb-param [--plc NAME] --name BLOCK --param SECTION.NAME... [--force] [--out-dir DIR] [--apply]", Needs.Project, (o, s) => FbParam.Remove(s.GetPlc(o["plc"]), o["name"], MemberSpecs(o.All("param")), o["out-dir"], o.Flag("force"), o.Flag("apply"))),
            V("import-scl [--plc NAME] --file FILE.scl [--apply]", Needs.Project, (o, s) => SclImport.Run(s.GetPlc(o["plc"]), o["file"], o.Flag("apply"))),
            V("show [--plc NAME] --name NAME", Needs.Project, (o, s) => Editor.Show(s, () => s.GetPlc(o["plc"]), o["name"])),
            V("list-protection [--plc NAME] [--like TEXT]", Needs.Project, (o, s) => Protection.List(s.GetPlc(o["plc"]), o["like"])),
            V("protect-block [--plc NAME] --name BLOCK --password PW [--apply]", Needs.Project, (o, s) => Protection.Protect(s.GetPlc(o["plc"]), o["name"], o["password"], o.Flag("apply"))),
            V("unprotect-block [--plc NAME] --name BLOCK --password PW [--apply]", Needs.Project, (o, s) => Protection.Unprotect(s.GetPlc(o["plc"]), o["name"], o["password"], o.Flag("apply"))),
            V("plc-checksum [--plc NAME]", Needs.Project, (o, s) => Fingerprints.Checksum(s.GetPlc(o["plc"]))),
            V("list-fingerprints [--plc NAME] [--name NAME] [--like TEXT] [--kind block|type|udt]", Needs.Project, (o, s) => Fingerprints.List(s.GetPlc(o["plc"]), o["name"], o["like"], o["kind"])),
            V("db-snapshot [--plc NAME] --name DB [--load] [--start-values] [--file FILE.xml] [--out-dir DIR] [--apply]", Needs.Project, (o, s) => Snapshots.DbSnapshot(s.GetPlc(o["plc"]), o["name"], o["file"], o["out-dir"], o.Flag("load"), o.Flag("start-values"), o.Flag("apply"))),
            V("generate-loadable [--plc NAME] [--name BLOCKS] [--unit UNIT] [--target plc|plcsim] [--file FILE] [--out-dir DIR] [--force]", Needs.Project, (o, s) => Loadables.Generate(s.GetPlc(o["plc"]), o["name"], o["unit"], o["target"], o["file"], o["out-dir"], o.Flag("force"))),
            V("list-unused [--plc NAME] [--out-dir DIR]", Needs.Project, (o, s) => Unused.Run(s.GetPlc(o["plc"]), o["out-dir"] ?? ".")),
            V("export-doc [--plc NAME] [--unit UNIT] [--name NAME] [--folder A/B] --out-dir DIR", Needs.Project, (o, s) => o["unit"] == null
                ? Documents.Export(s.GetPlc(o["plc"]), o["name"], o["folder"], o["out-dir"])
                : PlcDocuments.Export(s.GetPlc(o["plc"]), o["unit"], o["name"], o["out-dir"])),
            V("import-doc [--plc NAME] [--unit UNIT] --dir DIR --name NAME [--folder A/B] [--override] [--apply]", Needs.Project, (o, s) => o["unit"] == null
                ? Documents.Import(s.GetPlc(o["plc"]), o["dir"], o["name"], o["folder"], o.Flag("override"), o.Flag("apply"))
                : PlcDocuments.Import(s.GetPlc(o["plc"]), o["unit"], o["dir"], o["name"], o.Flag("override"), o.Flag("apply"))),
            V("plc-compile-settings [--plc NAME] [--simulation on|off] [--virtual-plc on|off] [--apply]", Needs.Project, (o, s) => PlcCompile.CompileSettings(s, s.GetPlc(o["plc"]), o["simulation"], o["virtual-plc"], o.Flag("apply"))),
            V("list-watch-tables [--plc NAME] [--like TEXT]", Needs.Project, (o, s) => WatchTables.List(s.GetPlc(o["plc"]), o["like"])),
            V("set-watch-table [--plc NAME] --name TABLE [--folder A/B] [--entry SYMBOL[:FORMAT]...] [--remove SYMBOL...] [--clear] [--show] [--apply]", Needs.Project, (o, s) => WatchTables.Set(s.GetPlc(o["plc"]), o["name"], o["folder"], o.All("entry"), o.All("remove"), o.Flag("clear"), o.Flag("show"), o.Flag("apply"))),
            V("delete-watch-table [--plc NAME] --name TABLE [--folder A/B] [--apply]", Needs.Project, (o, s) => WatchTables.Delete(s.GetPlc(o["plc"]), o["name"], o["folder"], o.Flag("apply"))),
            V("list-force-tables [--plc NAME] [--like TEXT]", Needs.Project, (o, s) => ForceTables.List(s.GetPlc(o["plc"]), o["like"])),
            V("set-force-table [--plc NAME] --name TABLE [--folder A/B] [--entry SYMBOL[:FORMAT]...] [--remove SYMBOL...] [--clear] [--show] [--apply]", Needs.Project, (o, s) => ForceTables.Set(s.GetPlc(o["plc"]), o["name"], o["folder"], o.All("entry"), o.All("remove"), o.Flag("clear"), o.Flag("show"), o.Flag("apply"))),

            // Hardware and network
            V("list-device-groups", Needs.Project, (o, s) => DeviceGroups.List(s)),
            V("add-device-group --name PARENT/CHILD [--apply]", Needs.Project, (o, s) => DeviceGroups.Add(s, o["name"], o.Flag("apply"))),
            V("delete-device-group --name PARENT/CHILD [--force] [--apply]", Needs.Project, (o, s) => DeviceGroups.Delete(s, o["name"], o.Flag("force"), o.Flag("apply"))),
            V("list-net [--device NAME]", Needs.Project, (o, s) => Hardware.ListNet(s, o["device"])),
            V("list-gsd [--device NAME]", Needs.Project, (o, s) => HardwareNet.ListGsd(s, o["device"])),
            V("list-ports [--device NAME] [--item INTERFACE]", Needs.Project, (o, s) => HardwareNet.ListPorts(s, o["device"], o["item"])),
            V("connect-port --device NAME --port IF/PORT --to-device NAME --to-port IF/PORT [--apply]", Needs.Project, (o, s) => HardwareNet.ConnectPort(s, o["device"], o["port"], o["to-device"], o["to-port"], false, o.Flag("apply"))),
            V("disconnect-port --device NAME --port IF/PORT --to-device NAME --to-port IF/PORT [--apply]", Needs.Project, (o, s) => HardwareNet.ConnectPort(s, o["device"], o["port"], o["to-device"], o["to-port"], true, o.Flag("apply"))),
            V("list-comm [--device NAME] [--item INTERFACE]", Needs.Project, (o, s) => HardwareNet.ListTransferAreas(s, o["device"], o["item"])),
            V("export-gsd --device NAME [--item INTERFACE] [--file FILE] [--out-dir DIR] [--label TEXT] [--description TEXT]", Needs.Project, (o, s) => HardwareNet.ExportGsd(s, o["device"], o["item"], o["file"], o["out-dir"], o["label"], o["description"])),
            V("list-mrp [--device NAME]", Needs.Project, (o, s) => HardwareNet.ListMrp(s, o["device"])),
            V("list-connections [--device NAME]", Needs.Project, (o, s) => Connections.List(s, o["device"])),
            V("add-connection --kind s7|tcp|isoontcp|iso|ptp|udp|fdl|hmi --device NAME --partner NAME [--name NAME] [--subnet NAME] [--apply]", Needs.Project, (o, s) => Connections.Add(s, o["kind"], o["name"], o["device"], o["partner"], o["subnet"], o.Flag("apply"))),
            V("delete-connection --name NAME [--device NAME] [--apply]", Needs.Project, (o, s) => Connections.Delete(s, o["name"], o["device"], o.Flag("apply"))),
            V("scan-pc-interfaces [--pc-interface TEXT]", Needs.Project, (o, s) => NetScan.Run(s, o["pc-interface"])),
            V("find-types --pattern TEXT [--kind module|container]", Needs.Portal, (o, s) => HwUtilities.FindTypes(s, o["pattern"], o["kind"])),
            V("normalize-type --type ID", Needs.Portal, (o, s) => HwUtilities.NormalizeType(s, o["type"])),
            V("export-card-config --device NAME [--file FILE.psc] [--out-dir DIR] [--password PW]", Needs.Project, (o, s) => HwUtilities.ExportCardConfig(s, o["device"], o["file"], o["out-dir"], o["password"])),
            V("export-opcua-ml --device NAME --item ITEM [--file FILE.xml] [--out-dir DIR]", Needs.Project, (o, s) => HwUtilities.ExportOpcUaMl(s, o["device"], o["item"], o["file"], o["out-dir"])),
            V("list-portal-settings [--like TEXT]", Needs.Portal, (o, s) => PortalSettings.List(s, o["like"])),
            V("set-portal-setting --name FOLDER/SETTING --value VALUE [--apply]", Needs.Portal, (o, s) => PortalSettings.Set(s, o["name"], o["value"], o.Flag("apply"))),
            V("export-sysdiag-settings [--file FILE.dat] [--out-dir DIR]", Needs.Project, (o, s) => PortalSettings.ExportSysDiag(s, null, o["file"], o["out-dir"])),
            V("import-sysdiag-settings --file FILE.dat [--apply]", Needs.Project, (o, s) => PortalSettings.ImportSysDiag(s, null, o["file"], o.Flag("apply"))),
            V("list-channels [--device NAME] [--item TEXT] [--tags]", Needs.Project, (o, s) => Channels.List(s, o["device"], o["item"], o.Flag("tags"))),
            V("list-process-image [--device NAME]", Needs.Project, (o, s) => Channels.ListProcessImage(s, o["device"])),
            V("set-process-image --device NAME --item PATH [--plc NAME] --ob OB [--pip VALUE] [--apply]", Needs.Project, (o, s) => Channels.AssignProcessImage(s, o["device"], o["item"], o["plc"], o["ob"], o["pip"], o.Flag("apply"))),
            V("set-custom-identity --device NAME [--item PATH] --key KEY [--value VALUE] [--remove] [--apply]", Needs.Project, (o, s) => CustomIdentities.Run(s, o["device"], o["item"], o["key"], o["value"], o.Flag("remove"), o.Flag("apply"))),
            V("list-telecontrol-points --device NAME [--item CP]", Needs.Project, (o, s) => Telecontrol.ListPoints(s, o["device"], o["item"])),
            V("set-telecontrol-point --device NAME [--item CP] --name POINT [--tag TAG] [--set ATTR=VALUE...] [--apply]", Needs.Project, (o, s) => Telecontrol.SetPoint(s, o["device"], o["item"], o["name"], o["tag"], o.All("set"), o.Flag("apply"))),
            V("delete-telecontrol-point --device NAME [--item CP] --name POINT [--apply]", Needs.Project, (o, s) => Telecontrol.DeletePoint(s, o["device"], o["item"], o["name"], o.Flag("apply"))),
            V("export-telecontrol-points --device NAME [--item CP] --file FILE.csv", Needs.Project, (o, s) => Telecontrol.Export(s, o["device"], o["item"], o["file"])),
            V("import-telecontrol-points --device NAME [--item CP] --file FILE.csv [--apply]", Needs.Project, (o, s) => Telecontrol.Import(s, o["device"], o["item"], o["file"], o.Flag("apply"))),

            // Online and simulation
            V("online-state [--plc NAME]", Needs.Project, (o, s) => Online.State(s, s.GetPlc(o["plc"]))),
            V("list-online-targets [--plc NAME]", Needs.Project, (o, s) => Online.Targets(s, s.GetPlc(o["plc"]))),
            V("go-online [--plc NAME] [--pc-interface TEXT] [--target TEXT] [--answer QUESTION=SELECTION...] [--user NAME] [--password PW] [--password-env VAR] [--allow-physical] [--apply]", Needs.Project,
                (o, s) => Online.GoOnline(s, s.GetPlc(o["plc"]), o["pc-interface"], o.All("answer"), o["user"], o["password"], o["password-env"], o.Flag("apply"), o.Flag("allow-physical"), o["target"])),
            V("go-offline [--plc NAME] [--apply]", Needs.Project, (o, s) => Online.GoOffline(s, s.GetPlc(o["plc"]), o.Flag("apply"))),
            V("download [--plc NAME] [--device STATION] [--pc-interface TEXT] [--target TEXT] [--options A[,B]] [--answer QUESTION=SELECTION...] [--password PW] [--password-env VAR] [--to-dir DIR] [--allow-physical] [--apply]", Needs.Project,
                (o, s) => Online.Download(s, o["device"] != null ? null : s.GetPlc(o["plc"]), o["pc-interface"], o["options"], o.All("answer"), o["password"], o["password-env"], o.Flag("apply"), o.Flag("allow-physical"), o["target"], o["device"], o["to-dir"])),
            V("upload-station --device TEXT [--pc-interface TEXT] [--answer QUESTION=SELECTION...] [--password PW] [--password-env VAR] [--allow-physical] [--apply]", Needs.Project,
                (o, s) => Online.UploadStation(s, o["device"], o["pc-interface"], o.All("answer"), o["password"], o["password-env"], o.Flag("apply"), o.Flag("allow-physical"))),
            V("fingerprint-station --device TEXT [--pc-interface TEXT] [--answer QUESTION=SELECTION...] [--password PW] [--password-env VAR] [--allow-physical]", Needs.Portal,
                (o, s) => Online.FingerprintStation(s, o["device"], o["pc-interface"], o.All("answer"), o["password"], o["password-env"], o.Flag("allow-physical"))),
            V("compare-software [--plc NAME] [--to PLC] [--max N]", Needs.Project, (o, s) => Online.CompareSoftware(s, s.GetPlc(o["plc"]), o["to"], o.Int("max") ?? 0)),
            V("sim-memory --instance NAME [--addr ADDRESS...] [--write ADDRESS=VALUE...] [--apply]", Needs.None, (o, s) => SimAdvanced.Memory(o["instance"], o.All("addr"), o.All("write"), o.Flag("apply"))),
            V("sim-storage --instance NAME [--file PATH] [--restore] [--cleanup] [--offline-first] [--apply]", Needs.None,
                (o, s) => SimAdvanced.Snapshot(o["instance"], o["file"], o.Flag("restore"), o.Flag("cleanup"), o.Flag("offline-first"), o.Flag("apply"))),
            V("sim-time --instance NAME [--set-time ISO8601] [--scale FACTOR] [--mode MODE] [--min-cycle-ns N] [--run-ns N] [--apply]", Needs.None,
                (o, s) => SimAdvanced.Time(o["instance"], o["set-time"], o["scale"], o["mode"], o["min-cycle-ns"], o["run-ns"], o.Flag("apply"))),
            V("ua-info --url opc.tcp://HOST:PORT [--user NAME] [--password PW] [--password-env VAR]", Needs.None, (o, s) => OpcUaClient.Run("ua-info", UaOptions(o))),
            V("ua-browse --url opc.tcp://HOST:PORT [--node ID] [--max N] [--user NAME] [--password PW] [--password-env VAR]", Needs.None, (o, s) => OpcUaClient.Run("ua-browse", UaOptions(o))),
            V("ua-read --url opc.tcp://HOST:PORT --node ID... [--user NAME] [--password PW] [--password-env VAR]", Needs.None, (o, s) => OpcUaClient.Run("ua-read", UaOptions(o))),
            V("ua-write --url opc.tcp://HOST:PORT --node ID=VALUE... [--user NAME] [--password PW] [--password-env VAR] [--allow-physical] [--apply]", Needs.None, (o, s) => OpcUaClient.Run("ua-write", UaOptions(o))),

            // Security and access
            V("list-certificates [--plc NAME]", Needs.Project, (o, s) => SecuritySettings.ListCertificates(s, s.GetPlc(o["plc"]))),
            V("create-certificate [--plc NAME] [--usage USAGE] [--common-name CN] [--san TYPE:VALUE...] [--valid-from YYYY-MM-DD] [--valid-until YYYY-MM-DD] [--signature ALGORITHM] [--apply]", Needs.Project, (o, s) => SecuritySettings.NewCertificate(s, s.GetPlc(o["plc"]), o["usage"], o["common-name"], o.All("san"), o["valid-from"], o["valid-until"], o["signature"], o.Flag("apply"))),
            V("set-drive-security --device NAME [--item NAME] [--drive-object N] [--umac on|off] [--dde on|off] [--password-env VAR] [--apply]", Needs.Project, (o, s) => SecuritySettings.SetDriveSecurity(s, o["device"], o["item"], o.Int("drive-object"), o["umac"], o["dde"], o["password-env"], o.Flag("apply"))),
            V("list-syslog [--plc NAME]", Needs.Project, (o, s) => SecuritySettings.ListSyslog(s, s.GetPlc(o["plc"]))),
            V("password-policy [--kind plus|legacy|umac] [--set NAME=VALUE...] [--apply]", Needs.Project, (o, s) => SecuritySettings.PasswordPolicy(s, o["kind"], o.All("set"), o.Flag("apply"))),
            V("list-plc-access [--plc NAME]", Needs.Project, (o, s) => PlcAccess.List(s, s.GetPlc(o["plc"]))),
            V("set-plc-access [--plc NAME] [--set NAME=VALUE...] [--secret on|off] [--password-env VAR] [--apply]", Needs.Project, (o, s) => PlcAccess.Set(s, s.GetPlc(o["plc"]), o.All("set"), o["secret"], o["password-env"], o.Flag("apply"))),
            V("export-resources [--plc NAME] --file FILE.json [--set PlcPriority=N] [--apply]", Needs.Project, (o, s) => PlcAccess.ExportResources(s, s.GetPlc(o["plc"]), o["file"], o.All("set"), o.Flag("apply"))),
            V("update-module-description [--plc NAME] [--device NAME] [--apply]", Needs.Project, (o, s) => PlcAccess.UpdateModuleDescription(s, o["device"] != null ? null : s.GetPlc(o["plc"]), o["device"], o.Flag("apply"))),
            V("list-users", Needs.Project, (o, s) => UserAccess.ListUsers(s)),
            V("list-roles", Needs.Project, (o, s) => UserAccess.ListRoles(s)),
            V("list-device-rights [--device NAME]", Needs.Project, (o, s) => UserAccess.ListDeviceRights(s, o["device"])),
            V("list-workspaces [--objects]", Needs.Project, (o, s) => UserAccess.ListWorkspaces(s, o.Flag("objects"))),
            V("add-workspace --name NAME [--dir DIR] [--language CULTURE] [--apply]", Needs.Project, (o, s) => UserAccess.AddWorkspace(s, o["name"], o["dir"], o["language"], o.Flag("apply"))),
            V("delete-workspace --name NAME [--apply]", Needs.Project, (o, s) => UserAccess.DeleteWorkspace(s, o["name"], o.Flag("apply"))),
            V("add-workspace-object [--plc NAME] --workspace NAME --block BLOCK [--format FORMAT] [--apply]", Needs.Project, (o, s) => UserAccess.AddObject(s, s.GetPlc(o["plc"]), o["workspace"], o["block"], o["format"], o.Flag("apply"))),
            V("sync-workspace --workspace NAME [--block NAME] --to workspace|project [--apply]", Needs.Project, (o, s) => UserAccess.SyncWorkspace(s, o["workspace"], o["block"], o["to"], o.Flag("apply"))),
            V("list-webserver-users [--plc NAME]", Needs.Project, (o, s) => Webserver.ListUsers(s, s.GetPlc(o["plc"]))),
            V("set-webserver-user [--plc NAME] --name USER [--permissions NAMES] [--password PW] [--apply]", Needs.Project, (o, s) => Webserver.SetUser(s, s.GetPlc(o["plc"]), o["name"], o["permissions"], o["password"], o.Flag("apply"))),
            V("delete-webserver-user [--plc NAME] --name USER [--apply]", Needs.Project, (o, s) => Webserver.DeleteUser(s, s.GetPlc(o["plc"]), o["name"], o.Flag("apply"))),
            V("list-webserver-tables [--plc NAME] [--kind watch|force]", Needs.Project, (o, s) => Webserver.ListTables(s, s.GetPlc(o["plc"]), o["kind"])),
            V("set-webserver-table [--plc NAME] --kind watch|force --table NAME [--access none|read|write] [--remove] [--apply]", Needs.Project, (o, s) => Webserver.SetTable(s, s.GetPlc(o["plc"]), o["kind"], o["table"], o["access"], o.Flag("remove"), o.Flag("apply"))),
            V("list-web-pages [--plc NAME]", Needs.Project, (o, s) => Webserver.ListWebPages(s, s.GetPlc(o["plc"]))),
            V("set-system-web-pages [--plc NAME] --state on|off [--apply]", Needs.Project, (o, s) => Webserver.SetSystemWebPages(s, s.GetPlc(o["plc"]), o["state"], o.Flag("apply"))),
            V("list-simple-webserver-users --device NAME [--item PATH]", Needs.Project, (o, s) => Webserver.ListSimpleUsers(s, o["device"], o["item"])),
            V("set-simple-webserver-user --device NAME [--item PATH] --name USER [--active on|off] [--permissions NAME] [--password PW] [--apply]", Needs.Project, (o, s) => Webserver.SetSimpleUser(s, o["device"], o["item"], o["name"], o["active"], o["permissions"], o["password"], o.Flag("apply"))),
            V("list-opcua [--plc NAME] [--kind server|simatic|reference] [--like TEXT]", Needs.Project, (o, s) => OpcUa.List(s.GetPlc(o["plc"]), o["kind"], o["like"])),
            V("list-opcua-access [--plc NAME]", Needs.Project, (o, s) => OpcUa.ListAccess(s.GetPlc(o["plc"]))),
            V("export-opcua [--plc NAME] --kind server|simatic|reference --name NAME [--file FILE.xml] [--out-dir DIR]", Needs.Project, (o, s) => OpcUa.Export(s.GetPlc(o["plc"]), o["kind"], o["name"], o["file"], o["out-dir"])),
            V("import-opcua [--plc NAME] --kind server|reference --name NAME [--file FILE.xml] [--apply]", Needs.Project, (o, s) => OpcUa.Import(s.GetPlc(o["plc"]), o["kind"], o["name"], o["file"], o.Flag("apply"))),
            V("delete-opcua [--plc NAME] --kind server|simatic|reference --name NAME [--apply]", Needs.Project, (o, s) => OpcUa.Delete(s.GetPlc(o["plc"]), o["kind"], o["name"], o.Flag("apply"))),
            V("list-opcua-users [--plc NAME]", Needs.Project, (o, s) => OpcUa.ListUsers(s, s.GetPlc(o["plc"]))),
            V("set-opcua-user [--plc NAME] --name USER --password PW [--apply]", Needs.Project, (o, s) => OpcUa.SetUser(s, s.GetPlc(o["plc"]), o["name"], o["password"], o.Flag("apply"))),
            V("delete-opcua-user [--plc NAME] --name USER [--apply]", Needs.Project, (o, s) => OpcUa.DeleteUser(s, s.GetPlc(o["plc"]), o["name"], o.Flag("apply"))),
            V("list-markings [--conflicted]", Needs.Project, (o, s) => Marks.List(s, o.Flag("conflicted"))),
            V("mark-state [--plc NAME] --name SYMBOL", Needs.Project, (o, s) => Marks.State(s, s.GetPlc(o["plc"]), o["name"])),
            V("mark-object [--plc NAME] --name SYMBOL [--apply]", Needs.Project, (o, s) => Marks.Mark(s, s.GetPlc(o["plc"]), o["name"], false, o.Flag("apply"))),
            V("unmark-object [--plc NAME] --name SYMBOL [--apply]", Needs.Project, (o, s) => Marks.Mark(s, s.GetPlc(o["plc"]), o["name"], true, o.Flag("apply"))),

            // Safety and drives
            V("safety-info [--plc NAME]", Needs.Project, (o, s) => Safety.Info(s, s.GetPlc(o["plc"]))),
            V("list-safety-groups [--plc NAME] [--name GROUP]", Needs.Project, (o, s) => Safety.ListGroups(s.GetPlc(o["plc"]), o["name"])),
            V("create-safety-group [--plc NAME] --name GROUP [--block BLOCK] [--apply]", Needs.Project, (o, s) => Safety.CreateGroup(s.GetPlc(o["plc"]), o["name"], o["block"], o.Flag("apply"))),
            V("delete-safety-group [--plc NAME] --name GROUP [--apply]", Needs.Project, (o, s) => Safety.DeleteGroup(s.GetPlc(o["plc"]), o["name"], o.Flag("apply"))),
            V("set-safety-setting [--plc NAME] [--name SETTING] [--value VALUE] [--apply]", Needs.Project, (o, s) => Safety.SetSetting(s, s.GetPlc(o["plc"]), o["name"], o["value"], o.Flag("apply"))),
            V("list-safety-tests [--name TEXT]", Needs.Project, (o, s) => Safety.ListTests(s, o["name"])),
            V("create-safety-test --name TEST --device EVALUATION_DEVICE [--apply]", Needs.Project, (o, s) => Safety.CreateTest(s, o["name"], o["device"], o.Flag("apply"))),
            V("delete-safety-test --name TEST [--apply]", Needs.Project, (o, s) => Safety.DeleteTest(s, o["name"], o.Flag("apply"))),
            V("export-safety-test --name TEST [--file FILE.xlsx] [--out-dir DIR]", Needs.Project, (o, s) => Safety.TestReport(s, o["name"], o["file"], o["out-dir"])),
            V("list-safety-signatures [--plc NAME] [--like TEXT]", Needs.Project, (o, s) => Safety.ListSignatures(s.GetPlc(o["plc"]), o["like"])),
            V("export-safety-printout [--plc NAME] [--file FILE] [--printer pdf|xps] [--kind all|compact] [--layout NAME]", Needs.Project, (o, s) => Safety.Printout(s.GetPlc(o["plc"]), o["file"], o["printer"], o["kind"], o["layout"])),
            V("generate-safety-base-id [--plc NAME] [--apply]", Needs.Project, (o, s) => Safety.GenerateBaseId(s.GetPlc(o["plc"]), o.Flag("apply"))),
            V("list-drive-modules --device NAME [--item TEXT]", Needs.Project, (o, s) => DriveModules.ListModules(s, o["device"], o["item"])),
            V("set-drive-module-type --device NAME [--item TEXT] --type TYPE_ID [--apply]", Needs.Project, (o, s) => DriveModules.ChangeModuleType(s, o["device"], o["item"], o["type"], o.Flag("apply"))),
            V("list-drive-safety-tests --device NAME [--item TEXT]", Needs.Project, (o, s) => DriveModules.ListSafetyTests(s, o["device"], o["item"])),
            V("set-drive-safety-test --device NAME [--item TEXT] [--name IDENTIFIER] [--state on|off|true|false|1|0] [--clear] [--apply]", Needs.Project, (o, s) => DriveModules.SetSafetyTest(s, o["device"], o["item"], o["name"], o["state"], o.Flag("clear"), o.Flag("apply"))),
            V("export-drive-safety-report --device NAME [--item TEXT] --file PATH [--overwrite] [--apply]", Needs.Project, (o, s) => DriveModules.ExportSafetyReport(s, o["device"], o["item"], o["file"], o.Flag("overwrite"), o.Flag("apply"))),
            V("list-drive-projection --device NAME [--item TEXT] [--drive-object N] [--dataset N] [--encoder N] [--full]", Needs.Project, (o, s) => DriveProjection.List(s, o["device"], o["item"], o.Int("drive-object"), o.Int("dataset"), o.Int("encoder"), o.Flag("full"))),
            V("set-drive-projection --device NAME [--item TEXT] [--drive-object N] [--motor N] [--encoder N] [--set NUM=VALUE...] [--encoder-type FLAG[,MODE]] [--equivalent-circuit on|off] [--apply]", Needs.Project, (o, s) => DriveProjection.Set(s, o["device"], o["item"], o.Int("drive-object"), o.Int("motor"), o.Int("encoder"), o.All("set"), o["encoder-type"], o["equivalent-circuit"], o.Flag("apply"))),

            // Classic HMI and texts
            V("list-vbscripts [--device NAME]", Needs.Project, (o, s) => HmiParts.ListScripts(s, o["device"])),
            V("export-vbscript [--device NAME] --name FOLDER/NAME [--out-dir DIR]", Needs.Project, (o, s) => HmiParts.ExportScript(s, o["device"], o["name"], o["out-dir"])),
            V("import-vbscript [--device NAME] --file FILE.xml [--folder A/B] [--apply]", Needs.Project, (o, s) => HmiParts.ImportScript(s, o["device"], o["file"], o["folder"], o.Flag("apply"))),
            V("delete-vbscript [--device NAME] --name FOLDER/NAME [--apply]", Needs.Project, (o, s) => HmiParts.DeleteScript(s, o["device"], o["name"], o.Flag("apply"))),
            V("list-screen-parts [--device NAME]", Needs.Project, (o, s) => HmiParts.ListScreenParts(s, o["device"])),
            V("export-screen-part [--device NAME] --kind template|popup|slidein|overview|globals [--name NAME] [--out-dir DIR]", Needs.Project, (o, s) => HmiParts.ExportScreenPart(s, o["device"], o["kind"], o["name"], o["out-dir"])),
            V("import-screen-part [--device NAME] --kind template|popup|slidein --file FILE.xml [--folder A/B] [--apply]", Needs.Project, (o, s) => HmiParts.ImportScreenPart(s, o["device"], o["kind"], o["file"], o["folder"], o.Flag("apply"))),
            V("delete-screen-part [--device NAME] --kind template|popup --name PATH [--apply]", Needs.Project, (o, s) => HmiParts.DeleteScreenPart(s, o["device"], o["kind"], o["name"], o.Flag("apply"))),
            V("export-hmi-object [--device NAME] --kind textlist|cycle|connection --name NAME [--out-dir DIR]", Needs.Project, (o, s) => HmiParts.ExportObject(s, o["device"], o["kind"], o["name"], o["out-dir"])),
            V("import-hmi-object [--device NAME] --kind textlist|cycle|connection --file FILE.xml [--force] [--apply]", Needs.Project, (o, s) => HmiParts.ImportObject(s, o["device"], o["kind"], o["file"], o.Flag("apply"), o.Flag("force"))),
            V("delete-hmi-object [--device NAME] --kind textlist|cycle|connection --name NAME [--apply]", Needs.Project, (o, s) => HmiParts.DeleteObject(s, o["device"], o["kind"], o["name"], o.Flag("apply"))),
            V("list-textlists [--plc NAME] [--like TEXT]", Needs.Project, (o, s) => AlarmTexts.ListTextLists(s.GetPlc(o["plc"]), o["like"])),
            V("export-alarm-texts [--plc NAME] --file FILE.xlsx [--language CULTURE...] [--out-dir DIR]", Needs.Project, (o, s) => AlarmTexts.ExportInstanceTexts(s, s.GetPlc(o["plc"]), o["file"], o.All("language"), o["out-dir"])),
            V("import-alarm-texts [--plc NAME] --file FILE.xlsx [--language CULTURE...] [--apply]", Needs.Project, (o, s) => AlarmTexts.ImportInstanceTexts(s, s.GetPlc(o["plc"]), o["file"], o.All("language"), o.Flag("apply"))),
            V("export-textlists [--plc NAME] --file FILE.xlsx [--name LIST...] [--language CULTURE...] [--out-dir DIR]", Needs.Project, (o, s) => AlarmTexts.ExportTextLists(s, s.GetPlc(o["plc"]), o["file"], o.All("name"), o.All("language"), o["out-dir"])),
            V("import-textlists [--plc NAME] --file FILE.xlsx [--override] [--apply]", Needs.Project, (o, s) => AlarmTexts.ImportTextLists(s.GetPlc(o["plc"]), o["file"], o.Flag("override"), o.Flag("apply"))),
            V("export-alarm-classes [--plc NAME] --file FILE.dat [--out-dir DIR]", Needs.Project, (o, s) => AlarmTexts.ExportClasses(s, PlcIfAny(s, o["plc"], false), o["file"], o["out-dir"])),
            V("import-alarm-classes [--plc NAME] --file FILE.dat [--apply]", Needs.Project, (o, s) => AlarmTexts.ImportClasses(s, PlcIfAny(s, o["plc"], false), o["file"], o.Flag("apply"))),
            V("list-text-categories", Needs.Project, (o, s) => ProjectTexts.ListCategories(s)),
            V("export-project-texts --file FILE.xlsx [--source CULTURE] [--target CULTURE...] [--category NAME...] [--out-dir DIR]", Needs.Project, (o, s) => ProjectTexts.Export(s, o["file"], o["source"], o.All("target"), o.All("category"), o["out-dir"])),
            V("import-project-texts --file FILE.xlsx [--update-source] [--apply]", Needs.Project, (o, s) => ProjectTexts.Import(s, o["file"], o.Flag("update-source"), o.Flag("apply"))),
            V("object-id [--plc NAME] [--kind block|type|device] [--name NAME] [--identifier ID]", Needs.Project, (o, s) => ProjectTexts.ObjectId(s, PlcIfAny(s, o["plc"], o["identifier"] == null && !"device".Equals(o["kind"], StringComparison.OrdinalIgnoreCase)), o["kind"], o["name"], o["identifier"])),
            V("list-supervisions [--plc NAME] [--like TEXT]", Needs.Project, (o, s) => Supervisions.List(s.GetPlc(o["plc"]), o["like"])),
            V("export-supervisions [--plc NAME] [--kind supervisions|settings] [--file FILE] [--out-dir DIR]", Needs.Project, (o, s) => Supervisions.Export(s.GetPlc(o["plc"]), o["kind"], o["file"], o["out-dir"])),
            V("import-supervisions [--plc NAME] [--kind supervisions|settings] --file FILE [--apply]", Needs.Project, (o, s) => Supervisions.Import(s.GetPlc(o["plc"]), o["kind"], o["file"], o.Flag("apply"))),

            // WinCC Unified
            V("unified-info [--device NAME]", Needs.Project, (o, s) => Unified.Info(s, o["device"])),
            V("create-unified-screen [--device NAME] --screen NAME [--group A/B] [--apply]", Needs.Project, (o, s) => Unified.CreateScreen(s, o["device"], o["screen"], o["group"], o.Flag("apply"))),
            V("delete-unified-screen [--device NAME] --screen NAME [--apply]", Needs.Project, (o, s) => Unified.DeleteScreen(s, o["device"], o["screen"], o.Flag("apply"))),
            V("list-unified-items [--device NAME] --screen NAME", Needs.Project, (o, s) => Unified.ListItems(s, o["device"], o["screen"])),
            V("add-unified-item [--device NAME] --screen NAME [--kind KIND] [--item NAME] [--type CONTAINED_TYPE] [--set ATTR=VALUE...] [--apply]", Needs.Project, (o, s) => Unified.AddItem(s, o["device"], o["screen"], o["kind"], o["item"], o["type"], o.All("set"), o.Flag("apply"))),
            V("set-unified-item [--device NAME] --screen NAME --item NAME [--part PART] [--set ATTR=VALUE...] [--apply]", Needs.Project, (o, s) => Unified.SetItem(s, o["device"], o["screen"], o["item"], o.All("set"), o["part"], o.Flag("apply"))),
            V("delete-unified-item [--device NAME] --screen NAME --item NAME [--apply]", Needs.Project, (o, s) => Unified.DeleteItem(s, o["device"], o["screen"], o["item"], o.Flag("apply"))),
            V("list-dynamizations [--device NAME] --screen NAME [--item NAME]", Needs.Project, (o, s) => Unified.ListDynamizations(s, o["device"], o["screen"], o["item"])),
            V("set-dynamization [--device NAME] --screen NAME [--item NAME] --property PROP [--kind expression|flashing|resourcelist|script|tag|tagparameter] [--set ATTR=VALUE...] [--apply]", Needs.Project, (o, s) => Unified.SetDynamization(s, o["device"], o["screen"], o["item"], o["property"], o["kind"], o.All("set"), o.Flag("apply"))),
            V("delete-dynamization [--device NAME] --screen NAME [--item NAME] --property PROP [--apply]", Needs.Project, (o, s) => Unified.DeleteDynamization(s, o["device"], o["screen"], o["item"], o["property"], o.Flag("apply"))),
            V("add-mapping-entry [--device NAME] --screen NAME [--item NAME] --property PROP --kind range|singlebit|multibit [--set ATTR=VALUE...] [--apply]", Needs.Project, (o, s) => Unified.AddMappingEntry(s, o["device"], o["screen"], o["item"], o["property"], o["kind"], o.All("set"), o.Flag("apply"))),
            V("set-mapping-entry [--device NAME] --screen NAME [--item NAME] --property PROP --index N [--set ATTR=VALUE...] [--apply]", Needs.Project, (o, s) => Unified.SetMappingEntry(s, o["device"], o["screen"], o["item"], o["property"], o.Int("index").Value, o.All("set"), o.Flag("apply"))),
            V("delete-mapping-entry [--device NAME] --screen NAME [--item NAME] --property PROP --index N [--apply]", Needs.Project, (o, s) => Unified.DeleteMappingEntry(s, o["device"], o["screen"], o["item"], o["property"], o.Int("index").Value, o.Flag("apply"))),
            V("set-unified-setting [--device NAME] [--name SETTING] [--value VALUE] [--owner OWNER] [--apply]", Needs.Project, (o, s) => Unified.SetSetting(s, o["device"], o["name"], o["value"], o["owner"], o.Flag("apply"))),
            V("list-unified-objects [--device NAME] [--kind PATH]", Needs.Project, (o, s) => Unified.ListObjects(s, o["device"], o["kind"])),
            V("add-unified-object [--device NAME] --kind PATH --name NAME [--type TYPE] [--set ATTR=VALUE...] [--apply]", Needs.Project, (o, s) => Unified.AddObject(s, o["device"], o["kind"], o["name"], o["type"], o.All("set"), o.Flag("apply"))),
            V("set-unified-object [--device NAME] --kind PATH --name NAME [--set ATTR=VALUE...] [--apply]", Needs.Project, (o, s) => Unified.SetObject(s, o["device"], o["kind"], o["name"], o.All("set"), o.Flag("apply"))),
            V("delete-unified-object [--device NAME] --kind PATH --name NAME [--apply]", Needs.Project, (o, s) => Unified.DeleteObject(s, o["device"], o["kind"], o["name"], o.Flag("apply"))),
            V("export-unified-objects [--device NAME] --kind PATH [--name NAME] --out-dir DIR", Needs.Project, (o, s) => Unified.Export(s, o["device"], o["kind"], o["name"], o["out-dir"])),
            V("import-unified-objects [--device NAME] --kind PATH --dir DIR [--name NAME] [--apply]", Needs.Project, (o, s) => Unified.Import(s, o["device"], o["kind"], o["dir"], o["name"], o.Flag("apply"))),
            V("validate-unified-objects [--device NAME] --kind PATH [--name NAME]", Needs.Project, (o, s) => Unified.Validate(s, o["device"], o["kind"], o["name"])),
            V("list-unified-tags [--device NAME] [--table NAME]", Needs.Project, (o, s) => Unified.ListTags(s, o["device"], o["table"])),
            V("add-unified-tag [--device NAME] --table NAME --name TAG [--type DATATYPE] [--connection NAME] [--address ADDRESS] [--plc-tag TAG] [--apply]", Needs.Project, (o, s) => Unified.AddTag(s, o["device"], o["table"], o["name"], o["type"], o["connection"], o["address"], o.Flag("apply"), o["plc-tag"])),
            V("delete-unified-tag [--device NAME] --table NAME --name TAG [--apply]", Needs.Project, (o, s) => Unified.DeleteTag(s, o["device"], o["table"], o["name"], o.Flag("apply"))),
            V("export-unified-screen [--device NAME] --screen NAME", Needs.Project, (o, s) => Unified.ExportScreen(s, o["device"], o["screen"])),
            V("import-unified-screen [--device NAME] --file ARTICLE.json [--screen NEW_NAME] [--group A/B] [--apply]", Needs.Project, (o, s) => ImportScreen(o, s)),
            V("lint-unified-screen --file ARTICLE.json [--tags TAGS.json] [--max N]", Needs.None, (o, s) => LintScreen(o["file"], o["tags"], o.Int("max"))),
        };

        // Options every verb takes.
        const string GlobalUsage = "global options: [--format v1|v2] [--select PATHS] [--out FILE] [--no-study] [--no-backup]";

        /// <summary>
        /// Entry point. It writes to the console, and a redirected console output is passed on as
        /// the agent flag that Envelope.Format also receives.
        /// </summary>
        public static int Main(string[] args)
        {
            // Run's return value becomes the process exit code: 0 for a plain answer, 1 for an
            // error answer or a thrown exception, 2 for a refusal.
            return Run(args, Console.Out, Console.IsOutputRedirected);
        }

        /// <summary>One run: prints the answer to <paramref name="output"/> and returns the exit code.</summary>
        public static int Run(string[] args, TextWriter output, bool agent)
        {
            // A null array is treated like no arguments, which falls through to the help text
            // below.
            args = args ?? new string[0];
            // Only the first argument is looked at. No verb, or one of the three help spellings,
            // prints the help and returns 0 without parsing options or attaching.
            if (args.Length == 0 || args[0] == "--help" || args[0] == "-h" || args[0] == "help")
            {
                output.WriteLine("tia-cli: one verb per run; writes are dry runs without --apply.");
                // Verbs are listed in table order, each usage prefixed with 'tia' and followed by
                // any compatibility note OpennessCompatibility gives for that verb name.
                foreach (Verb v in Verbs)
                {
                    string note = OpennessCompatibility.HelpNote(v.Name);
                    output.WriteLine("  tia " + v.Usage + (note == null ? "" : "  " + note));
                }
                // The global options close the list because Check appends them to every verb's
                // usage line.
                output.WriteLine("  " + GlobalUsage);
                return 0;
            }
            // The clock starts before lookup and parsing, so the reported ms and attachMs both
            // count from the very start of the run.
            var clock = Stopwatch.StartNew();
            Verb verb = Find(args);
            // Falls back to the raw first word, so an unknown verb still has a name in the failure
            // answer.
            string name = verb?.Name ?? args[0];
            // Stays null if parsing throws. Fail then chooses the format without any --format
            // value.
            Options options = null;
            try
            {
                // Thrown inside the try, so an unknown verb is answered by Fail as a refusal with
                // exit code 2.
                if (verb == null) throw Unknown(args[0]);
                // Parsed before the checks, so a refusal still answers in the --format asked for.
                options = Options.Parse(args.Skip(verb.Name.Split(' ').Length).ToArray());
                // Prepare finishes before the Attached exists, so a refusal from any gate leaves
                // the Portal untouched.
                Prepare(verb, options, args);
                // The using block disposes the session after the answer is written, and also when
                // the verb throws, before the catch below runs.
                using (var attached = new Attached(clock))
                {
                    // Must come before Execute. The batch verb has no session of its own and
                    // reaches the run's shared attach only through its options.
                    options.Attached = attached;
                    object result = Execute(verb, options, attached);
                    // attached.Ms is still -1 when no verb asked for the Portal, and Answer then
                    // leaves attachMs out.
                    return Answer(output, verb, result, options, agent, clock.ElapsedMilliseconds, attached.Ms);
                }
            }
            catch (Exception ex)
            {
                // ownsFormat is false for an unknown verb, so its failure follows the global
                // --format rules.
                return Fail(output, name, verb != null && verb.OwnsFormat, ex, args, options, agent);
            }
        }

        static Refusal Unknown(string verb)
        {
            // The hint is built from every name in the table, so new rows take part without
            // further changes.
            return new Refusal("Unknown verb '" + verb + "'." + ErrorText.UnknownVerbHint(verb, Verbs.Select(v => v.Name)));
        }

        // What runs before anything is attached: the options against the usage line and --select,
        // the Openness version, the study gate.
        static void Prepare(Verb verb, Options options, string[] args)
        {
            // Args is kept so the batch can build its resume command from its own command line.
            options.Args = args;
            // The rule set is the usage line plus the global options. A verb with its own --format
            // drops the global '[--format v1|v2] ', so its file-format value is not checked
            // against v1|v2. The removal only works while this literal matches GlobalUsage
            // exactly.
            options.Check(verb.Usage + " " + (verb.OwnsFormat ? GlobalUsage.Replace("[--format v1|v2] ", "") : GlobalUsage));
            // --select is validated by projecting it over an empty dictionary. A bad path throws
            // ArgumentException, which becomes a refusal with exit code 2 before anything
            // attaches.
            try { if (options["select"] != null) Select.Project(new Dictionary<string, object>(), options["select"]); }
            catch (ArgumentException ex) { throw new Refusal(ex.Message); }
            // OpennessCompatibility inspects the whole command line, and a non-null text refuses
            // the run.
            string refusal = OpennessCompatibility.Refusal(args);
            if (refusal != null) throw new Refusal(refusal);
            // The study gate runs last among the refusals, so its audit line is written only for a
            // command that passed every other check.
            StudyGateCheck(verb.Name, options, args);
            // Static state. It is set on every Prepare, so in a batch each step sets it again from
            // its own options, which carry the batch's --no-backup.
            Ops.NoBackup = options.Flag("no-backup");
        }

        static object Execute(Verb verb, Options options, Attached attached)
        {
            // Needs.None verbs receive a null session and cause no attach. Any other need goes
            // through Attached.Session, which makes the one attach of the run.
            return verb.Call(options, verb.Needs == Needs.None ? null : attached.Session(verb));
        }

        /// <summary>The one attach of a run, made when the first verb that needs the Portal asks for it.</summary>
        sealed class Attached : IDisposable
        {
            /// <summary>
            /// The run's own clock, shared with Run, so Ms is measured from the start of the run.
            /// </summary>
            readonly Stopwatch clock;
            /// <summary>
            /// Null until the first verb that needs the Portal asks for it. After that, every batch
            /// step reuses it.
            /// </summary>
            TiaSession session;
            /// <summary>
            /// Milliseconds from the start of the run to the end of the attach. -1 means no attach
            /// happened.
            /// </summary>
            public long Ms = -1;

            public Attached(Stopwatch clock) { this.clock = clock; }

            public TiaSession Session(Verb verb)
            {
                // Only the first call attaches; later calls, such as those from batch steps, get
                // the same session.
                if (session == null)
                {
                    session = new TiaSession();
                    // Read after the constructor returns, so the figure includes the time the
                    // attach itself took.
                    Ms = clock.ElapsedMilliseconds;
                }
                // The project check runs on every call, not only the first, so each batch step is
                // checked against its own need. Needs.Portal verbs pass even with no project open.
                // This throws InvalidOperationException rather than Refusal, so the exit code is
                // 1.
                if (verb.Needs == Needs.Project && session.Project == null)
                    throw new InvalidOperationException("No project is open in the Portal: open one there, then rerun " + verb.Name + ".");
                return session;
            }

            /// <summary>
            /// Nothing is disposed when no verb attached.
            /// </summary>
            public void Dispose() { session?.Dispose(); }
        }

        static Verb Find(string[] args)
        {
            // A verb of two words ("kb read") is matched before a verb of one.
            if (args.Length > 1)
            {
                // For 'kb read --file x', 'kb read' is tried first and matches. For 'env --full',
                // 'env --full' matches nothing, so the lookup falls back to 'env'.
                Verb two = Verbs.FirstOrDefault(v => v.Name == args[0] + " " + args[1]);
                if (two != null) return two;
            }
            // Returns null when nothing matches; callers turn that into an unknown-verb refusal.
            return Verbs.FirstOrDefault(v => v.Name == args[0]);
        }

        /// <summary>A refusal before anything was attached or written: exit code 2.</summary>
        sealed class Refusal : Exception
        {
            /// <summary>
            /// The only exception type that ErrorAnswer maps to exit code 2; every other type gives
            /// 1. It also keeps the 'type' key out of the answer.
            /// </summary>
            public Refusal(string message) : base(message) { }
        }

        // A gated write needs a study receipt from the last 8 h, or --no-study, which leaves an audit line.
        static void StudyGateCheck(string verb, Options options, string[] args)
        {
            // Ungated verbs and dry runs pass at once. Only a verb that StudyGate has a guide for,
            // run with --apply, is checked.
            if (StudyGate.Guide(verb) == null || !options.Flag("apply")) return;
            // The path is relative, so the receipt is looked for under the current directory.
            string receipt = Path.Combine("workspace", "study-receipt.txt");
            // The receipt counts by its last write time in local time. One written 7 h 59 min ago
            // passes; one 8 h or more old does not.
            if (File.Exists(receipt) && DateTime.Now - File.GetLastWriteTime(receipt) < TimeSpan.FromHours(8)) return;
            // Without a fresh receipt, --no-study is the only way through; without it the run is
            // refused with StudyGate's text.
            if (!options.Flag("no-study")) throw new Refusal(StudyGate.Refusal(verb));
            // Creates the directory the log goes into, which may not exist when there never was a
            // receipt.
            Directory.CreateDirectory("workspace");
            // Each bypass appends one line: a sortable local timestamp and the whole command line.
            File.AppendAllText(Path.Combine("workspace", "study-log.txt"),
                DateTime.Now.ToString("s") + " --no-study: tia " + string.Join(" ", args) + Environment.NewLine);
        }

        static int Answer(TextWriter output, Verb named, object result, Options options, bool agent, long ms, long attachMs)
        {
            string verb = named.Name;
            // The format is chosen from whether the verb owns --format, the option's value, the
            // TIA_FORMAT environment variable and the agent flag.
            string format = Envelope.Format(named.OwnsFormat, options["format"], Environment.GetEnvironmentVariable("TIA_FORMAT"), agent);
            // A batch projects each step's answer, not its own report.
            string select = verb == "batch" ? null : options["select"];
            // shown is what gets printed or written to --out. result itself stays unprojected, for
            // the exit code and the stub.
            object shown = result;
            if (format == "v2")
            {
                // In v2 the projection runs on the bare result before wrapping, using the
                // selection as Select.ForEnvelope adapts it.
                var wrapped = Envelope.Wrap(verb, select == null ? result : Select.Project(result, Select.ForEnvelope(select)));
                // The action Wrap put in is replaced by what Envelope.Planned makes of it together
                // with the data. Data that is not a dictionary is passed as null.
                wrapped["action"] = Envelope.Planned((string)wrapped["action"], wrapped["data"] as IDictionary<string, object>);
                // ms is the whole run time; attachMs is added only when an attach happened.
                wrapped["ms"] = ms;
                if (attachMs >= 0) wrapped["attachMs"] = attachMs;
                shown = wrapped;
            }
            else if (select != null) shown = Select.Project(result, select);
            var d = result as IDictionary<string, object>;
            // The exit code reads the unprojected result, so a --select that leaves out 'error'
            // still yields 1. A result that is not a dictionary always gives 0.
            int code = d != null && d.TryGetValue("error", out object error) && error != null ? 1 : 0;
            string file = options["out"];
            // Without --out, the whole answer goes to the output.
            if (file == null)
            {
                output.WriteLine(Json(shown));
                return code;
            }
            // --out writes the whole answer and prints what names it, with a sample.
            string full = Path.GetFullPath(file);
            // GetDirectoryName is null or empty only for a root path, and then no directory is
            // created.
            string dir = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The file receives exactly the text that would otherwise have been printed.
            File.WriteAllText(full, Json(shown));
            // The printed stub names the file both absolutely and relative to the current
            // directory. It samples the data part in v2, or the whole answer otherwise, and 'ok'
            // mirrors the exit code.
            var stub = new Dictionary<string, object> {
                { "verb", verb }, { "ok", code == 0 }, { "file", full }, { "fileRel", Relative(full) },
                { "head", Envelope.ValueSample(format == "v2" ? ((IDictionary<string, object>)shown)["data"] : shown) } };
            // Envelope.RunStub adds to the stub from the unprojected result dictionary, which is
            // null for a result that is not a dictionary.
            Envelope.RunStub(stub, d);
            output.WriteLine(Json(stub));
            return code;
        }

        static string Relative(string full)
        {
            // The trailing separator keeps a sibling such as C:\work2 from matching C:\work. In
            // C:\work, C:\work\out\a.json becomes out\a.json, and a path elsewhere is returned
            // whole. The comparison is ordinal, so letter case must match.
            string here = Directory.GetCurrentDirectory().TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(here, StringComparison.Ordinal) ? full.Substring(here.Length) : full;
        }

        // A failure: the error keys Envelope knows, filled from what the exception says.
        static int Fail(TextWriter output, string verb, bool ownsFormat, Exception ex, string[] args, Options options, bool agent)
        {
            // The error answer is built first, because its exitCode decides the return value.
            var answer = ErrorAnswer(ex, args);
            // options is null when parsing failed, and the format is then chosen without a
            // --format value.
            string format = Envelope.Format(ownsFormat, options?["format"], Environment.GetEnvironmentVariable("TIA_FORMAT"), agent);
            // In v2 the error dictionary is wrapped like any answer; in v1 it is printed bare.
            output.WriteLine(Json(format == "v2" ? Envelope.Wrap(verb, answer) : answer));
            // exitCode is never null, so it survives the null-key removal in ErrorAnswer and the
            // cast always finds it.
            return (int)answer["exitCode"];
        }

        /// <summary>
        /// Turns an exception into the error dictionary that both Fail and the batch rows use.
        /// Reflection and task wrappers are peeled first, so the type and message belong to the
        /// exception that was really thrown.
        /// </summary>
        static Dictionary<string, object> ErrorAnswer(Exception ex, string[] args)
        {
            while ((ex is TargetInvocationException || ex is AggregateException) && ex.InnerException != null) ex = ex.InnerException;
            string type = ex.GetType().Name;
            string message = ex.Message;
            // When the message begins with a call header, call[0] is the API name and call[1] the
            // rest of the text.
            string[] call = ErrorText.SplitCallHeader(message);
            string io = ErrorText.IoMessage(ex, args);
            // For 'error', an I/O message from ErrorText wins, then the text after a call header,
            // then the raw message.
            var answer = new Dictionary<string, object> { { "error", io ?? (call != null ? call[1] : message) } };
            // detail keeps the untouched message whenever the error text was replaced.
            if (io != null || call != null) answer["detail"] = message;
            answer["known"] = ErrorText.Known(message);
            // Refusals exit with 2, everything else with 1.
            answer["exitCode"] = ex is Refusal ? 2 : 1;
            var causes = new List<string>();
            // causes lists the messages of the inner chain, outermost first, starting below the
            // unwrapped exception.
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException) causes.Add(inner.Message);
            if (causes.Count > 0) answer["causes"] = causes;
            if (call != null) answer["api"] = call[0];
            if (!(ex is Refusal)) answer["type"] = type;
            // Only for a type that ErrorText counts as internal, the frame ErrorText.OwnFrame
            // picks from the stack trace is added.
            if (ErrorText.IsInternal(type)) answer["internal"] = ErrorText.OwnFrame(ex.StackTrace);
            // 'at' carries an XML position when XmlPosition finds one; otherwise it is null and
            // removed below.
            answer["at"] = XmlPosition.From(ex);
            answer["next"] = ErrorText.NextFor(type);
            // Keys whose value is null are dropped, so known, at, next, internal and even error
            // may be absent. ToList copies the keys first, because the dictionary cannot change
            // while it is being enumerated.
            foreach (string key in answer.Where(kv => kv.Value == null).Select(kv => kv.Key).ToList()) answer.Remove(key);
            return answer;
        }

        // The batch: one command line per step, all in this run's attach. A dry step whose "not
        // found" only blames what an earlier step of the batch plans is pending, not failed; a
        // failure stops the batch and names the command that resumes it.
        static object Batch(Options o)
        {
            // Lines are trimmed, blank lines and lines starting with '#' are skipped, each line is
            // split by Words, and a leading 'tia' is dropped so lines copied from help work. Step
            // indexes count this filtered list, not positions in the file.
            var steps = File.ReadAllLines(o["steps"]).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#"))
                .Select(Words).Select(w => w.Length > 0 && w[0] == "tia" ? w.Skip(1).ToArray() : w).ToList();
            // The first step to run, taken from --from and resolved by DryChain against the step
            // count.
            int from = DryChain.From(o["from"], steps.Count);
            // Indexes of the steps DryChain places outside the transaction. Each such row is
            // flagged, and the list is reported.
            List<int> outside = DryChain.OutsideTransaction(steps, from);
            // Pairs a step index with each target that step names. Later steps are checked against
            // these pairs by DryChain.DependsOn.
            var planned = new List<KeyValuePair<int, string>>();
            // Maps a step index to DryChain's kind for that step's first word, also read by
            // DependsOn.
            var kinds = new Dictionary<int, string>();
            // Modal dialog titles seen after steps. DryChain.Stamp marks the entries added since a
            // given count with the current step index.
            var dialogs = new List<Dictionary<string, object>>();
            var results = new List<object>();
            // digest gets one text per step. errors holds only real failures, not pending steps.
            var digest = new List<string>();
            var errors = new List<object>();
            int failed = 0, pending = 0;
            // Set by the first real failure, which the loop condition then uses to stop the batch.
            string resume = null;
            // The loop ends at the step count or right after the first step that counts as failed.
            for (int i = from; i < steps.Count && resume == null; i++)
            {
                string[] step = steps[i];
                Verb found = Find(step);
                // An unknown first word keeps its own text as the row's verb name.
                string name = found?.Name ?? step[0];
                var row = new Dictionary<string, object> { { "step", i }, { "verb", name } };
                if (outside.Contains(i)) row["outsideTransaction"] = true;
                // The dialog count before this step, so Stamp can tell which entries this step
                // added.
                int since = dialogs.Count;
                string error = null;
                try
                {
                    // An unknown verb throws inside the try, so it becomes a failed row like any
                    // other error.
                    Verb verb = found ?? throw Unknown(step[0]);
                    // A step cannot start another batch.
                    if (verb.Name == "batch") throw new Refusal("A batch step cannot be a batch.");
                    // The batch's own --no-study and --no-backup reach each step, as its --select does.
                    Options options = Options.Parse(step.Skip(verb.Name.Split(' ').Length)
                        .Concat(new[] { "no-study", "no-backup" }.Where(o.Flag).Select(f => "--" + f)).ToArray());
                    // Each step passes the same gates as a run of its own: usage check, selection,
                    // Openness version and study gate, with the step's words as its args.
                    Prepare(verb, options, step);
                    // Every step shares the batch's Attached, so the whole batch makes at most one
                    // attach.
                    options.Attached = o.Attached;
                    object result = Execute(verb, options, o.Attached);
                    // A step's own --select wins over the batch's.
                    string select = options["select"] ?? o["select"];
                    if (select != null) result = Select.Project(result, Select.ForEnvelope(select));
                    var d = result as IDictionary<string, object>;
                    // An answer that is not a dictionary is recorded as a read. Otherwise the
                    // action comes from Envelope.Planned over the step's own action.
                    row["action"] = d == null ? "read" : Envelope.Planned(Envelope.ActionOf(d), d);
                    row["result"] = result;
                    // A result dictionary with a non-null error counts as an error even though
                    // nothing was thrown.
                    if (d != null && d.TryGetValue("error", out object said) && said != null) error = said.ToString();
                    string counts = d == null ? null : Envelope.Acceptance(d);
                    // The digest line joins the index, the verb, the action, Envelope's acceptance
                    // counts when there are any, and a value sample.
                    digest.Add(i + " " + name + ": " + row["action"] + (counts == null ? "" : " " + counts) + Envelope.ValueSample(result));
                }
                catch (Exception ex)
                {
                    // The row keeps the full error dictionary, built from the step's own words.
                    row["error"] = ErrorAnswer(ex, step);
                    // The text used for blame matching unwraps one reflection layer, because
                    // DryChain.DependsOn reads the message.
                    error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                }
                if (error != null)
                {
                    // A step run with --apply is never pending. For a dry step, DryChain.DependsOn
                    // returns the index of an earlier step whose plan the error blames, or a
                    // negative number.
                    int blamed = step.Contains("--apply") ? -1 : DryChain.DependsOn(error, planned, kinds);
                    if (blamed >= 0)
                    {
                        // Pending means a dry step failed only because an earlier dry step's
                        // change is not made yet. The batch goes on.
                        pending++;
                        row["pending"] = "waits for step " + blamed;
                        digest.Add(i + " " + name + ": pending on step " + blamed);
                    }
                    else
                    {
                        failed++;
                        // The resume command is built from the batch's own command line and this
                        // step's index. Setting it ends the loop.
                        resume = DryChain.Resume(o.Args, i);
                        // Only real failures are listed; the report's closing error is taken from
                        // the last of them.
                        errors.Add(new Dictionary<string, object> { { "step", i }, { "error", error } });
                        digest.Add(i + " " + name + ": failed: " + error);
                    }
                }
                // A pending row still counts as ok.
                row["ok"] = error == null || row.ContainsKey("pending");
                // A dialog title that ModalWatch reports after the step is recorded. The same
                // title is added again after each later step while it stays open.
                if (ModalWatch.Open != null) dialogs.Add(new Dictionary<string, object> { { "title", ModalWatch.Open } });
                DryChain.Stamp(dialogs, since, i);
                // Targets are recorded even for failed or pending steps, so later dry steps can be
                // blamed on them too.
                foreach (string target in DryChain.Targets(step)) planned.Add(new KeyValuePair<int, string>(i, target));
                kinds[i] = DryChain.Kind(step[0]);
                // The failing step's row is added as well, so 'ran' counts it.
                results.Add(row);
            }
            // aborted is true exactly when a step failed for real; pending steps never abort.
            var report = new Dictionary<string, object>
            {
                { "steps", steps.Count }, { "from", from }, { "ran", results.Count },
                { "failed", failed }, { "pending", pending }, { "aborted", resume != null },
                { "transaction", new Dictionary<string, object> { { "outside", outside } } },
                { "digest", digest }, { "errors", errors }, { "results", results },
            };
            // dialogs appears only when at least one dialog was seen.
            if (dialogs.Count > 0) report["dialogs"] = dialogs;
            if (resume != null)
            {
                report["resume"] = resume;
                // The failure that set resume is the last entry in errors, because the loop stops
                // right after adding it.
                var stop = (Dictionary<string, object>)errors[errors.Count - 1];
                // This top-level error makes Answer return exit code 1 for an aborted batch. A
                // batch with only pending steps has no error and exits 0.
                report["error"] = "Step " + stop["step"] + " failed: " + stop["error"] + " The steps after it did not run; resume with: " + resume;
            }
            return report;
        }

        // One command line as its words; double quotes keep blanks inside a word.
        static string[] Words(string line)
        {
            // Worked case: 'add-source --file "my file.scl"' gives three words, the last being 'my
            // file.scl'.
            var words = new List<string>();
            var word = new System.Text.StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line)
            {
                // A quote is dropped and only toggles quoting, but it marks a word as present, so
                // "" yields an empty word. Quotes may sit mid-word: ab"c d"e gives 'abc de'.
                if (c == '"') { quoted = !quoted; any = true; }
                else if (char.IsWhiteSpace(c) && !quoted) { if (any) words.Add(word.ToString()); word.Clear(); any = false; }
                else { word.Append(c); any = true; }
            }
            // The last word has no trailing blank to end it. An unclosed quote runs to the end of
            // the line.
            if (any) words.Add(word.ToString());
            return words.ToArray();
        }

        static string Json(object value)
        {
            // Every answer, stub and --out file goes through this one indented Newtonsoft
            // serializer.
            return JsonConvert.SerializeObject(value, Formatting.Indented);
        }

        static object KbHeader(string file)
        {
            // Only the first line is read, and it must carry the knowledge-base seal.
            string first = File.ReadLines(file).FirstOrDefault();
            if (!KnowledgeBase.IsSealed(first))
                throw new ArgumentException("kb: " + file + " is not a sealed knowledge-base file; read it directly.");
            // The header is what follows the magic and the one character after it.
            return new Dictionary<string, object> { { "file", file }, { "header", first.Substring(KnowledgeBase.Magic.Length + 1) } };
        }

        static RequirementsConfig ReadRequirements(string file)
        {
            // A file holding JSON null gives null, which is replaced by a default config. Invalid
            // JSON becomes an ArgumentException carrying the parser's message, so the exit code is
            // 1, not 2.
            try { return JsonConvert.DeserializeObject<RequirementsConfig>(File.ReadAllText(file)) ?? new RequirementsConfig(); }
            catch (JsonException ex) { throw new ArgumentException("Requirements file: " + file + " is not valid JSON (" + ex.Message + ")."); }
        }

        // Each --param "SECTION.NAME[:TYPE]" as a member spec; the type is what follows
        // the first ':', the name what follows the last '.' before it ("Speed:Real" has no section).
        static List<DbMember.MemberSpec> MemberSpecs(List<string> specs)
        {
            // 'Input.Speed:Real' gives path Input, name Speed, type Real. 'A.B.C:Int' gives path
            // A.B and name C. 'Static.Count' has no type.
            return specs.Select(text =>
            {
                // The first colon splits the text, so a type that itself holds ':' stays whole.
                int colon = text.IndexOf(':');
                string path = (colon < 0 ? text : text.Substring(0, colon)).Trim();
                // The last dot is searched only before the colon, so dots inside the type never
                // move the split.
                int dot = path.LastIndexOf('.');
                return new DbMember.MemberSpec
                {
                    Path = dot < 0 ? null : path.Substring(0, dot), Name = path.Substring(dot + 1),
                    Type = colon < 0 ? null : text.Substring(colon + 1).Trim()
                };
            }).ToList();
        }

        // The article is read into plain objects; the loader's count of keys the
        // file wrote twice goes along as replaced.
        static object ImportScreen(Options o, TiaSession s)
        {
            int replaced;
            // replaced is the loader's count of keys the file wrote twice, passed on to the
            // import.
            var doc = UnifiedScreenFile.Load(o["file"], out replaced);
            return Unified.ImportScreen(s, o["device"], doc, o["screen"], o["group"], replaced, o.Flag("apply"));
        }

        // The article and the tag list are read into plain objects, which ScreenLint walks.
        static object LintScreen(string file, string tagsFile, int? max)
        {
            int replaced;
            var doc = UnifiedScreenFile.Load(file, out replaced);
            // Without --tags the tag list is null and handed as null to ScreenLint.Run.
            var tags = tagsFile == null ? null : ScreenLint.TagNames(UnifiedScreenFile.Read(tagsFile, out replaced));
            // No --max lists every finding.
            return ScreenLint.Run(doc, tags, max ?? -1);
        }

        // The PLC of a verb that may go without one (the alarm classes of
        // the project, object-id of a device or by identifier): the named one, else the only one,
        // else none. Where the verb needs it, GetPlc says why it cannot pick one.
        static Siemens.Engineering.SW.PlcSoftware PlcIfAny(TiaSession s, string name, bool needed)
        {
            // A named PLC, or one the verb needs, goes to GetPlc, which picks it or explains why
            // it cannot.
            if (needed || name != null) return s.GetPlc(name);
            var plcs = s.Plcs();
            // With no PLC or several, this returns null instead of failing; a single PLC is taken
            // without being named. For 'object-id --kind device', needed is false.
            return plcs.Count == 1 ? plcs[0].Value : null;
        }

        // The options of the ua- verbs (--node is one node to browse, or the
        // repeatable nodes to read or write).
        static OpcUaClient.Options UaOptions(Options o)
        {
            // Node is the last --node and Nodes is all of them, so each ua- verb reads the form it
            // needs. --max defaults to 50.
            return new OpcUaClient.Options
            {
                Url = o["url"], Node = o["node"], Nodes = o.All("node"), User = o["user"], Password = o["password"],
                PasswordEnv = o["password-env"], Apply = o.Flag("apply"), AllowPhysical = o.Flag("allow-physical"), Max = o.Int("max") ?? 50
            };
        }

        /// <summary>The options of one verb: <c>--name value</c>, repeatable ones in order, bare flags.</summary>
        sealed class Options
        {
            /// <summary>
            /// Ordinal keys make option names case-sensitive: --Plc is not --plc.
            /// </summary>
            readonly Dictionary<string, List<string>> values = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            /// <summary>
            /// Names that were given with no value after them.
            /// </summary>
            readonly HashSet<string> flags = new HashSet<string>(StringComparer.Ordinal);
            // The whole command line, and the run's attach (the batch hands it to its steps).
            public string[] Args;
            /// <summary>
            /// Set by Run after Prepare. The batch reads its own copy to hand to each step.
            /// </summary>
            public Attached Attached;

            public static Options Parse(string[] args)
            {
                var o = new Options();
                for (int i = 0; i < args.Length; i++)
                {
                    // Every token in an option position must start with '--' and have a name. A
                    // stray second value after an option is refused with exit code 2.
                    if (!args[i].StartsWith("--", StringComparison.Ordinal) || args[i].Length == 2)
                        throw new Refusal("'" + args[i] + "' is not an option: options are written --name value (tia --help).");
                    // A value cannot itself start with '--', since it would be taken for the next
                    // option; '-5' still works as a value.
                    string name = args[i].Substring(2);
                    // An option followed by another option, or last, is a bare flag.
                    if (i + 1 >= args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal)) { o.flags.Add(name); continue; }
                    // Repeats append in order: '--entry A --entry B' gives All = [A, B] and
                    // this['entry'] = B.
                    if (!o.values.TryGetValue(name, out List<string> list)) o.values[name] = list = new List<string>();
                    list.Add(args[++i]);
                }
                return o;
            }

            /// <summary>The value given last, or null.</summary>
            public string this[string name] { get { return values.TryGetValue(name, out List<string> l) ? l[l.Count - 1] : null; } }

            /// <summary>Every value of a repeatable option, in order; empty when absent.</summary>
            public List<string> All(string name) { return values.TryGetValue(name, out List<string> l) ? l : new List<string>(); }

            /// <summary>
            /// True only for a bare flag. '--apply yes' stores a value, and Flag('apply') is then
            /// false.
            /// </summary>
            public bool Flag(string name) { return flags.Contains(name); }

            /// <summary>
            /// Null when absent. The mapping-entry verbs call .Value on --index and rely on Check
            /// having required it.
            /// </summary>
            public int? Int(string name)
            {
                string text = this[name];
                if (text == null) return null;
                // Uses int.TryParse with the current culture. A non-number is a refusal with exit
                // code 2, so a bad number never reaches the verb.
                if (!int.TryParse(text, out int n)) throw new Refusal("--" + name + " takes a whole number, not '" + text + "'.");
                return n;
            }

            /// <summary>
            /// Matches an option followed by a value word, where the next character is not blank,
            /// '-' or '['. '--file PATH' matches; '--apply' alone or followed by another option
            /// does not.
            /// </summary>
            static readonly Regex Required = new Regex(@"(--[a-z][a-z0-9-]*) [^\s\-\[]");

            // Against the verb's usage line: value lists (--kind a|b), and the options the line
            // writes outside brackets.
            public void Check(string usage)
            {
                // The value lists come from OptionEnums.FromLine over the whole line, global
                // options included. Every given value, repeats included, must be in its list.
                foreach (var group in OptionEnums.FromLine(usage))
                    foreach (string value in All(group.Key.Substring(2)))
                        if (!group.Value.Contains(value)) throw new Refusal(OptionEnums.Refusal(group.Key, value, group.Value));
                // Bracketed parts are removed so that only the required options remain. The match
                // ends at the first ']', so in '[--entry SYMBOL[:FORMAT]...]' the leftover '...]'
                // holds no option name and requires nothing.
                string outside = Regex.Replace(usage, @"\[[^\]]*\]", "");
                // 'add-source [--plc NAME] --file FILE [--name NAME] [--apply]' leaves '--file
                // FILE', so --file is required. Given only as a bare flag, it still counts as
                // missing. The refusal quotes the usage without the global options.
                foreach (Match m in Required.Matches(outside))
                    if (this[m.Groups[1].Value.Substring(2)] == null)
                        throw new Refusal(m.Groups[1].Value + " is required: tia " + usage.Split(new[] { " global options:" }, StringSplitOptions.None)[0]);
            }
        }
    }
}
