// Stand-in for the TIA Portal Openness API: the security services of a CPU and its project:
// certificate manager and store with templates, syslog, the three password policies, the CPU access
// services (access level, account locking, access control, master secret), resource assignment
// export, module description update. Not the real API; see Core.cs.
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Siemens.Engineering
{
    /// <summary>
    /// Passwords are kept as a hash in a child of their holder (not an attribute, so no listing of
    /// attributes shows it), so a wrong one is refused and none is written in clear.
    /// </summary>
    internal static class StandinSecret
    {
        internal static string Hash(SecureString secret)
        {
            string text = Standin.Plain(secret);
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        internal static bool IsKept(EngineeringObject holder) { return holder.Child<KeptSecret>("KeptSecret") != null; }

        internal static void Keep(EngineeringObject holder, SecureString secret)
        {
            Forget(holder);
            var kept = holder.Add("KeptSecret", new KeptSecret());
            kept.Set("Hash", Hash(secret));
        }

        /// <summary>True when the password is the kept one, or none is kept.</summary>
        internal static bool Matches(EngineeringObject holder, SecureString secret)
        {
            var kept = holder.Child<KeptSecret>("KeptSecret");
            return kept == null || kept.Get<string>("Hash") == Hash(secret);
        }

        internal static void Forget(EngineeringObject holder) { holder.Group("KeptSecret").Clear(); }
    }

    internal class KeptSecret : EngineeringObject { }
}

namespace Siemens.Engineering.Security
{
    public enum CertificateUsage { None, Tls, WebServer, OpcUaServer, OpcUaClient }
    public enum SignatureAlgorithm { None, Sha256WithRsa, Sha384WithRsa, Sha256WithEcdsa }
    public enum SubjectAlternativeNameType { None, Dns, IP, Uri, Email }

    public class LocalCertificateManager : EngineeringObject
    {
        public LocalCertificateStore LocalCertificateStore { get { return Child<LocalCertificateStore>("LocalCertificateStore"); } }
        public bool EnableGlobalCertificatesStore { get { return Get<bool>("EnableGlobalCertificatesStore"); } }
    }

    public class CertificateComposition : EngineeringComposition<Certificate>
    {
        /// <summary>A new certificate from the (amended) template: the next free id, a private key of its own.</summary>
        public Certificate Create(CertificateTemplate template)
        {
            if (string.IsNullOrEmpty(template.SubjectCommonName))
                throw new EngineeringTargetInvocationException("Error when calling method 'Create' of type '" + GetType().FullName + "'. The template has no SubjectCommonName.");
            if (template.ValidUntil <= template.ValidFrom)
                throw new EngineeringTargetInvocationException("Error when calling method 'Create' of type '" + GetType().FullName + "'. ValidUntil must lie after ValidFrom.");
            // This stub makes no real X.509 certificate or key pair. It only copies the template's
            // values into attributes and sets HasPrivateKey to true, whereas TIA Portal generates
            // the certificate and its private key.
            var made = new Certificate();
            made.Set("Id", Items.OfType<Certificate>().Select(c => c.Id).DefaultIfEmpty(0).Max() + 1);
            made.Set("SubjectCommonName", template.SubjectCommonName);
            made.Set("Usage", template.Get<string>("Usage"));
            made.Set("Signature", template.Signature.ToString());
            made.Set("ValidFrom", template.ValidFrom);
            made.Set("ValidUntil", template.ValidUntil);
            made.Set("SubjectAlternativeNames", string.Join(",", template.SubjectAlternativeNames.Select(s => s.Type + ":" + s.Value)));
            made.Set("HasPrivateKey", true);
            return Owner.Add(GroupName, made);
        }
    }

    public class LocalCertificateStore : EngineeringObject
    {
        public CertificateComposition Certificates { get { return Composition<CertificateComposition>("Certificates"); } }

        /// <summary>A fresh copy of the store's template for this usage; amending it leaves the store's one alone.</summary>
        public CertificateTemplate GetCertificateTemplate(CertificateUsage usage)
        {
            // A CPU whose password for confidential configuration data is not set issues no certificate.
            for (IEngineeringObject at = Parent; at != null; at = at.Parent)
                if (at is HW.DeviceItem item)
                {
                    if (item.GetService<HW.Features.PlcMasterSecretConfigurator>() is HW.Features.PlcMasterSecretConfigurator secret && secret.MasterSecretConfiguration == HW.Features.PlcMasterSecretConfiguration.WithoutPassword)
                        throw new EngineeringTargetInvocationException("Error when calling method 'GetCertificateTemplate' of type '" + GetType().FullName + "'. The password for confidential PLC configuration data is not set.");
                    break;
                }
            var seed = Group("Templates").OfType<CertificateTemplate>().FirstOrDefault(t => t.Get<string>("Usage") == usage.ToString());
            if (seed == null)
                throw new EngineeringTargetInvocationException("Error when calling method 'GetCertificateTemplate' of type '" + GetType().FullName + "'. No certificate template for usage '" + usage + "'.");
            var copy = new CertificateTemplate { Parent = this };
            foreach (var a in seed.Attributes) copy.Attributes[a.Key] = a.Value;
            foreach (var san in seed.SubjectAlternativeNames) copy.SubjectAlternativeNames.Create(san.Type, san.Value);
            return copy;
        }
    }

    public class Certificate : EngineeringObject
    {
        public int Id { get { return Get<int>("Id"); } }
        public string SubjectCommonName { get { return Get<string>("SubjectCommonName"); } }
        public DateTime ValidUntil { get { return Get<DateTime>("ValidUntil"); } }
        public bool HasPrivateKey { get { return Get<bool>("HasPrivateKey"); } }
    }

    public class CertificateTemplate : EngineeringObject
    {
        public string SubjectCommonName { get { return Get<string>("SubjectCommonName"); } set { Set("SubjectCommonName", value); } }
        public SignatureAlgorithm Signature { get { return Get<SignatureAlgorithm>("Signature"); } set { Set("Signature", value.ToString()); } }
        public DateTime ValidFrom { get { return Get<DateTime>("ValidFrom"); } set { Set("ValidFrom", value); } }
        public DateTime ValidUntil { get { return Get<DateTime>("ValidUntil"); } set { Set("ValidUntil", value); } }
        public SubjectAlternativeNameComposition SubjectAlternativeNames { get { return Composition<SubjectAlternativeNameComposition>("SubjectAlternativeNames"); } }
    }

    public class SubjectAlternativeNameComposition : EngineeringComposition<SubjectAlternativeName>
    {
        public SubjectAlternativeName Create(SubjectAlternativeNameType type, string value)
        {
            if (string.IsNullOrEmpty(value))
                throw new EngineeringTargetInvocationException("Error when calling method 'Create' of type '" + GetType().FullName + "'. The value of a subject alternative name is empty.");
            var made = new SubjectAlternativeName();
            made.Set("Type", type.ToString());
            made.Set("Value", value);
            return Owner.Add(GroupName, made);
        }
    }

    public class SubjectAlternativeName : EngineeringObject
    {
        public SubjectAlternativeNameType Type { get { return Get<SubjectAlternativeNameType>("Type"); } }
        public string Value { get { return Get<string>("Value"); } }
    }

    /// <summary>The project's global syslog servers.</summary>
    public class SyslogServerProvider : EngineeringObject
    {
        public EngineeringComposition<SyslogServer> Servers { get { return Composition<EngineeringComposition<SyslogServer>>("Servers"); } }
    }

    public class SyslogServer : EngineeringObject
    {
        public string Address { get { return Get<string>("Address"); } }
        public int Port { get { return Get<int>("Port"); } }
        public bool Tls { get { return Get<bool>("Tls"); } }
        public string Comment { get { return Get<string>("Comment"); } }
    }

    /// <summary>Password policy of S7-1200/1500 PLCs (project service).</summary>
    public class PlcPasswordPolicyService : EngineeringObject
    {
        public bool PasswordPolicyEnabled { get { return Get<bool>("PasswordPolicyEnabled"); } set { Set("PasswordPolicyEnabled", value); } }
    }

    /// <summary>Password policy of S7-300/400, ET 200S and WinAC (project service).</summary>
    public class LegacyPlcPasswordPolicyService : EngineeringObject
    {
        public bool PasswordPolicyEnabled { get { return Get<bool>("PasswordPolicyEnabled"); } set { Set("PasswordPolicyEnabled", value); } }
        public short MinimumLength { get { return Get<short>("MinimumLength"); } set { Set("MinimumLength", value); } }
        public short MinimumNumericCharacterLength { get { return Get<short>("MinimumNumericCharacterLength"); } set { Set("MinimumNumericCharacterLength", value); } }
        public short MinimumSpecialCharacterLength { get { return Get<short>("MinimumSpecialCharacterLength"); } set { Set("MinimumSpecialCharacterLength", value); } }
        public bool IncludesLowerCaseAndUpperCaseCharacters { get { return Get<bool>("IncludesLowerCaseAndUpperCaseCharacters"); } set { Set("IncludesLowerCaseAndUpperCaseCharacters", value); } }
    }
}

namespace Siemens.Engineering.HW
{
    public class CertificateSupportedService : EngineeringObject
    {
        public int Id { get { return Get<int>("Id"); } }
        public string ServiceType { get { return Get<string>("ServiceType"); } }
        public string ServiceGroupName { get { return Get<string>("ServiceGroupName"); } }
        public string ApplicationUri { get { return Get<string>("ApplicationUri"); } }
    }
}

namespace Siemens.Engineering.HW.Features
{
    public enum PlcMasterSecretConfiguration { None, WithoutPassword, WithPassword }
    public enum SysLogTransportProtocol { Udp, Tcp, Tls }
    public enum PlcAccessLevel { FullAccess, ReadAccess, HmiAccess, NoAccess }
    public enum PlcAccessControlConfiguration { Disabled, EnabledWithAccessControl }

    /// <summary>The CPU's password for confidential configuration data; a wrong password is refused.</summary>
    public class PlcMasterSecretConfigurator : EngineeringObject
    {
        public PlcMasterSecretConfiguration MasterSecretConfiguration { get { return Get<PlcMasterSecretConfiguration>("MasterSecretConfiguration"); } }

        public void Protect(SecureString password)
        {
            if (password.Length == 0) throw new EngineeringTargetInvocationException("Error when calling method 'Protect' of type '" + GetType().FullName + "'. The password is empty.");
            StandinSecret.Keep(this, password);
            Set("MasterSecretConfiguration", PlcMasterSecretConfiguration.WithPassword.ToString());
        }

        public void Unprotect(SecureString password)
        {
            if (!StandinSecret.Matches(this, password))
                throw new EngineeringTargetInvocationException("Error when calling method 'Unprotect' of type '" + GetType().FullName + "'. The password is wrong.");
            StandinSecret.Forget(this);
            Set("MasterSecretConfiguration", PlcMasterSecretConfiguration.None.ToString());
        }
    }

    public class CertificateManagementConfiguration : EngineeringObject
    {
        public string Usage { get { return Get<string>("Usage"); } }
        public bool CertificateExpirationEventActivated { get { return Get<bool>("CertificateExpirationEventActivated"); } }
        public int RemainingCertificateLifetime { get { return Get<int>("RemainingCertificateLifetime"); } }
        public EngineeringComposition<CertificateSupportedService> CertificateSupportedServices { get { return Composition<EngineeringComposition<CertificateSupportedService>>("CertificateSupportedServices"); } }
    }

    public class SysLogConfigurationManager : EngineeringObject
    {
        public bool EnableSystemLogging { get { return Get<bool>("EnableSystemLogging"); } }
        public SysLogTransportProtocol TransportProtocol { get { return Get<SysLogTransportProtocol>("TransportProtocol"); } }
        public EngineeringComposition<SysLogServerConfiguration> SysLogServerConfiguration { get { return Composition<EngineeringComposition<SysLogServerConfiguration>>("SysLogServerConfiguration"); } }
    }

    public class SysLogServerConfiguration : EngineeringObject
    {
        public string SysLogServerAddress { get { return Get<string>("SysLogServerAddress"); } }
        public int SysLogServerPort { get { return Get<int>("SysLogServerPort"); } }
    }

    public class PlcAccessLevelProvider : EngineeringObject
    {
        public PlcAccessLevel PlcAccessLevel { get { return Get<PlcAccessLevel>("PlcAccessLevel"); } set { Set("PlcAccessLevel", value.ToString()); } }
    }

    public class PlcAccountLockingAtRuntimeFeature : EngineeringObject
    {
        public bool AccountLockingEnabled { get { return Get<bool>("AccountLockingEnabled"); } set { Set("AccountLockingEnabled", value); } }
        public int MaximumLoginAttempts { get { return Get<int>("MaximumLoginAttempts"); } set { Set("MaximumLoginAttempts", value); } }
    }

    public class PlcAccessControlConfigurationProvider : EngineeringObject
    {
        public PlcAccessControlConfiguration PlcAccessControlConfiguration { get { return Get<PlcAccessControlConfiguration>("PlcAccessControlConfiguration"); } set { Set("PlcAccessControlConfiguration", value.ToString()); } }
    }

    /// <summary>Resource assignment of a Software Controller; Export writes it as JSON.</summary>
    public class ResourceAssignment : EngineeringObject
    {
        public int PlcPriority { get { return Get<int>("PlcPriority"); } set { Set("PlcPriority", value); } }

        public void Export(FileInfo path)
        {
            string owner = Parent is EngineeringObject o ? o.Name : null;
            File.WriteAllText(path.FullName, "{\n  \"deviceItem\": \"" + owner + "\",\n  \"PlcPriority\": " + PlcPriority + "\n}\n");
        }
    }

    /// <summary>Updates a module to the newest installed description; CanUpdate says whether one is newer.</summary>
    public class ModuleDescriptionUpdater : EngineeringObject
    {
        public bool CanUpdate { get { return Get<bool>("CanUpdate"); } }

        public bool UpdateModuleDescription()
        {
            if (!CanUpdate) return false;
            var item = Parent as EngineeringObject;
            string newer = Get<string>("InstalledVersion");
            if (item != null && newer != null && item.Attributes.ContainsKey("FirmwareVersion")) item.Set("FirmwareVersion", newer);
            Set("CanUpdate", false);
            return true;
        }
    }
}

namespace Siemens.Engineering.MC.Drives
{
    public partial class DriveObject : EngineeringObject
    {
        public Security Security { get { return Child<Security>("Security"); } }
    }

    /// <summary>The security functions of a drive object (3rd-generation SINAMICS): UMAC and drive data encryption.</summary>
    public class Security : EngineeringObject
    {
        public DriveUmacConfiguration UmacConfiguration { get { return Child<DriveUmacConfiguration>("UmacConfiguration"); } }
        public DriveDataEncryption DriveDataEncryption { get { return Child<DriveDataEncryption>("DriveDataEncryption"); } }
    }

    public class DriveUmacConfiguration : EngineeringObject
    {
        public bool Activate() { Set("UmacActive", true); return true; }
        public bool Deactivate() { Set("UmacActive", false); return true; }
    }

    /// <summary>Drive data encryption: the first activation keeps the password; a wrong one is refused (false).</summary>
    public class DriveDataEncryption : EngineeringObject
    {
        public bool Activate(SecureString password) { return Switch(password, true); }
        public bool Deactivate(SecureString password) { return Switch(password, false); }

        bool Switch(SecureString password, bool on)
        {
            if (password == null || password.Length == 0 || !StandinSecret.Matches(this, password)) return false;
            if (!StandinSecret.IsKept(this)) StandinSecret.Keep(this, password);
            Set("EncryptionActive", on);
            return true;
        }
    }
}
