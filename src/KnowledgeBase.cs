using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Tia.Core
{
    /// <summary>
    /// An encrypted knowledge-base file: a <c>.tkb</c> that only the licensed machine's engine
    /// can open. Confidentiality comes from AES-256; integrity and key sealing from an
    /// Encrypt-then-MAC over the ciphertext, keyed by a per-machine key that rides <c>tia.lic</c>.
    ///
    /// File layout:
    /// <code>
    /// tia-kb1 &lt;header&gt;
    /// &lt;base64( IV[16] · AES-256-CBC( utf8 plain ) · HMAC-SHA256( IV · ciphertext )[32] )&gt;
    /// </code>
    /// The header line rides unencrypted so <c>kb header</c> can name the customer without the key.
    /// </summary>
    public static class KnowledgeBase
    {
        public const string Magic = "tia-kb1";

        /// <summary>A fresh 256-bit key for a kb.* licence entry.</summary>
        public static byte[] NewKey()
        {
            var key = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(key);
            return key;
        }

        /// <summary>
        /// The kb.* entry value for one machine: the key XOR a pad drawn from the machine id, base64'd,
        /// so the customer's bundle carries no key that opens another machine's <c>.tkb</c>. Raw kb.*
        /// keys are gone: a licence whose only recipient keys are raw cannot open anything.
        /// </summary>
        public static string Wrap(byte[] key, string machineId)
        {
            return Convert.ToBase64String(Xor(key, machineId));
        }

        /// <summary>Inverse of <see cref="Wrap"/>: the 32-byte kb.* key an id's wrap value carries.</summary>
        public static byte[] Unwrap(string wrapped, string machineId)
        {
            byte[] raw = null;
            try { raw = Convert.FromBase64String(wrapped); }
            catch (FormatException) { }
            // The length check runs before Xor, which reads exactly 32 bytes.
            if (raw == null || raw.Length != 32)
                throw new LicenseException("license: the knowledge-base key in tia.lic is malformed.");
            return Xor(raw, machineId);
        }

        /// <summary>
        /// Pad-XOR with a key derived from the machine id: the only material common to the wrapper
        /// (the developer) and the opener (the customer's engine). Masking, not secrecy -- tia.lic
        /// sits in the customer's hand whole -- but the extracted key has to be bound to a machine
        /// rather than being one base64 string away.
        /// </summary>
        private static byte[] Xor(byte[] data, string machineId)
        {
            byte[] pad;
            using (var sha = SHA256.Create())
                pad = sha.ComputeHash(Encoding.UTF8.GetBytes(
                    "tia-cli-kb:" + machineId.ToUpperInvariant()));
            var outBytes = new byte[32];
            // Data must be at least 32 bytes; a shorter array throws here. Wrap does not check
            // this itself, so callers should pass a key from NewKey.
            for (int i = 0; i < 32; i++) outBytes[i] = (byte)(data[i] ^ pad[i]);
            return outBytes;
        }

        /// <summary>Encrypt and seal. <paramref name="header"/> is the cleartext first line.</summary>
        public static string Seal(byte[] key, string plain, string header)
        {
            using (var aes = Aes.Create())
            {
                // SubKey returns 32 bytes whatever the length of key, so the cipher is always
                // AES-256.
                aes.Key = SubKey(key, "enc");
                // A fresh IV per seal means sealing the same text twice gives different files.
                aes.GenerateIV();
                byte[] cipher;
                using (var enc = aes.CreateEncryptor())
                {
                    var bytes = Encoding.UTF8.GetBytes(plain);
                    cipher = enc.TransformFinalBlock(bytes, 0, bytes.Length);
                }
                // For example, 100 bytes of UTF-8 pad to 112 bytes of ciphertext, so the payload
                // is 16 + 112 + 32 = 160 bytes and its base64 is 216 characters.
                var payload = new byte[16 + cipher.Length + 32];
                Buffer.BlockCopy(aes.IV, 0, payload, 0, 16);
                Buffer.BlockCopy(cipher, 0, payload, 16, cipher.Length);
                // The tag covers the IV and ciphertext only, not the header line.
                Buffer.BlockCopy(Mac(key, payload, 16 + cipher.Length), 0, payload, 16 + cipher.Length, 32);
                // Line breaks in the header become spaces because Open takes everything after the
                // first '\n' as base64.
                return Magic + " " + header.Replace("\r", " ").Replace("\n", " ") + "\n"
                     + Convert.ToBase64String(payload) + "\n";
            }
        }

        /// <summary>True for text that looks like a sealed kb file.</summary>
        public static bool IsSealed(string text)
        {
            return text != null && text.StartsWith(Magic + " ", StringComparison.Ordinal);
        }

        /// <summary>
        /// Verify and decrypt a sealed file. A wrong key and in-transit tampering are reported alike:
        /// no distinction an attacker could be given.
        /// </summary>
        public static string Open(byte[] key, string sealedText)
        {
            byte[] payload = null;
            int nl = sealedText == null ? -1 : sealedText.IndexOf('\n');
            if (IsSealed(sealedText) && nl > 0)
            {
                try { payload = Convert.FromBase64String(sealedText.Substring(nl + 1).Trim()); }
                catch (FormatException) { }
            }
            // 64 bytes is the least a sealed payload can hold: a 16-byte IV, one AES block (PKCS7
            // padding makes even empty text encrypt to 16 bytes) and the 32-byte tag.
            if (payload == null || payload.Length < 16 + 16 + 32)
                throw new LicenseException("license: the knowledge-base file is malformed.");

            int cipherEnd = payload.Length - 32;
            // The tag is checked before any decryption, so a wrong key or an edited payload fails
            // here and never reaches CBC padding removal or UTF-8 decoding.
            byte[] expected = Mac(key, payload, cipherEnd);
            int diff = 0;
            // Every byte is folded into diff with no early exit, so the comparison takes the same
            // time wherever the first mismatching byte sits.
            for (int i = 0; i < 32; i++) diff |= expected[i] ^ payload[cipherEnd + i];
            if (diff != 0)
                throw new LicenseException(
                    "license: the knowledge-base file fails its integrity check (edited, or sealed for another customer or machine).");

            using (var aes = Aes.Create())
            {
                aes.Key = SubKey(key, "enc");
                var iv = new byte[16];
                Buffer.BlockCopy(payload, 0, iv, 0, 16);
                aes.IV = iv;
                using (var dec = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(dec.TransformFinalBlock(payload, 16, cipherEnd - 16));
            }
        }

        /// <summary>
        /// Decrypt a sealed file using THIS machine's key. <paramref name="path"/> must exist and be
        /// sealed (<see cref="IsSealed"/>): plain files are read directly, not passed here.
        /// </summary>
        public static string Read(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("kb: no such file: " + path);
            string text = File.ReadAllText(path);
            if (!IsSealed(text))
                throw new ArgumentException("kb: " + path + " is not a sealed knowledge-base file; read it directly.");
            var entries = CommercialLicense.Check();
            string wrapped;
            string mid = CommercialLicense.MachineId();
            // The lookup order is the current machine id, then the legacy id, then kb.any.
            if (!entries.TryGetValue("kb." + mid, out wrapped))
            {
                // A key issued as kb.{legacy-id} is found under the machine's OTHER id form
                // (SMBIOS UUID <-> MachineGuid fallback): one kb.* value can live under both.
                string other = CommercialLicense.LegacyMachineId();
                // Unwrap with the id the entry is filed under, because the pad comes from that id.
                if (entries.TryGetValue("kb." + other, out wrapped))
                    return Open(Unwrap(wrapped, other), text);
                if (entries.TryGetValue("kb.any", out wrapped)) // pass-through of a vendor ANY key
                    return Open(Unwrap(wrapped, "any"), text);
                throw new LicenseException(
                    "license: tia.lic carries no knowledge-base key for machine " + mid
                    + "; ask the vendor to reissue it.");
            }
            return Open(Unwrap(wrapped, mid), text);
        }

        /// <summary>A labelled sub-key, so encryption and authentication never share raw key material.</summary>
        private static byte[] SubKey(byte[] key, string label)
        {
            using (var h = new HMACSHA256(key))
                return h.ComputeHash(Encoding.ASCII.GetBytes(label));
        }

        private static byte[] Mac(byte[] key, byte[] data, int count)
        {
            using (var h = new HMACSHA256(SubKey(key, "mac")))
                return h.ComputeHash(data, 0, count);
        }
    }
}
