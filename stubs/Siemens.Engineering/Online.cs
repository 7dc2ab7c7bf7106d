// Stand-in for the TIA Portal Openness API: the connection configuration of a CPU (modes, PC
// interfaces, subnets, gateways, target interfaces, addresses, accessible devices), its online
// provider and the legitimation prompts going online raises. See Core.cs.
//
// What the target answers is written on its target interface in the state file: Reachable="false"
// (nothing answers), Certificate="CN=..." with CertificateTrusted="false" (TLS question until it is
// trusted), Password="..." with UserTypes="PlcUser AnonymousUser" and User="..." (credentials).
// Going online stores State="Online" on the provider, so the next run sees it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Siemens.Engineering.Connection;
using Siemens.Engineering.Online;
using Siemens.Engineering.Online.Configurations;
using Siemens.Engineering.Online.Security;

namespace Siemens.Engineering.Connection
{
    /// <summary>What a connection or download goes to: a target interface.</summary>
    public interface IConfiguration
    {
        string Name { get; }
    }

    public class ConfigurationModeComposition : EngineeringComposition<ConfigurationMode> { }
    public class ConfigurationPcInterfaceComposition : EngineeringComposition<ConfigurationPcInterface> { }
    public class ConfigurationSubnetComposition : EngineeringComposition<ConfigurationSubnet> { }
    public class ConfigurationGatewayComposition : EngineeringComposition<ConfigurationGateway> { }
    public class ConfigurationTargetInterfaceComposition : EngineeringComposition<ConfigurationTargetInterface> { }

    public class ConfigurationAddressComposition : EngineeringComposition<ConfigurationAddress>
    {
        // An address is found by its name or by the address it holds.
        public new ConfigurationAddress Find(string address)
        {
            return this.FirstOrDefault(a => a.Name == address || a.Address == address);
        }

        public new ConfigurationAddress Create(string address)
        {
            var made = base.Create(address);
            made.Set("Address", address);
            return made;
        }
    }

    public class ConnectionConfiguration : EngineeringObject
    {
        public bool IsConfigured { get { return Get<bool>("IsConfigured"); } }
        public bool EnableLegacyCommunication { get { return Get<bool>("EnableLegacyCommunication"); } }
        public ConfigurationModeComposition Modes { get { return Composition<ConfigurationModeComposition>("Modes"); } }

        public event OnlineConfigurationDelegate OnlineLegitimation;

        internal void Ask(OnlineConfiguration prompt)
        {
            var handler = OnlineLegitimation;
            if (handler != null) handler(prompt);
        }

        // The applied target is kept by its path (mode, PC interface, target), so the next run sees it.
        public void ApplyConfiguration(ConfigurationTargetInterface target)
        {
            var pc = target == null ? null : target.Parent as ConfigurationPcInterface;
            var mode = pc == null ? null : pc.Parent as ConfigurationMode;
            if (mode == null || mode.Parent != this)
                throw new EngineeringTargetInvocationException("Error when calling method 'ApplyConfiguration' of type '" + GetType().FullName +
                    "'. The target interface does not belong to this connection configuration.");
            Set("IsConfigured", true);
            Set("Applied", mode.Name + "|" + pc.Name + "|" + target.Name);
        }

        internal ConfigurationTargetInterface Applied
        {
            get
            {
                var path = (Get<string>("Applied") ?? "").Split('|');
                if (path.Length != 3) return null;
                var mode = Modes.Find(path[0]);
                var pc = mode == null ? null : mode.PcInterfaces.Find(path[1]);
                return pc == null ? null : pc.TargetInterfaces.Find(path[2]);
            }
        }

        /// <summary>The target interface the configuration holds for a download or connect, checked.</summary>
        internal ConfigurationTargetInterface Own(IConfiguration target, string method, Type on)
        {
            var ti = target as ConfigurationTargetInterface;
            if (ti == null || !Modes.SelectMany(m => m.PcInterfaces).SelectMany(p => p.TargetInterfaces).Contains(ti))
                throw new EngineeringTargetInvocationException("Error when calling method '" + method + "' of type '" + on.FullName +
                    "'. The target '" + (target == null ? null : target.Name) + "' is not one of this connection configuration.");
            return ti;
        }

