// Stand-in for the TIA Portal Openness API: the Version Control Interface of a project:
// workspaces in groups, objects mapped to files in a workspace's root folder, compare and sync.
// Not the real API; see Core.cs. A mapped object names its block ("Block"); the project side of a
// compare is what the block exports now, the workspace side is the file on disk.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Siemens.Engineering.SW.Blocks;

namespace Siemens.Engineering.VersionControl
{
    /// <summary>
    /// Keeps version-control state as named entries on engineering objects and copies block text
    /// between the project and files on disk. Creating a workspace needs a unique, non-empty name
    /// and creates its root folder. ExportObject checks the format against the workspace's
    /// comma-separated FileFormats list, records a mapped object by block name, then writes the
    /// file at once (.xml for SimaticML, else the lowercased format). A mapped object finds its
    /// block by climbing to the project and walking every descendant, taking the first block with
    /// that name. Status and sync compare or copy the file text against the block's Document, or
    /// its SimaticML text when Document is null. Synchronize throws when the block is gone;
    /// GetStatus throws only when both the block and the file are gone.
    /// </summary>
    public enum SynchronizationMode { ProjectToWorkspace, WorkspaceToProject }
    public enum CompareState { Identical, Different, OnlyInProject, OnlyInWorkspace }
    public enum CompareDetails { None, Content, FileMissing, ObjectMissing }
    public enum MappingState { Mapped, FileMissing, ObjectMissing }

    public class VersionControlInterface : EngineeringObject
    {
        public WorkspaceSystemGroup WorkspaceGroup { get { return Child<WorkspaceSystemGroup>("WorkspaceGroup"); } }
    }

    public class WorkspaceGroup : EngineeringObject
    {
        public WorkspaceComposition Workspaces { get { return Composition<WorkspaceComposition>("Workspaces"); } }
        public EngineeringComposition<WorkspaceUserGroup> Groups { get { return Composition<EngineeringComposition<WorkspaceUserGroup>>("Groups"); } }
    }

    public class WorkspaceSystemGroup : WorkspaceGroup { }
    public class WorkspaceUserGroup : WorkspaceGroup { }

    public class WorkspaceComposition : EngineeringComposition<Workspace>
    {
        public new Workspace Create(string name) { return Create(name, null, null); }
        public Workspace Create(string name, DirectoryInfo rootPath) { return Create(name, rootPath, null); }

        /// <summary>A new workspace; its root folder is created on disk.</summary>
        public Workspace Create(string name, DirectoryInfo rootPath, CultureInfo language)
        {
            if (string.IsNullOrEmpty(name) || Find(name) != null)
                throw new EngineeringTargetInvocationException("Error when calling method 'Create' of type '" + GetType().FullName + "'. The name '" + name + "' is empty or taken.");
            var made = new Workspace();
            made.Name = name;
            if (rootPath != null) { rootPath.Create(); made.Set("RootPath", rootPath.FullName); }
            if (language != null) made.Set("Language", language.Name);
            return Owner.Add(GroupName, made);
        }
    }

    public class Workspace : EngineeringObject
    {
        public MultilingualText Comment { get { return Child<MultilingualText>("Comment"); } }
        public DirectoryInfo RootPath { get { var p = Get<string>("RootPath"); return p == null ? null : new DirectoryInfo(p); } }
        public CultureInfo WorkspaceLanguage { get { var l = Get<string>("Language"); return l == null ? null : new CultureInfo(l); } }
        public DirectoryInfo GlobalLibraryPath { get { var p = Get<string>("GlobalLibraryPath"); return p == null ? null : new DirectoryInfo(p); } }
        public MappedObjectComposition MappedObjects { get { return Composition<MappedObjectComposition>("MappedObjects"); } }

        /// <summary>The formats the workspace stores a block in: its "FileFormats" list, SimaticML when it names none.</summary>
        public IEnumerable<string> GetSupportedFileFormats(PlcBlock block)
        {
            var listed = (Get<string>("FileFormats") ?? "SimaticML").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);
            return listed.ToList();
        }

