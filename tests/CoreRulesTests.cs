/*
 * Unit tests for the plain rules in HellishStacks.Core: stack limits per level, the mixer and
 * drying rack floors, station upgrade prices and multipliers, and the lobby sync texts.
 */
using System.Globalization;
using HellishStacks.Core;
using Xunit;

namespace HellishStacks.Tests
{
    /// <summary>
    /// Tests for the pure rule types, run without the game scene: sanitizing, level-to-limit maths,
    /// capacity floors, upgrade pricing, and the lobby text protocol.
    /// </summary>
    public class CoreRulesTests
    {
        /// <summary>
        /// Shared stack settings with base 10, +2 per level and a cap of 9999. The limit tests and
        /// DryingRackRules.CapacityFor both read them.
        /// </summary>
        private static readonly StackRules Defaults =
            new StackRules { BaseStack = 10, StackPerLevel = 2, MaxStack = 9999 };

        [Fact]
        public void StackSanitizeClampsToSettingRanges()
        {
            // Values below the allowed range are raised to their lower bounds: base 1, per-level
            // 0, max 1.
            StackRules low = new StackRules { BaseStack = 0, StackPerLevel = -5, MaxStack = 0 }.Sanitize();
            Assert.Equal((1, 0, 1), (low.BaseStack, low.StackPerLevel, low.MaxStack));

            // Values above the range are cut to 9999 for base and max, and 1000 for per-level.
            StackRules high = new StackRules { BaseStack = 50000, StackPerLevel = 5000, MaxStack = 50000 }.Sanitize();
            Assert.Equal((9999, 1000, 9999), (high.BaseStack, high.StackPerLevel, high.MaxStack));

            // A MaxStack below BaseStack comes back raised to the base (20 becomes 40). Sanitize
            // hands back a corrected copy, so raw still reads 20 afterwards.
            StackRules raw = new StackRules { BaseStack = 40, StackPerLevel = 2, MaxStack = 20 };
            Assert.Equal(40, raw.Sanitize().MaxStack);
            Assert.Equal(20, raw.MaxStack);
        }

        /// <summary>
        /// Expected values fit base + step × (level − 1): level 8 gives 10 + 2 × 7 = 24. Level 0
        /// gives the same as level 1. int.MaxValue stops at the 9999 cap instead of wrapping.
        /// </summary>
        [Theory]
        [InlineData(1, 10)]
        [InlineData(8, 24)]
        [InlineData(0, 10)]
        [InlineData(int.MaxValue, 9999)]
        public void LimitForLevelGrowsFromBaseAndStopsAtMax(int level, int expected)
        {
            Assert.Equal(expected, Defaults.LimitForLevel(level));
        }

        /// <summary>
        /// The level is rank × tiersPerRank + tier: rank 1, tier 3, five tiers per rank gives 8,
        /// and rank 4, tier 7 gives 27. Negative input still yields at least 1, and maximal input
        /// saturates at int.MaxValue.
        /// </summary>
        [Theory]
        [InlineData(0, 1, 5, 1)]
        [InlineData(1, 3, 5, 8)]
        [InlineData(4, 7, 5, 27)]
        [InlineData(-3, 0, 0, 1)]
        [InlineData(int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue)]
        public void LevelCountsTiersAcrossRanks(int rank, int tier, int tiersPerRank, int expected)
        {
            Assert.Equal(expected, StackRules.LevelFromRankAndTier(rank, tier, tiersPerRank));
        }

        /// <summary>
        /// Each capacity is the larger of the target and the floor. The rack at level 8 under
        /// Defaults gets the stack limit of 24, and SafeCapacity keeps 50 when that exceeds the 40
        /// target.
        /// </summary>
        [Fact]
        public void StationCapacitiesNeverDropBelowTheirFloor()
        {
            Assert.Equal(24, MixerRules.CapacityFor(10, 24));
            Assert.Equal(30, MixerRules.CapacityFor(30, 24));
            Assert.Equal(24, DryingRackRules.CapacityFor(8, Defaults));
            Assert.Equal(40, DryingRackRules.SafeCapacity(40, 17));
            Assert.Equal(50, DryingRackRules.SafeCapacity(40, 50));
        }

        /// <summary>
        /// Negative prices become 0, a NaN speed becomes 0, and MaxPurchases is raised to 1. At the
        /// top, prices stop at 1,000,000,000, speed at 5 and purchases at 100.
        /// </summary>
        [Fact]
        public void UpgradeSanitizeClampsToSettingRanges()
        {
            StationUpgradeRules low = new StationUpgradeRules
            {
                BasePrice = -1, PriceStep = -1, SpeedPerPurchase = float.NaN, MaxPurchases = 0
            }.Sanitize();
            Assert.Equal((0, 0, 0f, 1), (low.BasePrice, low.PriceStep, low.SpeedPerPurchase, low.MaxPurchases));

            StationUpgradeRules high = new StationUpgradeRules
            {
                BasePrice = int.MaxValue, PriceStep = int.MaxValue, SpeedPerPurchase = 9f, MaxPurchases = 500
            }.Sanitize();
            Assert.Equal((1000000000, 1000000000, 5f, 100),
                (high.BasePrice, high.PriceStep, high.SpeedPerPurchase, high.MaxPurchases));
        }

