// Stand-in for the TIA Portal Openness API: download to a target or a folder, station upload, station
// fingerprints and software comparison, with the questions they ask. See Core.cs and Online.cs.
//
// The target CPU's facts sit on its target interface in the state file: OperatingState="Run" (the
// download asks to stop it, and afterwards to start it), Password="..." (the download asks for it).
// A software download keeps a copy of the PLC software under the CPU's OnlineProvider (group
// Loaded), which CompareToOnline compares against. An upload adds the station to the project.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using Siemens.Engineering.Compare;
using Siemens.Engineering.Connection;
using Siemens.Engineering.Download.Configurations;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.Online;
using Siemens.Engineering.Online.Configurations;
using Siemens.Engineering.SW;
using Siemens.Engineering.Upload.Configurations;

namespace Siemens.Engineering.Download
{
    [Flags]
    public enum DownloadOptions { None = 0, Hardware = 1, Software = 2 }

    public enum DownloadResultState { Success, Information, Warning, Error }

    public delegate void DownloadConfigurationDelegate(DownloadConfiguration configuration);

    public class DownloadResultMessage
    {
        public string Message { get; internal set; }
        public DownloadResultState State { get; internal set; }
        public IList<DownloadResultMessage> Messages { get; internal set; }
    }

    public class DownloadResult
    {
        public DownloadResultState State { get; internal set; }
        public int ErrorCount { get; internal set; }
        public int WarningCount { get; internal set; }
        public IList<DownloadResultMessage> Messages { get; internal set; }

        internal DownloadResult() { Messages = new List<DownloadResultMessage>(); }

        internal void Add(DownloadResultState state, string text, string owner = null)
        {
            var message = new DownloadResultMessage { Message = text, State = state };
            if (owner != null) message = new DownloadResultMessage { Message = owner, State = state, Messages = new List<DownloadResultMessage> { message } };
            Messages.Add(message);
            if (state == DownloadResultState.Error) ErrorCount++;
            if (state == DownloadResultState.Warning) WarningCount++;
            if (state > State) State = state;
        }
    }

    public class DownloadProvider : EngineeringObject
    {
        // The item's own download configuration, else the one its online provider connects through.
        public ConnectionConfiguration Configuration
        {
            get
            {
                var own = Child<ConnectionConfiguration>("Configuration");
                var online = own == null && Parent != null ? Parent.GetService<OnlineProvider>() : null;
                return own ?? (online == null ? null : online.Configuration);
            }
        }

        public DownloadResult Download(IConfiguration target, DownloadConfigurationDelegate preDownloadConfiguration,
            DownloadConfigurationDelegate postDownloadConfiguration, DownloadOptions options)
        {
            if (Configuration == null)
                throw new EngineeringTargetInvocationException("Error when calling method 'Download' of type '" + GetType().FullName + "'. There is no connection configuration.");
            var ti = Configuration.Own(target, "Download", GetType());
            ConnectionConfiguration.Reach(ti, "Download", GetType());
            var result = new DownloadResult();

            if (ti.Get<string>("Password") != null)
            {
                var ask = new DownloadPasswordConfiguration { Message = "The module '" + ti.Name + "' is protected: enter its password." };
                preDownloadConfiguration(ask);
                if (ask.Password != ti.Get<string>("Password"))
                {
                    result.Add(DownloadResultState.Error, "Access denied: the password is wrong.", ti.Name);
                    return result;
                }
            }
            if (ti.Get<string>("OperatingState") == "Run")
            {
                var stop = new StopModules { Message = "The module '" + ti.Name + "' is in RUN: stop it for the download?" };
                preDownloadConfiguration(stop);
                if (stop.CurrentSelection != StopModulesSelections.StopAll)
                {
                    result.Add(DownloadResultState.Error, "The module is in RUN and was not stopped: nothing was loaded.", ti.Name);
                    return result;
                }
                ti.Set("OperatingState", "Stop");
            }

            if (options == DownloadOptions.None)
                result.Add(DownloadResultState.Error, "Nothing to download: the options name neither hardware nor software.", ti.Name);
            if ((options & DownloadOptions.Hardware) != 0)
            {
                string station = Station(Parent);
                // In this stub a hardware download only records the station's name on the target
                // interface, while TIA Portal transfers the hardware configuration to the device.
                ti.Set("LoadedHardware", station);
                result.Add(DownloadResultState.Success, "Hardware configuration of '" + station + "' loaded to '" + ti.Name + "'.");
            }
            if ((options & DownloadOptions.Software) != 0)
            {
                var plc = Software(Parent);
                if (plc == null) result.Add(DownloadResultState.Warning, "No PLC software on '" + Parent + "' to load.", ti.Name);
                else
                {
                    foreach (string loaded in Loaded(plc)) result.Add(DownloadResultState.Success, "Loaded " + loaded + ".");
                    var online = Parent.GetService<OnlineProvider>();
                    if (online != null)
                    {
                        // In this stub a software download only replaces the online provider's
                        // Loaded group with a copy of the PLC software, which CompareToOnline
                        // later compares against, while TIA Portal loads the software into the
                        // CPU.
                        online.Group("Loaded").Clear();
                        online.Add("Loaded", StandinState.Read(StandinState.Write(plc)));
                    }
                }
            }

            if (ti.Get<string>("OperatingState") != "Run")
            {
                var start = new StartModules { Message = "Start the module '" + ti.Name + "' after the download?" };
                postDownloadConfiguration(start);
                if (start.CurrentSelection == StartModulesSelections.StartModule) ti.Set("OperatingState", "Run");
            }
            return result;
        }

