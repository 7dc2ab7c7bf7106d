/*
 * Reads and changes the motor and encoder configuration of drive axes through the drive function
 * interface's HardwareProjection service. Targets resolves the chosen device items to one
 * projection per distinct drive object, and both public verbs work from that list. List reports a
 * motor data set and/or an encoder configuration per axis. Set needs exactly one axis and checks
 * all option text before touching the engine. It can switch the encoder type or the
 * equivalent-circuit mode, resolves each NAME=V against the configuration's entries and
 * range-checks it. Only with apply does it write the queued entries and project the configuration
 * onto the drive; otherwise it returns a dry-run report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Siemens.Engineering.HW;
using Siemens.Engineering.MC.Drives;
using Siemens.Engineering.MC.Drives.DFI;
using Siemens.Engineering.MC.Drives.Enums;

namespace Tia.Core
{
    // ---- drive function interface: motor / encoder hardware projection ----
    public static class DriveProjection
    {
        /// <summary>
        /// Results come back as object, so callers cast with "as" and treat a failed cast or null
        /// as "not available" instead of letting one unreadable property abort the whole operation.
        /// </summary>
        private static object Try<T>(Func<T> read) => DriveFunctions.Try(read);

        /// <summary>
        /// Returns item key and projection pairs. A drive object already seen under an earlier key
        /// is skipped, so each object contributes once, under its first key.
        /// </summary>
        private static List<KeyValuePair<string, HardwareProjection>> Targets(
            Device device, string itemName, int? driveObjectNumber)
        {
            var DriveObjects = new List<DriveObject>();
            var Result = new List<KeyValuePair<string, HardwareProjection>>();
            foreach (var Pair in DriveFunctions.Select(device, itemName, driveObjectNumber))
            {
                if (DriveObjects.Any(d => d.Equals(Pair.Value))) continue;
                DriveObjects.Add(Pair.Value);
                var Function = Try(() => Pair.Value.GetService<DriveFunctionInterface>()) as DriveFunctionInterface;
                // A missing interface or projection drops the pair without an error; only an
                // entirely empty result is reported.
                var Projection = Function == null ? null : Try(() => Function.HardwareProjection) as HardwareProjection;
                if (Projection != null) Result.Add(new KeyValuePair<string, HardwareProjection>(Pair.Key, Projection));
            }
            // An empty result always throws, so callers may index the first element without a
            // count check; Set relies on this for Axes[0].
            if (Result.Count == 0) throw new InvalidOperationException(
                "No drive object of '" + device.Name + "' exposes HardwareProjection. It lives on a " +
                "drive axis: on an S120 plug a Motor Module first (plug-module --device " +
                device.Name + " --type OrderNumber:6SL3120-... --pos 65535); on a G120 the " +
                "Power Module must be inserted. list-drive-fi shows hasHardwareProjection.");
            return Result;
        }

        /// <summary>
        /// A null composition yields an empty list, so callers can Select or AddRange without null
        /// checks.
        /// </summary>
        private static List<ConfigurationEntry> Entries(ConfigurationEntryComposition composition)
        {
            var Result = new List<ConfigurationEntry>();
            if (composition == null) return Result;
            foreach (var Entry in composition) Result.Add(Entry);
            return Result;
        }

        // -- one configuration entry -------------------------------------------------
        private static object Describe(ConfigurationEntry entry, bool full)
        {
            // Value, min and max go through Drives.Scalar, while number, name and unit are
            // reported as Try returned them.
            var Result = new Dictionary<string, object>
                {
                    { "number", Try(() => entry.Number) },
                    { "name", Try(() => entry.Name) },
                    { "value", Drives.Scalar(Try(() => entry.Value)) },
                    { "unit", Try(() => entry.Unit) },
                    { "min", Drives.Scalar(Try(() => entry.MinValue)) },
                    { "max", Drives.Scalar(Try(() => entry.MaxValue)) },
                };
            // Only the enum names are joined under "parameter"; their integer keys are dropped,
            // and an empty or non-dictionary list adds nothing.
            var Enumerated = Try(() => entry.EnumValueList) as IDictionary<int, string>;
            if (Enumerated != null && Enumerated.Count > 0)
                Result["parameter"] = string.Join(",", Enumerated.Values.ToArray());
            // The description is the only field that depends on full; every other key is always
            // present.
            if (full) Result["description"] = Try(() => entry.Description);
            return Result;
        }

        // -- motor configuration -------------------------------------------------------
        private static object DescribeMotor(HardwareProjection projection, ushort dataset, bool full)
        {
            // If the read did not produce a MotorConfiguration, the dataset is returned with
            // whatever Try produced, so the caller still sees why the motor part is missing.
            var Config = Try(() => projection.GetCurrentMotorConfiguration(dataset));
            var Motor = Config as MotorConfiguration;
            if (Motor == null) return new Dictionary<string, object>
                { { "dataset", dataset }, { "configuration", Config } };
            return new Dictionary<string, object>
                {
                    { "dataset", dataset },
                    { "canSetEquivalentCircuit", Try(() => Motor.CanSetEquivalentCircuitDiagramData()) },
                    { "required", Entries(Motor.RequiredConfigurationEntries).Select(e => Describe(e, full)).ToList() },
                    { "optional", Entries(Motor.OptionalConfigurationEntries).Select(e => Describe(e, full)).ToList() },
                };
        }

        // -- encoder configuration -----------------------------------------------------
        private static object DescribeEncoder(HardwareProjection projection, ushort number, bool full)
        {
            // Same fallback as the motor case: without an EncoderConfiguration only the number and
            // the raw result are reported.
            var Config = Try(() => projection.GetCurrentEncoderConfiguration(number));
            var Encoder = Config as EncoderConfiguration;
            if (Encoder == null) return new Dictionary<string, object>
                { { "encoder", number }, { "configuration", Config } };
            return new Dictionary<string, object>
                {
                    { "encoder", number },
                    { "types", Entries(Encoder.EncoderTypes).Select(e => Describe(e, full)).ToList() },
                    { "required", Entries(Encoder.RequiredConfigurationEntries).Select(e => Describe(e, full)).ToList() },
                };
        }

        // -- numeric reading of a text value -------------------------------------------
        private static double? Number(object text)
        {
            // Returns null for any non-string input, even a boxed number. "12.5" gives 12.5, but
            // "12,5" gives null because the invariant culture with NumberStyles.Float accepts no
            // comma.
            double Parsed;
            var Text = text as string;
            if (Text == null || !double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out Parsed))
                return null;
            return Parsed;
        }

        // -- public verbs ----------------------------------------------------------------
        public static object List(
            TiaSession session, string deviceName, string itemName,
            int? driveObjectNumber, int? dataset, int? encoder, bool full)
        {
            var Device = Hardware.FindDevice(session, deviceName);
            var Axes = new List<object>();
            foreach (var Axis in Targets(Device, itemName, driveObjectNumber))
            {
                var Item = new Dictionary<string, object> { { "item", Axis.Key } };
                // The two filters choose the parts. With neither given, motor data set 0 and
                // encoder 0 are both shown. With only a dataset, only the motor is shown; with
                // only an encoder, only the encoder. With both, both are shown, each at its own
                // number.
                if (encoder == null || dataset != null)
                    Item["motor"] = DescribeMotor(Axis.Value, (ushort)(dataset ?? 0), full);
                if (dataset == null || encoder != null)
                    Item["encoder"] = DescribeEncoder(Axis.Value, (ushort)(encoder ?? 0), full);
                Axes.Add(Item);
            }
            return new Dictionary<string, object>
                {
                    { "device", Device.Name },
                    { "driveObjects", Axes },
                };
        }

        // -- entry lookup: name first, then p-number -----------------------------------
        private static ConfigurationEntry Find(IEnumerable<ConfigurationEntry> entries, string key)
        {
            uint number;
            var Bare = key.TrimStart('p', 'P', 'r', 'R');
            var Matches = entries.Where(e =>
            {
                var Name = Convert.ToString(Try(() => e.Name));
                return string.Equals(Name, key, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Name.TrimStart('p', 'P', 'r', 'R'), Bare, StringComparison.OrdinalIgnoreCase);
            }).ToList();
            if (Matches.Count == 0 && uint.TryParse(Bare, out number))
                Matches = entries.Where(e => Equals(Try(() => e.Number), number)).ToList();
            // Several matches are an error rather than a first pick; no match returns null and the
            // caller decides.
            if (Matches.Count > 1) throw new ArgumentException(
                "'" + key + "' matches " + Matches.Count + " entries (" +
                string.Join(", ", Matches.Select(e => Convert.ToString(Try(() => e.Name))).ToArray()) +
                "): name the bit.");
            return Matches.FirstOrDefault();
        }

        public static object Set(
            TiaSession session, string deviceName, string itemName,
            int? driveObjectNumber, int? motorDataset, int? encoderNumber,
            List<string> sets, string encoderType, string equivalentCircuit, bool apply)
        {
            // The motor and encoder paths are exclusive: the equality rejects both set and both
            // absent.
            if ((motorDataset == null) == (encoderNumber == null))
                throw new ArgumentException("Pass exactly one of --motor N (motor data set) or --encoder N.");
            if (encoderType != null && encoderNumber == null)
                throw new ArgumentException("--encoder-type applies to --encoder, not to --motor.");
            if (equivalentCircuit != null && motorDataset == null)
                throw new ArgumentException("--equivalent-circuit applies to --motor, not to --encoder.");
            if (sets.Count == 0 && encoderType == null && equivalentCircuit == null)
                throw new ArgumentException("Nothing to change: pass --set NUM=V, --encoder-type or --equivalent-circuit.");

            var Device = Hardware.FindDevice(session, deviceName);
            var Axes = Targets(Device, itemName, driveObjectNumber);
            // Zero axes already threw inside Targets, so past this check exactly one axis remains.
            if (Axes.Count > 1) throw new InvalidOperationException(
                "More than one drive axis of '" + Device.Name + "' exposes HardwareProjection (" +
                string.Join(", ", Axes.Select(Axis => Axis.Key).ToArray()) + "). Narrow with --item.");
            var Target = Axes[0];
            var Projection = Target.Value;

            // parse before any engine call
            RotaryLinearFlag? TypeFlags = null;
            AbsoluteIncrementalFlag? TypeMode = null;
            if (encoderType != null)
            {
                // The text is "Flag" or "Flag,Mode". Parts after the second are ignored, and
                // Enum.Parse, case-insensitive, throws on an unknown name before any engine call.
                var Parts = encoderType.Split(',');
                TypeFlags = (RotaryLinearFlag)Enum.Parse(typeof(RotaryLinearFlag), Parts[0].Trim(), true);
                if (Parts.Length > 1) TypeMode = (AbsoluteIncrementalFlag)Enum.Parse(typeof(AbsoluteIncrementalFlag), Parts[1].Trim(), true);
            }
            bool? EquivalentCircuit = null;
            if (equivalentCircuit != null)
            {
                if (!string.Equals(equivalentCircuit, "on", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(equivalentCircuit, "off", StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("--equivalent-circuit takes on or off.");
                // Only "on" or "off" in any case gets here; "on" maps to true.
                EquivalentCircuit = string.Equals(equivalentCircuit, "on", StringComparison.OrdinalIgnoreCase);
            }

            var Applied = new Dictionary<string, object>();
            MotorConfiguration Motor = null;
            EncoderConfiguration Encoder = null;
            if (motorDataset != null)
            {
                // Unlike List, these reads are not wrapped in Try, so an engine exception
                // propagates.
                Motor = Projection.GetCurrentMotorConfiguration((ushort)motorDataset.Value);
                if (Motor == null) throw new InvalidOperationException(
                    "GetCurrentMotorConfiguration(" + motorDataset + ") returned null on '" + Target.Key + "'.");
                if (EquivalentCircuit != null)
                {
                    // Only switching on is checked against CanSetEquivalentCircuitDiagramData;
                    // switching off goes straight to the setter.
                    if (EquivalentCircuit.Value && !Motor.CanSetEquivalentCircuitDiagramData())
                        throw new InvalidOperationException("CanSetEquivalentCircuitDiagramData() is false on '" + Target.Key + "'.");
                    // The switch runs only with apply and ahead of the --set loop, so entries that
                    // appear after the switch can be found in the candidates.
                    if (apply) Applied["equivalentCircuitSet"] = Motor.SetEquivalentCircuitDiagramData(EquivalentCircuit.Value);
                }
            }
            else
            {
                Encoder = Projection.GetCurrentEncoderConfiguration((ushort)encoderNumber.Value);
                if (Encoder == null) throw new InvalidOperationException(
                    "GetCurrentEncoderConfiguration(" + encoderNumber + ") returned null on '" + Target.Key + "'.");
                if (TypeFlags != null && apply)
                    Applied["encoderTypeSet"] = TypeMode != null
                        ? Encoder.SetEncoderType(TypeFlags.Value, TypeMode.Value)
                        : Encoder.SetEncoderType(TypeFlags.Value);
            }

            // Motor writes may target required or optional entries; encoder writes only required
            // ones, since encoder types are not candidates.
            var Candidates = new List<ConfigurationEntry>();
            if (Motor != null)
            {
                Candidates.AddRange(Entries(Motor.RequiredConfigurationEntries));
                Candidates.AddRange(Entries(Motor.OptionalConfigurationEntries));
            }
            else Candidates.AddRange(Entries(Encoder.RequiredConfigurationEntries));

            var Changes = new List<object>();
            var Pending = new List<KeyValuePair<ConfigurationEntry, object>>();
            foreach (var Pair in sets)
            {
                var At = Pair.IndexOf('=');
                // At <= 0 rejects both a missing '=' and an empty name. Only the first '=' splits,
                // so the value itself may contain '='.
                if (At <= 0) throw new ArgumentException("--set takes NUM=V (p305=12.5) or NAME=V; got '" + Pair + "'.");
                var Ref = Pair.Substring(0, At).Trim();
                var Text = Pair.Substring(At + 1).Trim();
                var Entry = Find(Candidates, Ref);
                // An entry may only exist after the requested switch; a preview logs the
                // write and --apply looks it up again.
                if (Entry == null && !apply && (equivalentCircuit != null || encoderType != null))
                {
                    Changes.Add(new Dictionary<string, object>
                        { { "name", Ref }, { "to", Text }, { "pending", "exists only after the switch; checked on --apply" } });
                    continue;
                }
                if (Entry == null) throw new ArgumentException(
                    "'" + Ref + "' is not an entry of this configuration. Known: " +
                    string.Join(", ", Candidates.Select(e => Convert.ToString(Try(() => e.Name))).ToArray()) +
                    ". list-drive-projection shows them with their limits.");

                var Current = Try(() => Entry.Value);
                // A current value reported as text starting with "unavailable: " blocks the write
                // instead of being overwritten blindly.
                if (Current is string && ((string)Current).StartsWith("unavailable: "))
                    throw new InvalidOperationException(Entry.Name + " is unreadable (" + Current + ").");
                double Parsed;
                object Value; object Coerced;
                // An entry counts as numeric when its current value is a string that parses as a
                // number. The input's comma becomes a dot, so "12,5" is stored as the round-trip
                // string "12.5" and range-checked as the double 12.5.
                if (Number(Current) != null)
                {
                    if (!double.TryParse(Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out Parsed))
                        throw new ArgumentException(Entry.Name + " is numeric; '" + Text + "' is not a number.");
                    Value = Parsed.ToString("R", CultureInfo.InvariantCulture);
                    Coerced = Parsed;
                }
                else Coerced = Value = Hardware.Coerce(Text, Current);
                var Min = Try(() => Entry.MinValue);
                var Max = Try(() => Entry.MaxValue);
                // Limits that parse as numbers are compared as doubles; others are passed to
                // OutOfRange unchanged. A non-null result names the violation.
                var Bad = Drives.OutOfRange(Coerced,
                    Number(Min) == null ? Min : Number(Min),
                    Number(Max) == null ? Max : Number(Max));
                if (Bad != null)
                    throw new ArgumentException("Value " + Text + " for " + Entry.Name + " is " + Bad + " (min " + Min + ", max " + Max + ").");

                // Writes are only queued here, so an invalid later --set aborts before any entry
                // value is changed.
                Pending.Add(new KeyValuePair<ConfigurationEntry, object>(Entry, Value));
                Changes.Add(new Dictionary<string, object>
                    {
                        { "number", Entry.Number }, { "name", Try(() => Entry.Name) },
                        { "from", Drives.Scalar(Current) }, { "to", Value }, { "unit", Try(() => Entry.Unit) },
                    });
            }

            var Result = new Dictionary<string, object>
                {
                    { "device", Device.Name },
                    { "item", Target.Key },
                    { Motor != null ? "motor" : "encoder", Motor != null ? motorDataset : encoderNumber },
                    { "changes", Changes },
                    { "applied", apply },
                };
            if (encoderType != null) Result["encoderType"] = TypeFlags.ToString()
                + (TypeMode == null ? "" : "," + TypeMode.ToString());
            if (equivalentCircuit != null) Result["equivalentCircuit"] = EquivalentCircuit.Value;
            // Return values of the type or equivalent-circuit setters appear only when apply ran
            // them.
            foreach (var Done in Applied) Result[Done.Key] = Done.Value;
            // A dry run returns here, so neither the entry values nor the projection are touched.
            if (!apply)
            {
                Result["note"] = "dry-run: --apply writes the entries into the configuration container "
                    + "and projects it onto the drive (Project" + (Motor != null ? "Motor" : "Encoder")
                    + "Configuration).";
                return Result;
            }
            // All entry values are assigned before projecting, because projection pushes the
            // container's current contents onto the drive under the same data set or encoder
            // number.
            foreach (var Write in Pending) Write.Key.Value = Write.Value;
            Result["projected"] = Motor != null
                ? Projection.ProjectMotorConfiguration(Motor, (ushort)motorDataset.Value)
                : Projection.ProjectEncoderConfiguration(Encoder, (ushort)encoderNumber.Value);
            return Result;
        }

    }
}
