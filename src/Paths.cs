// Checks where a project may be created, removes disposable test projects, and names the
// processes that still hold a file or folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Tia.Core
{
    public static class Paths
    {
        /// <summary>
        /// Only folders named with this prefix, plus at least one more character, may be deleted.
        /// </summary>
        const string Prefix = "ZZ_TESTE_";

        // Refuses what cannot become a project at all, reporting why per segment. The path may not exist
        // yet, so the walk up is structural and stops at the first existing folder; the folder itself
        // must still exist, because every caller opens a project in it.
        public static void CheckCreatable(string path)
        {
            string full = System.IO.Path.GetFullPath(path);
            // GetDirectoryName returns null above the root, so this ends after the drive or share
            // root.
            for (string cur = full; cur != null; cur = System.IO.Path.GetDirectoryName(cur))
            {
                if (Directory.Exists(cur)) return;
                if (File.Exists(cur)) throw new InvalidOperationException(
                    "Cannot create '" + full + "': '" + cur + "' is a file, not a folder. Pick another path.");
            }
            // Rooted paths always terminate at the drive root; only a drive that does not exist stops here.
            throw new InvalidOperationException("Cannot create '" + full + "': no part of it exists (missing drive or share?).");
        }

        public static string DeletableProject(string dir)
        {
            // Trailing separators are trimmed so the last segment is the folder name:
            // "C:\p\ZZ_TESTE_a\" gives "ZZ_TESTE_a". A bare root gives an empty name and is
            // refused.
            string full = System.IO.Path.GetFullPath(dir).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            string name = System.IO.Path.GetFileName(full);
            // Ordinal comparison: "zz_teste_a" is refused.
            if (name.Length > Prefix.Length && name.StartsWith(Prefix, StringComparison.Ordinal)) return full;
            // This only adds to the message; both names are refused by the prefix rule anyway.
            string why = name == "ZZ_F53_V21" || name == "ZZ_UMAC_V21" ? " is a protected fixture and" : "";
            throw new ArgumentException("delete-project removes only disposable ZZ_TESTE_* projects: '" + name + "'" + why + " is refused, and no option (--force included) overrides that.");
        }

        // The project folder plus its own .backup sibling, whichever of them exist.
        public static Dictionary<string, object> RemoveProject(string full, bool apply)
        {
            // "…\ZZ_TESTE_a" also takes "…\ZZ_TESTE_a.backup"; a missing one is dropped.
            var dirs = new[] { full, full + ".backup" }.Where(Directory.Exists).ToList();
            if (dirs.Count == 0) throw new DirectoryNotFoundException("Project folder not found: " + full + " (--dir is the folder, not the .ap21).");
            // Every folder is checked before any delete, so a refused link leaves both folders in
            // place.
            foreach (string d in dirs) if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) throw new ArgumentException("'" + d + "' is a junction or link; delete-project removes real folders only.");
            var r = new Dictionary<string, object> { { "dir", full }, { "remove", dirs }, { "applied", apply } };
            // Without apply, report what would be removed and touch nothing.
            if (!apply) return r;
            foreach (string d in dirs) Remove(d);
            r["deleted"] = true;
            return r;
        }

        // TIA keeps project files open for a moment after closing. The first delete often fails with
        // a sharing violation, so retry briefly, then say what still holds it.
        static void Remove(string dir)
        {
            // Five attempts with four 400 ms pauses, about 1.6 s, before giving up.
            for (int attempt = 1; ; attempt++)
            {
                try { Directory.Delete(dir, true); return; }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // A folder that is gone despite the exception counts as removed.
                    if (!Directory.Exists(dir)) return;
                    if (attempt < 5) { Thread.Sleep(400); continue; }
                    // The folder comes first, and the walk is capped at 200 entries to bound the
                    // handle queries.
                    var targets = new[] { dir }.Concat(Directory.EnumerateFileSystemEntries(dir, "*", SearchOption.AllDirectories)).Take(200);
                    var held = Holders(targets);
                    throw new IOException("Cannot remove '" + dir + "': " + ex.Message.Trim()
                        + (held.Count > 0 ? " Held by: " + string.Join(", ", held) + "." : " No process holding it was found (a delete still pending, or a handle the query cannot see)."), ex);
                }
            }
        }

        // Whoever holds a file or folder, by name and pid, without any restart-manager machinery: each
        // path is opened with backup semantics (folders included) and asked for its users. Holders that
        // exit mid-query are reported as such; paths that cannot be opened or queried are skipped.
        const int BufferSize = 8192;
        const int FileReadAttributes = 0x80;      // attributes only: open succeeds even against an exclusive holder
        const int BackupSemantics = 0x02000000;   // per Microsoft: the only way to open a folder handle
        const int FileProcessIdsUsingFileInformation = 47;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFile(string name, int access, int share, IntPtr security, int disposition, int flags, IntPtr template);

        [DllImport("ntdll.dll")]
        static extern int NtQueryInformationFile(SafeFileHandle handle, long[] ioStatus, IntPtr info, int length, int infoClass);

        public static List<string> Holders(IEnumerable<string> paths)
        {
            // Sorted set: a pid holding several entries is reported once, in pid order.
            var ids = new SortedSet<long>();
            // One unmanaged buffer serves every path and is freed even if a query throws.
            IntPtr buffer = Marshal.AllocHGlobal(BufferSize);
            try
            {
                foreach (string p in paths)
                {
                    // Share mode 7 allows read, write and delete sharing; disposition 3 opens only
                    // an existing entry.
                    using (SafeFileHandle h = CreateFile(p, FileReadAttributes, 7, IntPtr.Zero, 3, BackupSemantics, IntPtr.Zero))
                    {
                        var status = new long[2];
                        // Any nonzero status skips the path. The two longs hold the I/O status
                        // block.
                        if (h.IsInvalid || NtQueryInformationFile(h, status, buffer, BufferSize, FileProcessIdsUsingFileInformation) != 0) continue;
                        int count = Marshal.ReadInt32(buffer);
                        // The count sits in the first pointer-sized slot and pids fill the
                        // following slots. The bound keeps reads inside 8192 bytes: at most 1023
                        // pids with 8-byte pointers.
                        for (int i = 0; i < count && (i + 2) * IntPtr.Size <= BufferSize; i++) ids.Add(Marshal.ReadIntPtr(buffer, (i + 1) * IntPtr.Size).ToInt64());
                    }
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
            return ids.Select(pid =>
            {
                // GetProcessById throws ArgumentException when the pid no longer runs.
                try { return System.Diagnostics.Process.GetProcessById((int)pid).ProcessName + " (pid " + pid + ")"; }
                catch (ArgumentException) { return "pid " + pid + " (exited)"; }
            }).ToList();
        }
    }
}
