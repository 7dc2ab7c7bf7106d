// PROFINET device mapping and the bit addresses handed out for its tags.

using System.Collections.Generic;

namespace Tia.Core
{
    /// <summary>
    /// Property initializers supply StartByte, TagFolder and TagTable when they are not assigned,
    /// while Devices has no default and stays null.
    /// </summary>
    public class ProfinetConfig
    {
        public List<ProfinetMapping> Devices { get; set; }
        public int StartByte { get; set; } = 13000;
        public string TagFolder { get; set; } = "4. Comm";
        public string TagTable { get; set; } = "DISPOSITIVOS_PROFINET";
    }

    public class ProfinetMapping
    {
        public string Hardware { get; set; }
        public string EquipmentTag { get; set; }
        public int DeviceNumber { get; set; }
    }

    // Hands out consecutive %M bit addresses, byte by byte.
    public class BoolAddressAllocator
    {
        /// <summary>
        /// _bit climbs to 8 after a byte's last bit and is wrapped only on the next call.
        /// </summary>
        private int _byte;
        private int _bit;

        public BoolAddressAllocator(int startByte)
        {
            _byte = startByte;
        }

        public string Next()
        {
            // Bits 0 to 7 fill a byte, so with start byte 13000 the ninth call gives %M13001.0,
            // after %M13000.0 through %M13000.7.
            if (_bit > 7)
            {
                _bit = 0;
                _byte++;
            }
            string address = "%M" + _byte + "." + _bit;
            _bit++;
            return address;
        }

        public void Skip()
        {
            // Uses up one address without returning it, which leaves a gap in the sequence.
            Next();
        }
    }
}
