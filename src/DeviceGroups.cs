using System;
using System.Collections.Generic;
using Siemens.Engineering.HW;

namespace Tia.Core
{
    // <summary>
    // Device groups: the user-defined folders devices sit in. Distinct from the Topology
    // Views commands, which are about how the network is laid out — a device group is a
    // working folder in the project tree.
    // </summary>
    public static class DeviceGroups
    {
        // <summary>
        // The group tree: each group with its paths and the devices assigned directly,
        // plus the devices that do not sit in any group.
        // </summary>
        public static object List(TiaSession session)
        {
            var groups = new List<object>();
            foreach (DeviceUserGroup group in session.Project.DeviceGroups)
                Collect(group, "", groups);

            var root = new List<string>();
            foreach (Device device in session.Project.Devices)
                root.Add(device.Name);
            var ungrouped = new List<string>();
            foreach (Device device in session.Project.UngroupedDevicesGroup.Devices)
                ungrouped.Add(device.Name);

            return new Dictionary<string, object>
            {
                { "count", groups.Count },
                { "groups", groups },
                { "rootCount", root.Count },
                { "root", root },
                { "ungroupedCount", ungrouped.Count },
                { "ungrouped", ungrouped },
            };
        }

        // <summary>
        // Create the group and any of its parents that do not exist yet
        // ("Z_OPCUA_TimingTest/Electric").
        // </summary>
        public static object Add(TiaSession session, string path, bool apply)
        {
            var parts = Split(path);
            var created = new List<string>();

            DeviceUserGroupComposition at = session.Project.DeviceGroups;
            DeviceUserGroup group = null;
            string soFar = "";
            foreach (string part in parts)
            {
                // Built from the trimmed parts, so the reported paths are normalised ("A/B") while
                // "group" keeps the raw input.
                soFar = soFar.Length == 0 ? part : soFar + "/" + part;
                DeviceUserGroup existing = at.Find(part);
                if (existing == null)
                {
                    created.Add(soFar);
                    // A preview stops at the first missing level, so "created" then holds only
                    // that one path, e.g. "A/B" for "A/B/C" when only "A" exists. Nothing deeper
                    // can exist under a missing parent.
                    if (!apply) { group = null; break; }
                    existing = at.Create(part);
                }
                group = existing;
                at = existing.Groups;
            }

            return new Dictionary<string, object>
            {
                { "group", path },
                { "action", created.Count == 0 ? "unchanged" : "create" },
                { "created", created },   // the paths that actually do not exist yet
                { "applied", apply },
                { "exists", group != null && created.Count == 0 },
            };
        }

        // <summary>
        // Delete a group. A group with devices or subgroups needs force — the contents go
        // with it, and they may be devices somebody is still using.
        // </summary>
        public static object Delete(TiaSession session, string path, bool force, bool apply)
        {
            // Both a blank path and a missing group stop here, before anything is read or deleted.
            DeviceUserGroup group = Find(session, path);   // throws a clear error when it is not there

            var contents = new List<string>();
            foreach (Device device in group.Devices) contents.Add(device.Name);
            var subGroups = new List<string>();
            foreach (DeviceUserGroup sub in group.Groups) subGroups.Add(sub.Name);

            // An empty group is deleted without force.
            if ((contents.Count > 0 || subGroups.Count > 0) && !force)
                throw new System.InvalidOperationException(
                    "Group '" + path + "' is not empty (" + contents.Count + " device(s), "
                    + subGroups.Count + " subgroup(s)) — the Delete takes the contents with it. "
                    + "Use --force if that is what you want.");

            // Built before the delete so it records what the group held while that can still be
            // read.
            var result = new Dictionary<string, object>
            {
                { "group", path },
                { "devices", contents },
                { "subGroups", subGroups },
                { "forced", force },
                { "applied", apply },
            };
            if (apply) group.Delete();
            return result;
        }

        /// <summary>
        /// Depth-first, parents before children, so every "path" follows its parent's path in the
        /// list.
        /// </summary>
        private static void Collect(DeviceUserGroup group, string prefix, List<object> into)
        {
            string path = prefix.Length == 0 ? group.Name : prefix + "/" + group.Name;
            var devices = new List<string>();
            foreach (Device device in group.Devices) devices.Add(device.Name);
            into.Add(new Dictionary<string, object>
            {
                { "path", path },
                { "name", group.Name },
                { "deviceCount", devices.Count },
                { "devices", devices },
            });
            foreach (DeviceUserGroup sub in group.Groups)
                Collect(sub, path, into);
        }

        // <summary>True when the group path exists.</summary>
        internal static bool Exists(TiaSession session, string path)
        {
            // Split throws the same exception type for a blank path, so a blank or null path
            // reports false instead of failing.
            try { return Find(session, path) != null; }
            catch (System.InvalidOperationException) { return false; }
        }

        // <summary>"Parent/Child" walks down from the project's groups, one name at a time.</summary>
        private static DeviceUserGroup Find(TiaSession session, string path)
        {
            DeviceUserGroupComposition at = session.Project.DeviceGroups;
            DeviceUserGroup found = null;
            foreach (string part in Split(path))
            {
                found = at.Find(part);
                if (found == null)
                    throw new System.InvalidOperationException("Device group '" + path + "' not found — list-device-groups shows the tree.");
                at = found.Groups;
            }
            // Split always yields at least one part, so found is never null here.
            return found;
        }

        private static List<string> Split(string path)
        {
            var parts = new List<string>();
            // Null counts as empty. Blank segments are dropped and names trimmed, so " A //B/ "
            // gives ["A", "B"].
            foreach (string raw in (path ?? string.Empty).Split('/'))
                if (raw.Trim().Length > 0) parts.Add(raw.Trim());
            if (parts.Count == 0)
                throw new System.InvalidOperationException("--name is required: the group name, or \"Parent/Child\".");
            return parts;
        }
    }
}
