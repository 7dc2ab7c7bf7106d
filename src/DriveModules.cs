/*
 * Exposes the drive services of one device's hardware as commands that return plain dictionaries
 * and lists: listing drive hardware modules and access points, changing a module's type, listing
 * or setting safety acceptance test functions, and exporting the safety acceptance report. Each
 * command finds the device, flattens its item tree into path/item pairs with Items and Walk,
 * optionally narrows them by item name, and then probes each item, and for the safety commands
 * each of its drive objects, for one service. Every probe goes through Try, which turns an
 * exception into an "unavailable: ..." string, so callers use an "as" cast to get null or test "is
 * string" to report the failure. The three writers take an apply flag: without it they only return
 * what they would change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.MC.Drives;
using Siemens.Engineering.MC.Drives.Enums;

namespace Tia.Core
{
    // The drive services a hardware item or drive object can carry through
    // IEngineeringServiceProvider: drive hardware modules, module access points, and the
    // safety acceptance test selection and report.
    public static class DriveModules
    {
        // Probe provider getters: a host may not implement the service, and a bad call must
        // not hide the rest of the answer.
        static object Try<T>(Func<T> read)
        {
            // On failure only the first line of the message is kept, trimmed; a message "Service
            // not found.\nat ..." becomes "unavailable: Service not found.".
            try { return read(); }
            catch (Exception ex) { return "unavailable: " + ex.Message.Split('\n')[0].Trim(); }
        }

        // Every DeviceItem of the device, as a flat list of path/item pairs.
        static List<KeyValuePair<string, DeviceItem>> Items(Device device, string itemName)
        {
            var all = new List<KeyValuePair<string, DeviceItem>>();
            // The device name is the root of every path, so paths read like "Dev/Rack_0/Drive_1".
            Walk(device.DeviceItems, device.Name, all);
            // A null filter keeps every item. Otherwise an item matches, ignoring case, when its
            // name equals itemName or its path ends in "/" + itemName, so "Rack_0/Drive_1" can
            // single out one of two items named Drive_1. More than one item can still match.
            return itemName == null ? all : all.Where(p =>
                p.Key.EndsWith("/" + itemName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Value.Name, itemName, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        static void Walk(DeviceItemComposition items, string path, List<KeyValuePair<string, DeviceItem>> into)
        {
            // Depth-first, with each parent added before its children.
            foreach (DeviceItem item in items)
            {
                string here = path + "/" + item.Name;
                into.Add(new KeyValuePair<string, DeviceItem>(here, item));
                Walk(item.DeviceItems, here, into);
            }
        }

        static DriveItemHardwareModule Module(DeviceItem item)
        {
            // A missing service and a failing lookup both end up as null here, because the failure
            // string is not a DriveItemHardwareModule.
            return Try(() => item.GetService<DriveItemHardwareModule>()) as DriveItemHardwareModule;
        }

        static string NoModuleNote(Device device, string itemName)
        {
            // With a filter the note points to listing the device's modules; without one it says
            // the device as a whole carries none.
            return itemName != null
                ? $"no drive hardware module under '{itemName}' in '{device.Name}': " +
                  "list-drive-modules --device shows the items that carry one."
                : $"'{device.Name}' carries no drive hardware module: the service only exists " +
                  "on the device item of a drive element (motor module, power unit).";
        }

        // Scalars pass through; everything else becomes its string form, so the answer is
        // always well-formed.
        static object Scalar(object value)
        {
            if (value == null) return null;
            Type t = value.GetType();
            // Enums, dates and other objects are not primitive, so they are returned as their
            // ToString text; failure strings from Try pass through unchanged as strings.
            return value is string || value is bool || t.IsPrimitive || value is decimal ? value : value.ToString();
        }

        // Every attribute an engineering object advertises, scalar-safe: the enumeration,
        // not a hard-coded name list, is the source of truth.
        static object Describe(object browsable)
        {
            var engineering = browsable as IEngineeringObject;
            // Objects that are not engineering objects are reduced to their text, and null stays
            // null.
            if (engineering == null) return browsable == null ? null : browsable.ToString();
            var attributes = Try(() => engineering.GetAttributeInfos()) as IEnumerable;
            if (attributes == null) return engineering.ToString();
            // Each attribute is read in its own Try, so one unreadable attribute stores its
            // failure text under its name and the rest are still reported.
            var map = new Dictionary<string, object>();
            foreach (EngineeringAttributeInfo info in attributes)
            {
                string name = info.Name;
                map[name] = Scalar(Try(() => engineering.GetAttribute(name)));
            }
            return map;
        }

        // --- commands -------------------------------------------------------------------

        public static object ListModules(TiaSession session, string deviceName, string itemName)
        {
            Device device = Hardware.FindDevice(session, deviceName);
            var found = new List<Dictionary<string, object>>();
            var items = Items(device, itemName);
            foreach (KeyValuePair<string, DeviceItem> pair in items)
            {
                DriveItemHardwareModule module = Module(pair.Value);
                // The access point's identifiers link a hardware module to the project side.
                var access = Try(() => pair.Value.GetService<ModuleAccessPoint>()) as ModuleAccessPoint;
                // Items that carry neither a hardware module nor an access point are left out of
                // the answer.
                if (module == null && access == null) continue;
                var entry = new Dictionary<string, object> { ["item"] = pair.Key };
                if (module != null)
                {
                    entry["componentName"] = Try(() => module.ComponentName);
                    entry["positionNumber"] = Try(() => module.PositionNumber);
                    entry["typeName"] = Try(() => module.TypeName);
                    entry["typeIdentifier"] = Try(() => module.TypeIdentifier);
                }
                if (access != null)
                {
                    var identifiers = new List<object>();
                    // If enumerating the identifiers throws part way, the failure string replaces
                    // the list and the identifiers already gathered are dropped.
                    object ids = Try(() =>
                    {
                        // Each identifier becomes the attribute map built by Describe.
                        foreach (HwIdentifier id in access.HwIdentifiers) identifiers.Add(Describe(id));
                        return true;
                    });
                    entry["hwIdentifiers"] = ids is string ? ids : identifiers;
                }
                // The two flags tell which of the two services the item answered with.
                entry["hardwareModule"] = module != null;
                entry["accessPoint"] = access != null;
                found.Add(entry);
            }
            // itemsScanned counts every item the filter kept, not only the ones listed under
            // modules.
            var result = new Dictionary<string, object>
            {
                ["device"] = device.Name,
                ["itemsScanned"] = items.Count,
                ["modules"] = found
            };
            // The note is added only when nothing was found, so a filled answer has no note.
            if (found.Count == 0) result["note"] = NoModuleNote(device, itemName);
            return result;
        }

        // Changes the type of exactly one drive hardware module; without apply it only
        // reports the current and the requested type identifier.
        public static object ChangeModuleType(TiaSession session, string deviceName, string itemName,
            string typeIdentifier, bool apply)
        {
            Device device = Hardware.FindDevice(session, deviceName);
            // Items without a module are dropped before counting, so a filter that also hits
            // non-drive items still resolves to one module.
            var match = Items(device, itemName).Where(p => Module(p.Value) != null).ToList();
            if (match.Count == 0) throw new InvalidOperationException(NoModuleNote(device, itemName));
            // Two matching modules fail with both paths listed, for example "Dev/Drive_1,
            // Dev/Rack/Drive_1", so the caller can pass a longer path.
            if (match.Count > 1)
                throw new InvalidOperationException($"--item matches {match.Count} drive hardware modules " +
                    $"({string.Join(", ", match.Select(p => p.Key).ToArray())}): name one of them.");
            // The service is fetched again for the chosen item; the earlier results were used only
            // for counting.
            DriveItemHardwareModule module = Module(match[0].Value);
            var result = new Dictionary<string, object>
            {
                ["device"] = device.Name,
                ["item"] = match[0].Key,
                ["currentTypeIdentifier"] = Try(() => module.TypeIdentifier),
                ["requestedTypeIdentifier"] = typeIdentifier,
                ["applied"] = apply
            };
            // Without apply nothing is written and the result holds only the current and requested
            // identifiers.
            if (!apply) return result;
            // ChangeType is not wrapped in Try, so a refusal from the API throws out of the
            // command.
            module.ChangeType(typeIdentifier);
            result["typeIdentifier"] = Try(() => module.TypeIdentifier);
            result["typeName"] = Try(() => module.TypeName);
            // With current "A", requested "B" and "A" read back, the change was silently ignored
            // and the command throws; with requested "A" on an "A" module the same identifier is
            // expected and the result is returned.
            if (Equals(result["typeIdentifier"], result["currentTypeIdentifier"])
                && !Equals(result["currentTypeIdentifier"], typeIdentifier))
                throw new InvalidOperationException(
                    $"ChangeType returned without an error, but '{match[0].Key}' is still " +
                    $"{result["typeIdentifier"]}: the Portal ignored the swap to {typeIdentifier}. " +
                    "Set this module's type in the TIA Portal device view.");
            return result;
        }

        // The service hosts: every device item and, where an item carries a drive object
        // container, each of its drive objects.
        static List<KeyValuePair<string, IEngineeringServiceProvider>> Hosts(Device device, string itemName)
        {
            // Every item is a host whether or not it holds drive objects, so a service on the item
            // itself is also found.
            var hosts = new List<KeyValuePair<string, IEngineeringServiceProvider>>();
            foreach (KeyValuePair<string, DeviceItem> pair in Items(device, itemName))
            {
                hosts.Add(new KeyValuePair<string, IEngineeringServiceProvider>(pair.Key, pair.Value));
                var drives = Try(() => pair.Value.GetService<DriveObjectContainer>())
                    as DriveObjectContainer;
                if (drives == null) continue;
                // Each drive object is keyed by its item path, "#" and its DriveObjectNumber, for
                // example "Dev/Drive_1#2"; if the number cannot be read the failure text takes its
                // place in the key.
                foreach (DriveObject drive in drives.DriveObjects)
                    hosts.Add(new KeyValuePair<string, IEngineeringServiceProvider>(
                        pair.Key + "#" + Try(() => drive.GetAttribute("DriveObjectNumber")), drive));
            }
            return hosts;
        }

        // Only hosts whose service actually answers are reported.
        static List<KeyValuePair<string, SafetyAcceptanceTestProvider>> Providers(Device device, string itemName)
        {
            // Used by SetSafetyTest, which must resolve the filter to exactly one provider.
            var found = new List<KeyValuePair<string, SafetyAcceptanceTestProvider>>();
            foreach (KeyValuePair<string, IEngineeringServiceProvider> host in Hosts(device, itemName))
            {
                var provider = Try(() => host.Value.GetService<SafetyAcceptanceTestProvider>())
                    as SafetyAcceptanceTestProvider;
                if (provider != null)
                    found.Add(new KeyValuePair<string, SafetyAcceptanceTestProvider>(host.Key, provider));
            }
            return found;
        }

        static string NoProviderNote(Device device, string itemName)
        {
            // Names the item filter when one was given, else the device.
            return $"no SafetyAcceptanceTestProvider on '{itemName ?? device.Name}': the service only " +
                "answers on a drive with Safety Integrated commissioned.";
        }

        // The identifier of a test function, or the reason it could not be read.
        static object Identifier(TestFunction function)
        {
            // Returns the identifier's text, null when the identifier is null, or the failure
            // string.
            return Try(() => { var id = function.Identifier; return id == null ? null : id.ToString(); });
        }

        public static object ListSafetyTests(TiaSession session, string deviceName, string itemName)
        {
            Device device = Hardware.FindDevice(session, deviceName);
            var providers = new List<object>();
            // Walks Hosts directly instead of Providers so the report service can be checked on
            // the same host in the same pass.
            foreach (KeyValuePair<string, IEngineeringServiceProvider> host in Hosts(device, itemName))
            {
                var provider = Try(() => host.Value.GetService<SafetyAcceptanceTestProvider>())
                    as SafetyAcceptanceTestProvider;
                if (provider == null) continue;
                var functions = new List<object>();
                // As with hardware identifiers, a failure while enumerating replaces the whole
                // list with the failure text.
                object read = Try(delegate
                {
                    foreach (TestFunction f in provider.TestFunctions)
                        functions.Add(new Dictionary<string, object>
                        {
                            ["identifier"] = Identifier(f),
                            ["active"] = Scalar(Try(() => f.Active))
                        });
                    return true;
                });
                providers.Add(new Dictionary<string, object>
                {
                    ["host"] = host.Key,
                    ["testFunctions"] = read is string ? read : functions,
                    // The report lives on the same host as the selection.
                    ["hasReport"] = Try(() => host.Value.GetService<SafetyAcceptanceTestReport>())
                        is SafetyAcceptanceTestReport
                });
            }
            var result = new Dictionary<string, object>
            {
                ["device"] = device.Name,
                ["providers"] = providers
            };
            // The note appears only when no host answered with a provider.
            if (providers.Count == 0) result["note"] = NoProviderNote(device, itemName);
            return result;
        }

        // --clear drops the whole selection (ResetTestFunctions); otherwise --name and
        // --state set one test function active or inactive.
        public static object SetSafetyTest(TiaSession session, string deviceName, string itemName,
            string functionName, string state, bool clear, bool apply)
        {
            // wanted stays null only on the --clear path, where no single function is targeted.
            bool? wanted = null;
            if (!clear)
            {
                // Arguments are checked before the device is looked up, so an incomplete request
                // fails without reading the project.
                if (functionName == null || state == null)
                    throw new ArgumentException(
                        "say what to change: --name IDENTIFIER --state on|off, or --clear to drop the whole selection.");
                wanted = ParseState(state);
            }
            Device device = Hardware.FindDevice(session, deviceName);
            var providers = Providers(device, itemName);
            // Zero providers and several providers both stop the command; only one resolved host
            // can be changed.
            if (providers.Count == 0) throw new InvalidOperationException(NoProviderNote(device, itemName));
            if (providers.Count > 1)
                throw new InvalidOperationException($"--item matches {providers.Count} safety providers " +
                    $"({string.Join(", ", providers.Select(p => p.Key).ToArray())}): name one of them.");
            SafetyAcceptanceTestProvider provider = providers[0].Value;
            var result = new Dictionary<string, object>
            {
                ["device"] = device.Name,
                ["host"] = providers[0].Key,
                ["applied"] = apply
            };
            if (clear)
            {
                result["action"] = "resetTestFunctions";
                // ResetTestFunctions runs only with apply; otherwise the result just names the
                // action.
                if (apply) provider.ResetTestFunctions();
                return result;
            }
            TestFunction target = null;
            var known = new List<object>();
            // The loop does not stop at a match, so every identifier is collected for the error
            // message; if two identifiers match ignoring case, the later one is the target.
            foreach (TestFunction f in provider.TestFunctions)
            {
                object id = Identifier(f);
                known.Add(id);
                if (id != null && string.Equals(id.ToString(), functionName, StringComparison.OrdinalIgnoreCase))
                    target = f;
            }
            if (target == null)
                throw new InvalidOperationException(
                    $"no test function '{functionName}' on '{providers[0].Key}'. " +
                    $"Known: {string.Join(", ", known.Select(k => k == null ? "" : k.ToString()))}.");
            result["action"] = "setActive";
            result["function"] = functionName;
            // Read before writing, so with apply the result shows the value before and after.
            result["currentActive"] = Try(() => target.Active);
            result["requestedActive"] = wanted;
            if (apply)
            {
                // The write is not wrapped in Try, so a rejected value throws out of the command;
                // wanted is never null here because the clear path has already returned.
                target.SetAttribute("Active", wanted);
                result["active"] = Try(() => target.Active);
            }
            return result;
        }

        // on/1/true versus off/0/false. Anything else refuses instead of silently writing an
        // interpretation.
        static bool ParseState(string state)
        {
            // Input is trimmed and lowered first, so " ON " and "True" are both accepted.
            string s = state.Trim().ToLowerInvariant();
            if (s == "on" || s == "true" || s == "1") return true;
            if (s == "off" || s == "false" || s == "0") return false;
            // The message lists only on and off, though 1, 0, true and false are accepted as well.
            throw new ArgumentException($"Invalid --state '{state}'. Values: on, off.");
        }

        // CreateProtocol writes a real file: apply mode only, exactly like the other writers.
        public static object ExportSafetyReport(TiaSession session, string deviceName, string itemName,
            string outPath, bool overwrite, bool apply)
        {
            Device device = Hardware.FindDevice(session, deviceName);
            // The path is resolved against the current directory before any service lookup, and
            // the full path is echoed in the result.
            var file = new FileInfo(Path.GetFullPath(outPath));
            SafetyAcceptanceTestReport report = null;
            string host = null;
            // The first host in walk order that carries a report is used; later hosts are not
            // checked for a second one.
            foreach (KeyValuePair<string, IEngineeringServiceProvider> h in Hosts(device, itemName))
            {
                report = Try(() => h.Value.GetService<SafetyAcceptanceTestReport>()) as SafetyAcceptanceTestReport;
                if (report != null) { host = h.Key; break; }
            }
            if (report == null)
                throw new InvalidOperationException($"no SafetyAcceptanceTestReport on '{itemName ?? device.Name}': " +
                    "the service only answers on a drive with Safety Integrated commissioned.");
            var result = new Dictionary<string, object>
            {
                ["device"] = device.Name,
                ["host"] = host,
                ["file"] = file.FullName,
                ["fileExists"] = file.Exists,
                ["mode"] = overwrite ? "Overwrite" : "None",
                ["applied"] = apply
            };
            if (!apply) return result;
            // FileOperations.None is passed when --overwrite is absent, leaving the library to
            // decide how an existing file is handled.
            report.CreateProtocol(file,
                overwrite ? FileOperations.Overwrite : FileOperations.None);
            // FileInfo caches Exists and Length from its first read, so without Refresh the result
            // would describe the file as it was before writing.
            file.Refresh();
            result["written"] = file.Exists;
            // Length is boxed to object so the conditional can yield null when no file was
            // written.
            result["bytes"] = file.Exists ? (object)file.Length : null;
            return result;
        }
    }
}
