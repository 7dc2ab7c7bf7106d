/*
 * Drives the batch verb end to end through Cli.Run with step files written by Steps, and checks
 * DryChain's helpers directly. The end-to-end tests first seed the portal with Cli.Portal, so each
 * starts from known groups or devices. The portal collection keeps them from running alongside
 * other tests that share that portal and the working directory.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tia.Core;
using Xunit;

namespace Tia.Tests
{
    [Collection("portal")]
    public class BatchTests
    {
        /// <summary>
        /// Writes one step per line to steps.txt under Cli.Dir, replacing any file of that name,
        /// and returns the path to hand to --steps.
        /// </summary>
        static string Steps(params string[] lines)
        {
            string file = Path.Combine(Cli.Dir(), "steps.txt");
            File.WriteAllLines(file, lines);
            return file;
        }

        [Fact]
        public void ADryChainToleratesWhatAnEarlierStepPlansAndAFailureStopsWithItsResume()
        {
            Cli.Portal("<DeviceGroups><DeviceUserGroup Name=\"Line1\"/></DeviceGroups>");
            // The comment line and the blank line get no step number, so steps 0 to 2 are the add,
            // the delete and the list.
            string chain = Steps("# plan a group, then delete it", "add-device-group --name Line9", "", "delete-device-group --name Line9", "list-device-groups");
            var dry = Cli.Run("batch", "--steps", chain).Answer;
            Assert.Equal(1, (int)dry["pending"]);
            // Dry, the delete finds no Line9, but step 0 plans it, so the delete is marked as
            // waiting instead of failing.
            Assert.Equal("waits for step 0", (string)dry["results"][1]["pending"]);
            // The list still sees only Line1, since nothing was applied.
            Assert.Equal(1, (int)dry["results"][2]["result"]["count"]);

            string failing = Steps("add-device-group --name \"Line 7\" --apply", "list-device-groups", "delete-device-group --name Nope --apply", "list-device-groups");
            // Step 2 fails on the unknown group, so three steps ran, the exit code is 1 and the
            // resume line restarts at the failed step.
            var stop = Cli.Run("batch", "--steps", failing);
            Assert.Equal(1, stop.Code);
            Assert.Equal(3, (int)stop.Answer["ran"]);
            Assert.Equal("tia batch --steps " + failing + " --from 2", (string)stop.Answer["resume"]);
            Assert.Equal(2, (int)Cli.Run("list-device-groups").Answer["count"]);
            var resumed = Cli.Run("batch", "--steps", failing, "--from", "3").Answer;
            // Resuming from 3 runs only the final list.
            Assert.Equal(1, (int)resumed["ran"]);
        }

        [Fact]
        public void TheBatchHandsItsNoStudyToEachStepAndNamesATwoWordVerbWhole()
        {
            Cli.Portal("<Devices><Device Name=\"HMI_1\"><DeviceItems><DeviceItem Name=\"HMI_RT\"><Services><SoftwareContainer><Software><HmiSoftware Name=\"HMI_RT\"/>"
                + "</Software></SoftwareContainer></Services></DeviceItem></DeviceItems></Device></Devices>");
            string here = Directory.GetCurrentDirectory();
            // The test works from Cli.Dir and restores the directory in finally, so later tests
            // start where they expect.
            Directory.SetCurrentDirectory(Cli.Dir());
            try
            {
                // --no-study follows the steps path and still reaches each step; the kb step gets
                // a file name the test does not create, so it fails.
                var run = Cli.Run("batch", "--steps", Steps("create-unified-screen --screen S1 --apply", "kb header --file none.tkb"), "--no-study").Answer;
                Assert.True((bool)run["results"][0]["ok"]);
                // Both words are kept as the verb, instead of "kb" with "header" taken as an
                // argument.
                Assert.Equal("kb header", (string)run["results"][1]["verb"]);
                Assert.StartsWith("1 kb header: failed", (string)run["digest"][1]);
            }
            finally { Directory.SetCurrentDirectory(here); }
        }

        [Fact]
        public void DependsOnBlamesOnlyAStepThatMakesTheKindTheMessageNames()
        {
            var planned = new List<KeyValuePair<int, string>> { new KeyValuePair<int, string>(0, "Speed"), new KeyValuePair<int, string>(1, "Main") };
            var kinds = new Dictionary<int, string> { { 0, "block" }, { 1, "block" } };
            // Step 1 plans Main and makes a block, the kind the message names.
            Assert.Equal(1, DryChain.DependsOn("Block not found: 'Main' (x)", planned, kinds));
            // Speed is planned, but by a block step, while the message is about a tag.
            Assert.Equal(-1, DryChain.DependsOn("Tag 'Speed' not found", planned, kinds));
            // Without kinds, a matching name alone is enough.
            Assert.Equal(0, DryChain.DependsOn("Tag 'Speed' not found", planned));
            Assert.Equal(-1, DryChain.DependsOn("Block 'Other' not found", planned, kinds));
        }

        [Fact]
        public void FromIsBoundedAndResumeQuotesBlanks()
        {
            // A missing --from starts at 0; valid values run from 0 to the step count minus 1.
            Assert.Equal(0, DryChain.From(null, 3));
            Assert.Equal(2, DryChain.From("2", 3));
            Assert.Throws<System.ArgumentException>(() => DryChain.From("3", 3));
            Assert.Throws<System.ArgumentException>(() => DryChain.From("-1", 3));
            // The old --from 1 is replaced by the new index, and the path with a space is quoted.
            Assert.Equal("tia batch --steps \"my steps.txt\" --from 4", DryChain.Resume(new[] { "batch", "--steps", "my steps.txt", "--from", "1" }, 4));
        }

        [Fact]
        public void AppliedStepsOfUntransactedVerbsAreNamed()
        {
            var steps = new List<string[]> { new[] { "add-connection", "--apply" }, new[] { "add-connection" }, new[] { "import-doc", "--apply" }, new[] { "add-device-group", "--apply" } };
            // Only the applied import-doc is named; the unapplied step and the applied
            // add-connection and add-device-group are not.
            Assert.Equal(new[] { 2 }, DryChain.OutsideTransaction(steps, 1));
        }
    }
}
