/*
 * Turns the stack settings into a stack limit for a player level. The level counts tiers across
 * ranks: Street Rat I is level 1 and every tier after it adds one. Sanitize clamps raw settings to
 * the ranges the preference descriptions give; the limit math is done in long so huge levels
 * saturate instead of overflowing.
 */
using System;

namespace HellishStacks.Core
{
    /// <summary>
    /// Stack size rules: BaseStack at level 1, StackPerLevel more for every level after it, never
    /// above MaxStack.
    /// </summary>
    public sealed class StackRules
    {
        /// <summary>Stack size at level 1. 1-9999.</summary>
        public int BaseStack;

        /// <summary>Added for every level after level 1. 0-1000.</summary>
        public int StackPerLevel;

        /// <summary>Hard ceiling for any stack. 1-9999, never below BaseStack.</summary>
        public int MaxStack;

        /// <summary>A new copy clamped to the settings' ranges; this instance is left as it is.</summary>
        public StackRules Sanitize()
        {
            int baseStack = Math.Clamp(BaseStack, 1, 9999);
            return new StackRules
            {
                BaseStack = baseStack,
                StackPerLevel = Math.Clamp(StackPerLevel, 0, 1000),
                MaxStack = Math.Clamp(MaxStack, baseStack, 9999)
            };
        }

        /// <summary>
        /// The stack limit at a level; a level below 1 counts as 1. Meant for sanitized rules.
        /// Example with base 10 and +2 per level: level 8 gives 10 + 7 x 2 = 24.
        /// </summary>
        public int LimitForLevel(int level)
        {
            long limit = BaseStack + (long)(Math.Max(level, 1) - 1) * StackPerLevel;
            return (int)Math.Min(limit, MaxStack);
        }

        /// <summary>
        /// The player level of a rank and tier: rank 0 tier 1 is level 1 and every tier is one
        /// more, so rank 1 tier 3 is level 8 at five tiers a rank. A tier past the rank's last keeps
        /// counting. A rank below 0 counts as 0, a tier or tiersPerRank below 1 as 1, and the
        /// result saturates at int.MaxValue.
        /// </summary>
        public static int LevelFromRankAndTier(int rankIndex, int tier, int tiersPerRank)
        {
            long level = (long)Math.Max(rankIndex, 0) * Math.Max(tiersPerRank, 1) + Math.Max(tier, 1);
            return (int)Math.Min(level, int.MaxValue);
        }
    }
}