        // A folder download writes what a card would hold: one file naming what was loaded.
        public DownloadResult Download(DirectoryInfo folder, DownloadConfigurationDelegate configurationDelegate)
        {
            if (!folder.Exists)
                throw new EngineeringTargetInvocationException("Error when calling method 'Download' of type '" + GetType().FullName + "'. The folder '" + folder.FullName + "' does not exist.");
            var result = new DownloadResult();
            var plc = Software(Parent);
            var lines = new List<string> { "Download of '" + Station(Parent) + "' / '" + Parent + "'" };
            if (plc != null) lines.AddRange(Loaded(plc));
            string file = Path.Combine(folder.FullName, (Parent as EngineeringObject).Name + ".download.txt");
            File.WriteAllLines(file, lines);
            result.Add(DownloadResultState.Success, "Written '" + file + "' (" + (lines.Count - 1) + " object(s)).");
            return result;
        }

        internal static string Station(IEngineeringObject item)
        {
            while (item != null && !(item is Device)) item = item.Parent;
            return item == null ? null : ((Device)item).Name;
        }

        static PlcSoftware Software(IEngineeringObject item)
        {
            var container = item == null ? null : item.GetService<SoftwareContainer>();
            return container == null ? null : container.Software as PlcSoftware;
        }

        // Every named object of the software that is not a folder, as "Type 'Name'".
        static IEnumerable<string> Loaded(EngineeringObject o)
        {
            foreach (var child in o.Children.Values.SelectMany(g => g))
            {
                if (!child.GetType().Name.EndsWith("Group", StringComparison.Ordinal) && child.Name != null)
                    yield return child.GetType().Name + " '" + child.Name + "'";
                foreach (string inner in Loaded(child)) yield return inner;
            }
        }
    }
}

namespace Siemens.Engineering.Download.Configurations
{
    /// <summary>A question asked before or after a download.</summary>
    public abstract class DownloadConfiguration
    {
        public string Message { get; internal set; }
    }

    public enum StopModulesSelections { NoAction, StopAll }
    public enum StartModulesSelections { NoAction, StartModule }

    public class StopModules : DownloadConfiguration
    {
        public StopModulesSelections CurrentSelection { get; set; }
    }

    public class StartModules : DownloadConfiguration
    {
        public StartModulesSelections CurrentSelection { get; set; }
    }

    public class DownloadPasswordConfiguration : DownloadConfiguration
    {
        internal string Password;
        public void SetPassword(SecureString password) { Password = Standin.Plain(password); }
    }
}

namespace Siemens.Engineering.Upload
{
    public enum UploadResultState { Success, Information, Warning, Error }

    public delegate void UploadConfigurationDelegate(UploadConfiguration configuration);

    public class UploadResultMessage
    {
        public string Message { get; internal set; }
    }

