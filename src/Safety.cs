/*
 * Reads and changes STEP 7 Safety configuration through the TIA Portal Openness API, and returns
 * every result as nested dictionaries of strings, numbers and lists. Each public method first
 * looks up the service it needs, either from the project or through ServiceUp, which climbs from
 * the PLC software through its parents. When that service is absent, the method returns a
 * dictionary with "supported" false instead of throwing. Write methods take an apply flag: they
 * first build a report of the planned action, and only call Create, Delete, SetAttribute or
 * GenerateBaseId when apply is true. Optional properties are read through Try, so one failing
 * getter becomes a null value instead of aborting the whole report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Siemens.Engineering;
using Siemens.Engineering.Safety;
using Siemens.Engineering.SafetyValidation;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Units;

namespace Tia.Core {
  /// <summary>
  /// F-PLC / STEP 7 Safety: SafetyAdministration (settings, signatures, runtime groups, login state),
  /// the safety signature provider of a block, activation tests of the SafetyValidationAssistant,
  /// the safety printout and the controlled access (F-BaseID).
  /// </summary>
  public static class Safety {

    // --- info -------------------------------------------------------------------------------------

    public static object Info(TiaSession session, PlcSoftware plc) {
      // A null admin is the only sign that the PLC is not a safety CPU, so the early return here
      // keeps every later admin access free of null checks.
      var admin = AdminOf(plc);
      var data = new Dictionary<string, object> { { "plc", plc.Name } };
      if (admin == null) {
        data["supported"] = false;
        data["reason"] = "This PLC does not expose SafetyAdministration: it is not an F-CPU, or STEP 7 Safety is not installed.";
        return data;
      }
      data["supported"] = true;

      var settings = admin.Settings;
      data["settings"] = Attributes(settings);
      // Attributes already copes with a null target, but reading AssignmentOfBlockNumbers from a
      // null settings object would throw, hence the explicit check.
      data["blockNumbers"] = settings == null ? null : Attributes(settings.AssignmentOfBlockNumbers);
      // Each SafetySystemVersion is flattened to its Value, and the list is cast to object so the
      // lambda fits Try's Func<object>.
      data["applicableSystemVersions"] = settings == null ? null : Try(() =>
        (object)settings.GetApplicableSafetySystemVersions().Select(v => v.Value).ToList());

      // The project-level service takes precedence, and the PLC's parent chain is only a fallback;
      // either way a null leaves globalSettings null in the output.
      var global = GlobalSettingsOf(session, plc);
      // Each getter is wrapped on its own, so a getter that throws yields null for that key while
      // the other three keys still get their values.
      data["globalSettings"] = global == null ? null : new Dictionary<string, object> {
        { "generationOfDefaultFailsafeProgram", Try(() => global.GenerationOfDefaultFailsafeProgram()) },
        { "managementOfFailsafeInSoftwareUnitsEnvironment", Try(() => global.ManagementOfFailsafeInSoftwareUnitsEnvironment()) },
        { "safetyModificationsPossible", Try(() => global.SafetyModificationsPossible()) },
        { "usernameForFChangeHistory", Try(() => global.UsernameForFChangeHistory()) }
      };

      data["login"] = new Dictionary<string, object> {
        { "passwordSet", Try(() => admin.IsSafetyOfflineProgramPasswordSet) },
        { "loggedOn", Try(() => admin.IsLoggedOnToSafetyOfflineProgram) }
      };
      data["signatures"] = Signatures(admin);
      // This flag comes from the compatibility table, not from the admin, so it can be false while
      // the signatures list above is empty for an unrelated reason.
      data["signaturesSupported"] = OpennessCompatibility.Has("SAFETY_SIGNATURES");
      data["runtimeGroups"] = Try(() => admin.RuntimeGroups.Count);
      return data;
    }

    // --- runtime groups ----------------------------------------------------------------------------

    public static object ListGroups(PlcSoftware plc, string name) {
      var admin = AdminOf(plc);
      // Unsupported supplies count 0 and an empty "groups" list, so callers see the same keys as
      // in a successful listing.
      if (admin == null) return Unsupported(plc, "groups");
      var list = new List<object>();
      // A null name lists all groups; otherwise the match ignores case, so "frg1" finds a group
      // named "FRG1".
      foreach (var g in Groups(admin, name)) {
        list.Add(new Dictionary<string, object> {
          { "name", g.Name },
          { "fOB", Try(() => g.FOBName) },
          { "fOBEventClass", Try(() => g.FOBEventClass == null ? null : g.FOBEventClass.ToString()) },
          { "mainSafetyBlock", Try(() => g.MainSafetyBlockName) },
          { "mainSafetyBlockIDb", Try(() => g.MainSafetyBlockIDbName) },
          { "infoDb", Try(() => g.InfoDbName) },
          { "preProcessing", Try(() => g.PreProcessingName) },
          { "postProcessing", Try(() => g.PostProcessingName) },
          { "maximumCycleTime", Try(() => g.MaximumCycleTime.ToString()) },
          { "warnCycleTime", Try(() => g.WarnCycleTime.ToString()) }
        });
      }
      return new Dictionary<string, object> {
        { "supported", true },
        { "plc", plc.Name },
        { "count", list.Count },
        { "groups", list }
      };
    }

    public static object CreateGroup(PlcSoftware plc, string name, string block, bool apply) {
      var admin = AdminOf(plc);
      // Creating is always a write intent, so the second argument is fixed at true even on a dry
      // run.
      if (admin == null) return ErrorText.UnsupportedWrite(Unsupported(plc, "groups"), true);

      bool exists = Groups(admin, name).Any();
      var data = new Dictionary<string, object> {
        { "supported", true },
        { "plc", plc.Name },
        { "group", name },
        { "mainSafetyBlock", block },
        { "exists", exists },
        { "action", exists ? "none (already exists)" : "create" },
        { "applied", apply }
      };
      // The block is checked even when apply is false, so a dry run rejects a missing block
      // exactly as a real run would; the report built above is discarded by the throw.
      if (block != null && Ops.FindBlock(plc, block) == null)
        throw new InvalidOperationException("Block '" + block + "' does not exist in PLC '" + plc.Name + "'.");
      // Nothing is created on a dry run or when a group with that name already exists, so repeated
      // calls with apply true create nothing after the first.
      if (!apply || exists) return data;

      // Without a block the single-argument Create overload is used; with one, the block is looked
      // up again because the earlier lookup result was not kept.
      var created = block == null
        ? admin.RuntimeGroups.Create(name)
        : admin.RuntimeGroups.Create(name, Ops.FindBlock(plc, block));
      data["created"] = created.Name;
      data["fOB"] = Try(() => created.FOBName);
      return data;
    }

    public static object DeleteGroup(PlcSoftware plc, string name, bool apply) {
      var admin = AdminOf(plc);
      if (admin == null) return ErrorText.UnsupportedWrite(Unsupported(plc, "groups"), true);

      // Because the match ignores case, the first group whose name matches in any case is the one
      // that gets deleted.
      var group = Groups(admin, name).FirstOrDefault();
      // The error lists every group name, taken from an unfiltered Groups call.
      if (group == null)
        throw ErrorText.NotFoundAmong("Safety group", name, "Groups",
          Groups(admin, null).Select(g => g.Name));

      var data = new Dictionary<string, object> {
        { "supported", true },
        { "plc", plc.Name },
        { "group", name },
        { "action", "delete" },
        { "applied", apply }
      };
      if (!apply) return data;
      // The F-OB name is read before Delete, so the report can still name it once the group no
      // longer exists.
      data["fOB"] = Try(() => group.FOBName);
      group.Delete();
      data["deleted"] = true;
      return data;
    }

    /// <summary>
    /// The result is lazy, so every enumeration walks RuntimeGroups again; a null name turns the
    /// filter into a pass-through.
    /// </summary>
    private static IEnumerable<RuntimeGroup> Groups(SafetyAdministration admin, string name) {
      return admin.RuntimeGroups
        .Where(g => name == null || string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    // --- settings ----------------------------------------------------------------------------------

    /// With no <paramref name="name"/>, lists what can be written. With one, sets it — but only if
    /// the attribute exists and is writable, so a typo fails instead of doing nothing.
    public static object SetSetting(TiaSession session, PlcSoftware plc, string name, string value, bool apply) {
      var admin = AdminOf(plc);
      // The failure counts as a write only when a name or apply was given, so asking for the
      // writable list on a non-safety PLC is reported as unsupported rather than as a failed
      // write.
      if (admin == null) return ErrorText.UnsupportedWrite(Unsupported(plc, "settings"), name != null || apply);

      // The owners are searched in this order and the first one that lists the name wins; entries
      // whose object is null are skipped.
      var objects = new List<KeyValuePair<string, IEngineeringObject>> {
        new KeyValuePair<string, IEngineeringObject>("SafetySettings", admin.Settings),
        new KeyValuePair<string, IEngineeringObject>("AssignmentOfBlockNumbers", admin.Settings == null ? null : admin.Settings.AssignmentOfBlockNumbers),
        new KeyValuePair<string, IEngineeringObject>("GlobalSettings", GlobalSettingsOf(session, plc))
      };

      if (name == null) {
        var all = new Dictionary<string, object>();
        foreach (var o in objects) {
          if (o.Value == null) continue;
          // A bitwise test on the Write flag keeps attributes whose access mode includes writing,
          // and the names are sorted for stable output.
          all[o.Key] = o.Value.GetAttributeInfos()
            .Where(i => (i.AccessMode & EngineeringAttributeAccessMode.Write) != 0).Select(i => i.Name).OrderBy(n => n).ToList();
        }
        return new Dictionary<string, object> { { "supported", true }, { "plc", plc.Name }, { "writable", all } };
      }

      foreach (var o in objects) {
        if (o.Value == null) continue;
        // The name is matched exactly and case-sensitively, unlike group and test names; no match
        // moves the search on to the next owner.
        var info = o.Value.GetAttributeInfos().FirstOrDefault(i => i.Name == name);
        if (info == null) continue;
        if ((info.AccessMode & EngineeringAttributeAccessMode.Write) == 0)
          throw new InvalidOperationException("Safety setting '" + name + "' is read-only (" + info.AccessMode + ") in " + o.Key + ".");
        // The current value is required because Coerce uses it to decide which type the new string
        // value is converted to.
        object current = Hardware.TryGet(o.Value, name);
        if (current == null)
          throw new InvalidOperationException("Safety setting '" + name + "' is unreadable in " + o.Key +
            ". Without the current value the target type cannot be proven — refusing to set.");
        object target = Hardware.Coerce(value, current);
        var data = new Dictionary<string, object> {
          { "supported", true },
          { "plc", plc.Name },
          { "owner", o.Key },
          { "setting", name },
          { "from", current.ToString() },
          { "to", target == null ? null : target.ToString() },
          { "action", Equals(target, current) ? "none (already set)" : "set" },
          { "applied", apply }
        };
        if (apply && !Equals(target, current)) o.Value.SetAttribute(name, target);
        return data;
      }
      // This is reached only when none of the non-null owners lists the name at all.
      throw new InvalidOperationException("Safety setting '" + name +
        "' not found in SafetySettings, AssignmentOfBlockNumbers or GlobalSettings. Run tia set-safety-setting without --name to see what is writable.");
    }

    // --- activation tests (SafetyValidationAssistant) ----------------------------------------------

    public static object ListTests(TiaSession session, string name) {
      // AssistantOf returns null both when no project is open and when the service lookup throws.
      var assistant = AssistantOf(session);
      if (assistant == null)
        return new Dictionary<string, object> {
          { "supported", false },
          { "reason", "This project does not expose SafetyValidationAssistant: it needs an F-CPU and STEP 7 Safety installed." },
          { "count", 0 }, { "tests", new List<object>() }
        };

      var tests = new List<object>();
      // The optional name filter ignores case; without a name every test is returned.
      foreach (ActivationTest t in assistant.ActivationTests) {
        if (name != null && !string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
        tests.Add(TestRow(t));
      }
      var groups = new List<object>();
      // User groups are always listed in full, even when a test name filter is given.
      foreach (ActivationTestUserGroup g in assistant.ActivationTestGroups)
        groups.Add(new Dictionary<string, object> {
          { "name", g.Name }, { "tests", g.ActivationTests.Count }, { "groups", g.Groups.Count }
        });

      return new Dictionary<string, object> {
        { "supported", true },
        { "count", tests.Count },
        { "tests", tests },
        { "userGroups", groups },
        { "evaluationDevices", Try(() => EvaluationDeviceNames(session)) }
      };
    }

    public static object CreateTest(TiaSession session, string name, string device, bool apply) {
      var assistant = AssistantOf(session);
      // The unsupported report from ListTests is reused here, with the failure marked as a write.
      if (assistant == null) return ErrorText.UnsupportedWrite(ListTests(session, null), true);

      var candidates = EvaluationDevices(session);
      // Without a device, the method only reports the candidate names and creates nothing, even
      // when apply is true.
      if (device == null)
        return new Dictionary<string, object> {
          { "supported", true }, { "test", name }, { "action", "none (--device missing)" },
          { "evaluationDevices", candidates.Select(d => d.Name).ToList() }
        };
      var evalDevice = candidates.FirstOrDefault(d => string.Equals(d.Name, device, StringComparison.OrdinalIgnoreCase));
      if (evalDevice == null)
        throw new InvalidOperationException("Evaluation device '" + device + "' not found. Candidates: " +
          string.Join(", ", candidates.Select(d => d.Name).ToArray()) + ".");

      // The existence check runs after the device is resolved, so an unknown device throws even
      // when the test already exists.
      bool exists = assistant.ActivationTests.Find(name) != null;
      var data = new Dictionary<string, object> {
        { "supported", true },
        { "test", name },
        { "device", evalDevice.Name },
        { "exists", exists },
        { "action", exists ? "none (already exists)" : "create" },
        { "applied", apply }
      };
      if (!apply || exists) return data;

      var created = assistant.ActivationTests.Create(name, evalDevice);
      data["created"] = created.Name;
      data["overallState"] = Try(() => created.OverallState.ToString());
      return data;
    }

    public static object DeleteTest(TiaSession session, string name, bool apply) {
      var assistant = AssistantOf(session);
      if (assistant == null) return ErrorText.UnsupportedWrite(ListTests(session, null), true);
      // RequireTest throws with the list of existing test names when the name is not found.
      var test = RequireTest(assistant, name);
      var data = new Dictionary<string, object> {
        { "supported", true }, { "test", name }, { "action", "delete" }, { "applied", apply }
      };
      if (!apply) return data;
      // The safety function count is read before Delete, while the test object still exists.
      data["safetyFunctions"] = test.SafetyFunctions.Count;
      test.Delete();
      data["deleted"] = true;
      return data;
    }

    /// Writes the printout of an activation test, by default as an XLSX document.
    public static object TestReport(TiaSession session, string name, string file, string outDir) {
      var assistant = AssistantOf(session);
      // The unsupported case returns the ListTests report as it stands, without marking it as a
      // failed write.
      if (assistant == null) return ListTests(session, null);
      var test = RequireTest(assistant, name);

      var printout = test.GetService<ActivationTestPrintout>();
      if (printout == null)
        return new Dictionary<string, object> { { "supported", false }, { "test", name },
          { "reason", "The test does not expose ActivationTestPrintout." } };

      // A blank file name falls back to the test name; for example, a test "AT1" is written to
      // "AT1-activation-test.xlsx".
      if (string.IsNullOrWhiteSpace(file)) file = name + "-activation-test.xlsx";
      // A rooted file ignores outDir; a relative one is combined with outDir, or with the current
      // directory when outDir is null. For example, outDir "out" and file "a.xlsx" give the
      // absolute path of out\a.xlsx.
      string full = Path.GetFullPath(Path.IsPathRooted(file) ? file : Path.Combine(outDir ?? ".", file));
      Directory.CreateDirectory(Path.GetDirectoryName(full));
      printout.Generate(new FileInfo(full));
      // The file's existence is the only proof that Generate wrote anything, so a missing file is
      // turned into an error.
      bool wrote = File.Exists(full);
      if (!wrote) throw new InvalidOperationException("Generate returned but did not write " + full + ".");
      return new Dictionary<string, object> {
        { "supported", true },
        { "test", name },
        { "file", full },
        { "bytes", new FileInfo(full).Length }
      };
    }

    private static Dictionary<string, object> TestRow(ActivationTest test) {
      var functions = new List<object>();
      // Each safety function carries its own conditions, and the enum values are turned into
      // strings so the rows hold only plain data.
      foreach (SafetyFunction fn in test.SafetyFunctions) {
        var conditions = new List<object>();
        foreach (Condition c in fn.Conditions)
          conditions.Add(new Dictionary<string, object> {
            { "signal", c.SignalName }, { "device", c.DeviceName }, { "usage", c.SignalUsage.ToString() },
            { "initial", c.InitialInput.ToString() }, { "executed", c.ExecutedInput.ToString() },
            { "response", c.Response.ToString() }, { "comment", c.Comment }
          });
        functions.Add(new Dictionary<string, object> {
          { "name", fn.Name },
          { "testName", fn.TestName },
          { "state", fn.TestState.ToString() },
          { "description", fn.Description },
          { "traced", Try(() => fn.TraceConfiguration.IsTraced) },
          { "conditions", conditions }
        });
      }

      var row = new Dictionary<string, object> {
        { "name", test.Name },
        { "author", test.Author },
        { "evaluationDevice", test.EvaluationDeviceName },
        { "overallState", test.OverallState.ToString() },
        { "safetyFunctions", functions }
      };
      // Try returns object, so the service is cast back. The pattern match leaves out the validity
      // key whenever the service, the check or its result is missing.
      var validity = Try(() => test.GetService<TestValidity>());
      var result = validity == null ? null : Try(() => ((TestValidity)validity).CheckValidity());
      if (result is TestValidationResult r)
        row["validity"] = new Dictionary<string, object> {
          { "state", r.State.ToString() }, { "errors", r.ErrorCount }, { "messages", r.Messages == null ? null : r.Messages.ToList() }
        };
      return row;
    }

    // --- block signatures ----------------------------------------------------------------------------

    public static object ListSignatures(PlcSoftware plc, string like) {
      var rows = new List<object>();
      // The root folder path starts empty, so blocks at the top level report the folder "".
      CollectSignatures(plc.BlockGroup, "", like, rows);
      return new Dictionary<string, object> { { "plc", plc.Name }, { "count", rows.Count }, { "blocks", rows } };
    }

    private static void CollectSignatures(PlcBlockGroup group, string path, string like, List<object> into) {
      foreach (PlcBlock block in group.Blocks) {
        // like is a substring match that ignores case; for example, "main" matches any block whose
        // name contains "Main".
        if (like != null && block.Name.IndexOf(like, StringComparison.OrdinalIgnoreCase) < 0) continue;
        // Blocks without a signature provider, or whose lookup throws, are left out of the result.
        var provider = Try(() => block.GetService<SafetySignatureProvider>()) as SafetySignatureProvider;
        if (provider == null) continue;
        var sigs = new List<object>();
        foreach (SafetySignature s in provider.Signatures)
          sigs.Add(new Dictionary<string, object> { { "type", s.Type.ToString() }, { "value", s.Value } });
        into.Add(new Dictionary<string, object> {
          { "block", block.Name }, { "folder", path }, { "count", sigs.Count }, { "signatures", sigs }
        });
      }
      // Subfolders are always searched, because the filter applies only to block names; nested
      // paths are joined with "/", as in "A/B".
      foreach (PlcBlockGroup sub in group.Groups)
        CollectSignatures(sub, path.Length == 0 ? sub.Name : path + "/" + sub.Name, like, into);
    }

    // --- printout -------------------------------------------------------------------------------------

    public static object Printout(PlcSoftware plc, string file, string printer, string kind, string layout) {
      var service = ServiceUp<SafetyPrintout>(plc);
      if (service == null) return NoService(plc, "SafetyPrintout", "a safety printout only exists on an F-CPU S7-1200/1500 with STEP 7 Safety installed");

      // A null printer means PDF; any value other than pdf or xps is rejected before anything is
      // printed.
      bool xps = string.Equals(printer, "xps", StringComparison.OrdinalIgnoreCase);
      if (printer != null && !xps && !string.Equals(printer, "pdf", StringComparison.OrdinalIgnoreCase))
        throw new InvalidOperationException("--printer takes 'pdf' or 'xps' (the digital printer of Windows), not '" + printer + "'.");
      bool compact = string.Equals(kind, "compact", StringComparison.OrdinalIgnoreCase);
      if (kind != null && !compact && !string.Equals(kind, "all", StringComparison.OrdinalIgnoreCase))
        throw new InvalidOperationException("--kind takes 'all' (everything) or 'compact' (the shortened version), not '" + kind + "'.");

      // The default name follows the PLC name; for example, PLC "PLC_1" gives
      // "PLC_1-safety-printout.pdf". A relative path is resolved against the current directory,
      // since this method has no output directory parameter.
      string path = string.IsNullOrWhiteSpace(file)
        ? plc.Name + "-safety-printout" + (xps ? ".xps" : ".pdf")
        : file;
      string full = Path.GetFullPath(path);
      string dir = Path.GetDirectoryName(full);
      if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
      // A blank layout falls back to this built-in layout name.
      string layoutName = string.IsNullOrWhiteSpace(layout) ? "DocuInfo_ISO_A4_Portrait" : layout;

      // The result of Print and the separate file check are both reported; unlike TestReport, a
      // missing file leaves "bytes" null instead of throwing.
      bool ok = service.Print(
        xps ? SafetyPrintoutFilePrinter.DigitalPrinterXPS : SafetyPrintoutFilePrinter.DigitalPrinterPDF,
        new FileInfo(full), layoutName,
        compact ? SafetyPrintoutOption.Compact : SafetyPrintoutOption.All);

      bool wrote = File.Exists(full);
      return new Dictionary<string, object> {
        { "supported", true },
        { "plc", plc.Name },
        { "printer", xps ? "xps" : "pdf" },
        { "option", compact ? "Compact" : "All" },
        { "layout", layoutName },
        { "file", full },
        { "printed", ok },
        { "bytes", wrote ? (object)new FileInfo(full).Length : null }
      };
    }

    // --- controlled access (F-BaseID) -------------------------------------------------

    public static object GenerateBaseId(PlcSoftware plc, bool apply) {
      var provider = ServiceUp<SafetyBaseIdProvider>(plc);
      // When apply is false, the missing service is reported as unsupported without marking it as
      // a failed write.
      if (provider == null)
        return ErrorText.UnsupportedWrite(NoService(plc, "SafetyBaseIdProvider",
          "F-BaseID requires an F-CPU S7-1200 G2/1500 with firmware V4.1+ — a CPU can be an F-CPU and still not have the service"), apply);
      var data = new Dictionary<string, object> {
        { "supported", true }, { "plc", plc.Name }, { "action", "generate" }, { "applied", apply }
      };
      // Generation runs only with apply, and its outcome is not read back into the report.
      if (apply) provider.GenerateBaseId();
      return data;
    }

    // --- plumbing --------------------------------------------------------------------------------

    private static SafetyAdministration AdminOf(PlcSoftware plc) {
      return ServiceUp<SafetyAdministration>(plc);
    }

    /// <summary>
    /// Checks the start object and then its parents, at most five objects in total, and returns the
    /// first service of type T it finds; any lookup that throws counts as not found.
    /// </summary>
    private static T ServiceUp<T>(IEngineeringObject start) where T : class, IEngineeringService {
      IEngineeringObject node = start;
      for (int i = 0; i < 5 && node != null; i++) {
        var provider = node as IEngineeringServiceProvider;
        if (provider != null) {
          var s = Try(() => provider.GetService<T>()) as T;
          if (s != null) return s;
        }
        // Walking up the parents lets a service that is registered on a parent of the PLC software
        // still be found.
        node = Try(() => ((IEngineeringInstance)node).Parent) as IEngineeringObject;
      }
      return null;
    }

    private static SafetyValidationAssistant AssistantOf(TiaSession session) {
      if (session.Project == null) return null;
      // Without a project there is nothing to ask, so null is returned before the service lookup.
      return Try(() => session.Project.GetService<SafetyValidationAssistant>()) as SafetyValidationAssistant;
    }

    private static ActivationTest RequireTest(SafetyValidationAssistant assistant, string name) {
      var t = assistant.ActivationTests.Find(name);
      if (t == null)
        throw new InvalidOperationException("Activation test '" + name + "' not found. Tests: " +
          string.Join(", ", assistant.ActivationTests.Select(x => x.Name).ToArray()) + ".");
      return t;
    }

    private static List<Siemens.Engineering.HW.DeviceItem> EvaluationDevices(TiaSession session) {
      var assistant = AssistantOf(session);
      // The DeviceQuery is first requested from the assistant and then from the project. If
      // neither provides one, an empty list is returned, so callers never receive null.
      var query = assistant == null ? null : Try(() => assistant.GetService<DeviceQuery>()) as DeviceQuery;
      if (query == null) query = session.Project == null ? null
        : Try(() => session.Project.GetService<DeviceQuery>()) as DeviceQuery;
      if (query == null) return new List<Siemens.Engineering.HW.DeviceItem>();
      return query.EvaluationDevices().ToList();
    }

    private static List<string> EvaluationDeviceNames(TiaSession session) {
      return EvaluationDevices(session).Select(d => d.Name).ToList();
    }

    private static GlobalSettings GlobalSettingsOf(TiaSession session, PlcSoftware plc) {
      var global = session.Project == null ? null
        : Try(() => session.Project.GetService<GlobalSettings>()) as GlobalSettings;
      return global ?? ServiceUp<GlobalSettings>(plc);
    }

    /// The program signatures of the safety administration, as type/value rows.
    private static List<object> Signatures(SafetyAdministration admin) {
      var rows = new List<object>();
      // The as cast gives null both when Try swallowed an exception and when the object is of
      // another type; either way an empty list is returned.
      var composition = Try(() => admin.ProgramSignatures) as SafetySignatureComposition;
      if (composition == null) return rows;
      foreach (SafetySignature s in composition)
        rows.Add(new Dictionary<string, object> { { "type", s.Type.ToString() }, { "value", s.Value } });
      return rows;
    }

    /// Reads every attribute GetAttributeInfos lists, by name. Works for any IEngineeringObject.
    internal static Dictionary<string, object> Attributes(IEngineeringObject target) {
      var rows = new Dictionary<string, object>();
      if (target == null) return rows;
      foreach (var info in target.GetAttributeInfos()) {
        // SafetySystemVersion values are flattened to their Value, other values become strings,
        // and unreadable ones stay null.
        object v = Hardware.TryGet(target, info.Name);
        var version = v as SafetySystemVersion;
        rows[info.Name] = version != null ? (object)version.Value : (v == null ? null : v.ToString());
      }
      return rows;
    }

    /// <summary>
    /// Unlike Unsupported, this report names the missing service and carries no count or list.
    /// </summary>
    private static Dictionary<string, object> NoService(PlcSoftware plc, string service, string why) {
      var data = new Dictionary<string, object>();
      data.Add("supported", false);
      data.Add("plc", plc.Name);
      data.Add("service", service);
      data.Add("reason", "This PLC does not expose " + service + ": " + why + ".");
      return data;
    }

    /// <summary>
    /// The empty list sits under the caller's key, so the unsupported report has the same shape as
    /// a successful listing.
    /// </summary>
    private static Dictionary<string, object> Unsupported(PlcSoftware plc, string what) {
      return new Dictionary<string, object> {
        { "supported", false },
        { "plc", plc.Name },
        { "reason", "This PLC does not expose SafetyAdministration: it is not an F-CPU, or STEP 7 Safety is not installed." },
        { "count", 0 },
        { what, new List<object>() }
      };
    }

    /// <summary>
    /// Only these three exception types become null, and any other exception propagates. A null
    /// result cannot be told apart from a property whose real value is null.
    /// </summary>
    private static object Try(Func<object> f) {
      try { return f(); }
      catch (Siemens.Engineering.EngineeringException) { return null; }
      catch (NotSupportedException) { return null; }
      catch (InvalidOperationException) { return null; }
    }
  }
}
