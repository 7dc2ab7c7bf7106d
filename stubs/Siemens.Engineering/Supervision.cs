// Stand-in for the TIA Portal Openness API: ProDiag supervisions of function blocks and the PLC's
// supervision settings, with the services that move them through files. The "xlsx" and "dat"
// files are the stand-in's plain tables (StandinTable, AlarmTexts.cs); an import reads them back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Supervision;

namespace Siemens.Engineering.SW.Blocks
{
    public partial class FB
    {
        public SupervisionComposition Supervisions { get { return Composition<SupervisionComposition>("Supervisions"); } }
    }
}

namespace Siemens.Engineering.SW.TechnologyObjects
{
    // Nothing here is called; Supervisions.cs imports the namespace, so it holds this one type.
    public partial class TechnologicalInstanceDB : DataBlock { }
}

namespace Siemens.Engineering.SW.Supervision
{
    public class SupervisionComposition : EngineeringComposition<Supervision> { }

    /// <summary>One supervision of an FB: its attributes are whatever the state file or import gives it.</summary>
    public class Supervision : EngineeringObject { }

    public enum SupervisionXlsxResultState { Success, Warning, Error }

    public class SupervisionXlsxResult : EngineeringObject
    {
        public SupervisionXlsxResultState State { get { return Get<SupervisionXlsxResultState>("State"); } }
        public string LogFilePath { get { return Get<string>("LogFilePath"); } }
    }

    /// <summary>The PLC's service that moves the supervisions of all its FBs through an xlsx file.</summary>
    public class SupervisionProvider : EngineeringObject
    {
        const string Title = "supervisions";

        // Every FB with its folder path ("Folder/Sub/FB"), the folders walked in order.
        IEnumerable<KeyValuePair<string, FB>> Blocks(PlcBlockGroup group, string prefix)
        {
            foreach (var fb in group.Blocks.OfType<FB>()) yield return new KeyValuePair<string, FB>(prefix + fb.Name, fb);
            foreach (PlcBlockUserGroup sub in group.Groups)
                foreach (var b in Blocks(sub, prefix + sub.Name + "/")) yield return b;
        }

        List<KeyValuePair<string, FB>> AllBlocks() { return Blocks(((PlcSoftware)Parent).BlockGroup, "").ToList(); }

        /// <summary>One row per supervision: the FB's path, then the supervision's attributes.</summary>
        public SupervisionXlsxResult ExportSupervisionsToXlsx(FileInfo path)
        {
            var all = AllBlocks().SelectMany(b => b.Value.Supervisions.Select(s => new KeyValuePair<string, Supervision>(b.Key, s))).ToList();
            var columns = new List<string> { "Block" };
            columns.AddRange(all.SelectMany(s => s.Value.Attributes.Keys).Distinct());
            StandinTable.Write(path, Title, columns, all.Select(s => (IList<string>)new[] { s.Key }.Concat(columns.Skip(1).Select(c => StandinTable.Text(s.Value, c))).ToList()));
            return Result(path, new List<string> { "Info: " + all.Count + " supervisions exported." });
        }

        /// <summary>
        /// The rows go to the FBs they name: with Override an FB's supervisions are replaced by its
        /// rows, else the rows are added. A row naming no FB of the PLC is an error of the log.
        /// </summary>
        public SupervisionXlsxResult ImportSupervisionsFromXlsx(FileInfo path, ImportOptions options)
        {
            List<string> columns;
            var rows = StandinTable.Read(path, Title, "Error when calling method 'ImportSupervisionsFromXlsx' of type '" + GetType().FullName + "'. ", out columns, "Block");
            var blocks = AllBlocks();
            var log = new List<string>();
            int done = 0;
            foreach (var block in rows.GroupBy(r => r["Block"]))
            {
                var fb = blocks.FirstOrDefault(b => b.Key == block.Key).Value;
                if (fb == null) { log.Add("Error: FB '" + block.Key + "' not found in '" + ((PlcSoftware)Parent).Name + "'; its rows are skipped."); continue; }
                if ((options & ImportOptions.Override) != 0) fb.Group("Supervisions").Clear();
                foreach (var row in block)
                {
                    var s = new Supervision();
                    foreach (var kv in row.Where(kv => kv.Key != "Block" && kv.Value.Length > 0)) s.Attributes[kv.Key] = StandinState.Infer(kv.Value);
                    fb.Add("Supervisions", s);
                    done++;
                }
            }
            log.Insert(0, "Info: " + done + " supervisions imported.");
            return Result(path, log);
        }