    public class UploadResult
    {
        public UploadResultState State { get; internal set; }
        public int ErrorCount { get; internal set; }
        public int WarningCount { get; internal set; }
        public IList<UploadResultMessage> Messages { get; internal set; }
        public Device UploadedStation { get; internal set; }
    }

    public class StationUploadProvider : EngineeringObject
    {
        public ConnectionConfiguration Configuration { get { return Child<ConnectionConfiguration>("Configuration"); } }

        // The device that answers at the address becomes a new station of the project, under a free name.
        public UploadResult StationUpload(ConfigurationAddress address, UploadConfigurationDelegate configurationDelegate)
        {
            var found = ConfigurationAccessibleDevice.At(Configuration, address, "StationUpload", GetType());
            var result = new UploadResult { Messages = new List<UploadResultMessage>() };
            if (found.Get<string>("Password") != null)
            {
                var ask = new UploadPasswordConfiguration { Message = "The module '" + found.Name + "' is protected: enter its password." };
                configurationDelegate(ask);
                if (ask.Password != found.Get<string>("Password"))
                {
                    result.State = UploadResultState.Error;
                    result.ErrorCount = 1;
                    result.Messages.Add(new UploadResultMessage { Message = "Access denied to '" + found.Name + "': the password is wrong." });
                    return result;
                }
            }
            IEngineeringObject at = this;
            while (at != null && !(at is Project)) at = at.Parent;
            var project = at as Project;
            if (project == null)
                throw new EngineeringTargetInvocationException("Error when calling method 'StationUpload' of type '" + GetType().FullName + "'. No project is open.");
            var taken = new HashSet<string>(project.Devices.Select(d => d.Name));
            string name = found.Name;
            for (int i = 1; taken.Contains(name); i++) name = found.Name + "_" + i;
            // In this stub the uploaded station is a new device with one device item of the same
            // name and at most a type identifier, while TIA Portal's station upload reads the
            // station's configuration from the device.
            var device = new Device();
            device.Name = name;
            if (found.Get<string>("TypeIdentifier") != null) device.Set("TypeIdentifier", found.Get<string>("TypeIdentifier"));
            var item = new DeviceItem();
            item.Name = name;
            device.Add("DeviceItems", item);
            project.Add("Devices", device);
            result.UploadedStation = device;
            result.Messages.Add(new UploadResultMessage { Message = "Uploaded station '" + name + "' from " + found.Address + "." });
            return result;
        }
    }
}

namespace Siemens.Engineering.Upload.Configurations
{
    public abstract class UploadConfiguration
    {
        public string Message { get; internal set; }
    }

    public class UploadPasswordConfiguration : UploadConfiguration
    {
        internal string Password;
        public void SetPassword(SecureString password) { Password = Standin.Plain(password); }
    }
}

namespace Siemens.Engineering.FingerprintData
{
    public class FingerprintDataItem : EngineeringObject
    {
        public string FingerprintDataIdentifier { get { return Get<string>("FingerprintDataIdentifier"); } }
        public string FingerprintDataValue { get { return Get<string>("FingerprintDataValue"); } }
    }

    public class FingerprintDataResult
    {
        public IList<FingerprintDataItem> FingerprintDataItems { get; internal set; }
    }

    /// <summary>A portal service: reads the fingerprints a device at an address reports.</summary>
    public class FingerprintDataProvider : EngineeringObject
    {
        public ConnectionConfiguration Configuration { get { return Child<ConnectionConfiguration>("Configuration"); } }

        public FingerprintDataResult GetFingerprintData(ConfigurationAddress address, OnlineConfigurationDelegate configurationDelegate)
        {
            var found = ConfigurationAccessibleDevice.At(Configuration, address, "GetFingerprintData", GetType());
            if (found.Attributes.ContainsKey("CertificateTrusted") && !found.Get<bool>("CertificateTrusted"))
                throw new EngineeringTargetInvocationException("Error when calling method 'GetFingerprintData' of type '" + GetType().FullName +
                    "'. The certificate of the device at '" + found.Address + "' is not trusted.");
            return new FingerprintDataResult { FingerprintDataItems = found.Group("FingerprintData").OfType<FingerprintDataItem>().ToList() };
        }
    }
}

