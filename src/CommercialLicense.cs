using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Tia.Core
{
    /// <summary>
    /// The commercial licence: <c>tia.lic</c>, a signed list of <c>name=value</c> entries issued by
    /// the vendor for one customer. Its entries (kb.* keys among them) are only handed out once the
    /// vendor's signature verifies.
    /// </summary>
    public static class CommercialLicense
    {
        public const string FileName = "tia.lic";

        // The vendor's RSA verification key (XML form). It is issued with a licensed build and is
        // not part of this source, so no tia.lic verifies here.
        static readonly string VendorKey = null;

        /// <summary>The verified entries of tia.lic; throws <see cref="LicenseException"/> when there is none or it does not verify.</summary>
        public static Dictionary<string, string> Check()
        {
            string file = Find();
            if (file == null)
                throw new LicenseException("license: no " + FileName + " in the working folder or beside tia.exe; ask the vendor for one issued to machine " + MachineId() + ".");
            var entries = new Dictionary<string, string>(StringComparer.Ordinal);
            var signed = new StringBuilder();
            string signature = null;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                if (eq <= 0) throw new LicenseException("license: " + file + " is malformed (a line without name=value).");
                string name = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                // The signature covers every entry line before it, as written.
                if (name == "signature") { signature = value; break; }
                entries[name] = value;
                signed.Append(line).Append('\n');
            }
            if (signature == null) throw new LicenseException("license: " + file + " carries no signature.");
            if (VendorKey == null)
                throw new LicenseException("license: " + file + " cannot be verified: this build carries no vendor verification key.");
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(VendorKey);
                byte[] sig;
                try { sig = Convert.FromBase64String(signature); }
                catch (FormatException) { throw new LicenseException("license: " + file + " has a malformed signature."); }
                if (!rsa.VerifyData(Encoding.UTF8.GetBytes(signed.ToString()), CryptoConfig.MapNameToOID("SHA256"), sig))
                    throw new LicenseException("license: " + file + " does not verify (edited, or issued for another customer).");
            }
            return entries;
        }

        static string Find()
        {
            foreach (string dir in new[] { Directory.GetCurrentDirectory(), AppDomain.CurrentDomain.BaseDirectory })
            {
                string path = Path.Combine(dir, FileName);
                if (File.Exists(path)) return path;
            }
            return null;
        }

        /// <summary>This machine's id: the SMBIOS UUID, or the OS machine GUID where the UUID cannot be read.</summary>
        public static string MachineId()
        {
            return Smbios() ?? MachineGuid() ?? "unknown";
        }

        /// <summary>The machine's other id form, under which older keys were issued (the GUID where the UUID is the id, and back).</summary>
        public static string LegacyMachineId()
        {
            return Smbios() != null ? (MachineGuid() ?? "unknown") : "unknown";
        }

        static string Smbios()
        {
            try
            {
                string uuid = File.ReadAllText("/sys/class/dmi/id/product_uuid").Trim();
                return uuid.Length == 0 ? null : uuid.ToUpperInvariant();
            }
            catch (Exception) { return null; }
        }

        static string MachineGuid()
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                        return key?.GetValue("MachineGuid") as string;
                string id = File.ReadAllText("/etc/machine-id").Trim();
                return id.Length == 0 ? null : id;
            }
            catch (Exception) { return null; }
        }
    }
}
