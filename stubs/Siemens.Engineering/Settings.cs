// Stand-in for the TIA Portal Openness API: the portal's settings folders (Siemens.Engineering.Settings)
// and the project's system diagnostics settings with their .dat export and import
// (Siemens.Engineering.HW.Systemdiagnostics.Settings). Not the real API; see Core.cs.
//
// In the state file <TiaPortal><SettingsFolders><TiaPortalSettingsFolder Name="General"> holds
// <Settings><TiaPortalSetting Name="UserName" Value="..."/></Settings> and <Folders>; a setting whose
// value is a culture says ValueType="CultureInfo". The project's <Services> hold a
// SystemdiagnosticsSettingsDataProvider whose attributes are the settings; the .dat file is the
// stand-in's own table of them (StandinTable).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Siemens.Engineering.Settings;

namespace Siemens.Engineering
{
    public partial class TiaPortal
    {
        public TiaPortalSettingsFolderComposition SettingsFolders { get { return Composition<TiaPortalSettingsFolderComposition>("SettingsFolders"); } }
    }
}

namespace Siemens.Engineering.Settings
{
    public class TiaPortalSettingsFolderComposition : EngineeringComposition<TiaPortalSettingsFolder> { }
    public class TiaPortalSettingComposition : EngineeringComposition<TiaPortalSetting> { }

    public class TiaPortalSettingsFolder : EngineeringObject
    {
        public TiaPortalSettingComposition Settings { get { return Composition<TiaPortalSettingComposition>("Settings"); } }
        public TiaPortalSettingsFolderComposition Folders { get { return Composition<TiaPortalSettingsFolderComposition>("Folders"); } }
    }

    /// <summary>One setting; its value keeps its native type (bool, number, text, CultureInfo) and takes no other.</summary>
    public class TiaPortalSetting : EngineeringObject
    {
        public object Value
        {
            get
            {
                object v;
                Attributes.TryGetValue("Value", out v);
                if (v != null && Get<string>("ValueType") == "CultureInfo") return CultureInfo.GetCultureInfo(System.Convert.ToString(v, CultureInfo.InvariantCulture));
                return v;
            }
            set
            {
                object current = Value;
                if (current != null && (value == null || value.GetType() != current.GetType()))
                    throw new EngineeringTargetInvocationException("Error when calling method 'set_Value' of type '" + GetType().FullName + "'. The setting '" + Name + "' takes a " + current.GetType().Name + ", not " + (value == null ? "null" : "a " + value.GetType().Name) + ".");
                Set("Value", value is CultureInfo culture ? culture.Name : value);
            }
        }
    }
}

namespace Siemens.Engineering.HW.Systemdiagnostics.Settings
{
    public enum SystemdiagnosticsSettingsExportImportResultState { Success, Warning, Error }

    public class SystemdiagnosticsSettingsExportImportResult
    {
        public SystemdiagnosticsSettingsExportImportResultState State { get; internal set; }
    }

    /// <summary>The project's system diagnostics settings, written to and read back from a .dat file.</summary>
    public class SystemdiagnosticsSettingsDataProvider : EngineeringObject
    {
        const string Title = "system diagnostics settings";

        public SystemdiagnosticsSettingsExportImportResult Export(FileInfo path)
        {
            if (!path.Extension.Equals(".dat", StringComparison.OrdinalIgnoreCase))
                throw new EngineeringTargetInvocationException("Error when calling method 'Export' of type '" + GetType().FullName + "'. The file must be a .dat file.");
            StandinTable.Write(path, Title, new[] { "Setting", "Value" },
                Attributes.Where(a => a.Key != "Name").Select(a => (IList<string>)new[] { a.Key, StandinState.Text(a.Value) }));
            return new SystemdiagnosticsSettingsExportImportResult { State = SystemdiagnosticsSettingsExportImportResultState.Success };
        }

        // The file's settings replace the project's; a setting the file leaves out stays.
        public SystemdiagnosticsSettingsExportImportResult Import(FileInfo path)
        {
            List<string> columns;
            var rows = StandinTable.Read(path, Title, "Error when calling method 'Import' of type '" + GetType().FullName + "'. ", out columns, "Setting", "Value");
            foreach (var row in rows.Where(r => r["Setting"].Length > 0)) Attributes[row["Setting"]] = StandinState.Infer(row["Value"]);
            return new SystemdiagnosticsSettingsExportImportResult { State = SystemdiagnosticsSettingsExportImportResultState.Success };
        }
    }
}
