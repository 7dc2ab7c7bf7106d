using System;
using System.Collections.Generic;
using System.Linq;
using Siemens.Engineering.Connection;
using Siemens.Simatic.Simulation.Runtime;

namespace Tia.Core
{
    // What the online and simulation verbs share about S7-PLCSIM Advanced: which PC interface is a
    // PLCSIM access point (the D8 backstop lets only those through unless --allow-physical), which
    // target a connection goes to, the answers preferred for unattended prompts, and the instances
    // the runtime manager has registered.
    public static class Sim
    {
        // The default of --pc-interface: the PLCSIM access point.
        const string Plcsim = "PLCSIM";

        /// <summary>One target interface under one PC interface of a connection configuration.</summary>
        public sealed class Target
        {
            public string PcInterface;
            public string Name;
            public IConfiguration Configuration;
        }

        // Selection prompts are answered with the first of these the prompt offers: stop the CPU for
        // a download, trust the (simulated) CPU's certificate, start it again afterwards.
        public static readonly string[] Preferred = { "StopAll", "Trusted", "StartModule" };

        /// <summary>A PLCSIM (Advanced) access point names itself so: "PLCSIM", "PLCSIM Virtual Ethernet Adapter".</summary>
        public static bool IsPlcsimAccessPoint(string pcInterfaceName)
        {
            return pcInterfaceName != null && pcInterfaceName.IndexOf(Plcsim, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The first target interface (or the first like --target) under the first PC interface like
        /// --pc-interface (PLCSIM when none is given) that has one, across the modes; null when none fits.
        /// </summary>
        public static Target FindTarget(ConnectionConfiguration configuration, string pcInterfaceLike, string targetLike)
        {
            string pcLike = pcInterfaceLike ?? Plcsim;
            foreach (ConfigurationMode mode in configuration.Modes)
                foreach (ConfigurationPcInterface pc in mode.PcInterfaces)
                {
                    if (!Like(pc.Name, pcLike)) continue;
                    foreach (ConfigurationTargetInterface ti in pc.TargetInterfaces)
                        if (targetLike == null || Like(ti.Name, targetLike))
                            return new Target { PcInterface = pc.Name, Name = ti.Name, Configuration = ti };
                }
            return null;
        }

        /// <summary>What FindTarget did not find, as the start of a sentence the caller ends.</summary>
        public static string NoTarget(string pcInterfaceLike, string targetLike)
        {
            return "No PC interface like '" + (pcInterfaceLike ?? Plcsim) + "'" + (pcInterfaceLike == null ? " (the default)" : "") +
                (targetLike == null ? " with a target interface" : " with a target interface like '" + targetLike + "'");
        }

        /// <summary>The PC interfaces and their targets, for a plan that could not choose one.</summary>
        public static object Interfaces(ConnectionConfiguration configuration)
        {
            var list = new List<object>();
            foreach (ConfigurationMode mode in configuration.Modes)
                foreach (ConfigurationPcInterface pc in mode.PcInterfaces)
                    list.Add(new Dictionary<string, object>
                    {
                        { "mode", mode.Name },
                        { "pcInterface", pc.Name },
                        { "isPlcsimAccessPoint", IsPlcsimAccessPoint(pc.Name) },
                        { "targets", pc.TargetInterfaces.Select(t => t.Name).ToList() }
                    });
            return list;
        }

        /// <summary>Runs a read or a best-effort step; a failure comes back as "error: ..." instead of escaping.</summary>
        public static object Try(Func<object> step)
        {
            try
            {
                return step();
            }
            catch (Exception ex)
            {
                return "error: " + (ex.InnerException ?? ex).Message;
            }
        }

        /// <summary>The names of the instances registered with the PLCSIM Advanced runtime manager; never throws.</summary>
        public static object RegisteredInstances()
        {
            return Try(() => Names());
        }

        static List<string> Names()
        {
            return SimulationRuntimeManager.RegisteredInstanceInfo.Select(i => i.Name).ToList();
        }

        public static string NoInstanceMessage(string instanceName, Exception ex)
        {
            if (string.IsNullOrEmpty(instanceName))
                return "--instance is required: name a registered PLCSIM Advanced instance (registeredInstances lists them).";
            object names = RegisteredInstances();
            var list = names as List<string>;
            return "Instance '" + instanceName + "' not found among the registered PLCSIM Advanced instances (" +
                (list == null ? names : list.Count == 0 ? "none is registered" : string.Join(", ", list)) + "): " +
                (ex.InnerException ?? ex).Message;
        }

        /// <summary>The IP addresses the registered instances answer on; an instance that cannot be read adds none.</summary>
        public static List<string> SimulatedAddresses()
        {
            var addresses = new List<string>();
            List<string> names;
            try { names = Names(); }
            catch (Exception) { return addresses; }
            foreach (string name in names)
            {
                try { addresses.AddRange(SimulationRuntimeManager.CreateInterface(name).ControllerIP); }
                catch (Exception) { }
            }
            return addresses.Distinct().ToList();
        }

        static bool Like(string value, string like)
        {
            return value != null && value.IndexOf(like, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
