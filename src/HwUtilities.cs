using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Utilities;

namespace Tia.Core
{
    /// <summary>Hardware verbs on the TIA Portal Utilities tier: the module-identifier provider as read-only queries, the card-configuration export, and the OPC UA DeviceItem export.</summary>
    public static partial class HwUtilities
    {
        /// <summary>Find-type verb over <see cref="ModuleInformationProvider"/>: kind=module
        /// queries module types, kind=container the container types. `find-types --pattern OrderNumber:6GK5 [--kind module]`. Read-only.</summary>
        public static object FindTypes(TiaSession session, string pattern, string kind)
        {
            // Blank or whitespace-only patterns are refused before the provider is called.
            if (string.IsNullOrWhiteSpace(pattern)) throw new InvalidOperationException("--pattern is required (a partial identifier, e.g. \"OrderNumber:6ES7\").");
            // A null kind defaults to module; input is trimmed and lowercased, so " Container " is
            // accepted.
            kind = (kind ?? "module").Trim().ToLowerInvariant();
            if (kind != "module" && kind != "container") throw new InvalidOperationException("invalid --kind '" + kind + "': module | container.");
            ModuleInformationProvider provider = Provider<ModuleInformationProvider>(session);
            string[] found = kind == "module" ? provider.FindModuleTypes(pattern) : provider.FindContainerTypes(pattern);
            // A null array from the provider is treated as empty, giving count 0 instead of a null
            // list.
            var types = new List<string>(found ?? new string[0]);
            return new Dictionary<string, object>
            {
                { "pattern", pattern }, { "kind", kind }, { "count", types.Count }, { "types", types },
            };
        }

        /// <summary>Normalize-type verb over the same provider: the canonical form of a type identifier. `normalize-type --type OrderNumber:6GK5542-5FX00-0XE0`.</summary>
        public static object NormalizeType(TiaSession session, string type)
        {
            if (string.IsNullOrWhiteSpace(type)) throw new InvalidOperationException("--type is required (the type identifier to normalize).");
            string normalized = Provider<ModuleInformationProvider>(session).GetTypeIdentifierNormalized(type);
            // changed uses ordinal comparison, so a difference only in letter case still counts as
            // a change.
            return new Dictionary<string, object>
            {
                { "type", type }, { "normalized", normalized },
                { "changed", !string.Equals(type, normalized, StringComparison.Ordinal) },
            };
        }

        /// <summary>Card-reader configuration export (extension .psc) of a device through <see cref="CardReaderPscProvider"/>. With --password the file is protected.</summary>
        public static object ExportCardConfig(TiaSession session, string deviceName, string file, string outDir, string password)
        {
            Device device = Hardware.FindDevice(session, deviceName);
            // The existing target file is deleted inside ResolveOut before export, so Wrote below
            // cannot mistake a stale file for a fresh one.
            string target = ResolveOut(file, outDir, device.Name, ".psc");
            CardReaderPscProvider provider = Provider<CardReaderPscProvider>(session);
            // An empty password counts as none: the unprotected overload is used and "protected"
            // is reported false.
            if (string.IsNullOrEmpty(password)) provider.Export(device, new FileInfo(target));
            else provider.Export(device, new FileInfo(target), Secure(password));
            return Wrote(target, new Dictionary<string, object>
            {
                { "device", device.Name }, { "protected", !string.IsNullOrEmpty(password) },
            });
        }

        /// <summary>OPC UA server configuration export (.xml) of a specific DeviceItem through <see cref="OpcUaExportProvider"/>.</summary>
        public static object ExportOpcUaMl(TiaSession session, string deviceName, string itemName, string file, string outDir)
        {
            Device device = Hardware.FindDevice(session, deviceName);
            // FindItem throws on a blank --item, so null here means a name was given but not
            // found.
            DeviceItem item = FindItem(device.DeviceItems, itemName);
            if (item == null) throw new InvalidOperationException("DeviceItem '" + itemName + "' does not exist in '" + device.Name + "'. Run tia list-devices to see the items of the device.");
            string target = ResolveOut(file, outDir, item.Name, ".xml");
            Provider<OpcUaExportProvider>(session).Export(item, new FileInfo(target));
            return Wrote(target, new Dictionary<string, object>
            {
                { "device", device.Name }, { "item", item.Name },
            });
        }

        /// <summary>Depth-first search of a DeviceItem by name (case-insensitive).</summary>
        private static DeviceItem FindItem(DeviceItemComposition items, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("--item is required (the OPC UA DeviceItem).");
            foreach (DeviceItem item in items)
            {
                // The item is tested before its children, so the first match in depth-first order
                // wins when names repeat.
                if (item.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return item;
                DeviceItem nested = FindItem(item.DeviceItems, name);
                if (nested != null) return nested;
            }
            return null;
        }

        /// <summary>--file wins verbatim; otherwise out/name.ext. The file must carry the expected extension; its folder is created and an existing file is deleted first.</summary>
        internal static string ResolveOut(string file, string outDir, string name, string extension)
        {
            // The device name is sanitized only when --file is omitted: "PLC/1" gives "PLC_1.psc";
            // --file is taken unchanged.
            string fileName = string.IsNullOrWhiteSpace(file) ? Sanitize(name) + extension : file;
            // Relative paths are joined to outDir, or to the current directory when outDir is
            // null.
            string path = Path.IsPathRooted(fileName) ? fileName : Path.Combine(outDir ?? ".", fileName);
            // The check also applies to --file, so "cfg.txt" is rejected for a .psc export.
            if (!Path.GetExtension(path).Equals(extension, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("--file must end in " + extension + ".");
            string full = Path.GetFullPath(path);
            string parent = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
            // Deleting first means the existence check in Wrote proves this export wrote the file.
            if (File.Exists(full)) File.Delete(full);
            return full;
        }

        private static string Sanitize(string name)
        {
            // Each invalid file-name character becomes '_', so the name keeps its length.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }

        /// <summary>Guard for every Utilities export: a result without a file behind it is an error, never a false "exported". Also gives file + bytes to the caller.</summary>
        internal static object Wrote(string target, Dictionary<string, object> fields)
        {
            // Providers can return without error and still write nothing; that case becomes an
            // error here.
            if (!File.Exists(target)) throw new InvalidOperationException("Export returned with no error, but did not write " + target + ".");
            fields["file"] = target;
            fields["bytes"] = new FileInfo(target).Length;
            return fields;
        }

        private static SecureString Secure(string text)
        {
            var s = new SecureString();
            // A null text gives an empty SecureString; it is made read-only before being handed to
            // the provider.
            foreach (char c in text ?? "") s.AppendChar(c);
            s.MakeReadOnly();
            return s;
        }
    }
}
