using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Birdheim.Tests
{
    // The companion bird as a player meets it: it comes, keeps up and settles (job 2); stay/follow, pet and rename (job 5).
    public class BirdTests
    {
        static readonly string[] Settled = { "Sitting in a tree", "Sitting on a rock", "Pecking about on the ground", "Sitting nearby" };

        static string RunWithBird(string commands)
        {
            string root = Play.FreshRoot("[Bird]\nStarterBird = true\n");
            string output = Play.Run(commands, root);
            Assert.DoesNotContain("Exception", output);
            return output;
        }

        // Out in the open north of the trees and rocks the bird can only come down on the ground near the player;
        // then the player walks up to it, a step at a time, turning to it before each.
        const string ToTheBird = "hold Forward 15\nwait 15\n"
            + "look Crow\nhold Forward 0.25\nlook Crow\nhold Forward 0.25\nlook Crow\nhold Forward 0.25\nlook Crow\nhold Forward 0.25\n"
            + "look Crow\nhold Forward 0.25\nlook Crow\nhold Forward 0.25\nlook Crow\nhold Forward 0.25\nlook Crow\nhold Forward 0.25\nlook Crow\n";

        static Vector Player(string screen) => Vec(Regex.Match(screen, @"player: at \(([^)]*)\)").Groups[1].Value);

        static Vector Vec(string text)
        {
            float[] v = text.Split(',').Select(s => float.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray();
            return new Vector(v[0], v[1], v[2]);
        }

        record Vector(float X, float Y, float Z)
        {
            public float To(Vector o) => MathF.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y) + (Z - o.Z) * (Z - o.Z));
        }

        [Fact]
        public void BirdComesFromAfarSettlesAndKeepsUp()
        {
            string output = RunWithBird("show\nwait 20\npress Tab\nshow\npress Tab\nhold Forward 15\nwait 3\nlook Crow\nshow\n");
            Assert.Contains("bird spawned for", output);
            string[] screens = Play.Screens(output);
            Assert.Equal(3, screens.Length);

            // It comes in from afar: its map pin is far off at first.
            Match pin = Regex.Match(screens[0], @"pin: Player 'Hrafn' at \(([^)]*)\)");
            Assert.True(pin.Success, screens[0]);
            Assert.True(Vec(pin.Groups[1].Value).To(Player(screens[0])) > 25f, screens[0]);

            // Standing still, the bird settles nearby and the panel says where.
            Match state = Regex.Match(screens[1], @"Birdheim_Panel/state: (.*)");
            Assert.True(state.Success, screens[1]);
            Assert.Contains(state.Groups[1].Value.Trim(), Settled);

            // After a 60 m walk it is still close by.
            Assert.True(Player(screens[2]).Z > 50f, screens[2]);
            float nearest = Regex.Matches(screens[2], @"in view: Crow at \([^)]*\), ([0-9.]+) m")
                .Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).DefaultIfEmpty(999f).Min();
            Assert.True(nearest < 20f, screens[2]);
        }

        // Three chests built out in the open, the player steps back and whistles: the bird sits on one, the panel names it.
        [Fact]
        public void ABirdOnABuiltChestIsSaidToSitOnTheChest()
        {
            string output = RunWithBird("hold Forward 15\nlook 10 0 60\n/spawn piece_chest_wood\nlook -10 0 60\n/spawn piece_chest_wood\n"
                + "look 0 0 80\n/spawn piece_chest_wood\nhold Backward 1.5\nhold B 1\npress Tab\nwait 10\nshow\n");
            string screen = Play.Screens(output)[0];
            Assert.Contains("Birdheim_Panel/state: Sitting on the chest", screen);
            Assert.InRange(Play.Vec(screen, "pin: Player 'Hrafn'")[1], 0.75f, 0.9f);
        }

        [Fact]
        public void StayKeyOnTheBirdMakesItStayAndAgainFollow()
        {
            string output = RunWithBird(ToTheBird + "show\npress F\nwait 3\npress Tab\nshow\npress Tab\npress F\nshow\n");
            string[] screens = Play.Screens(output);
            Assert.Contains("hover: Hrafn | [E] Pet | [F] Stay | [LeftShift + E] Rename", screens[0]);
            Assert.Contains("Hrafn will stay here.", screens[1]);
            Assert.Contains("Birdheim_Panel/state: Staying here", screens[1]);
            Assert.Contains("Hrafn follows you again.", screens[2]);
            Assert.Contains("[F] Stay", screens[2]);
        }

        // A staying bird keeps its spot while the player is 200 m away, and is found there again.
        [Fact]
        public void StayingBirdWaitsWhileThePlayerIsAway()
        {
            string output = RunWithBird(ToTheBird + "press F\nwait 2\nlook 0 0 1000\nhold Forward 50\npress Tab\nshow\npress Tab\n"
                + "look 0 0 -1000\nhold Forward 45\nwait 3\npress Tab\nshow\n");
            string[] screens = Play.Screens(output);
            Assert.True(Player(screens[0]).Z > 200f, screens[0]);
            Assert.Matches(@"Birdheim_Panel/state: Staying where you left it, 2\d\d m away", screens[0]);
            Assert.Contains("Birdheim_Panel/state: Staying here", screens[1]);
        }

        [Fact]
        public void UseOnTheBirdPetsIt()
        {
            string output = RunWithBird(ToTheBird + "press E\nshow\n");
            Assert.Contains("message (TopLeft): Hrafn is pleased", output);
        }

        [Fact]
        public void AltPlaceAndUseOnTheBirdRenamesIt()
        {
            string output = RunWithBird(ToTheBird + "down Shift\npress E\nup Shift\nshow\ntype Munin\npress Tab\nshow\n");
            string[] screens = Play.Screens(output);
            Assert.Contains("text box: Rename", screens[0]);
            Assert.Contains("Birdheim_Panel/TitlePanel/charactername: Munin", screens[1]);
            Assert.Contains("hover: Munin", screens[1]);
        }
    }
}
