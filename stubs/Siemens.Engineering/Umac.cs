// Stand-in for the TIA Portal Openness API: user administration (UMAC) of a project: the
// configurator with project users, UMC users and groups, system and custom roles, engineering and
// device function rights, and the project user's password policy. Not the real API; see Core.cs.
// A role association is written in the state file as a comma list of role names ("Roles"), a role's
// rights as comma lists of right names ("EngineeringRights", "DeviceRights").
using System;
using System.Collections.Generic;
using System.Linq;

namespace Siemens.Engineering.Umac
{
    public enum ProjectUserAuthenticationType { Password, UmcUser, UmcGroup }

    public class UmacConfigurator : EngineeringObject
    {
        public EngineeringComposition<ProjectUser> ProjectUsers { get { return Composition<EngineeringComposition<ProjectUser>>("ProjectUsers"); } }
        public EngineeringComposition<UmcUser> UmcUsers { get { return Composition<EngineeringComposition<UmcUser>>("UmcUsers"); } }
        public EngineeringComposition<UmcUserGroup> UmcUserGroups { get { return Composition<EngineeringComposition<UmcUserGroup>>("UmcUserGroups"); } }
        public ProjectUser AnonymousUser { get { return Child<ProjectUser>("AnonymousUser"); } }
        public EngineeringComposition<SystemRole> SystemRoles { get { return Composition<EngineeringComposition<SystemRole>>("SystemRoles"); } }
        public EngineeringComposition<CustomRole> CustomRoles { get { return Composition<EngineeringComposition<CustomRole>>("CustomRoles"); } }
        public EngineeringFunctionRightComposition EngineeringFunctionRights { get { return Composition<EngineeringFunctionRightComposition>("EngineeringFunctionRights"); } }
        public EngineeringComposition<CustomDeviceFunctionRight> CustomDeviceFunctionRights { get { return Composition<EngineeringComposition<CustomDeviceFunctionRight>>("CustomDeviceFunctionRights"); } }

        /// <summary>The configurator an object sits under, for resolving names to roles and rights.</summary>
        internal static UmacConfigurator Of(IEngineeringObject o)
        {
            for (; o != null; o = o.Parent) if (o is UmacConfigurator c) return c;
            return null;
        }

        internal static List<string> Names(EngineeringObject o, string attribute)
        {
            return (o.Get<string>(attribute) ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }
    }

