using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Birdheim.Tests
{
    // Flying the bird (JOBS 3) and calling it or putting it on the shoulder (JOBS 4), played through the example.
    public class FlightTests
    {
        const string Bird = "[Bird]\nStarterBird = true\nSpeedometer = true\n";
        const string FarReach = "[Bond]\nReachAtSkill0 = 1000\nPastWalkedAtSkill0 = 1000\nTimeAtSkill0 = 900\n";

        static string Run(string cfg, string commands) => Play.Run(commands, Play.FreshRoot(cfg));

        static float Apart(float[] a, float[] b) => MathF.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[2] - b[2]) * (a[2] - b[2]));

        // A far-reaching bird, with another mod in BepInEx/plugins, where the example loads it beside Birdheim.
        static string WithMod(string dll)
        {
            string root = Play.FreshRoot(Bird + FarReach);
            string plugins = Directory.CreateDirectory(Path.Combine(root, "BepInEx", "plugins")).FullName;
            File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(plugins, dll));
            return root;
        }

        static int Strength(string screen) =>
            int.Parse(Regex.Match(screen, "Birdheim_Bond/StaminaText: (\\d+)").Groups[1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void TapFlyKeyFliesTheBirdWhileTheBodyKneelsAndTapAgainComesBack()
        {
            string output = Run(Bird, "wait 3\npress B\nwait 1\nshow\nhold Forward 5\nshow\nmouse 200 0\nwait 1\nshow\n"
                + "mouse 0 -150\nwait 0.5\npress Mouse2\nwait 0.5\nshow\npress B\nwait 2\nshow\n");
            string[] s = Play.Screens(output);
            Assert.Equal(5, s.Length);

            // Off: the HUD (bond bar, hints, speed, vignette), the reach outline on the map, the body kneeling with the mind light.
            Assert.Contains("Birdheim_Hints: [W] flap", s[1]);
            Assert.Contains("[Middle mouse] ping", s[1]);
            Assert.Matches("Birdheim_Speed: \\d+ km/h", s[1]);
            Assert.Contains("Birdheim_Vignette: picture", s[1]);
            Assert.Contains("small/map/Birdheim_MapReach: picture", s[1]);
            Assert.Contains("Left Lower Leg Stretch -1.00", s[1]);
            Assert.Contains("player light: Birdheim_MindLight", s[0]); // a second in, the camera still near the body
            // The view left the body, which did not move, and the bird flew on while its strength fell.
            float[] body = Play.Vec(s[0], "player");
            Assert.True(Apart(Play.Vec(s[1], "camera"), body) > 20f, s[1]);
            Assert.True(Apart(Play.Vec(s[1], "player"), body) < 0.1f, s[1]);
            Assert.True(Apart(Play.Vec(s[1], "camera"), Play.Vec(s[0], "camera")) > 20f, s[1]);
            Assert.True(Strength(s[1]) < Strength(s[0]), s[0] + s[1]);
            // The mouse turns it.
            Assert.Matches("camera: at .* looking \\(0\\.[1-9]", s[2]);
            // The ping: a pin on the map.
            Assert.Contains("ping at", output);
            Assert.Matches("pin: Ping '.*' at", s[3]);
            // Back: the view is at the body, which stands again.
            Assert.Contains("flight ended: Voluntary", output);
            Assert.True(Apart(Play.Vec(s[4], "camera"), body) < 6f, s[4]);
            Assert.DoesNotContain("player pose:", s[4]);
            Assert.DoesNotContain("Birdheim_Hints", s[4]);
            Assert.DoesNotContain("Birdheim_Heading", s[4]);
        }

        [Fact]
        public void LeaveKeyLeavesTheBirdWhereItIs()
        {
            string output = Run(Bird, "wait 3\npress B\nwait 1\nhold Forward 2\ndown LeftShift\npress B\nup LeftShift\nwait 1\nshow\nwait 6\nshow\n");
            string[] s = Play.Screens(output);
            Assert.Contains("will stay here", output);
            Assert.Contains("flight ended: left there", output);
            float[] left = Play.Vec(s[0], "pin: Player 'Hrafn'");
            float[] later = Play.Vec(s[1], "pin: Player 'Hrafn'");
            Assert.True(Apart(left, Play.Vec(s[1], "player")) > 10f, s[1]);
            Assert.True(Apart(left, later) < 2f, s[0] + s[1]);
        }

        [Fact]
        public void OutOfStrengthEndsTheFlightAndTheBirdIsTooTiredToFlyAgain()
        {
            string output = Run(Bird, "wait 3\npress B\nwait 1\nhold Forward 12\nwait 1\npress B\nwait 1\nshow\n");
            Assert.Contains("flight ended: out of strength", output);
            Assert.Contains("is out of strength: the flight ends.", output);
            Assert.Matches("too tired|tired", Play.Screens(output)[0]);
            Assert.Single(Regex.Matches(output, "\\] flight: "));
        }

        [Fact]
        public void WithFlyingOffTheFlyKeySaysWhy()
        {
            string output = Run(Bird + "[Flight]\nEnabled = false\n", "wait 3\npress B\nwait 1\nshow\n");
            Assert.Contains("message (Center): Flying is off on this server.", output);
            Assert.DoesNotContain("] flight: ", output);
        }

        // Two loaded areas: the kneeling body's area stays alive while the bird is 400 m away, so a
        // skeleton raised by the body still reaches it, and its hit ends the flight.
        [Fact]
        public void AFarFlightKeepsTheBodysAreaAlive()
        {
            string output = Run(Bird + FarReach, "wait 3\nshow\npress B\nwait 1\nhold Forward 32\nshow\n/spawn Skeleton\nwait 5\nshow\n");
            string[] s = Play.Screens(output);
            float[] body = Play.Vec(s[0], "player");
            Assert.True(Apart(Play.Vec(s[1], "camera"), body) > 400f, s[1]);
            Assert.True(Apart(Play.Vec(s[1], "player"), body) < 0.1f, s[1]);
            Assert.Contains("Left Lower Leg Stretch -1.00", s[1]);
            Assert.Contains("flight ended: Hurt", output);
            Assert.DoesNotContain("flight ended: Lost", output);
            Assert.True(Apart(Play.Vec(s[2], "camera"), Play.Vec(s[2], "player")) < 6f, s[2]);
        }

        // Another mod's prefix on the scene's loading (the example loads it from BepInEx/plugins) holds the
        // same flight within 100 m of the body, and the player is told why.
        [Fact]
        public void AnotherModHoldingTheLoadingKeepsTheFlightNearTheBody()
        {
            string output = Play.Run("wait 3\nshow\npress B\nwait 1\nhold Forward 32\nshow\n", WithMod("HoldingMod.dll"));
            string[] s = Play.Screens(output);
            Assert.Contains("flights stay within 100 m of the body, in one loaded area: tests.holdingmod on ZNetScene.CreateDestroyObjects", output);
            Assert.Contains("Another mod keeps the world loaded around you only", output);
            Assert.InRange(Apart(Play.Vec(s[1], "camera"), Play.Vec(s[0], "player")), 60f, 120f);
        }

        // The safeguard: another mod takes away the scene's objects 300 m from the flown bird, the kneeling
        // body among them. The flight ends as lost, the character comes back where it knelt, no ring left.
        [Fact]
        public void ABodyTakenAwayByAnotherModEndsTheFlightAsLost()
        {
            string output = Play.Run("wait 3\npress B\nwait 1\nhold Forward 20\nshow\n", WithMod("TakingMod.dll"));
            string screen = Play.Screens(output)[0];
            Assert.Contains("flight ended: Lost", output);
            Assert.True(Apart(Play.Vec(screen, "player"), new float[3]) < 1f, screen);
            Assert.DoesNotContain("Birdheim_Heading", screen);
            Assert.DoesNotContain("Birdheim_Aim", screen);
        }

        // JOBS 4: held, the fly key calls the bird; tapped twice, it puts the bird on the shoulder.
        [Fact]
        public void HoldFlyKeyCallsTheBirdAndDoubleTapPutsItOnTheShoulder()
        {
            string output = Run(Bird, "wait 3\nhold B 1\nwait 1\nshow\npress B\npress B\nwait 3\nshow\nhold Forward 2\nshow\n");
            string[] s = Play.Screens(output);
            Assert.Contains("You whistle for Hrafn.", s[0]);
            Assert.Contains("heard: Birdheim_Whistle_Come", s[0]);
            Assert.Contains("You whistle Hrafn to your shoulder.", output);
            Assert.DoesNotContain("] flight: ", output);
            foreach (string screen in s.Skip(1))
            {
                float[] player = Play.Vec(screen, "player");
                float[] crow = Play.Vec(screen, "in view: Crow");
                Assert.True(Apart(crow, player) < 0.5f && crow[1] > 1.3f && crow[1] < 1.8f, screen);
            }
        }

        // The body's weather: the bird flies 2 km out of the rainy meadows into the misty Black Forest; the
        // screen shows the weather where the bird is, while the kneeling body stays wet in its rain.
        [Fact]
        public void TheBodyKeepsItsOwnWeatherWhileTheBirdFliesUnderAnother()
        {
            string output = Run(Bird + "[Bond]\nReachAtSkill0 = 3000\nPastWalkedAtSkill0 = 3000\nTimeAtSkill0 = 900\n",
                "wait 2\n/skiptime 1000\nwait 1\nshow\npress B\nwait 1\nhold Forward 125\nshow\n");
            string[] s = Play.Screens(output);
            Assert.Matches("^[^\n]*, Rain\r?\n", s[0]);
            Assert.Contains("status: Wet", s[0]);
            Assert.Matches("^[^\n]*, Misty\r?\n", s[1]);
            Assert.Contains("small/biome: Black Forest", s[1]);
            Assert.True(Apart(Play.Vec(s[1], "camera"), Play.Vec(s[1], "player")) > 2000f, s[1]);
            Assert.Contains("status: Wet", s[1]);
        }

        // Land seen only in flight: the map follows the bird and shows the land it flies over, but that land
        // is not walked, so the bird is held 20 m past the land the body explored and turned home.
        [Fact]
        public void LandSeenOnlyInFlightDoesNotWidenTheReach()
        {
            string output = Run(Bird + "[Bond]\nReachAtSkill0 = 1000\nTimeAtSkill0 = 900\n[Debug]\nReadout = true\n",
                "wait 3\npress B\nwait 1\nhold Forward 25\nshow\n");
            string screen = Play.Screens(output)[0];
            Match unknown = Regex.Match(screen, "unknown (\\d+) of (\\d+) m");
            Assert.True(unknown.Success, screen);
            Assert.InRange(int.Parse(unknown.Groups[1].Value), 15, 40);
            Assert.InRange(Apart(Play.Vec(screen, "camera"), Play.Vec(screen, "player")), 100f, 200f);
        }

        // Walking over land first seen in flight makes it walked: after the body has run 105 m out under the
        // first flight's path, the next flight reaches 20 m past the newly walked land, well beyond the body.
        [Fact]
        public void WalkingOverLandSeenInFlightCountsItAsWalked()
        {
            string output = Run(Bird + "[Bond]\nReachAtSkill0 = 1000\nTimeAtSkill0 = 900\n",
                "wait 3\npress B\nwait 1\nhold Forward 12\npress B\nwait 3\ndown Run\nhold Forward 15\nup Run\nshow\npress B\nwait 1\nhold Forward 20\nshow\n");
            string[] s = Play.Screens(output);
            Assert.True(Play.Vec(s[0], "player")[2] > 90f, s[0]);
            Assert.True(Apart(Play.Vec(s[1], "camera"), Play.Vec(s[1], "player")) > 100f, s[1]);
        }
    }
}
