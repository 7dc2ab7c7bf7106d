using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Siemens.Simatic.Simulation.Runtime;

namespace Tia.Core
{
    // The PLCSIM ADVANCED verbs that change something: process image memory, the storage
    // archive, and the virtual clock. Every one of them DEFAULTS to a dry-run that names
    // what it would touch, and a real write happens only with --apply, which reads the
    // value back afterwards.
    //
    //   * STORAGE: the API refuses archive and restore while the CPU is in Run. The dry-run
    //     says so; --offline-first stops the CPU for the operation (and powers it off when
    //     the call is still refused) and puts it back in Run afterwards.
    //
    //   * MEMORY: %M10.0 is bit 0 of byte 10; MB/MW/MD read and write one, two or four
    //     bytes starting at the offset, big-endian.
    //
    //   * CLOCK: --mode is applied first, then the minimal cycle time, the scale factor,
    //     the system time and finally a StartProcessing slice, whose wait is bounded.
    public static class SimAdvanced
    {
        // One bit, byte, word or double word of one of the three process images. The syntax
        // is the one the TIA/STEP7 documents print — %M10.0, MB10, MW10, MD10 and the
        // %I/%Q/%A spellings — parsed once, here, into the area whose ReadX/WriteX overloads
        // mean exactly that: an offset and, for bits, the bit inside it.
        sealed class Address
        {
            /// <summary>
            /// The size letter and the bit are both optional here, so the pattern alone accepts
            /// MB10.0 and M10. Parse refuses a match that has both or neither.
            /// </summary>
            static readonly Regex Grammar = new Regex(
                @"^%?(?<area>[IEQAM])(?<size>[BWD])?(?<offset>\d+)(?:\.(?<bit>[0-7]))?$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            string _text;
            char _area;
            uint _offset;
            byte _bit;          // set only for a bit address (.0-.7)
            int _width;         // 0 = bit, 1 = byte, 2 = word, 4 = dword

            public static Address Parse(string text)
            {
                // Null is matched as empty and fails. Spaces are trimmed for the match, but _text
                // keeps the input as given.
                var match = Grammar.Match((text ?? "").Trim());
                if (!match.Success)
                    throw new ArgumentException("address '" + text
                        + "' is not %M10.0 (bit), MB10 (byte), MW10 (word) or MD10 (dword)"
                        + " — areas I/E (input), Q/A (output), M (marker).");
                var size = match.Groups["size"].Value.ToUpperInvariant();
                var bit = match.Groups["bit"].Success;
                if (bit && size.Length > 0)
                    throw new ArgumentException("address '" + text
                        + "': a bit has no size letter (%M10.0, not MB10.0).");
                if (!bit && size.Length == 0)
                    throw new ArgumentException("address '" + text
                        + "': say the size (MB10, MW10, MD10) or the bit (%M10.0).");
                return new Address
                {
                    _text = text,
                    _area = char.ToUpperInvariant(match.Groups["area"].Value[0]),
                    _offset = uint.Parse(match.Groups["offset"].Value, CultureInfo.InvariantCulture),
                    _bit = bit ? byte.Parse(match.Groups["bit"].Value, CultureInfo.InvariantCulture) : (byte)0,
                    _width = bit ? 0 : (size == "B" ? 1 : size == "W" ? 2 : 4),
                };
            }

            public Dictionary<string, object> Describe()
            {
                return new Dictionary<string, object>
                {
                    { "address", _text },
                    { "area", _area == 'M' ? "Marker" : (_area == 'I' || _area == 'E') ? "Input" : "Output" },
                    { "offset", _offset },
                    { "kind", _width == 0 ? "bit" : (_width == 1 ? "byte" : (_width == 2 ? "word" : "dword")) },
                };
            }

            // Reads this address from one instance; a word or dword is assembled
            // big-endian from the bytes starting at the offset.
            public object Read(IInstance instance)
            {
                var area = Area(instance);
                // A bit comes back as bool and everything wider as ulong; the byte is widened so
                // callers see one numeric type.
                if (_width == 0) return area.ReadBit(_offset, _bit);
                if (_width == 1) return (ulong)area.ReadByte(_offset);
                var raw = area.ReadBytes(_offset, (uint)_width);
                ulong value = 0;
                // Example: MW10 with 0x12 at byte 10 and 0x34 at byte 11 reads 0x1234 = 4660.
                foreach (var b in raw) value = (value << 8) | b;
                return value;
            }

            // Writes one already-validated value. A bit is written bit by bit (WriteBit);
            // a byte/word/dword goes out big-endian starting at the address.
            public void Write(IInstance instance, object value)
            {
                var area = Area(instance);
                if (_width == 0)
                {
                    area.WriteBit(_offset, _bit, (bool)value);
                    return;
                }
                if (_width == 1)
                {
                    // The value must be the boxed ulong that ParseValue returns; unboxing a boxed
                    // int or long as ulong throws InvalidCastException.
                    area.WriteByte(_offset, (byte)(ulong)value);
                    return;
                }
                var remaining = (ulong)value;
                var bytes = new byte[_width];
                // Filled from the last byte backwards so the most significant byte comes first.
                // Example: 0x01020304 into MD10 writes 01 02 03 04 to bytes 10 to 13.
                for (var i = _width - 1; i >= 0; i--)
                {
                    bytes[i] = (byte)(remaining & 0xFF);
                    remaining >>= 8;
                }
                area.WriteBytes(_offset, bytes);
            }

            // Bit: 0/1 or true/false. Anything else is refused by name.
            public object ParseValue(string text)
            {
                text = (text ?? "").Trim();
                if (_width == 0)
                {
                    if (text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)) return true;
                    if (text == "0" || string.Equals(text, "false", StringComparison.OrdinalIgnoreCase)) return false;
                    throw new ArgumentException("value '" + text + "' for the bit " + _text + " is not 0/1/true/false.");
                }
                ulong value;
                // NumberStyles.Integer allows a sign and surrounding spaces, but a negative number
                // still fails for ulong, so -1 is refused rather than wrapped.
                if (!ulong.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                    throw new ArgumentException("value '" + text + "' for " + _text
                        + " is not an unsigned integer.");
                // Example: MW10 takes 0 to 65535, so 70000 is refused with max 65535.
                ulong max = _width == 1 ? 0xFF : (_width == 2 ? 0xFFFF : 0xFFFFFFFF);
                if (value > max)
                    throw new ArgumentException("value " + value + " does not fit in " + _text
                        + " (max " + max + ").");
                return value;
            }

            // The area of the attached instance; an address that ends past the area's size
            // is refused with the address and the size of this CPU's area.
            IIOArea Area(IInstance instance)
            {
                IIOArea io = _area == 'M' ? instance.MarkerArea
                           : (_area == 'I' || _area == 'E') ? instance.InputArea : instance.OutputArea;
                // A bit address occupies one byte. Example: MD10 covers bytes 10 to 13, so need is
                // 14 and the address is refused when the area has fewer than 14 bytes.
                var need = _offset + (uint)Math.Max(_width, 1);
                if (need > io.AreaSize)
                    throw new ArgumentException("address " + _text + " ends at byte " + need
                        + ", past the " + Describe()["area"] + " area of this CPU ("
                        + io.AreaSize + " bytes).");
                return io;
            }
        }

