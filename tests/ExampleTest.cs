/*
 * Runs Program.Main as a console session by feeding standard input a scripted list of commands and
 * capturing everything it prints, then checks the slices of that transcript that lie between the
 * echoed "> command" prompts. Console.In and Console.Out are put back in finally, so later tests
 * print normally even if Main fails.
 */
using System;
using System.IO;
using Magic.Packages.MelraDex;
using Magic.Packages.MelraDex.Runtime.Loading;
using MelraDexExample;
using Xunit;

namespace MelraDex.Tests
{
    public class ExampleTest
    {
        [Fact]
        public void TheStartLoadsAndUnloadsALevelFromTypedCommands()
        {
            // Clear the static ready flag and turn off default pools so Main starts from a cold
            // boot.
            LoadSchedulerNotifier.IsReady = false;
            LoadingSettings.AutoCreateDefaultPools = false;
            var input = Console.In;
            var output = Console.Out;
            var printed = new StringWriter();
            Console.SetIn(new StringReader("loadScenegroup Level1\ngetPools\nunloadAllScenes\ngetPools\nnoSuchCommand\n"));
            Console.SetOut(printed);
            try
            {
                Assert.Equal(0, Program.Main());
            }
            finally
            {
                Console.SetIn(input);
                Console.SetOut(output);
            }

            var text = printed.ToString();
            // This slice runs from the first getPools echo up to the unloadAllScenes echo, so it
            // is the pool listing taken while Level1 is loaded.
            var loaded = text.Substring(text.IndexOf("> getPools"), text.IndexOf("> unloadAllScenes") - text.IndexOf("> getPools"));
            // The last getPools echo to the end is the listing after the unload; the
            // DoesNotContain check cuts it at the noSuchCommand echo so the error line is not
            // counted.
            var unloaded = text.Substring(text.LastIndexOf("> getPools"));
            Assert.StartsWith("LoadScheduler is idle", text.Substring(text.IndexOf("LoadScheduler")));
            Assert.Contains("Pool for Crate : 3 available, 1 in use.", loaded);
            Assert.Contains("Pool for Spawner : 2 available, 0 in use.", loaded);
            Assert.DoesNotContain("Crate", unloaded.Substring(0, unloaded.IndexOf("> noSuchCommand")));
            Assert.Contains("command not found: noSuchCommand", unloaded);
        }
    }
}
