/*
 * The rules and error paths that the jobs rest on: the upgrade file, the purchase flow when a save
 * or a cash change fails, a lobby that does not answer, and the appliers' restore.
 */
using System.IO;
using HarmonyLib;
using HellishStacks.Core;
using HellishStacks.Stubs;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Xunit;

namespace HellishStacks.Tests
{
    /// <summary>
    /// Failure cases around the upgrade file, the purchase order of save then charge, lobby
    /// timeouts, and the restore done on disable.
    /// </summary>
    public class ErrorPathTests
    {
        /// <summary>
        /// A missing file loads as 0 with no error. Text without a purchase count loads as 0 with
        /// LastError set, a negative count loads as 0 without an error, and an oversized count
        /// comes back as 1234567.
        /// </summary>
        [Fact]
        public void UpgradeStoreReadsOnlyAPlainCountAndKeepsABackup()
        {
            using ModRun run = new ModRun();
            UpgradeStore store = new UpgradeStore();
            Assert.Equal(0, store.Load("Missing"));
            Assert.Null(store.LastError);
            foreach (var (text, expected, error) in new[]
            {
                ("{ \"version\": 1 }", 0, true),
                ("{ \"Purchases\": -4 }", 0, false),
                ("{ \"purchases\": 12345678 }", 1234567, false)
            })
            {
                File.WriteAllText(store.PathFor("Slot"), text);
                Assert.Equal(expected, store.Load("Slot"));
                Assert.Equal(error, store.LastError != null);
            }

            // Path characters in the slot name become underscores ("Save 1/." gives "Save_1__"),
            // and a null slot uses "default". The second save leaves the first count, 3, in the
            // .bak file.
            Assert.EndsWith("upgrades_Save_1__.json", store.PathFor("Save 1/."));
            Assert.EndsWith("upgrades_default.json", store.PathFor(null));
            Assert.True(store.Save("Save 1", 3));
            Assert.True(store.Save("Save 1", 4));
            Assert.Equal(4, store.Load("Save 1"));
            Assert.Contains("\"purchases\": 3", File.ReadAllText(store.PathFor("Save 1") + ".bak"));
        }

        [Fact]
        public void AFailedSaveChargesNothing()
        {
            using ModRun run = new ModRun().Start();
            // A directory at the temporary save path makes the upgrade save fail. Because the save
            // is attempted before the charge, cash stays at 10000 and the multiplier at 1.
            Directory.CreateDirectory(Path.Combine(run.Folder, "UserData", "HellishStacks", "upgrades_SaveGame_1.json.tmp"));
            run.Buy();
            Assert.Equal(10000f, run.Scene.Money.cashBalance);
            Assert.Equal(1f, StationSpeedRuntime.Multiplier);
            Assert.Equal("Could not save the upgrade; nothing was charged.", run.PageText("Status"));
        }

        /// <summary>
        /// The patched ChangeCashBalance throws after saving the raised count, so the count has to
        /// be written back. In the first round BlockedSave points elsewhere, so the rollback save
        /// succeeds and the file shows 0.
        /// </summary>
        [Fact]
        public void AFailedCashChangeRollsTheCountBackAndRetriesTheRollbackSave()
        {
            using ModRun run = new ModRun().Start();
            ModRun.Patches.Patch(AccessTools.Method(typeof(MoneyManager), "ChangeCashBalance"),
                prefix: new HarmonyMethod(typeof(JobTests), nameof(JobTests.FailCashAndBlockSaves)));
            JobTests.BlockedSave = Path.Combine(run.Folder, "elsewhere");
            run.Buy();
            Assert.Equal("Cash change failed; the upgrade was rolled back.", run.PageText("Status"));
            Assert.Equal(1f, StationSpeedRuntime.Multiplier);
            Assert.Contains("\"purchases\": 0", run.SavedCount());

            // Now the prefix blocks the real temporary path. The raised count 1 is saved, the cash
            // change fails, and the rollback save fails too.
            JobTests.BlockedSave = Path.Combine(run.Folder, "UserData", "HellishStacks", "upgrades_SaveGame_1.json.tmp");
            run.Run(0.5f);
            run.Buy();
            Assert.Contains("\"purchases\": 1", run.SavedCount());
            // While that rollback is still pending, a further purchase is refused.
            Assert.False(run.Buy());
            Directory.Delete(JobTests.BlockedSave);
            // Once the blocking folder is gone, the periodic retry writes 0 back. Cash was never
            // taken.
            run.Run(1.5f);
            Assert.Contains("rollback saved on retry.", run.Log);
            Assert.Contains("\"purchases\": 0", run.SavedCount());
            Assert.Equal(10000f, run.Scene.Money.cashBalance);
        }

