// Stand-in for the TIA Portal Openness API: the CPU webserver: its users and their
// permissions, the webserver access rules of the watch and force tables, the system web pages and
// web applications, and the simple webserver users of a module. Not the real API; see Core.cs.
// An access rule names its table ("WatchTable"/"ForceTable"); the table is found by that name in
// the PLC of the CPU the rule sits on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.WatchAndForceTables;

namespace Siemens.Engineering.HW.Features
{
    /// <summary>
    /// Models webserver users, table access rules and web page settings as engineering objects
    /// whose values are stored as named entries, with enum values stored as their names. The
    /// compositions refuse duplicates: a user by its name, a rule by its table's name. Both
    /// SetPassword methods reject a null or empty password. A rule keeps only the table name.
    /// Reading WatchTable or ForceTable climbs from the manager to the first device item whose
    /// software container holds PLC software, then searches that item's table group and every
    /// nested user group depth-first, so the first table with that name wins and a missing one
    /// gives null.
    /// </summary>
    [Flags]
    public enum WebserverUserPermissions
    {
        None = 0, ReadDiagnostics = 1, ReadTags = 2, WriteTags = 4, ReadWatchTables = 8, WriteWatchTables = 16,
        AcknowledgeAlarms = 32, OpenUserPages = 64, ChangeOperatingMode = 128, FlashLeds = 256, UpdateFirmware = 512
    }

    public enum SimpleWebserverUserPermissions { Read, ReadWrite, Administrator }
    public enum WatchAndForceTableAccess { None, Read, Write }
    public enum WebApplicationType { SystemWebPages, UserPages, WebApplication }

    public class WebserverUserManagement : EngineeringObject
    {
        public WebserverUserComposition WebserverUsers { get { return Composition<WebserverUserComposition>("WebserverUsers"); } }
    }

    public class WebserverUserComposition : EngineeringComposition<WebserverUser>
    {
        public WebserverUser Create(string userName, WebserverUserPermissions permissions, SecureString password)
        {
            if (Find(userName) != null)
                throw new EngineeringTargetInvocationException("Error when calling method 'Create' of type '" + GetType().FullName + "'. A user named '" + userName + "' already exists.");
            var made = new WebserverUser();
            made.Name = userName;
            made.Permissions = permissions;
            made.SetPassword(password);
            return Owner.Add(GroupName, made);
        }
    }

    public class WebserverUser : EngineeringObject
    {
        public string UserName { get { return Name; } }
        public WebserverUserPermissions Permissions { get { return Get<WebserverUserPermissions>("Permissions"); } set { Set("Permissions", value.ToString()); } }

        public void SetPassword(SecureString password)
        {
            if (password == null || password.Length == 0)
                throw new EngineeringTargetInvocationException("Error when calling method 'SetPassword' of type '" + GetType().FullName + "'. The password is empty.");
            StandinSecret.Keep(this, password);
        }
    }

    public class WatchAndForceTableAccessManager : EngineeringObject
    {
        public WatchTableAccessRuleComposition WatchtableAccessRules { get { return Composition<WatchTableAccessRuleComposition>("WatchtableAccessRules"); } }
        public ForceTableAccessRuleComposition ForcetableAccessRules { get { return Composition<ForceTableAccessRuleComposition>("ForcetableAccessRules"); } }

        // The PLC whose tables the rules name: the software of the CPU item the manager sits on (or above it).
        internal PlcWatchAndForceTableGroup Tables()
        {
            for (IEngineeringObject at = Parent; at != null; at = at.Parent)
                if (at is DeviceItem item && item.GetService<SoftwareContainer>()?.Software is PlcSoftware plc) return plc.WatchAndForceTableGroup;
            return null;
        }

        internal static T Table<T>(PlcWatchAndForceTableGroup group, string name, Func<PlcWatchAndForceTableGroup, T> find) where T : class
        {
            if (group == null) return null;
            T hit = find(group);
            if (hit != null) return hit;
            foreach (PlcWatchAndForceTableUserGroup sub in group.Groups)
                if ((hit = Table(sub, name, find)) != null) return hit;
            return null;
        }
    }

