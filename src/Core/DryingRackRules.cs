/*
 * Decides a drying rack's item capacity. Racks follow the same target as stacks for the player's
 * level, and a lowered target never cuts the capacity below what already sits on the rack.
 */
using System;

namespace HellishStacks.Core
{
    /// <summary>Item capacity rules for drying racks.</summary>
    public static class DryingRackRules
    {
        /// <summary>The stack limit of the given level under the given rules.</summary>
        public static int CapacityFor(int level, StackRules rules)
        {
            return rules.LimitForLevel(level);
        }

        /// <summary>The target, never below the number of items already in use on the rack.</summary>
        public static int SafeCapacity(int target, int inUse)
        {
            return Math.Max(target, inUse);
        }
    }
}
