/*
 * Reads a TIA Portal project's user administration (UMAC) and version control workspaces into
 * dictionaries and lists for callers to serialize, and creates, deletes, exports or synchronises
 * workspace content on request. Every public method reaches the open project through Project and
 * then asks it for a UmacConfigurator or VersionControlInterface service. When the service is
 * absent, list methods return a supported=false dictionary, and write methods pass that dictionary
 * to ErrorText.UnsupportedWrite. Write methods build a result describing the planned action and
 * change the project only when apply is true. Workspaces nest in groups, so FindWorkspace and
 * CollectWorkspaces walk the group tree recursively.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.Umac;
using Siemens.Engineering.VersionControl;

namespace Tia.Core
{
    // User administration (UMAC) and Version Control (VCI).
    //
    // Both are optional services of the project. When the project does not publish one,
    // list/add/delete answer supported=false with the reason instead of surfacing a
    // NullReferenceException.
    public static class UserAccess
    {
        /// <summary>
        /// NoVci uses this for both the listing path and every write path, so a missing VCI reads
        /// the same whether workspaces are listed or changed.
        /// </summary>
        const string NoVciReason =
            "GetService<VersionControlInterface> returned null — this project has no " +
            "Version Control Interface configured (the VCI is optional and comes from the " +
            "Portal).";

        // ---- Users and groups ----

        public static object ListUsers(TiaSession session)
        {
            // Configurator goes through Project, which throws when no project is open; only a
            // missing UMAC service becomes an ordinary supported=false answer.
            UmacConfigurator configurator = Configurator(session);
            if (configurator == null) return Unsupported("users");

            // Project users first, then UMC users, then UMC user groups.
            var rows = new List<object>();
            // Project users get the full set of attributes, with the authentication type and
            // timeout turned into strings; UMC users and groups below carry only name, kind and
            // roles.
            foreach (ProjectUser user in configurator.ProjectUsers)
            {
                var row = new Dictionary<string, object>
                {
                    { "name", user.Name }, { "kind", "project" }, { "aliasName", user.AliasName },
                    { "comment", user.Comment }, { "isActive", user.IsActive },
                    { "authenticationType", user.ProjectUserAuthenticationType.ToString() },
                    { "sessionTimeoutActive", user.IsRuntimeSessionTimeoutActive },
                    { "sessionTimeout", user.SessionTimeOut.ToString() },
                    { "roles", RoleNames(user.Roles) }
                };
                rows.Add(row);
            }
            foreach (UmcUser user in configurator.UmcUsers)
                rows.Add(new Dictionary<string, object>
                {
                    { "name", user.Name }, { "kind", "umc-user" }, { "roles", RoleNames(user.Roles) }
                });
            foreach (UmcUserGroup group in configurator.UmcUserGroups)
                rows.Add(new Dictionary<string, object>
                {
                    { "name", group.Name }, { "kind", "umc-group" }, { "roles", RoleNames(group.Roles) }
                });

            // The anonymous user is kept out of rows, so count covers named users and groups only,
            // while "protected" is true if either exists. Example: zero rows plus an anonymous
            // user gives protected=true, count=0 and no note.
            ProjectUser anonymous = configurator.AnonymousUser;
            var result = new Dictionary<string, object>
            {
                { "supported", true },
                { "protected", rows.Count > 0 || anonymous != null },
                { "count", rows.Count },
                { "anonymousUser", anonymous == null ? null : anonymous.Name },
                { "anonymousActive", anonymous == null ? null : (object)anonymous.IsActive },
                { "users", rows }
            };
            // The note appears only when there are no rows and no anonymous user, the same
            // condition that makes "protected" false.
            if (rows.Count == 0 && anonymous == null) result["note"] = Unprotected;
            return result;
        }

        public static object ListRoles(TiaSession session)
        {
            UmacConfigurator configurator = Configurator(session);
            if (configurator == null) return Unsupported("roles");

            // System roles first, then the custom roles the project defines.
            var rows = new List<object>();
            // System roles list only their name and engineering rights; custom roles below also
            // carry a comment and a timeout string.
            foreach (SystemRole role in configurator.SystemRoles)
                rows.Add(new Dictionary<string, object>
                {
                    { "name", role.Name }, { "kind", "system" },
                    { "engineeringRights", RightNames(role.AssignedEngineeringRights) }
                });
            foreach (CustomRole role in configurator.CustomRoles)
                rows.Add(new Dictionary<string, object>
                {
                    { "name", role.Name }, { "kind", "custom" }, { "comment", role.Comment },
                    { "sessionTimeout", role.SessionTimeOut.ToString() },
                    { "engineeringRights", RightNames(role.AssignedEngineeringRights) }
                });

            // The engineering rights a role may carry. Empty until the project is protected
            // and rights exist.
            List<string> available = RightNames(configurator.EngineeringFunctionRights);

            // count is the number of role rows, system roles included, so it is usually non-zero
            // even on an unprotected project.
            var result = new Dictionary<string, object>
            {
                { "supported", true }, { "count", rows.Count },
                { "engineeringRightsAvailable", available }, { "roles", rows }
            };
            // The note depends on the available rights rather than on the role count, because
            // system roles appear whether or not protection is active.
            if (available.Count == 0) result["note"] = Unprotected;
            return result;
        }

        /// <summary>
        /// Shared note text used by ListUsers, ListRoles and ListDeviceRights when their results
        /// show no sign of activated protection.
        /// </summary>
        const string Unprotected =
            "Project protection not activated: the UMAC service answers, but only with the " +
            "system roles — no users, no anonymous user and no assigned rights. Activating it " +
            "is irreversible and is done in the Portal, not in the CLI.";

        // ---- Version Control workspaces ----

        public static object ListWorkspaces(TiaSession session, bool withObjects)
        {
            // Vci also returns null when the service exists but has no WorkspaceGroup, so the code
            // below can rely on the root group.
            VersionControlInterface vci = Vci(session);
            if (vci == null) return NoVci();

            var rows = new List<object>();
            // An empty path marks the root, so top-level workspaces report group "" and nested
            // ones report a slash-joined group path.
            CollectWorkspaces(vci.WorkspaceGroup, "", withObjects, rows);
            return new Dictionary<string, object>
            {
                { "supported", true }, { "count", rows.Count }, { "workspaces", rows }
            };
        }

        /// <summary>
        /// Depth-first walk that appends a group's own workspaces before recursing into its
        /// subgroups, all into one flat rows list. Example: root → group "A" → group "B" gives
        /// workspaces in B the group "A/B".
        /// </summary>
        static void CollectWorkspaces(WorkspaceGroup group, string path, bool withObjects,
                                       List<object> rows)
        {
            foreach (Workspace workspace in group.Workspaces)
            {
                var row = new Dictionary<string, object>
                {
                    { "name", workspace.Name }, { "group", path },
                    { "comment", TextOf(workspace.Comment) },
                    { "rootPath", workspace.RootPath == null ? null : workspace.RootPath.FullName },
                    { "language", workspace.WorkspaceLanguage == null
                        ? null : workspace.WorkspaceLanguage.Name },
                    { "globalLibraryPath", OpennessCompatibility.Read(
                        OpennessCompatibility.Read(workspace, "GlobalLibraryPath"), "FullName") },
                    { "mappedObjects", OpennessCompatibility.Read(
                        OpennessCompatibility.Read(workspace, "MappedObjects"), "Count") }
                };
                // Per-object rows are built only on request because MappedRows queries compare
                // status for every mapped object.
                if (withObjects) row["objects"] = MappedRows(workspace);
                rows.Add(row);
            }
            // The child path is the child's name at the root and "parent/child" deeper down.
            foreach (WorkspaceUserGroup child in group.Groups)
                CollectWorkspaces(child, path.Length == 0 ? child.Name : path + "/" + child.Name,
                                   withObjects, rows);
        }

        // Each row is one object the workspace tracks and the project compare against it.
        static List<object> MappedRows(Workspace workspace)
        {
            var rows = new List<object>();
            // Each row names the file, its directory and its format, and CompareRow then adds
            // status fields to it.
            foreach (MappedObject mapped in workspace.MappedObjects)
            {
                var row = new Dictionary<string, object>
                {
                    { "file", mapped.FileNameWithoutExtension },
                    { "directory", mapped.DirectoryPath == null ? null : mapped.DirectoryPath.FullName },
                    { "format", mapped.FileFormat.ToString() }
                };
                // CompareRow records its own failures inside the row, so one unreadable object
                // does not stop the listing.
                CompareRow(mapped, row);
                rows.Add(row);
            }
            return rows;
        }

        public static object AddWorkspace(TiaSession session, string name, string dir,
                                           string lang, bool apply)
        {
            VersionControlInterface vci = Vci(session);
            // Write paths reuse the NoVci dictionary so their unsupported answer matches the
            // listing's shape.
            if (vci == null) return ErrorText.UnsupportedWrite(NoVci(), true);

            WorkspaceSystemGroup root = vci.WorkspaceGroup;
            // FindWorkspace searches every subgroup, so a same-named workspace anywhere counts as
            // existing and is reused, while creation below always goes into the root group.
            Workspace existing = FindWorkspace(root, name);
            var result = new Dictionary<string, object>
            {
                { "workspace", name }, { "dir", dir }, { "language", lang },
                { "action", existing == null ? "create" : "reuse" }, { "applied", apply }
            };
            // With apply false, or when the workspace is new, the result describes the plan;
            // rootPath appears for a new workspace only after it is actually created.
            if (existing == null && apply)
            {
                // Pick the Create overload that matches what was given: name only, name and
                // path, or name, path and culture.
                Workspace created;
                // lang is only used together with dir: with dir null the name-only overload is
                // chosen and lang is not passed on, though it still appears in the result.
                // Path.GetFullPath resolves a relative dir against the process's current
                // directory, and CultureInfo throws for an unknown culture name.
                if (dir == null) created = root.Workspaces.Create(name);
                else if (lang == null) created = root.Workspaces.Create(name, new DirectoryInfo(Path.GetFullPath(dir)));
                else created = root.Workspaces.Create(name, new DirectoryInfo(Path.GetFullPath(dir)), new CultureInfo(lang));
                result["rootPath"] = created.RootPath == null ? null : created.RootPath.FullName;
            }
            else if (existing != null)
            {
                // A reused workspace is reported as it is; dir and lang are not compared with its
                // existing settings.
                result["rootPath"] = existing.RootPath == null ? null : existing.RootPath.FullName;
            }
            return result;
        }

        public static object DeleteWorkspace(TiaSession session, string name, bool apply)
        {
            VersionControlInterface vci = Vci(session);
            if (vci == null) return ErrorText.UnsupportedWrite(NoVci(), true);
            // RequireWorkspace throws with the list of known names when the name is not found
            // anywhere in the group tree.
            Workspace workspace = RequireWorkspace(vci, name);
            // The result is filled before Delete, so it reports the workspace's mapped object
            // count and root path as they were.
            var result = new Dictionary<string, object>
            {
                { "workspace", workspace.Name },
                { "mappedObjects", OpennessCompatibility.Read(
                    OpennessCompatibility.Read(workspace, "MappedObjects"), "Count") },
                { "rootPath", workspace.RootPath == null ? null : workspace.RootPath.FullName },
                { "applied", apply }
            };
            if (apply) workspace.Delete();
            return result;
        }

        // Export one object into a workspace — the unit of version control, and worth
        // exposing precisely because exports can be refused on per-object grounds (the
        // file format is negotiated, and some objects cannot be exported at all).
        public static object AddObject(TiaSession session, PlcSoftware plc, string workspaceName,
                                        string blockName, string format, bool apply)
        {
            VersionControlInterface vci = Vci(session);
            if (vci == null) return ErrorText.UnsupportedWrite(NoVci(), true);
            Workspace workspace = RequireWorkspace(vci, workspaceName);
            // Both the workspace and the block are resolved before any format checks, so a bad
            // name fails before the workspace is queried.
            PlcBlock block = Ops.RequireBlock(plc, blockName);

            // The workspace negotiates what it stores for this object — asking it is the
            // only honest way to know whether an export will be refused before doing it.
            var supported = new List<string>(workspace.GetSupportedFileFormats(block));
            // List.Contains compares strings exactly, so a requested format must match a supported
            // name including case.
            if (format != null && !supported.Contains(format))
                throw new InvalidOperationException(
                    "File format '" + format + "' is not supported for '" + blockName +
                    "'. Supported: " + string.Join(", ", supported.ToArray()));
            // Without an explicit format, the first format the workspace offers is chosen.
            // Example: supported ["A", "B"] and format null gives "A"; an empty list gives null
            // and the throw below.
            string chosen = format ?? (supported.Count > 0 ? supported[0] : null);
            if (chosen == null)
                throw new InvalidOperationException(
                    "Object '" + blockName + "' has no file format the VCI accepts.");
            // The export target directory is the workspace root, so a workspace without one cannot
            // take exports.
            if (workspace.RootPath == null)
                throw new InvalidOperationException(
                    "Workspace '" + workspace.Name + "' has no root path on disk — recreate it with --dir.");

            // The export goes into the workspace root; an object already mapped is reused.
            DirectoryInfo directory = workspace.RootPath;
            // An object already mapped into this workspace is reported as "reuse" and not exported
            // again.
            MappedObject mapped = workspace.MappedObjects.Find(block);
            var result = new Dictionary<string, object>
            {
                { "workspace", workspace.Name }, { "block", blockName },
                { "directory", directory.FullName }, { "format", chosen },
                { "formats", supported },
                { "action", mapped == null ? "export" : "reuse" }, { "applied", apply }
            };
            // The block name becomes the exported file name; after export, directory is replaced
            // with the directory the new mapping reports, which may differ from the root shown in
            // a dry run.
            if (mapped == null && apply)
            {
                MappedObject exported = workspace.ExportObject(
                    block, directory, blockName, chosen);
                result["file"] = exported.FileNameWithoutExtension;
                result["directory"] = exported.DirectoryPath == null ? null : exported.DirectoryPath.FullName;
            }
            return result;
        }

        // Synchronise mapped objects between the project and the workspace.
        public static object SyncWorkspace(TiaSession session, string workspaceName,
                                            string blockName, string to, bool apply)
        {
            VersionControlInterface vci = Vci(session);
            if (vci == null) return ErrorText.UnsupportedWrite(NoVci(), true);
            Workspace workspace = RequireWorkspace(vci, workspaceName);
            // The mode is parsed before any objects are touched, so an invalid --to fails without
            // side effects.
            SynchronizationMode mode = SyncMode(to);

            var targets = new List<MappedObject>();
            // Objects are matched by their file name, compared case-insensitively, rather than by
            // block; a null blockName selects every mapped object.
            foreach (MappedObject mapped in workspace.MappedObjects)
                if (blockName == null ||
                    String.Equals(mapped.FileNameWithoutExtension, blockName, StringComparison.OrdinalIgnoreCase))
                    targets.Add(mapped);
            // Only a named object that is not found is an error; an empty workspace synchronised
            // without a name returns count 0.
            if (blockName != null && targets.Count == 0)
                throw new InvalidOperationException(
                    "Object '" + blockName + "' is not connected to workspace '" + workspace.Name + "'.");

            var rows = new List<object>();
            foreach (MappedObject mapped in targets)
            {
                var row = new Dictionary<string, object>
                {
                    { "file", mapped.FileNameWithoutExtension }, { "format", mapped.FileFormat.ToString() }
                };
                // Status is read before synchronising, so "compare" shows the state before and
                // "result" the state after.
                CompareRow(mapped, row);
                if (apply)
                {
                    // A failure is recorded per object so the remaining objects are still
                    // synchronised; it replaces any "error" that CompareRow set earlier.
                    try { mapped.Synchronize(mode); row["result"] = mapped.GetStatus().CompareState.ToString(); }
                    catch (Exception ex) { row["error"] = ex.Message; }
                }
                rows.Add(row);
            }
            return new Dictionary<string, object>
            {
                { "workspace", workspace.Name }, { "to", to }, { "mode", mode.ToString() },
                { "count", rows.Count }, { "objects", rows }, { "applied", apply }
            };
        }

        /// <summary>
        /// "workspace" means project to files and "project" means files to project, ignoring case;
        /// any other value, null included, throws.
        /// </summary>
        static SynchronizationMode SyncMode(string to)
        {
            if (String.Equals(to, "workspace", StringComparison.OrdinalIgnoreCase)) return SynchronizationMode.ProjectToWorkspace;
            if (String.Equals(to, "project", StringComparison.OrdinalIgnoreCase)) return SynchronizationMode.WorkspaceToProject;
            throw new ArgumentException("--to must be 'workspace' (project -> files) or " +
                                         "'project' (files -> project).");
        }

        /// <summary>
        /// The two lookups are guarded separately, so a failed status read still leaves the child
        /// state and the other way round. A status failure is written to "error", while a child
        /// failure just sets children to null.
        /// </summary>
        static void CompareRow(MappedObject mapped, Dictionary<string, object> row)
        {
            try
            {
                IndividualObjectCompareResult status = mapped.GetStatus();
                row["compare"] = status.CompareState.ToString();
                row["changed"] = status.IndividualObjectCompareDetails.ToString();
            }
            catch (Exception ex) { row["error"] = ex.Message; }
            try
            {
                SynchronizationResult children = mapped.GetChildStatus();
                row["children"] = children.MappingState.ToString();
            }
            catch (Exception) { row["children"] = null; }
        }

        /// <summary>
        /// Returns the first non-empty item text in the order the items are listed, "" when every
        /// item is empty, and null when there is no text object.
        /// </summary>
        static string TextOf(MultilingualText text)
        {
            if (text == null) return null;
            foreach (MultilingualTextItem item in text.Items)
                if (!String.IsNullOrEmpty(item.Text)) return item.Text;
            return "";
        }

        /// <summary>
        /// A service with a null WorkspaceGroup is treated the same as no service.
        /// </summary>
        static VersionControlInterface Vci(TiaSession session)
        {
            VersionControlInterface vci =
                Project(session).GetService<VersionControlInterface>();
            return vci != null && vci.WorkspaceGroup != null ? vci : null;
        }

        /// <summary>
        /// count 0 and an empty workspaces list keep the same keys as a successful ListWorkspaces,
        /// plus the reason.
        /// </summary>
        static Dictionary<string, object> NoVci()
        {
            return new Dictionary<string, object>
            {
                { "supported", false }, { "count", 0 },
                { "workspaces", new List<object>() }, { "reason", NoVciReason }
            };
        }

        /// <summary>
        /// On a miss, the known names are gathered with CollectWorkspaces without objects; they
        /// carry no group path, so a name used in two groups is listed twice.
        /// </summary>
        static Workspace RequireWorkspace(VersionControlInterface vci, string name)
        {
            Workspace workspace = FindWorkspace(vci.WorkspaceGroup, name);
            if (workspace != null) return workspace;
            var known = new List<object>();
            CollectWorkspaces(vci.WorkspaceGroup, "", false, known);
            var names = new List<string>();
            foreach (Dictionary<string, object> row in known) names.Add((string)row["name"]);
            throw new InvalidOperationException("Workspace '" + name + "' not found. Known: " +
                                                 (names.Count == 0 ? "(none)" : string.Join(", ", names.ToArray())));
        }

        /// <summary>
        /// A group's own workspaces are checked before its subgroups, and the first match in
        /// depth-first order is returned.
        /// </summary>
        static Workspace FindWorkspace(WorkspaceGroup group, string name)
        {
            Workspace direct = group.Workspaces.Find(name);
            if (direct != null) return direct;
            foreach (WorkspaceUserGroup child in group.Groups)
            {
                Workspace found = FindWorkspace(child, name);
                if (found != null) return found;
            }
            return null;
        }

        // ---- Device user rights ----

        // Device-bound rights: the custom device function rights of the project, and per
        // device the rights its service exposes (available) and the system and custom
        // roles that carry one.
        public static object ListDeviceRights(TiaSession session, string deviceName)
        {
            UmacConfigurator configurator = Configurator(session);
            if (configurator == null) return Unsupported("devices");

            // Custom device function rights belong to the project, so they are listed once
            // whatever device filter is given.
            var customRights = new List<object>();
            foreach (CustomDeviceFunctionRight right in configurator.CustomDeviceFunctionRights)
                customRights.Add(RightRow(right));

            var devices = new List<object>();
            var unsupported = new List<string>();
            int available = 0;
            foreach (Device device in session.AllDevices())
            {
                // The device filter compares names case-insensitively; with no filter, every
                // device from the session is examined.
                if (deviceName != null &&
                    !String.Equals(device.Name, deviceName, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Devices without the service go to withoutService rather than into the devices
                // list.
                UmacDevice service = UmacOf(device);
                if (service == null)
                {
                    // A device can be selected without exposing the service — report it
                    // instead of leaving it out, so a missing behaviour is visible.
                    unsupported.Add(device.Name);
                    continue;
                }

                // available adds up across all examined devices and is used only for the note at
                // the end.
                List<object> availableRows = Rows(service.AvailableDeviceFunctionRights);
                available += availableRows.Count;

                // Which roles carry a right bound to THIS device; roles carrying none are
                // left out.
                var byRole = new List<object>();
                // System roles are asked through GetAssignedSystemDeviceFunctionRights and custom
                // roles through GetAssignedDeviceFunctionRights, each scoped to this device's
                // service.
                foreach (SystemRole role in configurator.SystemRoles)
                {
                    List<object> granted = Rows(role.GetAssignedSystemDeviceFunctionRights(service));
                    if (granted.Count > 0) byRole.Add(RoleRow(role.Name, "system", granted));
                }
                foreach (CustomRole role in configurator.CustomRoles)
                {
                    List<object> granted = Rows(role.GetAssignedDeviceFunctionRights(service));
                    if (granted.Count > 0) byRole.Add(RoleRow(role.Name, "custom", granted));
                }

                var row = new Dictionary<string, object>
                {
                    { "device", device.Name },
                    { "availableCount", availableRows.Count },
                    { "assignedByRole", byRole }
                };
                // The full list of available rights is included only when one device is selected;
                // otherwise each device row carries just the count.
                if (deviceName != null) row["available"] = availableRows;
                devices.Add(row);
            }
            // A named device that exists but lacks the service lands in withoutService, leaves
            // devices empty and so also triggers this error.
            if (deviceName != null && devices.Count == 0)
                throw new InvalidOperationException(
                    "Device '" + deviceName + "' does not exist or does not expose UmacDevice " +
                    "through GetService — a device function right belongs to whatever has a " +
                    "CPU or a panel.");

            var result = new Dictionary<string, object>
            {
                { "supported", true }, { "count", devices.Count },
                { "customRights", customRights }, { "devices", devices },
                { "withoutService", unsupported }
            };
            // The note requires both no available rights on any examined device and no custom
            // rights in the project.
            if (available == 0 && customRights.Count == 0) result["note"] = Unprotected;
            return result;
        }

        // The device may not publish UmacDevice itself — try each of its device items
        // before concluding there is none.
        static UmacDevice UmacOf(Device device)
        {
            // Only the device's direct DeviceItems are tried, in their listed order, and not their
            // own sub-items; the first non-null service found is returned.
            UmacDevice service = device.GetService<UmacDevice>();
            if (service != null) return service;
            foreach (DeviceItem item in device.DeviceItems)
            {
                service = Webserver.Service<UmacDevice>(item);
                if (service != null) return service;
            }
            return null;
        }

        /// <summary>
        /// Only system and custom device function rights get a comment key; any other kind of right
        /// has just name, group and identifier.
        /// </summary>
        static Dictionary<string, object> RightRow(DeviceFunctionRight right)
        {
            var row = new Dictionary<string, object>
            {
                { "name", right.Name }, { "group", right.Group }, { "identifier", right.Identifier }
            };
            var system = right as SystemDeviceFunctionRight;
            if (system != null) row["comment"] = system.Comment;
            var custom = right as CustomDeviceFunctionRight;
            if (custom != null) row["comment"] = custom.Comment;
            return row;
        }

        /// <summary>
        /// One entry per role that has at least one right on the current device, with those rights
        /// as RightRow entries.
        /// </summary>
        static object RoleRow(string name, string kind, List<object> assigned)
        {
            return new Dictionary<string, object>
            {
                { "role", name }, { "kind", kind }, { "rights", assigned }
            };
        }

        // The catalogue of engineering rights, as the configurator exposes it.
        static List<string> RightNames(EngineeringFunctionRightComposition rights)
        {
            // A null composition gives an empty list, which ListRoles treats as unprotected.
            var names = new List<string>();
            if (rights == null) return names;
            foreach (EngineeringFunctionRight right in rights) names.Add(right.Name);
            return names;
        }

        // ---- helpers ----

        static List<object> Rows(IEnumerable rights)
        {
            // The non-generic sequence is cast element by element to DeviceFunctionRight; a null
            // sequence gives an empty list.
            var rows = new List<object>();
            if (rights == null) return rows;
            foreach (DeviceFunctionRight right in rights) rows.Add(RightRow(right));
            return rows;
        }

        static UmacConfigurator Configurator(TiaSession session)
        {
            // Can return null; every caller checks for that before use.
            return Project(session).GetService<UmacConfigurator>();
        }

        static ProjectBase Project(TiaSession session)
        {
            // A missing project throws rather than returning an unsupported dictionary, unlike a
            // missing service.
            ProjectBase project = session.Project;
            if (project == null)
                throw new InvalidOperationException(
                    "No project open — users and workspaces belong to the project.");
            return project;
        }

        /// <summary>
        /// bucket names the list key ("users", "roles" or "devices") so the unsupported answer has
        /// the same shape as the matching success result.
        /// </summary>
        static object Unsupported(string bucket)
        {
            return new Dictionary<string, object>
            {
                { "supported", false }, { "count", 0 }, { bucket, new List<object>() },
                { "reason",
                  "GetService<UmacConfigurator> returned null — this project has no project " +
                  "protection activated, so there is no user administration. Activating it is " +
                  "irreversible and is done in the Portal, not in the CLI." }
            };
        }

        // Role names of an association; empty for a null association.
        static List<string> RoleNames(RoleAssociation roles)
        {
            // Callers get an empty list rather than null, so every user row always carries a roles
            // list.
            var names = new List<string>();
            if (roles == null) return names;
            foreach (Role role in roles) names.Add(role.Name);
            return names;
        }

        static List<string> RightNames(EngineeringFunctionRightAssociation rights)
        {
            // Overload for a role's assigned rights; a null association gives an empty list just
            // as the composition overload does.
            var names = new List<string>();
            if (rights == null) return names;
            foreach (EngineeringFunctionRight right in rights) names.Add(right.Name);
            return names;
        }
    }
}
