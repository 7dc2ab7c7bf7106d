// Stand-in for the TIA Portal Openness API: what the PLC program verbs call on blocks,
// types, external sources, software units and the PLC's program services (compile, cross
// references, checksum, fingerprints, know-how protection, value snapshots, documents, loadables,
// compile settings). Not the real API; see Core.cs. Every answer is computed from the objects and
// the documents they hold.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Blocks.Interface;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Types;
using Siemens.Engineering.SW.Units;

namespace Siemens.Engineering
{
    /// <summary>An object whose editor the portal can open.</summary>
    public interface IShowable
    {
        void ShowInEditor();
    }

    // The project's languages (the watch-table comments are written in each).
    public partial class Project
    {
        public LanguageSettings LanguageSettings { get { return Child<LanguageSettings>("LanguageSettings") ?? Add("LanguageSettings", new LanguageSettings()); } }
    }

    public class LanguageComposition : EngineeringComposition<Language> { }

    /// <summary>A project language: Culture is its culture name ("en-US").</summary>
    public partial class Language : EngineeringObject
    {
        public CultureInfo Culture { get { return CultureInfo.GetCultureInfo(Get<string>("Culture")); } }
    }

    public partial class LanguageSettings : EngineeringObject
    {
        public LanguageComposition ActiveLanguages { get { return Composition<LanguageComposition>("ActiveLanguages"); } }
    }

    public enum DocumentResultState { Success, Failed }

    public class DocumentResultMessage
    {
        public string Message { get; internal set; }
    }

    /// <summary>What an export to documents wrote.</summary>
    public class DocumentExportResult
    {
        public DocumentResultState State { get; internal set; }
        public IList<FileInfo> ExportedDocuments { get; internal set; }
        public IList<DocumentResultMessage> Messages { get; internal set; }
    }

    internal static class Standin
    {
        // The text a SecureString holds: the stand-ins keep or hash passwords from it.
        internal static string Plain(SecureString secure)
        {
            IntPtr raw = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(secure);
            try { return System.Runtime.InteropServices.Marshal.PtrToStringUni(raw); }
            finally { System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(raw); }
        }

        internal static string Hash(string text)
        {
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""))).Replace("-", "");
        }

        // The object element of a SimaticML document text, or null when it holds none.
        internal static XElement RootObject(string document)
        {
            if (string.IsNullOrEmpty(document)) return null;
            return XDocument.Parse(document).Root?.Elements().FirstOrDefault(e => e.Name.LocalName != "Engineering" && e.Name.LocalName != "DocumentInfo");
        }

        // Adds a service child of type T unless the object has one.
        internal static void Ensure<T>(EngineeringObject o) where T : EngineeringObject, new()
        {
            if (o.Children.Values.SelectMany(g => g).OfType<T>().FirstOrDefault() == null) o.Add("Services", new T());
        }

        internal static T Up<T>(IEngineeringObject o) where T : class
        {
            for (IEngineeringObject at = o; at != null; at = at.Parent)
                if (at is T t) return t;
            return null;
        }

        internal static IEnumerable<PlcBlock> Blocks(PlcBlockGroup group)
        {
            foreach (PlcBlock b in group.Blocks) yield return b;
            foreach (PlcBlockUserGroup sub in group.Groups)
                foreach (PlcBlock b in Blocks(sub)) yield return b;
        }

        // The names a block document uses: called blocks, instances and accessed globals.
        internal static IEnumerable<string> Uses(string document)
        {
            XElement root = RootObject(document);
            if (root == null) yield break;
            foreach (XElement e in root.Descendants())
            {
                string n = e.Name.LocalName;
                if (n == "CallInfo" && e.Attribute("Name") != null) yield return (string)e.Attribute("Name");
                else if ((n == "Instance" || n == "Symbol") && e.Parent != null && (string)(e.Attribute("Scope") ?? e.Parent.Attribute("Scope")) == "GlobalVariable")
                {
                    XElement first = e.Elements().FirstOrDefault(c => c.Name.LocalName == "Component");
                    if (first != null) yield return (string)first.Attribute("Name");
                }
            }
        }
    }
}

namespace Siemens.Engineering.Compiler
{
    public enum CompilerResultState { Success, Information, Warning, Error }