        // ------------------------------------------------------------------ simbridge memory

        public static object Memory(
            string instanceName, List<string> reads, List<string> writes, bool apply)
        {
            var plan = new Dictionary<string, object> { { "instance", instanceName } };
            IInstance instance;
            if (!Attach(instanceName, plan, out instance)) return plan;

            try
            {
                var readItems = new List<Dictionary<string, object>>();
                // All reads run before any write, so --addr shows the values as they were before
                // this call's writes.
                foreach (var text in reads)
                {
                    var address = Address.Parse(text);
                    var item = address.Describe();
                    item["value"] = address.Read(instance);
                    readItems.Add(item);
                }
                if (readItems.Count > 0) plan["items"] = readItems;

                if (writes.Count == 0)
                {
                    if (readItems.Count == 0)
                        plan["error"] = "nothing to do: --addr reads an address, --write A=V writes one.";
                    return plan;
                }

                plan["dryRun"] = !apply;
                var planned = new List<Dictionary<string, object>>();
                foreach (var pair in writes)
                {
                    // The first '=' splits the pair. "=5" and text without '=' are refused.
                    // "MW10=5=6" passes the value "5=6", which ParseValue refuses.
                    var split = pair.IndexOf('=');
                    if (split <= 0)
                        throw new ArgumentException("--write '" + pair
                            + "' is not ADDRESS=VALUE (--addr reads, --write writes).");
                    var address = Address.Parse(pair.Substring(0, split));
                    var value = address.ParseValue(pair.Substring(split + 1));
                    var item = address.Describe();
                    // "from" is read even in a dry-run, so a dry-run still needs an attached
                    // instance and an address inside the area.
                    item["from"] = address.Read(instance);
                    item["to"] = value;
                    planned.Add(item);
                    if (!apply) continue;
                    // Writes happen one pair at a time. An exception in a later pair stops the
                    // loop but leaves earlier writes applied, and the catch only records the
                    // message.
                    address.Write(instance, value);
                    item["readBack"] = address.Read(instance);
                }
                plan["planned"] = planned;
                if (!apply) plan["note"] = "dry-run: nothing written. --apply writes and reads the values back.";
            }
            catch (Exception ex)
            {
                // Nothing escapes: parse, range and API errors all become "error" in the returned
                // plan, with the inner exception's message preferred.
                plan["error"] = (ex.InnerException ?? ex).Message;
            }
            return plan;
        }