        /// <summary>
        /// With default rules a negative purchase count prices like 0 (2500), and 3 prior purchases
        /// cost 2500 + 2500 × 3 = 10000. The steep rules saturate at int.MaxValue rather than
        /// overflowing. The multiplier is 1 + 0.1 per purchase, reaching 2 at 10 and staying there
        /// at 50; IsMaxed turns true at the default cap of 10.
        /// </summary>
        [Fact]
        public void UpgradePricesMultipliersAndCap()
        {
            StationUpgradeRules rules = new StationUpgradeRules();
            Assert.Equal(2500, rules.PriceFor(-4));
            Assert.Equal(10000, rules.PriceFor(3));
            StationUpgradeRules steep = new StationUpgradeRules { BasePrice = 1000000000, PriceStep = 1000000000 };
            Assert.Equal(int.MaxValue, steep.PriceFor(int.MaxValue));

            Assert.Equal(1f, rules.MultiplierFor(-1));
            Assert.Equal(2f, rules.MultiplierFor(10), 5);
            Assert.Equal(2f, rules.MultiplierFor(50), 5);

            Assert.False(rules.IsMaxed(9));
            Assert.True(rules.IsMaxed(10));
        }

        /// <summary>
        /// Formatting under a comma-decimal culture and parsing under the invariant one checks that
        /// the text does not depend on the current culture. 0.1f / 3f has enough digits that any
        /// lossy float text would fail the exact equality.
        /// </summary>
        [Fact]
        public void SyncTextsRoundTripUnderCommaDecimalCulture()
        {
            CultureInfo previous = CultureInfo.CurrentCulture;
            try
            {
                StationUpgradeRules sent = new StationUpgradeRules
                {
                    BasePrice = 1234, PriceStep = 99, SpeedPerPurchase = 0.1f / 3f, MaxPurchases = 7
                };
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                string state = StationSyncProtocol.FormatState(sent, 3, true);
                CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

                Assert.True(StationSyncProtocol.TryParseState(state, out int purchases, out StationUpgradeRules rules, out bool canBuy));
                Assert.Equal((3, true), (purchases, canBuy));
                Assert.Equal((1234, 99, sent.SpeedPerPurchase, 7),
                    (rules.BasePrice, rules.PriceStep, rules.SpeedPerPurchase, rules.MaxPurchases));
            }
            finally
            {
                // Restores the thread culture so later tests in the same run are not formatted
                // under de-DE.
                CultureInfo.CurrentCulture = previous;
            }

            Assert.True(StationSyncProtocol.TryParseRequest(StationSyncProtocol.FormatRequest("abc123", 4), out string id, out int expected));
            Assert.Equal(("abc123", 4), (id, expected));
            Assert.True(StationSyncProtocol.TryParseResult(StationSyncProtocol.FormatResult("abc123", "OK"), out id, out string code));
            Assert.Equal(("abc123", "OK"), (id, code));
        }

        /// <summary>
        /// Covers chat text, null, a missing field, a negative count, a non-numeric speed, a flag
        /// other than the form FormatState writes, a negative expected count, an empty id, an extra
        /// field and the wrong prefix. Every parser must fail on every input and leave its outputs
        /// at default values.
        /// </summary>
        [Theory]
        [InlineData("anyone up for a deal?")]
        [InlineData(null)]
        [InlineData("HS1|STATE|3|2500|2500|0.1|10")]
        [InlineData("HS1|STATE|-1|2500|2500|0.1|10|1")]
        [InlineData("HS1|STATE|3|2500|2500|fast|10|1")]
        [InlineData("HS1|STATE|3|2500|2500|0.1|10|yes")]
        [InlineData("HS1|REQ|abc|-2")]
        [InlineData("HS1|REQ||2")]
        [InlineData("HS1|RES|abc|OK|extra")]
        [InlineData("HS2|RES|abc|OK")]
        public void ForeignOrMalformedTextIsRejected(string text)
        {
            Assert.False(StationSyncProtocol.TryParseState(text, out int purchases, out StationUpgradeRules rules, out bool canBuy));
            Assert.Equal((0, null, false), (purchases, rules, canBuy));
            Assert.False(StationSyncProtocol.TryParseRequest(text, out string id, out int expected));
            Assert.Equal((null, 0), (id, expected));
            Assert.False(StationSyncProtocol.TryParseResult(text, out id, out string code));
            Assert.Equal((null, null), (id, code));
        }

        /// <summary>
        /// Format methods return null instead of text the parsers would reject: null rules, a
        /// negative count, an empty id, or an id or code containing the '|' field separator.
        /// </summary>
        [Fact]
        public void UntravellableValuesFormatNull()
        {
            Assert.Null(StationSyncProtocol.FormatState(null, 1, true));
            Assert.Null(StationSyncProtocol.FormatState(new StationUpgradeRules(), -1, true));
            Assert.Null(StationSyncProtocol.FormatRequest("a|b", 1));
            Assert.Null(StationSyncProtocol.FormatResult("", "OK"));
            Assert.Null(StationSyncProtocol.FormatResult("abc", "O|K"));
        }
    }
}