        /// <summary>
        /// A guest with no host state shows the syncing text and, after 5 seconds without state,
        /// the not-sharing texts.
        /// </summary>
        [Fact]
        public void AGuestWhoseHostIsSilentIsToldSo()
        {
            using ModRun run = new ModRun();
            string lobby = Path.Combine(run.Folder, "lobby");
            run.Start(lobby: lobby, host: false);
            run.Scene.Phone.SetIsOpen(true);
            run.Scene.TapIcon("SPEED");
            Assert.Equal("SYNCING HOST UPGRADES", run.PageText("Price"));
            run.Run(5f);
            Assert.Equal("HOST IS NOT SHARING UPGRADES", run.PageText("Price"));
            Assert.Equal("The host is not sharing station upgrades. Both players need Hellish Stacks 1.3.0.", run.PageText("Status"));

            // Once the host publishes state the guest can buy. Its request waits for a result, and
            // after 20 seconds without one it reports that the host did not respond.
            new ILobbyService(lobby).SetLobbyData(LobbySync.StateKey, StationSyncProtocol.FormatState(new StationUpgradeRules(), 0, true));
            Assert.True(run.Buy());
            Assert.Equal("Waiting for the host to confirm the purchase...", run.PageText("Status"));
            run.Run(20f);
            Assert.Equal("The host did not respond. Try again.", run.PageText("Status"));
        }

        /// <summary>
        /// Two requests with the same id are charged once: 10000 − 2500 = 7500, and one purchase
        /// gives 1.1x.
        /// </summary>
        [Fact]
        public void AHostHandlesARepeatedRequestOnce()
        {
            using ModRun run = new ModRun();
            string lobby = Path.Combine(run.Folder, "lobby");
            run.Start(lobby: lobby, host: true);
            ILobbyService guest = new ILobbyService(lobby);
            guest.SendLobbyMessage(StationSyncProtocol.FormatRequest("same", 0));
            guest.SendLobbyMessage(StationSyncProtocol.FormatRequest("same", 0));
            run.Run(1f);
            Assert.Equal(7500f, run.Scene.Money.cashBalance);
            Assert.Equal(1.1f, StationSpeedRuntime.Multiplier);
        }

        /// <summary>
        /// Destroying the Mk2 mixer leaves one mixer to scan, and the scan logs no warning for the
        /// destroyed one.
        /// </summary>
        [Fact]
        public void RestoreLeavesValuesChangedSinceAndDestroyedStationsAreDropped()
        {
            using ModRun run = new ModRun("DebugLogging = true\n").Start();
            UnityEngine.Object.Destroy(run.Scene.MixerMk2.gameObject);
            run.Run(1f);
            Assert.Contains("1 mixers scanned", run.Log);
            Assert.DoesNotContain("[WARNING]", run.Log);

            // These values are changed after the mod set them. On disable the restore leaves each
            // changed value as it is. Only Items[1], untouched since, goes back to its original
            // 20.
            run.Scene.Items[0].StackLimit = 99;
            run.Scene.Mixer.MaxMixQuantity = 77;
            run.Scene.Rack.ItemCapacity = 55;
            MelonLoader.MelonPreferences.GetEntry<bool>("HellishStacks", "Enabled").Value = false;
            run.Run(0.1f);
            Assert.Equal((99, 20, 77, 55), (run.Scene.Items[0].StackLimit, run.Scene.Items[1].StackLimit,
                run.Scene.Mixer.MaxMixQuantity, run.Scene.Rack.ItemCapacity));
        }

        /// <summary>
        /// After loading another save, disabling still returns every item to the limits it had
        /// before the mod changed it: 20, 20, 10, 1, 8.
        /// </summary>
        [Fact]
        public void ItemsOfAnotherLoadedSaveAreRestoredToTheirOwnLimits()
        {
            using ModRun run = new ModRun().Start();
            run.Load("Other");
            MelonLoader.MelonPreferences.GetEntry<bool>("HellishStacks", "Enabled").Value = false;
            run.Run(0.1f);
            Assert.Equal(new[] { 20, 20, 10, 1, 8 }, System.Array.ConvertAll(run.Scene.Items, item => item.StackLimit));
        }

        /// <summary>
        /// The slot is the last folder of the loaded path, whether it uses forward slashes with a
        /// trailing one or backslashes. An empty path falls back to the save name given to
        /// GameScene.Load.
        /// </summary>
        [Fact]
        public void SlotNameIsTheSaveFolderElseTheSaveName()
        {
            using ModRun run = new ModRun();
            GameScene.Load("SaveGame_1", 0, 1, 0f);
            LoadManager load = Singleton<LoadManager>.Instance;
            load.LoadedGameFolderPath = "/saves/76561/SaveGame_3/";
            Assert.Equal("SaveGame_3", GameBridge.SlotName());
            load.LoadedGameFolderPath = @"C:\Saves\SaveGame_4";
            Assert.Equal("SaveGame_4", GameBridge.SlotName());
            load.LoadedGameFolderPath = "";
            Assert.Equal("SaveGame_1", GameBridge.SlotName());
        }
    }
}