        static SupervisionXlsxResult Result(FileInfo path, List<string> log)
        {
            string logFile = path.FullName + ".log";
            File.WriteAllLines(logFile, log);
            var r = new SupervisionXlsxResult();
            r.Set("State", log.Any(l => l.StartsWith("Error")) ? SupervisionXlsxResultState.Error : log.Any(l => l.StartsWith("Warning")) ? SupervisionXlsxResultState.Warning : SupervisionXlsxResultState.Success);
            r.Set("LogFilePath", logFile);
            return r;
        }
    }

    public enum SupervisionSettingsExportImportResultState { Success, Warning, Error }

    public class SupervisionSettingsExportImportResultMessage : EngineeringObject
    {
        public string Message { get { return Get<string>("Message"); } }
    }

    public class SupervisionSettingsExportImportResult : EngineeringObject
    {
        public SupervisionSettingsExportImportResultState State { get { return Get<SupervisionSettingsExportImportResultState>("State"); } }
        public int ErrorCount { get { return Get<int>("ErrorCount"); } }
        public int WarningCount { get { return Get<int>("WarningCount"); } }
        public IEnumerable<SupervisionSettingsExportImportResultMessage> Messages { get { return Group("Messages").OfType<SupervisionSettingsExportImportResultMessage>(); } }
    }

    /// <summary>The PLC's supervision settings: the attributes of this service, moved through a dat file.</summary>
    public class SupervisionSettingsProvider : EngineeringObject
    {
        const string Title = "supervision settings";

        public SupervisionSettingsExportImportResult Export(FileInfo path)
        {
            StandinTable.Write(path, Title, new[] { "Setting", "Value" }, Attributes.Keys.Select(k => (IList<string>)new[] { k, StandinTable.Text(this, k) }));
            return Result(0, new List<string> { Attributes.Count + " settings exported." });
        }

        /// <summary>Sets the settings the file names; one this PLC does not have is a warning.</summary>
        public SupervisionSettingsExportImportResult Import(FileInfo path)
        {
            List<string> columns;
            var rows = StandinTable.Read(path, Title, "Error when calling method 'Import' of type '" + GetType().FullName + "'. ", out columns, "Setting", "Value");
            var messages = new List<string>();
            int warnings = 0, done = 0;
            foreach (var row in rows)
            {
                if (!Attributes.ContainsKey(row["Setting"])) { messages.Add("Setting '" + row["Setting"] + "' not found; skipped."); warnings++; continue; }
                Attributes[row["Setting"]] = StandinState.Infer(row["Value"]);
                done++;
            }
            messages.Insert(0, done + " settings imported.");
            return Result(warnings, messages);
        }

        static SupervisionSettingsExportImportResult Result(int warnings, List<string> messages)
        {
            var r = new SupervisionSettingsExportImportResult();
            r.Set("State", warnings > 0 ? SupervisionSettingsExportImportResultState.Warning : SupervisionSettingsExportImportResultState.Success);
            r.Set("ErrorCount", 0);
            r.Set("WarningCount", warnings);
            foreach (var m in messages)
            {
                var message = new SupervisionSettingsExportImportResultMessage();
                message.Set("Message", m);
                r.Add("Messages", message);
            }
            return r;
        }
    }
}
