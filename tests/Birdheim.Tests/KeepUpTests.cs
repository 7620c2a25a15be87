using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Birdheim.Tests
{
    // The bird keeps up (job 2): one left far behind by a portal is replaced by one from the sky; while the
    // player is in a dungeon it waits outside where they went in, and rejoins them when they come out.
    public class KeepUpTests
    {
        const string Replaced = "one comes from the sky instead";

        static string RunWithBird(string commands)
        {
            string output = Play.Run(commands, Play.FreshRoot("[Bird]\nStarterBird = true\n"));
            Assert.DoesNotContain("Exception", output);
            return output;
        }

        // A portal tagged "far" here, another `metres` north of it, and the player walks into the second one.
        static string ThroughPortals(float metres) =>
            "wait 5\n/spawn portal_wood\nlook portal_wood\npress E\ntype far\nlook 0 0 1000\ndown Shift\n"
            + $"hold Forward {(metres / 7f).ToString(CultureInfo.InvariantCulture)}\nup Shift\n"
            + "/spawn portal_wood\nlook portal_wood\npress E\ntype far\nwait 3\nshow\nhold Forward 0.8\nwait 10\nlook Crow\nshow\n";

        // The dungeon 50 m south of the spawn: walk up to its doorway and go in.
        const string IntoTheDungeon = "look dungeon_entrance\nhold Forward 12\nlook 0 1.2 -50\npress E\nwait 3\n";
        const string OutOfTheDungeon = "look 0 5001 -51\npress E\nwait 3\n";

        static float[] At(string screen, string what) => Vec(Regex.Match(screen, what + @" at \(([^)]*)\)").Groups[1].Value);

        // The player's bird: the crow that carries the bird's light.
        static float[] Bird(string screen) =>
            Vec(Regex.Match(screen, @"in view: Crow at \(([^)]*)\)[^\n]*\n(?:light: Crow Birdheim_Light[^\n]*\n)?on Crow: Birdheim_Light").Groups[1].Value);

        static float[] Vec(string text) => text.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();

        static float Between(float[] a, float[] b) => MathF.Sqrt(a.Zip(b, (x, y) => (x - y) * (x - y)).Sum());

        [Fact]
        public void ABirdLeftFarBehindByAPortalIsReplacedByOneFromTheSky()
        {
            string output = RunWithBird(ThroughPortals(250f));
            string[] shows = Play.Screens(output);
            Assert.Matches(@"the bird left \d+ m behind by a jump: " + Replaced, output);
            float[] player = At(shows[1], "player:");
            Assert.True(player[2] < 10f, "the player came out at the first portal: " + shows[1]);
            Assert.True(Between(Bird(shows[1]), player) < 40f, "a bird near the player: " + shows[1]);
        }

        // A short hop leaves the bird within the loaded ground: it is not replaced, it flies after the player.
        [Fact]
        public void ABirdAShortPortalHopBehindFollowsAndIsKept()
        {
            string output = RunWithBird(ThroughPortals(60f));
            string last = Play.Screens(output)[^1];
            Assert.DoesNotContain(Replaced, output);
            Assert.Single(Regex.Matches(output, "bird spawned for Player"));
            float[] player = At(last, "player:");
            Assert.True(player[2] < 10f, last);
            Assert.True(Between(Bird(last), player) < 25f, "the bird caught up: " + last);
        }

        [Fact]
        public void TheBirdWaitsOutsideWhileThePlayerIsInADungeonAndRejoinsWhenTheyComeOut()
        {
            string output = RunWithBird("wait 10\n" + IntoTheDungeon + "press Tab\nshow\npress Tab\nwait 30\nshow\n"
                + OutOfTheDungeon + "look Crow\nshow\nlook 0 0 0\nhold Forward 5\nwait 5\nlook Crow\nshow\n");
            string[] shows = Play.Screens(output);
            Assert.Contains("player: at (0.0, 5000.0,", shows[0]);
            Assert.Contains("Birdheim_Panel/state: Waiting for you outside", shows[0]);
            Assert.DoesNotContain("in view: Crow", shows[1]); // not inside with the player
            Assert.DoesNotContain(Replaced, output);
            Assert.Single(Regex.Matches(output, "bird spawned for Player"));
            float[] door = { 0f, 0f, -50f };
            Assert.True(Between(Bird(shows[2]), door) < 15f, "waiting at the doorway: " + shows[2]);
            Assert.True(Between(Bird(shows[3]), At(shows[3], "player:")) < 15f, "along again: " + shows[3]);
        }

        // On the shoulder when the player goes in: it stays outside, and comes back to the shoulder after.
        [Fact]
        public void ABirdOnTheShoulderWaitsOutsideAndTakesTheShoulderAgain()
        {
            string output = RunWithBird("wait 10\nlook dungeon_entrance\nhold Forward 12\npress B\npress B\nwait 10\n"
                + "look 0 1.2 -50\npress E\nwait 20\nshow\n" + OutOfTheDungeon + "wait 10\nlook Crow\nshow\n");
            string[] shows = Play.Screens(output);
            Assert.Matches(@"You whistle \w+ to your shoulder\.", output);
            Assert.Contains("player: at (0.0, 5000.0,", shows[0]);
            Assert.DoesNotContain("in view: Crow", shows[0]);
            float[] player = At(shows[1], "player:");
            Assert.True(player[1] < 1f, shows[1]);
            float[] bird = Bird(shows[1]);
            Assert.True(Between(bird, player) < 2.5f && bird[1] > 1.2f, "on the shoulder again: " + shows[1]);
        }
    }
}