        internal static void Reach(ConfigurationTargetInterface target, string method, Type on)
        {
            if (target.Attributes.ContainsKey("Reachable") && !target.Get<bool>("Reachable"))
                throw new EngineeringTargetInvocationException("Error when calling method '" + method + "' of type '" + on.FullName +
                    "'. Connect to module '" + target.Name + "' failed: the partner is not responding.");
        }
    }

    public class ConfigurationMode : EngineeringObject
    {
        public ConfigurationPcInterfaceComposition PcInterfaces { get { return Composition<ConfigurationPcInterfaceComposition>("PcInterfaces"); } }
    }

    public class ConfigurationPcInterface : EngineeringObject
    {
        public int Number { get { return Get<int>("Number"); } }
        public ConfigurationSubnetComposition Subnets { get { return Composition<ConfigurationSubnetComposition>("Subnets"); } }
        public ConfigurationAddressComposition Addresses { get { return Composition<ConfigurationAddressComposition>("Addresses"); } }
        public ConfigurationTargetInterfaceComposition TargetInterfaces { get { return Composition<ConfigurationTargetInterfaceComposition>("TargetInterfaces"); } }

        // What answers on the network behind this interface is written in the state file.
        public IList<ConfigurationAccessibleDevice> GetAccessibleDevices()
        {
            return Group("AccessibleDevices").OfType<ConfigurationAccessibleDevice>().ToList();
        }
    }

    public class ConfigurationSubnet : EngineeringObject
    {
        public ConfigurationAddressComposition Addresses { get { return Composition<ConfigurationAddressComposition>("Addresses"); } }
        public ConfigurationGatewayComposition Gateways { get { return Composition<ConfigurationGatewayComposition>("Gateways"); } }
    }

    public class ConfigurationGateway : EngineeringObject
    {
        public ConfigurationAddressComposition Addresses { get { return Composition<ConfigurationAddressComposition>("Addresses"); } }
    }

    public class ConfigurationTargetInterface : EngineeringObject, IConfiguration
    {
        public ConfigurationAddressComposition Addresses { get { return Composition<ConfigurationAddressComposition>("Addresses"); } }
    }

    public class ConfigurationAddress : EngineeringObject
    {
        public string Address { get { return Get<string>("Address") ?? Name; } }
    }

    public class ConfigurationAccessibleDevice : EngineeringObject
    {
        public string Address { get { return Get<string>("Address"); } }
        public string MACAddress { get { return Get<string>("MACAddress"); } }
        public string DeviceSeries { get { return Get<string>("DeviceSeries"); } }

        /// <summary>The accessible device at an address, among every PC interface of a configuration.</summary>
        internal static ConfigurationAccessibleDevice At(ConnectionConfiguration configuration, ConfigurationAddress address, string method, Type on)
        {
            var found = configuration == null || address == null ? null : configuration.Modes.SelectMany(m => m.PcInterfaces)
                .SelectMany(p => p.GetAccessibleDevices()).FirstOrDefault(d => d.Address == address.Address);
            if (found == null)
                throw new EngineeringTargetInvocationException("Error when calling method '" + method + "' of type '" + on.FullName +
                    "'. Connect to module at '" + (address == null ? null : address.Address) + "' failed: the partner is not responding.");
            return found;
        }
    }
}

namespace Siemens.Engineering.Online
{
    public enum OnlineState { Offline, Connecting, Online, Incompatible, NotReachable, Protected, Disconnecting }

    public delegate void OnlineConfigurationDelegate(OnlineConfiguration configuration);

    public class OnlineProvider : EngineeringObject
    {
        public OnlineState State { get { return Get<OnlineState>("State"); } }
        public ConnectionConfiguration Configuration { get { return Child<ConnectionConfiguration>("Configuration"); } }

        // Connects through the applied target; its questions go to OnlineLegitimation, and a wrong
        // answer refuses the connection.
        public void GoOnline()
        {
            var config = Configuration;
            var target = config == null || !config.IsConfigured ? null : config.Applied;
            if (target == null)
                throw Refused("no target interface is applied: call ApplyConfiguration first.");
            ConnectionConfiguration.Reach(target, "GoOnline", GetType());
            Set("State", "Connecting");
            try
            {
                if (target.Get<string>("Certificate") != null && !target.Get<bool>("CertificateTrusted"))
                {
                    var tls = new TlsVerificationConfiguration(target);
                    config.Ask(tls);
                    if (tls.CurrentSelection != TlsVerificationSelection.Trusted)
                        throw Refused("the certificate of '" + target.Name + "' is not trusted.");
                    target.Set("CertificateTrusted", true);
                }
                if (target.Get<string>("Password") != null)
                {
                    var login = new OnlineLegitimationConfiguration(target);
                    config.Ask(login);
                    string why = login.Refusal(target);
                    if (why != null) throw Refused(why);
                }
            }
            catch (Exception)
            {
                Set("State", "Offline");
                throw;
            }
            Set("State", "Online");
            Set("OnlineThrough", ((ConfigurationPcInterface)target.Parent).Name);
        }

