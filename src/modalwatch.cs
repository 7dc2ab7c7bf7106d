using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Tia.Core;

// Openness authorization dialog: one that survived an earlier call blocks
// this one until answered in the Portal. Detected without a Portal UI API:
// owned, visible windows of the Portal process, plus either the title or a
// Portal that got almost no CPU time since the last probe. EnumWindows and
// GetWindowText come from user32 imports.
public static class ModalWatch
{
    /// <summary>
    /// Written by the timer thread. It holds the first counted title from the last completed probe,
    /// or null when that probe found none.
    /// </summary>
    public static volatile string Open;

    static Timer timer;
    static readonly HashSet<string> Seen = new();
    static TimeSpan lastCpu = TimeSpan.MinValue;
    static readonly string[] Benign = { "Exclusive access from external application", "InvisibleProgressHelperForm" };

    // First probe after 3 s, then every 15 s.
    internal static void Start(int pid)
    {
        // Only the first call creates the timer, so a later call with another pid is ignored. The
        // static field keeps the timer alive.
        if (timer == null) timer = new Timer(_ => Probe((uint)pid), null, 3000, 15000);
    }

    delegate bool EnumProc(IntPtr h, IntPtr l);

    [DllImport("user32.dll", EntryPoint = "EnumWindows")]
    static extern bool EnumWindows(EnumProc f, IntPtr l);

    [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Unicode)]
    static extern int GetWindowText(IntPtr h, StringBuilder s, int n);

    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(IntPtr h);

    [DllImport("user32.dll")]
    static extern IntPtr GetWindow(IntPtr h, uint cmd);

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);

    // A window counts when its title names the Openness dialog, or when the
    // Portal used under 200 ms of CPU since the last probe.
    static void Probe(uint pid)
    {
        try
        {
            string open = null;
            var cpu = Process.GetProcessById((int)pid).TotalProcessorTime;
            // Clock tick granularity 15.6 ms: 200 ms is about 13 ticks
            bool idle = lastCpu != TimeSpan.MinValue && (cpu - lastCpu).TotalMilliseconds < 200;
            lastCpu = cpu;
            // The callback always returns true, so every top-level window is visited.
            EnumWindows((h, _) =>
            {
                uint p;
                GetWindowThreadProcessId(h, out p);
                if (p != pid || !IsWindowVisible(h)
                    || GetWindow(h, 4 /*GW_OWNER*/) == IntPtr.Zero) return true; // only owned windows: dialogs
                var sb = new StringBuilder(256);
                GetWindowText(h, sb, 256);
                var t = sb.ToString();
                // Untitled windows and the listed benign prefixes never count.
                if (t.Length == 0 || Array.Exists(Benign, b => t.StartsWith(b))) return true;
                bool titled = t.StartsWith("Openness access");
                if (!titled && !idle) return true;
                // Open takes the first counted title even when it was already announced.
                if (open == null) open = t;
                // Seen is never cleared, so a title that closes and reappears later is not
                // announced again.
                if (!Seen.Add(t)) return true; // announce once per title
                Console.Error.WriteLine(titled
                    ? ("portal dialog open: '" + t + "' - the Openness authorization dialog"
                       + " (this call's, or one left by an earlier call that timed out):"
                       + " the call waits until someone answers it in the Portal;"
                       + " run init.ps1 so the next calls skip it")
                    : ("portal dialog open: '" + t + "' and the Portal idle for 15 s:"
                       + " the call waits for someone to answer it in the Portal"));
                return true;
            }, IntPtr.Zero);
            Open = open;
        }
        catch { }
    }
}
