/*
 * Reads and changes a PLC project's security configuration through the engineering API: the CPU's
 * local certificates and certificate management, global and CPU syslog servers, the three kinds of
 * password policy, and drive access control or data encryption. Every public method returns nested
 * dictionaries of plain values for the caller to serialize. Listing methods wrap risky reads in
 * Try, so one failing property turns into a "Type: message" string instead of aborting the whole
 * listing. Writing methods validate their arguments first, then build a result showing current and
 * requested values, and change the project only when apply is true; otherwise they return that
 * result as a dry-run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using Siemens.Engineering;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.MC.Drives;
using Siemens.Engineering.Security;
using Siemens.Engineering.SW;
using Siemens.Engineering.Umac;

namespace Tia.Core
{
    /// <summary>
    /// Security settings of a PLC and its project: the PLC's own certificates and certificate
    /// creation, the syslog servers, the password policies, and drive UMAC and data encryption.
    /// </summary>
    public static class SecuritySettings
    {
        /// <summary>
        /// Names accepted by the UMAC Read/Write pair, shown in the error from Unknown; keep it in
        /// step with the branches there.
        /// </summary>
        private const string UmacNames = "MinimumLength, MinimumNumericCharacterLength, MinimumSpecialCharacterLength, IncludesLowerCaseAndUpperCaseCharacters, " + "EnablePasswordAging, PasswordValidity, PasswordValidityPrewarningTime, MinimumUserPasswordsBlockedForReuse";
        /// <summary>
        /// Names accepted by the legacy Read/Write pair, used the same way for error text.
        /// </summary>
        private const string LegacyNames = "PasswordPolicyEnabled, MinimumLength, MinimumNumericCharacterLength, MinimumSpecialCharacterLength, " + "IncludesLowerCaseAndUpperCaseCharacters";

        /// <summary>
        /// The PLC's local certificates and its certificate management configuration.
        /// </summary>
        public static object ListCertificates(TiaSession session, PlcSoftware plc)
        {
            // Every branch adds "supported", "count", "certificates" and "management", so callers
            // can read these keys whatever the CPU offers.
            var r = new Dictionary<string, object> { { "plc", plc.Name } };
            // A null manager means the CPU offers no certificate service at all, which is
            // different from a manager that has no local store.
            LocalCertificateManager manager = Webserver.Service<LocalCertificateManager>(session.DeviceItemOf(plc));
            if (manager == null)
            {
                r["supported"] = false;
                r["reason"] = "This CPU does not expose LocalCertificateManager: no local certificate store.";
                r["count"] = 0;
                r["certificates"] = new List<object>();
            }
            else
            {
                var certificates = new List<object>();
                LocalCertificateStore store = manager.LocalCertificateStore;
                // Without a local store the result still says supported, with zero certificates
                // and a reason pointing at the globalStore flag set below.
                if (store == null) r["reason"] = "This CPU has no LocalCertificateStore: the certificates live in the global store of the project (globalStore: true).";
                else foreach (Certificate certificate in store.Certificates) certificates.Add(CertificateRow(certificate));
                r["supported"] = true;
                // Read through Try so a property the CPU rejects becomes an error string rather
                // than throwing out of the listing.
                r["globalStore"] = Try(() => manager.EnableGlobalCertificatesStore);
                r["count"] = certificates.Count;
                r["certificates"] = certificates;
            }
            // Management can throw while looking up its service, so Try keeps the certificate part
            // of the result usable.
            r["management"] = Try(() => Management(session, plc));
            return r;
        }

        private static Dictionary<string, object> CertificateRow(Certificate cert)
        {
            // Each field is read separately through Try, so one unreadable property leaves the
            // other three intact; dates use the sortable "s" format, e.g. 2030-01-01T00:00:00.
            return new Dictionary<string, object> {
                { "id", Try(() => cert.Id) }, { "subjectCommonName", Try(() => cert.SubjectCommonName) },
                { "validUntil", Try(() => cert.ValidUntil.ToString("s")) }, { "hasPrivateKey", Try(() => cert.HasPrivateKey) } };
        }

        /// <summary>
        /// Creates a certificate from the usage's template, amended by whatever is given.
        /// Dry-run reads the template as well.
        /// </summary>
        public static object NewCertificate(TiaSession session, PlcSoftware plc, string usage, string commonName, List<string> alternativeNames, string validFrom, string validUntil, string signature, bool apply)
        {
            // All options are parsed before the project is touched, so a bad value fails before
            // any lookup; usage defaults to Tls when not given.
            CertificateUsage certificateUsage = ParseEnum<CertificateUsage>("--usage", usage ?? "Tls");
            SignatureAlgorithm? signatureAlgorithm = signature == null ? (SignatureAlgorithm?)null : ParseEnum<SignatureAlgorithm>("--signature", signature);
            // A null date means "keep the template's value"; ParseDate only throws on a value it
            // cannot read.
            DateTime? from = ParseDate("--valid-from", validFrom), until = ParseDate("--valid-until", validUntil);
            var names = new List<KeyValuePair<SubjectAlternativeNameType, string>>();
            foreach (string san in alternativeNames)
            {
                int colon = san.IndexOf(':');
                if (colon < 1) throw new ArgumentException("invalid --san '" + san + "'. Form: TYPE:VALUE, TYPE = Dns, IP, Uri, Email.");
                names.Add(new KeyValuePair<SubjectAlternativeNameType, string>(ParseEnum<SubjectAlternativeNameType>("--san", san.Substring(0, colon)), san.Substring(colon + 1)));
            }

            LocalCertificateManager manager = Webserver.Service<LocalCertificateManager>(session.DeviceItemOf(plc));
            // Unlike ListCertificates, a missing manager or store is an error here because a
            // certificate can only be created in a local store.
            if (manager == null) throw new NotSupportedException("This CPU does not expose LocalCertificateManager: no local certificate store.");
            LocalCertificateStore store = manager.LocalCertificateStore;
            if (store == null) throw new NotSupportedException("This CPU has no LocalCertificateStore: its certificates live in the global store of the project (globalStore: true), which the API cannot create into.");
            CertificateTemplate template;
            // The template request can fail when the CPU has no password for confidential
            // configuration data; the catch checks for that case to give a usable message.
            try { template = store.GetCertificateTemplate(certificateUsage); }
            catch (Exception)
            {
                PlcMasterSecretConfigurator secret = Webserver.Service<PlcMasterSecretConfigurator>(session.DeviceItemOf(plc));
                // The configuration is compared by its enum name, so only the WithoutPassword
                // value gets the specific message.
                if (secret != null && secret.MasterSecretConfiguration.ToString() == "WithoutPassword")
                    throw new InvalidOperationException("The CPU refused a certificate template: its password for confidential PLC configuration data is not set (MasterSecretConfiguration: WithoutPassword). Set it first: set-plc-access --secret on --password-env VAR --apply.");
                // Any other failure is rethrown unchanged, with its original stack trace.
                throw;
            }

            var existing = new List<object>();
            // Existing alternative names are shown as TYPE:VALUE, the same form the --san option
            // takes, so template and requested values can be compared side by side.
            foreach (SubjectAlternativeName san in template.SubjectAlternativeNames) existing.Add(san.Type.ToString() + ":" + san.Value);
            var result = new Dictionary<string, object> {
                { "plc", plc.Name }, { "usage", certificateUsage.ToString() },
                { "template", new Dictionary<string, object> { { "subjectCommonName", Try(() => template.SubjectCommonName) },
                    { "signature", Try(() => template.Signature.ToString()) }, { "validFrom", Try(() => template.ValidFrom.ToString("s")) },
                    { "validUntil", Try(() => template.ValidUntil.ToString("s")) }, { "subjectAlternativeNames", existing } } },
                { "set", new Dictionary<string, object> { { "subjectCommonName", commonName }, { "signature", signatureAlgorithm == null ? null : signatureAlgorithm.ToString() },
                    { "validFrom", from == null ? null : from.Value.ToString("s") }, { "validUntil", until == null ? null : until.Value.ToString("s") },
                    { "subjectAlternativeNames", names.ConvertAll(n => (object)(n.Key.ToString() + ":" + n.Value)) } } },
                { "applied", apply }
            };
            // The dry-run returns before any setter runs, so the template is read but never
            // modified.
            if (!apply) { result["note"] = "dry-run: --apply creates the certificate from the template plus 'set'."; return result; }

            // Only options that were given overwrite the template; everything else keeps the value
            // the CPU proposed for this usage.
            if (commonName != null) template.SubjectCommonName = commonName;
            if (signatureAlgorithm != null) template.Signature = signatureAlgorithm.Value;
            if (from != null) template.ValidFrom = from.Value;
            if (until != null) template.ValidUntil = until.Value;
            // Requested alternative names are added to those already in the template, not put in
            // their place.
            foreach (KeyValuePair<SubjectAlternativeNameType, string> san in names) template.SubjectAlternativeNames.Create(san.Key, san.Value);
            // The certificate is created from the amended template; the new row and the store's
            // count afterwards are reported back.
            result["certificate"] = CertificateRow(store.Certificates.Create(template));
            result["count"] = store.Certificates.Count;
            return result;
        }
        /// <summary>
        /// A drive's UMAC configuration or data encryption, switched on or off.
        /// The encryption password comes through the environment — never a command line.
        /// </summary>
        public static object SetDriveSecurity(TiaSession session, string deviceName, string itemName, int? driveObjectNumber, string umac, string dde, string passwordEnv, bool apply)
        {
            // The comparison is true when both options are null or both are given, so exactly one
            // of umac or dde must be present.
            if ((umac == null) == (dde == null)) throw new ArgumentException("set-drive-security takes --umac on|off or --dde on|off, exactly one.");
            // Case-insensitive: "ON" and "Off" are accepted and reported as "on" and "off".
            string target = (umac ?? dde).ToLowerInvariant();
            if (target != "on" && target != "off") throw new ArgumentException("invalid value '" + (umac ?? dde) + "': on or off.");

            string password = null, source = null;
            if (dde != null)
            {
                // The password is resolved by the name of an environment variable; "source" tells
                // where it came from and is reported in place of the secret.
                password = Online.AnswerLog.ResolveSecret(null, passwordEnv, out source);
                if (password == null) throw new ArgumentException("--dde needs the encryption password: --password-env VAR (the name of an environment variable, never the value).");
            }
            else if (passwordEnv != null) throw new ArgumentException("--password-env belongs to --dde: UMAC takes no password.");

            Siemens.Engineering.HW.Device device = Hardware.FindDevice(session, deviceName);
            // Select can return several drive objects for the device; the loop below takes the
            // first that exposes the function asked for.
            List<KeyValuePair<string, DriveObject>> found = DriveFunctions.Select(device, itemName, driveObjectNumber);
            if (found.Count == 0) throw new InvalidOperationException(DriveFunctions.NoMatchNote(device, itemName, driveObjectNumber));

            string item = null;
            DriveObject driveObject = null;
            Security security = null;
            IEngineeringObject controllable = null;
            foreach (KeyValuePair<string, DriveObject> candidate in found)
            {
                Security s = candidate.Value.Security;
                // Chooses the UMAC configuration or the data encryption object according to the
                // option; a drive object without Security counts as not having either.
                controllable = s == null ? null : (dde == null ? (IEngineeringObject)s.UmacConfiguration : s.DriveDataEncryption);
                if (controllable != null) { item = candidate.Key; driveObject = candidate.Value; security = s; break; }
            }
            // controllable is reassigned on each pass, so after the loop it is null unless the
            // break was reached.
            if (controllable == null) throw new NotSupportedException("'" + device.Name + "' exposes no " + (dde != null ? "DriveDataEncryption" : "UmacConfiguration") + ": drive UMAC and data encryption exist only on 3rd-generation SINAMICS (S200, G220).");

            var result = new Dictionary<string, object> {
                { "device", device.Name }, { "item", item }, { "driveObject", DriveFunctions.Try<object>(() => DriveFunctions.Number(driveObject)) },
                { "function", dde != null ? "dde" : "umac" }, { "to", target }, { "attributes", Safety.Attributes(controllable) }, { "applied", apply } };
            if (source != null) result["password"] = source;
            if (!apply) { result["note"] = "dry-run: --apply calls " + (target == "on" ? "Activate" : "Deactivate") + "."; return result; }

            bool accepted;
            // The password is wrapped in a SecureString only for the call and disposed when the
            // using statement ends.
            if (dde != null) using (SecureString secure = Webserver.Secure(password)) accepted = target == "on" ? security.DriveDataEncryption.Activate(secure) : security.DriveDataEncryption.Deactivate(secure);
            else accepted = target == "on" ? security.UmacConfiguration.Activate() : security.UmacConfiguration.Deactivate();
            // The boolean returned by Activate or Deactivate is reported as is, next to the
            // attributes re-read after the call.
            result["accepted"] = accepted;
            result["attributesAfter"] = Safety.Attributes(controllable);
            return result;
        }

        private static T ParseEnum<T>(string option, string value) where T : struct
        {
            T parsed;
            // Matching ignores case. Enum.TryParse also accepts numeric strings, so IsDefined
            // rejects numbers with no named value, e.g. "99". A value named None is rejected as
            // well, as if it did not exist.
            if (!Enum.TryParse(value, true, out parsed) || !Enum.IsDefined(typeof(T), parsed) || parsed.ToString() == "None")
                throw new ArgumentException("invalid " + option + " '" + value + "'. Values: " + string.Join(", ", Array.FindAll(Enum.GetNames(typeof(T)), n => n != "None")) + ".");
            return parsed;
        }
        private static DateTime? ParseDate(string option, string value)
        {
            // Null is passed through so the caller can tell "not given" from a parsed date.
            if (value == null) return null;
            DateTime parsed;
            // Parsed with the invariant culture; a value without a time zone is taken as local
            // time, e.g. "2030-01-01" becomes local midnight.
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsed))
                throw new ArgumentException("invalid " + option + " '" + value + "': use yyyy-mm-dd.");
            return parsed;
        }

        /// <summary>
        /// The project's global syslog servers and the CPU's own system logging configuration.
        /// </summary>
        public static object ListSyslog(TiaSession session, PlcSoftware plc)
        {
            // The project and CPU parts are read independently; each reports its own "supported"
            // flag.
            return new Dictionary<string, object> {
                { "plc", plc.Name },
                { "project", ProjectSyslog(session) },
                { "cpu", CpuSyslog(session, plc) }
            };
        }

        /// <summary>
        /// The password policy to write: "plus" (S7-1200/1500), "legacy" (S7-300/400, ET 200S,
        /// WinAC) or "umac" (the password policy of the project user). Required only when writing.
        /// </summary>
        public static string PolicyKind(string kind, bool required)
        {
            // Reading needs no kind, so null is allowed unless the caller is about to write.
            if (kind == null && !required) return null;
            // Trimmed and lower-cased, so " Plus " is accepted as "plus"; a null kind becomes
            // empty and falls into the error below.
            string wanted = (kind ?? string.Empty).Trim().ToLowerInvariant();
            if (wanted != "plus" && wanted != "legacy" && wanted != "umac")
                throw new InvalidOperationException((kind == null ? "--kind is required to write" : "--kind '" + kind + "' is not a password policy") + ": plus (S7-1200/1500) | legacy (S7-300/400, ET 200S, WinAC) | umac (the password of the project user).");
            return wanted;
        }

        public static object PasswordPolicy(TiaSession session, string kind, List<string> sets, bool apply)
        {
            // A kind is required only when there is at least one --set to write.
            kind = PolicyKind(kind, sets != null && sets.Count > 0);
            ProjectBase project = session.Project;
            if (project == null) throw new InvalidOperationException("No project open — password-policy belongs to the project.");
            PlcPasswordPolicyService plus = project.GetService<PlcPasswordPolicyService>();
            LegacyPlcPasswordPolicyService legacy = project.GetService<LegacyPlcPasswordPolicyService>();
            PasswordPolicyConfigurator umac = project.GetService<PasswordPolicyConfigurator>();
            // All three policies are listed every time, whichever kind is chosen, each with its
            // own supported flag.
            var result = new Dictionary<string, object> { { "plus", PlusRow(plus) }, { "legacy", LegacyRow(legacy) }, { "umac", UmacRow(umac) } };
            if (sets == null || sets.Count == 0) return result;
            // Only the chosen kind's service must exist; the others may be missing.
            if (kind == "plus" && plus == null) throw new InvalidOperationException("This project does not expose PlcPasswordPolicyService.");
            if (kind == "legacy" && legacy == null) throw new InvalidOperationException("This project does not expose LegacyPlcPasswordPolicyService.");
            if (kind == "umac" && umac == null) throw new InvalidOperationException("This project does not expose PasswordPolicyConfigurator.");
            var changes = new List<object>();
            foreach (string set in sets)
            {
                // The pair is split at its first "=", so "MinimumLength=8" gives name
                // MinimumLength and value "8"; "=8" or a pair without "=" is rejected.
                int equals = (set ?? string.Empty).IndexOf('=');
                if (equals <= 0) throw new InvalidOperationException("--set expects NAME=VALUE, got: '" + set + "'.");
                string name = set.Substring(0, equals).Trim(), value = set.Substring(equals + 1).Trim();
                // The "from" value is read before this pair's write; reading an unknown name
                // throws, so even a dry-run rejects bad names.
                var change = new Dictionary<string, object> { { "setting", name }, { "from", ReadOf(kind, plus, legacy, umac, name) }, { "to", value } };
                // Values are parsed only inside Write, so a dry-run checks names but not values.
                // Writes happen one pair at a time: when a later pair throws, earlier pairs in the
                // list have already been written.
                if (apply) { if (kind == "plus") Write(plus, name, value); else if (kind == "legacy") Write(legacy, name, value); else Write(umac, name, value); }
                changes.Add(change);
            }
            result["kind"] = kind; result["changes"] = changes; result["applied"] = apply;
            // After writing, the chosen policy's row is read again so the result shows the state
            // the service now reports.
            if (apply) result[kind] = kind == "plus" ? PlusRow(plus) : (kind == "legacy" ? LegacyRow(legacy) : UmacRow(umac));
            return result;
        }

        /// <summary>
        /// One reading that must not take the whole listing down — a failure is reported
        /// as its exception type and message.
        /// </summary>
        private static object Try(Func<object> read)
        {
            // Any exception becomes "TypeName: message", so callers get either the value or a
            // string describing the failure.
            try { return read(); } catch (Exception ex) { return ex.GetType().Name + ": " + ex.Message; }
        }

        /// <summary>
        /// The CertificateManagementConfiguration service and the services it supplies
        /// certificates to. Absent on PLCs below V3.0.
        /// </summary>
        private static object Management(TiaSession session, PlcSoftware plc)
        {
            CertificateManagementConfiguration cfg = Webserver.Service<CertificateManagementConfiguration>(session.DeviceItemOf(plc));
            // Missing service returns a short row with only "supported" and "reason".
            if (cfg == null) return new Dictionary<string, object> {
                { "supported", false },
                { "reason", "No CertificateManagementConfiguration: dynamic certificate management needs a PLC of version V3.0 or later." } };
            var row = new Dictionary<string, object> {
                { "supported", true }, { "usage", Try(() => Convert.ToString(cfg.Usage)) },
                { "expirationEvent", Try(() => cfg.CertificateExpirationEventActivated) },
                { "remainingLifetime", Try(() => cfg.RemainingCertificateLifetime) } };
            var services = new List<object>();
            // Listing the supported services is guarded as one block: a failure keeps the services
            // read so far and adds servicesError.
            try
            {
                // ApplicationUri and Guid are read by name through OpennessCompatibility; a null
                // Guid stays null because of the ?. operator.
                foreach (Siemens.Engineering.HW.CertificateSupportedService service in cfg.CertificateSupportedServices) services.Add(new Dictionary<string, object> {
                    { "id", service.Id }, { "serviceType", Convert.ToString(service.ServiceType) },
                    { "serviceGroupName", service.ServiceGroupName },
                    { "applicationUri", OpennessCompatibility.Read(service, "ApplicationUri") },
                    { "guid", OpennessCompatibility.Read(service, "Guid")?.ToString() } });
            }
            catch (Exception ex) { row["servicesError"] = ex.GetType().Name + ": " + ex.Message; }
            // The count is that of the services actually collected, which is less than the full
            // set if the loop failed part way.
            row["serviceCount"] = services.Count;
            row["services"] = services;
            return row;
        }

        private static object ProjectSyslog(TiaSession session)
        {
            // With no open project the provider is treated as missing, giving the same unsupported
            // row.
            SyslogServerProvider provider = session.Project == null ? null : session.Project.GetService<SyslogServerProvider>();
            // The unsupported row keeps "count" and "servers" so callers can read them without
            // checking "supported".
            if (provider == null) return new Dictionary<string, object> {
                { "supported", false }, { "reason", "This project does not expose SyslogServerProvider (global syslog servers)." },
                { "count", 0 }, { "servers", new List<object>() } };
            var servers = new List<object>();
            foreach (SyslogServer server in provider.Servers) servers.Add(new Dictionary<string, object> {
                { "name", server.Name }, { "address", server.Address }, { "port", server.Port },
                { "tls", server.Tls }, { "comment", server.Comment } });
            return new Dictionary<string, object> { { "supported", true }, { "count", servers.Count }, { "servers", servers } };
        }

        private static object CpuSyslog(TiaSession session, PlcSoftware plc)
        {
            SysLogConfigurationManager manager = Webserver.Service<SysLogConfigurationManager>(session.DeviceItemOf(plc));
            if (manager == null) return new Dictionary<string, object> {
                { "supported", false }, { "reason", "This CPU does not expose SysLogConfigurationManager: system logging needs S7-1500 firmware V3.1 or higher." },
                { "count", 0 }, { "servers", new List<object>() } };
            var servers = new List<object>();
            // Only address and port are reported per CPU server; the enable flag and transport
            // protocol apply to the manager as a whole.
            foreach (SysLogServerConfiguration server in manager.SysLogServerConfiguration)
                servers.Add(new Dictionary<string, object> { { "address", server.SysLogServerAddress }, { "port", server.SysLogServerPort } });
            return new Dictionary<string, object> {
                { "supported", true }, { "enabled", manager.EnableSystemLogging }, { "transportProtocol", Convert.ToString(manager.TransportProtocol) },
                { "count", servers.Count }, { "servers", servers } };
        }

        private static object PlusRow(PlcPasswordPolicyService service)
        {
            if (service == null) return new Dictionary<string, object> { { "supported", false }, { "reason", "This project does not expose PlcPasswordPolicyService (S7-1200/1500)." } };
            // This policy exposes only the enable flag, matching the single name its Read and
            // Write accept.
            return new Dictionary<string, object> { { "supported", true }, { "PasswordPolicyEnabled", service.PasswordPolicyEnabled } };
        }

        private static object LegacyRow(LegacyPlcPasswordPolicyService service)
        {
            if (service == null) return new Dictionary<string, object> { { "supported", false }, { "reason", "This project does not expose LegacyPlcPasswordPolicyService (S7-300/400, ET 200S, WinAC)." } };
            return new Dictionary<string, object> { { "supported", true }, { "PasswordPolicyEnabled", service.PasswordPolicyEnabled },
                { "MinimumLength", service.MinimumLength }, { "MinimumNumericCharacterLength", service.MinimumNumericCharacterLength },
                { "MinimumSpecialCharacterLength", service.MinimumSpecialCharacterLength }, { "IncludesLowerCaseAndUpperCaseCharacters", service.IncludesLowerCaseAndUpperCaseCharacters } };
        }

        private static object UmacRow(PasswordPolicyConfigurator service)
        {
            if (service == null) return new Dictionary<string, object> { { "supported", false }, { "reason", "This project does not expose PasswordPolicyConfigurator (UMAC project user)." } };
            return new Dictionary<string, object> {
                { "supported", true }, { "MinimumLength", service.MinimumLength },
                { "MinimumNumericCharacterLength", service.MinimumNumericCharacterLength },
                { "MinimumSpecialCharacterLength", service.MinimumSpecialCharacterLength },
                { "IncludesLowerCaseAndUpperCaseCharacters", service.IncludesLowerCaseAndUpperCaseCharacters },
                { "EnablePasswordAging", service.EnablePasswordAging },
                { "PasswordValidity", service.PasswordValidity },
                { "PasswordValidityPrewarningTime", service.PasswordValidityPrewarningTime },
                { "MinimumUserPasswordsBlockedForReuse", service.MinimumUserPasswordsBlockedForReuse } };
        }

        private static object ReadOf(string kind, PlcPasswordPolicyService plus, LegacyPlcPasswordPolicyService legacy, PasswordPolicyConfigurator umac, string name)
        { return kind == "plus" ? Read(plus, name) : (kind == "legacy" ? Read(legacy, name) : Read(umac, name)); }

        private static object Read(PasswordPolicyConfigurator service, string name)
        {
            // Names match ignoring case through Same; the first match returns, and an unknown name
            // throws the error listing UmacNames.
            if (Same(name, "MinimumLength")) return service.MinimumLength;
            if (Same(name, "MinimumNumericCharacterLength")) return service.MinimumNumericCharacterLength;
            if (Same(name, "MinimumSpecialCharacterLength")) return service.MinimumSpecialCharacterLength;
            if (Same(name, "IncludesLowerCaseAndUpperCaseCharacters")) return service.IncludesLowerCaseAndUpperCaseCharacters;
            if (Same(name, "EnablePasswordAging")) return service.EnablePasswordAging;
            if (Same(name, "PasswordValidity")) return service.PasswordValidity;
            if (Same(name, "PasswordValidityPrewarningTime")) return service.PasswordValidityPrewarningTime;
            if (Same(name, "MinimumUserPasswordsBlockedForReuse")) return service.MinimumUserPasswordsBlockedForReuse;
            throw Unknown(name, UmacNames);
        }
        private static void Write(PasswordPolicyConfigurator service, string name, string value)
        {
            // Counts and times are parsed by Number into a short, truth values by Flag; each
            // branch returns right after its setter.
            if (Same(name, "MinimumLength")) { service.MinimumLength = Number(name, value); return; }
            if (Same(name, "MinimumNumericCharacterLength")) { service.MinimumNumericCharacterLength = Number(name, value); return; }
            if (Same(name, "MinimumSpecialCharacterLength")) { service.MinimumSpecialCharacterLength = Number(name, value); return; }
            if (Same(name, "IncludesLowerCaseAndUpperCaseCharacters")) { service.IncludesLowerCaseAndUpperCaseCharacters = Flag(name, value); return; }
            if (Same(name, "EnablePasswordAging")) { service.EnablePasswordAging = Flag(name, value); return; }
            if (Same(name, "PasswordValidity")) { service.PasswordValidity = Number(name, value); return; }
            if (Same(name, "PasswordValidityPrewarningTime")) { service.PasswordValidityPrewarningTime = Number(name, value); return; }
            if (Same(name, "MinimumUserPasswordsBlockedForReuse")) { service.MinimumUserPasswordsBlockedForReuse = Number(name, value); return; }
            throw Unknown(name, UmacNames);
        }

        private static object Read(PlcPasswordPolicyService service, string name)
        { if (Same(name, "PasswordPolicyEnabled")) return service.PasswordPolicyEnabled; throw Unknown(name, "PasswordPolicyEnabled"); }
        private static object Read(LegacyPlcPasswordPolicyService service, string name)
        {
            if (Same(name, "PasswordPolicyEnabled")) return service.PasswordPolicyEnabled;
            if (Same(name, "MinimumLength")) return service.MinimumLength;
            if (Same(name, "MinimumNumericCharacterLength")) return service.MinimumNumericCharacterLength;
            if (Same(name, "MinimumSpecialCharacterLength")) return service.MinimumSpecialCharacterLength;
            if (Same(name, "IncludesLowerCaseAndUpperCaseCharacters")) return service.IncludesLowerCaseAndUpperCaseCharacters;
            throw Unknown(name, LegacyNames);
        }

        /// <summary>
        /// Same single name as its Read counterpart, written as a boolean.
        /// </summary>
        private static void Write(PlcPasswordPolicyService service, string name, string value)
        {
            if (Same(name, "PasswordPolicyEnabled")) { service.PasswordPolicyEnabled = Flag(name, value); return; }
            throw Unknown(name, "PasswordPolicyEnabled");
        }
        private static void Write(LegacyPlcPasswordPolicyService service, string name, string value)
        {
            if (Same(name, "PasswordPolicyEnabled")) { service.PasswordPolicyEnabled = Flag(name, value); return; }
            if (Same(name, "MinimumLength")) { service.MinimumLength = Number(name, value); return; }
            if (Same(name, "MinimumNumericCharacterLength")) { service.MinimumNumericCharacterLength = Number(name, value); return; }
            if (Same(name, "MinimumSpecialCharacterLength")) { service.MinimumSpecialCharacterLength = Number(name, value); return; }
            if (Same(name, "IncludesLowerCaseAndUpperCaseCharacters")) { service.IncludesLowerCaseAndUpperCaseCharacters = Flag(name, value); return; }
            throw Unknown(name, LegacyNames);
        }

        /// <summary>
        /// Ordinal comparison ignoring case, so "minimumlength" matches MinimumLength.
        /// </summary>
        private static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        private static bool Flag(string name, string value)
        {
            // Accepts true or false in any case, or 1 or 0; anything else, e.g. "yes", throws.
            if (Same(value, "true") || value == "1") return true;
            if (Same(value, "false") || value == "0") return false;
            throw new InvalidOperationException(name + " is a boolean: true | false.");
        }
        private static short Number(string name, string value)
        {
            short number;
            // Parsed with the current culture's integer rules into the short range −32768 to
            // 32767, so "40000" or "8.5" is rejected.
            if (!short.TryParse(value, out number)) throw new InvalidOperationException(name + " is numeric, got '" + value + "'.");
            return number;
        }
        private static InvalidOperationException Unknown(string name, string known)
        { return new InvalidOperationException("Setting '" + name + "' does not exist in this policy. Known ones: " + known + "."); }
    }
}
