using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tia.Tests
{
    // Tests that set the process-wide TIA_STANDIN run one after another in this collection.
    [CollectionDefinition("portal", DisableParallelization = true)]
    public class PortalCollection { }

    /// <summary>Runs tia as a user does and reads its answer (v1, the plain result, unless the args say otherwise).</summary>
    static class Cli
    {
        public static (int Code, JToken Answer, string Text) Run(params string[] args)
        {
            var output = new StringWriter();
            int code = Tia.Core.Program.Run(args, output, false);
            string text = output.ToString();
            JToken answer = null;
            try { answer = JToken.Parse(text); } catch (Exception) { }
            return (code, answer, text);
        }

        /// <summary>The answer of a run that must succeed.</summary>
        public static JToken Ok(params string[] args)
        {
            var run = Run(args);
            Assert.True(run.Code == 0, run.Text);
            return run.Answer;
        }

        /// <summary>The error of a run that must fail.</summary>
        public static string Error(params string[] args)
        {
            var run = Run(args);
            Assert.True(run.Code != 0, run.Text);
            return (string)run.Answer["error"];
        }

        /// <summary>A fresh folder for one test.</summary>
        public static string Dir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tia-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Writes a stand-in portal state holding one project with the given inner XML, and points TIA_STANDIN at it.</summary>
        public static string Portal(string projectXml)
        {
            string file = Path.Combine(Dir(), "portal.xml");
            File.WriteAllText(file, "<TiaPortal Id=\"4242\" Mode=\"WithoutUserInterface\"><Projects><Project Name=\"P\" Path=\"" + Path.Combine(Path.GetDirectoryName(file), "P", "P.ap21") + "\">" + projectXml + "</Project></Projects></TiaPortal>");
            Environment.SetEnvironmentVariable("TIA_STANDIN", file);
            return file;
        }

        /// <summary>A device holding a PLC whose software carries the given inner XML.</summary>
        public static string Plc(string name, string softwareXml = "")
        {
            return "<Device Name=\"" + name + "\"><DeviceItems><DeviceItem Name=\"" + name + "\"><Services><SoftwareContainer><Software><PlcSoftware Name=\"" + name + "\">"
                + softwareXml + "</PlcSoftware></Software></SoftwareContainer></Services></DeviceItem></DeviceItems></Device>";
        }
    }
}