    public class WatchTableAccessRuleComposition : EngineeringComposition<WatchTableAccessRule>
    {
        public WatchTableAccessRule Find(PlcWatchTable table) { return Items.OfType<WatchTableAccessRule>().FirstOrDefault(r => r.Get<string>("WatchTable") == table.Name); }

        public WatchTableAccessRule Create(PlcWatchTable table, WatchAndForceTableAccess access)
        {
            if (Find(table) != null) throw new EngineeringTargetInvocationException("Error when calling method 'Create' of type '" + GetType().FullName + "'. The table '" + table.Name + "' already has a rule.");
            var made = new WatchTableAccessRule();
            made.Set("WatchTable", table.Name);
            made.Access = access;
            return Owner.Add(GroupName, made);
        }
    }

    public class ForceTableAccessRuleComposition : EngineeringComposition<ForceTableAccessRule>
    {
        public ForceTableAccessRule Find(PlcForceTable table) { return Items.OfType<ForceTableAccessRule>().FirstOrDefault(r => r.Get<string>("ForceTable") == table.Name); }

        public ForceTableAccessRule Create(PlcForceTable table, WatchAndForceTableAccess access)
        {
            if (Find(table) != null) throw new EngineeringTargetInvocationException("Error when calling method 'Create' of type '" + GetType().FullName + "'. The table '" + table.Name + "' already has a rule.");
            var made = new ForceTableAccessRule();
            made.Set("ForceTable", table.Name);
            made.Access = access;
            return Owner.Add(GroupName, made);
        }
    }

    public class WatchTableAccessRule : EngineeringObject
    {
        public PlcWatchTable WatchTable
        {
            get
            {
                string name = Get<string>("WatchTable");
                var manager = Parent as WatchAndForceTableAccessManager;
                return WatchAndForceTableAccessManager.Table(manager?.Tables(), name, g => g.WatchTables.Find(name));
            }
        }
        public WatchAndForceTableAccess Access { get { return Get<WatchAndForceTableAccess>("Access"); } set { Set("Access", value.ToString()); } }
    }

    public class ForceTableAccessRule : EngineeringObject
    {
        public PlcForceTable ForceTable
        {
            get
            {
                string name = Get<string>("ForceTable");
                var manager = Parent as WatchAndForceTableAccessManager;
                return WatchAndForceTableAccessManager.Table(manager?.Tables(), name, g => g.ForceTables.Find(name));
            }
        }
        public WatchAndForceTableAccess Access { get { return Get<WatchAndForceTableAccess>("Access"); } set { Set("Access", value.ToString()); } }
    }

    public class SystemWebPagesFeature : EngineeringObject
    {
        public bool EnableSystemWebPages { get { return Get<bool>("EnableSystemWebPages"); } set { Set("EnableSystemWebPages", value); } }
    }

    public class DefaultWebPagesFeature : EngineeringObject
    {
        public EngineeringComposition<WebApplicationConfiguration> WebApplicationConfigurations { get { return Composition<EngineeringComposition<WebApplicationConfiguration>>("WebApplicationConfigurations"); } }
    }

    public class WebApplicationConfiguration : EngineeringObject
    {
        public WebApplicationType ApplicationType { get { return Get<WebApplicationType>("ApplicationType"); } }
        public bool IsDefault { get { return Get<bool>("IsDefault"); } }
    }

    public class SimpleWebserverUserManagement : EngineeringObject
    {
        public EngineeringComposition<SimpleWebserverUser> WebserverUsers { get { return Composition<EngineeringComposition<SimpleWebserverUser>>("WebserverUsers"); } }
    }

    public class SimpleWebserverUser : EngineeringObject
    {
        public string UserName { get { return Name; } }
        public bool Active { get { return Get<bool>("Active"); } set { Set("Active", value); } }
        public SimpleWebserverUserPermissions Permissions { get { return Get<SimpleWebserverUserPermissions>("Permissions"); } set { Set("Permissions", value.ToString()); } }

        public void SetPassword(SecureString password)
        {
            if (password == null || password.Length == 0)
                throw new EngineeringTargetInvocationException("Error when calling method 'SetPassword' of type '" + GetType().FullName + "'. The password is empty.");
            StandinSecret.Keep(this, password);
        }
    }
}