    public class CompilerResultMessage
    {
        public string Path { get; internal set; }
        public string Description { get; internal set; }
        public CompilerResultState State { get; internal set; }
        public IList<CompilerResultMessage> Messages { get; internal set; }
    }

    public class CompilerResult
    {
        public CompilerResultState State { get; internal set; }
        public int ErrorCount { get; internal set; }
        public int WarningCount { get; internal set; }
        public IList<CompilerResultMessage> Messages { get; internal set; }
    }

    public interface ICompilable
    {
        CompilerResult Compile();
    }

    /// <summary>
    /// The compile service of a block: its document must read, and every block it calls must exist
    /// in the PLC. The block is consistent afterwards when nothing was wrong.
    /// </summary>
    public class CompileService : EngineeringObject, ICompilable
    {
        /// <summary>
        /// This compile only checks that the block's document parses and that every called block
        /// name exists in the PLC. The portal's compiler also checks syntax, types and code. This
        /// stub never reports a warning, so WarningCount is always 0 here.
        /// </summary>
        public CompilerResult Compile()
        {
            var block = Parent as PlcBlock;
            var errors = new List<CompilerResultMessage>();
            if (block != null)
            {
                var plc = Standin.Up<PlcSoftware>(block);
                try
                {
                    var known = new HashSet<string>(plc == null ? new string[0] : Standin.Blocks(plc.BlockGroup).Select(b => b.Name), StringComparer.OrdinalIgnoreCase);
                    foreach (XElement call in Standin.RootObject(block.Document)?.Descendants().Where(e => e.Name.LocalName == "CallInfo") ?? Enumerable.Empty<XElement>())
                    {
                        string callee = (string)call.Attribute("Name") ?? (string)call.Descendants().FirstOrDefault(e => e.Name.LocalName == "Component")?.Attribute("Name");
                        if (callee != null && !known.Contains(callee))
                            errors.Add(new CompilerResultMessage { Path = block.Name, State = CompilerResultState.Error, Description = "Block '" + callee + "' called in '" + block.Name + "' does not exist.", Messages = new List<CompilerResultMessage>() });
                    }
                }
                catch (System.Xml.XmlException ex)
                {
                    errors.Add(new CompilerResultMessage { Path = block.Name, State = CompilerResultState.Error, Description = "The block's source does not read: " + ex.Message, Messages = new List<CompilerResultMessage>() });
                }
                block.Set("IsConsistent", errors.Count == 0);
            }
            var top = new CompilerResultMessage { Path = block?.Name, State = errors.Count > 0 ? CompilerResultState.Error : CompilerResultState.Success, Description = "Compiling " + block?.Name, Messages = errors };
            return new CompilerResult { State = top.State, ErrorCount = errors.Count, Messages = new List<CompilerResultMessage> { top } };
        }
    }
}

namespace Siemens.Engineering.CrossReference
{
    public enum ReferenceType { Uses, UsedBy }

    public enum CrossReferenceFilter { AllObjects, ObjectsWithReferences, ObjectsWithoutReferences, UnusedObjects }

    public class Location
    {
        public ReferenceType ReferenceType { get; internal set; }
    }

    public class ReferenceObject
    {
        public string Name { get; internal set; }
        public IList<Location> Locations { get; internal set; }
    }

    public class SourceObject
    {
        public string Name { get; internal set; }
        public IList<ReferenceObject> References { get; internal set; }
    }

    public class CrossReferenceResult
    {
        public IList<SourceObject> Sources { get; internal set; }
    }

    /// <summary>The cross references of the PLC program, read from the blocks' documents.</summary>
    public class CrossReferenceService : EngineeringObject
    {
        public CrossReferenceResult GetCrossReferences(CrossReferenceFilter filter)
        {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var plc = Standin.Up<PlcSoftware>(this);
            var sources = new List<SourceObject>();
            if (plc != null)
                foreach (PlcBlock block in Standin.Blocks(plc.BlockGroup))
                {
                    var refs = Standin.Uses(block.Document).Distinct(StringComparer.OrdinalIgnoreCase)
                        .Select(n => new ReferenceObject { Name = n, Locations = new List<Location> { new Location { ReferenceType = ReferenceType.Uses } } }).ToList();
                    sources.Add(new SourceObject { Name = block.Name, References = refs });
                    foreach (var r in refs) used.Add(r.Name);
                }
            if (filter == CrossReferenceFilter.ObjectsWithReferences) sources = sources.Where(s => s.References.Count > 0).ToList();
            else if (filter == CrossReferenceFilter.ObjectsWithoutReferences) sources = sources.Where(s => s.References.Count == 0).ToList();
            else if (filter == CrossReferenceFilter.UnusedObjects) sources = sources.Where(s => !used.Contains(s.Name)).ToList();
            return new CrossReferenceResult { Sources = sources };
        }
    }
}

