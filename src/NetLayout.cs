using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Siemens.Engineering;
using Siemens.Engineering.HW;

namespace Tia.Core
{
    // Edits the canvas positions in the open project's
    // System/PEData.plf: where a device sits on the Devices & networks
    // canvas.
    public static class NetLayout
    {
        public class Entry
        {
            public int X, Y, Room, Off, At;
        }

        // Layout records: LID of ViewData with its parent
        // pointer into DeviceData, and the "x&y" text behind it.
        public const uint ViewData = 1052703;
        public const uint DeviceData = 1052686;
        public static readonly byte[] ParentDevice = { 0x50, 0x20, 0x10, 0, 0x0e, 0x10, 0x10, 0 };
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        static readonly string ParentDeviceText = Latin1.GetString(ParentDevice);

        // A record is: u32 size, u32 LID, u64 SID, then the rest of the
        // body (size bytes in all); SHA-256 of the record right after.
        // A LID can also occur inside a body, hence the digest
        // check on every candidate.
        public static Dictionary<ulong, int> Records(byte[] b, uint type)
        {
            var r = new Dictionary<ulong, int>();
            using (var sha = SHA256.Create())
                for (var i = 0; i + 8 <= b.Length; i++)
                {
                    if (BitConverter.ToUInt32(b, i + 4) != type)
                        continue;
                    long size = BitConverter.ToUInt32(b, i);
                    if (size < 24 || i + size + 32 > b.Length)
                        continue;
                    var d = sha.ComputeHash(b, i, (int)size);
                    int k;
                    for (k = 0; k < 32 && d[k] == b[i + size + k]; k++) ;
                    if (k == 32)
                        r[BitConverter.ToUInt64(b, i + 8)] = i;
                }
            return r;
        }

        static readonly Regex Text = new Regex(@"([\x02-\x20])([0-9]+&[0-9]+)\x00");
        static readonly Regex Name = new Regex(@"\.Device\x21.{32}([\x02-\x7f])", RegexOptions.Singleline);

        /// <summary>
        /// Latin1 maps each byte to one char, so string indices in a record are byte offsets into
        /// b; every regex position below relies on that.
        /// </summary>
        static string Record(byte[] b, int off)
        {
            return Latin1.GetString(b, off, (int)BitConverter.ToUInt32(b, off));
        }

        // Device name -> {x, y, room, off, at} for every "x&y" record.
        public static Dictionary<string, Entry> Layout(byte[] b)
        {
            var name = new Dictionary<ulong, string>();
            foreach (var rec in Records(b, DeviceData))
            {
                var s = Record(b, rec.Value);
                var m = Name.Match(s);
                if (!m.Success)
                    continue;
                var p = m.Index + m.Length;
                // The byte after the 32 skipped chars is a length that counts one terminator, so
                // the name is that value minus one bytes, cut at the record end; 0x06 gives a
                // five-byte UTF-8 name.
                name[rec.Key] = Encoding.UTF8.GetString(
                    b, rec.Value + p, Math.Min(s[m.Groups[1].Index] - 1, s.Length - p));
            }
            var r = new Dictionary<string, Entry>();
            foreach (var off in Records(b, ViewData).Values)
            {
                var s = Record(b, off);
                var parent = s.IndexOf(ParentDeviceText, StringComparison.Ordinal);
                var m = Text.Match(s);
                if (parent < 0 || !m.Success)
                    continue;
                // The u64 right after the 8-byte marker is the SID of the owning DeviceData
                // record.
                var ptr = BitConverter.ToUInt64(b, off + parent + 8);
                // With no named device the SID keys the entry as "#<sid>"; equal keys keep the
                // last record.
                var id = name.TryGetValue(ptr, out var n) ? n : "#" + ptr;
                // Room is the text plus the zero padding after it, less
                // one terminator; the text at hand must fit it.
                var end = m.Groups[2].Index + m.Groups[2].Length;
                // pad includes the terminator the regex matched, so it is at least 1; "120&40"
                // followed by three zeros gives room 6 + 3 - 1 = 8.
                var pad = 0;
                while (end + pad < s.Length && s[end + pad] == 0) pad++;
                var xy = m.Groups[2].Value.Split('&');
                r[id] = new Entry {
                    X = int.Parse(xy[0], CultureInfo.InvariantCulture),
                    Y = int.Parse(xy[1], CultureInfo.InvariantCulture),
                    Room = m.Groups[2].Length + pad - 1, Off = off, At = m.Index };
            }
            return r;
        }

        // Text is rewritten in place; the record's digest follows.
        public static void Patch(byte[] b, Entry e, int x, int y)
        {
            var txt = x.ToString(CultureInfo.InvariantCulture) + "&" + y.ToString(CultureInfo.InvariantCulture);
            // A sign would not be read back, since the Text pattern accepts digits only.
            if (x < 0 || y < 0)
                throw new ArgumentException("\"" + txt + "\": coordinates are never negative");
            if (txt.Length > e.Room)
                throw new ArgumentException("\"" + txt + "\" needs " + txt.Length
                    + " chars, room " + e.Room);
            var size = (int)BitConverter.ToUInt32(b, e.Off);
            var start = e.Off + e.At;
            // A shorter text zeroes what is left of the old one.
            var span = Math.Max(b[start] - 1, txt.Length);
            // The length prefix is text length plus one, as Layout reads it: "95&7" gets 5.
            b[start] = (byte)(txt.Length + 1);
            for (var i = 0; i < span; i++)
                b[start + 1 + i] = i < txt.Length ? Latin1.GetBytes(txt)[i] : (byte)0;
            // The record size is unchanged, so the new digest lands where the old one was.
            using (var sha = SHA256.Create())
                Buffer.BlockCopy(sha.ComputeHash(b, e.Off, size), 0, b, e.Off + size, 32);
        }

