using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Siemens.Engineering;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Newtonsoft.Json;

namespace Tia.Core
{
    /// <summary>Block know-how protection.
    ///
    /// <c>PlcBlock.IsKnowHowProtected</c> reports the state; protection is switched through the
    /// block's <c>PlcBlockProtectionProvider</c>. The write protection state is read from the
    /// block's <c>PlcBlockWriteProtectionProvider</c>.</summary>
    public static class Protection
    {
        /// <summary>Lists the blocks whose name contains <c>like</c> with their protection state.</summary>
        public static object List(PlcSoftware plc, string like)
        {
            List<object> rows = new List<object>();
            Collect(plc.BlockGroup, "", like, rows);
            return new Dictionary<string, object>
            {
                { "plc", plc.Name },
                { "count", rows.Count },
                { "blocks", rows },
            };
        }

        /// <summary>Applies know-how protection with <c>Protect(SecureString)</c>. Without <c>apply</c>
        /// only the current state is reported. The password never appears in the result.</summary>
        public static object Protect(PlcSoftware plc, string name, string password, bool apply)
        {
            PlcBlock block = Find(plc, name);
            // Protecting an already protected block is refused, so changing a password takes an
            // unprotect first.
            if (block.IsKnowHowProtected)
                throw new InvalidOperationException("Block '" + block.Name + "' already has know-how protection — use unprotect-block before changing the password.");

            // The dry-run record carries applied=false and the state before any change.
            Dictionary<string, object> record = Row(block, "", apply);
            record["action"] = "protect";
            if (!apply) return record;

            // Secure runs before Provider, so an empty password fails before the block's provider
            // is checked. A dry run never checks the password.
            using (SecureString secret = Secure(password))
                Provider(block).Protect(secret);
            // The state is read again after the call, so the record shows what the block reports
            // and not what was requested.
            record["knowHowProtected"] = block.IsKnowHowProtected;
            return record;
        }

        /// <summary>Resolves a PlcBlock by name through Ops.FindBlock.</summary>
        private static PlcBlock Find(PlcSoftware plc, string name)
        {
            PlcBlock block = Ops.FindBlock(plc, name);
            if (block == null)
                throw new InvalidOperationException("Block '" + name + "' does not exist in the PLC '" + plc.Name + "' — list-protection --like shows the names.");
            return block;
        }

        /// <summary>Removes know-how protection with <c>Unprotect(SecureString)</c>. Without <c>apply</c>
        /// only the current state is reported. The password never appears in the result.</summary>
        public static object Unprotect(PlcSoftware plc, string name, string password, bool apply)
        {
            PlcBlock block = Find(plc, name);
            if (!block.IsKnowHowProtected)
                throw new InvalidOperationException("Block '" + block.Name + "' has no know-how protection.");

            Dictionary<string, object> record = Row(block, "", apply);
            record["action"] = "unprotect";
            if (!apply) return record;

            using (SecureString secret = Secure(password))
                Provider(block).Unprotect(secret);
            record["knowHowProtected"] = block.IsKnowHowProtected;
            return record;
        }

        // ----- plumbing ------------------------------------------------------------

        private static void Collect(PlcBlockGroup group, string folder, string like, List<object> into)
        {
            foreach (PlcBlock block in group.Blocks)
                if (Matches(block.Name, like)) into.Add(Row(block, folder, null));
            foreach (PlcBlockUserGroup sub in group.Groups)
                Collect(sub, folder.Length == 0 ? sub.Name : folder + "/" + sub.Name, like, into);
        }

        private static bool Matches(string name, string like)
        {
            // An empty filter lists every block; otherwise it is a case-insensitive substring
            // match.
            return string.IsNullOrEmpty(like) || name.IndexOf(like, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>One result row for a block; <c>applied</c> is added only when given.</summary>
        private static Dictionary<string, object> Row(PlcBlock block, string folder, bool? applied)
        {
            PlcBlockWriteProtectionProvider wp = block.GetService<PlcBlockWriteProtectionProvider>();
            Dictionary<string, object> row = new Dictionary<string, object>
            {
                { "name", block.Name },
                { "folder", folder },
                { "knowHowProtected", block.IsKnowHowProtected },
                { "writeProtectionDefined", OpennessCompatibility.Read(wp, "IsDefined") },
                { "writeProtected", OpennessCompatibility.Read(wp, "IsProtected") },
            };
            if (applied.HasValue) row["applied"] = applied.Value;
            return row;
        }

        private static PlcBlockProtectionProvider Provider(PlcBlock block)
        {
            PlcBlockProtectionProvider provider = block.GetService<PlcBlockProtectionProvider>();
            if (provider == null)
                throw new InvalidOperationException("Block '" + block.Name + "' does not expose PlcBlockProtectionProvider — know-how protection does not apply to it.");
            return provider;
        }

        /// <summary>Copies the password into a read-only SecureString; the caller disposes it.</summary>
        private static SecureString Secure(string password)
        {
            if (string.IsNullOrEmpty(password))
                throw new InvalidOperationException("--password is required (Openness demands the padlock's password).");
            SecureString secret = new SecureString();
            foreach (char c in password) secret.AppendChar(c);
            // The string is read-only from here, so the Protect or Unprotect call cannot change
            // it.
            secret.MakeReadOnly();
            return secret;
        }
    }
}