namespace Siemens.Engineering.SW
{
    public partial class PlcSoftware
    {
        public PlcExternalSourceSystemGroup ExternalSourceGroup { get { return Child<PlcExternalSourceSystemGroup>("ExternalSourceGroup") ?? Add("ExternalSourceGroup", new PlcExternalSourceSystemGroup()); } }
    }

    /// <summary>The program checksum: null until every block of the program is consistent (compiled).</summary>
    public class PlcChecksumProvider : EngineeringObject
    {
        public string Software
        {
            get
            {
                var plc = Parent as PlcSoftware;
                if (plc == null) return null;
                var blocks = Standin.Blocks(plc.BlockGroup).ToList();
                if (blocks.Count == 0 || blocks.Any(b => !b.IsConsistent)) return null;
                return Standin.Hash(string.Join("\n", blocks.OrderBy(b => b.Name, StringComparer.Ordinal).Select(b => b.Name + "\n" + (b.Document ?? ""))));
            }
        }
    }

    public class PlcSimulationSettingsProvider : EngineeringObject
    {
        public bool IsSimulationDuringBlockCompilationEnabled { get { return Get<bool>("IsSimulationDuringBlockCompilationEnabled"); } set { Set("IsSimulationDuringBlockCompilationEnabled", value); } }
    }

    public enum ImportDocumentOptions { None, Override }

    public class VirtualPlcSettingsProvider : EngineeringObject
    {
        public bool IsVirtualPlcDuringBlockCompilationEnabled { get { return Get<bool>("IsVirtualPlcDuringBlockCompilationEnabled"); } set { Set("IsVirtualPlcDuringBlockCompilationEnabled", value); } }
    }
}

namespace Siemens.Engineering.SW.Blocks
{
    public class DocumentImportResultForPlcBlock
    {
        public DocumentResultState State { get; internal set; }
        public IList<PlcBlock> ImportedPlcBlocks { get; internal set; }
        public IList<DocumentResultMessage> Messages { get; internal set; }
    }

    public partial class PlcBlockComposition
    {
        /// <summary>Reads DIR/NAME.s7dcl, a block's document as ExportAsDocuments writes it, into this folder.</summary>
        public DocumentImportResultForPlcBlock ImportFromDocuments(DirectoryInfo directory, string name, ImportDocumentOptions options)
        {
            var blocks = Import(new FileInfo(Path.Combine(directory.FullName, name + ".s7dcl")), options == ImportDocumentOptions.Override ? ImportOptions.Override : ImportOptions.None);
            return new DocumentImportResultForPlcBlock { State = DocumentResultState.Success, ImportedPlcBlocks = blocks, Messages = new List<DocumentResultMessage>() };
        }
    }

    public partial class PlcBlock : IShowable, IGenerateSource, IEngineeringServiceProvider
    {
        // Every block offers these services, whether the state file lists them or the block was
        // just imported (an import makes a new object with only what its document holds).
        public new T GetService<T>() where T : class
        {
            Standin.Ensure<CompileService>(this);
            Standin.Ensure<FingerprintProvider>(this);
            Standin.Ensure<PlcBlockProtectionProvider>(this);
            return base.GetService<T>();
        }

        public bool IsKnowHowProtected { get { return Get<bool>("IsKnowHowProtected"); } }

        /// <summary>
        /// Only records ShownInEditor on the object and opens nothing. In the TIA Portal, the real
        /// call opens the object's editor in the portal's user interface. The same holds for the
        /// other ShowInEditor methods here.
        /// </summary>
        public void ShowInEditor() { Set("ShownInEditor", true); }