        // Copy through FileShare.Read|Write|Delete: no shared lock, so it
        // can read the file while an open project holds its own write lock.
        public static byte[] ReadShared(string plf, int attempts = 5)
        {
            for (var a = 1;; a++)
                try
                {
                    using (var fs = new FileStream(plf, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete))
                    using (var ms = new MemoryStream())
                    {
                        fs.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
                catch (IOException e) when (!(e is FileNotFoundException
                    || e is DirectoryNotFoundException))
                {
                    // File locked: back off and retry.
                    if (a >= attempts)
                        throw new IOException("'" + plf + "' is held by the Portal with "
                            + "no read sharing (" + e.Message + "). Save and close the "
                            + "project in the Portal, then rerun net-layout; nothing was "
                            + "changed.", e);
                    // With the default five attempts there are four 200 ms waits before giving up.
                    // A missing file or folder fails at once without retrying.
                    Thread.Sleep(200);
                }
        }

        public static object Run(string dir, string setFile, bool apply)
        {
            var plf = Path.Combine(dir, "System", "PEData.plf");
            if (!File.Exists(plf))
                throw new FileNotFoundException(
                    "No System\\PEData.plf under '" + dir + "': --dir is the project folder.", plf);
            var b = ReadShared(plf);
            var cur = Layout(b);

            if (setFile == null)
            {
                var devs = new Dictionary<string, object>();
                foreach (var kv in cur.OrderBy(kv => kv.Value.Y).ThenBy(kv => kv.Value.X))
                    devs[kv.Key] = new Dictionary<string, object> {
                        { "x", kv.Value.X }, { "y", kv.Value.Y }, { "room", kv.Value.Room } };
                if (devs.Count == 0)
                    devs["note"] = "no device ViewData yet: move any device once "
                        + "in Devices & networks and save";
                return devs;
            }

            var set = JObject.Parse(File.ReadAllText(setFile));
            var changes = new List<string>();
            var refused = new List<string>();
            foreach (var p in set.Properties())
            {
                var v = p.Value as JArray;
                if (v == null || v.Count != 2)
                    throw new ArgumentException("--set: \"" + p.Name + "\" needs [x, y].");
                int x = (int)v[0], y = (int)v[1];
                // Names not in the layout are reported under "missing". Unchanged positions count
                // as neither a change nor a refusal.
                if (!cur.TryGetValue(p.Name, out var e) || (e.X == x && e.Y == y))
                    continue; // unknown name or no change
                try {
                    // Patches go into the in-memory copy one by one; if any is refused, that copy
                    // is never written.
                    Patch(b, e, x, y);
                    // e still holds the old position, so the line reads old -> new.
                    changes.Add(p.Name + " " + e.X + "&" + e.Y + " -> " + x + "&" + y);
                }
                catch (ArgumentException ex) { refused.Add(p.Name + ": " + ex.Message); }
            }
            // One refusal blocks the whole write, and with no changes there is nothing to write.
            var doIt = apply && changes.Count > 0 && refused.Count == 0;

            var result = new Dictionary<string, object> {
                { "changes", changes.Count },
                { "sample", changes.Take(5).ToList() },
                { "refused", refused },
                { "missing", set.Properties().Select(p => p.Name)
                    .Where(n => !cur.ContainsKey(n)).OrderBy(n => n, StringComparer.Ordinal).ToList() },
                { "applied", doIt } };
            if (refused.Count > 0)
                result["error"] = refused.Count + " device(s) refused: "
                    + "the text does not fit; nothing written.";
            if (!doIt)
                return result;

            // A running Portal could write the project back and undo an
            // offline write: refuse while a process has this project open.
            var projectDir = Path.GetFullPath(dir).TrimEnd('\\', '/');
            var open = new List<string>();
            foreach (var p in TiaPortal.GetProcesses())
            {
                // A process whose project path cannot be read counts as open, so the write is
                // refused. GetDirectoryName has no trailing separator, hence the trim on projectDir.
                try { if (p.ProjectPath != null && string.Equals(
                        Path.GetDirectoryName(p.ProjectPath.FullName), projectDir,
                        StringComparison.OrdinalIgnoreCase)) open.Add("pid " + p.Id); }
                catch (Exception) { open.Add("pid " + p.Id + " (busy, cannot tell)"); }
            }
            if (open.Count > 0)
                throw new InvalidOperationException("Project open in a Portal ("
                    + string.Join(", ", open) + "): close it first; nothing written.");
            if (!Ops.NoBackup)
            {
                var dp = Path.GetFullPath(Path.Combine("workspace", "recovery",
                    "net-layout-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")));
                Directory.CreateDirectory(dp);
                // This copies the file on disk, which is still unpatched. If the copy throws, the
                // project file is not touched.
                File.Copy(plf, Path.Combine(dp, "PEData.plf"));
                result["recoveryDir"] = dp;
            }
            // b is the whole file as read plus the patches, so all other bytes go back unchanged.
            File.WriteAllBytes(plf, b);
            return result;
        }
    }
}
