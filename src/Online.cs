/*
 * Turns commissioning commands into Openness calls and returns each outcome as a dictionary of
 * plain data, usually called the plan, which gains an "error" entry instead of throwing for most
 * expected refusals. The changing verbs (go online, download, station upload) share one pattern:
 * find the service provider on the PLC's device item, the project or a device; pick a target
 * through Sim; refuse non-PLCSIM PC interfaces unless allowPhysical is set; and stop with a
 * dry-run note unless apply is set. During an applied run an AnswerLog is handed to the Portal as
 * the callback for its questions. It answers each prompt by reflection and records every question
 * in a list that the plan shares. Exceptions whose text matches known connect, hardware or TLS
 * failures are rethrown with a hint appended. The hint is chosen by substring tests on the
 * Portal's message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using Siemens.Engineering;
using Siemens.Engineering.Compare;
using Siemens.Engineering.Connection;
using Siemens.Engineering.Download;
using Siemens.Engineering.Download.Configurations;
using Siemens.Engineering.FingerprintData;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.Online;
using Siemens.Engineering.Online.Configurations;
using Siemens.Engineering.Online.Security;
using Siemens.Engineering.SW;
using Siemens.Engineering.Upload;
using Siemens.Engineering.Upload.Configurations;

namespace Tia.Core
{
    // Commissioning verbs: online state, targets, go-online/go-offline,
    // download, station upload, fingerprints and software comparison.
    //
    // The OnlineProvider is taken from the device item of the CPU; its
    // Configuration is the ConnectionConfiguration whose target interfaces
    // are listed and applied.
    public static class Online
    {
        // Read the connection state without changing it. -------------------

        public static object State(TiaSession session, PlcSoftware plc)
        {
            // Provider throws when the device item has no OnlineProvider, so a PLC without one
            // gets an exception rather than a partial state report.
            var cpu = session.DeviceItemOf(plc);
            var provider = Provider(cpu, plc);
            var config = provider.Configuration;
            // Only reads properties; nothing here connects, applies a configuration or changes the
            // Portal's state.
            return new Dictionary<string, object>
            {
                { "plc", plc.Name },
                { "deviceItem", cpu.Name },
                { "state", provider.State.ToString() },
                { "isConfigured", config.IsConfigured },
                { "legacyCommunication", config.EnableLegacyCommunication },
                { "modes", config.Modes.Select(m => m.Name).ToList() }
            };
        }

        // Enumerate what this Portal can go online through. -----------------

        public static object Targets(TiaSession session, PlcSoftware plc)
        {
            // The same Provider lookup as State, so a missing OnlineProvider fails the same way
            // before any enumeration.
            var cpu = session.DeviceItemOf(plc);
            var provider = Provider(cpu, plc);
            var modes = new List<object>();
            // Walks the tree mode -> PC interface -> target interface, with each PC interface's
            // subnets and gateways listed alongside, all flattened to dictionaries and lists.
            foreach (ConfigurationMode mode in provider.Configuration.Modes)
            {
                // Collected per PC interface and added to that interface's entry once all its
                // target interfaces are read.
                var pcs = new List<object>();
                foreach (ConfigurationPcInterface pc in mode.PcInterfaces)
                {
                    // Each target interface contributes its name and its addresses, turned into
                    // name/address pairs by Addresses.
                    var targets = new List<object>();
                    foreach (ConfigurationTargetInterface ti in pc.TargetInterfaces)
                        targets.Add(new Dictionary<string, object>
                        {
                            { "name", ti.Name },
                            { "addresses", Addresses(ti.Addresses) }
                        });
                    // isPlcsimAccessPoint uses the same Sim test that GuardName, GuardTarget and
                    // MatchAccessible apply, so this flag shows in advance which interfaces pass
                    // without --allow-physical.
                    pcs.Add(new Dictionary<string, object>
                    {
                        { "name", pc.Name },
                        { "number", pc.Number },
                        { "isPlcsimAccessPoint", Sim.IsPlcsimAccessPoint(pc.Name) },
                        { "subnets", pc.Subnets.Select(s => (object)new Dictionary<string, object>
                            {
                                { "name", s.Name },
                                { "addresses", Addresses(s.Addresses) },
                                { "gateways", s.Gateways.Select(g => (object)new Dictionary<string, object>
                                    {
                                        { "name", g.Name },
                                        { "addresses", Addresses(g.Addresses) }
                                    }).ToList() }
                            }).ToList() },
                        { "addresses", Addresses(pc.Addresses) },
                        { "targetInterfaces", targets }
                    });
                }
                // One entry per configuration mode, holding every PC interface of that mode even
                // when it has no target interfaces.
                modes.Add(new Dictionary<string, object>
                {
                    { "name", mode.Name },
                    { "pcInterfaces", pcs }
                });
            }
            // The state is read again here, after the walk, rather than reused from an earlier
            // read.
            return new Dictionary<string, object>
            {
                { "plc", plc.Name },
                { "state", provider.State.ToString() },
                { "isConfigured", provider.Configuration.IsConfigured },
                { "modes", modes }
            };
        }

        // Go online -------------------------------------------------------
        //
        // ApplyConfiguration(ConfigurationTargetInterface) selects the target
        // interface the connection goes through; GoOnline then connects.
        // Legitimation is answered by an OnlineLegitimation handler, so a
        // Portal that asks questions while connecting is still answered
        // unattended.
        public static object GoOnline(
            TiaSession session, PlcSoftware plc,
            string pcInterfaceLike, List<string> answers, string user, string password, string passwordEnv, bool apply,
            bool allowPhysical, string targetLike = null)
        {
            var cpu = session.DeviceItemOf(plc);
            var provider = Provider(cpu, plc);
            // Throws before any plan is built when a named interface is not a PLCSIM access point;
            // a null pcInterfaceLike passes here and is checked later on the chosen target by
            // GuardTarget.
            GuardName(pcInterfaceLike, allowPhysical, "go-online");
            // The AnswerLog constructor resolves the password at once, so a --password-env
            // variable that is not set throws even on a dry run.
            var log = new AnswerLog(ParseAnswers(answers), password, passwordEnv, "go-online", user);

            // Every path that does not throw returns this same dictionary, extended step by step
            // with the target, notes or an error.
            var plan = new Dictionary<string, object>
            {
                { "plc", plc.Name },
                { "stateBefore", provider.State.ToString() },
                { "pcInterfaceLike", pcInterfaceLike },
                { "applied", apply }
            };

            // Null means no target interface matched the PC interface and target patterns; the
            // caller then gets the available interfaces instead of an exception.
            var chosen = Sim.FindTarget(provider.Configuration, pcInterfaceLike, targetLike);
            if (chosen == null)
            {
                plan["error"] = Sim.NoTarget(pcInterfaceLike, targetLike) +
                    " in the connection configuration. list-online-targets lists what exists.";
                // Lets the caller choose a valid --pc-interface or --target for the next attempt
                // without a separate listing call.
                plan["availableInterfaces"] = Sim.Interfaces(provider.Configuration);
                return plan;
            }
            plan["pcInterface"] = chosen.PcInterface;
            plan["targetInterface"] = chosen.Name;

            // The hard backstop: only a PLCSIM access point passes unless
            // --allow-physical is given.
            if (!GuardTarget(plan, chosen, allowPhysical, "go-online", provider.Configuration))
                return plan;

            // The dry run returns before the handler is attached, so no legitimation rows can
            // exist yet; the note says so.
            if (!apply)
            {
                plan["note"] = "dry-run: not connected. Add --apply to go online. " +
                    "Legitimation questions only exist while connecting, so `legitimation` fills in with --apply.";
                return plan;
            }

            // Sim.Target wraps whatever configuration object it found; only a
            // ConfigurationTargetInterface can be passed to ApplyConfiguration below.
            var target = chosen.Configuration as ConfigurationTargetInterface;
            if (target == null)
            {
                plan["error"] = "Target '" + chosen.Name + "' is not a ConfigurationTargetInterface (" +
                    chosen.Configuration.GetType().Name + "): ApplyConfiguration has no overload for it.";
                return plan;
            }
            // This stores the same list instance as log.Asked, so rows the handler adds during
            // ApplyConfiguration and GoOnline appear in the returned plan without copying.
            plan["legitimation"] = log.Asked;

            // Held in a local so that the exact delegate instance subscribed here can be
            // unsubscribed in the finally block.
            OnlineConfigurationDelegate answerIt = log.Resolve;
            // Subscribed before ApplyConfiguration, so questions raised by either that call or
            // GoOnline are answered.
            provider.Configuration.OnlineLegitimation += answerIt;
            try
            {
                provider.Configuration.ApplyConfiguration(target);
                provider.GoOnline();
            }
            catch (Exception ex)
            {
                // A question nobody answered is named so it can be answered
                // on the next attempt; otherwise a known connect failure gets
                // a hint about the targets.
                var mustAnswer = log.Unanswered();
                // The order matters: an open question is reported first, because answering it may
                // be the real remedy; connect and bare-GoOnline hints are added only when every
                // question was answered.
                if (mustAnswer == null && IsConnectFailure(ex.Message))
                    throw new InvalidOperationException(ex.Message + ConnectHint(provider.Configuration,
                        cpu, chosen, targetLike), ex);
                // A message that starts with the GoOnline call error, and for which
                // ErrorText.SplitCallHeader returns null, gets the protected-configuration hint
                // from BareGoOnlineHint.
                if (mustAnswer == null && ErrorText.SplitCallHeader(ex.Message) == null &&
                    ex.Message.StartsWith("Error when calling method 'GoOnline'", StringComparison.Ordinal))
                    throw new InvalidOperationException(ex.Message + BareGoOnlineHint(cpu), ex);
                // Any other failure with no open question is rethrown unchanged, with its stack
                // intact.
                if (mustAnswer == null) throw;
                // Names each question left open, with its options where known, so the next run can
                // pass the matching --answer.
                throw new InvalidOperationException(ex.Message + " — go-online left " + mustAnswer +
                    " Answer it and connect again.", ex);
            }
            finally
            {
                // Runs on success and failure alike, so a later connect on the same configuration
                // is not answered by this run's log and password.
                provider.Configuration.OnlineLegitimation -= answerIt;
            }

            // Read after GoOnline returns, so the plan holds both stateBefore and the resulting
            // state.
            plan["state"] = provider.State.ToString();
            return plan;
        }

        // Go offline. --------------------------------------------------------

        public static object GoOffline(TiaSession session, PlcSoftware plc, bool apply)
        {
            // No name guard here: going offline is allowed whatever interface the connection uses.
            var cpu = session.DeviceItemOf(plc);
            var provider = Provider(cpu, plc);

            var plan = new Dictionary<string, object>
            {
                { "plc", plc.Name },
                { "stateBefore", provider.State.ToString() },
                { "applied", apply }
            };
            // The dry-run note depends on the current state; for example an Offline PLC is told
            // that --apply would change nothing.
            if (!apply)
            {
                plan["note"] = provider.State == OnlineState.Offline
                    ? "dry-run: already offline, --apply would be a no-op."
                    : "dry-run: still connected. Add --apply to go offline.";
                return plan;
            }

            // Called unconditionally on --apply, even when the state is already Offline.
            provider.GoOffline();
            plan["state"] = provider.State.ToString();
            return plan;
        }

        // DownloadProvider ------------------------------------------------
        //
        // The provider comes from the PLC's device item, or with --device from
        // the first device item of that station that has a DownloadProvider
        // with a ConnectionConfiguration. --to-dir downloads into a folder
        // instead of a target.
        public static object Download(
            TiaSession session, PlcSoftware plc, string pcInterfaceLike, string optionsCsv,
            List<string> answers, string password, string passwordEnv, bool apply, bool allowPhysical,
            string targetLike = null, string deviceName = null, string toDir = null)
        {
            // All three are set by exactly one of the two branches below; both branches throw when
            // no DownloadProvider is found.
            DeviceItem cpu;
            DownloadProvider downloader;
            string label;
            // With a device name the search covers the station's whole device item tree instead of
            // only the PLC's own device item.
            if (deviceName != null)
            {
                Device device = Hardware.FindDevice(session, deviceName);
                // Prefers an item whose DownloadProvider has a ConnectionConfiguration; returns
                // null only when no item in the tree has a DownloadProvider at all.
                cpu = FindDownloadItem(device.DeviceItems);
                // A null item yields a null downloader, so both "nothing found" cases end in the
                // throw below.
                downloader = cpu == null ? null : cpu.GetService<DownloadProvider>();
                label = device.Name;
                if (downloader == null)
                    throw new InvalidOperationException("Device '" + device.Name +
                        "' exposes no DownloadProvider on any of its device items: Openness cannot download it.");
            }
            else
            {
                // Without a device name the PLC's own device item is used, the same one the online
                // verbs use.
                cpu = session.DeviceItemOf(plc);
                downloader = cpu.GetService<DownloadProvider>();
                label = plc.Name;
                if (downloader == null)
                    throw new InvalidOperationException("PLC '" + plc.Name +
                        "' does not expose a DownloadProvider (device item: " + cpu.Name + ").");
            }
            // The name guard runs after the provider lookups, so a PLC without a DownloadProvider
            // reports that error first.
            GuardName(pcInterfaceLike, allowPhysical, "download");
            // An empty or null list means Hardware and Software together; any unknown name throws
            // before the plan exists.
            var options = ParseOptions(optionsCsv);
            // No user is passed, so credential prompts during a download only set the user type
            // and password, never the user name.
            var log = new AnswerLog(ParseAnswers(answers), password, passwordEnv, "download");
            var plan = new Dictionary<string, object>
            {
                { "plc", label },
                { "deviceItem", cpu.Name },
                { "pcInterfaceLike", pcInterfaceLike },
                { "options", options.ToString() },
                { "applied", apply }
            };

            // The folder branch needs no ConnectionConfiguration, target choice, target guard or
            // offline step; GuardName has still run above.
            if (toDir != null)
            {
                // A relative path is resolved against the process's current directory, and the
                // plan shows the absolute result.
                var dir = new DirectoryInfo(Path.GetFullPath(toDir));
                plan["toDir"] = dir.FullName;
                if (!apply)
                {
                    plan["note"] = "dry-run: nothing written. Add --apply.";
                    return plan;
                }
                // DirectoryInfo.Create does nothing when the folder already exists, so a repeated
                // run writes into the same folder.
                dir.Create();
                // Timed from here, so the reported ms covers only the Download call and the
                // answering done inside it.
                var watch = Stopwatch.StartNew();
                DownloadConfigurationDelegate answerDir = log.Resolve;
                DownloadResult written;
                try
                {
                    // Unlike the target branch, a failure here is recorded in the plan with the
                    // questions asked so far, not thrown.
                    written = downloader.Download(dir, answerDir);
                }
                catch (Exception ex)
                {
                    plan["questions"] = log.Asked;
                    plan["error"] = ex.Message;
                    return plan;
                }
                // Report decides success from the result's error count and state and adds the
                // download summary to the plan.
                return Report(plan, written, log, watch);
            }

            // A provider found only as the fallback in FindDownloadItem can arrive here with no
            // configuration; this reports it instead of failing inside Sim.FindTarget.
            if (downloader.Configuration == null)
            {
                plan["error"] = "'" + label + "' exposes a DownloadProvider on '" + cpu.Name +
                    "' but it has no ConnectionConfiguration: Openness has no route to download it.";
                return plan;
            }

            // Same target choice as GoOnline, but taken from the download provider's own
            // configuration.
            var chosen = Sim.FindTarget(downloader.Configuration, pcInterfaceLike, targetLike);
            if (chosen == null)
            {
                plan["error"] = Sim.NoTarget(pcInterfaceLike, targetLike) +
                    " in the download configuration. list-online-targets lists what exists.";
                plan["availableInterfaces"] = Sim.Interfaces(downloader.Configuration);
                return plan;
            }
            plan["pcInterface"] = chosen.PcInterface;
            plan["targetInterface"] = chosen.Name;

            // The second guard covers a null pcInterfaceLike, where FindTarget may have picked a
            // non-PLCSIM interface.
            if (!GuardTarget(plan, chosen, allowPhysical, "download", downloader.Configuration))
                return plan;

            // Legitimation and download questions are raised only by the Download call itself, so
            // a dry run cannot list them.
            if (!apply)
            {
                plan["note"] = "dry-run: nothing downloaded. Add --apply. " +
                    "The delegate questions only show up in an applied run.";
                return plan;
            }

            // A connection that is still open is only dropped when it runs
            // through a PLCSIM access point.
            var online = cpu.GetService<OnlineProvider>();
            // A CPU with no OnlineProvider, or one already offline, skips this block and is
            // downloaded as it is.
            if (online != null && online.State != OnlineState.Offline)
            {
                // Going offline is done automatically only through a PLCSIM access point; for any
                // other interface the plan asks the user to do it.
                if (!Sim.IsPlcsimAccessPoint(chosen.PcInterface))
                {
                    plan["error"] = "PLC '" + label + "' is online through '" + chosen.PcInterface +
                        "', which is not a PLCSIM access point. download would have to go offline first, " +
                        "and that would drop a connection it cannot prove is simulated. Run go-offline yourself, then re-run.";
                    return plan;
                }
                // Recorded in the plan so the caller knows the earlier connection was closed and
                // must be reopened if needed.
                online.GoOffline();
                plan["wentOffline"] = true;
            }

            // Started just before Download, so the reported milliseconds exclude target choice and
            // going offline.
            var sw = Stopwatch.StartNew();
            // One delegate answers both callback parameters of Download, so every question,
            // whichever phase raises it, lands in the same log.
            DownloadConfigurationDelegate answerIt = log.Resolve;
            DownloadResult result;
            try
            {
                // Only exceptions whose message matches IsConnectFailure or IsHardwareCompile are
                // wrapped with a hint; every other exception propagates unchanged.
                result = downloader.Download(chosen.Configuration, answerIt, answerIt, options);
            }
            catch (Exception ex) when (IsConnectFailure(ex.Message))
            {
                // The connect hint names the tried target and its siblings; OfflineHint adds the
                // TLS retry advice only for PLCSIM interfaces.
                throw new InvalidOperationException(ex.Message + ConnectHint(downloader.Configuration, cpu, chosen,
                    targetLike) + OfflineHint(chosen), ex);
            }
            catch (Exception ex) when (IsHardwareCompile(ex.Message))
            {
                // The second HardwareHint argument is true only when the options are exactly
                // Software; a combination such as Hardware|Software gets the other text.
                throw new InvalidOperationException(ex.Message +
                    HardwareHint(cpu, options == DownloadOptions.Software), ex);
            }

            // The return value is not needed: Report writes into the plan it receives.
            Report(plan, result, log, sw);
            object messages;
            // Report always stores a dictionary under "download" with a List<string> of messages,
            // so the cast holds; hints are added only when Report recorded a failure.
            if (plan.ContainsKey("error") &&
                ((Dictionary<string, object>)plan["download"]).TryGetValue("messages", out messages))
            {
                // A failed result does not throw, so connect and hardware problems show up only in
                // these message lines and get the same hints as the thrown cases.
                var lines = (IEnumerable<string>)messages;
                // Both hints can be appended to the same error when the messages contain both
                // kinds of text.
                if (lines.Any(IsConnectFailure))
                    plan["error"] = plan["error"]?.ToString() +
                        ConnectHint(downloader.Configuration, cpu, chosen, targetLike) + OfflineHint(chosen);
                if (lines.Any(IsHardwareCompile))
                    plan["error"] = plan["error"]?.ToString() +
                        HardwareHint(cpu, options == DownloadOptions.Software);
            }
            return plan;
        }

        /// <summary>
        /// Case-insensitive substring test; null text counts as no match.
        /// </summary>
        internal static bool IsHardwareCompile(string text)
        {
            return text != null &&
                text.IndexOf("Compilation of hardware configuration", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Builds a compile command for the CPU's station, then adds one of two remedies depending
        /// on whether the failed download was software-only.
        /// </summary>
        internal static string HardwareHint(DeviceItem cpu, bool softwareOnly = false)
        {
            // The station name is quoted into a ready-to-run command line, with a placeholder when
            // no Device ancestor is found.
            string hint = " `compile --device \"" + StationOf(cpu) + "\" --errors --apply` lists the hardware errors.";
            return softwareOnly
                ? hint + " Software-only still failed: this CPU holds no hardware configuration yet " +
                    "(a new PLCSIM instance or a reset card), so the Portal loads hardware first and the " +
                    "errors must be fixed (LIMITES, A118)."
                : hint + " A CPU that already holds a hardware configuration takes " +
                    "`download --options software --apply` over them, then `sim-run --no-download`; " +
                    "a new PLCSIM instance does not (A118).";
        }

        /// <summary>
        /// Climbs the Parent chain from the device item until it reaches a Device.
        /// </summary>
        private static string StationOf(DeviceItem cpu)
        {
            IEngineeringObject cursor = cpu;
            while (cursor != null && !(cursor is Device)) cursor = cursor.Parent;
            // A chain that ends without a Device gives the literal "<station>", so the hint still
            // reads as a command template.
            return cursor is Device ? ((Device)cursor).Name : "<station>";
        }

        /// <summary>
        /// Fixed advice appended when GoOnline fails with no reason of its own; the text does not
        /// depend on the CPU.
        /// </summary>
        internal static string BareGoOnlineHint(DeviceItem cpu)
        {
            return " The Portal gave no reason. Measured cause: the target holds a protected configuration. " +
                "A PLCSIM instance keeps the last hardware it received under its name (sim-diag shows its IPs), " +
                "so a CPU from another project can be what answers: start an instance under a new name, or " +
                "download this project's hardware from a session that knows the protection password (LIMITES, A170).";
        }

        internal static string OfflineHint(Sim.Target target)
        {
            // Empty for any interface that is not a PLCSIM access point, so it can be appended
            // unconditionally.
            return Sim.IsPlcsimAccessPoint(target.PcInterface)
                ? " If this PLCSIM instance was started after the Portal last went online to it, run " +
                    "`go-online --answer TlsVerificationConfiguration=Trusted --apply` once, then retry (A105)."
                : "";
        }

        /// <summary>
        /// Any one of three phrases marks a connect failure, matched case-insensitively; null text
        /// never matches.
        /// </summary>
        internal static bool IsConnectFailure(string text)
        {
            return text != null && (text.IndexOf("Connect to module", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("connection cannot be established", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("partner is not responding", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // Names the tried target with its configured address and subnet, and
        // the other targets under the same PC interface.
        internal static string ConnectHint(ConnectionConfiguration config, DeviceItem cpu, Sim.Target target, string targetLike)
        {
            // Gathers the network interfaces under the CPU's device items, so target names can be
            // matched to configured nodes.
            var nodes = new List<KeyValuePair<string, NetworkInterface>>();
            Hardware.CollectInterfaces(cpu.DeviceItems, "", nodes);
            // A target name matches a node when it equals the node name or ends with a space and
            // the node name; for example a target "PLC_1 X1" matches node "X1" and is shown as
            // "'PLC_1 X1' (<address> on <subnet>)".
            Func<string, string> nameNode = name =>
            {
                foreach (var item in nodes)
                    foreach (Node node in item.Value.Nodes)
                        if (name == node.Name || name.EndsWith(" " + node.Name))
                            return "'" + name + "' (" + Hardware.TryGet(node, "Address")?.ToString() +
                                " on " +
                                (node.ConnectedSubnet == null ? "no subnet" : node.ConnectedSubnet.Name) + ")";
                // Targets with no matching node are shown as the bare quoted name.
                return "'" + name + "'";
            };
            // Other target interfaces under the same PC interface name, collected across all modes
            // without duplicates and without the one already tried.
            var others = new List<string>();
            foreach (ConfigurationMode mode in config.Modes)
                foreach (ConfigurationPcInterface pc in mode.PcInterfaces)
                    if (pc.Name == target.PcInterface)
                        foreach (ConfigurationTargetInterface ti in pc.TargetInterfaces)
                            if (ti.Name != target.Name && !others.Contains(ti.Name))
                                others.Add(ti.Name);
            // Mentions the --target option only when no target pattern was given, since only then
            // was the first target taken.
            return
                " Tried target " + nameNode(target.Name) + " under '" + target.PcInterface + "'" +
                (targetLike == null ? " (the first one; --target picks another)" : "") +
                (others.Count > 0 ? ". Other targets: " + string.Join(", ", others.Select(nameNode).ToArray()) : "") +
                ". `upload-station --device <station> --pc-interface \"" + target.PcInterface +
                "\"` (dry-run) lists accessibleDevices with the address that answers.";
        }

        // The outcome summary of a download.

        internal static Dictionary<string, object> Report(
            Dictionary<string, object> plan, DownloadResult result, AnswerLog log, Stopwatch sw)
        {
            // Any non-zero error count or any state whose underlying value is not zero counts as
            // failed.
            bool failed = result.ErrorCount > 0 || (int)result.State != 0;
            if (log != null) plan["questions"] = log.Asked;
            // A failed result lists every nested message flattened with its state prefix; a
            // successful one lists only the top-level texts, cut to the first 20.
            List<string> messages = failed
                ? FlatDownloadMessages(result.Messages)
                : result.Messages.Select(m => m.Message).Take(20).ToList();
            return Report(plan, failed, result.State.ToString(), result.WarningCount, result.ErrorCount,
                sw.ElapsedMilliseconds, messages);
        }

        /// <summary>
        /// Shared summary writer: stores the counts and messages under "download" and adds "error"
        /// only when failed is true.
        /// </summary>
        internal static Dictionary<string, object> Report(
            Dictionary<string, object> plan, bool failed, string state, int warnings, int errors, long ms,
            List<string> messages)
        {
            plan["download"] = new Dictionary<string, object>
            {
                { "state", state },
                { "warnings", warnings },
                { "errors", errors },
                { "ms", ms },
                { "messages", messages }
            };
            // The "Error: " prefix comes from FlatDownloadMessages; for example "Error: PLC_1 /
            // OB1 failed." becomes ": PLC_1 / OB1 failed" in the error text, with the trailing
            // period trimmed.
            string firstError = messages.FirstOrDefault(m => m.StartsWith("Error: "));
            // On success no error is set, so an earlier "error" entry in the plan would remain as
            // it was.
            if (failed)
                plan["error"] = "Download did not succeed" +
                    (firstError != null ? ": " + firstError.Substring("Error: ".Length).TrimEnd('.') : "") +
                    " (state " + state + ", " + errors + " error(s)). See download.messages." +
                    (messages.Any(m => m.Contains("cannot be simulated"))
                        ? " The blocks lack simulation support: `plc-compile-settings --simulation on --apply`, " +
                            "then `compile --apply`, then download again."
                        : "");
            return plan;
        }

        // Nested messages flattened to "State: owner / message" lines.
        private static List<string> FlatDownloadMessages(IEnumerable<DownloadResultMessage> msgs, string owner = null)
        {
            // Recursive: each message's text becomes the owner prefix for its children, and null
            // input yields an empty list.
            var lines = new List<string>();
            foreach (DownloadResultMessage message in msgs ?? Enumerable.Empty<DownloadResultMessage>())
            {
                // Builds the owner path; for example parent "PLC_1" and child "OB1 failed" give
                // "PLC_1 / OB1 failed".
                string text = string.IsNullOrEmpty(owner) ? message.Message : owner + " / " + message.Message;
                var nested = message.Messages != null ? FlatDownloadMessages(message.Messages, text) : null;
                // A message with nested lines contributes only those lines; only leaves get a
                // "State: text" line of their own, carrying their own state.
                if (nested != null && nested.Count > 0) lines.AddRange(nested);
                else lines.Add(message.State.ToString() + ": " + text);
            }
            return lines;
        }

        // Upload station --------------------------------------------------

        public static object UploadStation(
            TiaSession session, string deviceLike, string pcInterfaceLike,
            List<string> answers, string password, string passwordEnv, bool apply, bool allowPhysical)
        {
            // Checked first, before any provider lookup or network scan.
            GuardName(pcInterfaceLike, allowPhysical, "upload-station");
            string foundOn;
            // Throws when no provider exists anywhere; foundOn records where the search succeeded.
            var uploader = UploadProvider(session, out foundOn);
            if (uploader == null)
                throw new InvalidOperationException("No StationUploadProvider on the project nor on any " +
                    "device of it: this Openness installation does not expose station upload.");

            var plan = new Dictionary<string, object>
            {
                { "providerOn", foundOn },
                { "device", deviceLike },
                { "pcInterfaceLike", pcInterfaceLike },
                { "applied", apply }
            };
            ConfigurationAccessibleDevice chosen;
            ConfigurationPcInterface chosenPc;
            // Scans the network under the matching PC interfaces; on a refusal or on no match the
            // plan already holds accessibleDevices and an error.
            if (!MatchAccessible(plan, uploader.Configuration, pcInterfaceLike, deviceLike,
                allowPhysical, "upload", out chosen, out chosenPc))
                return plan;

            // The dry run stops after the scan, so accessibleDevices can be read without uploading
            // anything.
            if (!apply)
            {
                plan["note"] = "dry-run: nothing uploaded. --apply CREATES a new device in the project " +
                    "(station upload never updates an existing one).";
                return plan;
            }

            string addressFrom;
            // May add a new address entry to the PC interface's configuration when the scanned
            // address is not configured yet; addressFrom says which case applied.
            var address = ResolveAddress(chosenPc, chosen.Address, out addressFrom);
            plan["addressFrom"] = addressFrom;
            // Built only in the applied run, so a missing --password-env variable fails here and
            // not on the dry run.
            var log = new AnswerLog(ParseAnswers(answers), password, passwordEnv, "upload-station");
            var sw = Stopwatch.StartNew();
            // The method group converts to the upload callback type, which selects the
            // UploadConfiguration overload of Resolve.
            UploadResult result = uploader.StationUpload(address, log.Resolve);
            bool failed = result.ErrorCount > 0 || (int)result.State != 0;
            plan["questions"] = log.Asked;
            // UploadedStation is read by reflection through NameOf; failed results list every
            // message, successful ones only the first 20.
            plan["upload"] = new Dictionary<string, object>
            {
                { "state", result.State.ToString() },
                { "warnings", result.WarningCount },
                { "errors", result.ErrorCount },
                { "ms", sw.ElapsedMilliseconds },
                { "station", NameOf(result.UploadedStation) },
                { "messages", failed
                    ? result.Messages.Select(m => m.Message).ToList()
                    : result.Messages.Select(m => m.Message).Take(20).ToList() }
            };
            // The failure test matches the one in the download Report: errors counted or a
            // non-zero state.
            if (failed)
                plan["error"] = "Station upload did not succeed (state " + result.State +
                    ", " + result.ErrorCount + " error(s)). See upload.messages.";
            return plan;
        }

        // FingerprintDataProvider -----------------------------------------

        public static object FingerprintStation(
            TiaSession session, string deviceLike, string pcInterfaceLike,
            List<string> answers, string password, string passwordEnv, bool allowPhysical)
        {
            // Guarded before the Portal service is requested, as in the other network verbs.
            GuardName(pcInterfaceLike, allowPhysical, "fingerprint-station");
            // Taken from the Portal itself, not from a device, so no PLC needs to be selected.
            var provider = session.Portal.GetService<FingerprintDataProvider>();
            if (provider == null)
                throw new InvalidOperationException(
                    "TiaPortal.GetService<FingerprintDataProvider>() returned null: this Portal does not " +
                    "expose station fingerprints.");

            // No "applied" entry: reading a fingerprint is done directly, with no dry-run step.
            var plan = new Dictionary<string, object>
            {
                { "device", deviceLike },
                { "pcInterfaceLike", pcInterfaceLike }
            };
            ConfigurationAccessibleDevice chosen;
            ConfigurationPcInterface chosenPc;
            string address = null;
            // A true result means a scanned device matched and passed the PLCSIM guard.
            if (MatchAccessible(plan, provider.Configuration, pcInterfaceLike, deviceLike, allowPhysical,
                "read a fingerprint", out chosen, out chosenPc))
            {
                address = chosen.Address;
            }
            else if (!plan.ContainsKey("matched") && IsIPv4(deviceLike))
            {
                // A single address that is not in the scan is still a usable
                // input: ResolveAddress creates it under the PN/IE interface
                // that is meant to reach it.
                chosenPc = PnInterface(provider.Configuration, pcInterfaceLike);
                // The same guard as MatchAccessible, applied to the PN/IE interface chosen by
                // name.
                if (chosenPc != null && (allowPhysical || Sim.IsPlcsimAccessPoint(chosenPc.Name)))
                {
                    // Clears the "no accessible device" error MatchAccessible left behind, since
                    // an address has now been chosen.
                    plan.Remove("error");
                    plan["matched"] = new Dictionary<string, object>
                    {
                        { "pcInterface", chosenPc.Name },
                        { "address", deviceLike },
                        { "note", "not in the cached scan; address created on the PN/IE interface" }
                    };
                    address = deviceLike;
                }
            }
            // Null here means either a refusal, no match and no usable IPv4 fallback, or no PN/IE
            // interface; the plan already explains which.
            if (address == null) return plan;

            string addressFrom;
            // As in UploadStation, an unknown address is created in the configuration before the
            // read.
            var configAddress = ResolveAddress(chosenPc, address, out addressFrom);
            plan["addressFrom"] = addressFrom;
            var log = new AnswerLog(ParseAnswers(answers), password, passwordEnv, "fingerprint-station");
            var sw = Stopwatch.StartNew();
            FingerprintDataResult result;
            try
            {
                // The method group converts to this provider's callback type, picking the matching
                // Resolve overload.
                result = provider.GetFingerprintData(configAddress, log.Resolve);
            }
            catch (Exception ex)
            {
                // Open questions take priority over the TLS hint, as in GoOnline.
                var mustAnswer = log.Unanswered();
                // A "not trusted" failure gets the go-online workaround, because --answer has no
                // TLS prompt to answer here.
                if (mustAnswer == null && ex.Message.IndexOf("not trusted", StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new InvalidOperationException(ex.Message +
                        " This provider never asks the TLS question, so --answer cannot trust the device " +
                        "here: run `go-online --plc <project CPU at that address> --answer " +
                        "TlsVerificationConfiguration=Trusted --apply` once in this Portal session, then " +
                        "go-offline and read again (F113).", ex);
                if (mustAnswer == null) throw;
                throw new InvalidOperationException(ex.Message + " — fingerprint-station left " + mustAnswer +
                    " Answer it and read again.", ex);
            }
            // Recorded only after a successful read; the failure paths above throw instead.
            plan["questions"] = log.Asked;
            plan["ms"] = sw.ElapsedMilliseconds;
            var items = new List<object>();
            // Each item becomes an id/value pair; count repeats the list length.
            foreach (FingerprintDataItem item in result.FingerprintDataItems)
                items.Add(new Dictionary<string, object>
                {
                    { "id", item.FingerprintDataIdentifier },
                    { "value", item.FingerprintDataValue }
                });
            plan["count"] = items.Count;
            plan["fingerprints"] = items;
            return plan;
        }

        private static bool IsIPv4(string text)
        {
            IPAddress parsed;
            // The four-part check is needed because IPAddress.TryParse also accepts shortened
            // forms such as "10.1" and single numbers, which are not meant as device addresses
            // here.
            return text != null && text.Split('.').Length == 4 && IPAddress.TryParse(text, out parsed);
        }

        private static ConfigurationPcInterface PnInterface(ConnectionConfiguration configuration, string pcInterfaceLike)
        {
            // Returns null when there is no PN/IE mode; otherwise the first PC interface whose
            // name contains the pattern, or simply the first one when the pattern is null.
            ConfigurationMode pn = configuration.Modes.Find("PN/IE");
            return pn == null ? null : pn.PcInterfaces.FirstOrDefault(
                pc => pcInterfaceLike == null || pc.Name.IndexOf(pcInterfaceLike, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // Lists every accessible device under the matching PC interfaces and
        // picks the first one whose name, address or MAC matches --device.
        private static bool MatchAccessible(
            Dictionary<string, object> plan, ConnectionConfiguration configuration,
            string pcInterfaceLike, string deviceLike, bool allowPhysical, string action,
            out ConfigurationAccessibleDevice match, out ConfigurationPcInterface matchPc)
        {
            // Both out values start null, so any false return leaves them null.
            var listing = new List<object>();
            match = null;
            matchPc = null;
            foreach (ConfigurationMode mode in configuration.Modes)
                foreach (ConfigurationPcInterface pc in mode.PcInterfaces)
                {
                    // A null pattern lists devices under every PC interface in every mode.
                    if (pcInterfaceLike != null && pc.Name.IndexOf(pcInterfaceLike, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    // Each call scans the network through that interface; every device that
                    // answers is listed, matched or not.
                    foreach (ConfigurationAccessibleDevice dev in pc.GetAccessibleDevices())
                    {
                        var address = dev.Address;
                        listing.Add(new Dictionary<string, object>
                        {
                            { "pcInterface", pc.Name },
                            { "name", dev.Name },
                            { "address", address },
                            { "mac", dev.MACAddress },
                            { "series", Convert.ToString(dev.DeviceSeries) }
                        });
                        // The first device whose name, address or MAC contains deviceLike wins,
                        // but the loop keeps going so the listing stays complete; a null
                        // deviceLike never matches.
                        if (match == null && deviceLike != null &&
                            (Matches(dev.Name, deviceLike) || Matches(address, deviceLike) || Matches(dev.MACAddress, deviceLike)))
                        {
                            match = dev;
                            matchPc = pc;
                        }
                    }
                }
            plan["accessibleDevices"] = listing;
            if (match == null)
            {
                plan["error"] = "No accessible device matching '" + deviceLike +
                    "' under PC interface '" + pcInterfaceLike + "'. accessibleDevices lists what answered on the network.";
                return false;
            }
            // Written before the PLCSIM check, so a caller can tell a refused match (matched
            // present) from no match at all.
            plan["matched"] = new Dictionary<string, object>
            {
                { "pcInterface", matchPc.Name },
                { "name", match.Name },
                { "address", match.Address }
            };
            // The refusal leaves the matched entry in place next to the error.
            if (!allowPhysical && !Sim.IsPlcsimAccessPoint(matchPc.Name))
            {
                plan["error"] = "Refusing to " + action + ": PC interface '" + matchPc.Name +
                    "' is not a PLCSIM access point (D8). --allow-physical releases it.";
                return false;
            }
            return true;
        }

        // Software comparison ---------------------------------------------

        public static object CompareSoftware(TiaSession session, PlcSoftware plc, string to, int max)
        {
            // The to entry shows "<online>" when no second PLC is named.
            var plan = new Dictionary<string, object>
            {
                { "plc", plc.Name },
                { "to", to ?? "<online>" }
            };
            CompareResult result;
            // A null to means comparison with the connected CPU; otherwise with another PLC
            // software of the project.
            if (to == null)
            {
                // CompareToOnline needs an online connection; refuse with a
                // remedy while the PLC is not online.
                var cpu = session.DeviceItemOf(plc);
                // With no OnlineProvider the state is reported as "unknown" and CompareToOnline is
                // still attempted.
                var provider = cpu.GetService<OnlineProvider>();
                plan["state"] = provider == null ? "unknown" : provider.State.ToString();
                // Any state other than Online stops here with a remedy rather than calling
                // CompareToOnline.
                if (provider != null && provider.State != OnlineState.Online)
                {
                    plan["error"] = "PLC '" + plc.Name + "' is " + provider.State + ", not Online: " +
                        "CompareToOnline needs the connection. Run go-online --apply first, or pass " +
                        "--to <other plc> for an offline comparison.";
                    return plan;
                }
                result = plc.CompareToOnline();
            }
            else
            {
                // The name match is case-insensitive and the first PLC found wins.
                var other = session.Plcs().Select(p => p.Value)
                    .FirstOrDefault(p => string.Equals(p.Name, to, StringComparison.OrdinalIgnoreCase));
                if (other == null)
                {
                    plan["error"] = "No PLC software named '" + to + "' in the project.";
                    plan["candidates"] = session.Plcs().Select(p => p.Value.Name).ToList();
                    return plan;
                }
                // The cast can fail, so this branch reports the unavailable comparison instead of
                // throwing.
                var target = other as ISoftwareCompareTarget;
                if (target == null)
                {
                    plan["error"] = "PlcSoftware '" + other.Name + "' is not an ISoftwareCompareTarget " +
                        "in this Openness version: software-to-software comparison is not available.";
                    return plan;
                }
                result = plc.CompareTo(target);
            }

            // Zero or a negative max gives a budget of 200 child elements for the whole tree.
            int budget = max > 0 ? max : 200;
            // Counts every visited element by its comparison result, including elements beyond the
            // depth or budget limit that are only reported by count.
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            // Depth 3 lets the root and up to three levels below it expand.
            plan["root"] = Element(result.RootElement, 3, ref budget, counts);
            plan["byResult"] = counts.ToDictionary(k => k.Key, k => (object)k.Value);
            // The budget reaches zero only when a child was skipped, so true means the tree shown
            // is incomplete.
            plan["truncated"] = budget <= 0;
            return plan;
        }

        // One CompareResultElement to plain data, depth 3 from the root
        // element; a shortened element names how many children it has.

        private static object Element(CompareResultElement element, int depth, ref int budget, Dictionary<string, int> counts)
        {
            if (element == null) return null;
            string result = Convert.ToString(element.ComparisonResult);
            int n;
            // Counted before the limits are checked, so an element shown only by count still adds
            // to byResult, but its own children do not.
            counts[result] = counts.TryGetValue(result, out n) ? n + 1 : 1;
            var row = new Dictionary<string, object>
            {
                { "left", element.LeftName },
                { "right", element.RightName },
                { "result", result },
                { "detail", Convert.ToString(element.DetailedInformation) }
            };
            // At the depth or budget limit the element is kept but its children are only counted,
            // for example "children": 5.
            if (depth <= 0 || budget <= 0)
            {
                if (element.Elements.Count > 0) row["children"] = element.Elements.Count;
                return row;
            }
            var children = new List<object>();
            foreach (CompareResultElement child in element.Elements)
            {
                // The budget is shared across the whole recursion through ref; for example with
                // budget 2 the first child is added (budget 1) and the loop stops at the second
                // (budget 0).
                if (--budget <= 0) break;
                children.Add(Element(child, depth - 1, ref budget, counts));
            }
            // No "elements" entry is written for a leaf or when the budget ran out before the
            // first child.
            if (children.Count > 0) row["elements"] = children;
            return row;
        }

        // Plumbing ---------------------------------------------------------

        private static OnlineProvider Provider(DeviceItem cpu, PlcSoftware plc)
        {
            // GetService returns null when the device item offers no such service; this turns that
            // into an exception naming the PLC and device item.
            var provider = cpu.GetService<OnlineProvider>();
            if (provider == null)
                throw new InvalidOperationException("PLC '" + plc.Name +
                    "' does not expose an OnlineProvider (device item: " + cpu.Name + ").");
            return provider;
        }

        // The first StationUploadProvider found wins: the project, then each
        // device, then that device's items.
        internal static StationUploadProvider UploadProvider(TiaSession session, out string foundOn)
        {
            // The project is used only when it can be cast to a service provider.
            var projectServices = session.Project as IEngineeringServiceProvider;
            if (projectServices != null)
            {
                var on = projectServices.GetService<StationUploadProvider>();
                if (on != null)
                {
                    foundOn = "project";
                    return on;
                }
            }
            // Devices are tried in the order AllDevices returns them, and a device's own service
            // comes before its items.
            foreach (Device device in session.AllDevices())
            {
                var deviceServices = device as IEngineeringServiceProvider;
                var onDevice = deviceServices == null ? null : deviceServices.GetService<StationUploadProvider>();
                if (onDevice != null)
                {
                    foundOn = "device:" + device.Name;
                    return onDevice;
                }
                // Only the direct device items of each device are searched, not nested ones.
                foreach (DeviceItem item in device.DeviceItems)
                {
                    var onItem = item.GetService<StationUploadProvider>();
                    if (onItem != null)
                    {
                        foundOn = "deviceItem:" + device.Name + "/" + item.Name;
                        return onItem;
                    }
                }
            }
            // Null in both outputs tells UploadStation that nothing offers station upload.
            foundOn = null;
            return null;
        }

        // The first device item whose DownloadProvider has a configuration;
        // otherwise the first one that has a DownloadProvider at all.
        private static DeviceItem FindDownloadItem(DeviceItemComposition items)
        {
            // The fallback is filled by the search and used only when no item with a configuration
            // was found.
            DeviceItem fallback = null;
            return FindDownloadItem(items, ref fallback) ?? fallback;
        }

        /// <summary>
        /// Depth-first in pre-order: an item is checked before its children, and the first item
        /// with a configured DownloadProvider ends the whole search.
        /// </summary>
        private static DeviceItem FindDownloadItem(DeviceItemComposition items, ref DeviceItem fallback)
        {
            foreach (DeviceItem item in items)
            {
                var downloader = item.GetService<DownloadProvider>();
                if (downloader != null && downloader.Configuration != null) return item;
                // Keeps only the first provider without a configuration met in that order; later
                // ones do not replace it.
                if (downloader != null && fallback == null) fallback = item;
                // The same fallback reference is passed down, so a child can set it when no
                // earlier item did.
                var nested = FindDownloadItem(item.DeviceItems, ref fallback);
                if (nested != null) return nested;
            }
            return null;
        }

        // The download directions refuse anything that is not a PLCSIM
        // engineering access point (D8 hard backstop): --pc-interface is both
        // the switch and the place of the guard.
        private static void GuardName(string pcInterfaceLike, bool allowPhysical, string verb)
        {
            // A null pattern passes; the chosen target is checked later by GuardTarget or
            // MatchAccessible.
            if (!allowPhysical && pcInterfaceLike != null && !Sim.IsPlcsimAccessPoint(pcInterfaceLike))
                throw new ArgumentException("--pc-interface '" + pcInterfaceLike + "' is not a PLCSIM access point: " +
                    verb + " only touches the S7-PLCSIM Advanced virtual PLC, never a physical CPU. " +
                    "Use --pc-interface PLCSIM (the default), or --allow-physical if this access point " +
                    "really is a renamed PLCSIM one.");
        }

        private static bool GuardTarget(Dictionary<string, object> plan, Sim.Target target, bool allowPhysical,
            string verb, ConnectionConfiguration config)
        {
            // The test is on the chosen target's PC interface name, not on the pattern the user
            // typed.
            if (allowPhysical || Sim.IsPlcsimAccessPoint(target.PcInterface)) return true;
            plan["error"] = "Refusing to run " + verb + ": PC interface '" + target.PcInterface +
                "' is not a PLCSIM access point (D8). --allow-physical releases it.";
            // Lists the configured interfaces so the caller can see which ones are PLCSIM access
            // points.
            plan["availableInterfaces"] = Sim.Interfaces(config);
            return false;
        }

        // Walk the interface tree: pc addresses, subnet addresses, target
        // addresses, else a new address on the first subnet or on the pc.
        private static ConfigurationAddress ResolveAddress(ConfigurationPcInterface pc, string text, out string from)
        {
            // Search order: the PC interface's own addresses, then each subnet's, then each target
            // interface's; the first match in that order is returned.
            var onPc = pc.Addresses.Find(text);
            if (onPc != null)
            {
                from = "pcInterface";
                return onPc;
            }
            foreach (ConfigurationSubnet subnet in pc.Subnets)
            {
                var onSubnet = subnet.Addresses.Find(text);
                if (onSubnet != null)
                {
                    from = "subnet:" + subnet.Name;
                    return onSubnet;
                }
            }
            foreach (ConfigurationTargetInterface ti in pc.TargetInterfaces)
            {
                var onTarget = ti.Addresses.Find(text);
                if (onTarget != null)
                {
                    from = "targetInterface:" + ti.Name;
                    return onTarget;
                }
            }
            // The loop returns on its first pass, so a new address is only ever created on the
            // first subnet.
            foreach (ConfigurationSubnet subnet in pc.Subnets)
            {
                from = "created on subnet:" + subnet.Name;
                return subnet.Addresses.Create(text);
            }
            // Reached only when the PC interface has no subnets.
            from = "created on pcInterface";
            return pc.Addresses.Create(text);
        }

        private static string NameOf(object item)
        {
            if (item == null) return null;
            // Reflection is used so any object with a Name property reports that name; other
            // objects fall back to ToString.
            var prop = item.GetType().GetProperty("Name");
            return prop == null ? item.ToString() : Convert.ToString(prop.GetValue(item, null));
        }
        private static bool Matches(string value, string like)
        {
            // Case-insensitive substring test; a null value never matches, which is why a device
            // with no MAC simply fails that test.
            return value != null && value.IndexOf(like, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static List<object> Addresses(IEnumerable<ConfigurationAddress> addresses)
        {
            // Each address is converted with Convert.ToString so the output holds only strings.
            return addresses
                .Select(a => (object)new Dictionary<string, object>
                {
                    { "name", a.Name },
                    { "address", Convert.ToString(a.Address) }
                })
                .ToList();
        }

        private static DownloadOptions ParseOptions(string csv)
        {
            // Null or empty means both Hardware and Software.
            if (string.IsNullOrEmpty(csv)) return DownloadOptions.Hardware | DownloadOptions.Software;
            DownloadOptions options = 0;
            // Parts are trimmed and empty ones skipped, so "software, hardware" and
            // "software,,hardware" both give Software|Hardware.
            foreach (string part in csv.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0))
            {
                DownloadOptions o;
                // Names are matched case-insensitively; the first unknown name throws with the
                // full list of valid ones.
                if (!Enum.TryParse(part, ignoreCase: true, result: out o))
                    throw new ArgumentException("--options '" + part + "' is not a DownloadOptions value. " +
                        "Use a comma-separated list of: " + string.Join(", ", Enum.GetNames(typeof(DownloadOptions))) + ".");
                // Flags are combined with OR, so a repeated name has no further effect.
                options |= o;
            }
            return options;
        }

        // `Question=Selection`. The question is the configuration type name of
        // the prompt.

        private static Dictionary<string, string> ParseAnswers(List<string> answers)
        {
            // Question names are case-insensitive, so "stopmodules=StopAll" overrides the
            // StopModules question.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Null answers yield an empty map, which leaves every prompt to the defaults in
            // AnswerLog.
            if (answers == null) return map;
            foreach (string item in answers)
            {
                // A missing "=" or an empty question (a leading "=") is rejected; the selection
                // itself may be empty.
                int eq = item.IndexOf('=');
                if (eq <= 0)
                    throw new ArgumentException("--answer '" + item + "' is not Question=Selection. " +
                        "The question is the configuration type name reported in `questions`, " +
                        "e.g. --answer StopModules=StopAll.");
                // Split at the first "=" only, and a later duplicate question overwrites the
                // earlier answer.
                map[item.Substring(0, eq).Trim()] = item.Substring(eq + 1).Trim();
            }
            return map;
        }

        // Answers every legitimation prompt and keeps a record of what it was
        // asked. The answer space is discovered from the prompt object:
        //   * `OnlineCredentials` -> user type, --user and a password
        //   * `SetPassword(SecureString)` -> password, from --password/-env
        //   * writable enum `CurrentSelection` -> --answer, else a preferred option
        //   * writable bool `Checked` -> --answer, else left as it is
        // Anything else is recorded as unanswered.
        internal sealed class AnswerLog
        {
            /// <summary>
            /// Keyed by the prompt's configuration type name, the same key Answer looks up.
            /// </summary>
            private readonly Dictionary<string, string> _overrides;
            private readonly string _secret;
            private readonly string _secretSource;
            private readonly string _verb;
            private readonly string _user;
            /// <summary>
            /// One row per prompt, appended in the order the Portal raised them; callers publish
            /// this same list in the plan.
            /// </summary>
            public readonly List<object> Asked = new List<object>();

            /// <summary>
            /// The user name is only applied to credential prompts; the other verbs leave it null.
            /// </summary>
            public AnswerLog(Dictionary<string, string> overrides, string password, string passwordEnv, string verb, string user = null)
            {
                _overrides = overrides;
                _verb = verb;
                _user = user;
                // Resolved once at construction, so a missing environment variable fails before
                // any Portal call.
                _secret = ResolveSecret(password, passwordEnv, out _secretSource);
            }

            public string Unanswered()
            {
                // Open means a row whose "answered" is explicitly false; rows without that key,
                // such as selections that were set, are not open.
                var open = Asked.Cast<Dictionary<string, object>>()
                    .Where(row => row.ContainsKey("answered") && Equals(row["answered"], false))
                    .Select(row =>
                    {
                        object options;
                        return (string)row["question"] + (row.TryGetValue("options", out options)
                            ? " unanswered (--answer " + row["question"] + "=<" +
                                string.Join("|", ((IEnumerable<string>)options).ToArray()) + ">)"
                            : " unanswered");
                    })
                    .ToList();
                // Null means every recorded question was answered, which the callers test before
                // choosing a hint; for example one open row gives "StopModules unanswered
                // (--answer StopModules=<A|B>)."
                return open.Count == 0 ? null : string.Join(", ", open.ToArray()) + ".";
            }

            internal static string ResolveSecret(string password, string passwordEnv, out string source)
            {
                // The environment variable takes precedence over --password when both are given.
                if (!string.IsNullOrEmpty(passwordEnv))
                {
                    string value = Environment.GetEnvironmentVariable(passwordEnv);
                    // Falls back to the User-scope variable when the process environment does not
                    // hold it.
                    if (string.IsNullOrEmpty(value))
                        value = Environment.GetEnvironmentVariable(passwordEnv, EnvironmentVariableTarget.User);
                    if (string.IsNullOrEmpty(value))
                        throw new ArgumentException("--password-env " + passwordEnv + " is not set (or is empty) " +
                            "in the environment of this process nor at User scope. Through the shim a shell's $env:" +
                            passwordEnv + " does not arrive: set it with [Environment]::SetEnvironmentVariable('" +
                            passwordEnv + "', <value>, 'User') and remove it the same way afterwards (AGENTS.md §4.1).");
                    source = "--password-env " + passwordEnv;
                    return value;
                }
                // Used only when no --password-env was given.
                if (!string.IsNullOrEmpty(password))
                {
                    source = "--password";
                    return password;
                }
                // Null means no password is available; prompts that need one then throw inside
                // Answer.
                source = null;
                return null;
            }

            public void Resolve(DownloadConfiguration configuration)
            {
                // The three overloads let one log convert to the download, upload and online
                // callback types.
                Answer(configuration, configuration.Message);
            }

            public void Resolve(UploadConfiguration configuration)
            {
                Answer(configuration, configuration.Message);
            }

            public void Resolve(OnlineConfiguration configuration)
            {
                // Online prompts carry no message text, so the row's message is null.
                Answer(configuration, null);
            }

            private void Answer(object configuration, string message)
            {
                // The type name is the question key for --answer and the name shown in questions.
                Type type = configuration.GetType();
                var row = new Dictionary<string, object>
                {
                    { "question", type.Name },
                    { "message", message }
                };
                // Added before any answer is attempted, so a prompt that makes Answer throw is
                // still in the log.
                Asked.Add(row);

                // Certificate details are recorded for the TLS prompt so the caller can judge what
                // to trust before answering it.
                var tls = configuration as TlsVerificationConfiguration;
                if (tls != null)
                    row["certificates"] = tls.Certificates.Select(c => (object)new Dictionary<string, object>
                    {
                        { "subject", c.Certificate == null ? null : c.Certificate.Subject },
                        { "issuer", c.Certificate == null ? null : c.Certificate.Issuer },
                        { "thumbprint", c.Certificate == null ? null : c.Certificate.Thumbprint },
                        { "notAfter", c.Certificate == null ? null : c.Certificate.NotAfter.ToString("s") }
                    }).ToList();

                string wanted;
                // Looked up once here and passed on; a prompt with no matching entry gets the
                // defaults.
                bool overridden = _overrides.TryGetValue(type.Name, out wanted);

                // The prompt kinds are tried in a fixed order (credentials, password, enum
                // selection, checkbox) and the first that fits handles the prompt.
                PropertyInfo credentials = type.GetProperty("OnlineCredentials");
                if (credentials != null)
                {
                    AnswerCredentials(configuration, type, row, credentials, wanted, overridden);
                    return;
                }

                // Only a public SetPassword taking a SecureString qualifies.
                MethodInfo setPassword = type.GetMethod("SetPassword", new[] { typeof(SecureString) });
                if (setPassword != null)
                {
                    row["kind"] = "password";
                    // Throws from inside the callback when no password is available; the message
                    // names the question that needed it.
                    if (string.IsNullOrEmpty(_secret))
                        throw new ArgumentException(_verb + " needs a password: use --password-env VAR (or --password). " +
                            "Question: " + type.Name + (string.IsNullOrEmpty(message) ? "" : " — " + message));
                    // The string is copied into a read-only SecureString just for this call.
                    setPassword.Invoke(configuration, new object[] { Secure(_secret) });
                    row["answered"] = true;
                    // The row never holds the password itself, only a mask and where it came from.
                    row["answer"] = "***";
                    row["source"] = _secretSource;
                    return;
                }

                // The selection must be a writable enum so that the options can be listed and
                // parsed by name.
                PropertyInfo selection = type.GetProperty("CurrentSelection");
                if (selection != null && selection.CanWrite && selection.PropertyType.IsEnum)
                {
                    row["kind"] = "selection";
                    string[] available = Enum.GetNames(selection.PropertyType);
                    row["options"] = available.ToList();
                    // An --answer is matched against the enum names case-insensitively; without
                    // one the first entry of Sim.Preferred that this enum offers is taken.
                    string pick = overridden
                        ? available.FirstOrDefault(a => string.Equals(a, wanted, StringComparison.OrdinalIgnoreCase))
                        : Sim.Preferred.FirstOrDefault(p => available.Contains(p));
                    // An answer that names no option throws instead of falling back to a preferred
                    // one.
                    if (overridden && pick == null)
                        throw new ArgumentException("--answer " + type.Name + "=" + wanted +
                            " is not a valid selection. Options: " + string.Join(", ", available) + ".");
                    // Left unset and marked open, so Unanswered lists this question with its
                    // options.
                    if (pick == null)
                    {
                        row["answered"] = false;
                        row["note"] = "no preferred option matched";
                    }
                    else
                    {
                        // Parsed by name into the prompt's own enum type before being set.
                        selection.SetValue(configuration, Enum.Parse(selection.PropertyType, pick), null);
                        row["answer"] = pick;
                        row["source"] = overridden ? "--answer" : "preferred";
                    }
                    return;
                }

                // Tried only when no selection property fits.
                PropertyInfo check = type.GetProperty("Checked");
                if (check != null && check.CanWrite && check.PropertyType == typeof(bool))
                {
                    row["kind"] = "checkbox";
                    row["options"] = new List<object> { "true", "false" };
                    // The current value is recorded first, so without --answer the row shows what
                    // was left in place.
                    row["answer"] = check.GetValue(configuration, null);
                    if (!overridden)
                    {
                        row["source"] = "default";
                    }
                    else
                    {
                        bool value;
                        // bool.TryParse accepts "true" or "false" in any letter case; anything
                        // else throws.
                        if (!bool.TryParse(wanted, out value))
                            throw new ArgumentException("--answer " + type.Name + "=" + wanted + " must be true or false.");
                        check.SetValue(configuration, value, null);
                        row["answer"] = value;
                        row["source"] = "--answer";
                    }
                    return;
                }

                // A prompt of no known kind is marked open, so the calling verb reports it on
                // failure.
                row["kind"] = "unknown";
                row["answered"] = false;
                row["note"] = "configuration exposes no SetPassword(SecureString), no writable enum CurrentSelection and no Checked";
            }

            private void AnswerCredentials(object configuration, Type type, Dictionary<string, object> row,
                PropertyInfo credentialsProperty, string wanted, bool overridden)
            {
                row["kind"] = "credentials";
                // The credentials object is read from the prompt and filled in place; a null one
                // leaves the question open.
                object credentials = credentialsProperty.GetValue(configuration, null);
                if (credentials == null)
                {
                    row["answered"] = false;
                    row["note"] = "OnlineCredentials is null: there is nothing to fill in";
                    return;
                }
                Type credentialsType = credentials.GetType();

                // Recorded for information only; it does not change how the prompt is answered.
                PropertyInfo secure = type.GetProperty("IsSecureCommunication");
                if (secure != null) row["secureCommunication"] = secure.GetValue(configuration, null);

                var userTypes = new List<string>();
                // The CPU's supported user types, when the prompt offers them, become the allowed
                // choices for an --answer.
                MethodInfo supported = type.GetMethod("GetSupportedAuthenticationTypes", Type.EmptyTypes);
                if (supported != null)
                {
                    foreach (object entry in (IEnumerable)supported.Invoke(configuration, null))
                    {
                        // Entries without a CurrentUserType property are skipped.
                        PropertyInfo current = entry.GetType().GetProperty("CurrentUserType");
                        if (current != null) userTypes.Add(current.GetValue(entry, null).ToString());
                    }
                }
                if (userTypes.Count > 0) row["userTypes"] = userTypes;

                // The user type lives on the credentials object, not on the prompt.
                PropertyInfo typeProperty = credentialsType.GetProperty("Type");
                if (overridden)
                {
                    // An --answer for this prompt needs a writable enum Type to go into; otherwise
                    // it throws.
                    if (typeProperty == null || !typeProperty.CanWrite || !typeProperty.PropertyType.IsEnum)
                        throw new ArgumentException("--answer " + type.Name + "=" + wanted +
                            " has nowhere to go: OnlineCredentials.Type is not a writable enum.");
                    // Falls back to every name of the enum when the prompt listed no supported
                    // types.
                    List<string> choices = userTypes.Count > 0
                        ? userTypes
                        : Enum.GetNames(typeProperty.PropertyType).ToList();
                    string pick = choices.FirstOrDefault(a => string.Equals(a, wanted, StringComparison.OrdinalIgnoreCase));
                    if (pick == null)
                        throw new ArgumentException("--answer " + type.Name + "=" + wanted +
                            " is not a user type this CPU accepts. Options: " + string.Join(", ", choices) + ".");
                    // Without an --answer the Type keeps whatever value the prompt came with.
                    typeProperty.SetValue(credentials, Enum.Parse(typeProperty.PropertyType, pick), null);
                    row["source"] = "--answer";
                }
                else
                {
                    row["source"] = "default";
                }

                // Read after any change, so the password rule below sees the final user type.
                string userType = typeProperty == null ? null : typeProperty.GetValue(credentials, null).ToString();
                row["userType"] = userType;

                PropertyInfo nameProperty = credentialsType.GetProperty("Name");
                // --user is applied only when given, and throws when the Name property cannot take
                // it.
                if (!string.IsNullOrEmpty(_user))
                {
                    if (nameProperty == null || !nameProperty.CanWrite)
                        throw new ArgumentException("--user has nowhere to go: OnlineCredentials.Name is read-only.");
                    nameProperty.SetValue(credentials, _user, null);
                }
                // The user name is recorded whether it was set here or already present.
                if (nameProperty != null) row["user"] = nameProperty.GetValue(credentials, null);

                // Only "None" and "AnonymousUser" skip the password; a null user type, with no
                // Type property, counts as needing one.
                bool needsPassword = userType != "None" && userType != "AnonymousUser";
                // The password is set only when the credentials object offers
                // SetPassword(SecureString).
                MethodInfo setPassword = credentialsType.GetMethod("SetPassword", new[] { typeof(SecureString) });
                if (needsPassword && setPassword != null)
                {
                    // The error points to AnonymousUser as a way to connect without a password.
                    if (string.IsNullOrEmpty(_secret))
                        throw new ArgumentException(_verb + " needs a password for user type " + userType +
                            ": use --password-env VAR (or --password). Question: " + type.Name + ". --answer " +
                            type.Name + "=AnonymousUser connects without one when the CPU offers that type.");
                    setPassword.Invoke(credentials, new object[] { Secure(_secret) });
                    row["answer"] = "***";
                    row["passwordSource"] = _secretSource;
                }
                // Marked answered even when no password was set, so Unanswered never lists a
                // credentials prompt that had credentials to fill.
                row["answered"] = true;
            }

            internal static SecureString Secure(string value)
            {
                // Copies the string one character at a time into a new SecureString.
                var secure = new SecureString();
                foreach (char ch in value) secure.AppendChar(ch);
                // Made read-only before it is handed to the prompt's SetPassword.
                secure.MakeReadOnly();
                return secure;
            }
        }
    }
}
