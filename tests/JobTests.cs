/*
 * One test a job, each through the mod as the loader starts it on the scene that stubs/ builds,
 * checking what a player would see.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using HellishStacks.Core;
using HellishStacks.Stubs;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.UI.Phone;
using MelonLoader;
using UnityEngine.UI;
using Xunit;

namespace HellishStacks.Tests
{
    /// <summary>
    /// End-to-end tests that start the mod through the loader on the stub scene and check the
    /// resulting game state, texts and log.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Current stack limit of each scene item, in scene order.
        /// </summary>
        private static int[] Limits(ModRun run)
        {
            return run.Scene.Items.Select(item => item.StackLimit).ToArray();
        }

        /// <summary>
        /// Sets the player level, then runs 1.5 seconds of frames so the mod's periodic pass
        /// notices the change before the caller asserts.
        /// </summary>
        private static void SetLevel(ModRun run, ERank rank, int tier)
        {
            run.Scene.Levels.Rank = rank;
            run.Scene.Levels.Tier = tier;
            run.Run(1.5f);
        }

        /// <summary>
        /// Besides start-up logging, this checks that preferences were registered with their
        /// defaults: enabled, base stack 10 and price step 2500.
        /// </summary>
        [Fact]
        public void LoaderFindsAndStartsTheMod()
        {
            using ModRun run = new ModRun().Start();
            Assert.IsType<HellishStacksMod>(run.Mod);
            Assert.Contains("Hellish Stacks v1.3.0 loaded.", run.Log);
            Assert.Contains("Station speed app: ready (0.1x per purchase, max 10, start hook).", run.Log);
            Assert.True(MelonPreferences.GetEntry<bool>("HellishStacks", "Enabled").Value);
            Assert.Equal(10, MelonPreferences.GetEntry<int>("HellishStacks", "BaseStack").Value);
            Assert.Equal(2500, MelonPreferences.GetEntry<int>("HellishStacks", "UpgradePriceStep").Value);
        }

        /// <summary>
        /// At level 1 every item goes to 10, lowering the 20s and raising the 1. Spray paint, the
        /// fifth item, keeps 8 at every level. Hoodlum III is level 8, which gives 10 + 2 × 7 = 24.
        /// </summary>
        [Fact]
        public void ItemStacksFollowTheLevelAndSprayPaintKeepsItsOwn()
        {
            using ModRun run = new ModRun().Start();
            Assert.Equal(new[] { 10, 10, 10, 10, 8 }, Limits(run));
            SetLevel(run, ERank.Hoodlum, 3);
            Assert.Equal(new[] { 24, 24, 24, 24, 8 }, Limits(run));
        }

        /// <summary>
        /// At level 1 the target is 10, so the Mk2 mixer keeps its original 20. At 24 both mixers
        /// rise to the target.
        /// </summary>
        [Fact]
        public void MixerCapsFollowTheTargetButNeverDropBelowTheOriginal()
        {
            using ModRun run = new ModRun().Start();
            Assert.Equal((10, 20), (run.Scene.Mixer.MaxMixQuantity, run.Scene.MixerMk2.MaxMixQuantity));
            SetLevel(run, ERank.Hoodlum, 3);
            Assert.Equal((24, 24), (run.Scene.Mixer.MaxMixQuantity, run.Scene.MixerMk2.MaxMixQuantity));
        }

        /// <summary>
        /// At level 1 the rack shows 13 rather than the target 10, because capacity may not drop
        /// below what is on it. At level 8 it takes the target 24.
        /// </summary>
        [Fact]
        public void RackCapacityFollowsTheTargetButNeverDropsBelowWhatIsOnIt()
        {
            using ModRun run = new ModRun().Start();
            Assert.Equal(13, run.Scene.Rack.ItemCapacity);
            SetLevel(run, ERank.Hoodlum, 3);
            Assert.Equal(24, run.Scene.Rack.ItemCapacity);
        }

        /// <summary>
        /// Hoodlum III reads as level 8, that is rank 1 × 5 tiers + tier 3, and both the per-level
        /// line and the change line are logged.
        /// </summary>
        [Fact]
        public void LevelIsReadFromRankAndTierAndAChangeIsLogged()
        {
            using ModRun run = new ModRun().Start();
            Assert.Contains("Player level -> 1; stack size is now 10.", run.Log);
            SetLevel(run, ERank.Hoodlum, 3);
            Assert.Contains("[stacks] Hoodlum III (level 8): 24 per stack", run.Log);
            Assert.Contains("Player level from level 1 -> 8; stack size is now 24.", run.Log);
        }

        /// <summary>
        /// Disabling restores every original value (items 20, 20, 10, 1, 8; mixers 10 and 20; rack
        /// 20), resets the speed to 1x and removes the phone icon.
        /// </summary>
        [Fact]
        public void DisablingPutsEverythingBackAndEnablingAppliesItAgain()
        {
            using ModRun run = new ModRun().Start();
            Assert.True(run.Buy());
            MelonPreferences.GetEntry<bool>("HellishStacks", "Enabled").Value = false;
            run.Run(0.5f);
            Assert.Equal(new[] { 20, 20, 10, 1, 8 }, Limits(run));
            Assert.Equal((10, 20, 20), (run.Scene.Mixer.MaxMixQuantity, run.Scene.MixerMk2.MaxMixQuantity, run.Scene.Rack.ItemCapacity));
            Assert.Equal(1f, StationSpeedRuntime.Multiplier);
            Assert.DoesNotContain("SPEED", run.Scene.IconLabels());

            // Re-enabling reapplies the limits on the next pass. It restores 1.1x from the one
            // saved purchase and shows the icon again.
            MelonPreferences.GetEntry<bool>("HellishStacks", "Enabled").Value = true;
            run.Run(1.5f);
            Assert.Equal(new[] { 10, 10, 10, 10, 8 }, Limits(run));
            Assert.Equal(13, run.Scene.Rack.ItemCapacity);
            Assert.Equal(1.1f, StationSpeedRuntime.Multiplier);
            Assert.Contains("SPEED", run.Scene.IconLabels());
        }

        /// <summary>
        /// The icon must be in both appIcons and the panel's selectables. If it is removed, the
        /// next pass adds it back.
        /// </summary>
        [Fact]
        public void PhoneAppOpensOnTapAndClosesOnExitAndPhoneAway()
        {
            using ModRun run = new ModRun().Start();
            HomeScreen home = run.Scene.Home;
            Button icon = home.appIconContainer.Find("HellishSpeedIcon").GetComponent<Button>();
            Assert.Contains(icon, home.appIcons);
            Assert.Contains(icon.GetComponent<Il2CppScheduleOne.UI.UISelectable>(), home.uiPanel.selectables);
            home.appIcons.Remove(icon);
            run.Run(0.1f);
            Assert.Contains(icon, home.appIcons);

            // Tapping opens the page as the active app and turns the phone horizontal.
            run.Scene.Phone.SetIsOpen(true);
            Assert.True(run.Scene.TapIcon("SPEED"));
            Assert.True(Phone.ActiveApp == run.Page.gameObject && run.Page.gameObject.activeInHierarchy);
            Assert.True(run.Scene.Phone.IsHorizontal);

            // Exit closes only the app, returning to an open home screen in portrait. Putting the
            // phone away also closes the app.
            run.Scene.PressExit();
            Assert.True(Phone.ActiveApp == null && !run.Page.gameObject.activeInHierarchy);
            Assert.True(run.Scene.Phone.IsOpen && home.IsOpen && !run.Scene.Phone.IsHorizontal);

            run.Scene.TapIcon("SPEED");
            run.Scene.Phone.SetIsOpen(false);
            Assert.True(Phone.ActiveApp == null && !run.Page.gameObject.activeInHierarchy);
            Assert.False(run.Scene.Phone.IsHorizontal);
        }

        /// <summary>
        /// The first purchase costs 2500 and saves a count of 1. With 100 cash the next one, 2500 +
        /// 2500 × 1 = 5000, is refused and nothing is taken. Paying exactly 5000 reaches the cap of
        /// 2, after which the page shows MAXED OUT.
        /// </summary>
        [Fact]
        public void PurchaseTakesThePriceOnlyWithEnoughCashUntilMaxedOut()
        {
            using ModRun run = new ModRun("UpgradeMaxPurchases = 2\n").Start();
            Assert.True(run.Buy());
            Assert.Equal(7500f, run.Scene.Money.cashBalance);
            Assert.Contains("\"purchases\": 1", run.SavedCount());
            Assert.Contains("[notification] Hellish Speed: Station speed 1.1x", run.Log);

            run.Scene.Money.cashBalance = 100f;
            Assert.False(run.Buy());
            Assert.Equal(100f, run.Scene.Money.cashBalance);
            Assert.Equal("NEXT  $5,000   (+10% speed)", run.PageText("Price"));

            run.Scene.Money.cashBalance = 5000f;
            Assert.True(run.Buy());
            Assert.Equal(0f, run.Scene.Money.cashBalance);
            Assert.Equal("MAXED OUT", run.PageText("Price"));
            Assert.Equal("2 / 2 purchases", run.PageText("Level"));
        }

        /// <summary>
        /// At +0.5 per purchase one purchase is 1.5x. Two one-minute passes give 1.5 + 1.5, so the
        /// carried half makes 3 whole minutes. The oven's own uncapped passes add 1.5 twice more,
        /// for 6.
        /// </summary>
        [Fact]
        public void StationsGetTheirMinutesTimesTheMultiplierWithFractionsCarried()
        {
            using (ModRun run = new ModRun("UpgradeSpeedPerPurchase = 0.5\n").Start())
            {
                Assert.True(run.Buy());
                run.Scene.PassTime(1);
                run.Scene.PassTime(1);
                Assert.All(run.Scene.Stations, station => Assert.Equal(3, station.MinutesPassed));
                run.Scene.Oven.OnUncappedMinPass();
                run.Scene.Oven.OnUncappedMinPass();
                Assert.Equal(6, run.Scene.Oven.MinutesPassed);
            }

            // Three purchases of the default +10% are 1.3x, so ten minutes are thirteen.
            using ModRun tenths = new ModRun().Start(cash: 15000f);
            for (int i = 0; i < 3; i++) Assert.True(tenths.Buy());
            tenths.Scene.PassTime(10);
            Assert.All(tenths.Scene.Stations, station => Assert.Equal(13, station.MinutesPassed));
        }

        /// <summary>
        /// The count belongs to SaveGame_1: another save starts at 1x, and reloading SaveGame_1
        /// brings back 1 purchase and 1.1x.
        /// </summary>
        [Fact]
        public void EachSaveKeepsItsOwnCount()
        {
            using ModRun run = new ModRun().Start();
            Assert.True(run.Buy());
            GameScene.LeaveToMenu();
            run.Run(0.5f);
            run.Load("Other");
            Assert.Equal(1f, StationSpeedRuntime.Multiplier);
            run.Load("SaveGame_1");
            Assert.Contains("Station upgrades for SaveGame_1: 1 purchase (1.1x speed).", run.Log);
            Assert.Equal(1.1f, StationSpeedRuntime.Multiplier);
        }

        /// <summary>
        /// The request's expected count is the purchase count the guest saw. "first" expects 0 and
        /// matches, so the host charges 2500, answers OK and publishes count 1.
        /// </summary>
        [Fact]
        public void LobbyHostChargesAGuestRequestAndRefusesAStaleOne()
        {
            using ModRun run = new ModRun();
            string lobby = Path.Combine(run.Folder, "lobby");
            run.Start(lobby: lobby, host: true);
            ILobbyService guest = new ILobbyService(lobby);
            string results = "";
            guest.OnLobbyMessage = (System.Action<string>)(message => results += message + "\n");

            guest.SendLobbyMessage(StationSyncProtocol.FormatRequest("first", 0));
            run.Run(0.5f);
            guest.Deliver();
            Assert.Equal(7500f, run.Scene.Money.cashBalance);
            Assert.Contains(StationSyncProtocol.FormatResult("first", "OK"), results);
            int purchases;
            StationUpgradeRules rules;
            bool canBuy;
            Assert.True(StationSyncProtocol.TryParseState(guest.GetLobbyData(LobbySync.StateKey), out purchases, out rules, out canBuy));
            Assert.Equal((1, true), (purchases, canBuy));

            // "second" still expects 0 while the host is at 1, so it is answered STALE and no cash
            // is taken.
            guest.SendLobbyMessage(StationSyncProtocol.FormatRequest("second", 0));
            run.Run(0.5f);
            guest.Deliver();
            Assert.Contains(StationSyncProtocol.FormatResult("second", "STALE"), results);
            Assert.Equal(7500f, run.Scene.Money.cashBalance);
        }

        /// <summary>
        /// The guest takes its multiplier from the host's published state: 1 + 0.25 × 2 = 1.5.
        /// </summary>
        [Fact]
        public void LobbyGuestMirrorsTheHostAndBuysThroughIt()
        {
            using ModRun run = new ModRun();
            string lobby = Path.Combine(run.Folder, "lobby");
            ILobbyService host = new ILobbyService(lobby);
            string requests = "";
            host.OnLobbyMessage = (System.Action<string>)(message => requests += message);
            StationUpgradeRules rules = new StationUpgradeRules { SpeedPerPurchase = 0.25f };
            host.SetLobbyData(LobbySync.StateKey, StationSyncProtocol.FormatState(rules, 2, true));
            run.Start(lobby: lobby, host: false);
            Assert.Equal(1.5f, StationSpeedRuntime.Multiplier);

            // The guest's request carries the host count it saw, 2. After an OK and new state of 3
            // the guest shows 1 + 0.25 × 3 = 1.75 and a success status.
            Assert.True(run.Buy());
            host.Deliver();
            string id;
            int expected;
            Assert.True(StationSyncProtocol.TryParseRequest(requests, out id, out expected));
            Assert.Equal(2, expected);
            host.SendLobbyMessage(StationSyncProtocol.FormatResult(id, "OK"));
            host.SetLobbyData(LobbySync.StateKey, StationSyncProtocol.FormatState(rules, 3, true));
            run.Run(1f);
            Assert.Equal(1.75f, StationSpeedRuntime.Multiplier);
            Assert.Equal("Upgrade purchased for the lobby.", run.PageText("Status"));
        }

        /// <summary>
        /// The second purchase saves count 2, then the cash change fails and the rollback save is
        /// blocked. The running multiplier stays at 1.1, but the file still holds 2.
        /// </summary>
        [Fact]
        public void QuitTakesThePageDownResetsTheSpeedAndWritesAPendingRollback()
        {
            using ModRun run = new ModRun().Start();
            Assert.True(run.Buy());
            string tmp = Path.Combine(run.Folder, "UserData", "HellishStacks", "upgrades_SaveGame_1.json.tmp");
            ModRun.Patches.Patch(AccessTools.Method(typeof(MoneyManager), "ChangeCashBalance"),
                prefix: new HarmonyMethod(typeof(JobTests), nameof(FailCashAndBlockSaves)));
            BlockedSave = tmp;
            Assert.True(run.Buy());
            Assert.Contains("rollback save failed", run.Log);
            Assert.Equal(1.1f, StationSpeedRuntime.Multiplier);

            // With the block gone, quitting tears the page down, resets the speed and writes the
            // pending rollback, so the file ends at 1.
            Directory.Delete(tmp);
            run.Mod.OnApplicationQuit();
            Assert.Null(run.Page);
            Assert.True(Phone.ActiveApp == null);
            Assert.Equal(1f, StationSpeedRuntime.Multiplier);
            Assert.Contains("\"purchases\": 1", run.SavedCount());
        }

        /// <summary>Where FailCashAndBlockSaves puts a folder, so that the next save there fails.</summary>
        internal static string BlockedSave;

        /// <summary>
        /// Harmony prefix for ChangeCashBalance. It creates the folder only when the cash change
        /// runs, so the save before the charge succeeds and only a later save to that path fails.
        /// The throw makes every cash change fail.
        /// </summary>
        internal static bool FailCashAndBlockSaves()
        {
            Directory.CreateDirectory(BlockedSave);
            throw new System.InvalidOperationException("cash is offline");
        }

        /// <summary>
        /// The settings text sets base 30 and cap 40, so level 1 gives 30. Raising StackPerLevel to
        /// 5 takes effect on the next pass, and Street Rat III reaches the 40 cap. Spray paint
        /// stays at 8.
        /// </summary>
        [Fact]
        public void SettingsFileIsReadAtLoadAndAStackChangeAppliesOnTheNextPass()
        {
            using ModRun run = new ModRun("BaseStack = 30\nMaxStack = 40\n").Start();
            Assert.Equal(new[] { 30, 30, 30, 30, 8 }, Limits(run));
            MelonPreferences.GetEntry<int>("HellishStacks", "StackPerLevel").Value = 5;
            SetLevel(run, ERank.Street_Rat, 3);
            Assert.Equal(new[] { 40, 40, 40, 40, 8 }, Limits(run));
        }
    }
}
