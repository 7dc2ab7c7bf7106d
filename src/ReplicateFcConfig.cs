/*
 * Carries the FC replication settings as plain settable properties with no logic of their own.
 */
using System.Collections.Generic;
using Siemens.Engineering;
using Siemens.Engineering.SW;
using Newtonsoft.Json;

namespace Tia.Core
{
    /// <summary>Settings for FC replication.</summary>
    public class ReplicateFcConfig
    {
        /// <summary>
        /// Starts as an empty list, whereas EquipmentTypes and UdtNames stay null until they are
        /// assigned.
        /// </summary>
        public List<string> SourceNumbersToReplace { get; set; }
            = new List<string>();
        public List<string> EquipmentTypes { get; set; }
        public List<string> UdtNames { get; set; }
        public string GlobalDb { get; set; } = "DB GLOBAL";
        public string BlocksFolder { get; set; }
        public string TemplateFolder { get; set; }
        public string TargetFolder { get; set; }
        public int StartNumber { get; set; } = 300;
    }
}
