/*
 * Builds old-mod saves by hand and checks that the example reads them. A character file is written
 * byte by byte under the old names, and optionally a world database holding one bird house object
 * whose bird sits in a byte-array entry. Each case runs the example over that folder and reads
 * both its log lines and its screens. The language case writes a prefs file instead. OldCharacter
 * and World only write files, so they must run before Play.Run reads the folder.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Birdheim.Tests
{
    // The texts in another language, and saves made under the old identity, played in the example.
    public class LegacyTests
    {
        /// <summary>
        /// Each assertion appends an element path and its text to this prefix, as it appears on
        /// every panel line of a screen.
        /// </summary>
        const string Panel = "root/Birdheim_Bird/Birdheim_Panel/";

        /// <summary>
        /// An empty settings string still creates the settings file, with nothing in it.
        /// </summary>
        static string Root(string settings = "") => Play.FreshRoot(settings);

        /// <summary>
        /// Keeps only the piece after the last screen marker: the last `show`, together with any
        /// log lines printed after it.
        /// </summary>
        static string Screen(string output) => output.Split("=== screen at").Last();

        [Fact]
        public void TextsShowInEnglishWhenTheGameIsSetToAnotherLanguage()
        {
            string root = Root("[Bird]\nStarterBird = true\n");
            File.WriteAllText(Path.Combine(root, "prefs.txt"), "language=German\n");
            string screen = Screen(Play.Run("wait 3\npress Tab\nwait 1\nshow\n", root));
            Assert.Contains(Panel + "species: Crow", screen);
            Assert.Contains(Panel + "state: Pecking about on the ground", screen);
            Assert.Contains(Panel + "hint: B fly   hold B: call   B twice: shoulder", screen);
            // No text of the panel is a catalog key.
            Assert.DoesNotMatch(@"Birdheim_Panel/[^:]*: [a-z_]+\.[a-z_]+", screen);
        }

        static int Hash(string name) => name.GetStableHashCode();
        /// <summary>
        /// 1000 plus the absolute remainder of the name's hash by 100000, so the id falls in 1000
        /// to 100999. For example, a hash of -123456 leaves remainder -23456, which gives id 24456.
        /// </summary>
        static int OldSkill => 1000 + Math.Abs("BirdCompanion_Birdsight".GetStableHashCode() % 100000);

        // A character saved under the old mod: its bird under the old names, Bird Bond at 40 under the old skill,
        // the bird's talons in the bag.
        static void OldCharacter(string root, bool alsoNewSkill = false)
        {
            ZPackage data = new ZPackage();
            data.Write(1);
            data.Write(25f);
            data.Write(25f);
            data.Write(1); data.Write(1);                 // the inventory: the old bird talons
            data.Write("BirdCompanion_GearTalon"); data.Write(1); data.Write(100f); data.Write(0); data.Write(0);
            data.Write(false); data.Write(1); data.Write(0); data.Write(0L); data.Write(""); data.Write(0); data.Write(0);
            data.Write(0); data.Write(0); data.Write(0);  // recipes, materials, biomes known
            data.Write(true);
            data.Write(2);
            // The number of skill entries that follow, so it is 2 exactly when the new skill's
            // entry is also written below.
            data.Write(alsoNewSkill ? 2 : 1);
            data.Write(OldSkill); data.Write(40f); data.Write(0f);
            // Same id rule as OldSkill, from the new name and at level 12, so the level the panel
            // shows tells which entry won.
            if (alsoNewSkill) { data.Write(1000 + Math.Abs("Birdheim_Birdsight".GetStableHashCode() % 100000)); data.Write(12f); data.Write(0f); }
            // Two custom keys under the old names; the run must report exactly these 2 as carried
            // over and show Munin in the panel title.
            data.Write(2);
            data.Write("BirdCompanion.has"); data.Write("1");
            data.Write("BirdCompanion.name"); data.Write("Munin");
            // The outer file wraps the whole character package as one byte array, after a long, a
            // flag and a position.
            ZPackage file = new ZPackage();
            file.Write(1L);
            file.Write(false);
            file.Write(Vector3.zero);
            file.Write(data.GetArray());
            Directory.CreateDirectory(Path.Combine(root, "characters"));
            // The run looks for Player.fch in characters; calling this again on the same root
            // overwrites it.
            File.WriteAllBytes(Path.Combine(root, "characters", "Player.fch"), file.GetArray());
        }

        [Theory]
        [InlineData(false, "40 / 100")]
        [InlineData(true, "12 / 100")]   // trained under both: the new one stands
        public void OldCharacterKeepsItsBirdAndBirdBond(bool alsoNewSkill, string level)
        {
            string root = Root();
            OldCharacter(root, alsoNewSkill);
            string output = Play.Run("wait 3\npress Tab\nwait 0.5\nshow\n", root);
            string screen = Screen(output);
            Assert.Contains("the character's 2 keys from before carried over", output);
            Assert.Contains(Panel + "TitlePanel/charactername: Munin", screen);
            Assert.Contains(Panel + "level: " + level, screen);
            // The old talons written into the bag must come back as Bird talons in the same slot.
            Assert.Contains("inventory: Bird talons x1 at 0,0", screen);
        }

        // A world with a small house at (0, 0, 9) whose birds are saved under this key, in this format.
        static void World(string root, string prefab, string key, int format)
        {
            ZPackage bird = new ZPackage();
            // The first int is the format passed in: 1 for the old world, 2 for the newer save the
            // example is expected to leave unread.
            bird.Write(format); bird.Write(1);
            bird.Write(7); bird.Write(1L); bird.Write("Player"); bird.Write("Hugin"); bird.Write("Crow");
            bird.Write(0.5f); bird.Write(0.0); bird.Write(0.0); bird.Write(0);
            ZPackage zdos = new ZPackage();
            // One object with a fixed id; its prefab is stored only as the name's stable hash, so
            // old and new prefab names give different objects.
            zdos.Write(new ZDOID(77L, 1u));
            zdos.Write(Hash(prefab));
            zdos.Write(0L);
            // The house stands at (0, 0, 9), which the first screen must report after the player
            // walks forward.
            zdos.Write(new Vector3(0f, 0f, 9f));
            zdos.Write(Quaternion.identity);
            zdos.Write(true); zdos.Write(false);
            zdos.Write(1u); zdos.Write(1u);
            for (int i = 0; i < 4; i++) zdos.Write(0);    // ints, longs, floats, strings
            // One byte-array entry: the count 1, the key's hash, then the bird package, so the
            // bird is found only under that key.
            zdos.Write(1); zdos.Write(Hash(key)); zdos.Write(bird.GetArray());
            zdos.Write(0); zdos.Write(0);                 // vectors, rotations
            ZPackage world = new ZPackage();
            world.Write(1);
            world.Write(zdos);
            Directory.CreateDirectory(Path.Combine(root, "worlds"));
            File.WriteAllBytes(Path.Combine(root, "worlds", "Birdheim.db"), world.GetArray());
        }

        [Fact]
        public void OldWorldsBirdHouseStandsWithItsBird()
        {
            string root = Root();
            OldCharacter(root);
            World(root, "BirdCompanion_BirdHouseSmall", "BirdCompanion_birds", 1);
            string output = Play.Run("wait 3\nhold Forward 1.6\nlook Birdheim_BirdHouseSmall\nwait 0.1\nshow\n"
                + "look Birdheim_HousedBird\nwait 0.1\nshow\n", root);
            // Unlike Screen, this keeps every piece; piece 0 is the output before the first
            // `show`, so the two screens are at 1 and 2.
            string[] screens = output.Split("=== screen at");
            // Both the old prefab name and the old key must be counted as rewritten.
            Assert.Contains("the world's objects from before carried over: 1 of the old prefabs, 1 old keys", output);
            Assert.Contains("in view: Birdheim_BirdHouseSmall at (0.0, 0.0, 9.0)", screens[1]);
            Assert.Contains("hover: Small bird house | Birds resting: 1/1", screens[1]);
            Assert.Contains("hover: Hugin | [E] Take along", screens[2]);
        }

        // A house whose bird a newer version saved: this one can't read it, and does not put its own bird in over it.
        [Fact]
        public void ABirdHouseANewerVersionFilledKeepsItsBird()
        {
            string root = Root("[Bird]\nStarterBird = true\n");
            World(root, "Birdheim_BirdHouseSmall", "Birdheim_birds", 2);
            // Use is pressed while the starter bird is along; the unreadable bird must still take
            // the house's one place.
            string output = Play.Run("wait 3\nhold Forward 1.6\nlook Birdheim_BirdHouseSmall\npress Use\nwait 10\n", root);
            Assert.Contains("[message] The bird house is full.", output);
            Assert.DoesNotContain("rests in the bird house now", output);
        }
    }
}