        public void GoOffline()
        {
            Set("State", "Offline");
            Attributes.Remove("OnlineThrough");
        }

        Exception Refused(string why)
        {
            return new EngineeringTargetInvocationException("Error when calling method 'GoOnline' of type '" + GetType().FullName + "'. " +
                char.ToUpperInvariant(why[0]) + why.Substring(1));
        }
    }
}

namespace Siemens.Engineering.Online.Configurations
{
    /// <summary>A question asked while connecting.</summary>
    public abstract class OnlineConfiguration { }

    public enum TlsVerificationSelection { NotTrusted, Trusted }

    public class TlsCertificateData
    {
        public string Subject { get; internal set; }
        public string Issuer { get; internal set; }
        public string Thumbprint { get; internal set; }
        public DateTime NotAfter { get; internal set; }
    }

    public class TlsCertificate
    {
        public TlsCertificateData Certificate { get; internal set; }
    }

    /// <summary>The target's certificate is not trusted yet: trust it or not.</summary>
    public class TlsVerificationConfiguration : OnlineConfiguration
    {
        internal TlsVerificationConfiguration(EngineeringObject target)
        {
            Certificates = new List<TlsCertificate>
            {
                new TlsCertificate
                {
                    Certificate = new TlsCertificateData
                    {
                        Subject = target.Get<string>("Certificate"),
                        Issuer = target.Get<string>("CertificateIssuer") ?? target.Get<string>("Certificate"),
                        Thumbprint = target.Get<string>("CertificateThumbprint"),
                        NotAfter = target.Get<DateTime>("CertificateNotAfter")
                    }
                }
            };
        }

        public IList<TlsCertificate> Certificates { get; private set; }
        public TlsVerificationSelection CurrentSelection { get; set; }
    }
}

namespace Siemens.Engineering.Online.Security
{
    public enum OnlineUserType { None, AnonymousUser, ProjectUser, PlcUser }

    public class OnlineCredentials
    {
        internal string Password;
        public OnlineUserType Type { get; set; }
        public string Name { get; set; }

        public void SetPassword(SecureString password)
        {
            Password = Standin.Plain(password);
        }
    }

    public class AuthenticationType
    {
        public OnlineUserType CurrentUserType { get; internal set; }
    }

    /// <summary>The target is access-protected: a user type, a user name and a password.</summary>
    public class OnlineLegitimationConfiguration : OnlineConfiguration
    {
        readonly List<OnlineUserType> offered;

        internal OnlineLegitimationConfiguration(EngineeringObject target)
        {
            offered = (target.Get<string>("UserTypes") ?? "PlcUser").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => (OnlineUserType)Enum.Parse(typeof(OnlineUserType), t, true)).ToList();
            OnlineCredentials = new OnlineCredentials { Type = offered.First() };
            IsSecureCommunication = target.Get<string>("Certificate") != null;
        }

        public OnlineCredentials OnlineCredentials { get; private set; }
        public bool IsSecureCommunication { get; private set; }

        public IEnumerable<AuthenticationType> GetSupportedAuthenticationTypes()
        {
            return offered.Select(t => new AuthenticationType { CurrentUserType = t }).ToList();
        }

        internal string Refusal(EngineeringObject target)
        {
            var c = OnlineCredentials;
            if (!offered.Contains(c.Type)) return "the CPU does not accept the user type " + c.Type + ".";
            if (c.Type == OnlineUserType.AnonymousUser || c.Type == OnlineUserType.None) return null;
            string user = target.Get<string>("User");
            if (user != null && c.Name != user) return "user '" + c.Name + "' is not known to the CPU.";
            return c.Password == target.Get<string>("Password") ? null : "access denied: the password is wrong.";
        }
    }
}
