// Stand-in for the S7-PLCSIM Advanced runtime API (Siemens.Simatic.Simulation.Runtime), which only
// exists where PLCSIM Advanced is installed. It is not the real API: a registered instance is a file
// <Name>.xml in the folder PLCSIM_STANDIN names (default: plcsim-standin under the user's local
// application data folder), holding its operating state and mode, clock and addresses; its process
// image (inputs, outputs, markers) lives in memory.xml under its storage path, so a write in one run
// reads back in the next, and archiving or restoring the storage path carries the memory with it.
//
//   <Instance OperatingState="Run" OperatingMode="Default" ScaleFactor="1"
//             SystemTime="2026-12-15T10:00:00.0000000Z" ControllerIP="127.0.0.1"
//             InputSize="1024" OutputSize="1024" MarkerSize="1024" />
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Siemens.Simatic.Simulation.Runtime
{
    /// <summary>
    /// Keeps each instance as an XML file of attributes in a folder set by an environment variable,
    /// and its input, output and marker bytes in memory.xml under its storage path. Every setter
    /// and state change rewrites the instance file at once. Every area write rewrites memory.xml,
    /// storing each area as hex with trailing zero bytes dropped, and loading pads each area back
    /// to its configured size (1024 when unset). Instance IDs are positions in the ordinal-sorted
    /// file list, so they shift as instances come and go. PowerOn needs Off, Run and Stop need
    /// anything but Off, and archive and restore refuse Run. StartProcessing needs a non-default
    /// mode and advances the clock by ns/100 ticks, so 1,500 ns gives 15 ticks.
    /// </summary>
    public enum EOperatingState { InvalidOperatingState, Off, Booting, Stop, Startup, Run, Freeze, ShuttingDown, Hold }

    public enum EOperatingMode { Default, SingleStep, TimespanSynchronized }

    public class SimulationRuntimeException : Exception
    {
        public SimulationRuntimeException(string message) : base(message) { }
    }

    public struct SInstanceInfo
    {
        public int ID;
        public string Name;
    }

    public interface IIOArea
    {
        uint AreaSize { get; }
        bool ReadBit(uint offset, byte bit);
        byte ReadByte(uint offset);
        byte[] ReadBytes(uint offset, uint bytes);
        void WriteBit(uint offset, byte bit, bool value);
        void WriteByte(uint offset, byte value);
        void WriteBytes(uint offset, byte[] data);
    }

    public interface IInstance
    {
        string Name { get; }
        string[] ControllerIP { get; }
        IIOArea InputArea { get; }
        IIOArea OutputArea { get; }
        IIOArea MarkerArea { get; }
        string StoragePath { get; }
        EOperatingState OperatingState { get; }
        EOperatingMode OperatingMode { get; set; }
        double ScaleFactor { get; set; }
        DateTime SystemTime { get; set; }
        long OverwrittenMinimalCycleTime_ns { get; set; }
        void PowerOn(uint timeoutMs);
        void PowerOff(uint timeoutMs);
        void Run(uint timeoutMs);
        void Stop(uint timeoutMs);
        void ArchiveStorage(string file);
        void RetrieveStorage(string file);
        void CleanupStoragePath();
        void StartProcessing(long ns);
    }

    public static class SimulationRuntimeManager
    {
        internal static string Folder
        {
            get
            {
                string named = Environment.GetEnvironmentVariable("PLCSIM_STANDIN");
                return !string.IsNullOrEmpty(named) ? named
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "plcsim-standin");
            }
        }

        /// <summary>The registered instances: one per file in the stand-in folder.</summary>
        public static SInstanceInfo[] RegisteredInstanceInfo
        {
            get
            {
                if (!Directory.Exists(Folder)) return new SInstanceInfo[0];
                return Directory.GetFiles(Folder, "*.xml").OrderBy(f => f, StringComparer.Ordinal)
                    .Select((f, i) => new SInstanceInfo { ID = i, Name = Path.GetFileNameWithoutExtension(f) }).ToArray();
            }
        }

        public static IInstance CreateInterface(string instanceName)
        {
            if (string.IsNullOrEmpty(instanceName))
                throw new SimulationRuntimeException("CreateInterface: no instance name given.");
            string file = Path.Combine(Folder, instanceName + ".xml");
            if (!File.Exists(file))
                throw new SimulationRuntimeException("No instance named '" + instanceName + "' is registered with the runtime manager.");
            return new Instance(instanceName, file);
        }
    }

    sealed class Instance : IInstance
    {
        readonly string file;
        readonly XElement state;
        readonly Dictionary<string, byte[]> memory = new Dictionary<string, byte[]>();

        internal Instance(string name, string file)
        {
            Name = name;
            this.file = file;
            state = XDocument.Load(file).Root;
            LoadMemory();
        }

        public string Name { get; private set; }

        string Attr(string name, string fallback)
        {
            var a = state.Attribute(name);
            return a == null ? fallback : a.Value;
        }

        void SetAttr(string name, string value)
        {
            state.SetAttributeValue(name, value);
            new XDocument(state).Save(file);
        }

        public string[] ControllerIP
        {
            get { return Attr("ControllerIP", "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries); }
        }

        public string StoragePath
        {
            get { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), Attr("StoragePath", Name + ".storage"))); }
        }

        public EOperatingState OperatingState
        {
            get { return (EOperatingState)Enum.Parse(typeof(EOperatingState), Attr("OperatingState", "Off"), true); }
        }

        public EOperatingMode OperatingMode
        {
            get { return (EOperatingMode)Enum.Parse(typeof(EOperatingMode), Attr("OperatingMode", "Default"), true); }
            set { SetAttr("OperatingMode", value.ToString()); }
        }

        public double ScaleFactor
        {
            get { return double.Parse(Attr("ScaleFactor", "1"), CultureInfo.InvariantCulture); }
            set
            {
                if (!(value > 0) || value > 100)
                    throw new SimulationRuntimeException("ScaleFactor " + value.ToString(CultureInfo.InvariantCulture) + " is out of range (above 0, at most 100).");
                SetAttr("ScaleFactor", value.ToString("R", CultureInfo.InvariantCulture));
            }
        }

        public DateTime SystemTime
        {
            get { return DateTime.Parse(Attr("SystemTime", "2000-01-01T00:00:00.0000000Z"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind); }
            set { SetAttr("SystemTime", value.ToString("o", CultureInfo.InvariantCulture)); }
        }

        public long OverwrittenMinimalCycleTime_ns
        {
            get { return long.Parse(Attr("OverwrittenMinimalCycleTime_ns", "0"), CultureInfo.InvariantCulture); }
            set
            {
                if (value < 0) throw new SimulationRuntimeException("OverwrittenMinimalCycleTime_ns cannot be negative.");
                SetAttr("OverwrittenMinimalCycleTime_ns", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        void Require(bool ok, string call)
        {
            if (!ok) throw new SimulationRuntimeException(call + " is not allowed in the current operating state " + OperatingState + ".");
        }

        /// <summary>
        /// The timeout is ignored here and the state changes at once, whereas the real runtime
        /// waits up to that many milliseconds for the change.
        /// </summary>
        public void PowerOn(uint timeoutMs)
        {
            Require(OperatingState == EOperatingState.Off, "PowerOn");
            SetAttr("OperatingState", "Stop");
        }

        public void PowerOff(uint timeoutMs) { SetAttr("OperatingState", "Off"); }

        public void Run(uint timeoutMs)
        {
            Require(OperatingState != EOperatingState.Off, "Run");
            SetAttr("OperatingState", "Run");
        }

        public void Stop(uint timeoutMs)
        {
            Require(OperatingState != EOperatingState.Off, "Stop");
            SetAttr("OperatingState", "Stop");
        }

        // The storage path is archived as one zip file; restoring it replaces the storage path, and
        // with it the process image.
        public void ArchiveStorage(string target)
        {
            Require(OperatingState != EOperatingState.Run, "ArchiveStorage");
            Directory.CreateDirectory(StoragePath);
            SaveMemory();
            if (File.Exists(target)) File.Delete(target);
            ZipFile.CreateFromDirectory(StoragePath, target);
        }

        public void RetrieveStorage(string source)
        {
            Require(OperatingState != EOperatingState.Run, "RetrieveStorage");
            if (!File.Exists(source)) throw new SimulationRuntimeException("RetrieveStorage: the archive '" + source + "' does not exist.");
            CleanupStoragePath();
            ZipFile.ExtractToDirectory(source, StoragePath);
            LoadMemory();
        }

        public void CleanupStoragePath()
        {
            if (Directory.Exists(StoragePath)) Directory.Delete(StoragePath, true);
            Directory.CreateDirectory(StoragePath);
            LoadMemory();
        }

        // Virtual time only moves in the single-step and synchronized modes, by exactly the slice.
        public void StartProcessing(long ns)
        {
            if (OperatingMode == EOperatingMode.Default)
                throw new SimulationRuntimeException("StartProcessing needs the operating mode SingleStep or TimespanSynchronized (now Default).");
            if (ns <= 0) throw new SimulationRuntimeException("StartProcessing needs a positive number of nanoseconds.");
            SystemTime = SystemTime.AddTicks(ns / 100);
        }

        public IIOArea InputArea { get { return new Area(this, "Input"); } }
        public IIOArea OutputArea { get { return new Area(this, "Output"); } }
        public IIOArea MarkerArea { get { return new Area(this, "Marker"); } }

        string MemoryFile { get { return Path.Combine(StoragePath, "memory.xml"); } }

        void LoadMemory()
        {
            XElement saved = File.Exists(MemoryFile) ? XDocument.Load(MemoryFile).Root : null;
            foreach (string area in new[] { "Input", "Output", "Marker" })
            {
                var bytes = new byte[uint.Parse(Attr(area + "Size", "1024"), CultureInfo.InvariantCulture)];
                string hex = saved == null ? null : (string)saved.Element(area);
                for (int i = 0; hex != null && i + 1 < hex.Length && i / 2 < bytes.Length; i += 2)
                    bytes[i / 2] = byte.Parse(hex.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                memory[area] = bytes;
            }
        }

        internal void SaveMemory()
        {
            Directory.CreateDirectory(StoragePath);
            new XDocument(new XElement("Memory", memory.Select(kv =>
            {
                int used = kv.Value.Length;
                while (used > 0 && kv.Value[used - 1] == 0) used--;
                return new XElement(kv.Key, BitConverter.ToString(kv.Value, 0, used).Replace("-", ""));
            }))).Save(MemoryFile);
        }

        sealed class Area : IIOArea
        {
            readonly Instance owner;
            readonly string name;

            internal Area(Instance owner, string name)
            {
                this.owner = owner;
                this.name = name;
            }

            byte[] Bytes { get { return owner.memory[name]; } }
            public uint AreaSize { get { return (uint)Bytes.Length; } }

            void Check(uint offset, uint count)
            {
                if ((ulong)offset + count > AreaSize)
                    throw new SimulationRuntimeException("Offset " + offset + " (+" + count + ") is outside the " + name + " area (" + AreaSize + " bytes).");
            }

            public bool ReadBit(uint offset, byte bit)
            {
                Check(offset, 1);
                return (Bytes[offset] & (1 << bit)) != 0;
            }

            public byte ReadByte(uint offset)
            {
                Check(offset, 1);
                return Bytes[offset];
            }

            public byte[] ReadBytes(uint offset, uint bytes)
            {
                Check(offset, bytes);
                return Bytes.Skip((int)offset).Take((int)bytes).ToArray();
            }

            public void WriteBit(uint offset, byte bit, bool value)
            {
                Check(offset, 1);
                if (bit > 7) throw new SimulationRuntimeException("Bit " + bit + " is not 0-7.");
                Bytes[offset] = value ? (byte)(Bytes[offset] | (1 << bit)) : (byte)(Bytes[offset] & ~(1 << bit));
                owner.SaveMemory();
            }

            public void WriteByte(uint offset, byte value)
            {
                Check(offset, 1);
                Bytes[offset] = value;
                owner.SaveMemory();
            }

            public void WriteBytes(uint offset, byte[] data)
            {
                Check(offset, (uint)data.Length);
                Array.Copy(data, 0, Bytes, offset, data.Length);
                owner.SaveMemory();
            }
        }
    }
}
