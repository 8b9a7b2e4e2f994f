/*
 * Prices and speed multipliers of the station-speed upgrade. Each purchase costs PriceStep more
 * than the one before and adds SpeedPerPurchase to the multiplier, up to MaxPurchases purchases.
 * The field defaults match the preference defaults; Sanitize clamps raw settings to their ranges.
 */
using System;

namespace HellishStacks.Core
{
    /// <summary>Station-speed upgrade rules: price ladder, speed per purchase and purchase cap.</summary>
    public sealed class StationUpgradeRules
    {
        /// <summary>Price of the first purchase. 0-1,000,000,000.</summary>
        public int BasePrice = 2500;

        /// <summary>Added to the price of every later purchase. 0-1,000,000,000.</summary>
        public int PriceStep = 2500;

        /// <summary>Added to the speed multiplier per purchase; 0.1 means +10%. 0-5.</summary>
        public float SpeedPerPurchase = 0.1f;

        /// <summary>Maximum number of purchases. 1-100.</summary>
        public int MaxPurchases = 10;

        /// <summary>
        /// A new copy clamped to the settings' ranges; a NaN speed counts as 0. This instance is
        /// left as it is.
        /// </summary>
        public StationUpgradeRules Sanitize()
        {
            return new StationUpgradeRules
            {
                BasePrice = Math.Clamp(BasePrice, 0, 1000000000),
                PriceStep = Math.Clamp(PriceStep, 0, 1000000000),
                SpeedPerPurchase = float.IsNaN(SpeedPerPurchase) ? 0f : Math.Clamp(SpeedPerPurchase, 0f, 5f),
                MaxPurchases = Math.Clamp(MaxPurchases, 1, 100)
            };
        }

        /// <summary>
        /// Price of the next purchase after the given number of purchases (negative counts as 0),
        /// saturating at int.MaxValue.
        /// </summary>
        public int PriceFor(int purchases)
        {
            long price = BasePrice + (long)Math.Max(purchases, 0) * PriceStep;
            return (int)Math.Clamp(price, 0L, int.MaxValue);
        }

        /// <summary>
        /// Speed multiplier after the given purchases, counted within 0 to MaxPurchases: ten
        /// purchases at 0.1 are 2x.
        /// </summary>
        public float MultiplierFor(int purchases)
        {
            return 1f + Math.Max(0, Math.Min(purchases, MaxPurchases)) * SpeedPerPurchase;
        }

        /// <summary>True when no purchase is left.</summary>
        public bool IsMaxed(int purchases)
        {
            return purchases >= MaxPurchases;
        }
    }
}