        // ------------------------------------------------------------------ simbridge storage

        public static object Snapshot(
            string instanceName, string file, bool restore, bool cleanup, bool offlineFirst, bool apply)
        {
            IInstance instance;
            var plan = new Dictionary<string, object> { { "instance", instanceName } };
            if (!Attach(instanceName, plan, out instance)) return plan;

            plan["storagePath"] = Sim.Try(() => instance.StoragePath);
            plan["state"] = instance.OperatingState.ToString();
            plan["archives"] = Sim.Try(() =>
            {
                var storagePath = instance.StoragePath;
                if (string.IsNullOrEmpty(storagePath) || !Directory.Exists(storagePath))
                    return (object)new List<object>();
                return Directory.GetFiles(storagePath)
                    .Select(f => (object)new Dictionary<string, object>
                    {
                        { "file", f }, { "bytes", new FileInfo(f).Length }
                    })
                    .ToList();
            });

            // Only --file or --cleanup makes an operation. --restore without --file leaves
            // operations at 0 and returns the listing alone.
            var operations = (string.IsNullOrEmpty(file) ? 0 : 1) + (cleanup ? 1 : 0);
            if (operations == 0) return plan;
            if (cleanup && !string.IsNullOrEmpty(file))
            {
                plan["error"] = "--cleanup empties the storage path and --file archives into it: one call does one of them.";
                return plan;
            }

            var action = cleanup ? "cleanup" : (restore ? "restore" : "archive");
            plan["action"] = action;
            plan["dryRun"] = !apply;
            if (!string.IsNullOrEmpty(file)) plan["file"] = Path.GetFullPath(file);
            if (!apply)
            {
                // The Run warning is left out for cleanup, which is not one of the calls this note
                // says are refused in Run.
                plan["note"] = "dry-run: nothing archived, restored or deleted. --apply performs the "
                    + action + "." + (instance.OperatingState == EOperatingState.Run && !cleanup
                        ? " The CPU is in Run and the API refuses archive/restore there:"
                            + " add --offline-first to take it offline for the operation and put it back in Run afterwards."
                        : "");
                return plan;
            }

            // The error names the state the CPU was actually in.
            var wasRunning = instance.OperatingState == EOperatingState.Run;
            var stoppedHere = false;
            var poweredOff = false;
            Exception failure = null;
            // Without --offline-first, a CPU in Run is left in Run and the call is attempted as it
            // is.
            if (offlineFirst && wasRunning)
            {
                instance.Stop(30000);  // archive and restore refuse 'in the current operating state Run'
                stoppedHere = true;
            }
            failure = Perform(instance, file, restore, cleanup);
            // With --offline-first, any first failure gets one retry after a power-off. This also
            // happens when the CPU was not running and nothing was stopped.
            if (failure != null && offlineFirst)
            {
                Sim.Try(() => { instance.PowerOff(60000); return null; });
                poweredOff = true;
                failure = Perform(instance, file, restore, cleanup);
            }
            if (stoppedHere) plan["stoppedForOperation"] = true;
            if (poweredOff) plan["poweredOffForOperation"] = true;
            if (failure != null)
            {
                // Captured before Restore, so the message names the state the refused call saw,
                // not the state after recovery.
                plan["stateAtFailure"] = instance.OperatingState.ToString();
                // Run is resumed only when this call stopped a running CPU. A CPU powered off here
                // is powered on again either way.
                Restore(instance, poweredOff, stoppedHere && wasRunning);
                plan["error"] = action + " refused by the PLCSIM API with the instance in '"
                    + plan["stateAtFailure"] + "': " + (failure.InnerException ?? failure).Message;
                return plan;
            }
            Restore(instance, poweredOff, stoppedHere && wasRunning);
            plan["stateAfter"] = instance.OperatingState.ToString();
            if (!cleanup && !restore)
            {
                // Only an archive produces a file here, so only then are existence and size
                // reported.
                var target = Path.GetFullPath(file);
                plan["written"] = File.Exists(target);
                plan["bytes"] = File.Exists(target) ? (object)new FileInfo(target).Length : null;
            }
            return plan;
        }

