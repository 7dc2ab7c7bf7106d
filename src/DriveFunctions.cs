using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Siemens.Engineering.HW;
using Siemens.Engineering.MC.Drives;

namespace Tia.Core
{
    // The drive objects of a drive device (axes, infeeds, control units), picked by item and by
    // drive object number: what the drive function verbs (projection, security) act on.
    public static class DriveFunctions
    {
        // Same contract as DriveModules.Try: a host may not implement a getter, and one bad read
        // must not hide the rest of the answer. Callers tell failure by the "unavailable: " text.
        public static object Try<T>(Func<T> read)
        {
            try { return read(); }
            catch (Exception ex) { return "unavailable: " + ex.Message.Split('\n')[0].Trim(); }
        }

        // The number the drive names the object by (DriveObjectNumber), the one --drive-object
        // takes.
        public static int Number(DriveObject driveObject)
        {
            return Convert.ToInt32(driveObject.GetAttribute("DriveObjectNumber"), CultureInfo.InvariantCulture);
        }

        // Every drive object of the items --item names (its own name or a trailing path, as in
        // DriveModules), keyed "Dev/Rack/Drive_1#3"; with a number only the objects of that number.
        // An empty list is the caller's to explain (NoMatchNote).
        public static List<KeyValuePair<string, DriveObject>> Select(Device device, string itemName, int? driveObjectNumber)
        {
            var found = new List<KeyValuePair<string, DriveObject>>();
            var items = new List<KeyValuePair<string, DeviceItem>>();
            Walk(device.DeviceItems, device.Name, items);
            foreach (KeyValuePair<string, DeviceItem> pair in items)
            {
                if (itemName != null && !pair.Key.EndsWith("/" + itemName, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(pair.Value.Name, itemName, StringComparison.OrdinalIgnoreCase)) continue;
                // Only items of a drive unit carry the container; the others are passed over.
                var container = Try(() => pair.Value.GetService<DriveObjectContainer>()) as DriveObjectContainer;
                if (container == null) continue;
                foreach (DriveObject driveObject in container.DriveObjects)
                {
                    object number = Try(() => Number(driveObject));
                    // An unreadable number never matches a requested one.
                    if (driveObjectNumber != null && !Equals(number, driveObjectNumber.Value)) continue;
                    found.Add(new KeyValuePair<string, DriveObject>(pair.Key + "#" + number, driveObject));
                }
            }
            return found;
        }

        static void Walk(DeviceItemComposition items, string path, List<KeyValuePair<string, DeviceItem>> into)
        {
            foreach (DeviceItem item in items)
            {
                string here = path + "/" + item.Name;
                into.Add(new KeyValuePair<string, DeviceItem>(here, item));
                Walk(item.DeviceItems, here, into);
            }
        }

        // Why Select came back empty, with the drive objects the device does have, so the next
        // command can name one.
        public static string NoMatchNote(Device device, string itemName, int? driveObjectNumber)
        {
            var all = Select(device, null, null).Select(p => p.Key).ToList();
            if (all.Count == 0)
                return $"'{device.Name}' carries no drive object: they live on the device item of a drive unit " +
                    "(DriveObjectContainer); list-drive-modules --device shows its items.";
            string wanted = (itemName ?? "") + (driveObjectNumber == null ? "" : "#" + driveObjectNumber);
            return $"Drive object '{wanted}' not found in '{device.Name}'. Drive objects: {string.Join(", ", all)}.";
        }
    }
}