    /// <summary>The roles a user or group carries, resolved by name among the configurator's roles.</summary>
    public class RoleAssociation : IEnumerable<Role>
    {
        readonly List<Role> roles;
        internal RoleAssociation(EngineeringObject holder)
        {
            var all = new List<Role>();
            var configurator = UmacConfigurator.Of(holder);
            if (configurator != null) { all.AddRange(configurator.SystemRoles); all.AddRange(configurator.CustomRoles); }
            roles = UmacConfigurator.Names(holder, "Roles").Select(n => all.FirstOrDefault(r => r.Name == n)).Where(r => r != null).ToList();
        }
        public IEnumerator<Role> GetEnumerator() { return roles.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ProjectUser : EngineeringObject
    {
        public string AliasName { get { return Get<string>("AliasName"); } }
        public string Comment { get { return Get<string>("Comment"); } }
        public bool IsActive { get { return Get<bool>("IsActive"); } }
        public ProjectUserAuthenticationType ProjectUserAuthenticationType { get { return Get<ProjectUserAuthenticationType>("ProjectUserAuthenticationType"); } }
        public bool IsRuntimeSessionTimeoutActive { get { return Get<bool>("IsRuntimeSessionTimeoutActive"); } }
        public int SessionTimeOut { get { return Get<int>("SessionTimeOut"); } }
        public RoleAssociation Roles { get { return new RoleAssociation(this); } }
    }

    public class UmcUser : EngineeringObject
    {
        public RoleAssociation Roles { get { return new RoleAssociation(this); } }
    }

    public class UmcUserGroup : EngineeringObject
    {
        public RoleAssociation Roles { get { return new RoleAssociation(this); } }
    }

    public class Role : EngineeringObject
    {
        public EngineeringFunctionRightAssociation AssignedEngineeringRights { get { return new EngineeringFunctionRightAssociation(this); } }

        // The device function rights this role names that the device offers.
        internal IEnumerable<DeviceFunctionRight> Assigned(UmacDevice device)
        {
            var names = UmacConfigurator.Names(this, "DeviceRights");
            return device.AvailableDeviceFunctionRights.Where(r => names.Contains(r.Name)).ToList();
        }
    }

    public class SystemRole : Role
    {
        public IEnumerable<SystemDeviceFunctionRight> GetAssignedSystemDeviceFunctionRights(UmacDevice device) { return Assigned(device).OfType<SystemDeviceFunctionRight>().ToList(); }
    }

    public class CustomRole : Role
    {
        public string Comment { get { return Get<string>("Comment"); } }
        public int SessionTimeOut { get { return Get<int>("SessionTimeOut"); } }
        public IEnumerable<DeviceFunctionRight> GetAssignedDeviceFunctionRights(UmacDevice device) { return Assigned(device); }
    }

    public class EngineeringFunctionRight : EngineeringObject { }

    public class EngineeringFunctionRightComposition : EngineeringComposition<EngineeringFunctionRight> { }

    /// <summary>The engineering rights a role carries, resolved by name in the configurator's catalogue.</summary>
    public class EngineeringFunctionRightAssociation : IEnumerable<EngineeringFunctionRight>
    {
        readonly List<EngineeringFunctionRight> rights;
        internal EngineeringFunctionRightAssociation(Role role)
        {
            var configurator = UmacConfigurator.Of(role);
            var all = configurator == null ? new List<EngineeringFunctionRight>() : configurator.EngineeringFunctionRights.ToList();
            rights = UmacConfigurator.Names(role, "EngineeringRights").Select(n => all.FirstOrDefault(r => r.Name == n)).Where(r => r != null).ToList();
        }
        public IEnumerator<EngineeringFunctionRight> GetEnumerator() { return rights.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class DeviceFunctionRight : EngineeringObject
    {
        public string Group { get { return Get<string>("Group"); } }
        public int Identifier { get { return Get<int>("Identifier"); } }
    }

    public class SystemDeviceFunctionRight : DeviceFunctionRight
    {
        public string Comment { get { return Get<string>("Comment"); } }
    }

    public class CustomDeviceFunctionRight : DeviceFunctionRight
    {
        public string Comment { get { return Get<string>("Comment"); } }
    }

    /// <summary>The UMAC service of a device (or of its CPU or panel item): the device function rights it offers.</summary>
    public class UmacDevice : EngineeringObject
    {
        public EngineeringComposition<DeviceFunctionRight> AvailableDeviceFunctionRights { get { return Composition<EngineeringComposition<DeviceFunctionRight>>("AvailableDeviceFunctionRights"); } }
    }

    /// <summary>The password policy of the UMAC project user (project service).</summary>
    public class PasswordPolicyConfigurator : EngineeringObject
    {
        public short MinimumLength { get { return Get<short>("MinimumLength"); } set { Set("MinimumLength", value); } }
        public short MinimumNumericCharacterLength { get { return Get<short>("MinimumNumericCharacterLength"); } set { Set("MinimumNumericCharacterLength", value); } }
        public short MinimumSpecialCharacterLength { get { return Get<short>("MinimumSpecialCharacterLength"); } set { Set("MinimumSpecialCharacterLength", value); } }
        public bool IncludesLowerCaseAndUpperCaseCharacters { get { return Get<bool>("IncludesLowerCaseAndUpperCaseCharacters"); } set { Set("IncludesLowerCaseAndUpperCaseCharacters", value); } }
        public bool EnablePasswordAging { get { return Get<bool>("EnablePasswordAging"); } set { Set("EnablePasswordAging", value); } }
        public short PasswordValidity { get { return Get<short>("PasswordValidity"); } set { Set("PasswordValidity", value); } }
        public short PasswordValidityPrewarningTime { get { return Get<short>("PasswordValidityPrewarningTime"); } set { Set("PasswordValidityPrewarningTime", value); } }
        public short MinimumUserPasswordsBlockedForReuse { get { return Get<short>("MinimumUserPasswordsBlockedForReuse"); } set { Set("MinimumUserPasswordsBlockedForReuse", value); } }
    }
}
