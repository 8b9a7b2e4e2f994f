/*
 * Starts the mod as the loader does, on the Main scene that stubs/ builds, in a fresh working
 * folder (so UserData is the test's own), with the console captured. The mod's Harmony patches
 * are removed first, since the loader installs them once per game. Tests run one at a time: the
 * mod and the stand-ins keep static state.
 */
using System;
using System.IO;
using HarmonyLib;
using HellishStacks.Stubs;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HellishStacks.Tests
{
    internal sealed class ModRun : IDisposable
    {
        private readonly string _startFolder = Directory.GetCurrentDirectory();
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();

        public ModRun(string settings = null)
        {
            Folder = Path.Combine(Path.GetTempPath(), "hs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "UserData"));
            Directory.SetCurrentDirectory(Folder);
            if (settings != null) File.WriteAllText(Path.Combine(Folder, "UserData", "MelonPreferences.cfg"), "[HellishStacks]\n" + settings);
            Patches.UnpatchAll("hellishstacks.stationspeed");
            Patches.UnpatchAll("hellishstacks.phone");
            Console.SetOut(_log);
        }

        /// <summary>The tests' own patches, removed when the run ends.</summary>
        public static readonly Harmony Patches = new Harmony("hellishstacks.tests");

        public string Folder { get; }
        public MelonMod Mod { get; private set; }
        public GameScene Scene { get; private set; }
        public string Log { get { return _log.ToString(); } }

        /// <summary>Loads the save, starts the mod and the home screen, and runs a second of frames.</summary>
        public ModRun Start(string save = "SaveGame_1", int rank = 0, int tier = 1, float cash = 10000f, string lobby = null, bool host = true)
        {
            Scene = GameScene.Load(save, rank, tier, cash, lobby, host);
            Mod = MelonMod.Load(typeof(HellishStacksMod).Assembly);
            Mod.OnInitializeMelon();
            Scene.Home.Start();
            Run(1f);
            return this;
        }

        /// <summary>Loads another save into the running game, as the game does.</summary>
        public void Load(string save)
        {
            Scene = GameScene.Load(save, 0, 1, 10000f);
            Scene.Home.Start();
            Run(1f);
        }

        /// <summary>Runs 20 frames a second for that long.</summary>
        public void Run(float seconds)
        {
            for (float end = Time.unscaledTime + seconds; Time.unscaledTime < end;) Scene.Frame(Mod, Time.unscaledTime + 0.05f);
        }

        public Transform Page { get { return Scene.Apps.transform.Find("HellishSpeedApp"); } }

        public string PageText(string path)
        {
            return Page.Find(path).GetComponent<Text>().text;
        }

        /// <summary>Takes the phone out, opens the SPEED app and, once it has redrawn, clicks its buy button.</summary>
        public bool Buy()
        {
            Scene.Phone.SetIsOpen(true);
            if (!Page.gameObject.activeInHierarchy) Scene.TapIcon("SPEED");
            Run(0.5f);
            bool clicked = GameScene.Click(Page.Find("BuyUpgradeButton").GetComponent<Button>());
            Run(0.5f);
            return clicked;
        }

        public string SavedCount(string save = "SaveGame_1")
        {
            return File.ReadAllText(Path.Combine(Folder, "UserData", "HellishStacks", "upgrades_" + save + ".json"));
        }

        public void Dispose()
        {
            if (Mod != null) Mod.OnApplicationQuit();
            Patches.UnpatchAll(Patches.Id);
            Console.SetOut(_console);
            Directory.SetCurrentDirectory(_startFolder);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
