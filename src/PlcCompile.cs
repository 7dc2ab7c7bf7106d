// Whether block compilation also simulates the PLC, and whether it targets a virtual PLC: read both,
// and change either with --simulation / --virtual-plc on|off.
using System;
using Siemens.Engineering;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;

namespace Tia.Core
{
    public static class PlcCompile
    {
        // Direct service first, then the Project/device fallbacks for targets that do not expose the
        // settings at PlcSoftware scope.
        static T Setting<T>(TiaSession session, PlcSoftware plc) where T : class, IEngineeringService
        {
            // The first scope that returns a service wins; null from all three means unsupported.
            T service = plc.GetService<T>();
            if (service == null) service = session.Project.GetService<T>();
            if (service == null) service = Webserver.Service<T>(session.DeviceItemOf(plc));
            return service;
        }

        public static object CompileSettings(TiaSession session, PlcSoftware plc, string simulation, string virtualPlc, bool apply)
        {
            var simulationSettings = Setting<PlcSimulationSettingsProvider>(session, plc);
            var virtualPlcSettings = Setting<VirtualPlcSettingsProvider>(session, plc);
            // Both options are parsed before any write, so an invalid --virtual-plc leaves the
            // simulation setting unchanged.
            bool? wantSimulation = ParseState(simulation, "--simulation");
            bool? wantVirtualPlc = ParseState(virtualPlc, "--virtual-plc");
            // Read-only probe first: state null means the device/CPU does not expose the service, and
            // the caller gets "provider not supported" as a finding rather than a crash.
            var result = new System.Collections.Generic.Dictionary<string, object>
            {
                { "plc", plc.Name },
                { "simulationSupported", simulationSettings != null },
                { "simulationEnabled", simulationSettings == null ? (object)null : simulationSettings.IsSimulationDuringBlockCompilationEnabled },
                { "virtualPlcSupported", virtualPlcSettings != null },
                { "virtualPlcEnabled", virtualPlcSettings == null ? (object)null : virtualPlcSettings.IsVirtualPlcDuringBlockCompilationEnabled },
                { "applied", apply },
            };
            // The virtual-PLC service is checked before the simulation write, so a CPU without it
            // is refused with nothing changed.
            if (wantVirtualPlc != null && virtualPlcSettings == null) throw new NotSupportedException("the CPU does not expose the VirtualPlcSettingsProvider service — plc-compile-settings with no option shows what it does expose.");
            if (wantSimulation != null)
            {
                if (simulationSettings == null) throw new NotSupportedException("the CPU does not expose the PlcSimulationSettingsProvider service — plc-compile-settings with no option shows what it does expose.");
                result["simulationPrevious"] = simulationSettings.IsSimulationDuringBlockCompilationEnabled;
                if (apply) simulationSettings.IsSimulationDuringBlockCompilationEnabled = wantSimulation.Value;
                // Reports the requested value even without apply; the previous value holds the
                // real one.
                result["simulationEnabled"] = wantSimulation.Value;
            }
            if (wantVirtualPlc != null)
            {
                result["virtualPlcPrevious"] = virtualPlcSettings.IsVirtualPlcDuringBlockCompilationEnabled;
                if (apply) virtualPlcSettings.IsVirtualPlcDuringBlockCompilationEnabled = wantVirtualPlc.Value;
                result["virtualPlcEnabled"] = wantVirtualPlc.Value;
            }
            return result;
        }

        static bool? ParseState(string text, string option)
        {
            // Trimmed and case-insensitive; null or blank means leave the setting alone.
            switch ((text ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "": return null;
                case "on": return true;
                case "off": return false;
                default: throw new InvalidOperationException("invalid " + option + " '" + text + "': on | off.");
            }
        }
    }
}