        /// <summary>Writes the block's document as DIR/NAME.s7dcl.</summary>
        public DocumentExportResult ExportAsDocuments(DirectoryInfo directory, string name)
        {
            if (IsKnowHowProtected)
                return new DocumentExportResult { State = DocumentResultState.Failed, ExportedDocuments = new List<FileInfo>(), Messages = new List<DocumentResultMessage> { new DocumentResultMessage { Message = "Block '" + Name + "' is know-how protected." } } };
            var file = new FileInfo(Path.Combine(directory.FullName, name + ".s7dcl"));
            Directory.CreateDirectory(directory.FullName);
            File.WriteAllText(file.FullName, Document ?? SimaticML(this).ToString());
            return new DocumentExportResult { State = DocumentResultState.Success, ExportedDocuments = new List<FileInfo> { file }, Messages = new List<DocumentResultMessage>() };
        }
    }

    public partial class DataBlock
    {
        public PlcBlockInterface Interface { get { return Child<PlcBlockInterface>("Interface") ?? Add("Interface", new PlcBlockInterface()); } }
    }

    public partial class InstanceDB
    {
        public string InstanceOfName { get { return Get<string>("InstanceOfName"); } }
    }

    /// <summary>Know-how protection: Protect keeps a hash of the password, Unprotect needs the same one.</summary>
    public class PlcBlockProtectionProvider : EngineeringObject
    {
        public void Protect(SecureString password)
        {
            var block = (PlcBlock)Parent;
            if (block.IsKnowHowProtected) throw new EngineeringTargetInvocationException("Block '" + block.Name + "' is already know-how protected.");
            block.Set("KnowHowPassword", Standin.Hash(Standin.Plain(password)));
            block.Set("IsKnowHowProtected", true);
        }

        public void Unprotect(SecureString password)
        {
            var block = (PlcBlock)Parent;
            if (!block.IsKnowHowProtected) throw new EngineeringTargetInvocationException("Block '" + block.Name + "' is not know-how protected.");
            if (block.Get<string>("KnowHowPassword") != Standin.Hash(Standin.Plain(password)))
                throw new EngineeringTargetInvocationException("Error when calling method 'Unprotect' of type 'Siemens.Engineering.SW.Blocks.PlcBlockProtectionProvider'. The password is not correct.");
            block.Attributes.Remove("KnowHowPassword");
            block.Set("IsKnowHowProtected", false);
        }

    }

    public class PlcBlockWriteProtectionProvider : EngineeringObject
    {
        public bool IsDefined { get { return Get<bool>("IsDefined"); } }
        public bool IsProtected { get { return Get<bool>("IsProtected"); } }
    }

    public enum FingerprintId { Interface, Code, Properties, Comments }

    public class Fingerprint
    {
        public FingerprintId Id { get; internal set; }
        public string Value { get; internal set; }
    }

    /// <summary>Fingerprints of a block or type: hashes over the parts of the document it holds.</summary>
    public class FingerprintProvider : EngineeringObject
    {
        public IList<Fingerprint> GetFingerprints()
        {
            var owner = (EngineeringObject)Parent;
            XElement root = Standin.RootObject(owner.Document) ?? SimaticML(owner).Root.Elements().Last();
            XElement attrs = root.Element("AttributeList") ?? new XElement("AttributeList");
            var prints = new List<Fingerprint>
            {
                new Fingerprint { Id = FingerprintId.Interface, Value = Standin.Hash(attrs.Elements().Where(e => e.Name.LocalName == "Interface").Select(e => e.ToString()).FirstOrDefault()) },
                new Fingerprint { Id = FingerprintId.Properties, Value = Standin.Hash(string.Join("\n", attrs.Elements().Where(e => !e.HasElements).Select(e => e.Name.LocalName + "=" + e.Value))) },
            };
            XElement code = root.Element("ObjectList");
            if (code != null)
            {
                prints.Add(new Fingerprint { Id = FingerprintId.Code, Value = Standin.Hash(string.Concat(code.Descendants().Where(e => e.Name.LocalName != "MultilingualText" && !e.Ancestors().Any(a => a.Name.LocalName == "MultilingualText")).Select(e => e.Name.LocalName + string.Concat(e.Attributes().Where(a => a.Name.LocalName != "UId" && a.Name.LocalName != "ID"))))) });
                prints.Add(new Fingerprint { Id = FingerprintId.Comments, Value = Standin.Hash(string.Concat(code.Descendants().Where(e => e.Name.LocalName == "MultilingualText" || e.Name.LocalName == "LineComment").Select(e => e.Value))) });
            }
            return prints;
        }
    }
}

