/*
 * Starts the host in this process with the console redirected into a StringWriter, then checks the
 * captured log, the rewritten settings file, the Harmony patches owned by "welmedex.birdheim", the
 * registered items and pieces and the runner object. It ends by calling Uninstall and checking
 * that the patches and the runner are gone. Uninstall has to come last, because it takes down
 * everything the earlier checks look at.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using HarmonyLib;
using Xunit;

namespace Birdheim.Tests
{
    // The start through the host's own path, in this process (the only test that starts it here).
    public class StartTests
    {
        [Fact]
        public void LoadsBindsPatchesRegistersAndUninstalls()
        {
            string root = Play.FreshRoot();
            string config = Path.Combine(root, "BepInEx", "config");
            Directory.CreateDirectory(config);
            // The settings file is seeded under the name welmedex.birdcompanion.cfg, and the later
            // check on welmedex.birdheim.cfg looks for this same StarterBird value.
            File.WriteAllText(Path.Combine(config, "welmedex.birdcompanion.cfg"), "[Bird]\nStarterBird = true\n");

            StringWriter log = new StringWriter();
            // The current writer is kept so that it can be put back; until then, everything the
            // host prints goes into the log.
            TextWriter was = System.Console.Out;
            System.Console.SetOut(log);
            Host host = new Host();
            try
            {
                host.Start(root);
                // A command runs after the start while the output is still captured, so lines
                // printed after loading, such as the starter bird's spawn, end up in the log.
                host.Run("wait 1");
            }
            finally
            {
                // The console is restored in finally, so a start that throws does not leave later
                // tests writing into this StringWriter.
                System.Console.SetOut(was);
            }

            // The log is read once, after the console is restored, so output from Uninstall is not
            // part of it.
            string output = log.ToString();
            Assert.Contains("Birdheim 1.1.4 loaded", output);
            Assert.DoesNotContain("not applied", output);
            Assert.DoesNotContain("nothing to change in", output);
            Assert.DoesNotContain("Exception", output);

            // Every setting is in the file, and the old file's value was carried over.
            string written = File.ReadAllText(Path.Combine(config, "welmedex.birdheim.cfg"));
            // The leading newline makes each key match only at the start of a line, not as the
            // tail of a longer key.
            foreach (var key in host.Plugin.Config.Keys)
                Assert.Contains($"\n{key.Key} = ", written);
            Assert.Contains("StarterBird = true", written);

            // Every patch class of the plug-in has its patches in place.
            Assembly plugin = host.Plugin.GetType().Assembly;
            // Collects the declaring class of every prefix, postfix, transpiler and finalizer
            // whose owner id is "welmedex.birdheim", across all patched methods.
            HashSet<Type> applied = new HashSet<Type>(Harmony.GetAllPatchedMethods()
                .Select(Harmony.GetPatchInfo)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                .Where(patch => patch.owner == "welmedex.birdheim")
                .Select(patch => patch.PatchMethod.DeclaringType));
            Type[] classes = plugin.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).ToArray();
            // Without this check, an assembly with no patch classes would pass the next assertion
            // with nothing to test.
            Assert.NotEmpty(classes);
            // Asserting on the names of the unpatched classes makes a failure list exactly which
            // classes had no patch applied.
            Assert.Empty(classes.Where(t => !applied.Contains(t)).Select(t => t.FullName));

            // Its items and pieces are the game's.
            foreach (string item in new[] { "Birdheim_GearShield", "Birdheim_GearTalon", "Birdheim_GearLeaf", "Birdheim_Band" })
            {
                // Each item has to be known both to ObjectDB and to ZNetScene.
                Assert.NotNull(ObjectDB.instance.GetItemPrefab(item));
                Assert.NotNull(ZNetScene.instance.GetPrefab(item));
            }
            foreach (string piece in new[] { "Birdheim_BirdHouse", "Birdheim_BirdHouseSmall", "Birdheim_Sparrow" })
                Assert.NotNull(ZNetScene.instance.GetPrefab(piece));
            // The Hammer's build menu is reached through its ItemDrop's shared item data.
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Assert.Contains(hammer.m_pieces, p => p.name == "Birdheim_BirdHouse");
            Assert.Contains(hammer.m_pieces, p => p.name == "Birdheim_BirdHouseSmall");

            // The runner steps every frame; the starter bird came with it.
            Assert.NotNull(UnityEngine.GameObject.Find("Birdheim_Runner"));
            Assert.Contains("bird spawned for", output);

            // Uninstall takes it all down.
            BirdheimPlugin.Uninstall();
            // One frame runs before the checks, because Unity's Object.Destroy takes effect only
            // after the current frame.
            Host.Frame();
            // This check goes by owner id on each patched method rather than by declaring class,
            // so any patch left behind under that id fails it.
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("welmedex.birdheim"));
            Assert.Null(UnityEngine.GameObject.Find("Birdheim_Runner"));
            host.Stop();
        }
    }
}
