// Stand-in for the TIA Portal Openness API: the portal's hardware utilities
// (Siemens.Engineering.HW.Utilities): the module information provider over a hardware catalog, the
// card reader (.psc) export of a device and the OPC UA server interface export of a device item.
// They are services of the portal: in the state file <TiaPortal><Services><ModuleInformationProvider>
// holds its catalog as <Catalog><CatalogEntry Name="OrderNumber:6ES7 ..." Container="false"/></Catalog>.
// Not the real API; see Core.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Siemens.Engineering.HW.Utilities
{
    /// <summary>A type of the hardware catalog; Container="true" for a rack or station type.</summary>
    public class CatalogEntry : EngineeringObject
    {
        internal bool Container { get { return Get<bool>("Container"); } }
    }

    public class ModuleInformationProvider : EngineeringObject
    {
        IEnumerable<CatalogEntry> Catalog { get { return Group("Catalog").OfType<CatalogEntry>(); } }

        // A partial identifier matches every type identifier that holds it, in any case.
        public string[] FindModuleTypes(string partialTypeIdentifier)
        {
            return Find(partialTypeIdentifier, false);
        }

        public string[] FindContainerTypes(string partialTypeIdentifier)
        {
            return Find(partialTypeIdentifier, true);
        }

        string[] Find(string partial, bool container)
        {
            return Catalog.Where(e => e.Container == container && e.Name != null && e.Name.IndexOf(partial ?? "", StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(e => e.Name).ToArray();
        }

        /// <summary>The catalog's spelling of a type identifier, matched regardless of case and blanks around its parts.</summary>
        public string GetTypeIdentifierNormalized(string typeIdentifier)
        {
            string key = Squeeze(typeIdentifier);
            var hit = Catalog.FirstOrDefault(e => e.Name != null && Squeeze(e.Name) == key);
            if (hit == null)
                throw new EngineeringTargetInvocationException("Error when calling method 'GetTypeIdentifierNormalized' of type '" + GetType().FullName + "'. '" + typeIdentifier + "' is not a type identifier of the hardware catalog.");
            return hit.Name;
        }

        static string Squeeze(string text)
        {
            return string.Join(":", (text ?? "").Split(':').Select(p => p.Trim())).ToUpperInvariant();
        }
    }

    /// <summary>Writes a device's card reader configuration: its items, and a seal of the password when one protects it.</summary>
    public class CardReaderPscProvider : EngineeringObject
    {
        public void Export(Device device, FileInfo path)
        {
            Write(device, path, null);
        }

        public void Export(Device device, FileInfo path, SecureString password)
        {
            if (password == null || password.Length == 0)
                throw new EngineeringTargetInvocationException("Error when calling method 'Export' of type '" + GetType().FullName + "'. The password is empty.");
            string text = Standin.Plain(password);
            using (var sha = SHA256.Create())
                Write(device, path, BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(device.Name + "\n" + text))).Replace("-", ""));
        }

        static void Write(Device device, FileInfo path, string seal)
        {
            if (device == null) throw new EngineeringTargetInvocationException("Error when calling method 'Export' of type 'CardReaderPscProvider'. No device given.");
            if (path.Directory != null) path.Directory.Create();
            var lines = new List<string> { "# tia stand-in: card reader configuration of '" + device.Name + "'", "Protected=" + (seal != null) };
            if (seal != null) lines.Add("Seal=" + seal);
            lines.AddRange(StandinHw.Items(device.DeviceItems).Select(i => "Item=" + StandinHw.PathOf(i) + "\t" + i.TypeIdentifier));
            File.WriteAllLines(path.FullName, lines);
        }
    }

    /// <summary>Writes the OPC UA server interface of a device item: a nodeset naming it and its child items.</summary>
    public class OpcUaExportProvider : EngineeringObject
    {
        public void Export(DeviceItem item, FileInfo path)
        {
            if (item == null) throw new EngineeringTargetInvocationException("Error when calling method 'Export' of type '" + GetType().FullName + "'. No device item given.");
            if (path.Directory != null) path.Directory.Create();
            XNamespace ns = "http://opcfoundation.org/UA/2011/03/UANodeSet.xsd";
            int n = 1;
            new XDocument(new XElement(ns + "UANodeSet",
                new XElement(ns + "Models", new XElement(ns + "Model", new XAttribute("ModelUri", "urn:tia-standin:" + StandinHw.PathOf(item)))),
                new[] { item }.Concat(StandinHw.Items(item.DeviceItems)).Select(i => new XElement(ns + "UAObject",
                    new XAttribute("NodeId", "ns=1;i=" + n++), new XAttribute("BrowseName", "1:" + i.Name),
                    new XElement(ns + "DisplayName", i.Name))))).Save(path.FullName);
        }
    }
}
