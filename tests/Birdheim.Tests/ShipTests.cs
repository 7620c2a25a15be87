using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Birdheim.Tests
{
    // Ships: the bird perches on the ship the player stands on (JOBS 2), the body is held aboard a sailing ship while the bird is flown (JOBS 16).
    public class ShipTests
    {
        const string Bird = "[Bird]\nStarterBird = true\n";
        // West of the start lies the sea: walk into it, raise a karve just ahead and jump aboard.
        const string Aboard = "wait 3\nlook -100 1.6 0\ndown Forward\nwait 16\n/spawn Karve\npress Jump\nwait 0.4\nup Forward\nwait 10\n";
        // Take the helm, set the sail two steps (half speed, north), let go and stand on the deck as it sails.
        const string Sail = "look Karve\npress E\nwait 1\npress Forward\npress Forward\nwait 3\npress Jump\nwait 2\n";
        const float Deck = 2.2f; // the deck's height afloat; the sea floor is at 0

        [Fact]
        public void TheBirdPerchesOnTheShipThePlayerStandsOn()
        {
            string output = Play.Run(Aboard + "look Crow\nshow\n", Play.FreshRoot(Bird));
            string[] s = Play.Screens(output);
            Assert.Single(s);
            Assert.Contains("spots on a Karve: bow", output);
            float[] player = Play.Vec(s[0], "player"), ship = Play.Vec(s[0], "in view: Karve"), bird = Play.Vec(s[0], "in view: Crow");
            Assert.InRange(player[1], Deck - 0.1f, Deck + 0.1f);
            // On the hull (2.6 m by 9 m), on the deck or up the mast.
            Assert.InRange(bird[0], ship[0] - 1.4f, ship[0] + 1.4f);
            Assert.InRange(bird[2], ship[2] - 4.6f, ship[2] + 4.6f);
            Assert.True(bird[1] >= Deck - 0.1f, "bird not on the ship:\n" + s[0]);
        }

        [Fact]
        public void ABodyThatSteppedOffTheDeckJustBeforeTheFlightIsPutBackAboard()
        {
            // Walk off the side into the sea as the ship sails on, and fly at once: the deck left a moment ago still counts.
            string output = Play.Run(Aboard + Sail + "look -1000 2 20\nhold Forward 0.6\nwait 0.5\nshow\npress B\nwait 10\nshow\n", Play.FreshRoot(Bird));
            string[] s = Play.Screens(output);
            Assert.Equal(2, s.Length);
            float[] overboard = Play.Vec(s[0], "player"), ship = Play.Vec(s[0], "in view: Karve"), after = Play.Vec(s[1], "player");
            Assert.InRange(overboard[1], -0.1f, 0.1f);
            Assert.Contains("body kept aboard Karve", output);
            Assert.Contains("body put back aboard Karve", output);
            Assert.InRange(after[1], Deck - 0.1f, Deck + 0.1f);
            // Carried along with the ship the whole flight, at the deck's edge where it stepped off.
            Assert.InRange(after[2] - ship[2], 35f, 50f);
            Assert.InRange(after[0], ship[0] - 1.4f, ship[0] + 1.4f);
        }
    }
}
