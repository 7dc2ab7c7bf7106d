/*
 * Reads and changes the protection settings of the CPU behind a PlcSoftware by looking up
 * engineering services on its device item. Owners fixes four named slots, each holding a service
 * or null when the CPU lacks it. List maps every slot through Properties, while Set matches each
 * Name=Value from Pairs against the writable properties of the non-null slots, ignoring case.
 * Values leave through Read and Plain, so enums, collections and failing getters all become text
 * or lists. Every writer takes an apply flag: without it the result reports the planned change and
 * the engine is left untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;

namespace Tia.Core
{
    /// <summary>
    /// The CPU's access and protection settings: access level, account locking, access control and
    /// the password for confidential configuration data, plus the resource assignment export and the
    /// module description update that sit on the same device items.
    ///
    /// Passwords never travel as command-line values: they are read from an environment variable,
    /// and nothing here echoes what it writes.
    /// </summary>
    public static class PlcAccess
    {
        // ---- list ---------------------------------------------------------

        public static object List(TiaSession session, PlcSoftware plc)
        {
            DeviceItem cpu = session.DeviceItemOf(plc);
            var result = new Dictionary<string, object>();
            // An absent service still gets its key, as supported=false, so the listing always
            // carries all four slot names.
            foreach (var owner in Owners(cpu))
                result[owner.Key] = owner.Value == null
                    ? new Dictionary<string, object> { { "supported", false } }
                    : Properties(owner.Value);
            return new Dictionary<string, object> { { "plc", plc.Name }, { "deviceItem", cpu.Name }, { "services", result } };
        }

        // ---- set ----------------------------------------------------------

        // sets are Name=Value like --set on every other verb.
        public static object Set(TiaSession session, PlcSoftware plc, List<string> sets, string secret, string passwordEnv, bool apply)
        {
            // At least one of the two must be given; --secret alone is valid and returns right
            // after the password step.
            if ((sets == null || sets.Count == 0) && secret == null)
                throw new InvalidOperationException("--set Name=Value or --secret on|off is required. The valid names come from list-plc-access.");
            DeviceItem cpu = session.DeviceItemOf(plc);
            var result = new Dictionary<string, object> { { "plc", plc.Name }, { "applied", apply } };
            // The secret change runs first and is applied at once when apply is set, so if a later
            // --set entry is rejected, the protection change has already happened.
            if (secret != null) result["secret"] = Secret(cpu, secret, passwordEnv, apply);
            if (sets == null || sets.Count == 0) return result;
            var services = Owners(cpu).Where(o => o.Value != null).ToList();
            var changes = new List<object>();
            // Pairs parses every entry before this loop, so bad Name=Value syntax throws before
            // any write; a name that fails lookup throws after earlier pairs were already written.
            foreach (var pair in Pairs(sets))
            {
                // A name writable in more than one service is refused as ambiguous.
                var found = services.Select(o => new { o.Key, o.Value, Prop = Writable(o.Value, pair.Key) }).Where(h => h.Prop != null).ToList();
                // With no match, the message lists every writable, non-indexed property name
                // across the present services, so the user sees the valid spellings.
                if (found.Count == 0)
                    throw new InvalidOperationException("Property '" + pair.Key + "' does not exist (or is read-only) in the CPU's access services. Available: "
                        + string.Join(", ", services.SelectMany(o => o.Value.GetType().GetProperties().Where(p => p.CanWrite && p.GetIndexParameters().Length == 0).Select(p => p.Name)).Distinct()) + ".");
                if (found.Count > 1)
                    throw new InvalidOperationException("Property '" + pair.Key + "' exists in " + string.Join(" and ", found.Select(h => h.Key)) + " — ambiguous by name.");
                var hit = found[0];
                // The old value is read before coercion; if the getter threw, before is the
                // bracketed message text, which will not equal the coerced value, so the write is
                // attempted.
                object before = Read(hit.Value, hit.Prop);
                object value = Unified.Coerce(pair.Value, hit.Prop.PropertyType);
                var change = new Dictionary<string, object> { { "service", hit.Key }, { "property", hit.Prop.Name }, { "from", Plain(before) }, { "to", Plain(value) } };
                // Equals compares the boxed values: an existing true with a requested true is
                // reported as skipped and not written even with apply.
                if (Equals(before, value)) change["skipped"] = "already set";
                else if (apply) hit.Prop.SetValue(hit.Value, value, null);
                changes.Add(change);
            }
            result["changes"] = changes;
            return result;
        }

        // Protects or unprotects the confidential configuration data with the password from --password-env.
        static object Secret(DeviceItem cpu, string state, string passwordEnv, bool apply)
        {
            // Lower-casing first lets ON or Off pass; the error message then shows the lowered
            // text.
            state = state.ToLowerInvariant();
            if (state != "on" && state != "off") throw new ArgumentException("invalid --secret '" + state + "': on or off.");
            string label;
            // The variable name is resolved here; only the returned label, never the password,
            // goes into the result.
            string password = Online.AnswerLog.ResolveSecret(null, passwordEnv, out label);
            if (password == null) throw new ArgumentException("--secret needs the password: --password-env VAR (the name of an environment variable, never the value).");
            var feature = Webserver.Service<PlcMasterSecretConfigurator>(cpu);
            if (feature == null) throw new NotSupportedException("This CPU does not expose PlcMasterSecretConfigurator: it has no password for confidential configuration data.");
            string before = feature.MasterSecretConfiguration.ToString();
            var r = new Dictionary<string, object> { { "from", before }, { "to", state }, { "password", label } };
            // The skip test is asymmetric: on is a no-op when the current value starts with
            // WithPassword, off only when it is exactly None; any other current value leads to the
            // Protect or Unprotect call.
            if (state == "on" ? before.StartsWith("WithPassword") : before == "None") r["skipped"] = "already " + before;
            else if (apply)
            {
                // The SecureString is disposed right after the call, so its copy of the password
                // does not outlive this block.
                using (SecureString s = Webserver.Secure(password))
                {
                    if (state == "on") feature.Protect(s); else feature.Unprotect(s);
                }
                // now is read back from the engine after the change, while from is the text before
                // it and to is the requested state.
                r["now"] = feature.MasterSecretConfiguration.ToString();
            }
            return r;
        }

        // ---- export-resources ---------------------------------------------

        public static object ExportResources(TiaSession session, PlcSoftware plc, string file, List<string> sets, bool apply)
        {
            if (string.IsNullOrWhiteSpace(file)) throw new InvalidOperationException("--file X.json is required.");
            DeviceItem cpu = session.DeviceItemOf(plc);
            var feature = Webserver.Service<ResourceAssignment>(cpu);
            if (feature == null) throw new NotSupportedException("CPU with no ResourceAssignment service — it only exists on a Software Controller (S7-1500 Software Controller / Open Controller).");
            var pairs = Pairs(sets).ToList();
            foreach (var pair in pairs)
            {
                var prop = Writable(feature, pair.Key);
                if (prop == null) throw new InvalidOperationException("ResourceAssignment has no writable property '" + pair.Key + "'. The only one is PlcPriority.");
                // Without apply each name is still checked against the service, but nothing is
                // set.
                if (apply) prop.SetValue(feature, Unified.Coerce(pair.Value, prop.PropertyType), null);
            }
            var target = new FileInfo(Path.GetFullPath(file));
            if (apply)
            {
                // Missing parent folders are created only when applying, so a dry run leaves the
                // disk untouched.
                if (target.Directory != null && !target.Directory.Exists) target.Directory.Create();
                feature.Export(target);
            }
            // PlcPriority is read after any write, so a dry run shows the current value, not the
            // requested one; if the property is missing, Read returns null.
            return new Dictionary<string, object> { { "plc", plc.Name }, { "applied", apply }, { "file", target.FullName }, { "plcPriority", Plain(Read(feature, feature.GetType().GetProperty("PlcPriority"))) } };
        }

        // ---- update-module-description ------------------------------------

        // No --device: the CPU's own device item. --device NAME: the first item of that device that
        // exposes the service, preferring one that can update.
        public static object UpdateModuleDescription(TiaSession session, PlcSoftware plc, string deviceName, bool apply)
        {
            DeviceItem item;
            ModuleDescriptionUpdater service;
            if (string.IsNullOrWhiteSpace(deviceName))
            {
                item = session.DeviceItemOf(plc);
                service = Webserver.Service<ModuleDescriptionUpdater>(item);
            }
            else
            {
                Device device = Hardware.FindDevice(session, deviceName);
                // OrderByDescending puts items whose CanUpdate is true ahead of false ones; if
                // none can update, the first item exposing the service is still taken.
                var found = device.DeviceItems
                    .Select(i => new { Item = i, Service = Webserver.Service<ModuleDescriptionUpdater>(i) })
                    .Where(x => x.Service != null)
                    .OrderByDescending(x => x.Service.CanUpdate)
                    .FirstOrDefault();
                if (found == null) throw new InvalidOperationException("Device '" + device.Name + "' has no item that exposes ModuleDescriptionUpdater.");
                item = found.Item;
                service = found.Service;
            }
            // Only the no-device branch can reach this with a null service, since the device
            // branch already dropped items without one.
            if (service == null) throw new InvalidOperationException("Device item '" + item.Name + "' has no ModuleDescriptionUpdater service.");
            bool updatable = service.CanUpdate;
            var r = new Dictionary<string, object> { { "deviceItem", item.Name }, { "canUpdate", updatable }, { "applied", apply } };
            // A non-updatable item returns before the apply check, so applied=true with skipped
            // means nothing changed.
            if (!updatable) { r["skipped"] = "no newer module description installed"; return r; }
            if (apply) r["updated"] = service.UpdateModuleDescription();
            return r;
        }

        // ---- helpers ------------------------------------------------------

        // A null service means the CPU does not expose it.
        static List<KeyValuePair<string, object>> Owners(DeviceItem cpu)
        {
            // This order is both the key order of the List output and the search order used by
            // Set.
            return new List<KeyValuePair<string, object>>
            {
                Pair("accessLevel", Webserver.Service<PlcAccessLevelProvider>(cpu)),
                Pair("accountLocking", Webserver.Service<PlcAccountLockingAtRuntimeFeature>(cpu)),
                Pair("accessControl", Webserver.Service<PlcAccessControlConfigurationProvider>(cpu)),
                Pair("masterSecret", Webserver.Service<PlcMasterSecretConfigurator>(cpu)),
            };
        }

        // An explicit helper keeps the list above readable.
        static KeyValuePair<string, object> Pair(string name, object service)
        {
            return new KeyValuePair<string, object>(name, service);
        }

        static Dictionary<string, object> Properties(object service)
        {
            var r = new Dictionary<string, object> { { "supported", true } };
            var readOnly = new List<string>();
            foreach (PropertyInfo prop in service.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Indexed and write-only properties cannot be read with a plain GetValue, so they
                // are left out.
                if (prop.GetIndexParameters().Length != 0 || !prop.CanRead) continue;
                if (prop.Name == "OwnedBy") continue;                // back-reference, not engineering data
                if (prop.Name == "Parent") continue;
                r[prop.Name] = Plain(Read(service, prop));
                if (!prop.CanWrite) readOnly.Add(prop.Name);
            }
            // The key is added only when non-empty, so a fully writable service has no readOnly
            // entry.
            if (readOnly.Count > 0) r["readOnly"] = readOnly;
            return r;
        }

        static PropertyInfo Writable(object service, string name)
        {
            // The first case-insensitive name match wins; a read-only property returns null and is
            // reported by callers as missing.
            return service.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => p.CanWrite && p.GetIndexParameters().Length == 0 && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        // Reading a property can throw too (confidential data without rights); a throwing read becomes a
        // text value instead of aborting the whole listing — unwrapped, because a
        // TargetInvocationException alone hides the engine's own reason.
        static object Read(object service, PropertyInfo prop)
        {
            if (prop == null) return null;
            // Getter failures arrive wrapped in TargetInvocationException, hence the Unwrap below.
            try { return prop.GetValue(service, null); }
            catch (Exception ex) { return "<" + Unwrap(ex).Message + ">"; }
        }

        /// <summary>
        /// Walks to the innermost exception: an outer TargetInvocationException around an engine
        /// exception that wraps another returns that last one.
        /// </summary>
        static Exception Unwrap(Exception ex) { while (ex.InnerException != null) ex = ex.InnerException; return ex; }

        // Collections become lists; enums and other objects go through ToString.
        static object Plain(object value)
        {
            // Strings are tested before IEnumerable because a string is also a sequence and would
            // otherwise become a list of characters; enums are not primitive and fall through to
            // ToString.
            if (value == null || value is string || value.GetType().IsPrimitive) return value;
            var enumerable = value as System.Collections.IEnumerable;
            // Nested collections recurse through Plain, so a list of enums becomes a list of their
            // names.
            if (enumerable != null) return enumerable.Cast<object>().Select(Plain).ToList();
            return value.ToString();
        }

        static List<KeyValuePair<string, string>> Pairs(IEnumerable<string> sets)
        {
            var l = new List<KeyValuePair<string, string>>();
            // A null sets list yields an empty result, which lets ExportResources run with no
            // --set at all.
            foreach (string s in sets ?? Enumerable.Empty<string>())
            {
                // Splits at the first '=', so Name=a=b gives Name and a=b; i is -1 with no '=' and
                // 0 when the name is empty, and both are refused.
                int i = s.IndexOf('=');
                if (i <= 0) throw new ArgumentException("--set expects Name=Value, got '" + s + "'.");
                l.Add(new KeyValuePair<string, string>(s.Substring(0, i), s.Substring(i + 1)));
            }
            return l;
        }
    }
}