        // Runs one of the three storage calls and returns its failure instead of throwing,
        // so the caller decides what a refusal means.
        private static Exception Perform(IInstance instance, string file, bool restore, bool cleanup)
        {
            // Every exception is returned, not only API refusals; Snapshot takes any non-null
            // result as the trigger for the power-off retry.
            try
            {
                if (cleanup) instance.CleanupStoragePath();
                else if (restore) instance.RetrieveStorage(Path.GetFullPath(file));
                else instance.ArchiveStorage(Path.GetFullPath(file));
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        // What --offline-first changed is put back. Best effort.
        private static void Restore(IInstance instance, bool poweredOff, bool wasRunning)
        {
            // PowerOn comes first; Run follows only for a CPU this call stopped.
            if (poweredOff) Sim.Try(() => { instance.PowerOn(60000); return null; });
            if (wasRunning) Sim.Try(() => { instance.Run(30000); return null; });
        }

        // ------------------------------------------------------------------ simbridge time

        public static object Time(
            string instanceName, string setTime, string scale, string mode,
            string minCycleNs, string runNs, bool apply)
        {
            IInstance instance;
            var plan = new Dictionary<string, object> { { "instance", instanceName } };
            if (!Attach(instanceName, plan, out instance)) return plan;

            // The clock as it is now, then every given value parsed into the plan.
            plan["current"] = Current(instance);
            var planned = new Dictionary<string, object>();
            // Every value is parsed before the instance is touched, so one bad value leaves the
            // clock unchanged and the plan carries only the error.
            try
            {
                if (setTime != null) planned["systemTime"] = DateTime.Parse(
                    setTime, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToString("o", CultureInfo.InvariantCulture);
                if (scale != null) planned["scaleFactor"] = double.Parse(scale, CultureInfo.InvariantCulture);
                if (mode != null) planned["operatingMode"] = ParseMode(mode).ToString();
                if (minCycleNs != null) planned["overwrittenMinimalCycleTime_ns"] = long.Parse(minCycleNs, CultureInfo.InvariantCulture);
                if (runNs != null) planned["startProcessing_ns"] = long.Parse(runNs, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                plan["error"] = (ex.InnerException ?? ex).Message;
                return plan;
            }
            if (planned.Count == 0) return plan;
            plan["planned"] = planned;
            plan["dryRun"] = !apply;
            if (!apply)
            {
                plan["note"] = "dry-run: the virtual clock was not touched. --apply applies and reads back.";
                return plan;
            }

            // --mode first, then the minimal cycle time, the scale factor, the system time
            // and last the StartProcessing slice.
            try
            {
                // The values are parsed again with the same invariant culture, so they match what
                // the dry-run planned. A failure stops at that step, earlier steps stay applied,
                // and readBack shows the result.
                if (mode != null) instance.OperatingMode = ParseMode(mode);
                if (minCycleNs != null)
                    instance.OverwrittenMinimalCycleTime_ns = long.Parse(minCycleNs, CultureInfo.InvariantCulture);
                if (scale != null) instance.ScaleFactor = double.Parse(scale, CultureInfo.InvariantCulture);
                if (setTime != null)
                    instance.SystemTime = DateTime.Parse(
                        setTime, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                if (runNs != null)
                    plan["startProcessing"] = RunSlice(instance, long.Parse(runNs, CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                plan["error"] = "refused by the PLCSIM API with the instance in '"
                    + instance.OperatingState + "' / mode '"
                    + Sim.Try(() => instance.OperatingMode.ToString())
                    + "': " + (ex.InnerException ?? ex).Message;
                plan["readBack"] = Current(instance);
                return plan;
            }
            plan["readBack"] = Current(instance);
            return plan;
        }

        // Advancing 'ns' means waiting for SystemTime += ns; the wait is bounded by the
        // scale factor and by one minute so a huge --run-ns cannot hang the client.
        private static Dictionary<string, object> RunSlice(IInstance instance, long ns)
        {
            // A DateTime tick is 100 ns, so the slice is ns/100 ticks and any remainder below 100
            // ns is dropped. Example: 1000000000 ns is 10000000 ticks, one second. The target is
            // taken before StartProcessing, so it counts from the clock before the slice.
            var target = instance.SystemTime.AddTicks(ns / 100);
            var watch = Stopwatch.StartNew();
            instance.StartProcessing(ns);
            double scale = 1;
            // If the scale factor cannot be read, the wait assumes real time, a factor of 1.
            try { scale = instance.ScaleFactor; } catch (Exception) { }
            // ns/1e6 is the slice in milliseconds. Dividing by the scale factor gives wall time,
            // then 5 s of slack is added and the total is capped at 60 s. Example: 1 s at scale
            // 0.5 gives 2000 + 5000 = 7000 ms. A scale of 0 or below counts as 0.01.
            var ceiling = Math.Min(60000, (ns / 1e6) / Math.Max(scale, 0.01) + 5000);
            // Polls every 50 ms. When the ceiling is hit, the result reports reachedTarget false
            // rather than throwing.
            while (instance.SystemTime < target && watch.ElapsedMilliseconds < ceiling)
                Thread.Sleep(50);
            return new Dictionary<string, object>
            {
                { "ns", ns }, { "waitedMs", watch.ElapsedMilliseconds },
                { "reachedTarget", instance.SystemTime >= target },
            };
        }

        private static Dictionary<string, object> Current(IInstance instance)
        {
            return new Dictionary<string, object>
            {
                { "systemTime", Sim.Try(() => instance.SystemTime.ToString("o", CultureInfo.InvariantCulture)) },
                { "scaleFactor", Sim.Try(() => instance.ScaleFactor) },
                { "operatingMode", Sim.Try(() => instance.OperatingMode.ToString()) },
                { "overwrittenMinimalCycleTime_ns", Sim.Try(() => instance.OverwrittenMinimalCycleTime_ns) },
                { "operatingState", Sim.Try(() => instance.OperatingState.ToString()) },
            };
        }

        private static EOperatingMode ParseMode(string text)
        {
            // Only the enum names are matched, ignoring case, so a numeric string such as "1" is
            // refused, unlike with a bare Enum.Parse.
            foreach (var name in Enum.GetNames(typeof(EOperatingMode)))
                if (string.Equals(name, text, StringComparison.OrdinalIgnoreCase))
                    return (EOperatingMode)Enum.Parse(typeof(EOperatingMode), name);
            throw new ArgumentException("--mode '" + text + "' is not an operating mode. Valid: "
                + string.Join(", ", Enum.GetNames(typeof(EOperatingMode))));
        }

        // Attach failure is named with the registered instances and returned as a plan,
        // never thrown.
        private static bool Attach(string instanceName, Dictionary<string, object> plan, out IInstance instance)
        {
            // The registered instances are listed before the attach attempt, so the plan names
            // them whether or not it succeeds.
            plan["registeredInstances"] = Sim.RegisteredInstances();
            try
            {
                instance = SimulationRuntimeManager.CreateInterface(instanceName);
                return true;
            }
            catch (Exception ex)
            {
                plan["error"] = Sim.NoInstanceMessage(instanceName, ex);
                instance = null;
                return false;
            }
        }
    }
}
