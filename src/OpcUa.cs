/*
 * Manages the OPC UA setup of a TIA Portal PLC: it lists, exports, imports and deletes server
 * interfaces, SIMATIC interfaces and reference namespaces, reads the server's role mapping, and
 * maintains the OPC UA users of the CPU. Every interface operation reaches the
 * ServerInterfaceGroup through Group, and FindNamed then picks the item by kind and name. The kind
 * text is checked by Norm, or by RequireKindName when a single item is addressed. The changing
 * methods (Import, Delete, SetUser, DeleteUser) first build a summary dictionary and return it
 * unchanged when apply is false, so a dry run validates and reports without touching the project.
 * User operations go through the OpcUaUserManagement service of the CPU's device item, and all
 * results come back as nested dictionaries and lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.OpcUa;
using Siemens.Engineering.SW.OpcUa.AccessControl;

namespace Tia.Core
{
    /// <summary>
    /// OPC UA of the CPU: the server interface group (server / SIMATIC / reference).
    /// Create of server and reference imports XML (reference requires the input file), SIMATIC has no import — it
    /// is generated from the program — and Export writes the XML of any of the three.
    /// ListAccess reads the role mapping of the server; the OPC UA users are managed through the CPU node.
    /// </summary>
    public static class OpcUa
    {
        /// <summary>kind empty = all; lists the server interfaces, SIMATIC interfaces and reference namespaces.</summary>
        public static object List(PlcSoftware plc, string kind, string like)
        {
            // An empty kind stays empty and means all three kinds; an unknown kind throws here,
            // before any project access.
            kind = Norm(kind);
            var sig = Group(plc);
            var interfaces = new List<object>();

            // Rows are collected in fixed order (server, then simatic, then reference), so that
            // order survives the name filter below.
            if (Want(kind, "server"))
                foreach (ServerInterface i in sig.ServerInterfaces) interfaces.Add(Row("server", i.Name));
            if (Want(kind, "simatic"))
                foreach (SimaticInterface i in sig.SimaticInterfaces) interfaces.Add(Row("simatic", i.Name));
            if (Want(kind, "reference"))
                foreach (ReferenceNamespace i in sig.ReferenceNamespaces) interfaces.Add(Row("reference", i.Name));

            // The filter is a case-insensitive substring match on the row's name, e.g. like "srv"
            // keeps "MySrvIf". The cast is valid because every element was built by Row.
            if (!string.IsNullOrEmpty(like))
                interfaces = interfaces.Where(i => ((string)((Dictionary<string, object>)i)["name"]).IndexOf(like, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            return new Dictionary<string, object>
            {
                { "plc", plc.Name },
                { "count", interfaces.Count },
                { "interfaces", interfaces },
            };
        }

        /// <summary>Role mapping of the OPC UA server: the rights of the roles (write by namespace) and the restrictions per namespace.</summary>
        public static object ListAccess(PlcSoftware plc)
        {
            // Without access control there is no role mapping to read, so this fails instead of
            // returning empty lists.
            var acl = Group(plc).AccessControl;
            if (acl == null)
                throw new InvalidOperationException("OPC UA server without access control (AccessControl null) — enable it on the PLC.");

            var roles = new List<object>();
            foreach (RoleMapping role in acl.RoleMappings)
            {
                var perms = new List<object>();
                // Each role carries one permission entry per namespace, and each entry copies the
                // five rights flags as they stand.
                foreach (NamespacePermission p in role.NamespacePermissions)
                    perms.Add(new Dictionary<string, object>
                    {
                        { "namespace", p.NamespaceUri },
                        { "index", p.NamespaceIndex },
                        { "browse", p.Browse },
                        { "read", p.Read },
                        { "write", p.Write },
                        { "call", p.Call },
                        { "receiveEvents", p.ReceiveEvents },
                    });
                // The role row keeps both the role's own name and id and the project role it maps
                // to, with its permissions nested below.
                roles.Add(new Dictionary<string, object>
                {
                    { "role", role.Name },
                    { "roleId", role.RoleId },
                    { "definedInNamespace", role.DefinedInNamespace },
                    { "projectRole", role.ProjectRole },
                    { "permissions", perms },
                });
            }

            var restrictions = new List<object>();
            // Restrictions are listed per namespace, separately from the roles, and describe what
            // a session must provide (session, signing, encryption) to reach that namespace.
            foreach (NamespaceAccessRestriction r in acl.NamespaceAccessRestrictions)
                restrictions.Add(new Dictionary<string, object>
                {
                    { "namespace", r.NamespaceUri },
                    { "index", r.NamespaceIndex },
                    { "sessionRequired", r.SessionRequired },
                    { "signingRequired", r.SigningRequired },
                    { "encryptionRequired", r.EncryptionRequired },
                    { "applyRestrictionsToBrowse", r.ApplyRestrictionsToBrowse },
                });

            return new Dictionary<string, object>
            {
                { "plc", plc.Name },
                { "roles", roles },
                { "restrictions", restrictions },
            };
        }

        public static object Export(PlcSoftware plc, string kind, string name, string file, string outDir)
        {
            // Both kind and name are required here, so an empty kind cannot fall through to the
            // default branch of the switch below.
            kind = RequireKindName(kind, name);
            // The item is resolved before ResolveOut runs, so a missing interface throws before
            // any existing output file is deleted.
            var item = FindNamed(plc, kind, name, false);
            // ResolveOut removes any file already at the target path, which is what makes the
            // File.Exists check after the export meaningful.
            var outPath = ResolveOut(file, outDir, name);

            // The default branch serves only "reference", because RequireKindName has already
            // limited kind to the three valid values.
            switch (kind)
            {
                case "server": ((ServerInterface)item).Export(new FileInfo(outPath)); break;
                case "simatic": ((SimaticInterface)item).Export(new FileInfo(outPath)); break;
                default: ((ReferenceNamespace)item).Export(new FileInfo(outPath)); break;
            }

            // The target file was deleted beforehand, so if the file is absent now, this export
            // call created nothing.
            if (!File.Exists(outPath))
                throw new InvalidOperationException("Export returned without error but wrote nothing to " + outPath + ".");

            return new Dictionary<string, object>
            {
                { "plc", plc.Name },
                { "kind", kind },
                { "interface", name },
                { "file", outPath },
                { "bytes", new FileInfo(outPath).Length },
            };
        }

        /// <summary>
        /// Create of server and reference takes the XML; SIMATIC is generated from the program and imports nothing.
        /// Apply replaces: it removes the homonym before creating. Without an input file the server is created
        /// empty; a reference requires the input file.
        /// </summary>
        public static object Import(PlcSoftware plc, string kind, string name, string file, bool apply)
        {
            // A SIMATIC interface is rejected here, after kind and name are validated and before
            // any file or project check.
            kind = RequireKindName(kind, name);
            if (kind == "simatic")
                throw new InvalidOperationException("a simatic interface is generated from the program and imports no XML — use kind server or reference.");
            // A given file must exist now, so a wrong path fails even in a dry run; a blank file
            // leaves src null, which is allowed for a server.
            var src = string.IsNullOrWhiteSpace(file) ? null : ExistingFile(file);
            // After this check src is never null on the reference path, so the Create call below
            // always gets a file.
            if (kind == "reference" && src == null)
                throw new InvalidOperationException("reference requires --file (Create needs the nodeset XML).");

            var sig = Group(plc);
            // A missing interface is normal here (orNull true); whether one exists decides between
            // "override" and "create" in the summary.
            var current = FindNamed(plc, kind, name, true);
            var summary = new Dictionary<string, object>
            {
                { "plc", plc.Name },
                { "kind", kind },
                { "interface", name },
                { "file", src ?? "(empty)" },
                { "action", current != null ? "override" : "create" },
                { "applied", apply },
            };
            // A dry run stops here with the planned action, after all inputs have been checked.
            if (!apply) return summary;

            if (kind == "server")
            {
                // The existing homonym is deleted first, so the new interface is created under the
                // same name and replaces it.
                if (current != null) ((ServerInterface)current).Delete();
                var created = sig.ServerInterfaces.Create(name);
                // Without a file the server interface stays empty after Create.
                if (src != null) created.Import(new FileInfo(src));
            }
            else
            {
                // The old reference namespace goes first, then Create builds the new one from the
                // nodeset XML in a single step.
                if (current != null) ((ReferenceNamespace)current).Delete();
                sig.ReferenceNamespaces.Create(name, new FileInfo(src));
            }
            return summary;
        }

        public static object Delete(PlcSoftware plc, string kind, string name, bool apply)
        {
            kind = RequireKindName(kind, name);
            // The item must exist (orNull false), so a wrong name throws even when apply is false.
            var current = FindNamed(plc, kind, name, false);
            var summary = new Dictionary<string, object>
            {
                { "plc", plc.Name },
                { "kind", kind },
                { "interface", name },
                { "applied", apply },
            };
            if (!apply) return summary;

            // current is non-null here, and the default branch again covers only "reference".
            switch (kind)
            {
                case "server": ((ServerInterface)current).Delete(); break;
                case "simatic": ((SimaticInterface)current).Delete(); break;
                default: ((ReferenceNamespace)current).Delete(); break;
            }
            return summary;
        }

        public static object ListUsers(TiaSession session, PlcSoftware plc)
        {
            // This listing tolerates a CPU without the user service: it then returns an empty list
            // with supported false instead of throwing as Users does.
            var service = Webserver.Service<OpcUaUserManagement>(session.DeviceItemOf(plc));
            var users = new List<object>();
            if (service != null)
                foreach (OpcUaUser u in service.OpcUaUsers) users.Add(new Dictionary<string, object> { { "userName", u.UserName } });
            return new Dictionary<string, object>
            {
                { "plc", plc.Name },
                { "supported", service != null },
                { "count", users.Count },
                { "users", users },
            };
        }

        /// <summary>Create otherwise update by SetPassword. The password is required — Create takes user and password together, SetPassword is the only write member.</summary>
        public static object SetUser(TiaSession session, PlcSoftware plc, string name, string password, bool apply)
        {
            // The name check comes first, then the password check, and both run before the CPU is
            // queried.
            if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("--name is required (the OPC UA user).");
            if (string.IsNullOrEmpty(password)) throw new InvalidOperationException("--password is required: creating asks for name and password together, and SetPassword is the only write on the user.");
            var collection = Users(session, plc);
            // One lookup decides the path: a new user is created with name and password, an
            // existing one only gets its password replaced.
            var current = collection.Find(name);
            var summary = new Dictionary<string, object>
            {
                { "plc", plc.Name },
                { "user", name },
                { "action", current == null ? "create" : "update" },
                { "passwordSet", true },
                { "applied", apply },
            };
            // A dry run returns before the password is turned into its secured form.
            if (!apply) return summary;
            // The secured password object is disposed when the block ends, right after Create or
            // SetPassword has used it.
            using (var secure = Webserver.Secure(password))
            {
                if (current == null) collection.Create(name, secure);
                else current.SetPassword(secure);
            }
            return summary;
        }

        public static object DeleteUser(TiaSession session, PlcSoftware plc, string name, bool apply)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("--name is required (the OPC UA user).");
            var collection = Users(session, plc);
            var current = collection.Find(name);
            // A missing user throws even in a dry run, so the summary only ever describes an
            // existing user.
            if (current == null)
                throw new InvalidOperationException("OPC UA user '" + name + "' does not exist on this CPU — list-opcua-users shows the names.");
            var summary = new Dictionary<string, object>
            {
                { "plc", plc.Name },
                { "user", name },
                { "applied", apply },
            };
            if (apply) current.Delete();
            return summary;
        }

        /// <summary>The OpcUaUserManagement of the CPU node; a CPU without it does not offer the service — the service is null and this throws NotSupportedException.</summary>
        private static OpcUaUserComposition Users(TiaSession session, PlcSoftware plc)
        {
            // Unlike ListUsers, a missing service is an error here, because every caller intends
            // to read or change users.
            var service = Webserver.Service<OpcUaUserManagement>(session.DeviceItemOf(plc));
            if (service == null)
                throw new NotSupportedException("the CPU does not expose the OpcUaUserManagement service — list-opcua-users reports supported: false on the same CPU; the OPC UA server has to be enabled in its properties.");
            return service.OpcUaUsers;
        }

        // ---- helpers ----

        private static ServerInterfaceGroup Group(PlcSoftware plc)
        {
            var provider = plc.GetService<OpcUaProvider>();
            if (provider == null)
                throw new InvalidOperationException("PLC without an OPC UA service (OpcUaProvider) — it takes an S7-1500 with the OPC UA server enabled.");
            // The server interface group sits under the provider's communication group; every
            // interface operation starts from this node.
            return provider.CommunicationGroup.ServerInterfaceGroup;
        }

        /// <summary>
        /// With orNull false a missing item throws; with orNull true the caller gets null and
        /// decides itself.
        /// </summary>
        private static object FindNamed(PlcSoftware plc, string kind, string name, bool orNull)
        {
            var sig = Group(plc);
            object item;
            switch (kind)
            {
                // Names match exactly and case-sensitively, and the first item with that name is
                // taken.
                case "server": item = sig.ServerInterfaces.FirstOrDefault(x => x.Name == name); break;
                case "simatic": item = sig.SimaticInterfaces.FirstOrDefault(x => x.Name == name); break;
                default: item = sig.ReferenceNamespaces.FirstOrDefault(x => x.Name == name); break;
            }
            if (item == null && !orNull)
                throw new InvalidOperationException("OPC UA interface '" + name + "' (kind " + kind + ") does not exist. list-opcua shows the names.");
            return item;
        }

        /// <summary>Target path of an export: name.xml by default, relative to outDir; the folder is created and an existing file removed.</summary>
        private static string ResolveOut(string file, string outDir, string name)
        {
            // A blank file gives name + ".xml", e.g. name "Srv" becomes "Srv.xml".
            var target = string.IsNullOrWhiteSpace(file) ? name + ".xml" : file;
            // A rooted path ignores outDir; otherwise the path is relative to outDir, or to the
            // current directory when outDir is null, e.g. "./Srv.xml".
            var combined = Path.IsPathRooted(target) ? target : Path.Combine(outDir ?? ".", target);
            // The extension is compared without regard to case, so "out.XML" is accepted and
            // "out.txt" throws before anything is created or deleted.
            if (!Path.GetExtension(combined).Equals(".xml", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("--file must end in .xml (an OPC UA interface is XML).");
            var full = Path.GetFullPath(combined);
            var dir = Path.GetDirectoryName(full);
            // The folder is created before the export so that a new output directory does not make
            // the export fail.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Removing a previous file lets Export tell a real write apart from a stale file.
            if (File.Exists(full)) File.Delete(full);
            return full;
        }

        private static string ExistingFile(string file)
        {
            // Import only calls this with a non-blank file, so this check covers other callers.
            if (string.IsNullOrWhiteSpace(file))
                throw new InvalidOperationException("--file is required (the XML of the OPC UA interface).");
            // The path is resolved against the current directory, and that full path is what the
            // summary and the error messages show.
            var full = Path.GetFullPath(file);
            if (!File.Exists(full))
                throw new FileNotFoundException("XML file not found: " + full, full);
            return full;
        }

        /// <summary>
        /// An empty kind matches every kind; otherwise only an exact match counts.
        /// </summary>
        private static bool Want(string kind, string k) => kind.Length == 0 || kind == k;

        private static readonly string[] Kinds = { "server", "simatic", "reference" };

        private static string Norm(string kind)
        {
            // Null becomes empty, and the text is trimmed and lower-cased, so " Server " becomes
            // "server" while "opc" throws below.
            kind = (kind ?? string.Empty).Trim().ToLowerInvariant();
            if (kind.Length != 0 && !Kinds.Contains(kind))
                throw new InvalidOperationException("invalid --kind '" + kind + "': server | simatic | reference.");
            return kind;
        }

        private static string RequireKindName(string kind, string name)
        {
            kind = Norm(kind);
            // Operations on a single item cannot work with the "all kinds" meaning of an empty
            // kind, so it is refused here.
            if (kind.Length == 0)
                throw new InvalidOperationException("--kind is required: server | simatic | reference.");
            if (string.IsNullOrEmpty(name))
                throw new InvalidOperationException("--name is required (the name of the OPC UA interface).");
            return kind;
        }

        /// <summary>
        /// Every listing row has exactly the keys "kind" and "name", which the filter in List
        /// relies on.
        /// </summary>
        private static Dictionary<string, object> Row(string kind, string name) =>
            new Dictionary<string, object> { { "kind", kind }, { "name", name } };
    }
}