namespace Siemens.Engineering.Compare
{
    public enum CompareResultState { ObjectsIdentical, ObjectsDifferent, LeftMissing, RightMissing, FolderContentsIdentical, FolderContentsDifferent }

    public interface ISoftwareCompareTarget { }

    public class CompareResultElement
    {
        public string LeftName { get; internal set; }
        public string RightName { get; internal set; }
        public CompareResultState ComparisonResult { get; internal set; }
        public string DetailedInformation { get; internal set; }
        public IList<CompareResultElement> Elements { get; internal set; }

        // Children are paired by group, type and name; a pair differs when an attribute (other than
        // the name) or the document differs, or when a child differs. The services the stand-in adds
        // to an object are not its parts.
        internal static CompareResultElement Of(EngineeringObject left, EngineeringObject right)
        {
            var e = new CompareResultElement { LeftName = left == null ? null : left.Name, RightName = right == null ? null : right.Name, Elements = new List<CompareResultElement>() };
            if (left == null || right == null)
            {
                e.ComparisonResult = left == null ? CompareResultState.LeftMissing : CompareResultState.RightMissing;
                return e;
            }
            var keys = Keys(left).Concat(Keys(right)).Distinct().ToList();
            foreach (string key in keys) e.Elements.Add(Of(Find(left, key), Find(right, key)));
            var own = Differences(left, right);
            bool folder = left.GetType().Name.EndsWith("Group", StringComparison.Ordinal) || left is Software;
            bool inner = e.Elements.Any(c => c.ComparisonResult != CompareResultState.ObjectsIdentical && c.ComparisonResult != CompareResultState.FolderContentsIdentical);
            e.ComparisonResult = folder
                ? (own.Count == 0 && !inner ? CompareResultState.FolderContentsIdentical : CompareResultState.FolderContentsDifferent)
                : (own.Count == 0 && !inner ? CompareResultState.ObjectsIdentical : CompareResultState.ObjectsDifferent);
            if (own.Count > 0) e.DetailedInformation = "Differs in " + string.Join(", ", own) + ".";
            return e;
        }

        static IEnumerable<string> Keys(EngineeringObject o)
        {
            return o.Children.Where(g => g.Key != "Services").SelectMany(g => g.Value.Select(c => g.Key + "/" + c.GetType().Name + "/" + c.Name));
        }

        static EngineeringObject Find(EngineeringObject o, string key)
        {
            return o.Children.SelectMany(g => g.Value.Select(c => new { k = g.Key + "/" + c.GetType().Name + "/" + c.Name, c })).Where(x => x.k == key).Select(x => x.c).FirstOrDefault();
        }

        static List<string> Differences(EngineeringObject left, EngineeringObject right)
        {
            var names = left.Attributes.Keys.Concat(right.Attributes.Keys).Where(k => k != "Name").Distinct().OrderBy(k => k, StringComparer.Ordinal);
            var diff = names.Where(k =>
            {
                object a, b;
                left.Attributes.TryGetValue(k, out a);
                right.Attributes.TryGetValue(k, out b);
                return StandinState.Text(a) != StandinState.Text(b);
            }).ToList();
            if (left.Document != right.Document) diff.Add("its document");
            return diff;
        }
    }

    public class CompareResult
    {
        public CompareResultElement RootElement { get; internal set; }
    }
}

namespace Siemens.Engineering.SW
{
    public partial class PlcSoftware : ISoftwareCompareTarget
    {
        public CompareResult CompareTo(ISoftwareCompareTarget compareTarget)
        {
            return new CompareResult { RootElement = CompareResultElement.Of(this, compareTarget as EngineeringObject) };
        }

        // Against what the last software download left in the CPU (nothing: all missing on the right).
        public CompareResult CompareToOnline()
        {
            IEngineeringObject at = Parent;
            while (at != null && !(at is DeviceItem)) at = at.Parent;
            var online = at == null ? null : at.GetService<OnlineProvider>();
            if (online == null || online.State != OnlineState.Online)
                throw new EngineeringTargetInvocationException("Error when calling method 'CompareToOnline' of type '" + GetType().FullName + "'. The PLC is not online.");
            var loaded = online.Group("Loaded").OfType<PlcSoftware>().FirstOrDefault();
            return new CompareResult { RootElement = CompareResultElement.Of(this, loaded) };
        }
    }
}