        /// <summary>Writes the block to DIR/fileName.ext and maps it.</summary>
        public MappedObject ExportObject(PlcBlock block, DirectoryInfo directory, string fileName, string format)
        {
            if (!GetSupportedFileFormats(block).Contains(format))
                throw new EngineeringTargetInvocationException("Error when calling method 'ExportObject' of type '" + GetType().FullName + "'. Format '" + format + "' is not supported.");
            var made = new MappedObject();
            made.Set("Block", block.Name);
            made.Set("FileNameWithoutExtension", fileName);
            made.Set("DirectoryPath", directory.FullName);
            made.Set("FileFormat", format);
            MappedObjects.Owner.Add("MappedObjects", made);
            made.Synchronize(SynchronizationMode.ProjectToWorkspace);
            return made;
        }
    }

    public class MappedObjectComposition : EngineeringComposition<MappedObject>
    {
        public MappedObject Find(PlcBlock block) { return Items.OfType<MappedObject>().FirstOrDefault(m => m.Get<string>("Block") == block.Name); }
    }

    public class IndividualObjectCompareResult
    {
        public CompareState CompareState { get; internal set; }
        public CompareDetails IndividualObjectCompareDetails { get; internal set; }
    }

    public class SynchronizationResult
    {
        public MappingState MappingState { get; internal set; }
    }

    public class MappedObject : EngineeringObject
    {
        public string FileNameWithoutExtension { get { return Get<string>("FileNameWithoutExtension"); } }
        public DirectoryInfo DirectoryPath { get { var p = Get<string>("DirectoryPath"); return p == null ? null : new DirectoryInfo(p); } }
        public string FileFormat { get { return Get<string>("FileFormat"); } }

        string FilePath { get { return Path.Combine(DirectoryPath.FullName, FileNameWithoutExtension + (FileFormat == "SimaticML" ? ".xml" : "." + FileFormat.ToLowerInvariant())); } }

        // The block the object maps, anywhere in the project.
        PlcBlock Block()
        {
            IEngineeringObject root = this;
            while (root.Parent != null && !(root is Project)) root = root.Parent;
            return Walk((EngineeringObject)root).OfType<PlcBlock>().FirstOrDefault(b => b.Name == Get<string>("Block"));
        }

        static IEnumerable<EngineeringObject> Walk(EngineeringObject o)
        {
            yield return o;
            foreach (var child in o.Children.Values.SelectMany(g => g).ToList())
                foreach (var d in Walk(child)) yield return d;
        }

        static string Content(PlcBlock block) { return block.Document ?? SimaticML(block).ToString(); }

        public IndividualObjectCompareResult GetStatus()
        {
            var block = Block();
            bool file = File.Exists(FilePath);
            if (block == null && !file) throw new EngineeringException("Neither the block '" + Get<string>("Block") + "' nor the file '" + FilePath + "' exists.");
            if (block == null) return new IndividualObjectCompareResult { CompareState = CompareState.OnlyInWorkspace, IndividualObjectCompareDetails = CompareDetails.ObjectMissing };
            if (!file) return new IndividualObjectCompareResult { CompareState = CompareState.OnlyInProject, IndividualObjectCompareDetails = CompareDetails.FileMissing };
            bool same = File.ReadAllText(FilePath) == Content(block);
            return new IndividualObjectCompareResult { CompareState = same ? CompareState.Identical : CompareState.Different, IndividualObjectCompareDetails = same ? CompareDetails.None : CompareDetails.Content };
        }

        public SynchronizationResult GetChildStatus()
        {
            return new SynchronizationResult { MappingState = Block() == null ? MappingState.ObjectMissing : (File.Exists(FilePath) ? MappingState.Mapped : MappingState.FileMissing) };
        }

        public void Synchronize(SynchronizationMode mode)
        {
            var block = Block();
            if (block == null) throw new EngineeringException("The block '" + Get<string>("Block") + "' no longer exists in the project.");
            if (mode == SynchronizationMode.ProjectToWorkspace)
            {
                Directory.CreateDirectory(DirectoryPath.FullName);
                File.WriteAllText(FilePath, Content(block));
            }
            else
            {
                if (!File.Exists(FilePath)) throw new EngineeringException("The file '" + FilePath + "' does not exist.");
                block.Document = File.ReadAllText(FilePath);
            }
        }
    }
}
