using UnityEngine;

namespace Birdheim
{
    /// <summary>
    /// What the flyer asks of the wings for one step, read by FlightModel.Step.
    /// </summary>
    internal sealed class FlightControls
    {
        /// <summary>Where to fly; zero keeps the heading.</summary>
        public Vector3 Aim;

        /// <summary>Beat the wings.</summary>
        public bool Flap;

        /// <summary>Strong beats, one on each downstroke.</summary>
        public bool Burst;

        /// <summary>Fold the wings and drop.</summary>
        public bool Dive;

        /// <summary>Spread the wings against the air to brake.</summary>
        public bool Flare;

        /// <summary>The way to face while looping; zero when not looping.</summary>
        public Vector3 LoopAxis;

        /// <summary>How hard to climb, 0 to 1.</summary>
        public float Climb;
    }
}
