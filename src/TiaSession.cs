using System;
using System.Collections.Generic;
using System.Linq;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.Multiuser;
using Siemens.Engineering.SW;

namespace Tia.Core
{
    // One attach to the running Portal for one tia run: the single Openness session every verb of
    // the run goes through. Disposing it detaches.
    public sealed class TiaSession : IDisposable
    {
        public TiaPortal Portal { get; private set; }

        /// <summary>The project open in the Portal, or null when none is.</summary>
        public Project Project { get { return Portal.Projects.FirstOrDefault(); } }

        public TiaSession()
        {
            var processes = TiaPortal.GetProcesses();
            if (processes.Count == 0)
                throw new InvalidOperationException("No TIA Portal is running: open the project in a Portal first (tia env lists the running ones).");
            TiaPortalProcess process = processes[0];
            Portal = process.Attach();
            // A dialog left open in the Portal blocks every call; the watch names it on stderr.
            ModalWatch.Start(process.Id);
        }

        /// <summary>Every device of the project: at the root, in device groups at any depth, and the ungrouped ones.</summary>
        public List<Device> AllDevices()
        {
            var all = new List<Device>();
            if (Project == null) return all;
            all.AddRange(Project.Devices);
            foreach (DeviceUserGroup group in Project.DeviceGroups) Collect(group, all);
            if (Project.UngroupedDevicesGroup != null) all.AddRange(Project.UngroupedDevicesGroup.Devices);
            return all.Distinct().ToList();
        }

        static void Collect(DeviceUserGroup group, List<Device> into)
        {
            into.AddRange(group.Devices);
            foreach (DeviceUserGroup sub in group.Groups) Collect(sub, into);
        }

        /// <summary>The PLC software of the project, keyed by the name of the device that holds it.</summary>
        public List<KeyValuePair<string, PlcSoftware>> Plcs()
        {
            var plcs = new List<KeyValuePair<string, PlcSoftware>>();
            foreach (Device device in AllDevices())
                foreach (DeviceItem item in HardwareNet.Walk(device.DeviceItems))
                    if (item.GetService<SoftwareContainer>()?.Software is PlcSoftware plc)
                        plcs.Add(new KeyValuePair<string, PlcSoftware>(device.Name, plc));
            return plcs;
        }

        /// <summary>The PLC named by --plc (its software or its device name); with no name, the only one.</summary>
        public PlcSoftware GetPlc(string name)
        {
            var plcs = Plcs();
            if (string.IsNullOrEmpty(name))
            {
                if (plcs.Count == 1) return plcs[0].Value;
                throw new InvalidOperationException(plcs.Count == 0
                    ? "The project has no PLC."
                    : "The project has " + plcs.Count + " PLCs (" + string.Join(", ", plcs.Select(p => p.Value.Name)) + "): name one with --plc.");
            }
            var hits = plcs.Where(p => p.Value.Name == name).ToList();
            if (hits.Count == 0) hits = plcs.Where(p => p.Key == name).ToList();
            if (hits.Count == 1) return hits[0].Value;
            if (hits.Count > 1)
                throw new InvalidOperationException("PLC '" + name + "' is ambiguous: " + hits.Count + " devices hold one by that name; name the device instead.");
            throw ErrorText.NotFoundAmong("PLC", name, "PLCs", plcs.Select(p => p.Value.Name));
        }

        /// <summary>The CPU device item that hosts the PLC software.</summary>
        public DeviceItem DeviceItemOf(PlcSoftware plc)
        {
            for (IEngineeringObject at = plc?.Parent; at != null; at = at.Parent)
                if (at is DeviceItem item) return item;
            throw new InvalidOperationException("PLC '" + plc?.Name + "' sits on no device item.");
        }

        /// <summary>The multiuser local session the Portal has open on this project, or null for a single-user project.</summary>
        public LocalSession Session()
        {
            return Portal.LocalSessions.FirstOrDefault();
        }

        public void Dispose()
        {
            Portal?.Dispose();
            Portal = null;
        }
    }
}
