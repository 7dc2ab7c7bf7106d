using System;
using System.Collections.Generic;
using Siemens.Engineering;
using Siemens.Engineering.CustomIdentity;
using Siemens.Engineering.HW;

namespace Tia.Core
{
    // Reads, sets or removes one custom identity value on a device or device item
    // through the CustomIdentityProvider service. Where the service is not exposed the
    // result reports supported:false. Writes only happen when apply is set, and the
    // value is read back afterwards.
    public static class CustomIdentities
    {
        public static object Run(TiaSession session, string deviceName, string itemName,
                                 string key, string value, bool remove, bool apply)
        {
            // An empty string still counts as a value and is set, not treated as a remove.
            if (value != null && remove)
                throw new ArgumentException("--value and --remove exclude each other.");
            var device = Hardware.FindDevice(session, deviceName);
            // Without an item name the device itself is the target.
            var target = itemName == null ? (IEngineeringObject)device : Hardware.FindItem(device, itemName);
            var row = new Dictionary<string, object>
            {
                { "device", device.Name }, { "item", itemName ?? device.Name }, { "key", key },
            };
            // Null both when the target is not a service provider and when it lacks the service.
            var provider = (target as IEngineeringServiceProvider)?.GetService<CustomIdentityProvider>();
            if (provider == null)
            {
                row["supported"] = false;
                row["reason"] = target.GetType().Name + " does not expose CustomIdentityProvider.";
                // The flag tells whether a write or remove was requested, not just a read.
                return ErrorText.UnsupportedWrite(row, value != null || remove);
            }
            string current = null;
            try { current = provider.Get(key); }                            // Get(key) throws CustomIdentityNotFoundException for an
            catch (CustomIdentityNotFoundException) { }                     // unset key — absent is a value to read, not a failure.
            row["supported"] = true;
            row["exists"] = current != null;
            row["value"] = current;
            if (value == null && !remove) return row;                      // read only.
            // The comparison is ordinal. A remove of an unset key and a set to the current value
            // are no-ops.
            var action = remove ? (current == null ? "none (not found)" : "remove")
                       : value == current ? "none (already set)" : "set";
            row["action"] = action;
            if (!remove) row["to"] = value;
            row["applied"] = apply;
            // Neither a preview nor a no-op touches the provider.
            if (!apply || action.StartsWith("none")) return row;
            if (remove) provider.Remove(key); else provider.Set(key, value);
            // After a remove, a null read-back means the key is gone.
            string after = null;
            try { after = provider.Get(key); }
            catch (CustomIdentityNotFoundException) { }
            row["readBack"] = after;
            return row;
        }
    }
}