namespace Siemens.Engineering.SW.Blocks.Interface
{
    /// <summary>The interface of a data block, home of its value services.</summary>
    public partial class PlcBlockInterface : EngineeringObject, IEngineeringServiceProvider
    {
        // A data block's interface always offers its value service.
        public new T GetService<T>() where T : class
        {
            Standin.Ensure<ValueService>(this);
            return base.GetService<T>();
        }
    }

    /// <summary>
    /// A DB's values: start values come from the DB's document (Member/StartValue), actual values are
    /// kept on the interface; CreateSnapshot stores the actual ones (or the start ones) as an InterfaceSnapshot.
    /// </summary>
    public class ValueService : EngineeringObject
    {
        PlcBlockInterface Owner { get { return (PlcBlockInterface)Parent; } }
        DataBlock Db { get { return Owner.Parent as DataBlock; } }

        Dictionary<string, string> StartValues()
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            XElement root = Standin.RootObject(Db?.Document);
            if (root == null) return values;
            foreach (XElement m in root.Descendants().Where(e => e.Name.LocalName == "Member" && !e.Elements().Any(c => c.Name.LocalName == "Member")))
            {
                string path = string.Join(".", m.AncestorsAndSelf().Where(e => e.Name.LocalName == "Member").Reverse().Select(e => (string)e.Attribute("Name")));
                values[path] = (string)m.Elements().FirstOrDefault(e => e.Name.LocalName == "StartValue") ?? "";
            }
            return values;
        }

        static string Text(Dictionary<string, string> values) { return string.Join(";", values.Select(kv => kv.Key + "=" + kv.Value)); }

        static Dictionary<string, string> Parse(string text)
        {
            return (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "", StringComparer.Ordinal);
        }

        public void CreateSnapshot()
        {
            string actual = Owner.Get<string>("ActualValues");
            var values = actual == null ? StartValues() : Parse(actual);
            var doc = new XDocument(new XElement("Document", new XElement("Engineering", new XAttribute("version", "V21")),
                new XElement("SW.Blocks.InterfaceSnapshot", new XAttribute("ID", "0"),
                    new XElement("AttributeList", new XElement("Name", Db?.Name), new XElement("Time", DateTime.UtcNow.ToString("o"))),
                    new XElement("Values", values.Select(kv => new XElement("Value", new XAttribute("Path", kv.Key), kv.Value))))));
            Owner.Group("Snapshot").Clear();
            Owner.Add("Snapshot", new InterfaceSnapshot { Document = doc.ToString() }).Set("Values", Text(values));
        }

        public void LoadSnapshotAsActualValues()
        {
            var snapshot = Owner.GetService<InterfaceSnapshot>();
            if (snapshot == null) throw new EngineeringTargetInvocationException("DB '" + Db?.Name + "' has no snapshot to load.");
            Owner.Set("ActualValues", snapshot.Get<string>("Values") ?? "");
        }

        public void LoadStartValuesAsActualValues()
        {
            Owner.Set("ActualValues", Text(StartValues()));
        }
    }

    /// <summary>The values a DB had when its snapshot was taken; Export writes them.</summary>
    public class InterfaceSnapshot : EngineeringObject { }
}

namespace Siemens.Engineering.SW.ExternalSources
{
    /// <summary>An object a source file can be generated from.</summary>
    public interface IGenerateSource { }

    public class PlcExternalSourceComposition : EngineeringComposition<PlcExternalSource>
    {
        /// <summary>Keeps the file's text as the source's content.</summary>
        public PlcExternalSource CreateFromFile(string name, string path)
        {
            if (Find(name) != null) throw new EngineeringTargetInvocationException("Error when calling method 'CreateFromFile' of type '" + GetType().FullName + "'. An external source named '" + name + "' already exists.");
            var source = Create(name);
            source.Document = File.ReadAllText(path);
            return source;
        }
    }

    public class PlcExternalSourceUserGroupComposition : EngineeringComposition<PlcExternalSourceUserGroup> { }

    public partial class PlcExternalSourceGroup : EngineeringObject
    {
        public PlcExternalSourceComposition ExternalSources { get { return Composition<PlcExternalSourceComposition>("ExternalSources"); } }
        public PlcExternalSourceUserGroupComposition Groups { get { return Composition<PlcExternalSourceUserGroupComposition>("Groups"); } }
    }

