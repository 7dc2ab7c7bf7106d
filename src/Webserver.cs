/*
 * Reads and changes the CPU webserver setup through Siemens.Engineering services and returns each
 * result as a dictionary: webserver users, watch/force table access rules, system web pages, and
 * the simple webserver users of modules. Each setter checks its input, looks up the current
 * object, and builds a plan dictionary of what it would do. It changes the project only when apply
 * is true, so apply=false is a dry run that returns the same plan. Services are found by
 * Service<T>, which walks the CPU device item and its nested items. Passwords become read-only
 * SecureStrings that are disposed right after the call that uses them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.WatchAndForceTables;

namespace Tia.Core
{
    /// <summary>
    /// The configuration of the CPU webserver: its users (WebserverUserManagement),
    /// the access rules of the watch and force tables (WatchAndForceTableAccessManager),
    /// the system web pages and the simple webserver users of the modules.
    /// Every change is first returned as a plan and only carried out with apply.
    /// </summary>
    public static class Webserver
    {
        // --- users -------------------------------------------------------------------

        public static object ListUsers(TiaSession session, PlcSoftware plc)
        {
            // Each user becomes a row with its name and its permissions as the enum's text.
            var users       = new List<object>();
            // Users throws when the CPU has no WebserverUserManagement service, so the listing
            // fails rather than returning an empty list.
            var composition = Users(session, plc);
            foreach (WebserverUser user in composition)
                users.Add(new Dictionary<string, object>
                {
                    { "userName",    user.UserName },
                    { "permissions", user.Permissions.ToString() }
                });
            return new Dictionary<string, object>
            {
                { "plc",   plc.Name },
                { "count", users.Count },
                { "users", users }
            };
        }

        public static object SetUser(TiaSession session, PlcSoftware plc, string name, string permissions, string password, bool apply)
        {
            // A blank name is rejected before any project lookup.
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException("--name is required (the webserver user).");
            var composition = Users(session, plc);
            var existing    = composition.Find(name);
            // Blank permissions means keep the current value. Anything else is parsed, and unknown
            // names throw before a plan is built.
            var parsed      = string.IsNullOrWhiteSpace(permissions) ? (WebserverUserPermissions?)null : ParsePermissions(permissions);
            // Creating a user needs both a permissions value and a password, because Create takes
            // both. An update can change either, both or neither.
            if (existing == null)
            {
                if (parsed == null)
                    throw new InvalidOperationException("--permissions is required to create a user. Values (combinable with commas): " + PermissionNames() + ".");
                if (string.IsNullOrEmpty(password))
                    throw new InvalidOperationException("--password is required to create a user (the composition's Create asks for the password).");
            }
            // The permissions entry is the parsed value, or the existing user's value when none
            // was given. On create, parsed is always set, so existing is never dereferenced there.
            // passwordSet only reports whether a password was supplied.
            var plan = new Dictionary<string, object>
            {
                { "plc",      plc.Name },
                { "user",     name },
                { "action",   existing == null ? "create" : "update" },
                { "permissions", (parsed ?? existing.Permissions).ToString() },
                { "passwordSet", !string.IsNullOrEmpty(password) },
                { "applied",  apply }
            };
            // Dry run: the plan goes back without touching the project.
            if (!apply) return plan;
            // The using block disposes the SecureString as soon as Create returns.
            if (existing == null)
                using (var secure = Secure(password)) composition.Create(name, parsed.Value, secure);
            else
            {
                // Only supplied values are written. With neither permissions nor password, the
                // update changes nothing but still reports the action "update".
                if (parsed != null) existing.Permissions = parsed.Value;
                if (!string.IsNullOrEmpty(password))
                    using (var secure = Secure(password))
                        existing.SetPassword(secure);
            }
            return plan;
        }

        public static object DeleteUser(TiaSession session, PlcSoftware plc, string name, bool apply)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException("--name is required (the webserver user).");
            // A missing user is an error even in a dry run, not a silent no-op.
            var user = Users(session, plc).Find(name);
            if (user == null)
                throw new InvalidOperationException("User '" + name + "' does not exist on the webserver of this CPU — list-webserver-users shows the names.");
            var plan = new Dictionary<string, object>
            {
                { "plc",     plc.Name },
                { "user",    name },
                { "applied", apply }
            };
            // The plan is identical whether or not the delete ran; only "applied" tells them
            // apart.
            if (apply) user.Delete();
            return plan;
        }

        // --- watch/force tables -----------------------------------------------------

        public static object ListTables(TiaSession session, PlcSoftware plc, string kind)
        {
            // NormKind trims and lowercases the kind; the empty result means both watch and force
            // rules are listed.
            kind = NormKind(kind);
            var manager = Manager(session, plc);
            var rules   = new List<object>();
            // Watch rules always come before force rules in the result.
            if (kind.Length == 0 || kind == "watch")
                foreach (WatchTableAccessRule rule in manager.WatchtableAccessRules)
                    rules.Add(Row("watch", rule.WatchTable.Name, rule.Access.ToString()));
            if (kind.Length == 0 || kind == "force")
                foreach (ForceTableAccessRule rule in manager.ForcetableAccessRules)
                    rules.Add(Row("force", rule.ForceTable.Name, rule.Access.ToString()));
            return new Dictionary<string, object>
            {
                { "plc",   plc.Name },
                { "count", rules.Count },
                { "rules", rules }
            };
        }

        public static object SetTable(TiaSession session, PlcSoftware plc, string kind, string table, string access, bool remove, bool apply)
        {
            // Unlike listing, setting needs exactly one kind, so an empty kind throws here.
            kind = RequireKind(kind);
            if (string.IsNullOrWhiteSpace(table))
                throw new InvalidOperationException("--table is required (the table name).");
            // FindTable searches the whole group tree depth-first and takes the first table with
            // that name, so a table in the root group wins over a same-named table in a subgroup.
            var target = FindTable(plc.WatchAndForceTableGroup, kind, table);
            if (target == null)
                throw new InvalidOperationException("Table '" + table + "' (kind " + kind + ") does not exist — " + (kind == "watch" ? "list-watch-tables" : "list-force-tables") + " shows the names.");
            // With remove, the access text is ignored and never parsed. Otherwise ParseAccess
            // throws on an empty or unknown value.
            var parsed  = remove ? WatchAndForceTableAccess.None : ParseAccess(access);
            var manager = Manager(session, plc);
            // Only the rule of the chosen kind is looked up; the other stays null. The cast holds
            // because FindTable returned a table of that same kind.
            WatchTableAccessRule watchRule = kind == "watch" ? manager.WatchtableAccessRules.Find((PlcWatchTable)target) : null;
            ForceTableAccessRule forceRule = kind == "force" ? manager.ForcetableAccessRules.Find((PlcForceTable)target) : null;
            // existing tells whether the table already has an access rule, not whether the table
            // exists.
            bool existing = watchRule != null || forceRule != null;
            // Actions: remove with a rule gives "remove", remove without a rule gives "absent",
            // and otherwise "update" or "create". For example, kind watch, a table that has a
            // rule, and access read gives "update".
            var plan = new Dictionary<string, object>
            {
                { "plc",   plc.Name },
                { "kind",  kind },
                { "table", table },
                { "action", remove ? (existing ? "remove" : "absent") : (existing ? "update" : "create") },
                { "access", remove ? null : parsed.ToString() },
                { "applied", apply }
            };
            if (!apply) return plan;
            // Removing when no rule exists deletes nothing.
            if (remove)
            {
                if (watchRule != null) watchRule.Delete();
                if (forceRule != null) forceRule.Delete();
            }
            else if (kind == "watch")
            {
                // An existing rule gets its access changed in place; otherwise a new rule is
                // created for the table.
                if (watchRule != null) watchRule.Access = parsed;
                else manager.WatchtableAccessRules.Create((PlcWatchTable)target, parsed);
            }
            else
            {
                if (forceRule != null) forceRule.Access = parsed;
                else manager.ForcetableAccessRules.Create((PlcForceTable)target, parsed);
            }
            return plan;
        }

        /// Web applications of the device: the SystemWebPagesFeature state and the
        /// web application configurations of the DefaultWebPagesFeature. An absent feature
        /// is reported as supported=false.
        public static object ListWebPages(TiaSession session, PlcSoftware plc)
        {
            // Both features are searched through the device item tree. A missing feature comes
            // back null and is reported as unsupported instead of throwing.
            var device   = session.DeviceItemOf(plc);
            var system   = Service<SystemWebPagesFeature>(device);
            var defaultPages = Service<DefaultWebPagesFeature>(device);
            var apps     = new List<object>();
            if (defaultPages != null)
                foreach (WebApplicationConfiguration app in defaultPages.WebApplicationConfigurations)
                    apps.Add(new Dictionary<string, object>
                    {
                        { "name",           app.Name },
                        { "applicationType", app.ApplicationType.ToString() },
                        { "isDefault",      app.IsDefault }
                    });
            // systemWebPagesEnabled is null rather than false when the feature is absent, so
            // "unsupported" stays distinct from "disabled".
            return new Dictionary<string, object>
            {
                { "plc",                 plc.Name },
                { "systemWebPagesSupported", system != null },
                { "systemWebPagesEnabled",   system == null ? (object)null : system.EnableSystemWebPages },
                { "webApplicationsSupported", defaultPages != null },
                { "count",               apps.Count },
                { "webApplications",     apps }
            };
        }

        public static object SetSystemWebPages(TiaSession session, PlcSoftware plc, string state, bool apply)
        {
            // The state is parsed before the service lookup, so a bad --state fails even on a CPU
            // without the feature.
            var enable  = ParseState(state);
            var system  = Service<SystemWebPagesFeature>(session.DeviceItemOf(plc));
            if (system == null)
                throw new InvalidOperationException("the CPU does not expose the SystemWebPagesFeature service — list-web-pages shows what it does expose.");
            // The current value is read before any write so the plan can report both previous and
            // requested states.
            var current = system.EnableSystemWebPages;
            var plan = new Dictionary<string, object>
            {
                { "plc",      plc.Name },
                { "previous", current },
                { "enabled",  enable },
                { "action",   current == enable ? "unchanged" : (enable ? "enable" : "disable") },
                { "applied",  apply }
            };
            // Writing is skipped when the value already matches, which matches the "unchanged"
            // action in the plan.
            if (apply && current != enable) system.EnableSystemWebPages = enable;
            return plan;
        }

        // --- simple webserver users (signal modules, not the CPU) -------------------

        /// Simple webserver users of a device or of one of its modules. Each module exposing
        /// SimpleWebserverUserManagement contributes a block with its item path and its users.
        public static object ListSimpleUsers(TiaSession session, string deviceName, string itemName)
        {
            var device = Hardware.FindDevice(session, deviceName);
            var blocks = new List<object>();
            // Each entry pairs a slash-separated item path with the management service found on
            // that item.
            foreach (var item in SimpleManagers(device, itemName))
            {
                var users = new List<object>();
                foreach (SimpleWebserverUser user in item.Value.WebserverUsers)
                    users.Add(new Dictionary<string, object>
                    {
                        { "userName",    user.UserName },
                        { "active",      user.Active },
                        { "permissions", user.Permissions.ToString() }
                    });
                blocks.Add(new Dictionary<string, object>
                {
                    { "item",  item.Key },
                    { "count", users.Count },
                    { "users", users }
                });
            }
            return new Dictionary<string, object>
            {
                { "device",  device.Name },
                { "modules", blocks }
            };
        }

        /// Updates an existing simple webserver user: active state, permissions and password.
        /// The composition offers no Create, so the user has to exist already.
        public static object SetSimpleUser(TiaSession session, string deviceName, string itemName, string name, string active, string permissions, string password, bool apply)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException("--name is required (the webserver user).");
            var device  = Hardware.FindDevice(session, deviceName);
            var modules = SimpleManagers(device, itemName);
            // SimpleManagers throws when nothing is found, so at least one module is present here.
            // More than one is ambiguous and needs --item.
            if (modules.Count > 1)
                throw new InvalidOperationException("'" + device.Name + "' has " + modules.Count + " modules with simple webserver users: " + string.Join(", ", modules.Select(m => m.Key)) + ". Pass --item.");
            var module = modules[0];
            // Only existing users can be edited; the lookup is by user name on the single chosen
            // module.
            var current = module.Value.WebserverUsers.Find(name);
            if (current == null)
                throw new InvalidOperationException("User '" + name + "' does not exist on '" + module.Key + "' and this composition has no Create: list-simple-webserver-users shows the module's users.");
            // Only null means keep the current value. An empty string still reaches the parser:
            // empty permissions fails the enum parse, and empty active gets the "--state is
            // required" error.
            var parsedPermissions = permissions == null ? (SimpleWebserverUserPermissions?)null : ParseSimplePermissions(permissions);
            var parsedActive      = active == null ? (bool?)null : ParseState(active);
            // The plan shows the effective result: each new value, or the current one where
            // nothing was given.
            var plan = new Dictionary<string, object>
            {
                { "device",      device.Name },
                { "item",        module.Key },
                { "user",        current.UserName },
                { "active",      parsedActive ?? current.Active },
                { "permissions", (parsedPermissions ?? current.Permissions).ToString() },
                { "passwordSet", !string.IsNullOrEmpty(password) },
                { "applied",     apply }
            };
            if (!apply) return plan;
            // Each property is written only when supplied, so unspecified values stay as they are.
            if (parsedActive != null) current.Active = parsedActive.Value;
            if (parsedPermissions != null) current.Permissions = parsedPermissions.Value;
            // An empty password leaves the current password unchanged.
            if (!string.IsNullOrEmpty(password))
                using (var secure = Secure(password))
                    current.SetPassword(secure);
            return plan;
        }

        /// Modules of a device exposing SimpleWebserverUserManagement with their item path:
        /// all device items of the device, or only the named one and its children.
        private static List<KeyValuePair<string, SimpleWebserverUserManagement>> SimpleManagers(Device device, string itemName)
        {
            // With no itemName, every top-level item is a starting point keyed by its own name.
            // With an itemName, only that item is used, keyed by the name as given.
            var into = new List<KeyValuePair<string, SimpleWebserverUserManagement>>();
            var items = itemName == null
                ? device.DeviceItems.Select(i => new KeyValuePair<string, DeviceItem>(i.Name, i)).ToList()
                : new List<KeyValuePair<string, DeviceItem>> { new KeyValuePair<string, DeviceItem>(itemName, Hardware.FindItem(device, itemName)) };
            // CollectSimple recurses, so nested items are included. A child B under top item A
            // gets the path "A/B".
            foreach (var entry in items) CollectSimple(entry.Value, entry.Key, into);
            // An empty result throws, so callers never receive an empty list.
            if (into.Count == 0)
                throw new InvalidOperationException("No device item of '" + device.Name + (itemName == null ? "" : "/" + itemName) + "' exposes SimpleWebserverUserManagement. The Openness help names two ET 200SP SIWAREX modules: 7MH4 138-6CA00 (WP341) and 7MH4 138-6BA00.");
            return into;
        }

        private static void CollectSimple(DeviceItem item, string path, List<KeyValuePair<string, SimpleWebserverUserManagement>> into)
        {
            // Children are still visited after a match, so a parent and its submodules can each
            // add an entry.
            var service = item.GetService<SimpleWebserverUserManagement>();
            if (service != null) into.Add(new KeyValuePair<string, SimpleWebserverUserManagement>(path, service));
            foreach (var child in item.DeviceItems) CollectSimple(child, path + "/" + child.Name, into);
        }

        private static SimpleWebserverUserPermissions ParseSimplePermissions(string text)
        {
            SimpleWebserverUserPermissions value;
            // Enum.TryParse also accepts numeric text and comma-separated names. IsDefined then
            // rejects any value that is not one declared member, so a number or combination
            // without its own member fails.
            if (Enum.TryParse(text, true, out value) && Enum.IsDefined(typeof(SimpleWebserverUserPermissions), value)) return value;
            throw new InvalidOperationException("invalid --permissions '" + text + "': " + string.Join(" | ", Enum.GetNames(typeof(SimpleWebserverUserPermissions))) + ".");
        }

        private static bool ParseState(string text)
        {
            // Null is treated as empty. The word is trimmed and case-insensitive, so " ON " gives
            // true.
            switch ((text ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "on":  return true;
                case "off": return false;
                case "":    throw new InvalidOperationException("--state is required: on | off.");
                default:    throw new InvalidOperationException("invalid --state '" + text + "': on | off.");
            }
        }

        private static WebserverUserComposition Users(TiaSession session, PlcSoftware plc)
        {
            // The service may sit on a nested item of the CPU, which Service<T> walks into.
            var management = Service<WebserverUserManagement>(session.DeviceItemOf(plc));
            if (management == null)
                throw new InvalidOperationException("the CPU does not expose the WebserverUserManagement service. Measured on V21 (2026-09-01): it is neither WebserverActivate nor PlcAccessControlConfiguration — the service stays null with the webserver turned on and access control set to EnabledWithAccessControl. See docs/LIMITES.md § Servidor web da CPU.");
            return management.WebserverUsers;
        }

        private static WatchAndForceTableAccessManager Manager(TiaSession session, PlcSoftware plc)
        {
            // A null service becomes an exception, so every caller gets a usable manager.
            var manager = Service<WatchAndForceTableAccessManager>(session.DeviceItemOf(plc));
            if (manager == null)
                throw new InvalidOperationException("CPU without the WatchAndForceTableAccessManager service — the webserver has to be enabled in the properties of the CPU.");
            return manager;
        }

        /// Service of the item itself or, recursively, of its device items — some services
        /// live nested in submodules of the CPU.
        internal static T Service<T>(DeviceItem item) where T : class, Siemens.Engineering.IEngineeringService
        {
            // Depth-first and pre-order: the item's own service wins, then the first child subtree
            // that has one, in DeviceItems order.
            var service = item.GetService<T>();
            if (service != null) return service;
            foreach (var child in item.DeviceItems)
            {
                service = Service<T>(child);
                if (service != null) return service;
            }
            return null;
        }

        /// Watch/force table anywhere in the group tree.
        private static object FindTable(PlcWatchAndForceTableGroup group, string kind, string name)
        {
            // The cast to object lets one variable hold either table type. The current group is
            // checked before its user groups.
            var table = kind == "watch" ? (object)group.WatchTables.Find(name) : group.ForceTables.Find(name);
            if (table != null) return table;
            // Subgroups are searched in their collection order, and the first match stops the
            // search.
            foreach (PlcWatchAndForceTableUserGroup child in group.Groups)
            {
                table = FindTable(child, kind, name);
                if (table != null) return table;
            }
            return null;
        }

        // --- parse each enum from a textual word (case-insensitive) -------------------------

        private static WebserverUserPermissions ParsePermissions(string text)
        {
            try
            {
                // Enum.Parse with ignoreCase accepts comma-separated member names and numeric text
                // and combines them into one value.
                return (WebserverUserPermissions)Enum.Parse(typeof(WebserverUserPermissions), text, true);
            }
            catch (ArgumentException)
            {
                // ArgumentException from an unknown name is turned into the tool's error, with the
                // valid names listed.
                throw new InvalidOperationException("invalid --permissions '" + text + "'. Values (combinable with commas): " + PermissionNames() + ".");
            }
        }

        private static string PermissionNames()
        {
            return string.Join(", ", Enum.GetNames(typeof(WebserverUserPermissions)));
        }

        private static WatchAndForceTableAccess ParseAccess(string text)
        {
            // Only the three words none, read and write are accepted, trimmed and
            // case-insensitive. Null or blank means the value is missing.
            switch ((text ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "none":  return WatchAndForceTableAccess.None;
                case "read":  return WatchAndForceTableAccess.Read;
                case "write": return WatchAndForceTableAccess.Write;
                case "":      throw new InvalidOperationException("--access is required: none | read | write.");
                default:      throw new InvalidOperationException("invalid --access '" + text + "': none | read | write.");
            }
        }

        private static string NormKind(string kind)
        {
            kind = (kind ?? string.Empty).Trim().ToLowerInvariant();
            // The error message shows the normalised text, not the raw argument.
            if (kind.Length != 0 && kind != "watch" && kind != "force")
                throw new InvalidOperationException("invalid --kind '" + kind + "': watch | force.");
            return kind;
        }

        private static string RequireKind(string kind)
        {
            // Reuses NormKind's validation, then also rejects the empty kind.
            kind = NormKind(kind);
            if (kind.Length == 0)
                throw new InvalidOperationException("--kind is required: watch | force.");
            return kind;
        }

        /// Password copied into a read-only SecureString; the caller disposes it.
        internal static SecureString Secure(string text)
        {
            // Characters are appended one at a time and the string is then made read-only.
            // Disposal is left to the caller's using block.
            var secure = new SecureString();
            foreach (var c in text) secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>
        /// Both list loops build their rows with this one shape, so watch and force rules serialise
        /// the same way.
        /// </summary>
        private static Dictionary<string, object> Row(string kind, string table, string access)
        {
            return new Dictionary<string, object>
            {
                { "kind",   kind },
                { "table",  table },
                { "access", access }
            };
        }
    }
}
