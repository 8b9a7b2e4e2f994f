/*
 * Registers the mod's preference category and entries with MelonLoader and turns their current
 * values into StackRules and StationUpgradeRules. Create must run first, because every entry field
 * stays null until it assigns them. BuildRules and BuildUpgradeRules read each entry's Value at
 * call time, so preference edits take effect at the next build. Both return the result of Sanitize
 * rather than the raw values.
 */
using HellishStacks.Core;
using MelonLoader;

namespace HellishStacks
{
    /// <summary>
    /// MelonPreferences file: UserData/MelonPreferences.cfg, section [HellishStacks].
    /// </summary>
    internal sealed class ModSettings
    {
        /// <summary>
        /// Held so Create can add every entry under the same category.
        /// </summary>
        private MelonPreferences_Category _category;

        public MelonPreferences_Entry<bool> Enabled;

        public MelonPreferences_Entry<int> BaseStack;

        public MelonPreferences_Entry<int> StackPerLevel;

        public MelonPreferences_Entry<int> MaxStack;

        /// <summary>
        /// Stored as entered; neither build method reads it and this class applies no clamp to it.
        /// </summary>
        public MelonPreferences_Entry<float> RefreshSeconds;

        public MelonPreferences_Entry<bool> DebugLogging;

        /// <summary>
        /// The four upgrade entries feed only BuildUpgradeRules.
        /// </summary>
        public MelonPreferences_Entry<int> UpgradeBasePrice;

        public MelonPreferences_Entry<int> UpgradePriceStep;

        public MelonPreferences_Entry<float> UpgradeSpeedPerPurchase;

        public MelonPreferences_Entry<int> UpgradeMaxPurchases;

        public static ModSettings Create()
        {
            ModSettings settings = new ModSettings();
            // The identifier HellishStacks is the section name in the preferences file; the second
            // argument is the display name.
            settings._category = MelonPreferences.CreateCategory("HellishStacks", "Hellish Stacks");

            // Each CreateEntry takes identifier, default value, display name and description, in
            // that order; the identifier is the key saved in the file, so renaming it leaves any
            // saved value behind.
            settings.Enabled = settings._category.CreateEntry(
                "Enabled",
                true,
                "Enable Hellish Stacks",
                "Turns the stack-size changes off and restores the item definitions that were changed.");

            settings.BaseStack = settings._category.CreateEntry(
                "BaseStack",
                10,
                "Base stack at level 1",
                "Every item starts at this size at Street Rat I, except Spray Paint. 1-9999.");

            settings.StackPerLevel = settings._category.CreateEntry(
                "StackPerLevel",
                2,
                "Added per player level",
                "Every player level after Street Rat I (five tiers per rank) adds this many items to every stack. Kingpin keeps counting past tier V. 0-1000.");

            settings.MaxStack = settings._category.CreateEntry(
                "MaxStack",
                9999,
                "Maximum stack size",
                "Hard ceiling for any stack. 1-9999; never lower than BaseStack.");

            settings.RefreshSeconds = settings._category.CreateEntry(
                "RefreshSeconds",
                1.0f,
                "Refresh interval",
                "How often the mod rescans the item registry and current player level. Clamped to 0.25-10 seconds.");

            settings.DebugLogging = settings._category.CreateEntry(
                "DebugLogging",
                false,
                "Verbose logging",
                "Log every scan and every applied change.");

            settings.UpgradeBasePrice = settings._category.CreateEntry(
                "UpgradeBasePrice",
                2500,
                "Station upgrade: first price",
                "Cash price of the first station-speed purchase. 0-1,000,000,000.");

            settings.UpgradePriceStep = settings._category.CreateEntry(
                "UpgradePriceStep",
                2500,
                "Station upgrade: price increase",
                "Added to the price of every subsequent station-speed purchase. 0-1,000,000,000.");

            settings.UpgradeSpeedPerPurchase = settings._category.CreateEntry(
                "UpgradeSpeedPerPurchase",
                0.1f,
                "Station upgrade: speed per purchase",
                "Added to the station speed multiplier for every purchase. 0.10 means +10%; ten purchases are 2x. 0-5.");

            settings.UpgradeMaxPurchases = settings._category.CreateEntry(
                "UpgradeMaxPurchases",
                10,
                "Station upgrade: purchase cap",
                "Maximum number of station-speed purchases. 1-100.");

            return settings;
        }

        /// <summary>Pure-rule view of the current values.</summary>
        public StackRules BuildRules()
        {
            // Values are copied once, so later preference edits do not reach this rules instance.
            StackRules rules = new StackRules
            {
                BaseStack = BaseStack.Value,
                StackPerLevel = StackPerLevel.Value,
                MaxStack = MaxStack.Value
            };
            // Callers receive the sanitized copy, not the raw entry values.
            return rules.Sanitize();
        }

        /// <summary>Pure-rule view of the station-upgrade values.</summary>
        public StationUpgradeRules BuildUpgradeRules()
        {
            // Same copy-then-sanitize pattern as BuildRules, over the four upgrade entries.
            StationUpgradeRules rules = new StationUpgradeRules
            {
                BasePrice = UpgradeBasePrice.Value,
                PriceStep = UpgradePriceStep.Value,
                SpeedPerPurchase = UpgradeSpeedPerPurchase.Value,
                MaxPurchases = UpgradeMaxPurchases.Value
            };
            return rules.Sanitize();
        }
    }
}