    public partial class PlcExternalSourceUserGroup : PlcExternalSourceGroup { }

    public partial class PlcExternalSourceSystemGroup : PlcExternalSourceGroup
    {
        /// <summary>Writes one source text with a declaration per block, in the format the extension names.</summary>
        public void GenerateSource(IEnumerable<IGenerateSource> objects, FileInfo file)
        {
            // Only declarations are written, and every block body comes out as an empty BEGIN
            // section. The portal's GenerateSource writes the blocks' code as well.
            string ext = file.Extension.ToLowerInvariant();
            var text = new StringBuilder();
            foreach (PlcBlock block in objects.OfType<PlcBlock>())
            {
                if (block.IsKnowHowProtected) throw new EngineeringTargetInvocationException("Block '" + block.Name + "' is know-how protected: no source can be generated from it.");
                string kw = block is FB ? "FUNCTION_BLOCK" : block is FC ? "FUNCTION" : block is OB ? "ORGANIZATION_BLOCK" : "DATA_BLOCK";
                XElement root = Standin.RootObject(block.Document);
                var sections = root?.Descendants().Where(e => e.Name.LocalName == "Section").ToList() ?? new List<XElement>();
                // An FC's return value is the type its header names, not a variable.
                string returns = sections.Where(e => (string)e.Attribute("Name") == "Return").Elements().Select(m => (string)m.Attribute("Datatype")).FirstOrDefault() ?? "Void";
                text.Append(kw).Append(" \"").Append(block.Name).Append('"').Append(block is FC ? " : " + returns : "").Append('\n');
                foreach (XElement section in sections.Where(e => (string)e.Attribute("Name") != "Return"))
                {
                    var members = section.Elements().Where(e => e.Name.LocalName == "Member").ToList();
                    if (members.Count == 0) continue;
                    string name = (string)section.Attribute("Name");
                    text.Append(name == "Input" ? "VAR_INPUT" : name == "Output" ? "VAR_OUTPUT" : name == "InOut" ? "VAR_IN_OUT" : name == "Temp" ? "VAR_TEMP" : name == "Constant" ? "VAR CONSTANT" : "VAR").Append('\n');
                    foreach (XElement m in members) text.Append("   ").Append((string)m.Attribute("Name")).Append(" : ").Append((string)m.Attribute("Datatype")).Append(";\n");
                    text.Append("END_VAR\n");
                }
                text.Append(ext == ".db" || kw == "DATA_BLOCK" ? "BEGIN\nEND_DATA_BLOCK\n\n" : "BEGIN\nEND_" + kw + "\n\n");
            }
            if (file.Directory != null) file.Directory.Create();
            File.WriteAllText(file.FullName, text.ToString(), new UTF8Encoding(true));
        }
    }

    public partial class PlcExternalSource : EngineeringObject { }
}

namespace Siemens.Engineering.SW.Types
{
    public partial class PlcType : IShowable, IEngineeringServiceProvider
    {
        // Every type offers its fingerprints, as every block does.
        public new T GetService<T>() where T : class
        {
            Standin.Ensure<FingerprintProvider>(this);
            return base.GetService<T>();
        }

        public void ShowInEditor() { Set("ShownInEditor", true); }
    }

    public partial class PlcTypeGroup
    {
        public PlcDocumentComposition Documents { get { return Composition<PlcDocumentComposition>("Documents"); } }
    }

    public class DocumentImportResultForSplDocument
    {
        public DocumentResultState State { get; internal set; }
        public IList<DocumentResultMessage> Messages { get; internal set; }
    }

    /// <summary>A library type version that a PLC document can be made from.</summary>
    public partial class PlcDocumentLibraryTypeVersion : EngineeringObject { }

    public class PlcDocumentComposition : EngineeringComposition<PlcDocument>
    {
        /// <summary>Reads DIR/NAME.nvt into a document of that name.</summary>
        public DocumentImportResultForSplDocument ImportFromDocuments(DirectoryInfo directory, string name, ImportDocumentOptions options)
        {
            string file = Path.Combine(directory.FullName, name + ".nvt");
            var messages = new List<DocumentResultMessage>();
            if (!File.Exists(file)) messages.Add(new DocumentResultMessage { Message = "No document '" + name + ".nvt' in " + directory.FullName + "." });
            else
            {
                PlcDocument existing = this.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
                if (existing != null && options != ImportDocumentOptions.Override)
                    messages.Add(new DocumentResultMessage { Message = "Document '" + name + "' already exists." });
                else
                {
                    existing?.Delete();
                    Create(name).Document = File.ReadAllText(file);
                }
            }
            return new DocumentImportResultForSplDocument { State = messages.Count == 0 ? DocumentResultState.Success : DocumentResultState.Failed, Messages = messages };
        }

