using System;
using System.Collections.Generic;
using System.Linq;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.Hmi;

namespace Tia.Core
{
    // The HMI software of the project's devices: classic panels and WinCC Unified alike.
    public static class Hmi
    {
        /// <summary>
        /// Device name to the HMI software it holds (HmiTarget for classic, HmiSoftware for Unified),
        /// for every device, or for the one --device names.
        /// </summary>
        public static List<KeyValuePair<string, object>> Targets(TiaSession session, string deviceName)
        {
            var devices = deviceName != null ? new List<Device> { Hardware.FindDevice(session, deviceName) } : session.AllDevices();
            var targets = new List<KeyValuePair<string, object>>();
            foreach (Device device in devices)
                foreach (DeviceItem item in HardwareNet.Walk(device.DeviceItems))
                {
                    var software = item.GetService<SoftwareContainer>()?.Software;
                    if (software is HmiTarget || software is Siemens.Engineering.HmiUnified.HmiSoftware)
                        targets.Add(new KeyValuePair<string, object>(device.Name, software));
                }
            return targets;
        }

        /// <summary>The classic HMI target --device names, or the only one when no device is named.</summary>
        public static KeyValuePair<string, HmiTarget> ClassicTarget(TiaSession session, string deviceName)
        {
            var classic = Targets(session, string.IsNullOrEmpty(deviceName) ? null : deviceName).Where(t => t.Value is HmiTarget)
                .Select(t => new KeyValuePair<string, HmiTarget>(t.Key, (HmiTarget)t.Value)).ToList();
            if (classic.Count == 1) return classic[0];
            if (classic.Count == 0)
                throw new InvalidOperationException(string.IsNullOrEmpty(deviceName) ? "The project has no classic HMI device." : "Device '" + deviceName + "' has no classic HMI software.");
            throw new InvalidOperationException("The project has " + classic.Count + " classic HMI targets (" + string.Join(", ", classic.Select(t => t.Key)) + "): name one with --device.");
        }
    }
}
