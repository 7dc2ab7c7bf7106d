using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Tia.Core {
    /// <summary>Settings ensure-diag-ob works from, read from JSON. Nothing of a specific recipe is hardcoded: neither the group prefix, nor the device names, nor the template, nor the paths, nor the languages.</summary>
    public class FaultObConfig {
        /// <summary>Prefix of the hardware group names the diagnostic OBs are made for.</summary>
        public string GroupPrefix { get; set; } = "HW_QA-";
        /// <summary>
        /// Starts empty rather than null, so a JSON file that omits this key still leaves a usable
        /// dictionary. What its keys and values mean is up to the code that reads it.
        /// </summary>
        public Dictionary<string, string> Devices { get; set; } = new Dictionary<string, string>();
        /// <summary>Block XML the OB is made from.</summary>
        public string TemplateFile { get; set; } = "docs/examples/ModuleErrorMolde.xml";
        /// <summary>Name the OB has inside <see cref="TemplateFile"/>.</summary>
        public string TemplateOb { get; set; } = "MODULE_ERROR_MOLDE";
        /// <summary>Path, under <c>PlcBlockGroup</c>, of the group that receives the OB.</summary>
        public string TargetFolder { get; set; } = "3. Alarmes\\/Eventos\\/Falhas/3.5 Barramento de Módulos";
        /// <summary>OB name is this prefix plus the group number.</summary>
        public string ObNamePrefix { get; set; } = "OB_DIAG_";
        /// <summary>DB the error handling reads (<c>#ALARM_DB</c>).</summary>
        public string AlarmDb { get; set; } = "ALARMES_MODULOS";
        /// <summary>Cultures whose <c>Title</c> must not be left empty.</summary>
        public List<string> CommentCultures { get; set; } = new List<string> { "pt-BR", "en-US" };
    }
}