        public PlcDocument CreateFrom(PlcDocumentLibraryTypeVersion version)
        {
            var made = Create(version.Name);
            made.Document = version.Document;
            return made;
        }
    }

    public partial class PlcDocument : EngineeringObject
    {
        /// <summary>Writes the document's content as DIR/NAME.nvt.</summary>
        public DocumentExportResult ExportAsDocuments(DirectoryInfo directory, string name)
        {
            var file = new FileInfo(Path.Combine(directory.FullName, name + ".nvt"));
            Directory.CreateDirectory(directory.FullName);
            File.WriteAllText(file.FullName, Document ?? "PlcDocument " + Name + "\n");
            return new DocumentExportResult { State = DocumentResultState.Success, ExportedDocuments = new List<FileInfo> { file }, Messages = new List<DocumentResultMessage>() };
        }
    }
}

namespace Siemens.Engineering.SW.Units
{
    public class PlcUnitComposition : EngineeringComposition<PlcUnit> { }

    public partial class PlcUnitProvider : EngineeringObject
    {
        public PlcUnitSystemGroup UnitGroup { get { return Child<PlcUnitSystemGroup>("UnitGroup") ?? Add("UnitGroup", new PlcUnitSystemGroup()); } }
    }

    public partial class PlcUnitSystemGroup : EngineeringObject
    {
        public PlcUnitComposition Units { get { return Composition<PlcUnitComposition>("Units"); } }
    }

    public partial class PlcUnit : EngineeringObject
    {
        public PlcTypeSystemGroup TypeGroup { get { return Child<PlcTypeSystemGroup>("TypeGroup") ?? Add("TypeGroup", new PlcTypeSystemGroup()); } }
        public PlcBlockSystemGroup BlockGroup { get { return Child<PlcBlockSystemGroup>("BlockGroup") ?? Add("BlockGroup", new PlcBlockSystemGroup()); } }
    }
}

namespace Siemens.Engineering.SW.Loader
{
    public enum TargetOption { Plc, PlcSim }

    /// <summary>Writes a loadable file naming the target and what it loads; an existing file is never replaced.</summary>
    public class LoadableProvider : EngineeringObject
    {
        public void GenerateLoadable(FileInfo file, IEnumerable<PlcUnit> units, TargetOption target)
        {
            Write(file, target, units.Select(u => "unit " + u.Name + ": " + string.Join(", ", Standin.Blocks(u.BlockGroup).Select(b => b.Name))));
        }

        public void GenerateLoadable(FileInfo file, IEnumerable<PlcBlock> blocks, TargetOption target)
        {
            var list = blocks.ToList();
            var inconsistent = list.FirstOrDefault(b => !b.IsConsistent);
            if (inconsistent != null) throw new EngineeringTargetInvocationException("Block '" + inconsistent.Name + "' is not compiled: compile it before generating a loadable.");
            Write(file, target, list.Select(b => "block " + b.Name + " " + Standin.Hash(b.Document ?? b.Name)));
        }

        void Write(FileInfo file, TargetOption target, IEnumerable<string> lines)
        {
            if (file.Exists) throw new EngineeringTargetInvocationException("Error when calling method 'GenerateLoadable' of type '" + GetType().FullName + "'. The file '" + file.FullName + "' already exists.");
            File.WriteAllText(file.FullName, "loadable for " + target + " of " + Parent?.ToString() + "\n" + string.Join("\n", lines) + "\n");
        }
    }
}

namespace Siemens.Engineering.HW
{
    public partial class Device : IShowable
    {
        public void ShowInEditor() { Set("ShownInEditor", true); }
    }
}

namespace Siemens.Engineering.SW.Tags
{
    public partial class PlcTagTable : IShowable
    {
        public void ShowInEditor() { Set("ShownInEditor", true); }
    }
}
