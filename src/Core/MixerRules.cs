/*
 * Decides a mixing station's mix quantity from the current stack target. The station's original
 * quantity is the floor, so the mod only ever raises it.
 */
using System;

namespace HellishStacks.Core
{
    /// <summary>Mix quantity rule for mixing stations.</summary>
    public static class MixerRules
    {
        /// <summary>The stack target, never below the station's original quantity.</summary>
        public static int CapacityFor(int original, int stackTarget)
        {
            return Math.Max(original, stackTarget);
        }
    }
}
